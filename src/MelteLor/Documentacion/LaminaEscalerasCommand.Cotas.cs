/*
 * Adds annotations to one stair flight in a section view: an elevation mark at each tread and
 * landing, and optionally one dimension between two treads. CreateStairDimensions builds the list
 * of heights to mark and tries spot elevations on faces found by CollectLandingFaces or
 * FindFloorTopFace. It keeps those spots only if every one reports its expected height; otherwise
 * it deletes them and draws text labels through DrawStepLabel. ApplySpotDimensionSide runs the
 * height check once and stores the result in the shared DimensionOutcome, which later calls read.
 * Every mark placed also adds a rectangle to cajas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using MelteLor.Comun;
using MelteLor.Ubicacion;

namespace MelteLor.Documentacion
{
    public partial class LaminaEscalerasCommand : ComandoSeguro
    {
        /// <summary>
        /// Returns the number of spot elevations kept, the number of text labels drawn, and the
        /// side used. outcome carries state between calls: Sirven null means untested, true means
        /// spots report correct values, and false disables spots from then on.
        /// </summary>
        private static (int conCota, int puntoOro, int huecoDir) CreateStairDimensions(Document doc, CircleContext ctx, StairFlight flight, int scale, double zeroElevation, bool useSpotElevations, DimensionOutcome outcome, LaminaVolumetria.SheetDrawer drawer, List<(double x1, double z1, double x2, double z2)> cajas, List<string> notes)
        {
            DimensionContext context = new DimensionContext();
            context.cero = zeroElevation;
            // Labels go to the side opposite the flight's direction as seen along the view's X
            // axis: -1 when the flight runs toward +X, otherwise 1.
            int side = ctx.AxisX.DotProduct(flight.Direction) > 0 ? -1 : 1;
            double textHeight = useSpotElevations ? 2.0 : scale >= 50 ? 1.8 : 2.2;
            double riser = flight.CenterProjection / ctx.ScaleMm;
            // For example, with riser 6 and text height 2: 6-2-1=3 is at least 1.2, so offset =
            // min(4,3) = 3. With riser 3 the result is 0, below 1.2, so offset = 3+0.8 = 3.8.
            double offset = (riser - textHeight - 1.0) >= 1.2 ? Math.Min(4.0, riser - textHeight - 1.0) : riser + 0.8;
            // When steps are too close for a line of text, odd-indexed labels are raised by
            // extraOffset so that neighbouring labels don't overlap.
            bool alternate = riser < textHeight + 0.5;
            double extraOffset = riser + textHeight + 0.6;
            // Each point holds an elevation z and a position p along the flight direction. Treads
            // are flagged c = true and landings false.
            var points = new List<(double z, double p, bool c)>();
            if (flight.ZBase != null)
            {
                // The base landing mark sits half a Projection before the first tread starts. The
                // arrival landing below mirrors this after the last tread.
                points.Add((flight.ZBase.Value, flight.Huellas[0].StartX - (flight.Projection / 2.0), false));
            }
            foreach (var huella in flight.Huellas)
            {
                points.Add((huella.Elevation, huella.Centro.DotProduct(flight.Direction), true));
            }
            if (flight.ZLlegada != null)
            {
                points.Add((flight.ZLlegada.Value, flight.Huellas[flight.Huellas.Count - 1].EndX + (flight.Projection / 2.0), false));
            }
            // conCota records the indexes of points whose spot elevation was kept. The text-label
            // loop at the end skips those indexes.
            context.conCota = new HashSet<int>();
            if (useSpotElevations)
            {
                // Once an earlier flight set Sirven to false, spot elevations are skipped and only
                // text labels are drawn.
                if (outcome.Sirven != false)
                {
                    // The chosen spot type is the precise one or the standard one, depending on
                    // the points.
                    bool precise = points.Any(context.IsListedDimension);
                    var spotType = GetOrCreateSpotDimensionType(doc, precise);
                    if (spotType == null)
                    {
                        // With no usable spot type, spots are turned off for every later call, and
                        // the reason is recorded.
                        outcome.Sirven = false;
                        outcome.Motivo = Resources.Messages.SpotTypeUnavailable();
                    }
                    else
                    {
                        var faces = CollectLandingFaces(doc, ctx.View, flight);
                        var spots = new List<(int i, SpotDimension d, double dz)>();
                        for (int i = 0; i < points.Count; i++)
                        {
                            var filter = new FaceNearPointFilter();
                            filter.Elevation = points[i].z;
                            // The point lies at the flight's mid width and at the point's own
                            // elevation, so the face search below matches by both position and
                            // height.
                            filter.punto = flight.Direction * points[i].p + (flight.WidthDirection * flight.MidWidth) + (XYZ.BasisZ * filter.Elevation);
                            // Run and landing faces are tried first, then floor top faces. A point
                            // with neither is skipped, so it gets no spot.
                            var faceRef = faces.FirstOrDefault(filter.IsFaceNearby).cr ?? FindFloorTopFace(doc, filter.Elevation, filter.punto);
                            if (faceRef == null)
                            {
                                continue;
                            }
                            double px = ctx.ProjectOnX(filter.punto), py = ctx.ProjectOnZ(filter.punto);
                            // Unlike the text path, the spot's leader height adds half the text
                            // height.
                            double height = ((alternate && (i % 2) == 1) ? (offset + extraOffset) : offset) + (textHeight / 2.0);
                            SpotDimension spot = null;
                            try
                            {
                                spot = doc.Create.NewSpotElevation(ctx.View, faceRef, ctx.PointAt(px, py), ctx.PointAt(px, py + (height * ctx.ScaleMm)), ctx.PointAt(px + (side * 1.5 * ctx.ScaleMm), py + (height * ctx.ScaleMm)), ctx.PointAt(px, py), true);
                                if (spot == null)
                                {
                                    continue;
                                }
                                if (spot.GetTypeId() != spotType.Id)
                                {
                                    spot.ChangeTypeId(spotType.Id);
                                }
                                var prefix = spot.get_Parameter(BuiltInParameter.SPOT_ELEV_SINGLE_OR_UPPER_PREFIX);
                                // A spot whose prefix can't be set throws here. The catch then
                                // deletes it, so no mark is left half-configured.
                                if (prefix == null || prefix.IsReadOnly || !prefix.Set(Resources.Messages.ElevationPrefix()))
                                {
                                    throw new InvalidOperationException(Resources.Messages.PrefixNotSettable());
                                }
                                // dz is the height the spot should report, measured from the zero
                                // elevation.
                                spots.Add((i, spot, filter.Elevation - context.cero));
                            }
                            catch (Exception)
                            {
                                if (spot != null)
                                {
                                    try { doc.Delete(spot.Id); } catch (Exception) { }
                                }
                            }
                        }
                        // Only the first spot is used to find the working relative-base setting,
                        // and only while the outcome is still untested.
                        if (spots.Count > 0 && outcome.Sirven == null)
                        {
                            ApplySpotDimensionSide(doc, spotType, spots[0].d, spots[0].dz, outcome);
                        }
                        // Regeneration makes the spot values reflect any base change before they
                        // are read.
                        if (outcome.Sirven == true)
                        {
                            doc.Regenerate();
                        }
                        foreach (var spot in spots)
                        {
                            // If spots were found not to work, every spot is deleted. Otherwise
                            // only spots reading within 0.003 of their expected height are kept.
                            if (outcome.Sirven == true)
                            {
                                var value = ReadSpotDimensionValue(spot.d);
                                if (value != null && Math.Abs(value.Value - spot.dz) <= 0.003)
                                {
                                    context.conCota.Add(spot.i);
                                    continue;
                                }
                            }
                            try { doc.Delete(spot.d.Id); } catch (Exception) { }
                        }
                        // All or nothing: if some points kept a spot but others didn't (including
                        // points with no face), the spots picked by IsListedDimension are deleted
                        // and conCota is cleared. Every point then falls back to a text label.
                        if (context.conCota.Count > 0 && context.conCota.Count < points.Count)
                        {
                            foreach (var spot in spots.Where(context.IsListedDimension))
                            {
                                try { doc.Delete(spot.d.Id); } catch (Exception) { }
                            }
                            context.conCota.Clear();
                        }
                    }
                }
            }
            // placed counts text labels only.
            int placed = 0;
            for (int i = 0; i < points.Count; i++)
            {
                var point = points[i];
                double elevation = point.z;
                double along = point.p;
                XYZ location = flight.Direction * along + (flight.WidthDirection * flight.MidWidth) + (XYZ.BasisZ * elevation);
                double px = ctx.ProjectOnX(location), py = ctx.ProjectOnZ(location);
                double height = (alternate && (i % 2) == 1) ? (offset + extraOffset) : offset;
                // Revit stores lengths in feet, so dividing by FeetPerMeter gives meters for
                // the label.
                string label = Resources.Messages.ElevationPrefix() + FormatLengthOrDash((elevation - context.cero) / FeetPerMeter);
                // Estimated label width: characters × 1.9 × textHeight / 2.5, plus 1.5 where a
                // spot is kept. For example, 7 characters at text height 2.0 gives 10.64.
                double width = label.Length * 1.9 * textHeight / 2.5 + (context.conCota.Contains(i) ? 1.5 : 0);
                // Bounds are recorded for every point, including those with a kept spot, so that
                // later placements in cajas can avoid overlapping them.
                cajas.Add(MakeBounds(px + side * 0.8 * ctx.ScaleMm, py + height * ctx.ScaleMm, px + (side * (0.8 + width) * ctx.ScaleMm), py + ((height + (textHeight * 1.3)) * ctx.ScaleMm)));
                if (!context.conCota.Contains(i))
                {
                    DrawStepLabel(doc, ctx, px, py, height, textHeight, side, label, drawer.GetOrCreateTextType(textHeight, false));
                    placed++;
                }
            }
            return (context.conCota.Count, placed, side);
        }

        /// <summary>
        /// Draws a vertical leader from 0.3 above the point up to the label's mid height. The text
        /// starts 0.8 to the side, aligned away from the leader and resting on that height.
        /// </summary>
        private static void DrawStepLabel(Document doc, CircleContext ctx, double x, double y, double height, double textHeight, int side, string text, ElementId textTypeId)
        {
            CreateDetailLine(doc, ctx.View, ctx.PointAt(x, y + (0.3 * ctx.ScaleMm)), ctx.PointAt(x, y + ((height + (textHeight / 2.0)) * ctx.ScaleMm)), null);
            CreateTextNote(doc, ctx.View, ctx.PointAt(x + (side * 0.8 * ctx.ScaleMm), y + ((height + (textHeight / 2.0)) * ctx.ScaleMm)), text, textTypeId, side < 0 ? HorizontalTextAlignment.Right : HorizontalTextAlignment.Left, VerticalTextAlignment.Bottom);
        }

        /// <summary>
        /// Gathers upward-facing planar faces (normal Z above 0.99) that have references, from the
        /// run and each landing element. Each face is keyed by its origin height. Passing the view
        /// makes the geometry match what that view shows.
        /// </summary>
        private static List<(double z, PlanarFace cara, Reference cr)> CollectLandingFaces(Document doc, View view, StairFlight flight)
        {
            var faces = new List<(double z, PlanarFace cara, Reference cr)>();
            var options = new Options() { ComputeReferences = true, View = view };
            foreach (Element element in new Element[] { flight.Run }.Concat(flight.Info.Descansos.Select(DelegateCache.Instance.RunElement)))
            {
                foreach (Solid solid in GetSolids(element, options))
                {
                    foreach (PlanarFace face in solid.Faces.OfType<PlanarFace>())
                    {
                        if (face.FaceNormal.Z > 0.99 && face.Reference != null)
                        {
                            faces.Add((face.Origin.Z, face, face.Reference));
                        }
                    }
                }
            }
            return faces;
        }

        /// <summary>
        /// A point counts as on the face when it projects onto it within the tolerance. Any
        /// exception from the projection counts as not on the face.
        /// </summary>
        private static bool IsPointOnFace(PlanarFace face, XYZ point)
        {
            try
            {
                var result = face.Project(point);
                return result != null && result.Distance < 0.06561679790026247;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Searches floors whose bounding box contains the point within a tolerance, skipping floor
        /// types that match ContainsKeyword. Returns the first top face that is horizontal, lies
        /// within 0.003 of the elevation and contains the point. Any exception yields null.
        /// </summary>
        private static Reference FindFloorTopFace(Document doc, double elevation, XYZ point)
        {
            try
            {
                foreach (Floor floor in new FilteredElementCollector(doc).OfClass(typeof(Floor)).WherePasses(new BoundingBoxContainsPointFilter(point, 0.16404199475065617)).Cast<Floor>())
                {
                    if (global::Geometry.FormworkTools.ContainsKeyword(floor.FloorType?.Name))
                    {
                        continue;
                    }
                    foreach (Reference topRef in HostObjectUtils.GetTopFaces(floor))
                    {
                        var face = floor.GetGeometryObjectFromReference(topRef) as PlanarFace;
                        if (face != null && Math.Abs(face.Origin.Z - elevation) < 0.003 && face.FaceNormal.Z > 0.99 && IsPointOnFace(face, point))
                        {
                            return topRef;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Tries relative-base values on the spot type until the sample spot reads its expected
        /// height. On success it records Sirven = true and the working Base. After both tries fail,
        /// spots are disabled, with a reason that depends on whether the value could be read.
        /// </summary>
        private static void ApplySpotDimensionSide(Document doc, SpotDimensionType spotType, SpotDimension spot, double expected, DimensionOutcome outcome)
        {
            var baseParam = spotType.get_Parameter(BuiltInParameter.SPOT_ELEV_RELATIVE_BASE);
            var levelBase = 0;
            try
            {
                // The starting candidate comes from the relative-base setting of the first level's
                // type; it is 0 when that setting can't be read.
                var level = new FilteredElementCollector(doc).OfClass(typeof(Level)).FirstElement() as Level;
                if (level != null)
                {
                    var levelType = doc.GetElement(level.GetTypeId()) as ElementType;
                    if (levelType != null)
                    {
                        levelBase = levelType.get_Parameter(BuiltInParameter.LEVEL_RELATIVE_BASE_TYPE)?.AsInteger() ?? 0;
                    }
                }
            }
            catch (Exception)
            {
            }
            // The second candidate is the other of 0 and 1. For example, levelBase 0 gives the
            // order 0 then 1.
            var candidates = new List<int>();
            candidates.Add(levelBase);
            candidates.Add(1 - levelBase);
            foreach (int candidate in candidates)
            {
                try
                {
                    if (baseParam != null && !baseParam.IsReadOnly && baseParam.AsInteger() != candidate)
                    {
                        baseParam.Set(candidate);
                    }
                }
                catch (Exception)
                {
                }
                // The document must be regenerated before reading, or the value would still
                // reflect the old base.
                doc.Regenerate();
                double? value = ReadSpotDimensionValue(spot);
                if (value != null && Math.Abs(value.Value - expected) <= 0.003)
                {
                    outcome.Sirven = true;
                    outcome.Base = candidate;
                    return;
                }
                // If the parameter is missing or read-only, the second candidate can't differ from
                // the first, so only one attempt is made.
                if (baseParam == null || baseParam.IsReadOnly)
                {
                    break;
                }
            }
            outcome.Sirven = false;
            outcome.Motivo = ReadSpotDimensionValue(spot) == null ? Resources.Messages.SpotValueUnreadable() : Resources.Messages.SpotValueMismatch();
        }

        /// <summary>
        /// Returns null when the value parameter is missing, isn't a double, has no value, or
        /// throws.
        /// </summary>
        private static double? ReadSpotDimensionValue(SpotDimension spot)
        {
            try
            {
                var param = spot.get_Parameter(BuiltInParameter.SPOT_ELEV_SINGLE_OR_UPPER_VALUE);
                return (param != null && param.StorageType == StorageType.Double && param.HasValue) ? (double?)param.AsDouble() : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Finds a spot type with the wanted name among those passing IsLevelSpotType. If none has
        /// the name, it duplicates the first such type. The copy formats in meters to 0.001 or
        /// 0.01, with a plus sign where allowed. Returns null if there are no such types or the
        /// duplication fails.
        /// </summary>
        private static SpotDimensionType GetOrCreateSpotDimensionType(Document doc, bool precise)
        {
            var filter = new SpotTypeFilter();
            filter.nombre = precise ? Resources.Messages.SpotTypeNamePrecise() : Resources.Messages.SpotTypeNameStandard();
            var types = new FilteredElementCollector(doc).OfClass(typeof(SpotDimensionType)).Cast<SpotDimensionType>().Where(DelegateCache.Instance.IsLevelSpotType).ToList();
            SpotDimensionType existing = types.FirstOrDefault(filter.HasTypeName);
            if (existing != null)
            {
                return existing;
            }
            if (types.Count == 0)
            {
                return null;
            }
            try
            {
                SpotDimensionType created = (SpotDimensionType)types[0].Duplicate(filter.nombre);
                var format = new FormatOptions(UnitTypeId.Meters) { Accuracy = precise ? 0.001 : 0.01 };
                try
                {
                    // Only some format settings accept a plus prefix, so the check runs first, and
                    // any exception leaves the format without a plus.
                    if (format.CanUsePlusPrefix())
                    {
                        format.UsePlusPrefix = true;
                    }
                }
                catch (Exception)
                {
                }
                created.SetUnitsFormatOptions(format);
                try
                {
                    created.get_Parameter(BuiltInParameter.TEXT_DIST_TO_LINE)?.Set(0.006561679790026247);
                }
                catch (Exception)
                {
                }
                return created;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Dimensions the rise between a middle pair of treads and returns whether a dimension was
        /// created. Any exception returns false.
        /// </summary>
        private static bool AddTreadDimension(Document doc, CircleContext ctx, StairFlight flight, int side, List<(double x1, double z1, double x2, double z2)> cajas)
        {
            var holder = new EdgeHolder();
            holder.Edge = flight;
            if (holder.Edge.Huellas.Count < 2)
            {
                return false;
            }
            try
            {
                var faces = new FaceHolder();
                faces.caras = CollectLandingFaces(doc, ctx.View, holder.Edge);
                // index = max(0, count/2 − 1). For example, with 5 treads 5/2 = 2, so treads 1 and
                // 2 are dimensioned; with 2 treads, treads 0 and 1.
                int index = Math.Max(0, (holder.Edge.Huellas.Count / 2) - 1);
                // holder and faces are passed by reference to FindFaceReference for both lookups.
                var lower = FindFaceReference(holder.Edge.Huellas[index], ref holder, ref faces);
                var upper = FindFaceReference(holder.Edge.Huellas[index + 1], ref holder, ref faces);
                if (lower == null || upper == null)
                {
                    return false;
                }
                var dimensionType = GetOrCreateDimensionType(doc);
                // The dimension line stands at the end of the lower tread, shifted one unit toward
                // the label side, and runs between the two tread heights.
                XYZ anchor = holder.Edge.Direction * holder.Edge.Huellas[index].EndX + holder.Edge.WidthDirection * holder.Edge.MidWidth;
                double x = ctx.ProjectOnX(anchor) + side * 1.0 * ctx.ScaleMm;
                double z1 = holder.Edge.Huellas[index].Elevation - ctx.Origin.Z, z2 = holder.Edge.Huellas[index + 1].Elevation - ctx.Origin.Z;
                var references = new ReferenceArray();
                references.Append(lower);
                references.Append(upper);
                var line = Line.CreateBound(ctx.PointAt(x, z1), ctx.PointAt(x, z2));
                // Without a custom type, the view's default dimension type is used.
                Autodesk.Revit.DB.Dimension dimension = dimensionType != null ? doc.Create.NewDimension(ctx.View, line, references, dimensionType) : doc.Create.NewDimension(ctx.View, line, references);
                if (dimension == null)
                {
                    return false;
                }
                // The reserved box extends 6 units toward the label side, over the dimension's
                // height range.
                cajas.Add(MakeBounds(x, z1, x + (side * 6 * ctx.ScaleMm), z2));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the linear dimension type found by HasNamedDimensionType. Otherwise it
        /// duplicates the document's default linear type, or the first linear style, formatted in
        /// meters to 0.001 without trailing zeros. Returns null when there is nothing to copy or
        /// the duplication fails.
        /// </summary>
        private static DimensionType GetOrCreateDimensionType(Document doc)
        {
            var types = new FilteredElementCollector(doc).OfClass(typeof(DimensionType)).Cast<DimensionType>().Where(DelegateCache.Instance.IsLinearStyle).ToList();
            DimensionType existing = types.FirstOrDefault(DelegateCache.Instance.HasNamedDimensionType);
            if (existing != null)
            {
                return existing;
            }
            DimensionType source = (doc.GetElement(doc.GetDefaultElementTypeId(ElementTypeGroup.LinearDimensionType)) as DimensionType) ?? types.FirstOrDefault();
            if (source == null)
            {
                return null;
            }
            try
            {
                DimensionType created = (DimensionType)source.Duplicate(Resources.Messages.DimensionTypeName());
                created.SetUnitsFormatOptions(new FormatOptions(UnitTypeId.Meters) { Accuracy = 0.001, SuppressTrailingZeros = true });
                try
                {
                    created.get_Parameter(BuiltInParameter.TEXT_DIST_TO_LINE)?.Set(0.006561679790026247);
                }
                catch (Exception)
                {
                }
                return created;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
