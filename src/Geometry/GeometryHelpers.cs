/*
 * Turns wall geometry into plan segments and face bands, working in Revit's internal feet.
 * Straight or curved wall sides are broken into segments, offset in plan, and joined at the
 * intersections of neighbouring lines, within a 3 m reach. Inserts hosted by a wall are measured
 * as intervals along a straight or arc run by one shared collector; each run type only supplies
 * its own point-to-position function. Those intervals then split the wall face into full-height
 * bands between openings and bands below and above each one. Obstacle boxes gathered from the
 * document are sliced along a line, a curve or a sampled path by one common routine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Geometry
{
    internal static partial class GeometryHelpers
    {
        /// <summary>
        /// Lengths below are in feet; each is its metric value divided by Ft, e.g. 2 mm = 0.002 /
        /// 0.3048 ≈ 0.00656 ft.
        /// </summary>
        public const double Ft = 0.3048;      // metros por pie
        public const double Tol = 0.006561679790026247;      // 2 mm
        public const double MinTramo = 0.06561679790026247;  // 2 cm
        public const double MinBanda = 0.09842519685039369;  // 3 cm
        public const double Holgura = 0.016404199475065617;  // 5 mm de holgura alrededor de vanos y perforaciones
        public const double MinViga = 0.16404199475065617;   // 5 cm

        // =================================================================
        //   1) GEOMETRÍA — Auto-conectividad de la poligonal del muro
        // =================================================================

        /// <summary>Distancia PERPENDICULAR del eje del muro a su cara (mitad del ancho).</summary>
        public static double GetHalfWidth(WallType wallType) { try { return wallType is null ? 0 : wallType.Width / 2.0; } catch { return 0; } }

        /// <summary>Intersección de dos líneas paramétricas; null si son ~paralelas.</summary>
        public static XYZ IntersectLines(XYZ p1, XYZ d1, XYZ p2, XYZ d2)
        {
            // Uses only X and Y: the 2D cross product of the two directions is zero when they are
            // parallel, and below 1e-9 no single crossing exists.
            double cross = d1.X * d2.Y - d1.Y * d2.X;
            if (Math.Abs(cross) < 1e-9) return null;
            // Solves p1 + d1·t = p2 + d2·s for t. Example: p1 (0,0), d1 (1,0), p2 (2,−1), d2 (0,1)
            // gives cross 1 and t = 2, so the point is (2,0). The result keeps p1's Z.
            double t = ((p2.X - p1.X) * d2.Y - (p2.Y - p1.Y) * d2.X) / cross;
            return new XYZ(p1.X + d1.X * t, p1.Y + d1.Y * t, p1.Z);
        }

        /// <summary>Segmentos de una curva; las que no son rectas se discretizan conservando
        /// su sentido.</summary>
        public static List<(XYZ, XYZ)> CurveToSegments(Curve curve)
        {
            List<(XYZ, XYZ)> segments = new List<(XYZ, XYZ)>();
            // A line needs no sampling and yields exactly one segment. Tessellation keeps the
            // curve's start-to-end order, so the segments follow the curve's direction.
            if (curve is Line)
            { segments.Add((curve.GetEndPoint(0), curve.GetEndPoint(1))); return segments; }
            IList<XYZ> points;
            try { points = curve.Tessellate(); }
            catch { segments.Add((curve.GetEndPoint(0), curve.GetEndPoint(1))); return segments; }
            for (int i = 0; i < points.Count - 1; i++) segments.Add((points[i], points[i + 1]));
            return segments;
        }

        /// <summary>Auto-conectividad: dos lados consecutivos se extienden/recortan hasta la
        /// intersección de sus rectas.</summary>
        public static List<(XYZ, XYZ)> ConnectSegments(List<(XYZ, XYZ)> lados, bool cerrado)
        {
            int count = lados.Count;
            List<(XYZ, XYZ)> result = new List<(XYZ, XYZ)>();
            if (count == 0) return result;
            if (count == 1) { result.Add(lados[0]); return result; }
            // Points are copied into arrays so each shared corner can be written into both
            // neighbours. The input list is left unchanged.
            List<XYZ[]> points = new List<XYZ[]>();
            foreach ((var start, var end) in lados) points.Add(new XYZ[] { start, end });
            // An open chain has count−1 joints; a closed one also joins the last side back to the
            // first through the modulo below.
            int limit = cerrado ? count : count - 1;
            for (int i = 0; i < limit; i++)
            {
                int next = (i + 1) % count;
                var a0 = points[i][0]; var a1 = points[i][1];
                var b0 = points[next][0]; var b1 = points[next][1];
                var da = (a1 - a0); var db = (b1 - b0);
                // A zero-length side has no direction, so that joint is left as it was.
                if (da.GetLength() < 1e-9 || db.GetLength() < 1e-9) continue;
                // Normalised directions are enough because only the lines matter. Side i's start
                // may already have moved to the previous corner, but that corner lies on the same
                // line.
                var corner = IntersectLines(a0, da.Normalize(), b0, db.Normalize());
                if (corner is null || corner.DistanceTo(a1) > 9.84251968503937) continue; // más de 3 m: no es continuidad
                // Side i's end and the next side's start become the same point, which closes the
                // gap or trims the overlap.
                points[i][1] = corner; points[next][0] = corner;
            }
            foreach (var p in points) result.Add((p[0], p[1]));
            return result;
        }

        // =================================================================
        //   1b) OFFSET PARALELO REAL de cada lado (trazado constructivo AEC)
        // =================================================================
        /// <summary>Paralela de un lado con offset perpendicular en planta; side=1 hacia fuera.
        /// Para un arco se modifica el radio (r ± offset según el sentido del arco), con el mismo
        /// centro: devuelve inicio, fin y punto medio sobre la nueva circunferencia.</summary>
        public static (XYZ, XYZ, XYZ)? GetOffsetCurvePoints(Curve curve, double offset, double side)
        {
            var start = curve.GetEndPoint(0); var end = curve.GetEndPoint(1);
            if (curve is Arc arc)
            {
                // The derivatives at the normalised parameter 0.5 give the arc's midpoint (Origin)
                // and its tangent there (BasisX).
                Transform d = arc.ComputeDerivatives(0.5, true);
                XYZ tangent = d.BasisX.Normalize(); XYZ mid = d.Origin;
                // Rotates the tangent 90° to the left in plan, then flips it when side is −1.
                XYZ outward = new XYZ(-tangent.Y, tangent.X, 0).Multiply(side);
                BoundingSphere circle = default;
                circle.Center = new XYZ(arc.Center.X, arc.Center.Y, mid.Z);
                // When that direction points away from the centre, the radius grows by offset;
                // otherwise it shrinks. The centre takes the midpoint's Z.
                circle.Radius = arc.Radius + (outward.DotProduct(mid - circle.Center) > 0 ? offset : -offset);
                // If shrinking leaves a radius under 2 cm, no usable parallel arc remains and null
                // is returned.
                if (circle.Radius < MinTramo) return null;
                return (ProjectOntoCircle(start, ref circle), ProjectOntoCircle(end, ref circle), ProjectOntoCircle(mid, ref circle));
            }
            // A straight side moves rigidly along its left-hand plan normal, scaled by
            // side·offset. Example: direction (1,0,0), side 1, offset 0.5 gives a shift of (0,
            // 0.5, 0). A line has no midpoint, so the third item is null.
            XYZ dir = (end - start).Normalize();
            XYZ shift = new XYZ(-dir.Y, dir.X, 0).Multiply(side * offset);
            return (start + shift, end + shift, null);
        }

        /// <summary>Esquinas de los lados desplazados: cada lado se amplía o recorta hasta la
        /// intersección con el siguiente, salvo que quede a más de 3 m.</summary>
        public static List<(XYZ, XYZ, XYZ)> ConnectOffsetSides(List<(XYZ, XYZ, XYZ)> lados, bool cerrado)
        {
            ArcTangents tangents = new ArcTangents();
            tangents.lados = lados;
            int count = tangents.lados.Count;
            // With fewer than two sides there is no joint, and a copy of the input is returned.
            if (count < 2) return tangents.lados.ToList();
            tangents.PointPairs = tangents.lados.Select(SelectorCache.SharedInstance.TripleToPoints).ToList();
            int limit = cerrado ? count : count - 1;
            for (int i = 0; i < limit; i++)
            {
                int next = (i + 1) % count;
                // Each corner meets the tangent at the end of side i and the tangent at the start
                // of the next side, so curved sides join along their end directions rather than
                // their chords.
                XYZ corner = IntersectLines(tangents.PointPairs[i][1], tangents.ComputeTangentAt(i, 1), tangents.PointPairs[next][0], tangents.ComputeTangentAt(next, 0));
                if (corner is null || corner.DistanceTo(tangents.PointPairs[i][1]) > 9.84251968503937) continue; // paralelas: no hay esquina que ampliar
                tangents.PointPairs[i][1] = corner;
                tangents.PointPairs[next][0] = corner;
            }
            // The sides are rebuilt from the shared PointPairs, so every trimmed or extended
            // corner appears in both neighbouring sides.
            return tangents.lados.Select(tangents.BuildSideTriple).ToList();
        }

        /// <summary>Une extremos cercanos (a menos de 15 cm) de piezas distintas llevándolos a la
        /// intersección de sus direcciones.</summary>
        public static void JoinNearbyEnds(List<XYZ[]> items, List<(bool, bool)> cortes = null, List<XYZ> medios = null, Func<int, int, bool> filtro = null)
        {
            // The buffer is passed by ref to GetTangentAt and HasSignificantCorner so those
            // helpers see the same item arrays, cut flags and midpoints that are being edited
            // here.
            PointBuffer buffer;
            buffer.medios = medios;
            buffer.items = items;
            buffer.cortes = cortes;
            int count = buffer.items.Count;
            // Every unordered pair of pieces is tried once; filtro, when given, can exclude a
            // pair.
            for (int i = 0; i < count; i++)
                for (int j = i + 1; j < count; j++)
                {
                    if (filtro != null && !filtro(i, j)) continue;
                    // Entries 2 and 3 of each item hold the ends used to measure the gap. Entries
                    // 0 and 1 are the ends that get moved, so gap tests always use values that do
                    // not change.
                    for (int ei = 0; ei < 2; ei++)
                        for (int ej = 0; ej < 2; ej++)
                        {
                            double gap = buffer.items[i][2 + ei].DistanceTo(buffer.items[j][2 + ej]);
                            if (gap > 0.49212598425196846) continue; // 15 cm
                            // The pair is skipped unless these two ends are the closest matching:
                            // if either end is nearer the other piece's opposite end, this is not
                            // the meeting point.
                            if (buffer.items[i][2 + ei].DistanceTo(buffer.items[j][3 - ej]) < gap) continue;
                            if (buffer.items[j][2 + ej].DistanceTo(buffer.items[i][3 - ei]) < gap) continue;
                            var dj = buffer.items[j][1] - buffer.items[j][0];
                            var di = buffer.items[i][1] - buffer.items[i][0];
                            if (di.GetLength() < 1e-9 || dj.GetLength() < 1e-9) continue;
                            var corner = IntersectLines(buffer.items[i][ei], GetTangentAt(i, ei, ref buffer), buffer.items[j][ej], GetTangentAt(j, ej, ref buffer));
                            // A corner is rejected if it is more than 3 m away, if either helper
                            // reports a significant corner, or if it would leave either piece
                            // shorter than 2 cm.
                            if (corner is null || corner.DistanceTo(buffer.items[i][ei]) > 9.84251968503937
                                || HasSignificantCorner(i, ei, corner, ref buffer) || HasSignificantCorner(j, ej, corner, ref buffer)
                                || corner.DistanceTo(buffer.items[i][1 - ei]) < MinTramo
                                || corner.DistanceTo(buffer.items[j][1 - ej]) < MinTramo) continue;
                            // Only X and Y move, so each piece keeps its own height. Arrays are
                            // edited in place, so later pairs see ends already joined.
                            buffer.items[i][ei] = new XYZ(corner.X, corner.Y, buffer.items[i][ei].Z);
                            buffer.items[j][ej] = new XYZ(corner.X, corner.Y, buffer.items[j][ej].Z);
                        }
                }
        }

        /// <summary>Sentido de recorrido de los LADOS: −1 si es horario, 1 si es antihorario
        /// (o degenerado).</summary>
        public static double GetOrientationSign(IEnumerable<(XYZ, XYZ)> lados)
        {
            double sum = 0;
            // This is the trapezoid (shoelace) sum: it is positive for a clockwise loop in the
            // plan. A zero sum counts as counterclockwise.
            foreach ((var start, var end) in lados) sum += (end.X - start.X) * (end.Y + start.Y);
            return sum > 0 ? -1 : 1;
        }

        /// <summary>Huecos e insertos del muro a lo largo de un tramo recto, con su banda vertical.</summary>
        public static List<Interval> GetLinearWallOpenings(Wall muro, XYZ origin, XYZ direction, double length, double baseZ, Transform t = null)
        { PlanarProjector projector = new PlanarProjector(); projector.Origin = origin; projector.dirx = direction; return CollectWallOpenings(muro, projector.ProjectOntoDirection, length, baseZ, t); }

        /// <summary>Huecos e insertos del muro a lo largo de un arco, con su banda vertical.</summary>
        public static List<Interval> GetArcWallOpenings(Wall muro, Arc arco, double baseZ, Transform t = null)
        {
            ArcMeasure measure = new ArcMeasure();
            measure.arco = arco;
            measure.Center = measure.arco.Center;
            // The vector from the centre to the arc's start and the sign of the normal's Z give
            // ArcLengthAt its reference point and turning direction.
            measure.StartDirection = arco.GetEndPoint(0) - measure.Center;
            measure.sentido = arco.Normal.Z >= 0 ? 1 : -1;
            return CollectWallOpenings(muro, measure.ArcLengthAt, arco.Length, baseZ, t);
        }

        private static List<Interval> CollectWallOpenings(Wall muro, Func<XYZ, double> measure, double length, double baseZ, Transform t)
        {
            PointMapping mapping = new PointMapping();
            mapping.PointTransform = t;
            List<Interval> result = new List<Interval>();
            if (muro is null) return result;
            IList<ElementId> insertIds;
            // FindInserts includes rectangular openings, embedded walls and shared embedded
            // inserts, but not shadows. If the call throws, the wall reports no openings.
            try { insertIds = muro.FindInserts(true, false, true, true); }
            catch { return result; }
            Document document = muro.Document;
            foreach (ElementId id in insertIds)
            {
                Element insert = document.GetElement(id);
                if (insert is null) continue;
                // Huecos: su contorno, proyectado sobre el tramo.
                if (insert is Opening opening)
                {
                    List<XYZ> points = new List<XYZ>();
                    try
                    {
                        // A rectangular opening gives its corner points; any other shape gives the
                        // tessellated points of its boundary curves.
                        if (opening.IsRectBoundary) points.AddRange(opening.BoundaryRect);
                        else foreach (Curve boundary in opening.BoundaryCurves)
                                points.AddRange(boundary.Tessellate());
                    }
                    catch { continue; }
                    if (points.Count < 2) continue;
                    // The points are mapped through the optional transform before being measured,
                    // so they share the run's coordinate frame.
                    points = points.Select(mapping.ApplyTransform).ToList();
                    double min = points.Min(measure);
                    double max = points.Max(measure);
                    // Openings lying wholly more than 1 ft beyond either end of the run, or with
                    // no extent along it, are dropped.
                    if (max < -1 || min > length + 1 || max - min <= 0) continue;
                    // Widens the span by Holgura on each side, and stores heights relative to
                    // baseZ. Example: a span of 1.0 to 2.0 ft becomes about 0.9836 to 2.0164 ft.
                    result.Add(new Interval(min - Holgura, max + Holgura,
                        points.Min(p => p.Z) - baseZ, points.Max(p => p.Z) - baseZ));
                }
                // Insertos con punto de ubicación: medidas nominales del tipo; si faltan,
                // las de la caja del componente.
                else if (insert.Location is LocationPoint lp)
                {
                    XYZ position = mapping.PointTransform?.OfPoint(lp.Point) ?? lp.Point;
                    double center = measure(position);
                    // Only the insert's location point decides whether it belongs to this run,
                    // with the same 1 ft allowance as for openings.
                    if (center < -1 || center > length + 1) continue;
                    Element type = document.GetElement(insert.GetTypeId());
                    // Width and height each take the first positive value, tried in this order:
                    // generic family, door, window, then the parameter names listed.
                    double? width = GetParameterValue(type, BuiltInParameter.FAMILY_WIDTH_PARAM) ?? GetParameterValue(type, BuiltInParameter.DOOR_WIDTH) ?? GetParameterValue(type, BuiltInParameter.WINDOW_WIDTH) ?? GetParameterValueByName(type, new[] { Resources.Messages.aVU(), Resources.Messages.Gl(), Resources.Messages.GM() });
                    double? height = GetParameterValue(type, BuiltInParameter.FAMILY_HEIGHT_PARAM) ?? GetParameterValue(type, BuiltInParameter.DOOR_HEIGHT) ?? GetParameterValue(type, BuiltInParameter.WINDOW_HEIGHT) ?? GetParameterValueByName(type, new[] { Resources.Messages.aom(), Resources.Messages.Gn(), Resources.Messages.GO() });
                    double offset = 0;
                    Parameter offsetParam = insert.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM) ?? insert.get_Parameter(BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM);
                    if (offsetParam is not null && offsetParam.StorageType == StorageType.Double)
                        offset = offsetParam.AsDouble();                          // offset del host
                    if (!width.HasValue || !height.HasValue)
                    {
                        // A missing size falls back to the component's box, taken in the same
                        // transformed frame.
                        BoundingBoxXYZ box = new BoxElement(insert, mapping.PointTransform).Caja;
                        if (box is null) continue;
                        // A height from the box also resets the base to the box bottom relative to
                        // baseZ, replacing any host offset read above.
                        if (!height.HasValue) { height = box.Max.Z - box.Min.Z; offset = box.Min.Z - baseZ; }
                        // In plan the wider of the box's X and Y extents is taken as the width.
                        if (!width.HasValue) width = Math.Max(box.Max.X - box.Min.X, box.Max.Y - box.Min.Y);
                    }
                    double w = width.Value, h = height.Value;
                    if (w <= 0 || h <= 0) continue;
                    // The interval is centred on the location point, width w plus Holgura on each
                    // side. Its vertical range runs from offset to offset + h.
                    result.Add(new Interval(center - w / 2 - Holgura, center + w / 2 + Holgura, offset, offset + h));
                }
            }
            return result;
        }

        /// <summary>Un parámetro nominal no vacío, o null.</summary>
        private static double? GetParameterValue(Element element, BuiltInParameter parameter)
        {
            if (element is null) return null;
            try
            {
                Parameter p = element.get_Parameter(parameter);
                // Only length-type (double) values above zero count; zero, negatives, other
                // storage types and exceptions all give null.
                if (p is not null && p.StorageType == StorageType.Double)
                { double v = p.AsDouble(); if (v > 0) return v; }
            }
            catch { }
            return null;
        }
        /// <summary>Primer parámetro no vacío entre los nombres indicados; null si ninguno
        /// existe o viene vacío.</summary>
        private static double? GetParameterValueByName(Element e, params string[] nombres)
        {
            if (e is null) return null;
            foreach (string n in nombres)
            {
                // Names are tried in the order given, and the first positive double wins. Unlike
                // GetParameterValue, lookup errors are not caught here.
                Parameter p = e.LookupParameter(n);
                if (p is not null && p.StorageType == StorageType.Double)
                { double v = p.AsDouble(); if (v > 0) return v; }
            }
            return null;
        }

        /// <summary>Bandas de la cara del muro: tramos continuos entre vanos a toda la altura,
        /// y bajo y sobre cada vano. Las bandas que arrancan en el suelo empiezan en
        /// <paramref name="bottom"/>; se descartan las demasiado estrechas o bajas.</summary>
        public static List<WallBand> BuildWallBands(double length, double height, List<Interval> openings, double bottom)
        {
            List<WallBand> bands = new List<WallBand>();
            // Intervalos continuos entre aberturas y perforaciones (ordenados)
            List<Interval> sorted = openings.OrderBy(v => v.StartU).ThenBy(v => v.EndU).ThenBy(v => v.StartZ).ThenBy(v => v.EndZ).ToList();
            // reached is the furthest point along the wall already covered by an opening.
            double reached = 0;
            foreach (Interval v in sorted) // segmento continuo ANTES de cada vano
            {
                double from = Math.Max(0, v.StartU), to = Math.Min(length, v.EndU);
                // Example: length 10, openings [2,3] and [2.5,5]. The band 0–2 is emitted and
                // reached becomes 3. The second opening starts at 2.5, before 3, so no band is
                // added and reached becomes 5. The remainder 5–10 follows.
                if (from > reached + Tol) bands.Add(new WallBand(reached, from, 0, height));
                reached = Math.Max(reached, to);
            }
            // Remanente tras el último vano
            if (reached < length - Tol) bands.Add(new WallBand(reached, length, 0, height));
            // Bandas bajo y sobre cada vano
            foreach (Interval v in sorted)
            {
                double from = Math.Max(0, v.StartU), to = Math.Min(length, v.EndU);
                // Spans under 2 cm, after clipping to the wall, get no bands below or above.
                if (to - from < MinTramo) continue;
                // The band below an opening is clipped to the wall height. Overlapping openings
                // can produce overlapping below and above bands.
                if (v.StartZ > MinBanda) bands.Add(new WallBand(from, to, 0, Math.Min(v.StartZ, height)));
                if (height - v.EndZ > MinBanda) bands.Add(new WallBand(from, to, v.EndZ, height - v.EndZ));
            }
            // Descarte de tramos demasiado estrechos; las bandas que arrancan en el suelo
            // empiezan en la cota inferior indicada
            List<WallBand> result = new List<WallBand>();
            foreach (WallBand band in bands)
            {
                // The width and height limits apply to every band, including the full-height ones.
                if (band.T1 - band.T0 < MinTramo || band.Alto < MinBanda) continue;
                // A band starting at the floor is rebased to bottom and shortened by the same
                // amount. Example: base 0, height 8, bottom 0.5 becomes base 0.5, height 7.5.
                if (Math.Abs(band.Base) < Tol) result.Add(new WallBand(band.T0, band.T1, bottom, band.Alto - bottom));
                else result.Add(band);
            }
            return result;
        }

        // =================================================================
        //   3) DOCUMENTO — OBSTÁCULOS
        // =================================================================

        /// <summary>Cajas de los obstáculos del documento.</summary>
        public static List<BoxElement> CollectAllOpenings(Document document) => CollectWithLinkedElements(document, SelectorCache.SharedInstance.NonTypeFramingElements, true)
            .Concat(CollectElements(document, true)).Concat(CollectWithLinkedElements(document, SelectorCache.SharedInstance.NonTypeRoofElements, true))
            .Concat(CollectWithLinkedElements(document, SelectorCache.SharedInstance.NonTypeRoofElementsCopy, true)).ToList();

        /// <summary>Intervalos ocupados por las cajas a lo largo de un tramo recto.</summary>
        public static List<(double, double, double?)> SampleLinePlacements(List<BoxElement> boxes, XYZ origin, XYZ direction, double length, double lower, double upper)
        { RayPointSampler ray = new RayPointSampler(); ray.origin = origin; ray.dirx = direction; return BuildSlices(boxes, ray.PointAlong, length, new XYZ[] { ray.origin, ray.origin + ray.dirx.Multiply(length) }, lower, upper); }

        /// <summary>Intervalos ocupados por las cajas a lo largo de una curva.</summary>
        public static List<(double, double, double?)> SampleCurvePlacements(List<BoxElement> boxes, Curve curve, double lower, double upper)
        {
            CurveSampler sampler = new CurveSampler();
            sampler.curva = curve;
            // The curve's tessellation points serve as its sample points, and its length bounds
            // the placements.
            return BuildSlices(boxes, sampler.PointAtLength, sampler.curva.Length, sampler.curva.Tessellate(), lower, upper);
        }

        /// <summary>Intervalos ocupados por las cajas a lo largo de un recorrido dado por función,
        /// muestreado en 9 puntos.</summary>
        public static List<(double, double, double?)> SampleFunctionPlacements(List<BoxElement> boxes, Func<double, XYZ> pointAt, double length, double lower, double upper)
        { PointSampler sampler = new PointSampler(); sampler.punto = pointAt; sampler.largo = length; return BuildSlices(boxes, sampler.punto, sampler.largo, Enumerable.Range(0, 9).Select(sampler.SamplePoint).ToList(), lower, upper); }
    }
}
