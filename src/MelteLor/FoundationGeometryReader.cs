/*
 * Measures a foundation element as an axis-aligned box in its own plan frame and refuses any shape
 * that is not such a box. TryRead drives the whole path: it flattens the element's solids, picks a
 * plan X axis, scans tessellated edge points for extents in that frame, then samples the plan on a
 * grid to confirm bottom and top faces cover it. An upper surface that sits lower across most of
 * the plan reduces the thickness. Only after that does it read rebar covers and nearby columns.
 * There is no shared state, and failures return false with a code or message while geometry stays
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace MelteLor
{
    /// <summary>
    /// Reads one foundation element into the box FoundationGeometry the generator
    /// consumes, measured in the element's own plan axes. Geometry that is not an
    /// orthogonal box is refused.
    /// </summary>
    public static class FoundationGeometryReader
    {
        /// <summary>
        /// Small threshold used for zero lengths, zero-length plan vectors and negligible solid
        /// volumes.
        /// </summary>
        private const double Tolerance = 1e-7;
        private const double NormalTolerance = 0.01;

        /// <summary>
        /// Returns true with a filled geometry, or false with error set. The steps must run in this
        /// order because the axis, the extents and the effective top each feed the next check.
        /// </summary>
        public static bool TryRead(Element foundation, out FoundationGeometry geometry, out string error)
        {
            geometry = null;
            error = string.Empty;
            if (null == foundation) { error = "uninitialized"; return false; }

            Document document = foundation.Document;
            FoundationKind kind = ClassifyKind(foundation);

            // ComputeReferences is required so that faces carry References, which
            // ComputeStirrupCovers passes to the host's cover lookup.
            Options options = new Options
            {
                ComputeReferences = true,
                IncludeNonVisibleObjects = false,
                DetailLevel = ViewDetailLevel.Fine
            };
            GeometryElement geometryElement = foundation.get_Geometry(options);
            if (null == geometryElement) { error = "no_solid_geometry"; return false; }

            // Solids nested in geometry instances are flattened into one list, and solids with
            // negligible volume are dropped.
            List<Solid> solids = EnumerateSolids(geometryElement).ToList();
            if (solids.Count == 0) { error = "no_solid_geometry"; return false; }

            // Axes follow the host solid rather than world X/Y, so rotated
            // footings keep their width and length.
            XYZ localX = ResolveLocalXAxis(foundation, solids);
            if (localX == null) { error = "ambiguous_geometry"; return false; }
            // Z cross X turns the plan axis 90 degrees counterclockwise, so localX (a,b,0) gives
            // localY (-b,a,0), for example (1,0,0) gives (0,1,0).
            XYZ localY = XYZ.BasisZ.CrossProduct(localX).Normalize();

            double minX = double.MaxValue, maxX = double.MinValue;
            double minY = double.MaxValue, maxY = double.MinValue;
            double minZ = double.MaxValue, maxZ = double.MinValue;
            foreach (Solid solid in solids)
            {
                foreach (Edge edge in solid.Edges)
                {
                    // Tessellating edges lets curved edges add their intermediate points, so arcs
                    // bulging outward still widen the extents.
                    foreach (XYZ point in edge.Tessellate())
                    {
                        // Dot products with the horizontal axes give local plan coordinates, and Z
                        // is kept in world terms. For example, with localX (0.707,0.707) the point
                        // (1,0) maps to lx 0.707 and ly -0.707.
                        double lx = point.X * localX.X + point.Y * localX.Y;
                        double ly = point.X * localY.X + point.Y * localY.Y;
                        minX = Math.Min(minX, lx); maxX = Math.Max(maxX, lx);
                        minY = Math.Min(minY, ly); maxY = Math.Max(maxY, ly);
                        minZ = Math.Min(minZ, point.Z); maxZ = Math.Max(maxZ, point.Z);
                    }
                }
            }

            double lengthX = maxX - minX;
            double lengthY = maxY - minY;
            double thickness = maxZ - minZ;
            // A zero extent on any axis, such as a flat or line-like solid, cannot become a box.
            if (lengthX < Tolerance || lengthY < Tolerance || thickness < Tolerance)
            {
                error = "degenerate_geometry";
                return false;
            }

            // Validation may find that most of the plan tops out below maxZ and reports that level
            // through effectiveTopZ.
            string planError = ValidateOrthogonalPlan(
                foundation, solids, localX, localY,
                minX, maxX, minY, maxY, minZ, maxZ, out double effectiveTopZ);
            if (planError != null) { error = planError; return false; }

            // A top within 1 cm of maxZ counts as full height. Otherwise thickness shrinks: with
            // minZ 0, maxZ 1.0 ft and effective top 0.8 ft, thickness becomes 0.8 ft, and the name
            // gains a suffix.
            bool upperSurfaceAtTopExtent = effectiveTopZ >= maxZ - Units.CmToFeet(1.0);
            if (!upperSurfaceAtTopExtent)
            {
                thickness = effectiveTopZ - minZ;
            }

            // Because lx and ly are dot products with orthonormal axes, scaling the axes by the
            // centre coordinates rebuilds the world plan point. The origin sits at the plan centre
            // on the bottom elevation.
            double originX = (minX + maxX) * 0.5;
            double originY = (minY + maxY) * 0.5;
            XYZ origin = localX * originX + localY * originY + XYZ.BasisZ * minZ;

            Transform localSystem = Transform.Identity;
            localSystem.Origin = origin;
            localSystem.BasisX = localX;
            localSystem.BasisY = localY;
            localSystem.BasisZ = XYZ.BasisZ;

            // Covers are read after validation so that only accepted shapes query the host data.
            ComputeStirrupCovers(foundation, solids,
                out double coverBottom, out double coverTop,
                out double coverSides, out bool coversAreFromHost);

            // The column search uses the full maxZ, not the reduced effective top.
            IReadOnlyList<ElementId> supported = ResolveSupportedColumns(
                document, foundation, maxZ);

            geometry = new FoundationGeometry
            {
                FoundationId = foundation.Id,
                Name = BuildName(foundation, upperSurfaceAtTopExtent),
                TypeName = GetTypeName(document, foundation),
                Kind = kind,
                LocalSystem = localSystem,
                LengthX = lengthX,
                LengthY = lengthY,
                Thickness = thickness,
                BottomElevation = minZ,
                CoverBottom = coverBottom,
                CoverTop = coverTop,
                CoverSides = coverSides,
                CoversAreFromHost = coversAreFromHost,
                SupportedColumns = supported
            };
            return true;
        }

        private static FoundationKind ClassifyKind(Element element)
        {
            // Floors become slabs and family instances become isolated footings. Every other
            // element type is treated as continuous.
            if (element is Floor) return FoundationKind.Slab;
            if (element is FamilyInstance) return FoundationKind.Isolated;
            return FoundationKind.Continuous;
        }

        /// <summary>
        /// A family instance uses the plan direction of its transform's X axis.
        /// Otherwise the longest straight horizontal edge of the lowest downward
        /// face gives the axis. World X is only used when no usable direction exists.
        /// </summary>
        private static XYZ ResolveLocalXAxis(Element element, IReadOnlyList<Solid> solids)
        {
            if (element is FamilyInstance instance)
            {
                // The instance's transform X is flattened to plan. If it is vertical, the
                // face-based search below takes over. This branch skips Canonical.
                XYZ basis = instance.GetTransform().BasisX;
                XYZ flat = new XYZ(basis.X, basis.Y, 0.0);
                if (flat.GetLength() > Tolerance) return flat.Normalize();
            }

            // With no downward horizontal face there is no edge to measure, so world X is used.
            PlanarFace bottom = FindHorizontalFace(solids, lowest: true);
            if (bottom == null) return XYZ.BasisX;

            XYZ direction = null;
            double longest = 0.0;
            foreach (EdgeArray loop in bottom.EdgeLoops)
            {
                foreach (Edge edge in loop)
                {
                    // Only straight edges count. Among equal lengths the first edge found is kept,
                    // because the comparison is strict.
                    if (!(edge.AsCurve() is Line line)) continue;
                    double length = line.Length;
                    if (length <= longest) continue;
                    XYZ flat = new XYZ(line.Direction.X, line.Direction.Y, 0.0);
                    if (flat.GetLength() < Tolerance) continue;
                    longest = length;
                    direction = flat.Normalize();
                }
            }
            // Opposite sides of a rectangle run in opposite directions, so Canonical maps both to
            // one axis.
            return Canonical(direction ?? XYZ.BasisX);
        }

        /// <summary>
        /// Points into the +X half-plane, or along +Y when the axis has no X
        /// component.
        /// </summary>
        private static XYZ Canonical(XYZ axis)
        {
            // For example, (-1,0,0) becomes (1,0,0) and (0,-1,0) becomes (0,1,0), while
            // (0.6,-0.8,0) stays as it is.
            if (axis.X < -Tolerance) return axis.Negate();
            if (Math.Abs(axis.X) <= Tolerance && axis.Y < -Tolerance)
                return axis.Negate();
            return axis;
        }

        /// <summary>
        /// The lowest downward-facing, or the highest upward-facing, horizontal
        /// planar face.
        /// </summary>
        private static PlanarFace FindHorizontalFace(IReadOnlyList<Solid> solids, bool lowest)
        {
            PlanarFace result = null;
            double bestZ = lowest ? double.MaxValue : double.MinValue;
            foreach (Solid solid in solids)
            {
                foreach (Face face in solid.Faces)
                {
                    if (!(face is PlanarFace planar)) continue;
                    double nz = planar.FaceNormal.Z;
                    // A normal Z beyond ±0.99 accepts faces within about 8 degrees of horizontal
                    // facing the requested way.
                    if (lowest ? nz >= -0.99 : nz <= 0.99) continue;
                    // For a horizontal planar face, the origin's Z serves as the face elevation.
                    double z = planar.Origin.Z;
                    if ((lowest && z < bestZ) || (!lowest && z > bestZ))
                    {
                        bestZ = z;
                        result = planar;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Verifies that the plan is a rectangle in the supplied orthogonal system
        /// and measures the effective upper surface. Returns an error message, or
        /// null when the shape can be converted.
        /// </summary>
        private static string ValidateOrthogonalPlan(
            Element element,
            IReadOnlyList<Solid> solids,
            XYZ localX,
            XYZ localY,
            double minX,
            double maxX,
            double minY,
            double maxY,
            double minZ,
            double maxZ,
            out double effectiveTopZ)
        {
            // The full top is kept unless the sampled upper faces prove a lower uniform level.
            effectiveTopZ = maxZ;
            Document document = element.Document;
            // Plan comparisons allow 2 cm and elevation comparisons 1 cm. Points are probed 2 cm
            // above a surface when looking for an element over it.
            double tolerance = Units.CmToFeet(2.0);
            double tolZ = Units.CmToFeet(1.0);
            double searchMargin = Units.CmToFeet(2.0);
            // The element word in the messages depends only on whether the element is a Floor.
            string kindWord = element is Floor ? "板" : "基礎";
            string genericError = "形状が水平・直交でないため変換できません: " + kindWord;

            // For floors the sketch must hold exactly one loop. Its tessellated points must form a
            // rectangle in the local axes that contains the solid extents within tolerance.
            if (element is Floor floor
                && document.GetElement(floor.SketchId) is Sketch sketch
                && sketch.Profile.Size > 0)
            {
                if (sketch.Profile.Size > 1)
                {
                    return string.Format(
                        "開口付きの板では変換できません。(加工輪郭: {0}, 種類: {1})",
                        sketch.Profile.Size,
                        kindWord);
                }

                List<XYZ> profilePoints = new List<XYZ>();
                foreach (CurveArray loop in sketch.Profile)
                    foreach (Curve curve in loop)
                        profilePoints.AddRange(curve.Tessellate());
                if (!TryGetOrthogonalExtent(
                        profilePoints, localX, localY, tolerance,
                        out double profileMinX, out double profileMaxX,
                        out double profileMinY, out double profileMaxY)
                    || minX < profileMinX - tolerance
                    || maxX > profileMaxX + tolerance
                    || minY < profileMinY - tolerance
                    || maxY > profileMaxY + tolerance)
                {
                    return genericError;
                }
            }

            // Faces are sorted into downward and upward horizontal groups, and sloped or vertical
            // faces are ignored.
            List<PlanarFace> bottomFaces = new List<PlanarFace>();
            List<PlanarFace> topFaces = new List<PlanarFace>();
            foreach (Solid solid in solids)
            {
                foreach (Face face in solid.Faces)
                {
                    if (!(face is PlanarFace planar)) continue;
                    if (planar.FaceNormal.Z < -0.99)
                        bottomFaces.Add(planar);
                    else if (planar.FaceNormal.Z > 0.99)
                        topFaces.Add(planar);
                }
            }

            // Boxes of other columns, framing, walls and foundations let a sample be excused when
            // the probe point lies inside one of them, as where another element occupies that
            // spot.
            List<BoundingBoxXYZ> others = GetNearbyForeignBoundingBoxes(document, element);
            bool IsAboveAnyOther(XYZ p)
            {
                return others.Any(o =>
                    p.X >= o.Min.X && p.X <= o.Max.X &&
                    p.Y >= o.Min.Y && p.Y <= o.Max.Y &&
                    p.Z >= o.Min.Z && p.Z <= o.Max.Z);
            }

            double extentX = maxX - minX;
            double extentY = maxY - minY;
            // About one sample per 10 cm, clamped to between 8 and 40 per axis. A 1.5 m extent
            // gives 15, 6 m gives 40 and 0.5 m gives 8.
            int gridX = Math.Max(8, Math.Min(40, (int)Math.Ceiling(extentX / Units.CmToFeet(10.0))));
            int gridY = Math.Max(8, Math.Min(40, (int)Math.Ceiling(extentY / Units.CmToFeet(10.0))));
            List<double> supportedUpperFaceZ = new List<double>();

            for (int xi = 0; xi < gridX; xi++)
            for (int yi = 0; yi < gridY; yi++)
            {
                // Samples sit at cell centres. With minX 0, an extent of 1 ft and 8 cells, u runs
                // 0.0625, 0.1875 and onward to 0.9375.
                double u = minX + (xi + 0.5) * extentX / gridX;
                double v = minY + (yi + 0.5) * extentY / gridY;
                XYZ plan = localX * u + localY * v;

                bool HitsPlan(PlanarFace candidate)
                {
                    return PointProjectsInto(candidate, plan);
                }

                // Every sample must lie on a bottom face at the lowest elevation. A gap is refused
                // unless another element occupies the point just above the bottom.
                if (!bottomFaces.Any(face => Math.Abs(face.Origin.Z - minZ) <= tolZ && HitsPlan(face)))
                {
                    if (!IsAboveAnyOther(new XYZ(plan.X, plan.Y, minZ + searchMargin)))
                        return genericError;
                    continue;
                }

                List<double> bottomElevations = bottomFaces
                    .Where(HitsPlan)
                    .Select(face => face.Origin.Z)
                    .ToList();
                List<double> topElevations = topFaces
                    .Where(HitsPlan)
                    .Select(face => face.Origin.Z)
                    .OrderBy(z => z)
                    .ToList();
                // The chosen top is the lowest upward face above the bottom at this point whose
                // elevation does not match a downward face here. For example, with tops at 0.5 and
                // 1.0 ft and an underside at 0.5, it picks 1.0.
                double? supportingTopElevation = null;
                foreach (double elevation in topElevations)
                {
                    if (elevation <= minZ + tolZ) continue;
                    if (bottomElevations.Any(bottomZ => Math.Abs(bottomZ - elevation) <= tolZ))
                        continue;

                    supportingTopElevation = elevation;
                    break;
                }

                if (!supportingTopElevation.HasValue)
                {
                    if (!IsAboveAnyOther(new XYZ(plan.X, plan.Y, minZ + searchMargin)))
                        return "上面がない箇所では変換できません: " + kindWord;
                    continue;
                }

                // A top is recorded when it reaches the full height, or when no neighbour sits on
                // it. Faces covered by another element do not vote.
                if (supportingTopElevation.Value >= maxZ - tolZ
                    || !IsAboveAnyOther(new XYZ(plan.X, plan.Y, supportingTopElevation.Value + searchMargin)))
                {
                    supportedUpperFaceZ.Add(supportingTopElevation.Value);
                }
            }

            // With no recorded top, effectiveTopZ stays at maxZ.
            if (supportedUpperFaceZ.Count == 0) return null;

            double lowest = supportedUpperFaceZ.Min();
            int uniformCount = supportedUpperFaceZ.Count(z => z <= lowest + tolZ);
            // At least half the votes must be within 1 cm of the lowest one. With 60 samples at
            // 0.8 ft and 40 at 1.0 ft the top becomes 0.8. With 40 and 60 the shape is refused.
            if (uniformCount < 0.5 * supportedUpperFaceZ.Count)
                return "上面に直交しない複数の段差があるため変換できません: " + kindWord;

            effectiveTopZ = lowest;
            return null;
        }

        private static bool PointProjectsInto(PlanarFace face, XYZ plan)
        {
            // The plan point is lifted onto the face's plane, so the projection only tests whether
            // it falls inside the face boundary.
            XYZ onFacePlane = new XYZ(plan.X, plan.Y, face.Origin.Z);
            try
            {
                IntersectionResult projection = face.Project(onFacePlane);
                // A projection landing within 0.0001 ft of the point counts as inside. A
                // projection failure counts as a miss.
                return projection != null
                    && projection.XYZPoint.DistanceTo(onFacePlane) < 0.0001;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
                return false;
            }
        }

        private static bool TryGetOrthogonalExtent(
            IReadOnlyList<XYZ> points,
            XYZ localX,
            XYZ localY,
            double tolerance,
            out double minX,
            out double maxX,
            out double minY,
            out double maxY)
        {
            minX = minY = double.MaxValue;
            maxX = maxY = double.MinValue;
            // Fewer than four points cannot describe a rectangle.
            if (points.Count < 4) return false;

            List<(double X, double Y)> local = points
                .Select(point => (
                    X: point.X * localX.X + point.Y * localX.Y,
                    Y: point.X * localY.X + point.Y * localY.Y))
                .ToList();
            minX = local.Min(point => point.X);
            maxX = local.Max(point => point.X);
            minY = local.Min(point => point.Y);
            maxY = local.Max(point => point.Y);

            // Every point must lie on one of the four bounding lines. An L-shape fails because its
            // inner corner lies on none of them.
            foreach ((double px, double py) in local)
            {
                if (Math.Abs(px - minX) > tolerance
                    && Math.Abs(px - maxX) > tolerance
                    && Math.Abs(py - minY) > tolerance
                    && Math.Abs(py - maxY) > tolerance)
                {
                    return false;
                }
            }

            (double X, double Y)[] corners =
            {
                (minX, minY), (maxX, minY), (maxX, maxY), (minX, maxY)
            };
            // All four bounding corners must actually occur, which rejects shapes such as a
            // diamond whose points touch the sides only at midpoints.
            foreach ((double cx, double cy) in corners)
            {
                if (!local.Any(point => Math.Abs(point.X - cx) <= tolerance
                                        && Math.Abs(point.Y - cy) <= tolerance))
                {
                    return false;
                }
            }
            return true;
        }

        private static List<BoundingBoxXYZ> GetNearbyForeignBoundingBoxes(Document document, Element element)
        {
            List<BoundingBoxXYZ> others = new List<BoundingBoxXYZ>();
            // Without a bounding box, no neighbours are found and no sample can be excused.
            BoundingBoxXYZ box = element.get_BoundingBox(null);
            if (null == box) return others;

            List<BuiltInCategory> categories = new List<BuiltInCategory>
            {
                BuiltInCategory.OST_StructuralColumns,
                BuiltInCategory.OST_StructuralFraming,
                BuiltInCategory.OST_Walls,
                BuiltInCategory.OST_StructuralFoundation
            };

            IEnumerable<Element> nearby = new FilteredElementCollector(document)
                .WhereElementIsNotElementType()
                .WherePasses(new ElementMulticategoryFilter(categories))
                .WherePasses(new BoundingBoxIntersectsFilter(new Outline(box.Min, box.Max)));
            foreach (Element candidate in nearby)
            {
                // The element itself would always contain its own sample points, so it is skipped.
                if (candidate.Id == element.Id) continue;
                BoundingBoxXYZ candidateBox = candidate.get_BoundingBox(null);
                if (candidateBox != null) others.Add(candidateBox);
            }
            return others;
        }

        /// <summary>
        /// Cover distances from the Revit reinforcement API for structural hosts that
        /// support rebar cover management. Downward faces give the bottom cover,
        /// upward faces the top cover and all other faces the side cover. Without a
        /// valid host the defaults of 75 mm bottom and 50 mm top and sides remain.
        /// </summary>
        private static void ComputeStirrupCovers(
            Element element,
            IReadOnlyList<Solid> solids,
            out double coverBottom,
            out double coverTop,
            out double coverSides,
            out bool coversAreFromHost)
        {
            // Defaults are expressed in feet, the model's internal length unit.
            coverBottom = Units.CmToFeet(7.5);
            coverTop = Units.CmToFeet(5.0);
            coverSides = Units.CmToFeet(5.0);
            coversAreFromHost = false;

            RebarHostData hostData = RebarHostData.GetRebarHostData(element);
            // Without valid host data the defaults stay in place and coversAreFromHost stays
            // false.
            if (null == hostData || !hostData.IsValidHost()) return;

            double? bottom = null;
            double? top = null;
            double sides = 0.0;
            bool sideSeen = false;
            foreach (Solid solid in solids)
            {
                foreach (Face face in solid.Faces)
                {
                    Reference reference = face.Reference;
                    if (null == reference) continue;

                    RebarCoverType type;
                    // Faces the host cannot resolve are skipped instead of aborting the read.
                    try { type = hostData.GetCoverType(reference); }
                    catch (Autodesk.Revit.Exceptions.ApplicationException) { continue; }
                    if (null == type) continue;

                    double distance = type.CoverDistance;
                    // Non-planar faces get a normal Z of 0 and therefore count as sides. Within
                    // each group the largest cover wins.
                    double nz = face is PlanarFace planar ? planar.FaceNormal.Z : 0.0;
                    if (nz < -0.99)
                        bottom = Math.Max(bottom ?? 0.0, distance);
                    else if (nz > 0.99)
                        top = Math.Max(top ?? 0.0, distance);
                    else
                    {
                        sides = Math.Max(sides, distance);
                        sideSeen = true;
                    }
                }
            }

            // The host's common cover type is used where no face-specific value was found.
            RebarCoverType common = hostData.GetCommonCoverType();
            if (bottom.HasValue)
                coverBottom = bottom.Value;
            else if (null != common)
                coverBottom = common.CoverDistance;
            if (top.HasValue)
                coverTop = top.Value;
            else if (null != common)
                coverTop = common.CoverDistance;
            if (sideSeen)
                coverSides = sides;
            else if (null != common)
                coverSides = common.CoverDistance;

            // The flag is true whenever any value, face-specific or common, came from the host.
            coversAreFromHost = bottom.HasValue || top.HasValue
                || sideSeen || null != common;
        }

        /// <summary>
        /// Structural columns whose bounding boxes meet the foundation's plan box
        /// within 30 cm above or below the measured top plane.
        /// </summary>
        private static IReadOnlyList<ElementId> ResolveSupportedColumns(
            Document document, Element foundation, double topZ)
        {
            List<ElementId> result = new List<ElementId>();
            BoundingBoxXYZ box = foundation.get_BoundingBox(null);
            if (null == box) return result;

            double tolerance = Units.CmToFeet(30.0);
            // The plan window is the foundation's world-aligned box, so for rotated footings it
            // can reach beyond the footing's corners.
            Outline outline = new Outline(
                new XYZ(box.Min.X, box.Min.Y, topZ - tolerance),
                new XYZ(box.Max.X, box.Max.Y, topZ + tolerance));

            IEnumerable<Element> columns = new FilteredElementCollector(document)
                .OfCategory(BuiltInCategory.OST_StructuralColumns)
                .WhereElementIsNotElementType()
                .WherePasses(new BoundingBoxIntersectsFilter(outline));
            foreach (Element column in columns) result.Add(column.Id);
            return result;
        }

        private static IEnumerable<Solid> EnumerateSolids(GeometryElement geometry)
        {
            foreach (GeometryObject item in geometry)
            {
                // Solids count only with real volume. Geometry instances are searched recursively,
                // and other objects such as curves are ignored.
                if (item is Solid solid && solid.Volume > Tolerance)
                {
                    yield return solid;
                    continue;
                }

                if (!(item is GeometryInstance instance)) continue;
                GeometryElement nested = instance.GetInstanceGeometry();
                if (null == nested) continue;
                foreach (Solid nestedSolid in EnumerateSolids(nested)) yield return nestedSolid;
            }
        }

        private static string BuildName(Element element, bool upperSurfaceAtTopExtent)
        {
            // The suffix marks names whose thickness was reduced to a lower upper surface.
            return BuildCoreName(element)
                + (upperSurfaceAtTopExtent ? string.Empty : "_(直交する上部差Z)");
        }

        private static string BuildCoreName(Element element)
        {
            // The name takes the form type name, "_elementId", the numeric id and a trailing
            // underscore.
            return GetTypeName(element.Document, element)
                + "_elementId" + element.Id.Value.ToString() + "_";
        }

        private static string GetTypeName(Document document, Element element)
        {
            // The type's name parameter is used, falling back to "Foundation" when the type, the
            // parameter or its value is missing.
            return document.GetElement(element.GetTypeId())
                       ?.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)
                       ?.AsString()
                ?? "Foundation";
        }

    }
}
