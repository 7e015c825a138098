/*
 * Annotates slab plan views and picks their drawing scale and layout. DrawSlabAnnotations first
 * builds one shared search structure: the top faces of every slab, each slab's height rise, and
 * its bottom-layer rebar lines. It then groups the view's straight grids by direction. With two
 * nearly perpendicular grid families it annotates every bay between consecutive grids; otherwise
 * it annotates each slab at its bounding-box centre. AddSlabRebarNotes draws the dimension lines
 * through DrawDimensionLine and CreateDetailLine and places the text notes. SelectScaleAndLayout
 * separately rates the candidate scales for three sheet layouts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MelteLor.Comun;
using MelteLor.Documentacion;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace MelteLor.Documentacion
{
    public partial class PlantasEncofradoCommand
    {
        /// <summary>
        /// Anota las losas de la planta: por cada recuadro entre ejes (o por cada losa si no hay
        /// dos familias de ejes cruzadas) dibuja las cotas de luz y el texto con el canto y la
        /// dirección de las viguetas. Devuelve el número de recuadros anotados.
        /// </summary>
        static int DrawSlabAnnotations(Document doc, ViewPlan vista, ColumnContext ctx, int escala,
            GraphicsStyle estilo, ElementId tipoTexto)
        {
            // With no slabs nothing is annotated and the grid scan is skipped.
            if (ctx.Losas.Count == 0) return 0;

            FloorFaceSearch busqueda;
            busqueda.Elevation = ctx.Nivel.ProjectElevation;
            // Only faces whose second item is non-null are kept, so every entry can be projected
            // onto later. Each face stays paired with its slab, so the per-slab filter below can
            // select it.
            busqueda.caras = ctx.Losas
                .SelectMany(DelegateCache.Instance.GetTopFaces)
                .Where(c => c.Item2 != null)
                .ToList();
            busqueda.sube = new Dictionary<ElementId, double>();
            busqueda.viguetas = new Dictionary<ElementId, List<(XYZ, XYZ, XYZ, int)>>();

            foreach (Floor losa in ctx.Losas)
            {
                var (bajo, alto) = GetElevationRange(losa);
                // Rise is the slab's elevation spread, clamped at zero. A NaN low value records a
                // rise of zero.
                busqueda.sube[losa.Id] = double.IsNaN(bajo) ? 0 : Math.Max(0, alto - bajo);
                // Each slab's rebar lines are measured only against that slab's own top faces.
                busqueda.viguetas[losa.Id] = GetRebarLayoutLines(doc, losa,
                    busqueda.caras.Where(c => c.Item1.Id == losa.Id).Select(c => c.Item2).ToList());
            }

            // familias de ejes: dirección, normal y las cotas de cada eje sobre la normal
            var ejes = new List<(XYZ, XYZ, List<double>)>();
            // Only grids in this view are read, and non-line grids are skipped.
            foreach (Grid eje in new FilteredElementCollector(doc, vista.Id).OfClass(typeof(Grid)).Cast<Grid>())
            {
                var familia = new GridDirection();
                if (!(eje.Curve is Line linea)) continue;
                familia.Normal = new XYZ(linea.Direction.X, linea.Direction.Y, 0).Normalize();
                // The direction is made canonical so that grids pointing opposite ways join one
                // family: X is made non-negative, and for a vertical direction Y is too. Example:
                // (-1,0) becomes (1,0).
                if (familia.Normal.X < -1e-6 || Math.Abs(familia.Normal.X) <= 1e-6 && familia.Normal.Y < 0)
                    familia.Normal = familia.Normal.Negate();
                XYZ perp = new XYZ(-familia.Normal.Y, familia.Normal.X, 0);
                // When IsHorizontalNormal finds no matching family, a new one starts. Each stored
                // value is the grid's start point projected on perp, which is its offset across
                // the family.
                int i = ejes.FindIndex(familia.IsHorizontalNormal);
                if (i < 0)
                    ejes.Add((familia.Normal, perp, new List<double> { perp.DotProduct(linea.GetEndPoint(0)) }));
                else
                    ejes[i].Item3.Add(ejes[i].Item2.DotProduct(linea.GetEndPoint(0)));
            }
            // Families with fewer than two grids bound no bay and are dropped. The most populated
            // families come first, so those two are used below.
            ejes = ejes.Where(e => e.Item3.Count >= 2).OrderByDescending(e => e.Item3.Count).ToList();

            int anotados = 0;
            // Bays are used only when the two leading families are nearly perpendicular: a dot
            // product below 0.1 means an angle above about 84 degrees.
            if (ejes.Count >= 2 && Math.Abs(ejes[0].Item1.DotProduct(ejes[1].Item1)) < 0.1)
            {
                XYZ perpA = ejes[0].Item2;
                XYZ perpB = ejes[1].Item2;
                // Duplicate offsets are removed so that no zero-width bay appears. After sorting,
                // consecutive pairs are the bay edges.
                List<double> cotasA = ejes[0].Item3.Distinct().OrderBy(d => d).ToList();
                List<double> cotasB = ejes[1].Item3.Distinct().OrderBy(d => d).ToList();
                // det is the 2x2 determinant of the two perpendiculars. Cramer's rule uses it
                // below to solve for the plan point whose offsets are ca along perpA and cb along
                // perpB.
                double det = perpA.X * perpB.Y - perpA.Y * perpB.X;
                for (int i = 0; i + 1 < cotasA.Count; i++)
                {
                    for (int j = 0; j + 1 < cotasB.Count; j++)
                    {
                        // Example: offsets 0 and 16.4 ft give luzA = 16.4 ft, about 5 m, which
                        // passes the 1 m test.
                        double luzA = cotasA[i + 1] - cotasA[i];
                        double luzB = cotasB[j + 1] - cotasB[j];
                        // recuadros de menos de 1 m no se anotan
                        if (luzA < MetersToFeet || luzB < MetersToFeet) continue;
                        double ca = (cotasA[i] + cotasA[i + 1]) / 2;
                        double cb = (cotasB[j] + cotasB[j + 1]) / 2;
                        // The point is placed at the level elevation so it can be matched against
                        // the slab faces.
                        XYZ centro = new XYZ((ca * perpB.Y - cb * perpA.Y) / det,
                            (perpA.X * cb - perpB.X * ca) / det, busqueda.Elevation);
                        var encontrada = FindFloorIntersection(centro, ref busqueda);
                        // Bays whose centre hits no slab are skipped and not counted.
                        if (!encontrada.HasValue) continue;
                        var (losa, cara, uv) = encontrada.Value;
                        XYZ vigueta = FindJoistDirection(losa, centro, ref busqueda);
                        XYZ dir;
                        double luz, ancho;
                        if (vigueta != null)
                        {
                            // The span is the bay side that the found direction runs along most; a
                            // tie goes to family A.
                            bool segunA = Math.Abs(vigueta.DotProduct(perpA)) >= Math.Abs(vigueta.DotProduct(perpB));
                            dir = vigueta;
                            luz = segunA ? luzA : luzB;
                            ancho = segunA ? luzB : luzA;
                        }
                        else
                        {
                            // Without a direction, the shorter side is the span. Example: luzA 5 m
                            // and luzB 7 m give dir = perpA, luz 5 m and ancho 7 m.
                            dir = luzA <= luzB ? perpA : perpB;
                            luz = Math.Min(luzA, luzB);
                            ancho = Math.Max(luzA, luzB);
                        }
                        // A slab is treated as having joists if HasSlabKeyword holds or a
                        // direction was found. When only the keyword holds, the direction is
                        // guessed: ctx.Sugeridos is incremented and the note is flagged as
                        // suggested.
                        bool conViguetas = HasSlabKeyword(losa) || vigueta != null;
                        if (conViguetas && vigueta == null) ctx.Sugeridos++;
                        double pendiente = 0;
                        // Slope comes from the face normal at the hit point. Any failure leaves it
                        // at zero, which suppresses the slope note.
                        try { pendiente = GetSlopeRatio(cara.ComputeNormal(uv)); }
                        catch (Exception) { }
                        AddSlabRebarNotes(doc, vista, centro, dir, luz, ancho, losa, escala, estilo, tipoTexto,
                            conViguetas, conViguetas && vigueta == null, pendiente);
                        anotados++;
                    }
                }
            }
            else
            {
                // Fallback: at most one annotation per slab, at the centre of its bounding box in
                // model coordinates.
                foreach (Floor losa in ctx.Losas)
                {
                    BoundingBoxXYZ bb = losa.get_BoundingBox(null);
                    if (bb == null) continue;
                    XYZ centro = new XYZ((bb.Min.X + bb.Max.X) / 2, (bb.Min.Y + bb.Max.Y) / 2, busqueda.Elevation);
                    if (!FindFloorIntersection(centro, ref busqueda).HasValue) continue;
                    double dx = bb.Max.X - bb.Min.X;
                    double dy = bb.Max.Y - bb.Min.Y;
                    XYZ vigueta = FindJoistDirection(losa, centro, ref busqueda);
                    // The span axis is X when the found direction leans more towards X. Without a
                    // direction it is the shorter box side, with ties going to X. Example: dx 6 m
                    // and dy 4 m give Y, a span of 4 m and a width of 6 m.
                    bool enX = vigueta != null ? Math.Abs(vigueta.X) >= Math.Abs(vigueta.Y) : dx <= dy;
                    XYZ dir = vigueta ?? (enX ? XYZ.BasisX : XYZ.BasisY);
                    bool conViguetas = HasSlabKeyword(losa) || vigueta != null;
                    if (conViguetas && vigueta == null) ctx.Sugeridos++;
                    // Here the slope is the whole slab's GetInclination, not a face normal.
                    AddSlabRebarNotes(doc, vista, centro, dir, enX ? dx : dy, enX ? dy : dx, losa, escala, estilo, tipoTexto,
                        conViguetas, conViguetas && vigueta == null, GetInclination(losa));
                    anotados++;
                }
            }
            return anotados;
        }

        /// <summary>
        /// Barras de la losa que quedan en la cara inferior (por debajo de medio canto): origen,
        /// tramo y reparto en planta, con el número de posiciones de cada conjunto.
        /// </summary>
        static List<(XYZ, XYZ, XYZ, int)> GetRebarLayoutLines(Document doc, Floor losa, List<Face> caras)
        {
            // An empty list is returned when the slab's bars cannot be found or there are none.
            var lineas = new List<(XYZ, XYZ, XYZ, int)>();
            List<ElementId> barras;
            try
            {
                barras = SlabRebarOwnership.Find(doc, losa).Item1;
            }
            catch (Exception)
            {
                return lineas;
            }
            if (barras.Count == 0) return lineas;

            // A bar counts as bottom layer when its depth below the top faces is at least half the
            // thickness. Example: a 300 mm slab gives a 150 mm threshold.
            double mitadCanto = GetFloorThickness(losa) / 2;
            double zSuperior = losa.get_BoundingBox(null)?.Max.Z ?? double.NaN;
            // The bounding-box depth fallback below applies only to slabs with an inclination
            // under 0.01.
            bool plana = GetInclination(losa) < 0.01;
            foreach (ElementId id in barras)
            {
                RebarHolder barra;
                barra.Rebar = doc.GetElement(id) as Rebar;
                if (barra.Rebar == null) continue;
                try
                {
                    // A set that reports zero positions is treated as one.
                    int posiciones = Math.Max(1, barra.Rebar.NumberOfBarPositions);
                    // Index 0 gives the first bar's axis; a set that yields no line is skipped.
                    Line eje = LongestCenterline(0, ref barra);
                    if (eje == null) continue;
                    double profundidad = double.NaN;
                    // Sample points run from the middle outwards. The first point that projects
                    // onto any top face sets the depth, as the nearest face distance.
                    foreach (double t in new[] { 0.5, 0.25, 0.75, 0.1, 0.9 })
                    {
                        XYZ punto = eje.Evaluate(t, true);
                        List<double> distancias = caras
                            .Select(c => c.Project(punto))
                            .Where(r => r != null)
                            .Select(r => r.Distance)
                            .ToList();
                        if (distancias.Count > 0)
                        {
                            profundidad = distancias.Min();
                            break;
                        }
                    }
                    // If no projection worked, a flat slab uses its bounding-box top minus the
                    // height of the bar's midpoint.
                    if (double.IsNaN(profundidad) && plana && !double.IsNaN(zSuperior))
                        profundidad = zSuperior - eje.Evaluate(0.5, true).Z;
                    // Bars of unknown depth or in the upper half are skipped.
                    if (double.IsNaN(profundidad) || profundidad < mitadCanto) continue;

                    // Lines are stored in plan: the origin, the bar vector, and the offset from
                    // the first to the last position's start point.
                    XYZ inicio = Flatten(eje.GetEndPoint(0));
                    XYZ tramo = Flatten(eje.GetEndPoint(1)) - inicio;
                    XYZ reparto = XYZ.Zero;
                    // A single-position set keeps a zero spread vector.
                    if (posiciones > 1)
                    {
                        Line ultima = LongestCenterline(posiciones - 1, ref barra);
                        if (ultima != null)
                            reparto = Flatten(ultima.GetEndPoint(0)) - inicio;
                    }
                    // tramos de menos de 300 mm no cuentan
                    if (tramo.GetLength() > 0.9842519685039368)
                        lineas.Add((inicio, tramo, reparto, posiciones));
                }
                catch (Exception) { }
            }
            return lineas;
        }

        /// <summary>
        /// ¿El punto cae dentro de la banda que cubre un conjunto de barras (con un margen mínimo de 300 mm)?
        /// </summary>
        static bool IsPointInRebarBand(XYZ inicio, XYZ tramo, XYZ reparto, int posiciones, XYZ punto)
        {
            double largo = tramo.GetLength();
            // A zero-length bar covers no band.
            if (largo < 1e-6) return false;
            XYZ dir = tramo / largo;
            XYZ perp = new XYZ(-dir.Y, dir.X, 0);
            XYZ rel = new XYZ(punto.X - inicio.X, punto.Y - inicio.Y, 0);
            // a is the distance along the bar; points beyond either end are outside.
            double a = rel.DotProduct(dir);
            if (a < 0 || a > largo) return false;
            double b = rel.DotProduct(perp);
            // The band runs across the bar from zero to the spread's crosswise component. That
            // component may be negative, hence the Min and Max below.
            double ancho = reparto.DotProduct(perp);
            // The margin is half the bar spacing but never under 300 mm. Example: five positions
            // spread 2 m give 0.5 m spacing and a half of 0.25 m, so the 300 mm floor applies.
            double margen = Math.Max(posiciones > 1 ? Math.Abs(ancho) / (posiciones - 1) / 2 : 0, 0.9842519685039368);
            return b >= Math.Min(0, ancho) - margen && b <= Math.Max(0, ancho) + margen;
        }

        /// <summary>
        /// Cotas de luz del recuadro y los textos de canto/viguetas y, si la losa está inclinada, de pendiente.
        /// </summary>
        static void AddSlabRebarNotes(Document doc, ViewPlan vista, XYZ centro, XYZ dir, double luz, double ancho,
            Floor losa, int escala, GraphicsStyle estilo, ElementId tipoTexto, bool conViguetas, bool sugerido,
            double pendiente)
        {
            // Line length is 55% of the span, capped at 45% of the longer side. Example: span 5 m
            // and width 7 m give min(2.75, 3.15) = 2.75 m.
            double largo = Math.Min(0.55 * luz, 0.45 * Math.Max(luz, ancho));
            DrawDimensionLine(doc, vista, centro, dir, largo, escala, estilo);
            XYZ perp = new XYZ(-dir.Y, dir.X, 0);
            // The crosswise dimension is drawn only for slabs without joists.
            if (!conViguetas)
                DrawDimensionLine(doc, vista, centro, perp, Math.Min(0.55 * ancho, 0.45 * luz), escala, estilo);

            // Thickness is converted from feet to metres and formatted with the invariant culture,
            // so the decimal separator does not depend on the machine.
            string texto = (conViguetas ? Resources.Messages.EtiquetaViguetas() : Resources.Messages.EtiquetaLosa())
                + (GetFloorThickness(losa) / MetersToFeet).ToString(Resources.Messages.FormatoCanto(), CultureInfo.InvariantCulture)
                + (sugerido ? Resources.Messages.SufijoSugerido() : Resources.Messages.SufijoNormal());
            // sentido de lectura: el texto nunca queda boca abajo
            XYZ lectura = dir.X < -1e-6 || Math.Abs(dir.X) <= 1e-6 && dir.Y < 0 ? dir.Negate() : dir;
            XYZ normal = new XYZ(-lectura.Y, lectura.X, 0);
            try
            {
                var opciones = new TextNoteOptions(tipoTexto)
                {
                    HorizontalAlignment = HorizontalTextAlignment.Center,
                    VerticalAlignment = VerticalTextAlignment.Bottom,
                    Rotation = Math.Atan2(lectura.Y, lectura.X)
                };
                // The note is offset to one side of the line by FeetPerMillimeter times the scale
                // and shifted along it by 22% of the line length. Bottom alignment puts the text
                // above that point. A failure skips only this note.
                TextNote.Create(doc, vista.Id, centro + normal * (FeetPerMillimeter * escala) + lectura * (largo * 0.22), texto, opciones);
            }
            catch (Exception) { }

            // Slopes under 0.01 get no slope note.
            if (pendiente < 0.01) return;
            try
            {
                var opciones = new TextNoteOptions(tipoTexto)
                {
                    HorizontalAlignment = HorizontalTextAlignment.Center,
                    VerticalAlignment = VerticalTextAlignment.Top,
                    Rotation = Math.Atan2(lectura.Y, lectura.X)
                };
                // The slope note mirrors the main note on the other side of the line and is
                // top-aligned, so it sits below.
                TextNote.Create(doc, vista.Id, centro - normal * (FeetPerMillimeter * escala) + lectura * (largo * 0.22),
                    Resources.Messages.PrefijoPendiente() + FormatCentimeters(pendiente) + Resources.Messages.SufijoPendiente(), opciones);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Línea de cota centrada en <paramref name="centro"/> con una punta de flecha en cada extremo.
        /// </summary>
        static void DrawDimensionLine(Document doc, ViewPlan vista, XYZ centro, XYZ dir, double largo, int escala,
            GraphicsStyle estilo)
        {
            // The line is centred on the point and extends half its length each way along dir.
            XYZ p0 = centro - dir * (largo / 2);
            XYZ p1 = centro + dir * (largo / 2);
            // flecha de 1,8 mm en papel
            double flecha = 0.005905511811023622 * escala;
            CreateDetailLine(doc, vista, p0, p1, estilo);
            // Each end gets two strokes pointing back along the line, rotated equally to either
            // side of it.
            foreach (var (punta, sentido) in new[] { (p0, dir), (p1, dir.Negate()) })
            {
                CreateDetailLine(doc, vista, punta, punta + RotateAroundZ(sentido, 0.42) * flecha, estilo);
                CreateDetailLine(doc, vista, punta, punta + RotateAroundZ(sentido, -0.42) * flecha, estilo);
            }
        }

        static void CreateDetailLine(Document doc, ViewPlan vista, XYZ a, XYZ b, GraphicsStyle estilo)
        {
            // Segments shorter than 0.01 are not drawn.
            if (a.DistanceTo(b) < 0.01) return;
            try
            {
                DetailCurve linea = doc.Create.NewDetailCurve(vista, Line.CreateBound(a, b));
                if (estilo != null)
                    linea.LineStyle = estilo;
            }
            catch (Exception ex)
            {
                // A failure is logged and swallowed, so one bad segment does not stop the rest of
                // the annotation.
                ModoPrueba.Registrar(Resources.Messages.ErrorLineaDetalle() + ex.Message);
            }
        }

        /// <summary>
        /// Escala de las plantas y disposición de las tablas (al lado, una sobre otra o sola).
        /// Con <paramref name="forzada"/> &gt; 0 se respeta esa escala.
        /// </summary>
        static (int escala, (double uMin, double uMax, double vMin, double vMax)[] alzados) SelectScaleAndLayout(
            List<ViewPlan> vistas, int forzada)
        {
            ScaleOptions opciones;
            opciones.vistas = vistas;
            opciones.escalas = new[] { 50, 75, 100, 125, 150, 200, 250 };
            // Each layout is rated by SelectScaleAndLayout. The lower result is preferred, and side by
            // side wins ties.
            int maxLS = SelectScaleAndLayout(LadoALado, ref opciones);
            int maxHS = SelectScaleAndLayout(UnaSobreOtra, ref opciones);
            var alzados = maxHS < maxLS ? UnaSobreOtra : LadoALado;

            int mejor = Math.Min(maxLS, maxHS);
            // Without a forced scale, if the better of the two table layouts rates above 100, the
            // standalone layout is tried. It is used if it rates lower, capped at 250.
            if (forzada <= 0 && mejor > 100 && opciones.vistas.Count > 0)
            {
                int maxS = SelectScaleAndLayout(Sola, ref opciones);
                if (maxS < mejor)
                    return (Math.Min(maxS, opciones.escalas[opciones.escalas.Length - 1]), Sola);
            }
            // With a forced scale, the standalone layout is chosen only when its rating is at or
            // under that scale while both table layouts rate above it.
            if (forzada > 0 && opciones.vistas.Count > 0
                && SelectScaleAndLayout(Sola, ref opciones) <= forzada
                && SelectScaleAndLayout(LadoALado, ref opciones) > forzada
                && SelectScaleAndLayout(UnaSobreOtra, ref opciones) > forzada)
                return (forzada, Sola);
            // Otherwise the forced scale is used, or else the best rating capped at 250, with the
            // layout picked above.
            return (forzada > 0 ? forzada : Math.Min(mejor, opciones.escalas[opciones.escalas.Length - 1]), alzados);
        }
    }
}
