/*
 * Converts Revit points and heights, given in feet, into metre-based prisms measured from a fixed
 * origin, and files each prism as opaque or translucent by its opacity. Wall segments and closed
 * curve loops are extruded directly. A room is reduced to its longest boundary loop, and that loop
 * becomes a thin translucent slab through the loop path. BuildScene copies both lists into a new
 * scene, opaque first, but never clears them, so every later scene also holds all earlier prisms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Autodesk.Revit.DB;
using MelteLor;
using Color = System.Windows.Media.Color;

namespace Geometry
{
    /// <summary>
    /// Compone la escena 3D a partir de elementos de Revit: cada muro,
    /// contorno de piso o Room se convierte en un prisma extruido en metros,
    /// relativo al origen indicado.
    /// </summary>
    internal sealed class PrismSceneBuilder
    {
        /// <summary>
        /// Dividing a metre value by this gives feet, which is how metre minimums are expressed in
        /// Revit units below. For example, 0.01 / Ft is about 0.0328 ft.
        /// </summary>
        private const double Ft = 0.3048; // metros por pie

        public static readonly Color Contexto = Color.FromRgb(110, 122, 136);
        public static readonly Color Tarrajeo = Color.FromRgb(201, 184, 154);
        public static readonly Color Pintura = Color.FromRgb(242, 166, 94);
        public static readonly Color Piso = Color.FromRgb(216, 207, 192);
        public static readonly Color Contrapiso = Color.FromRgb(142, 146, 150);
        public static readonly Color Zocalo = Color.FromRgb(173, 67, 10);
        public static readonly Color Cielo = Color.FromRgb(232, 236, 240);

        /// <summary>
        /// Subtracted before scaling, so a point equal to the origin maps to plan (0,0) and height
        /// 0.
        /// </summary>
        private readonly XYZ _o;
        private readonly List<Visor3DPrisma> _opacos = new List<Visor3DPrisma>();
        private readonly List<Visor3DPrisma> _transparentes = new List<Visor3DPrisma>();

        public PrismSceneBuilder(XYZ origen)
        {
            _o = origen;
        }

        // ---------- conversión de coordenadas ----------
        private Point ToPlan(XYZ p) => new Point((p.X - _o.X) * Ft, (p.Y - _o.Y) * Ft);
        private double ToHeight(double z) => (z - _o.Z) * Ft;

        /// <summary>
        /// Anything at or above 0.999 counts as opaque, so slight rounding below 1 still goes
        /// first. A value such as 0.35 lands in the translucent list.
        /// </summary>
        private void Add(Visor3DPrisma p)
        {
            (p.Opacidad >= 0.999 ? _opacos : _transparentes).Add(p);
        }

        // ---------- prisma extruido de un muro: base del muro × espesor ----------
        public void AddWallSegment(XYZ p1, XYZ p2, double zIni, double zFin, double espesor,
                      Color color, Visor3DCapa capa, double opacidad = 1.0)
        {
            XYZ delta = new XYZ(p2.X - p1.X, p2.Y - p1.Y, 0);
            // Zero-length segments and zero or inverted heights (zFin <= zIni) produce no prism at
            // all.
            if (delta.GetLength() < 1e-9 || (zFin - zIni) < 1e-9)
                return;
            delta = delta.Normalize();
            // perpendicular XY; grosor mínimo 0.01 m para muros con espesor 0
            XYZ perp = new XYZ(-delta.Y, delta.X, 0) * (Math.Max(espesor, 0.01 / Ft) / 2.0);

            // The corners sit half the thickness to each side of the axis, in the order p1+, p2+,
            // p2-, p1-, which forms a non-crossing rectangle. For example, a 0.5 ft wall along X
            // gives y offsets of ±0.25 ft, which is ±0.0762 m.
            Visor3DPrisma p = new Visor3DPrisma { Contorno = new[] { ToPlan(p1 + perp), ToPlan(p2 + perp), ToPlan(p2 - perp), ToPlan(p1 - perp) },
                ZMin = ToHeight(zIni), ZMax = ToHeight(zFin) };
            p.Color = color;
            p.Opacidad = opacidad;
            p.Capa = capa;
            Add(p);
        }

        // ---------- prisma extruido de un contorno de piso ----------
        public void AddLoopPrism(CurveLoop contorno, double zIni, double zFin, Color color, Visor3DCapa capa,
                             double opacidad = 1.0)
        {
            List<Point> pts = new List<Point>();
            foreach (Curve crv in contorno)
            {
                IList<XYZ> tess = crv.Tessellate();
                for (int i = 0; i < tess.Count - 1; i++)  // -1: el punto final repite el inicio del siguiente segmento
                    pts.Add(ToPlan(tess[i]));
            }
            // Fewer than three distinct points enclose no area, so the loop is dropped.
            if (pts.Count < 3)
                return;

            // A loop with zFin <= zIni still gets a minimum 0.005 m slab instead of a flat or
            // inverted prism.
            Visor3DPrisma p = new Visor3DPrisma { Contorno = pts, ZMin = ToHeight(zIni), ZMax = ToHeight(Math.Max(zFin, zIni + 0.005 / Ft)) };
            p.Color = color;
            p.Opacidad = opacidad;
            p.Capa = capa;
            Add(p);
        }

        // ---------- prisma de un SpatialElement (Room): losa de 2 cm bajo el nivel dado ----------
        public void AddFloorFromRoom(SpatialElement room, double cielo)
        {
            SpatialElementBoundaryOptions opciones = new SpatialElementBoundaryOptions
            {
                SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish
            };
            // The Finish location measures the boundary at the wall finish faces rather than at
            // wall centres.
            IList<IList<BoundarySegment>> loops = room.GetBoundarySegments(opciones);
            if (loops == null || loops.Count == 0)
                return;

            // El loop externo es el bucle cerrado de mayor longitud de todos
            IList<BoundarySegment> outer = loops
                .OrderByDescending(loop => loop.Sum(seg => seg.GetCurve().Length))
                .First();

            CurveLoop contorno = new CurveLoop();
            try
            {
                foreach (BoundarySegment seg in outer)
                    contorno.Append(seg.GetCurve());
            }
            catch
            {
                return; // segmentos que no encajan como un loop cerrado — se omite.
            }

            // The slab top sits at cielo, with its base 0.02 m lower. Its 0.35 opacity places it
            // in the translucent list.
            AddLoopPrism(contorno, cielo - 0.02 / Ft, cielo, Contexto, Visor3DCapa.Concreto, 0.35);
        }

        public Visor3DEscena BuildScene()
        {
            Visor3DEscena e = new Visor3DEscena();
            e.Prismas.AddRange(_opacos);        // primero — fondo opaco
            e.Prismas.AddRange(_transparentes); // luego — capas translúcidas encima
            return e;
        }
    }
}
