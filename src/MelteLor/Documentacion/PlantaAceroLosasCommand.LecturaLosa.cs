/*
 * Reads one slab for the reinforcement plan. It collects hand-drawn Area Reinforcement meshes,
 * then the real straight centerlines of each Rebar, and derives a frame aligned with the main
 * bars, the ordered supports, and one bar series per layer with its role, extent, positions and
 * typical spacing. A shared FrameEdgeFilter carries the frame and thickness. It must hold the
 * final frame before the per-layer DirectionClassifier instances read it. The file also has
 * helpers for the slab's level and for planar geometry: flattening, point in polygon and distance
 * to a segment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

namespace MelteLor.Documentacion
{
    // Genera la planta de armaduras de las losas: las losas del nivel, la armadura dibujada desde las líneas de eje
    // reales de las Rebar y las mallas definidas como Area Reinforcement.
    public partial class PlantaAceroLosasCommand : MelteLor.Comun.ComandoSeguro
    {
        // ---------- datos de una losa ----------

        private static SlabData BuildSlabLayout(Document doc, Floor floor, List<ElementId> rebarIds, List<AreaReinforcement> areas, List<string> warnings)
        {
            var filter = new FrameEdgeFilter();

            // The first frame always runs along X, so early returns still carry a usable frame.
            var data = new SlabData { Losa = floor, Marco = CreateSlabFrame(floor, XYZ.BasisX, null) };

            // las mallas dibujadas a mano (Area Reinforcement), por separado: podrían estar trazadas en otra dirección
            foreach (var area in areas)
            {
                // A null set means fewer than three boundary segments were read. An Area
                // Reinforcement with no active mesh, read from the four calls in ReadBoundary,
                // gets its own warning. Either way the slab itself still goes on.
                var set = ReadBoundary(doc, area);
                if (set == null) { warnings.Add(string.Format(Resources.Messages.bkY(), floor.Id.Value, area.Id.Value)); continue; }
                if (set.InfMayor == null && set.InfMenor == null && set.SupMayor == null && set.SupMenor == null)
                { warnings.Add(string.Format(Resources.Messages.bky(), floor.Id.Value, area.Id.Value)); continue; }
                data.Mallas.Add(set);
            }

            // Meshes are already collected here, so a slab with only Area Reinforcement returns
            // with Mallas filled, no Series and ConApoyos left at its default.
            if (rebarIds.Count == 0) return data; // losa sin armadura dibujada

            // marco, espesor y la dirección de los apoyos: si la armadura principal no va según el marco leído,
            // se relee la losa con la dirección real de esa armadura
            var reader = new SlabGeometryReader(doc);
            SlabGeometry geometry = null;
            // Any failure of the geometry reader is swallowed. The filter then falls back to the
            // initial frame and to GetSlabThickness.
            try { geometry = reader.Read(floor, new SlabRebarDefinition()); } catch (Exception) { }
            filter.marco = geometry?.Frame ?? data.Marco;
            filter.espesor = geometry?.Thickness ?? GetSlabThickness(floor);

            // el eje real de cada barra existente, agrupado por tipo de barra
            var layers = new List<(RebarBarType tipo, List<Line> barras)>();
            // One entry is added per Rebar element, tagged with its bar type. Elements that are
            // not Rebar, or whose type is not a RebarBarType, are skipped.
            foreach (var id in rebarIds)
            {
                if (!(doc.GetElement(id) is Rebar rebar)) continue;
                if (!(doc.GetElement(rebar.GetTypeId()) is RebarBarType barType)) continue;
                var lines = new List<Line>();
                // Every bar position of a set is visited. Positions excluded from the set are
                // skipped, and an exception on one position drops only that position.
                for (var position = 0; position < rebar.NumberOfBarPositions; position++)
                {
                    try
                    {
                        if (!rebar.DoesBarExistAtPosition(position)) continue;
                        // Only Line segments count, so hooks and bends drawn as arcs never become
                        // the axis of a bar.
                        var longest = rebar.GetTransformedCenterlineCurves(false, true, true, MultiplanarOption.IncludeAllMultiplanarCurves, position)
                            .OfType<Line>().OrderByDescending(DelegateCache.LineLengthKey ?? (DelegateCache.LineLengthKey = new Func<Line, double>(DelegateCache.Instance.LineLength))).FirstOrDefault(); // la más larga
                        if (longest != null) lines.Add(longest);
                    }
                    catch (Exception) { }
                }
                // A Rebar that gave no straight segment at any position adds no layer. If none
                // did, the slab returns with meshes only.
                if (lines.Count > 0) layers.Add((barType, lines));
            }
            if (layers.Count == 0) return data;

            // la armadura principal marca la dirección de los apoyos
            var main = layers.Where(filter.IsBottomLayer).ToList();
            // With main layers, the direction is that of the first bar of the top-ranked main
            // layer. Otherwise it comes from the floor's SpanDirectionAngle in plan: for an angle
            // of 0 that is (1, 0, 0).
            var spanDirection = main.Count > 0 ? main.OrderByDescending(DelegateCache.LayerLengthKey ?? (DelegateCache.LayerLengthKey = new Func<(RebarBarType tipo, List<Line> barras), double>(DelegateCache.Instance.LayerLength))).First().barras[0].Direction : new XYZ(Math.Cos(floor.SpanDirectionAngle), Math.Sin(floor.SpanDirectionAngle), 0);
            var aligned = geometry;
            // Abs makes opposite directions equal. The slab is read again only when the angle
            // between U and the span direction passes about 2.6 degrees, since acos(0.999) is
            // about 0.045 rad.
            if (geometry != null && Math.Abs(geometry.Frame.U.DotProduct(spanDirection.Normalize())) < 0.999)
            {
                // If the second read fails, aligned becomes null. Then ConApoyos is false, Apoyos
                // is empty and the frame is rebuilt from the first read's origin and normal.
                try { aligned = reader.Read(floor, new SlabRebarDefinition { SpanDirectionOverride = spanDirection }); }
                catch (Exception) { aligned = null; }
            }
            data.Marco = aligned?.Frame ?? CreateSlabFrame(floor, spanDirection, geometry?.Frame);
            data.Apoyos = aligned?.Supports.OrderBy(DelegateCache.SupportPositionKey ?? (DelegateCache.SupportPositionKey = new Func<SlabSupport, double>(DelegateCache.Instance.SupportPosition))).ToList() ?? new List<SlabSupport>();
            data.ConApoyos = aligned != null;
            // This must be set before the loop below, because each classifier reads the frame
            // through frameHolder.
            filter.frameGeometry = data.Marco;

            foreach (var (barType, lines) in layers)
            {
                // A new classifier is made for each layer because segunU changes with the role of
                // that layer.
                var classifier = new DirectionClassifier { frameHolder = filter };

                // las que van a lo largo del marco son las de la losa; las perpendiculares, las de reparto (si no coinciden con el marco no se dibujan)
                var first = lines[0];
                // The whole layer takes its role from its first bar. For example, a direction
                // (0.95, 0.31, 0) against U = (1, 0, 0) gives alongU = 0.95. That passes 0.9,
                // which is about 26 degrees, so the boolean from IsBottomBar picks Positivo (bottom) when true and
                // Baston (top) when false.
                var alongU = Math.Abs(first.Direction.DotProduct(classifier.frameHolder.frameGeometry.U));
                var alongV = Math.Abs(first.Direction.DotProduct(classifier.frameHolder.frameGeometry.V));
                var bottom = classifier.frameHolder.IsBottomBar(first);
                RebarRole role;
                // Bars along V are kept only when IsBottomBar returns false, as Temperatura. Bars along V
                // with IsBottomBar true, and bars at a skew to both axes, only raise Otras.
                if (alongU >= 0.9) role = bottom ? RebarRole.Positivo : RebarRole.Baston;
                else if (alongV >= 0.9 && !bottom) role = RebarRole.Temperatura;
                else { data.Otras++; continue; }
                classifier.segunU = role != RebarRole.Temperatura;

                // The extent is the smallest value from the classifier's StartAlong and the largest
                // from its EndAlong, taken over all bars. Pos holds one value per bar from Across, in the cached
                // order.
                var series = new RebarSeries
                {
                    Papel = role,
                    Tipo = barType,
                    Diam = BarDiameterText(barType),
                    LengthStart = lines.Min(classifier.StartAlong),
                    LengthEnd = lines.Max(classifier.EndAlong),
                    Pos = lines.Select(classifier.Across).OrderBy(DelegateCache.PositionKey ?? (DelegateCache.PositionKey = new Func<double, double>(DelegateCache.Instance.Position))).ToList()
                };
                // separación típica: mediana de la distancia entre barras contiguas
                var gaps = series.Pos.Zip(series.Pos.Skip(1), DelegateCache.SpanDifference ?? (DelegateCache.SpanDifference = new Func<double, double, double>(DelegateCache.Instance.Gap))).Where(DelegateCache.IsPositiveSpan ?? (DelegateCache.IsPositiveSpan = new Func<double, bool>(DelegateCache.Instance.IsPositive))).OrderBy(DelegateCache.SpacingKey ?? (DelegateCache.SpacingKey = new Func<double, double>(DelegateCache.Instance.Spacing))).ToList();
                // The middle element of the ordered gaps is taken. With three gaps index 1 is
                // used; with four, index 2, the upper of the two middle ones. With fewer than two
                // bars, or no gap passing the filter, Sep is 0.
                series.Sep = gaps.Count > 0 ? gaps[gaps.Count / 2] : 0;
                data.Series.Add(series);
            }
            return data;
        }

        // ---------- mallas dibujadas en el diálogo de Area Reinforcement ----------

        // Marco de la losa con la dirección dada: el origen y la normal del marco previo o, si falta, el centro
        // superior del recuadro de la losa y la vertical.
        private static SlabFrame CreateSlabFrame(Floor floor, XYZ direction, SlabFrame previo)
        {
            // The origin and normal of an earlier frame are kept, so a re-aimed frame stays on the
            // plane already read.
            var origin = previo?.Origin;
            // Without an earlier frame, the origin is the plan centre of the bounding box at its
            // top. Without a box, it is the model origin.
            if (origin == null) { var box = floor.get_BoundingBox(null); origin = box != null ? new XYZ((box.Min.X + box.Max.X) / 2, (box.Min.Y + box.Max.Y) / 2, box.Max.Z) : XYZ.Zero; }
            var normal = previo?.Normal ?? XYZ.BasisZ;
            // If SlabFrame rejects this origin, normal and direction, the fallback is vertical and
            // along X, and the requested direction is lost.
            try { return new SlabFrame(origin, normal, direction); }
            catch (Exception) { return new SlabFrame(origin, XYZ.BasisZ, XYZ.BasisX); }
        }

        // Las cuatro mallas (inferior/superior x mayor/menor) y los bordes de un Area Reinforcement; null si no tiene contorno.
        private static BoundaryRebarSet ReadBoundary(Document doc, AreaReinforcement area)
        {
            var set = new BoundaryRebarSet();
            // Each boundary curve is tessellated into straight segments, flattened to Z = 0. An
            // arc therefore adds several segments.
            foreach (var curveId in area.GetBoundaryCurveIds())
            {
                if (!(doc.GetElement(curveId) is AreaReinforcementCurve boundary) || boundary.Curve == null) continue;
                var points = boundary.Curve.Tessellate();
                for (var i = 0; i + 1 < points.Count; i++) set.Bordes.Add((FlattenToPlane(points[i]), FlattenToPlane(points[i + 1])));
            }
            // Fewer than three segments cannot enclose an area, so the caller gets null and warns.
            if (set.Bordes.Count < 3) return null;

            // The main direction is folded to one half-plane, so (-1, 0, 0) and (1, 0, 0) store
            // the same value. A vertical or zero direction gives X.
            set.Mayor = NormalizePlanar(area.Direction) is XYZ major ? ToUpperHalfDirection(major) : XYZ.BasisX;
            set.InfMayor = ReadCoverSpec(doc, area, (BuiltInParameter)(-1018103L), (BuiltInParameter)(-1018107L), (BuiltInParameter)(-1018123L));
            set.InfMenor = ReadCoverSpec(doc, area, (BuiltInParameter)(-1018104L), (BuiltInParameter)(-1018108L), (BuiltInParameter)(-1018124L));
            set.SupMayor = ReadCoverSpec(doc, area, (BuiltInParameter)(-1018100L), (BuiltInParameter)(-1018105L), (BuiltInParameter)(-1018121L));
            set.SupMenor = ReadCoverSpec(doc, area, (BuiltInParameter)(-1018102L), (BuiltInParameter)(-1018106L), (BuiltInParameter)(-1018122L));
            // DeMelteLor is true only when that parameter's text matches the resource string,
            // ignoring case. A missing parameter gives false.
            set.DeMelteLor = string.Equals(area.get_Parameter((BuiltInParameter)(-1154614L))?.AsString(), Resources.Messages.Yv(), StringComparison.OrdinalIgnoreCase);
            return set;
        }

        // Una malla del diálogo (presencia + diámetro + separación) o null si no está presente.
        private static BarSpec ReadCoverSpec(Document doc, Element element, BuiltInParameter activeParam, BuiltInParameter typeParam, BuiltInParameter spacingParam)
        {
            // The mesh counts only when its presence flag reads exactly 1. A missing parameter
            // gives null here and so no mesh.
            if (element.get_Parameter(activeParam)?.AsInteger() != 1) return null;
            if (!(doc.GetElement(element.get_Parameter(typeParam)?.AsElementId() ?? ElementId.InvalidElementId) is RebarBarType barType)) return null;
            var spacing = element.get_Parameter(spacingParam)?.AsDouble() ?? 0;
            // A spacing at or below 1e-6 feet, including a missing value read as 0, means no mesh.
            return spacing > 1e-06 ? new BarSpec(BarDiameterText(barType), spacing) : null;
        }

        // Diámetro de una barra como texto: el nominal o, si falta, el del modelo.
        private static string BarDiameterText(RebarBarType barType)
        {
            // A nominal diameter of zero or less falls back to the model diameter.
            double diameter = barType.BarNominalDiameter > 1e-9 ? barType.BarNominalDiameter : barType.BarModelDiameter;
            return MelteLor.Instalaciones.RotulosRedCommand.FormatDiameter(diameter);
        }

        // Longitud en pies a metros, como texto.
        private static string FeetToMetersText(double feet) => (feet / FeetPerMeter).ToString(Resources.Messages.JO(), Inv);

        /// <summary>
        /// If the type cannot be found, a fixed resource text is used as the name.
        /// </summary>
        private static string FloorTypeName(Floor floor) => floor.Document.GetElement(floor.GetTypeId())?.Name ?? Resources.Messages.bu();

        // Espesor de la losa: su parámetro, el de la estructura o el parámetro del tipo y, si no, la altura de su recuadro.
        private static double GetSlabThickness(Floor floor)
        {
            var type = floor.Document.GetElement(floor.GetTypeId());
            // The same parameter is tried on the instance first and, two steps later, on the type.
            // The compound structure width comes in between.
            var thickness = floor.get_Parameter((BuiltInParameter)(-1001900L))?.AsDouble() ?? 0;
            if (thickness <= 0) thickness = (type as FloorType)?.GetCompoundStructure()?.GetWidth() ?? 0;
            if (thickness <= 0) thickness = type?.get_Parameter((BuiltInParameter)(-1001900L))?.AsDouble() ?? 0;
            // The bounding box height is the last resort. With no box either, the result is 0.
            if (thickness <= 0) { var box = floor.get_BoundingBox(null); if (box != null) thickness = box.Max.Z - box.Min.Z; }
            return thickness;
        }

        // Descarta las losas delgadas; del resto, valen las estructurales o aquellas cuyo tipo lleva alguna de las palabras clave.
        private static bool IsExcludedSlab(Floor floor)
        {
            // A slab below this thickness, including one read as 0, returns false before its type
            // is looked at.
            if (GetSlabThickness(floor) < 0.39370078740157477)
                return false;
            var typeName = FloorTypeName(floor).ToLowerInvariant();
            // Otherwise the result is true when the integer parameter equals 1, or when the
            // lowercased type name contains any of the resource keywords.
            return floor.get_Parameter((BuiltInParameter)(-1001954L))?.AsInteger() == 1 || typeName.Contains(Resources.Messages.Bef()) || typeName.Contains(Resources.Messages.bkZ()) || typeName.Contains(Resources.Messages.bkz()) || typeName.Contains(Resources.Messages.bLA()) || typeName.Contains(Resources.Messages.aXS());
        }

        // ---------- nivel que muestra la losa ----------

        // El nivel al que pertenece la losa, según las cotas de su cara superior.
        private static Level FindSlabLevel(Floor floor, List<Level> levels)
        {
            var selector = new FloorLevelSelector { floor = floor, niveles = levels };
            var box = selector.floor.get_BoundingBox(null);
            // With no bounding box or no levels there is nothing to choose from, so the result is
            // null.
            if (box == null || selector.niveles.Count == 0) return null;
            selector.tolerance = 1.148293963254593;
            selector.alto = box.Max.Z;
            // Both heights start at the box top. If reading the top faces throws, the spread stays
            // zero and only the top height is tried.
            var low = selector.alto;
            try
            {
                var heights = HostObjectUtils.GetTopFaces(selector.floor).Select(selector.GeometryOf).OfType<Face>()
                  .SelectMany(DelegateCache.FaceLoopsSelector ?? (DelegateCache.FaceLoopsSelector = new Func<Face, IEnumerable<CurveLoop>>(DelegateCache.Instance.FaceLoops)))
                  .SelectMany(DelegateCache.LoopCurvesSelector ?? (DelegateCache.LoopCurvesSelector = new Func<CurveLoop, IEnumerable<Curve>>(DelegateCache.Instance.LoopCurves)))
                  .SelectMany(DelegateCache.CurveVerticesSelector ?? (DelegateCache.CurveVerticesSelector = new Func<Curve, IEnumerable<XYZ>>(DelegateCache.Instance.CurveVertices))).Select(DelegateCache.VertexHeightSelector ?? (DelegateCache.VertexHeightSelector = new Func<XYZ, double>(DelegateCache.Instance.VertexHeight))).ToList();
                // The spread of top-face vertex heights is how a sloped or stepped top is
                // detected.
                if (heights.Count > 0) { low = heights.Min(); selector.alto = heights.Max(); }
            }
            catch (Exception) { }
            // For a sloped top spanning more than Tolerance, the low height is tried first and
            // then the high one. A flat top tries only its height.
            var level = selector.alto - low > Tolerance ? selector.NearestLevel(low) ?? selector.NearestLevel(selector.alto) : selector.NearestLevel(selector.alto);
            // If no level matched, the fallbacks are the last level passing the selector's IsAtOrBelowTop
            // and then the first level in the selector's DistanceToTop order. The list is never empty here because
            // of the check above.
            return level ?? selector.niveles.LastOrDefault(selector.IsAtOrBelowTop) ?? selector.niveles.OrderBy(selector.DistanceToTop).First();
        }

        // ---------- geometría ----------

        // Proyecta un punto al plano de la planta (cota 0) conservando dónde está en ella.
        private static XYZ FlattenToPlane(XYZ point) => new XYZ(point.X, point.Y, 0);

        // Dirección reducida a la planta y normalizada; null si no tiene componente en planta.
        private static XYZ NormalizePlanar(XYZ direction) { var planar = new XYZ(direction.X, direction.Y, 0); return planar.GetLength() < 1e-09 ? null : planar.Normalize(); }

        // Signo de una dirección en planta para que todas apunten al mismo lado (las direcciones opuestas valen lo mismo).
        private static XYZ ToUpperHalfDirection(XYZ direction)
        {
            var planar = NormalizePlanar(direction) ?? XYZ.BasisX;
            // The sign is flipped when X is negative, or when X is about zero and Y is negative.
            // So (-1, 0) gives (1, 0) and (0, -1) gives (0, 1).
            return planar.X < -1e-06 || (Math.Abs(planar.X) <= 1e-06 && planar.Y < 0) ? planar.Negate() : planar;
        }

        // Cota del plano del marco en un punto en planta.
        private static XYZ ProjectOntoFrame(SlabFrame frame, XYZ point)
        {
            var normal = frame.Normal;
            // A frame with a horizontal normal has no single height over a plan point, so the
            // point is returned unchanged.
            if (Math.Abs(normal.Z) < 1e-06) return point;
            // The plane equation is solved for Z. With origin Z = 3 and normal (0, 0, 1), every
            // point gets Z = 3.
            var z = frame.Origin.Z - ((point.X - frame.Origin.X) * normal.X + (point.Y - frame.Origin.Y) * normal.Y) / normal.Z;
            return new XYZ(point.X, point.Y, z);
        }

        // Los puntos de la geometría de un elemento.
        private static List<XYZ> CollectGeometryPoints(Element element)
        {
            var collector = new EdgeCollector { Points = new List<XYZ>() };
            // Fine detail is asked for, so the points come from the most detailed geometry of the
            // element.
            CollectEdgePoints(element.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }), ref collector);
            return collector.Points;
        }

        // Los tramos del contorno de la cara superior real de la losa, en planta; vacío si la geometría no se puede leer.
        private static List<(XYZ a, XYZ b)> GetTopFaceEdges(Floor floor)
        {
            var holder = new FloorGeometryHolder { Floor = floor };
            var edges = new List<(XYZ a, XYZ b)>();
            try
            {
                // A geometry read failure at any point leaves only the segments gathered before
                // it. A fully unreadable slab gives an empty list.
                foreach (var face in HostObjectUtils.GetTopFaces(holder.Floor).Select(holder.referenceToGeometry ?? (holder.referenceToGeometry = new Func<Reference, GeometryObject>(holder.GetGeometry))).OfType<Face>())
                    foreach (var loop in face.GetEdgesAsCurveLoops())
                        foreach (var curve in loop)
                        {
                            var points = curve.Tessellate(); // los tramos curvos también
                            for (var i = 0; i + 1 < points.Count; i++) edges.Add((FlattenToPlane(points[i]), FlattenToPlane(points[i + 1])));
                        }
            }
            catch (Exception) { }
            return edges;
        }

        // ¿El punto cae dentro del polígono? Regla de los cruces.
        private static bool IsInsidePolygon(List<(XYZ a, XYZ b)> edges, XYZ point)
        {
            var inside = false;
            foreach (var edge in edges)
            {
                var start = edge.a; var end = edge.b;
                // A segment counts only when it straddles the point's Y, with one end strictly
                // above. Horizontal segments are skipped, so the division never has a zero
                // denominator. Each crossing to the right of the point flips the result.
                if ((start.Y > point.Y) != (end.Y > point.Y) && point.X < (end.X - start.X) * (point.Y - start.Y) / (end.Y - start.Y) + start.X) inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Gives the plan (XY) distance from a point to the nearest point of a segment, with the
        /// projection clamped to the segment's ends.
        /// </summary>
        private static double DistanceToSegment(XYZ point, XYZ start, XYZ end)
        {
            var dx = end.X - start.X; var dy = end.Y - start.Y; var lengthSq = dx * dx + dy * dy;
            // A zero-length segment gives t = 0, the distance to its start. For the point (1, 1)
            // and the segment (0, 0)-(2, 0), t = 0.5 and the distance is 1.
            var t = lengthSq < 1e-12 ? 0.0 : Math.Max(0.0, Math.Min(1.0, ((point.X - start.X) * dx + (point.Y - start.Y) * dy) / lengthSq));
            var ex = start.X + t * dx - point.X; var ey = start.Y + t * dy - point.Y;
            return Math.Sqrt(ex * ex + ey * ey);
        }
    }
}
