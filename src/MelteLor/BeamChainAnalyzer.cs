/*
 * Groups beam geometries into chains by flood-filling over beams that are collinear, start at
 * matching heights and touch end to end. For each chain it scans columns, and walls when the
 * options allow, whose bounding boxes meet a beam's footprint and height band, and turns them into
 * supports placed by station from the chain's rearmost endpoint. Overlapping support candidates
 * are merged. On each side of a support, bar reach is found by merging the support's clipped solid
 * intervals with the adjoining beams, then pulled back until a probe through the bar levels stays
 * inside concrete. Free ends are added at both chain ends when no support lies within 30 cm,
 * supports are renumbered by station, and spans are cut between consecutive support faces. Analyze
 * and WithExcludedSupports work on finished chains: one reports issues, the other removes chosen
 * interior supports and rebuilds the spans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

using Annotations;

using Geometry;

namespace MelteLor;

/// <summary>把相连的梁组成梁链，识别支座、钢筋可伸入支座的范围和跨度，并做静态检查。</summary>
public static class BeamChainAnalyzer
{
    /// <summary>
    /// Slack for comparing chain stations in feet. Support faces must overlap by more than this to
    /// merge, and a span or a beam's share of it must exceed it to count.
    /// </summary>
    private const double Tolerance = 1e-6;

    /// <summary>两根梁轴线夹角的容许误差（度）。</summary>
    private const double AngleTolerance = 2;

    /// <summary>连接两根梁时的容许误差（英尺，约 5 厘米）。</summary>
    private static readonly double JoinTolerance = Units.CmToFeet(5);

    /// <summary>
    /// 把连通的梁按照起始位置顺序构建成梁链。
    /// 连接判定：轴线几乎共线、起始高度一致、末端相接（5 厘米内）。
    /// </summary>
    public static IReadOnlyList<BeamChain> BuildChains(Document doc, IReadOnlyList<BeamGeometry> beams, BeamRebarOptions options)
    {
        var chains = new List<BeamChain>();
        var remaining = beams.ToList();
        // One cache serves every chain built in this call, so a column shared by two chains has
        // its solids and span data built only once.
        var bodies = new SolidCache();

        // Each pass seeds a new chain with the first unassigned beam. Every beam ends up in
        // exactly one chain, and a beam that connects to nothing becomes a chain of one.
        while (remaining.Count > 0)
        {
            var group = new List<BeamGeometry> { remaining[0] };
            remaining.RemoveAt(0);

            // Full scans repeat until one adds nothing, because a beam added late can link beams
            // that were checked and rejected earlier in the same scan.
            bool grew = true;
            while (grew)
            {
                grew = false;
                // Walks backwards so that RemoveAt only shifts entries already visited in this
                // scan.
                for (int i = remaining.Count - 1; i >= 0; i--)
                {
                    if (IsConnected(group, remaining[i]))
                    {
                        group.Add(remaining[i]);
                        remaining.RemoveAt(i);
                        grew = true;
                    }
                }
            }

            chains.Add(BuildChain(doc, group, options, bodies));
        }

        // 结果按位置排序，顺序稳定。
        return chains
            .OrderBy(c => c.Origin.Z)
            .ThenBy(c => c.Origin.X)
            .ThenBy(c => c.Origin.Y)
            .ToList();
    }

    private static bool IsConnected(IReadOnlyList<BeamGeometry> group, BeamGeometry beam)
    {
        // A beam joins if it lines up with and touches any member, not only the last one added, so
        // connection is transitive through the group.
        foreach (var member in group)
        {
            if (SameLine(member, beam) && Joined(member, beam))
                return true;
        }
        return false;
    }

    private static bool SameLine(BeamGeometry a, BeamGeometry b)
    {
        // 带有模型变换的梁不和其他梁连接。
        if (a.ToReal != null || b.ToReal != null) return false;

        // The absolute dot product makes beams drawn in opposite directions count as parallel, and
        // the clamp keeps a rounded value above 1 from making Acos return NaN. A dot of 0.9994
        // gives about 2°, right at the limit.
        double angle = Math.Acos(ValueHelpers.Clamp(Math.Abs(a.Direction.DotProduct(b.Direction)), -1d, 1d)) * 180 / Math.PI;
        if (angle > AngleTolerance) return false;

        // Only the Start points are compared, so this tests the heights at the two beams' own
        // start ends, within 5 cm.
        if (Math.Abs(a.Start.Z - b.Start.Z) > JoinTolerance) return false;

        // 两根梁起点之间的横向距离（上面已经确认彼此平行）。
        var across = XYZ.BasisZ.CrossProduct(a.Direction).Normalize();
        // Projects the vector between the start points onto the horizontal normal of a's axis. For
        // example, starts 3 cm apart sideways pass and starts 6 cm apart fail.
        double lateralGap = Math.Abs((b.Start - a.Start).DotProduct(across));
        return lateralGap <= JoinTolerance;
    }

    private static bool Joined(BeamGeometry a, BeamGeometry b)
    {
        // Any pair of endpoints within 5 cm counts, so the result does not depend on which way
        // either beam was drawn.
        return a.End.DistanceTo(b.Start) <= JoinTolerance
            || a.Start.DistanceTo(b.End) <= JoinTolerance
            || a.Start.DistanceTo(b.Start) <= JoinTolerance
            || a.End.DistanceTo(b.End) <= JoinTolerance;
    }

    private static BeamChain BuildChain(Document doc, List<BeamGeometry> group, BeamRebarOptions options, SolidCache bodies)
    {
        // 方向和参考点直接取第一根梁。
        var direction = group[0].Direction;
        var reference = group[0].Start;
        // Orders beams by their nearer endpoint along the seed beam's axis. Beams, and the gap
        // check in Analyze, then run from one end of the chain to the other whatever each beam's
        // drawing direction.
        group.Sort((x, y) => Math.Min(Along(x.Start), Along(x.End)).CompareTo(Math.Min(Along(y.Start), Along(y.End))));

        // Local function used by the sort above. It gives the signed distance of a point along the
        // seed beam, measured from the seed beam's start.
        double Along(XYZ p) => (p - reference).DotProduct(direction);

        // Station 0 of the chain is the endpoint furthest back along the direction, so every beam
        // endpoint has a non-negative station measured from here.
        var origin = group
            .SelectMany(b => new[] { b.Start, b.End })
            .OrderBy(Along)
            .First();
        var across = XYZ.BasisZ.CrossProduct(direction).Normalize();
        // This is the sum of beam lengths, not the distance between the outer ends. Two 6 m beams
        // give 12 m even if they overlap by 4 cm. It serves as the chain length for station
        // clamping and free-end placement.
        double totalLength = group.Sum(b => b.Length);

        var supports = BuildSupports(doc, group, origin, direction, across, totalLength, options, bodies);
        // Supports must exist first, since spans are the clear stretches between consecutive
        // support faces, measured from the same origin and direction.
        var spans = BuildSpans(group, origin, direction, supports, p => (p - origin).DotProduct(direction));

        return new BeamChain
        {
            Label = ChainLabel(origin, direction),
            Beams = group,
            Supports = supports,
            Spans = spans,
            Origin = origin,
            Direction = direction,
            Across = across
        };
    }

    /// <summary>链标签声明方向，再接起点坐标（厘米），好让几根独立的梁链容易区分。</summary>
    private static string ChainLabel(XYZ origin, XYZ direction)
    {
        // Whichever horizontal component of the direction is larger names the axis. A 45° chain
        // counts as Y, because ties fall to the second branch.
        string axis = Math.Abs(direction.X) > Math.Abs(direction.Y) ? Resources.Messages.XAxis() : Resources.Messages.YAxis();
        return string.Format(Resources.Messages.ChainLabelFormat(), axis, Units.FeetToCm(origin.X), Units.FeetToCm(origin.Y), Units.FeetToCm(origin.Z));
    }

    /// <summary>
    /// 去掉调用者排除的内部支座，必要时在两端补自由端，再按新的支座重建跨度。
    /// 没有被排除的内部支座时原样返回。
    /// </summary>
    public static BeamChain WithExcludedSupports(BeamChain chain, ISet<long> excludedIds)
    {
        // Returns the input unchanged when no excluded id matches an interior support. Excluded
        // ids of end supports are ignored.
        if (!chain.Supports.Any(s => !s.IsEnd && excludedIds.Contains(s.ElementId.Value)))
            return chain;

        // 端部支座始终保留，被排除的内部支座去掉。
        var supports = chain.Supports
            .Where(s => s.IsEnd || !excludedIds.Contains(s.ElementId.Value))
            .ToList();
        // After removal a chain end may have no support within 30 cm, so free ends are added at
        // station 0 and at TotalLength where needed.
        ExcludedFreeEnd(supports, 0, chain.TotalLength);
        ExcludedFreeEnd(supports, chain.TotalLength, chain.TotalLength);
        // Renumbers by station so that Index matches order. Anchors are copied as they were, not
        // recomputed for the new neighbours.
        supports = supports
            .OrderBy(s => s.Station)
            .Select((s, i) => new BeamSupport
            {
                Index = i,
                Kind = s.Kind,
                Station = s.Station,
                Width = s.Width,
                ElementId = s.ElementId,
                Name = s.Name,
                AnchorBefore = s.AnchorBefore,
                AnchorAfter = s.AnchorAfter
            })
            .ToList();
        // Spans are rebuilt from the reduced support list, while Label, beams and frame carry
        // over.
        return new BeamChain
        {
            Label = chain.Label,
            Beams = chain.Beams,
            Origin = chain.Origin,
            Direction = chain.Direction,
            Across = chain.Across,
            Supports = supports,
            Spans = BuildSpans(chain.Beams, chain.Origin, chain.Direction, supports, p => (p - chain.Origin).DotProduct(chain.Direction))
        };
    }

    // ------------------------------------------------------------- 支座

    private static IReadOnlyList<BeamSupport> BuildSupports(
        Document doc,
        IReadOnlyList<BeamGeometry> beams,
        XYZ chainOrigin,
        XYZ chainDirection,
        XYZ across,
        double totalLength,
        BeamRebarOptions options,
        SolidCache bodies)
    {
        // The work plane maps points into chain coordinates. Only the first beam with a model
        // transform supplies one, and the plane's IsInclined flag selects between plain projection
        // and the plane's own mapping below.
        var frame = new WorkPlane(chainOrigin, chainDirection, across, beams.Select(b => b.ToReal).FirstOrDefault(t => t != null));
        var raw = new List<SupportCandidate>();
        // 1 cm slack used both for the along-beam range check and for the column height test.
        double slack = Units.CmToFeet(1);

        // Columns are always scanned; walls are scanned only when WallsAsSupports is set.
        var categories = new List<BuiltInCategory> { BuiltInCategory.OST_StructuralColumns };
        if (options.WallsAsSupports) categories.Add(BuiltInCategory.OST_Walls);

        foreach (var category in categories)
        {
            var elements = new FilteredElementCollector(doc)
                .OfCategory(category)
                .WhereElementIsNotElementType();
            foreach (var element in elements)
            {
                var bb = element.get_BoundingBox(null);
                if (bb == null) continue;

                // 与梁走向大致平行（15° 内）的非结构墙不是支座，跳过。
                if (element is Wall wallElement && !IsStructuralWall(wallElement)
                    && wallElement.Location is LocationCurve locationCurve
                    && locationCurve.Curve is Line wallLine
                    && Math.Abs(wallLine.Direction.Normalize().DotProduct(chainDirection)) > Math.Cos(Math.PI / 12)) continue;

                // Only the bottom four corners are used. The plan footprint comes from them, and
                // height is judged separately from the box's Min and Max Z.
                var corners = CornerPoints(bb);
                double station = 0, width = 0, minAlong = 0, maxAlong = 0, bottom = 0, top = 0;
                bool realSupport = false;
                BeamGeometry? chosen = null;
                // Tries beams in chain order and stops at the first one the element carries. That
                // beam supplies the station, width and height band used later.
                foreach (var beam in beams)
                {
                    var beamAcross = XYZ.BasisZ.CrossProduct(beam.Direction).Normalize();
                    double along, extent, lo, hi;
                    if (!frame.IsInclined)
                    {
                        // Across is measured from this beam's real axis, so LocalExtent can test
                        // the footprint against plus or minus half its width.
                        var physicalOrigin = chainOrigin + beamAcross * beam.AxisOffsetAcross;
                        if (!LocalExtent(corners.Select(p => ((p - physicalOrigin).DotProduct(chainDirection), (p - physicalOrigin).DotProduct(across))), beam.Width / 2, totalLength, out along, out extent, out lo, out hi)) continue;
                    }
                    else
                    {
                        // 斜梁：角点换算到斜面坐标，再扣掉这根梁轴线的横向偏移。
                        var shift = beamAcross.DotProduct(across) * beam.AxisOffsetAcross;
                        var centreUp = beam.Start.Z - chainOrigin.Z + beam.AxisOffsetUp;
                        if (!LocalExtent(corners.Select(p => (frame.ParameterAlong(p, centreUp), frame.SignedOffset(p) - shift)), beam.Width / 2, totalLength, out along, out extent, out lo, out hi)) continue;
                    }

                    // 支座必须落在这根梁的长度范围内。
                    var start = (beam.Start - chainOrigin).DotProduct(chainDirection);
                    var end = (beam.End - chainOrigin).DotProduct(chainDirection);
                    // Rejects elements whose footprint ends more than 1 cm before this beam or
                    // starts more than 1 cm after it, so a column under a neighbouring beam is not
                    // credited to this one.
                    if (along + extent / 2 < Math.Min(start, end) - slack
                        || along - extent / 2 > Math.Max(start, end) + slack) continue;

                    double topConcreteZ;
                    if (!frame.IsInclined)
                    {
                        // For a level beam the bottom and top faces are flat, so each is one Z
                        // taken from the beam's start, its axis offset and its height.
                        bottom = beam.Start.Z + beam.AxisOffsetUp - beam.Height / 2;
                        topConcreteZ = bottom;
                        top = bottom + beam.Height;
                    }
                    else
                    {
                        // 斜梁的底和顶按支座两侧在梁上的位置分别换算成高程。
                        var sl = Math.Min(start, end);
                        var su = Math.Max(start, end);
                        // Clamping keeps the sampled positions on this beam. A column reaching
                        // past the beam end is measured at the beam end.
                        var targetLo = ValueHelpers.Clamp(lo, sl, su);
                        var targetHi = ValueHelpers.Clamp(hi, sl, su);
                        var y0 = beam.Start.Z - chainOrigin.Z + beam.AxisOffsetUp - beam.Height / 2;
                        var y1 = y0 + beam.Height;
                        var zLo = frame.LocalToWorld(targetLo, 0, y0).Z;
                        var zHi = frame.LocalToWorld(targetHi, 0, y0).Z;
                        // The bottom is the lower of the two bottom-face heights. topConcreteZ,
                        // the higher one, is also a floor for top, so top is never below bottom.
                        bottom = Math.Min(zLo, zHi);
                        topConcreteZ = Math.Max(zLo, zHi);
                        top = Math.Max(frame.LocalToWorld(targetLo, 0, y1).Z, frame.LocalToWorld(targetHi, 0, y1).Z);
                        top = Math.Max(top, topConcreteZ);
                    }

                    // A column must run from at or below the beam bottom to at or above its top,
                    // with 1 cm slack each way. Any element also counts when the contact test
                    // accepts its Z range against the beam bottom.
                    if ((category == BuiltInCategory.OST_StructuralColumns
                        && bb.Min.Z <= bottom + slack && bb.Max.Z >= top - slack)
                        || BeamSupportContact.IsSupportingFromBelow(bb.Min.Z, bb.Max.Z, bottom, slack))
                    {
                        station = along;
                        width = extent;
                        minAlong = lo;
                        maxAlong = hi;
                        realSupport = true;
                        chosen = beam;
                        break;
                    }
                }
                // No beam accepted the element, so it does not support this chain.
                if (!realSupport || chosen == null) continue;

                // Width here is the footprint length along the beam, so elements short in the
                // chain direction are dropped.
                if (width < options.MinSupportWidth) continue;
                if (!IsSupport(element)) continue;

                // Cached by element id, so the body is built once however many chains or beams ask
                // for it.
                if (!bodies.Bodies.TryGetValue(element.Id.Value, out var concrete))
                {
                    concrete = ElementSpan.Create(element, bb, bodies);
                    bodies.Bodies[element.Id.Value] = concrete;
                }

                double bendMargin = Units.CmToFeet(30);
                double? localBoundary = null;
                if (concrete.Usable)
                {
                    // Searches the body over its along range widened by 30 cm on each side,
                    // sampling five points across the chosen beam, for the height used to clip it
                    // later. A usable body with no such height drops the element.
                    localBoundary = concrete.FindBestHeight(frame, CentreSamples(chosen, chainOrigin, across), minAlong - bendMargin, maxAlong + bendMargin, bottom, top);
                    if (localBoundary == null && concrete.Usable) continue;
                }

                // The across extent comes from all four corners, in the same coordinate the anchor
                // probe offsets use, so only probe lines over the support are kept.
                double minAcross = double.MaxValue, maxAcross = double.MinValue;
                foreach (var p in corners)
                {
                    var physicalAcross = frame.IsInclined ? frame.SignedOffset(p) : (p - chainOrigin).DotProduct(across);
                    minAcross = Math.Min(minAcross, physicalAcross);
                    maxAcross = Math.Max(maxAcross, physicalAcross);
                }

                // Index is set by the renumbering at the end.
                var supportCandidate = new SupportCandidate
                {
                    Support = new BeamSupport
                    {
                        Index = 0,
                        Kind = category == BuiltInCategory.OST_Walls ? BeamSupportKind.WallPanel : BeamSupportKind.Column,
                        Station = station,
                        Width = width,
                        ElementId = element.Id,
                        Name = BeamElementName(doc, element)
                    },
                    MinAlong = minAlong,
                    MaxAlong = maxAlong,
                    MinAcross = minAcross,
                    MaxAcross = maxAcross
                };
                // Each candidate starts with one body and its chosen height; merging appends the
                // bodies of the candidates it absorbs.
                supportCandidate.Parts.Add((concrete, localBoundary));
                raw.Add(supportCandidate);
            }
        }

        // 多根梁可能各自把同一个支座算进来，先合并重叠的记录再算锚固。
        raw = MergeDuplicates(raw);
        // Beam ranges are built once per chain and shared by every anchor search.
        var ranges = BuildRanges(beams, chainOrigin, chainDirection, across);
        // Anchors are computed after merging, so each side sees all overlapping bodies.
        // AnchorBefore is the reach of bars coming from the beam after the support; AnchorAfter is
        // the reach of bars from the beam before it.
        var final = raw.Select(c => new BeamSupport
        {
            Index = 0,
            Kind = c.Support.Kind,
            Station = c.Support.Station,
            Width = c.Support.Width,
            ElementId = c.Support.ElementId,
            Name = c.Support.Name,
            AnchorBefore = BuildAnchor(doc, c, true, frame, ranges, bodies),
            AnchorAfter = BuildAnchor(doc, c, false, frame, ranges, bodies)
        })
            .ToList();

        // 强制端部支座
        ExcludedFreeEnd(final, 0, totalLength);
        // Free ends are added only after real supports are in, so an end column within 30 cm takes
        // the place of a free end.
        ExcludedFreeEnd(final, totalLength, totalLength);

        // Ascending stations give Index 0 at the chain start, and BuildSpans pairs neighbours in
        // this order.
        return final
            .OrderBy(s => s.Station)
            .Select((s, i) => new BeamSupport
            {
                Index = i,
                Kind = s.Kind,
                Station = s.Station,
                Width = s.Width,
                ElementId = s.ElementId,
                Name = s.Name,
                AnchorBefore = s.AnchorBefore,
                AnchorAfter = s.AnchorAfter
            })
            .ToList();
    }

    /// <summary>每根梁在链坐标系里的纵向区间和截面中心。</summary>
    private static List<BeamRange> BuildRanges(IReadOnlyList<BeamGeometry> beams, XYZ origin, XYZ direction, XYZ across)
    {
        // Lo and Hi give the beam's station interval whatever its drawing direction. AcrossCentre
        // and UpCentre place its section centre relative to the chain origin, in the coordinates
        // the probe offsets and bar levels use.
        return beams.Select(beam =>
        {
            double a0 = (beam.Start - origin).DotProduct(direction);
            double a1 = (beam.End - origin).DotProduct(direction);
            var beamAcross = XYZ.BasisZ.CrossProduct(beam.Direction).Normalize();
            return new BeamRange
            {
                Beam = beam,
                Lo = Math.Min(a0, a1),
                Hi = Math.Max(a0, a1),
                AcrossCentre = (beam.Start - origin).DotProduct(across) + beamAcross.DotProduct(across) * beam.AxisOffsetAcross,
                UpCentre = beam.Start.Z - origin.Z + beam.AxisOffsetUp
            };
        }).ToList();
    }

    /// <summary>包围盒底面的四个角点。</summary>
    private static List<XYZ> CornerPoints(BoundingBoxXYZ bb)
    {
        var corners = new List<XYZ>();
        foreach (var x in new[] { bb.Min.X, bb.Max.X })
        {
            foreach (var y in new[] { bb.Min.Y, bb.Max.Y })
            {
                // All corners sit at Min.Z. The box is axis-aligned, so these corners bound the
                // plan footprint for any chain direction.
                corners.Add(new XYZ(x, y, bb.Min.Z));
            }
        }
        return corners;
    }

    /// <summary>沿梁宽（两侧各让进 1 厘米）取五个点，作为截面中线上的取样位置。</summary>
    private static List<(double, double)> CentreSamples(BeamGeometry beam, XYZ origin, XYZ across)
    {
        var beamAcross = XYZ.BasisZ.CrossProduct(beam.Direction).Normalize();
        double centre = (beam.Start - origin).DotProduct(across) + beamAcross.DotProduct(across) * beam.AxisOffsetAcross;
        // Insets by 1 cm per side, not below zero. A 30 cm beam gives samples at −14, −7, 0, 7 and
        // 14 cm from its centre.
        double half = Math.Max(0, beam.Width / 2 - Units.CmToFeet(1));
        // Every sample sits at the beam's axis height relative to the origin, taken at the beam's
        // start.
        double up = beam.Start.Z - origin.Z + beam.AxisOffsetUp;
        return new[] { -1, -0.5, 0, 0.5, 1 }.Select(f => (centre + f * half, up)).ToList();
    }

    // ------------------------------------------------------------- 锚固

    /// <summary>
    /// 计算钢筋从相邻梁伸入支座后能到达的位置（链坐标）。
    /// 找不到相邻梁、两侧截面相同或位置与支座面几乎重合时返回 null。
    /// </summary>
    private static double? BuildAnchor(Document doc, SupportCandidate c, bool towardsLower, WorkPlane frame,
        IReadOnlyList<BeamRange> ranges, SolidCache bodies)
    {
        var support = c.Support;
        // Neighbours are looked up 2 cm outside each face, so only a beam continuing at least 2 cm
        // past the face counts.
        var neighbourGap = Units.CmToFeet(2);
        var before = support.FaceBefore - neighbourGap;
        var after = support.FaceAfter + neighbourGap;
        var beforeRange = ranges.FirstOrDefault(r => r.Lo < before && r.Hi > before);
        var afterRange = ranges.FirstOrDefault(r => r.Lo < after && r.Hi > after);
        // towardsLower means bars travel towards lower stations. They come from the beam after the
        // support, and the beam before it is the other side.
        var own = towardsLower ? afterRange : beforeRange;
        var other = towardsLower ? beforeRange : afterRange;
        // With no beam on the bar's own side there is nothing to anchor.
        if (own == null) return null;

        // 两侧梁截面相同，钢筋直接贯通，不需要锚固。
        if (other != null && IsSameSection(own.Beam, other.Beam)) return null;

        var beam = own.Beam;
        // The search starts just outside the near face. face is the far face, which the bar would
        // reach by going straight through.
        var start = towardsLower ? after : before;
        var margin = Units.CmToFeet(30);
        // The search window covers the footprint and both faces plus 30 cm on either side, the
        // same margin used when choosing the body height.
        var searchLo = Math.Min(c.MinAlong, support.FaceBefore) - margin;
        var searchHi = Math.Max(c.MaxAlong, support.FaceAfter) + margin;
        var face = towardsLower ? support.FaceBefore : support.FaceAfter;

        // Offsets span the beam width less cover on each side. A 30 cm beam with 3 cm cover gives
        // a half width of 12 cm.
        var (probeOffsets, barOffsets) = AcrossOffsets(Math.Max(0, beam.Width / 2 - beam.Cover));
        // Only offsets over the support's across footprint, within 0.1 cm, are probed. If none
        // land on it there is nothing to measure.
        probeOffsets = probeOffsets.Where(IsAcrossWithin).ToList();
        barOffsets = barOffsets.Where(IsAcrossWithin).ToList();
        if (probeOffsets.Count == 0) return null;
        // Bar positions fall back to the probe grid when none of the key positions land on the
        // support.
        if (barOffsets.Count == 0) barOffsets = probeOffsets;

        // When the solid search returns nothing, reach defaults to the far face.
        var found = FindSolidEnd(c, towardsLower, frame, ranges, own, start, searchLo, searchHi, probeOffsets);
        var reach = found.GetValueOrDefault(face);
        reach = ClampToSupport(reach);
        // Clearance trimming can only pull the reach back towards the bar's own beam, and the
        // clamp keeps the result between the support faces.
        reach = ClampToSupport(TrimForClearance(doc, c, towardsLower, reach, frame, beam, probeOffsets, barOffsets, bodies));
        // A reach within 0.2 cm of the far face returns null, the same as having no anchor. Any
        // other reach is returned as the station where bars stop.
        if (!(Math.Abs(reach - face) < Units.CmToFeet(0.2))) return reach;
        return null;

        bool IsAcrossWithin(double value) =>
            value >= c.MinAcross - Units.CmToFeet(0.1) && value <= c.MaxAcross + Units.CmToFeet(0.1);

        double ClampToSupport(double value)
        {
            // Both branches bound the value to the range from FaceBefore to FaceAfter.
            if (!towardsLower)
                return Math.Max(Math.Min(value, support.FaceAfter), support.FaceBefore);
            return Math.Min(Math.Max(value, support.FaceBefore), support.FaceAfter);
        }
    }

    /// <summary>宽度、顶面和底面按毫米取整后都相同即视为同一截面。</summary>
    private static bool IsSameSection(BeamGeometry a, BeamGeometry b)
    {
        // Top and bottom faces are compared as axis offset plus or minus half the height, so equal
        // sizes set at different heights differ. Widths of 300 mm and 300.4 mm both round to 300.
        return RoundToMillimetres(a.Width) == RoundToMillimetres(b.Width)
            && RoundToMillimetres(a.AxisOffsetUp + a.Height / 2) == RoundToMillimetres(b.AxisOffsetUp + b.Height / 2)
            && RoundToMillimetres(a.AxisOffsetUp - a.Height / 2) == RoundToMillimetres(b.AxisOffsetUp - b.Height / 2);
    }

    /// <summary>横向取样位置：第一项是约 2.5 厘米一格的细分加关键位置，第二项只有两侧、内侧 1.75 厘米处和中心。</summary>
    private static (List<double>, List<double>) AcrossOffsets(double half)
    {
        // With a half width of 12 cm, inner is 10.25 cm and the key offsets are −12, −10.25, 0,
        // 10.25 and 12 cm.
        double inner = Math.Max(0, half - Units.CmToFeet(1.75));
        var key = DistinctStations(new[] { -half, -inner, 0, inner, half });
        // At least one step. For a 24 cm width, ceil(24/2.5) = 10 gives a 2.4 cm grid, which is
        // merged with the key offsets and deduplicated. A half width of 0 yields just 0.
        int count = Math.Max(1, (int)Math.Ceiling(2 * half / Units.CmToFeet(2.5)));
        return (DistinctStations(Enumerable.Range(0, count + 1).Select(i => -half + 2 * half * i / count).Concat(key)), key);
    }

    /// <summary>沿每条取样线合并支座实体和相接的梁，找出覆盖起点的连续实体的远端。</summary>
    private static double? FindSolidEnd(SupportCandidate c, bool towardsLower, WorkPlane frame, IReadOnlyList<BeamRange> ranges,
        BeamRange own, double start, double searchLo, double searchHi, IReadOnlyList<double> offsets)
    {
        // Any body without a usable height makes the whole search give up, so the caller falls
        // back to the far face.
        if (c.Parts.Count == 0 || c.Parts.Any(p => !p.Item1.Usable || !p.Item2.HasValue)) return null;

        var beam = own.Beam;
        double touch = Units.CmToFeet(0.1);
        double reach = Units.CmToFeet(1);
        // The start point is kept on the bar's own beam, so the beam's own interval always covers
        // it.
        double from = ValueHelpers.Clamp(start, own.Lo, own.Hi);
        // Bar levels sit cover below the top face and cover above the bottom face, and each across
        // offset is probed at both.
        double barUp = Math.Max(0, beam.Height / 2 - beam.Cover);
        double result = towardsLower ? double.NegativeInfinity : double.PositiveInfinity;
        int hits = 0;
        foreach (var acrossOffset in offsets)
        {
            foreach (var up in new[] { beam.AxisOffsetUp + barUp, beam.AxisOffsetUp - barUp })
            {
                var intervals = new List<(double, double)>();
                // Support bodies are clipped along this probe line, inside the search window, at
                // their chosen heights.
                foreach (var (span, height) in c.Parts)
                    intervals.AddRange(span.ClipIntervals(frame, acrossOffset, up, searchLo, searchHi, height!.Value, true));
                if (c.Parts.Any(p => !p.Item1.Usable)) return null;

                // The own beam always counts. Other beams count only when this probe point lies
                // within their section plus 1 cm.
                foreach (var range in ranges)
                {
                    if (range == own
                        || Math.Abs(acrossOffset - range.AcrossCentre) <= range.Beam.Width / 2 + reach
                        && Math.Abs(up - range.UpCentre) <= range.Beam.Height / 2 + reach)
                        intervals.Add((range.Lo, range.Hi));
                }

                bool covered = false;
                double edge = 0;
                // Intervals closer than 1 cm are joined. The first merged interval touching the
                // start within 0.1 cm is the continuous solid, and its far end in the bar's
                // direction is the edge.
                foreach (var (lo, hi) in ElementSpan.MergeIntervals(intervals, Units.CmToFeet(1)))
                {
                    if (lo <= from + touch && hi >= from - touch)
                    {
                        covered = true;
                        edge = towardsLower ? lo : hi;
                        break;
                    }
                }
                if (covered)
                {
                    // Keeps the most restrictive edge over all probes. For bars travelling to
                    // lower stations, edges of 1.20 and 1.35 ft give 1.35.
                    result = towardsLower ? Math.Max(result, edge) : Math.Min(result, edge);
                    hits++;
                }
            }
        }
        // No probe line was covered at the start, so there is no result.
        if (hits != 0) return result;
        return null;
    }

    /// <summary>
    /// 检查钢筋端部（含保护层）所在的竖线是否整段落在混凝土里；不满足时在 60 厘米内
    /// 二分查找满足的位置，再把锚固位置往那里收。
    /// </summary>
    private static double TrimForClearance(Document doc, SupportCandidate c, bool towardsLower, double reach, WorkPlane frame,
        BeamGeometry beam, IReadOnlyList<double> probeOffsets, IReadOnlyList<double> barOffsets, SolidCache bodies)
    {
        // If any body has no probe solids, clearance cannot be judged and the reach is left as it
        // is.
        if (c.Parts.Count == 0 || c.Parts.Any(p => p.Item1.Probes.Count == 0)) return reach;

        var support = c.Support;
        double cover = beam.Cover;
        double barUp = Math.Max(0, beam.Height / 2 - beam.Cover);
        double upTop = beam.AxisOffsetUp + barUp;
        double upBottom = beam.AxisOffsetUp - barUp;
        // sign points from the bar end back towards the bar's own beam: +1 when bars travel to
        // lower stations.
        double sign = towardsLower ? 1 : -1;
        double tip = reach + sign * cover;
        // tip is the bar end moved one cover back along the bar. limit is the near face moved one
        // cover into the beam, the furthest point the search may retreat to.
        double limit = (towardsLower ? support.FaceAfter : support.FaceBefore) + sign * cover;
        double maxShift = Units.CmToFeet(60);
        // The retreat is capped at 60 cm, and limit never lies on the far side of tip.
        if (sign * (limit - tip) > maxShift) limit = tip + sign * maxShift;
        if (sign * (limit - tip) < 0) limit = tip;

        double halfSpread = probeOffsets.Max(x => Math.Abs(x));
        double pad = Units.CmToFeet(5);
        // Probe solids are gathered over the stretch between tip and limit, padded by 5 cm.
        var probe = new ClearanceProbe(
            CollectProbes(doc, c, frame, Math.Min(tip, limit) - pad, Math.Max(tip, limit) + pad, halfSpread, upTop, upBottom, bodies),
            frame, upTop, upBottom);

        double clear = tip;
        // Bar positions are checked first, then the full probe grid from wherever the first pass
        // ended, so the final point suits both.
        foreach (var offsets in new IReadOnlyList<double>[] { barOffsets, probeOffsets })
        {
            bool? ok = probe.IsPathClear(clear, offsets);
            if (!ok.HasValue) return reach;
            if (ok.Value) continue;

            // If even limit is not clear there is no clear point in range, and the original reach
            // is kept.
            if (!probe.IsPathClear(limit, offsets).GetValueOrDefault()) return reach;

            double blocked = clear;
            double free = limit;
            // Bisection keeps blocked uncovered and free covered. It stops after 12 halvings or
            // once they are under 0.5 cm apart; 60 cm narrows to about 0.47 cm after 7.
            for (int i = 0; i < 12 && Math.Abs(free - blocked) > Units.CmToFeet(0.5); i++)
            {
                double mid = (blocked + free) / 2;
                bool? midOk = probe.IsPathClear(mid, offsets);
                if (!midOk.HasValue) return reach;
                if (midOk.Value) free = mid;
                else blocked = mid;
            }

            // Tries one more cover further back, never past limit, and keeps that point only if it
            // is clear.
            double shifted = free + sign * cover;
            if (sign * (shifted - limit) > 0) shifted = limit;
            clear = probe.IsPathClear(shifted, offsets).GetValueOrDefault() ? shifted : free;
        }

        // Converts the clear probe point back to a bar end. Max and Min let trimming only shorten
        // the reach, never lengthen it.
        double trimmed = clear - sign * cover;
        return towardsLower ? Math.Max(reach, trimmed) : Math.Min(reach, trimmed);
    }

    /// <summary>支座自身的实体，加上检查范围内的结构柱、结构框架、楼板、屋顶和基础的实体。</summary>
    private static List<SolidIntersector> CollectProbes(Document doc, SupportCandidate c, WorkPlane frame,
        double from, double to, double halfSpread, double upTop, double upBottom, SolidCache bodies)
    {
        var probes = new List<SolidIntersector>();
        var seen = new HashSet<long>();
        foreach (var (span, _) in c.Parts)
        {
            // Starts with the support's own probe solids, taking each element only once even after
            // merging.
            if (seen.Add(span.Element.Id.Value))
                probes.AddRange(span.Probes);
        }

        double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
        // Builds the world box of the eight corners of the checked region: stations from to to,
        // across ±halfSpread, between the two bar levels. The box is then padded by 2 cm.
        foreach (var along in new[] { from, to })
        {
            foreach (var acrossOffset in new[] { -halfSpread, halfSpread })
            {
                foreach (var up in new[] { upTop, upBottom })
                {
                    var p = frame.LocalToWorld(along, acrossOffset, up);
                    minX = Math.Min(minX, p.X);
                    minY = Math.Min(minY, p.Y);
                    minZ = Math.Min(minZ, p.Z);
                    maxX = Math.Max(maxX, p.X);
                    maxY = Math.Max(maxY, p.Y);
                    maxZ = Math.Max(maxZ, p.Z);
                }
            }
        }

        double pad = Units.CmToFeet(2);
        var outline = new Outline(new XYZ(minX - pad, minY - pad, minZ - pad), new XYZ(maxX + pad, maxY + pad, maxZ + pad));
        var filter = new ElementMulticategoryFilter(new List<BuiltInCategory>
        {
            BuiltInCategory.OST_StructuralColumns,
            BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_Roofs,
            BuiltInCategory.OST_StructuralFoundation
        });
        // Collects elements of five structural categories whose boxes meet that region: framing
        // first, then columns, then the rest. This order is the order in which IsPathClear tries
        // their solids.
        var elements = new FilteredElementCollector(doc)
            .WherePasses(filter)
            .WherePasses(new BoundingBoxIntersectsFilter(outline))
            .WhereElementIsNotElementType()
            .ToElements()
            .OrderBy(CategoryRank);
        foreach (var element in elements)
        {
            // Skips the support's own elements and excluded wall and floor types; solids come from
            // the shared cache.
            if (seen.Add(element.Id.Value) && IsSupport(element))
                probes.AddRange(bodies.GetSolids(element));
        }
        return probes;
    }

    /// <summary>墙和楼板的类型名带有排除关键字（以及简单墙类型）时不算作混凝土实体。</summary>
    private static bool IsSupport(Element element)
    {
        if (element is Wall wall)
            return !FormworkTools.ContainsKeyword(wall.WallType?.Name) && !GeometryHelpers.IsSimpleWallType(wall.WallType);
        if (element is Floor floor)
            return !FormworkTools.ContainsKeyword(floor.FloorType?.Name);
        return true;
    }

    /// <summary>按起始面排序后合并互相重叠的支座候选。</summary>
    private static List<SupportCandidate> MergeDuplicates(List<SupportCandidate> candidates)
    {
        var merged = new List<SupportCandidate>();
        // Sorting by FaceBefore means each candidate only needs comparing with the last merged
        // entry.
        foreach (var current in candidates.OrderBy(c => c.Support.FaceBefore))
        {
            var last = merged.Count > 0 ? merged[merged.Count - 1] : null;
            var support = current.Support;
            // Overlap must exceed Tolerance, so supports that only touch stay separate.
            if (last == null || support.FaceBefore > last.Support.FaceAfter - Tolerance)
            {
                merged.Add(current);
            }
            else
            {
                var previous = last.Support;
                // Takes the union of both. Faces 1.0–1.5 and 1.3–2.0 give station 1.5 and width
                // 1.0.
                double lo = Math.Min(previous.FaceBefore, support.FaceBefore);
                double hi = Math.Max(previous.FaceAfter, support.FaceAfter);
                var combined = new SupportCandidate
                {
                    Support = new BeamSupport
                    {
                        Index = 0,
                        Kind = previous.Kind == BeamSupportKind.Column || support.Kind == BeamSupportKind.Column ? BeamSupportKind.Column : previous.Kind,
                        Station = (lo + hi) / 2,
                        Width = hi - lo,
                        ElementId = previous.ElementId,
                        Name = previous.Name
                    },
                    MinAlong = Math.Min(last.MinAlong, current.MinAlong),
                    MaxAlong = Math.Max(last.MaxAlong, current.MaxAlong),
                    MinAcross = Math.Min(last.MinAcross, current.MinAcross),
                    MaxAcross = Math.Max(last.MaxAcross, current.MaxAcross)
                };
                // Both bodies keep their own chosen heights, so anchor searches clip each body at
                // its own level.
                combined.Parts.AddRange(last.Parts);
                combined.Parts.AddRange(current.Parts);
                merged[merged.Count - 1] = combined;
            }
        }
        return merged;
    }

    /// <summary>station 两侧 30 厘米内没有支座时，在那里补一个零宽的自由端。</summary>
    private static void ExcludedFreeEnd(List<BeamSupport> supports, double station, double total)
    {
        // Any support within 30 cm blocks the free end, including a free end already added at the
        // other end of a short chain.
        if (supports.Any(s => Math.Abs(s.Station - station) <= Units.CmToFeet(30))) return;
        supports.Add(new BeamSupport
        {
            Index = 0,
            Kind = BeamSupportKind.FreeEnd,
            Station = station,
            Width = 0,
            Name = station <= total / 2 ? Resources.Messages.StartEdge() : Resources.Messages.EndEdge()
        });
    }

    /// <summary>
    /// 角点（沿梁, 横向）的纵向范围。横向范围没碰到梁宽，或纵向范围在链外 5 厘米以上时返回 false。
    /// </summary>
    private static bool LocalExtent(IEnumerable<(double, double)> corners, double halfWidth, double length,
        out double station, out double extent, out double minAlong, out double maxAlong)
    {
        station = 0;
        extent = 0;
        minAlong = double.MaxValue;
        maxAlong = double.MinValue;
        double minAcross = double.MaxValue;
        double maxAcross = double.MinValue;
        foreach (var (along, acrossOffset) in corners)
        {
            minAlong = Math.Min(minAlong, along);
            maxAlong = Math.Max(maxAlong, along);
            minAcross = Math.Min(minAcross, acrossOffset);
            maxAcross = Math.Max(maxAcross, acrossOffset);
        }
        // The footprint must reach into the band of plus or minus halfWidth across the beam axis.
        if (minAcross > halfWidth || maxAcross < -halfWidth) return false;

        double reach = Units.CmToFeet(5);
        // Footprints more than 5 cm beyond either chain end are rejected.
        if (maxAlong < -reach || minAlong > length + reach) return false;

        // station is the footprint midpoint clamped to the chain; extent is not clamped. Along
        // −0.4 to 0.2 ft gives station 0 and extent 0.6 ft.
        station = ValueHelpers.Clamp((minAlong + maxAlong) / 2, 0, length);
        extent = maxAlong - minAlong;
        return true;
    }

    /// <summary>勾选了“结构”或结构用途不是非承重的墙。</summary>
    private static bool IsStructuralWall(Wall wall)
    {
        // Either test suffices; when the parameter is missing, the result comes from the usage
        // test alone.
        return wall.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT)?.AsInteger() == 1
            || wall.StructuralUsage != StructuralWallUsage.NonBearing;
    }

    private static string BeamElementName(Document doc, Element element)
    {
        // Uses the type name first, then the category name, then the generic label; the element id
        // is always appended.
        string? name = doc.GetElement(element.GetTypeId())?.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString();
        if (name == null)
            name = element.Category?.Name ?? Resources.Messages.UnknownElement();
        return string.Concat(name, Resources.Messages.ElementIdPrefix(), element.Id.Value.ToString(), Resources.Messages.ElementIdSuffix());
    }

    // ------------------------------------------------------------- 跨度

    private static IReadOnlyList<BeamSpan> BuildSpans(IReadOnlyList<BeamGeometry> beams, XYZ origin, XYZ direction,
        IReadOnlyList<BeamSupport> supports, Func<XYZ, double> Along)
    {
        var spans = new List<BeamSpan>();
        // Pairs each support with the next one, so supports must already be sorted by station.
        for (int i = 0; i < supports.Count - 1; i++)
        {
            var left = supports[i];
            var right = supports[i + 1];

            // The span runs between the facing support faces, so touching or overlapping supports
            // give no span.
            double start = left.FaceAfter;
            double end = right.FaceBefore;
            if (end - start <= Tolerance) continue;

            var within = beams.Where(b =>
            {
                double beamMin = Math.Min(Along(b.Start), Along(b.End));
                double beamMax = Math.Max(Along(b.Start), Along(b.End));
                // A beam counts if it overlaps the clear stretch by more than Tolerance, whatever
                // its direction.
                return beamMax > start + Tolerance && beamMin < end - Tolerance;
            }).ToList();

            // A stretch with no beam in it, such as a gap in the chain, yields no span.
            if (within.Count == 0) continue;

            spans.Add(new BeamSpan
            {
                Index = spans.Count,
                Start = start,
                End = end,
                Width = within.Max(b => b.Width),
                Height = within.Max(b => b.Height),
                CentreUp = within.Average(b => b.AxisOffsetUp),
                Beams = within.Select(b => b.ElementId).ToList(),
                LeftSupport = left,
                RightSupport = right
            });
        }
        return spans;
    }

    // ------------------------------------------------------------- 链检查

    /// <summary>
    /// 梁链的静态检查：没有跨度、梁段不相接、相邻跨梁高不同、跨度过短。
    /// </summary>
    public static IReadOnlyList<ChainIssue> Analyze(BeamChain chain)
    {
        var issues = new List<ChainIssue>();
        if (chain.Spans.Count == 0)
        {
            // Without spans the other checks have nothing to compare, so this error is returned
            // alone.
            issues.Add(new ChainIssue { Message = Resources.Messages.NoSupportSpans(), IsError = true });
            return issues;
        }

        for (int i = 0; i < chain.Beams.Count - 1; i++)
        {
            // Gaps follow the stored beam order, taking the nearest pair of endpoints of each beam
            // and the next one.
            var current = chain.Beams[i];
            var next = chain.Beams[i + 1];
            var gap = new[]
            {
                current.End.DistanceTo(next.Start),
                current.Start.DistanceTo(next.End),
                current.Start.DistanceTo(next.Start),
                current.End.DistanceTo(next.End)
            }.Min();
            if (gap > Units.CmToFeet(1))
            {
                issues.Add(new ChainIssue
                {
                    Message = string.Format(Resources.Messages.BeamDisjoint(),
                        i + 1, i + 2, Units.FeetToCm(gap)),
                    IsError = false
                });
            }
        }

        for (int i = 0; i < chain.Spans.Count - 1; i++)
        {
            // Compares the heights of neighbouring spans, each being the largest beam height in
            // its span.
            double diff = Math.Abs(chain.Spans[i].Height - chain.Spans[i + 1].Height);
            if (diff > Units.CmToFeet(1))
            {
                issues.Add(new ChainIssue
                {
                    Message = string.Format(Resources.Messages.HeightMismatch(), Units.FeetToCm(diff), chain.Spans[i].Label, chain.Spans[i + 1].Label),
                    IsError = false
                });
            }
        }

        // Only the span with the smallest clear span is checked. It is flagged when shorter than
        // twice its height, as with 50 cm clear under a 30 cm deep beam.
        var slenderest = chain.Spans.OrderBy(s => s.ClearSpan).FirstOrDefault();
        if (slenderest != null && slenderest.ClearSpan < slenderest.Height * 2)
        {
            issues.Add(new ChainIssue
            {
                Message = string.Format(Resources.Messages.SlenderNarrow(),
                    slenderest.Label, Units.FeetToCm(slenderest.ClearSpan), Units.FeetToCm(slenderest.Height)),
                IsError = false
            });
        }

        return issues;
    }

    /// <summary>按毫米取整的英尺长度。</summary>
    internal static double RoundToMillimetres(double feet)
    {
        // There are 304.8 mm per foot, so 1 ft rounds to 305 and 0.5 ft to 152.
        return Math.Round(feet * 304.8);
    }

    /// <summary>排序后去掉与前一个相距不超过 0.2 厘米的值。</summary>
    internal static List<double> DistinctStations(IEnumerable<double> values)
    {
        var result = new List<double>();
        foreach (var value in values.OrderBy(v => v))
        {
            // Compares against the last kept value, so 0, 0.15 and 0.3 cm keep 0 and 0.3 and drop
            // 0.15.
            if (result.Count == 0 || value - result[result.Count - 1] > Units.CmToFeet(0.2))
                result.Add(value);
        }
        return result;
    }

    /// <summary>取实体时的类别顺序：结构框架、结构柱、其他。</summary>
    internal static int CategoryRank(Element element)
    {
        var category = element.Category?.BuiltInCategory;
        if (category == BuiltInCategory.OST_StructuralColumns) return 1;
        // OrderBy is ascending, so framing (0) comes before columns (1).
        if (category == BuiltInCategory.OST_StructuralFraming) return 0;
        return 2;
    }

    /// <summary>梁链审查的单条问题。</summary>
    public sealed class ChainIssue
    {
        public required string Message { get; init; }
        /// <summary>
        /// Only the no-span case sets IsError; every other issue is a warning.
        /// </summary>
        public required bool IsError { get; init; }
    }

    private sealed class SupportCandidate
    {
        public required BeamSupport Support { get; init; }
        public double MinAlong { get; init; }
        public double MaxAlong { get; init; }
        public double MinAcross { get; init; }
        public double MaxAcross { get; init; }
        /// <summary>
        /// One entry per body with the height chosen for it. The height is null when the body was
        /// not usable.
        /// </summary>
        public List<(ElementSpan, double?)> Parts { get; } = new List<(ElementSpan, double?)>();
    }

    private sealed class BeamRange
    {
        public required BeamGeometry Beam { get; init; }
        /// <summary>
        /// Lo ≤ Hi in chain stations, and both centres are relative to the chain origin.
        /// </summary>
        public required double Lo { get; init; }
        public required double Hi { get; init; }
        public required double AcrossCentre { get; init; }
        public required double UpCentre { get; init; }
    }

    /// <summary>检查给定位置处钢筋高度范围内的竖线是否整段被实体覆盖。</summary>
    private sealed class ClearanceProbe
    {
        /// <summary>
        /// Caps solid intersections for one probe instance. _cuts is never reset, so the budget
        /// spans every IsPathClear call made during one trim.
        /// </summary>
        private const int MaxCuts = 600;
        /// <summary>
        /// Slack for joining covered pieces and for reaching the ends of the segment.
        /// </summary>
        private static readonly double Gap = Units.CmToFeet(0.2);

        private readonly IReadOnlyList<SolidIntersector> _concrete;
        private readonly WorkPlane _frame;
        private readonly double _upTop;
        private readonly double _upBottom;
        private int _cuts;

        /// <summary>
        /// The solids and bar levels are fixed for the instance; only the station and offsets
        /// change per call.
        /// </summary>
        public ClearanceProbe(IReadOnlyList<SolidIntersector> concrete, WorkPlane frame, double upTop, double upBottom)
        {
            _concrete = concrete;
            _frame = frame;
            _upTop = upTop;
            _upBottom = upBottom;
        }

        /// <summary>每个横向位置的竖线都被实体覆盖时为 true；切割次数超限或求交失败时为 null。</summary>
        public bool? IsPathClear(double station, IReadOnlyList<double> offsets)
        {
            foreach (var offset in offsets)
            {
                var top = _frame.LocalToWorld(station, offset, _upTop);
                var bottom = _frame.LocalToWorld(station, offset, _upBottom);
                // A zero-length segment, where the two bar levels coincide, is skipped and counts
                // as clear.
                double length = top.DistanceTo(bottom);
                if (length < Tolerance) continue;

                var covered = new List<(double, double)>();
                bool full = false;
                foreach (var solid in _concrete)
                {
                    // A cheap overlap test runs before the exact intersection, and only solids
                    // that pass it count towards the budget.
                    if (!solid.MayIntersect(top, bottom)) continue;
                    if (++_cuts > MaxCuts) return null;

                    var intervals = solid.SegmentIntervals(top, bottom);
                    if (intervals == null) return null;
                    if (intervals.Count == 0) continue;

                    // Intervals come as fractions of the segment and are scaled by length. On a 50
                    // cm segment, 0–0.6 and 0.6–1 become 0–30 and 30–50 cm, which merge into full
                    // cover.
                    covered.AddRange(intervals.Select(t => (t.Item1 * length, t.Item2 * length)));
                    if (ElementSpan.MergeIntervals(covered, Gap).Any(t => t.Item1 <= Gap && t.Item2 >= length - Gap))
                    {
                        full = true;
                        break;
                    }
                }
                // Every across offset must be fully covered; a single miss makes the station not
                // clear.
                if (!full) return false;
            }
            return true;
        }
    }
}
