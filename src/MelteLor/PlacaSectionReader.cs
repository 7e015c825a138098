/*
 * Turns a structural column instance into a PlacaGeometry that reinforcement layout can use.
 * TryRead first checks that the element is a vertical family instance and not a wall. It then
 * collects the instance's solids and takes the outline of the lowest downward face, expressed in
 * the instance's horizontal axes. Thickness, area, fill, elevations and cover are all derived from
 * that outline. The outline is made counter-clockwise before anything else reads it, because the
 * inward normals and the reentrant-corner test in BuildNodes depend on that orientation. Every
 * failure returns false with a Spanish message, and IsCompactColumn singles out the
 * compact-rectangle refusal by comparing that message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace MelteLor;

/// <summary>
/// Reads a <see cref="PlacaGeometry"/> from a structural column family
/// instance. Pure geometry, no UI.
/// </summary>
public static class PlacaSectionReader {
    /// <summary>
    /// All lengths here are in feet, the internal unit of the API; this value guards divisions,
    /// zero-length edges and elevation comparisons.
    /// </summary>
    private const double Tolerance = 1e-7;           // feet, treated as coincident
    /// <summary>Texts the self-checks look for (host title, mark parameter, its value), withheld: each returns its name.</summary>
    internal static string ExpectedHostTitle => nameof(ExpectedHostTitle);
    internal static string ParameterPlacaRev => nameof(ParameterPlacaRev);
    internal static string ModeNew => nameof(ModeNew);
    /// <summary>
    /// Compared against the absolute Z component of the instance's Z basis, so both upright and
    /// upside-down instances pass and any tilt beyond roughly 8 degrees is refused.
    /// </summary>
    private const double VerticalTolerance = 0.01;
    /// <summary>
    /// Reentrant-corner stations within 1.6 thicknesses of each other become one junction node.
    /// </summary>
    private const double JunctionMergeFactor = 1.6;

    /// <summary>
    /// A rectangle with comparable width and thickness is not a placa: it is a
    /// compact column. The ratio limit is generous on purpose; a 30x70 placa
    /// ('large direction / small' = 2.3) must still be readable, only
    /// genuinely squarish sections are refused.
    /// </summary>
    internal const string CompactMessage =
        "La sección es un rectángulo compacto: es un pilar, no una placa. "
        + "Use la herramienta de pilares.";

    /// <summary>
    /// Returned before the FamilyInstance test, so a wall gets this specific message rather than
    /// the generic wrong-category one.
    /// </summary>
    internal const string WallMessage =
        "Es un muro: las placas modeladas como muros no se arman. "
        + "Modele la placa como pilar estructural (familia de placa, también en L o en T).";

    /// <summary>
    /// Both conditions must hold: fill above 0.9 and a side ratio under 2.0. A 40x60 rectangle
    /// (fill 1.0, ratio 1.5) is refused, a 30x70 one (ratio 2.3) is accepted, and an L of fill 0.36
    /// is accepted whatever its ratio.
    /// </summary>
    private static bool IsCompactRectangle(double fill, double width, double thickness) =>
        fill > 0.9
        && Math.Min(width, thickness) > Tolerance
        && Math.Max(width, thickness) / Math.Min(width, thickness) < 2.0;

    /// <summary>
    /// True when <paramref name="element"/> is refused only because its
    /// section is a compact rectangle.
    /// </summary>
    public static bool IsCompactColumn(FamilyInstance element) =>
        !TryRead(element, fallbackCoverCm: 4.0, out _, out var error)
        && error == CompactMessage;

    /// <summary>
    /// On success placa is filled and error is empty. On failure placa is null and error holds the
    /// message shown to the user; the checks run in order, and the first one that fails decides the
    /// message.
    /// </summary>
    public static bool TryRead(
        Element element, double fallbackCoverCm,
        out PlacaGeometry? placa, out string error) {

        // Both outputs are set before any early return, so every exit leaves them defined.
        placa = null; error = string.Empty;
        if (element is null) { error = "La placa no existe."; return false; }

        var document = element.Document;
        if (element is Wall) { error = WallMessage; return false; }
        if (element is not FamilyInstance instance) {
            error = "Seleccione un Pilar Estructural (placa), "
                  + "no un elemento de otro tipo de categoría.";
            return false;
        }

        var transform = instance.GetTransform();
        // Only the vertical direction is checked; rotation about Z is allowed and is carried by
        // the local axes below.
        if (Math.Abs(Math.Abs(transform.BasisZ.Z) - 1.0) > VerticalTolerance) {
            error = "La placa debe estar anclada al plano horizontal (peso propio en Z).";
            return false;
        }

        // Local axes from the transform, not from the exterior face, so the
        // band, pass and stirrup directions follow the element's own frame.
        var alongX = orthogonal(transform.BasisX);
        if (alongX is null) {
            error = "No se detectó el eje transversal de la placa. Recree la placa y reintente.";
            return false;
        }

        // Z cross alongX gives the horizontal perpendicular to the left of alongX, so (alongX,
        // alongY, Z) is a right-handed frame.
        var alongY = XYZ.BasisZ.CrossProduct(alongX).Normalize();

        var options = new Options {
            ComputeReferences = true,
            IncludeNonVisibleObjects = false,
            DetailLevel = ViewDetailLevel.Fine,
        };
        // Fine detail level asks for the full concrete geometry rather than a simplified
        // representation.
        var geometry = element.get_Geometry(options);
        if (geometry is null) { error = "El elemento no tiene geometría."; return false; }

        // Nested geometry instances are flattened and zero-volume solids are dropped, so the count
        // reflects real concrete bodies only.
        var solids = CollectSolids(geometry).ToList();
        if (solids.Count == 0) {
            error = "No se encontró un sólido sólido en la placa.";
            return false;
        }

        // The downward-facing planar face with the lowest origin is the base
        // of the concrete; its outline is the section.
        PlanarFace? baseFace = LowestBaseFace(solids);
        if (baseFace is null) {
            error = "No se pudo identificar la cara inferior de la placa.";
            return false;
        }
        // Coordinates come back relative to the instance origin and projected on alongX and
        // alongY, so the outline is 2D in the element's own frame.
        List<XYZ>? outline = ExtractOutlineFeet(baseFace, transform.Origin, alongX, alongY);
        if (outline is null || outline.Count < 4) {
            error = "No se pudo extraer el contorno de la placa.";
            return false;
        }
        // Reversing the ring changes only the orientation, not the area or the edge lengths
        // computed next.
        OrientCounterClockwise(outline);

        var sectionArea = ArealRingArea(outline);
        // The thickness is the shortest non-degenerate edge. In an L traced as
        // (0,0),(100,0),(100,20),(20,20),(20,100),(0,100) cm, the edges measure 100, 20, 80, 80,
        // 20 and 100, so the thickness is 20.
        var thickness = smallestEdge(outline);
        if (thickness <= Tolerance || sectionArea <= Tolerance) {
            error = "Geometría de la placa inválida: espesor o área nulos.";
            return false;
        }

        // Base and top from the tessellated edges of the concrete itself, not
        // from the element's origin.
        var baseElevation = solids
            .SelectMany(s => s.Edges.Cast<Edge>())
            .SelectMany(edge => edge.Tessellate())
            .Min(point => point.Z);
        // The edges are tessellated a second time for the maximum; both extremes cover every
        // solid, not only the one that gave the base face.
        var topElevation = solids
            .SelectMany(s => s.Edges.Cast<Edge>())
            .SelectMany(edge => edge.Tessellate())
            .Max(point => point.Z);

        // Concrete that stops less than 150 cm short of its constraining base
        // or top level is extended to that level.
        var materialisedId = instance
            .get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM)?.AsElementId();
        if (materialisedId is not null) {
            if (document.GetElement(materialisedId) is Level materialisedLevel) {
                var materialisedTopLevel = instance
                    .get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)?.AsElementId();
                if (materialisedTopLevel is not null) {
                    if (document.GetElement(materialisedTopLevel) is Level topLevel) {
                        var materialisedBase = materialisedLevel.ProjectElevation
                            + (instance.get_Parameter(
                                  BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM)?.AsDouble() ?? 0.0);
                        var materialisedTop = topLevel.ProjectElevation
                            + (instance.get_Parameter(
                                  BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM)?.AsDouble() ?? 0.0);
                        // Each bound is extended only outward and only when the gap is under 150
                        // cm. A tessellated top at 2.80 m with a constrained top of 3.00 m becomes
                        // 3.00; a constrained top at 5.00 m is 2.20 m away and is ignored.
                        if (materialisedTop > topElevation + Tolerance
                            && materialisedTop - topElevation < Units.CmToFeet(150)) {
                            topElevation = materialisedTop;
                        }

                        if (materialisedBase < baseElevation - Tolerance
                            && baseElevation - materialisedBase < Units.CmToFeet(150)) {
                            baseElevation = materialisedBase;
                        }
                    }
                }
            }
        }

        // The check comes after the level extension, so an element can pass only because its
        // levels were applied.
        if (topElevation - baseElevation < Tolerance) {
            error = "Geometría de la placa inválida: el pilar estructural no tiene altura.";
            return false;
        }

        // Fill rate of the traced polygon within its bounding box: 1.0 for a
        // rectangle, less for L or T shapes.
        var width = outline.Max(point => point.X) - outline.Min(point => point.X);
        var depth = outline.Max(point => point.Y) - outline.Min(point => point.Y);
        var boundingBoxArea = width * depth;
        // For the L above, the bounding box is 100x100 and the area is 3600, giving a fill of
        // 0.36. The 1.0 fallback is only reached for a flat bounding box.
        var fill = boundingBoxArea > Tolerance ? sectionArea / boundingBoxArea : 1.0;

        // A section filling almost all of its bounding box with a side ratio
        // below 2.0 is a column, not a placa.
        if (IsCompactRectangle(fill, width, depth)) {
            error = CompactMessage;
            return false;
        }

        // The local system's origin is the element's own reference point,
        // which is rarely the centre of the outline, so every local coordinate
        // is taken relative to the centre of the section's bounding box.
        var centerX = (outline.Max(point => point.X) + outline.Min(point => point.X)) / 2.0;
        var centerY = (outline.Max(point => point.Y) + outline.Min(point => point.Y)) / 2.0;

        // The working polygon, recentred on the bounding-box centre.
        var centroidOutline = outline
            .Select(point => new XYZ(point.X - centerX, point.Y - centerY, 0.0))
            .ToList();

        // The world origin is placed at the bounding-box centre in plan and at the base elevation
        // in Z, not at the instance's Z.
        var worldPoint = transform.Origin + alongX * centerX + alongY * centerY;
        worldPoint = new XYZ(worldPoint.X, worldPoint.Y, baseElevation);

        var localSystem = Transform.Identity;
        localSystem.Origin = worldPoint;
        localSystem.BasisX = alongX;
        localSystem.BasisY = alongY;
        localSystem.BasisZ = XYZ.BasisZ;

        // The nodes are built from the recentred outline, so their positions share the LocalSystem
        // origin.
        var nodes = BuildNodes(centroidOutline, thickness);

        // DevelopedLength is the area divided by the thickness. For the L this is 3600 / 20 = 180,
        // which matches its centreline of two 90 cm legs.
        placa = new PlacaGeometry {
            ElementId = element.Id,
            Name = DisplayName(element),
            TypeName = (element as FamilyInstance)?.Symbol?.Name ?? "Pilar",
            LocalSystem = localSystem,
            Outline = centroidOutline,
            Thickness = thickness,
            SectionArea = sectionArea,
            DevelopedLength = sectionArea / thickness,
            BaseElevation = baseElevation,
            TopElevation = topElevation,
            Cover = ReadClearCover(element, fallbackCoverCm, out var coverFromHost),
            CoverIsUniform = coverFromHost,
            Nodes = nodes,
            Levels = BuildLevelMarks(document, baseElevation, topElevation),
            Fill = fill,
        };

        return true;
    }

    /// <summary>
    /// The downward-facing planar face with the lowest origin among all solids.
    /// </summary>
    private static PlanarFace? LowestBaseFace(IReadOnlyList<Solid> solids) {
        // Only faces whose normal Z is at most -0.99 count; side and top faces are skipped. Ties
        // keep the first face found.
        PlanarFace? lowest = null;
        var lowestZ = double.MaxValue;
        foreach (var solid in solids) {
            foreach (Face face in solid.Faces) {
                if (face is not PlanarFace planar) { continue; }
                if (planar.FaceNormal.Z <= -0.99 && planar.Origin.Z < lowestZ) {
                    lowestZ = planar.Origin.Z;
                    lowest = planar;
                }
            }
        }

        return lowest;
    }

    private static List<XYZ>? ExtractOutlineFeet(
        PlanarFace baseFace, XYZ origin, XYZ alongX, XYZ alongY) {

        // Of all loops on the face, the one with the largest area wins, so inner loops such as
        // openings never become the outline.
        List<XYZ>? best = null;
        var bestArea = 0.0;

        foreach (EdgeArray loop in baseFace.EdgeLoops) {
            var points = new List<XYZ>();
            foreach (Edge edge in loop) {
                var curve = edge.AsCurveFollowingFace(baseFace);
                // Only each edge's start point is kept. This relies on the loop's edges coming in
                // order, and it turns any arc into a single chord.
                var p = curve.GetEndPoint(0) - origin;
                points.Add(new XYZ(p.DotProduct(alongX), p.DotProduct(alongY), 0.0));
            }

            // A loop needs at least three points to enclose an area; smaller ones are skipped.
            if (points.Count < 3) { continue; }
            var area = Math.Abs(ArealRingArea(points));
            if (area > bestArea) {
                bestArea = area;
                best = points;
            }
        }

        return best;
    }

    /// <summary>
    /// Shoelace formula; the unsigned area of the ring.
    /// </summary>
    private static double ArealRingArea(IReadOnlyList<XYZ> ring) {
        var sum = 0.0;
        for (var i = 0; i < ring.Count; i++) {
            var a = ring[i];
            var b = ring[(i + 1) % ring.Count];
            sum += a.X * b.Y - b.X * a.Y;
        }

        // Positive for either orientation; OrientCounterClockwise uses the same sum with its sign
        // kept.
        return Math.Abs(sum) / 2.0;
    }

    private static void OrientCounterClockwise(List<XYZ> ring) {
        var signedSum = 0.0;
        for (var i = 0; i < ring.Count; i++) {
            var a = ring[i];
            var b = ring[(i + 1) % ring.Count];
            signedSum += a.X * b.Y - b.X * a.Y;
        }

        // A negative shoelace sum means clockwise order; after reversal the interior lies to the
        // left of every edge.
        if (signedSum < 0) { ring.Reverse(); }
    }

    private static double smallestEdge(IReadOnlyList<XYZ> ring) {
        var smallest = double.MaxValue;
        for (var i = 0; i < ring.Count; i++) {
            var length = ring[i].DistanceTo(ring[(i + 1) % ring.Count]);
            if (length > Tolerance) { smallest = Math.Min(smallest, length); }
        }

        // Returns 0 when every edge is degenerate, and TryRead treats that as invalid thickness.
        return smallest == double.MaxValue ? 0.0 : smallest;
    }

    /// <summary>
    /// How far an edge's length may differ from the thickness and still read
    /// as a free end.
    /// </summary>
    private static readonly double EdgeTolerance = Units.CmToFeet(1.5);

    /// <summary>
    /// Free ends come first and junctions after, and Index numbers the nodes in that combined
    /// order.
    /// </summary>
    private static IReadOnlyList<PlacaNode> BuildNodes(
        IReadOnlyList<XYZ> outline, double thickness) {

        var nodes = new List<PlacaNode>();
        var count = outline.Count;

        // Free ends: any edge whose length matches the thickness is an exposed
        // end of the section.
        for (var i = 0; i < count; i++) {
            var a = outline[i];
            var b = outline[(i + 1) % count];
            var length = a.DistanceTo(b);
            // In the L, only (100,0)-(100,20) and (20,100)-(0,100) are within 1.5 cm of the 20
            // thickness, giving two free ends.
            if (Math.Abs(length - thickness) > EdgeTolerance) { continue; }

            var along = (b - a).Normalize();
            // The left normal of an edge in a counter-clockwise ring points into the concrete.
            var inward = new XYZ(-along.Y, along.X, 0.0);
            var legs = new[] { inward };
            nodes.Add(new PlacaNode {
                Index = nodes.Count,
                Kind = PlacaNodeKind.FreeEnd,
                Position = (a + b) * 0.5,
                Inward = inward,
                Width = length,
                LegDirections = legs,
            });
        }

        var vertexInfo = new List<CornerJunction>();
        for (var i = 0; i < count; i++) {
            var prev = outline[(i - 1 + count) % count];
            var curr = outline[i];
            var next = outline[(i + 1) % count];
            var inLeg = curr - prev;
            var outLeg = next - curr;
            if (inLeg.GetLength() < Tolerance || outLeg.GetLength() < Tolerance) { continue; }

            // Reentrant corners only: a clockwise turn in the counter-clockwise ring.
            var cross = inLeg.X * outLeg.Y - inLeg.Y * outLeg.X;
            // In the L, the corner at (20,20) has inLeg (-80,0) and outLeg (0,80), so cross =
            // -6400 and the corner is reentrant; convex corners give positive values and are
            // skipped.
            if (cross >= -1e-7) { continue; }

            var prevIn = inLeg.Normalize();
            var nextIn = outLeg.Normalize();
            // Inward normals of the incoming and outgoing edges.
            var prevInward = new XYZ(-prevIn.Y, prevIn.X, 0.0);
            var nextInward = new XYZ(-nextIn.Y, nextIn.X, 0.0);
            var bisector = prevInward + nextInward;

            // The station is where both edges, each offset inward by half the
            // thickness, meet.
            var center = Intersect2D(
                curr + prevInward * (thickness / 2.0), prevIn,
                curr + nextInward * (thickness / 2.0), nextIn) ?? curr;
            vertexInfo.Add(new CornerJunction {
                Centre = center,
                Bisector = bisector.GetLength() > Tolerance ? bisector.Normalize() : prevInward,
                LegA = -prevIn,
                LegB = nextIn,
            });
        }

        // In a T with web x 40–60 and flange y 80–100, both reentrant corners, (40,80) and
        // (60,80), have their station at (50,90), so they merge into one junction.
        var mergeDistance = thickness * JunctionMergeFactor;
        foreach (var cluster in ClusterButtons(vertexInfo, mergeDistance)) {
            var avgCenter = new XYZ(
                cluster.Average(v => v.Centre.X),
                cluster.Average(v => v.Centre.Y),
                0.0);

            var avgInward = new XYZ(
                cluster.Average(v => v.Bisector.X),
                cluster.Average(v => v.Bisector.Y),
                0.0);

            // Every leg of the cluster's corners, each direction once.
            var tieLegs = new List<XYZ>();
            foreach (var leg in cluster.SelectMany(v => new[] { v.LegA, v.LegB })) {
                // Leg directions are unit vectors, so 0.001 only drops repeats. The T's legs
                // (0,-1), (1,0), (-1,0) and (0,-1) reduce to three directions.
                if (tieLegs.All(existing => existing.DistanceTo(leg) > 0.001)) {
                    tieLegs.Add(leg);
                }
            }

            nodes.Add(new PlacaNode {
                Index = nodes.Count,
                Kind = PlacaNodeKind.Junction,
                Position = avgCenter,
                Inward = avgInward.GetLength() > Tolerance ? avgInward.Normalize() : XYZ.BasisX,
                Width = thickness,
                LegDirections = tieLegs,
            });
        }

        return nodes;
    }

    private static XYZ? Intersect2D(XYZ p1, XYZ d1, XYZ p2, XYZ d2) {
        var cross = d1.X * d2.Y - d1.Y * d2.X;
        if (Math.Abs(cross) < 1e-12) { return null; }

        var delta = p2 - p1;
        // The first line is p1 + t·d1. t is the 2D cross product of delta with d2, divided by that
        // of d1 with d2, and lines whose directions are almost parallel give null.
        var t = (delta.X * d2.Y - delta.Y * d2.X) / cross;
        return new XYZ(p1.X + d1.X * t, p1.Y + d1.Y * t, 0.0);
    }

    /// <summary>
    /// Groups corners whose centres lie within <paramref name="distance"/> of
    /// any corner already in the group.
    /// </summary>
    private static IEnumerable<List<CornerJunction>> ClusterButtons(
        IReadOnlyList<CornerJunction> buttons, double distance) {

        // The input list is copied so the caller's list is not consumed.
        var remaining = buttons.ToList();
        while (remaining.Count > 0) {
            var cluster = new List<CornerJunction> { remaining[0] };
            remaining.RemoveAt(0);

            var grew = true;
            while (grew) {
                grew = false;
                // Iterating backwards keeps the indices still to be visited valid after RemoveAt.
                // The outer loop repeats until a full pass adds nothing, so a chain of close
                // corners ends up in one cluster.
                for (var i = remaining.Count - 1; i >= 0; i--) {
                    if (!cluster.Any(v => v.Centre.DistanceTo(remaining[i].Centre) <= distance)) {
                        continue;
                    }
                    cluster.Add(remaining[i]);
                    remaining.RemoveAt(i);
                    grew = true;
                }
            }

            yield return cluster;
        }
    }

    /// <summary>
    /// Cover straight from the element's <see cref="RebarHostData"/>. The
    /// fallback is used when the host data is absent or invalid, and when the
    /// faces carry different cover types.
    /// </summary>
    private static double ReadClearCover(
        Element element, double fallbackCoverCm, out bool uniform) {

        // uniform stays true when the fallback is used because the host data is missing; it
        // becomes false only when the faces carry different cover types.
        uniform = true;
        // Centimetres are converted to feet so the fallback matches the unit of CoverDistance.
        var fallback = Units.CmToFeet(fallbackCoverCm);

        var data = RebarHostData.GetRebarHostData(element);
        if (data is null || !data.IsValidHost()) { return fallback; }

        var coverType = data.GetCommonCoverType();
        if (coverType is not null) { return coverType.CoverDistance; }

        uniform = false;
        return fallback;
    }

    private static List<LevelMark> BuildLevelMarks(
        Document document, double baseElevation, double topElevation) =>
        new FilteredElementCollector(document)
            .OfClass(typeof(Level))
            .Cast<Level>()
            .Where(level => level.ProjectElevation > baseElevation - 0.001
                          && level.ProjectElevation < topElevation + 0.001)
            .OrderBy(level => level.Elevation)
            .Select(level => new LevelMark(level.Name, level.ProjectElevation))
            .ToList();

    private static XYZ? orthogonal(XYZ direction) {
        var projected = new XYZ(direction.X, direction.Y, 0.0);
        // The direction is projected flat; a direction that is almost vertical has no horizontal
        // part and gives null.
        return projected.GetLength() < Tolerance ? null : projected.Normalize();
    }

    private static IEnumerable<Solid> CollectSolids(GeometryElement geometry) {
        foreach (var obj in geometry) {
            if (obj is Solid solid && solid.Volume > Tolerance) {
                yield return solid;
                continue;
            }

            // Family geometry often sits inside instances; their geometry is opened and searched
            // recursively.
            if (obj is GeometryInstance instance) {
                var inner = instance.GetInstanceGeometry();
                if (inner is null) { continue; }

                foreach (var s in CollectSolids(inner)) { yield return s; }
            }
        }
    }

    private static string DisplayName(Element e) =>
        $"{(e as FamilyInstance)?.Symbol?.Name ?? "Pilar"} #{e.Id.Value}";

    /// <summary>
    /// A reentrant corner of the outline: its station, the inward bisector
    /// and the directions of its two edges away from the corner.
    /// </summary>
    private sealed class CornerJunction {
        public required XYZ Centre { get; init; }
        public required XYZ Bisector { get; init; }
        public required XYZ LegA { get; init; }
        public required XYZ LegB { get; init; }
    }
}
