/*
 * Holds the data model for stair drawing sheets, plus ClassifyMode, which maps a mode string to an
 * integer code. A StairEntry owns its flights and landings, and each StairFlight points back to it
 * through Info. Tread centres, landing points and rebar lists hang off flights and landings.
 * CircleContext converts between world points and a section's 2D coordinates. The remaining
 * classes hold per-view, per-dimension and per-drawing results and rebar groups.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using MelteLor.Comun;
using static Geometry.RebarPositionTools;

namespace MelteLor.Documentacion;

public partial class LaminaEscalerasCommand : ComandoSeguro
{
    /// <summary>
    /// Returns 0 when modo equals the gD resource string, 1 when it equals bEZ, and 2 for any other
    /// value.
    /// </summary>
    internal static int ClassifyMode(string modo)
    {
        if (!(modo == Resources.Messages.gD()))
        {
            if (!(modo == Resources.Messages.bEZ()))
            {
                return 2;
            }
            return 1;
        }
        return 0;
    }

    /// <summary>
    /// StartX and EndX give the tread's extent along the flight, and Largo reads them from the
    /// first and last entries.
    /// </summary>
    private sealed record StairCenter(double Elevation, XYZ Centro, double StartX, double EndX);

    private sealed class Landing
    {
        public Autodesk.Revit.DB.Architecture.StairsLanding LandingElement;

        public List<XYZ> Puntos = [];

        public double Zmin;

        public double Zmax;

        public List<Rebar> Acero = [];
    }

    private sealed class StairFlight
    {
        public StairEntry Info;

        public Autodesk.Revit.DB.Architecture.StairsRun Run;

        public int Numero;

        public double StartA;

        public double EndA;

        public double StartB;

        public double EndB;

        public double Zmin;

        public double Zmax;

        public double Projection;

        public double CenterProjection;

        public double Thickness;

        public PlanarFace Garganta;

        public double? ZBase;

        public double? ZLlegada;

        public int Contrapasos;

        public Geometry.SpiralStairGeometry Curva;

        public Geometry.Helix CenterCurve;

        /// <summary>
        /// A flight counts as curved only when a spiral geometry has been assigned.
        /// </summary>
        public bool Curvo => this.Curva != null;

        /// <summary>
        /// Averages the two width bounds, so StartB 0.5 and EndB 1.5 give 1.0.
        /// </summary>
        public double MidWidth => (this.StartB + this.EndB) / 2.0;

        /// <summary>
        /// With treads present, the length runs from the first tread's StartX to the last tread's
        /// EndX, so Huellas must be in order along the flight. For example, 0.0 and 3.0 give 3.0.
        /// Without treads it falls back to EndA minus StartA.
        /// </summary>
        public double Largo
        {
            get
            {
                if (this.Huellas.Count != 0)
                {
                    return this.Huellas[this.Huellas.Count - 1].EndX - this.Huellas[0].StartX;
                }
                return this.EndA - this.StartA;
            }
        }

        public XYZ Direction = XYZ.BasisX;

        public XYZ WidthDirection = XYZ.BasisY;

        public List<StairCenter> Huellas = [];

        public List<Landing> Descansos = [];

        public List<Rebar> Acero = [];
    }

    private sealed class StairEntry
    {
        public string Nombre = Resources.Messages.bu();

        public string Corto = Resources.Messages.bu();

        public Autodesk.Revit.DB.Architecture.Stairs Stairs;

        public List<StairFlight> Tramos = [];

        public List<Landing> Descansos = [];

        public int NAcero;
    }

    private sealed class CircleContext
    {
        public Autodesk.Revit.DB.View View;

        public XYZ Origin = XYZ.Zero;

        public XYZ AxisX = XYZ.BasisX;

        public XYZ AxisZ = XYZ.BasisZ;

        public XYZ Mira = XYZ.BasisY;

        public double Prof;

        public double ScaleMm;

        public bool Plano;

        /// <summary>
        /// In Plano mode, y and z become raw X and Y with zero Z, and origin and axes are ignored.
        /// Otherwise the point is placed in the section plane; origin (10,0,0) with y=2 and z=3
        /// gives (12,0,3).
        /// </summary>
        public XYZ PointAt(double y, double z)
        {
            if (!this.Plano)
            {
                return this.Origin + this.AxisX * y + this.AxisZ * z;
            }
            return new XYZ(y, z, 0.0);
        }

        /// <summary>
        /// Offset from Origin dotted with AxisX. In non-Plano mode with unit axes, this undoes the
        /// y term of PointAt.
        /// </summary>
        public double ProjectOnX(XYZ punto)
        {
            return (punto - this.Origin).DotProduct(this.AxisX);
        }

        public double ProjectOnZ(XYZ punto)
        {
            return (punto - this.Origin).DotProduct(this.AxisZ);
        }

        /// <summary>
        /// Measures depth along Mira, the view direction, rather than within the section plane.
        /// </summary>
        public double ProjectOnY(XYZ y)
        {
            return (y - this.Origin).DotProduct(this.Mira);
        }
    }

    private sealed class DetailViewResult
    {
        public View View;

        public StairEntry Info;

        public int Escala;

        public string Titulo = Resources.Messages.bu();

        public List<string> Notas = [];

        public double AnchoMm;

        public double AltoMm;

        public string Hoja = Resources.Messages.bu();

        public bool Desarrollado;

        /// <summary>The stair's plan (the walkable plan with its visibility trace), as opposed to its sections.</summary>
        public bool Visibilidad => View is ViewPlan;
    }

    private sealed class DimensionOutcome
    {
        /// <summary>
        /// Sirven has three states, and Base starts at -1 until a value is assigned.
        /// </summary>
        public bool? Sirven;

        public int Base = -1;

        public string Motivo = Resources.Messages.bu();
    }

    private sealed class DrawingCounts
    {
        public int Cortes;

        public int Tipicos;

        public int Spot;

        public int Texto;

        public int Grupos;

        public int Cotas;

        public int Planta;

        public int Desarrollados;
    }

    private sealed class LaminaGroup
    {
        public string Rol = Resources.Messages.bu();

        public int Lado;

        public RebarBarType Tipo;

        /// <summary>
        /// Each bar is stored with its BarPosition, its list of points and its Hat vector.
        /// </summary>
        public List<(Rebar r, BarPosition s, List<XYZ> P, XYZ Hat)> Barras = [];
    }

}
