/*
 * Holds, for one building element, the solids to probe and two height ranges: the raw bounding box
 * and a wider range that also reaches the level-and-offset base and top read from family instance
 * and wall parameters. ClipIntervals builds a horizontal segment at a given height below a stretch
 * of path, maps each solid's hits back to path parameters, optionally trims them to where the
 * path's own Z lies inside the wider range, and merges them. FindBestHeight tries a few heights
 * around the box and the path's vertical extent and keeps the one where the most entries are
 * blocked. A solid that cannot be intersected sets Failed for good, after which both methods
 * return empty or null results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using MelteLor;

namespace Annotations;

/// <summary>
/// Blocking data for one element: the solids that are probed along a path, plus the
/// element's vertical extent.
/// </summary>
internal sealed class ElementSpan
{
    /// <summary>Intervals shorter than this (ft) are dropped.</summary>
    private static readonly double MinLength = Units.CmToFeet(0.05);

    /// <summary>Tolerance (ft) added below <see cref="Bottom"/> and above <see cref="Top"/>
    /// when intervals are clipped to the element's height.</summary>
    private static readonly double ZTolerance = Units.CmToFeet(1);

    public Element Element { get; }
    public IReadOnlyList<SolidIntersector> Probes { get; }
    /// <summary>
    /// The raw bounding box Z range, kept apart from Bottom and Top because FindBestHeight picks
    /// its candidate heights from the box alone.
    /// </summary>
    public double BoxBottom { get; }
    public double BoxTop { get; }
    /// <summary>Lowest Z of the element: the bounding box bottom, lowered to the
    /// level/offset-based base when that lies below it.</summary>
    public double Bottom { get; }
    /// <summary>Highest Z of the element: the bounding box top, raised to the
    /// level/offset-based top when that lies above it.</summary>
    public double Top { get; }

    /// <summary>Set to <c>true</c> when a solid could not be intersected with a probe segment.</summary>
    public bool Failed { get; private set; }

    /// <summary>
    /// Failed is never reset, so once a probe fails the span stays unusable; an element without
    /// solids is never usable either.
    /// </summary>
    public bool Usable => !Failed && Probes.Count > 0;

    /// <summary>
    /// Build one element's span from its bounding box, its solids and its level/offset parameters.
    /// </summary>
    public static ElementSpan Create(Element element, BoundingBoxXYZ box, SolidCache cache)
    {
        List<SolidIntersector> probes = cache.GetSolids(element);
        double top = box.Max.Z;
        double bottom = box.Min.Z;
        double? structuredTop = StructuredTop(element);
        double? structuredBottom = StructuredBottom(element);
        // The structured heights can only widen the box range, never shrink it: a structured top
        // below the box top is ignored.
        if (structuredTop is { } hi && hi > top)
        {
            top = hi;
        }
        if (structuredBottom is { } lo && lo < bottom)
        {
            bottom = lo;
        }
        return new ElementSpan(element, probes, box.Min.Z, box.Max.Z, bottom, top);
    }

    private ElementSpan(Element element, List<SolidIntersector> probes, double boxBottom, double boxTop,
        double bottom, double top)
    {
        Element = element;
        Probes = probes;
        BoxBottom = boxBottom;
        BoxTop = boxTop;
        Bottom = bottom;
        Top = top;
    }

    /// <summary>
    /// This element's blocking intervals along one path, expressed in the path's parameter
    /// range <c>[s0, s1]</c>. The path runs at height <paramref name="z"/>; with
    /// <paramref name="verticalOnly"/> the intervals are also clipped to the element's height.
    /// </summary>
    public List<(double Lo, double Hi)> ClipIntervals(WorkPlane frame, double probeU, double probeV,
        double s0, double s1, double z, bool verticalOnly)
    {
        var result = new List<(double Lo, double Hi)>();
        // An empty or reversed parameter range, or one shorter than MinLength, yields no
        // intervals.
        if (!Usable || s1 - s0 < MinLength)
        {
            return result;
        }
        // Both ends are placed on the path at the same cross-section offsets, then flattened to
        // height z, so the probe segment is always horizontal.
        XYZ spineStart = frame.LocalToWorld(s0, probeU, probeV);
        XYZ spineEnd = frame.LocalToWorld(s1, probeU, probeV);
        var start = new XYZ(spineStart.X, spineStart.Y, z);
        var end = new XYZ(spineEnd.X, spineEnd.Y, z);
        if (start.DistanceTo(end) < MinLength)
        {
            return result;
        }

        foreach (SolidIntersector probe in Probes)
        {
            // A null result is treated as an intersection failure.
            List<(double Lo, double Hi)>? probeIntervals = probe.SegmentIntervals(start, end);
            if (probeIntervals is null)
            {
                // The solid could not be intersected; the element is marked as failed.
                Failed = true;
                // Intervals already gathered from earlier probes are discarded, so a failure never
                // returns a partial result.
                return new List<(double Lo, double Hi)>();
            }
            foreach (var (lo, hi) in probeIntervals)
            {
                // Probe results are treated as fractions along the segment and mapped back to path
                // parameters; with s0 = 2 and s1 = 6, a fraction of 0.25 becomes 3.
                double spanLo = s0 + lo * (s1 - s0);
                double spanHi = s0 + hi * (s1 - s0);
                if (spanHi - spanLo > MinLength)
                {
                    result.Add((spanLo, spanHi));
                }
            }
        }
        // The height clip uses the path's own Z along [s0, s1], not the probe height z.
        if (verticalOnly && result.Count > 0)
        {
            double clipBottom = Bottom - ZTolerance;
            double clipTop = Top + ZTolerance;
            double dz = spineEnd.Z - spineStart.Z;
            double clipLo = double.NegativeInfinity;
            double clipHi = double.PositiveInfinity;
            // A level path is kept whole or dropped whole, depending on whether its height lies
            // inside the widened range.
            if (Math.Abs(dz) < 1e-9)
            {
                if (spineStart.Z < clipBottom || spineStart.Z > clipTop)
                {
                    return new List<(double Lo, double Hi)>();
                }
            }
            else
            {
                // This solves for the parameters where the path's Z crosses the clip limits.
                // Ignoring the tolerance, with s0 = 0, s1 = 10, Z rising from 0 to 4, Bottom = 1
                // and Top = 2, the window is [2.5, 5]. The min/max step handles paths that
                // descend.
                double clipA = s0 + (clipBottom - spineStart.Z) / dz * (s1 - s0);
                double clipB = s0 + (clipTop - spineStart.Z) / dz * (s1 - s0);
                clipLo = Math.Min(clipA, clipB);
                clipHi = Math.Max(clipA, clipB);
            }
            result = result.Select(t => (Lo: Math.Max(t.Lo, clipLo), Hi: Math.Min(t.Hi, clipHi)))
                .Where(t => t.Hi - t.Lo > MinLength).ToList();
        }
        // Intervals from different probes can overlap, so they are merged, and gaps no larger than
        // MinLength are closed.
        return MergeIntervals(result, MinLength);
    }

    /// <summary>
    /// Among a few candidate heights around <paramref name="spineBottomZ"/>/<paramref name="spineTopZ"/>
    /// and the element's box, returns the one at which the most probes are blocked, or <c>null</c>
    /// when none is blocked or the element is not usable.
    /// </summary>
    public double? FindBestHeight(WorkPlane frame, IReadOnlyList<(double Lo, double Hi)> probes,
        double s0, double s1, double spineBottomZ, double spineTopZ)
    {
        if (!Usable)
        {
            return null;
        }

        var candidateZ = new List<double>();
        // A candidate below the path is taken only when the box reaches more than 2 cm below it.
        // It steps down by half that overhang, capped at 10 cm; with a 1 ft overhang the step is
        // the 10 cm cap.
        if (BoxBottom < spineBottomZ - Units.CmToFeet(2))
        {
            candidateZ.Add(spineBottomZ - Math.Min(Units.CmToFeet(10), (spineBottomZ - BoxBottom) / 2));
        }
        if (BoxTop > spineTopZ + Units.CmToFeet(2))
        {
            candidateZ.Add(spineTopZ + Math.Min(Units.CmToFeet(10), (BoxTop - spineTopZ) / 2));
        }
        // The middle of the shared height range between the box and the path is a candidate only
        // when that shared range is thicker than 2 cm.
        double overlapBottom = Math.Max(BoxBottom, spineBottomZ);
        double overlapTop = Math.Min(BoxTop, spineTopZ);
        if (overlapTop - overlapBottom > Units.CmToFeet(2))
        {
            candidateZ.Add((overlapBottom + overlapTop) / 2);
        }
        if (BoxTop - BoxBottom > Units.CmToFeet(2))
        {
            candidateZ.Add((BoxBottom + BoxTop) / 2);
        }

        double? best = null;
        int bestCount = 0;
        foreach (double z in candidateZ)
        {
            // Each entry's two values are passed as the cross-section offsets of one probe line;
            // an entry counts when any interval is found at height z, with no height clipping.
            int count = probes.Count(p =>
                ClipIntervals(frame, p.Lo, p.Hi, s0, s1, z, false).Count > 0);
            // ClipIntervals may set Failed during the count, and that count is then unreliable, so
            // the whole search gives up.
            if (Failed)
            {
                return null;
            }
            // The comparison is strict, so on a tie the earlier candidate wins, and a candidate
            // that blocks nothing is never chosen; with no candidates the result is null.
            if (count > bestCount)
            {
                best = z;
                bestCount = count;
            }
        }
        return best;
    }

    /// <summary>Union of overlapping/touching intervals. Input may be unsorted.</summary>
    public static List<(double Lo, double Hi)> MergeIntervals(IEnumerable<(double Lo, double Hi)> intervals, double gap)
    {
        var merged = new List<(double Lo, double Hi)>();
        // Sorting by Lo lets one pass merge the intervals, because each interval can only overlap
        // the last merged one.
        foreach (var (lo, hi) in intervals.OrderBy(t => t.Lo))
        {
            // Intervals whose start lies within gap of the previous end are joined. With gap 0.01,
            // (0, 1) and (1.005, 3) become (0, 3), while (5, 6) stays separate.
            if (merged.Count > 0 && lo <= merged[merged.Count - 1].Hi + gap)
            {
                var (prevLo, prevHi) = merged[merged.Count - 1];
                // Hi takes the maximum so that an interval lying inside the previous one does not
                // shorten it.
                merged[merged.Count - 1] = (prevLo, Math.Max(prevHi, hi));
            }
            else
            {
                merged.Add((lo, hi));
            }
        }
        return merged;
    }

    /// <summary>
    /// Structured top height: top level + top offset (instances), or top constraint + top offset
    /// (walls), falling back to the wall's base + unconnected height.
    /// </summary>
    private static double? StructuredTop(Element element)
    {
        Document doc = element.Document;
        if (element is FamilyInstance)
        {
            return LevelElevation(doc,
                element.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM),
                element.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM));
        }
        if (element is Wall)
        {
            double? level = LevelElevation(doc,
                element.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE),
                element.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET));
            // A wall without a usable top level falls through to base elevation plus its user
            // height.
            if (level is not null)
            {
                return level;
            }
            // This fallback needs both a base level and a user height stored as a double;
            // otherwise no structured top is reported.
            double? baseZ = StructuredBottom(element);
            Parameter height = element.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
            return baseZ is not null && height is { StorageType: StorageType.Double }
                ? baseZ.Value + height.AsDouble()
                : null;
        }
        return null;
    }

    /// <summary>
    /// Base elevation from the base level plus base offset, for family instances and walls only;
    /// other element kinds get null.
    /// </summary>
    private static double? StructuredBottom(Element element)
    {
        Document doc = element.Document;
        if (element is FamilyInstance)
        {
            return LevelElevation(doc,
                element.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM),
                element.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM));
        }
        if (element is Wall)
        {
            return LevelElevation(doc,
                element.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT),
                element.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET));
        }
        return null;
    }

    private static double? LevelElevation(Document doc, Parameter? level, Parameter? offset)
    {
        // A missing parameter, or one that does not hold an element id, means no structured
        // height.
        if (level is null || level.StorageType != StorageType.ElementId)
        {
            return null;
        }
        // The id must resolve to a Level; any other element or no element gives null.
        if (doc.GetElement(level.AsElementId()) is not Level lvl)
        {
            return null;
        }
        // A missing or non-numeric offset counts as zero, so only the level's ProjectElevation is
        // used.
        double off = offset is { StorageType: StorageType.Double } ? offset.AsDouble() : 0;
        return lvl.ProjectElevation + off;
    }
}
