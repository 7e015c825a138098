/*
 * Supports drawing slab reinforcement plans: record types hold bar groups, cut-mark totals and the
 * four line styles, and DrawingContext does the drawing in one plan view. DrawDetailLine flattens
 * both ends onto the context's Elevation before creating a detail curve. PlaceLabel measures the
 * text and slides it along the bar until it finds a spot that does not overlap an earlier label.
 * Every label's box is kept in _ocupadas, so one context should serve a whole view; later labels
 * then avoid all earlier ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;

using MelteLor.Comun;

namespace MelteLor.Documentacion;

public partial class PlantaAceroLosasCommand : ComandoSeguro
{
    private readonly record struct Rect4(double Centre, double WebHeight, double StartSpacing, double EndSpacing);

    private sealed record BarShape(Element Element, Line Eje);

    private sealed class BarGroup
    {
        public string Diam = Resources.Messages.bu();
        public List<(double C, int N)> Viguetas = new();
        public List<RebarSeries> Series = new();
        /// <summary>
        /// Returns the most frequent N, with ties going to the larger N. For example, N values
        /// 4,4,6,6,3 give 6. Throws if Viguetas is empty.
        /// </summary>
        public int PorVigueta => Viguetas.GroupBy(x => x.N).OrderByDescending(g => Viguetas.Count(x => x.N == g.Key)).ThenByDescending(g => g.Key).First().Key;
        /// <summary>
        /// CMin and CMax read the first and last entries, so they are the extremes only while
        /// Viguetas is kept sorted by C.
        /// </summary>
        public double CMin => Viguetas[0].C;
        public double CMax => Viguetas[Viguetas.Count - 1].C;
        /// <summary>
        /// Picks the entry whose C is nearest the midpoint. For example, C values 0,1,5 have
        /// midpoint 2.5, which gives 1.
        /// </summary>
        public double Central => Viguetas.OrderBy(x => Math.Abs(x.C - ((CMin + CMax) / 2))).First().C;
    }

    private sealed class CutMark
    {
        public double Suma;
        public double Ultima;
        public int Count;
        /// <summary>
        /// With Count at zero this is a double division, so it yields NaN or infinity rather than
        /// throwing.
        /// </summary>
        public double Average => Suma / Count;
        public List<RebarSeries> Series = new();
    }

    /// <summary>Rectángulo en coordenadas del modelo para evitar solapados.</summary>
    private readonly record struct BoundingBox(double MinX, double MinY, double MaxX, double MaxY)
    {
        /// <summary>
        /// The comparisons are strict, so boxes that only share an edge do not count as
        /// overlapping.
        /// </summary>
        public bool Overlaps(BoundingBox o) => MinX < o.MaxX && o.MinX < MaxX && MinY < o.MaxY && o.MinY < MaxY;
        public static BoundingBox FromPoints(IEnumerable<XYZ> pts)
        {
            // Materialised once so the four Min/Max passes don't re-enumerate the source; an empty
            // sequence makes Min throw.
            var puntos = pts.ToList();
            return new BoundingBox(puntos.Min(p => p.X), puntos.Min(p => p.Y), puntos.Max(p => p.X), puntos.Max(p => p.Y));
        }
    }

    private sealed record LineStyleSet(GraphicsStyle? Inferior, GraphicsStyle? Superior, GraphicsStyle? Temperatura, GraphicsStyle? MallaSuperior);

    /// <summary>Dibuja líneas de detalle y coloca textos evitando etiquetas solapadas.</summary>
    private sealed partial class DrawingContext
    {
        private readonly ElementId _texto;
        private readonly ElementId _negrita;
        public Document Doc { get; }
        public ViewPlan Vista { get; }
        public double Elevation { get; }
        public int Escala { get; }
        public LineStyleSet Estilos { get; }
        private readonly List<BoundingBox> _ocupadas = new();

        public DrawingContext(Document doc, ViewPlan vista, double elevation, int escala, ElementId texto, ElementId negrita, LineStyleSet estilos)
        {
            Doc = doc;
            Vista = vista;
            Elevation = elevation;
            Escala = escala;
            _texto = texto;
            _negrita = negrita;
            Estilos = estilos;
        }

        public double ScaleToPlan(double valor) => valor * MmToFeet * Escala;

        public XYZ ProjectToPlane(XYZ p) => new XYZ(p.X, p.Y, Elevation);

        public void DrawDetailLine(XYZ inicio, XYZ fin, GraphicsStyle? estilo)
        {
            inicio = ProjectToPlane(inicio);
            fin = ProjectToPlane(fin);
            // Skips near-zero lengths that remain after flattening, which Line.CreateBound would
            // reject.
            if (inicio.DistanceTo(fin) < 0.01)
                return;
            try
            {
                DetailCurve curva = Doc.Create.NewDetailCurve(Vista, Line.CreateBound(inicio, fin));
                if (estilo is not null)
                    curva.LineStyle = estilo;
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so one bad curve does not abort the rest of
                // the drawing.
                ModoPrueba.Registrar(Resources.Messages.CFT() + ex.Message);
            }
        }

        public void PlaceLabel(XYZ punto, string texto, XYZ direccion, bool arriba, double desplazamientoMaximo, bool negrita = false)
        {
            var marco = new BarLayoutFrame();
            marco.owner = this;
            marco.anchor = punto;
            marco.across = ToUpperHalfDirection(direccion);
            // along is across turned a quarter turn counterclockwise in the XY plane.
            marco.along = new XYZ(-marco.across.Y, marco.across.X, 0);
            (double ancho, double alto) medida = MeasureText(texto, negrita ? 2.4 : 2.2, negrita, Escala);
            marco.ancho = medida.ancho;
            marco.alto = medida.alto;
            marco.lado = arriba ? 1 : -1;
            double maximo = Math.Max(0, desplazamientoMaximo);
            // The step is an eighth of the text width, but never below the fixed minimum.
            double paso = Math.Max(marco.ancho / 8, 0.32808398950131235);
            XYZ posicion = marco.PointAt(0);
            // Round 0 tries offset 0, and round i tries +i·paso and then -i·paso, skipping offsets
            // beyond maximo. For example, with paso 0.5 and maximo 1.2 the tries are 0, ±0.5,
            // ±1.0, and round 3 then stops. If nothing is free, posicion keeps offset 0.
            for (int i = 0; i <= 40; i++)
            {
                bool libre = false;
                foreach (double desplazamiento in i == 0 ? new double[1] : new[] { i * paso, -i * paso })
                {
                    if (Math.Abs(desplazamiento) > maximo + 1e-9)
                        continue;
                    var filtro = new LayoutPointFilter();
                    filtro.layout = marco;
                    filtro.point = marco.PointAt(desplazamiento);
                    if (!_ocupadas.Any(filtro.ContainsPoint))
                    {
                        posicion = filtro.point;
                        libre = true;
                        break;
                    }
                }
                if (libre || i * paso > maximo)
                    break;
            }
            // Recorded even when every try collided, so later labels still avoid this one.
            _ocupadas.Add(marco.CornersAt(posicion));
            try
            {
                var opciones = new TextNoteOptions(negrita ? _negrita : _texto)
                {
                    HorizontalAlignment = HorizontalTextAlignment.Right,
                    VerticalAlignment = arriba ? VerticalTextAlignment.Middle : VerticalTextAlignment.Top,
                    Rotation = Math.Atan2(marco.across.Y, marco.across.X),
                };
                TextNote.Create(Doc, Vista.Id, posicion, texto, opciones);
            }
            catch (Exception ex)
            {
                ModoPrueba.Registrar(Resources.Messages.CFt() + ex.Message);
            }
        }

        private sealed partial class BarLayoutFrame
        {
            /// <summary>
            /// Holds the placement state for one label: the context, its anchor, the two axes, the
            /// side and the measured size.
            /// </summary>
            public DrawingContext owner;
            public XYZ anchor;
            public XYZ across;
            public XYZ along;
            public int lado;
            public double ancho;
            public double alto;
        }
    }
}
