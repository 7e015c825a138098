/*
 * Computes a complete reinforcement layout for a ribbed slab from its geometry and the user's
 * settings, and returns the ribs, grouped bar runs, warnings and code checks. Solve first fixes
 * the covers and lays the rib axes by intersecting probe lines with the slab solid. Each later bar
 * step reads layout.Ribs, so the ribs must exist before bottom, top and temperature bars are
 * placed. Every bar step collects single placements and passes them to AddRun, which groups them
 * into runs on layout.Runs. Hook fit is tested against the covers stored on the layout, and the
 * code checks count the finished runs, so both come last. The layout object is the only state
 * shared between steps, and warnings build up on it throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace MelteLor
{
    /// <summary>
    /// Turns a <see cref="SlabRebarDefinition"/> into a <see cref="SlabLayout"/>: the ribs, every bar
    /// run and the code checks that apply.
    /// </summary>
    public static class SlabRebarSolver
    {
        /// <summary>How tight to the assigned level the solver lays a bar, feet.</summary>
        private const double Tolerance = 1e-6;

        /// <summary>The shortest bar worth modelling, feet.</summary>
        private static readonly double MinimumBarLength = Units.CmToFeet(20d);

        /// <summary>The step bar ends are rounded to before runs are grouped, feet.</summary>
        private static readonly double QuantumLength = Units.CmToFeet(0.05d);

        /// <summary>
        /// How close a rib has to come to a supporting member, feet, for the bar to belong to it.
        /// </summary>
        private static readonly double AnchorSnap = Units.CmToFeet(2d);

        /// <summary>
        /// Lays the whole set out.
        /// </summary>
        /// <param name="geometry">The slab as Revit sees it.</param>
        /// <param name="definition">What the user asked for. Must be validated first.</param>
        /// <returns>Every bar and the checks that apply.</returns>
        public static SlabLayout Solve(SlabGeometry geometry, SlabRebarDefinition definition)
        {
            if (geometry is null)
            {
                throw new ArgumentNullException(nameof(geometry));
            }

            if (definition is null)
            {
                throw new ArgumentNullException(nameof(definition));
            }

            // The layout carries the geometry so that later consumers of the result can read it
            // without a second argument.
            SlabLayout layout = new SlabLayout
                                {
                                    Geometry = geometry
                                };

            // This must run before any bar step, because every later step reads the covers from
            // the layout rather than from the definition.
            ApplyCoverFromHost(geometry, definition, layout);

            // The bars hang off the ribs, so the ribs are laid out first.
            layout.Ribs.AddRange(LayRibs(geometry, definition, layout));

            // With no ribs the solve still goes on, but the bottom and top bar steps find no
            // segments and add no runs of their own.
            if (layout.Ribs.Count == 0)
            {
                layout.Warnings.Add(Language.SlabNoRibs);
            }

            // Bricks are placed after the ribs, so the brick solver receives a layout that already
            // holds them.
            if (definition.Bricks.Enabled)
            {
                SlabBrickSolver.Place(geometry, definition, layout);
            }

            if (definition.Positive.Enabled)
            {
                LayPositive(geometry, definition, layout);
            }

            if (definition.Negative.Enabled)
            {
                LayNegative(geometry, definition, layout);
            }

            if (definition.Temperature.Enabled)
            {
                LayTemperature(geometry, definition, layout);
            }

            // Hooks that do not fit the section are reported once every run is laid.
            MarkShallowRunEnds(geometry, layout);

            // The checks run last because the rib-reinforcement check counts the positive runs
            // already added to the layout.
            layout.Checks.AddRange(EvaluateCodeClauses(geometry, definition, layout));

            return layout;
        }

        /// <summary>
        /// Starts from the covers the user set; when asked to, both covers take the host's own cover
        /// and a warning says so if that differs.
        /// </summary>
        private static void ApplyCoverFromHost(SlabGeometry geometry, SlabRebarDefinition definition, SlabLayout layout)
        {
            layout.TopCover = definition.Options.TopCover;
            layout.BottomCover = definition.Options.BottomCover;

            double hostCover;
            // The user's covers stay in force when host cover is not requested or the host reports
            // none.
            if (!definition.Options.UseHostCover || geometry.HostCover is null)
            {
                return;
            }

            hostCover = geometry.HostCover.GetValueOrDefault();

            // A difference above 0.01 cm on either cover counts as an override. For example, a
            // host cover of 2.5 cm with top 2.5 cm and bottom 3 cm triggers the warning.
            bool overridden = Math.Abs(hostCover - definition.Options.TopCover) > Units.CmToFeet(0.01d)
                              || Math.Abs(hostCover - definition.Options.BottomCover) > Units.CmToFeet(0.01d);
            // Both covers take the host value even when no warning is raised, which removes
            // differences below 0.01 cm.
            layout.TopCover = hostCover;
            layout.BottomCover = hostCover;

            if (overridden)
            {
                layout.Warnings.Add(string.Format(Language.SlabCoverFromHost, Units.FeetToCm(hostCover)));
            }
        }

        /// <summary>
        /// Places rib centre lines one pitch apart across the slab and splits each line into
        /// segments where the solid is present. Lines that produce no segment are dropped and use
        /// no index, so rib indices run 0, 1, 2 without gaps.
        /// </summary>
        private static List<SlabRibAxis> LayRibs(SlabGeometry geometry, SlabRebarDefinition definition, SlabLayout layout)
        {
            List<SlabRibAxis> ribs = new List<SlabRibAxis>();
            double pitch = definition.RibPitch;
            // A pitch of zero or near zero would never advance the loop below, so no ribs are
            // produced.
            if (pitch < Tolerance)
            {
                return ribs;
            }

            // Probe lines run at half of BottomDepth, midway between depth zero and the slab
            // bottom.
            double depth = geometry.BottomDepth / 2d;

            // The centre of each web: at the first rib offset, then every pitch.
            double crossMin = geometry.CrossMin + definition.EffectiveFirstRibOffset;
            // The last centre must leave half a rib width inside CrossMax.
            double crossMax = geometry.CrossMax - (definition.RibWidth / 2d);

            // When the host already has a rib origin, the ribs keep to that grid: the first rib is the
            // first grid position past the edge.
            if (definition.RibOriginByHost.TryGetValue(geometry.Floor.Id.Value, out XYZ otherRibOrigin))
            {
                double originCross = geometry.Frame.CrossOf(otherRibOrigin);
                double firstPanelRib = geometry.CrossMin + definition.RibWidth / 2d;
                // The tolerance keeps a rib that falls exactly on a grid position from jumping a
                // whole pitch. For example, with origin 0.1, CrossMin 1.0, rib width 0.4 and pitch
                // 2: firstPanelRib is 1.2, (1.2 - 0.1) / 2 = 0.55 rounds up to 1, and crossMin
                // becomes 2.1.
                crossMin = originCross + (Math.Ceiling((firstPanelRib - originCross) / pitch - Tolerance) * pitch);
            }

            int index = 0;
            // The tolerance keeps a rib that lands on crossMax, after the repeated additions,
            // inside the loop.
            for (double cross = crossMin; cross <= crossMax + Tolerance; cross += pitch)
            {
                SlabRibAxis axis = new SlabRibAxis
                                   {
                                       Index = index,
                                       Cross = cross
                                   };

                (double Min, double Max)? open = null;
                // Spans are sorted by start so that consecutive spans can be merged in one pass
                // while one span is held open.
                foreach ((double min, double max) in IntersectSolidSpans(geometry, cross, depth, true, layout)
                                                    .OrderBy(t => t.Min))
                {
                    if (open.HasValue)
                    {
                        (double OpenMin, double OpenMax) previous = open.GetValueOrDefault();

                        // A support bridging the gap carries the web on across it.
                        if (CoversDivide(geometry, previous.OpenMax, min))
                        {
                            // The merged end takes the larger end in case a span lies wholly
                            // inside the open one. For example, spans (0, 3) and (3.5, 6) with a
                            // support whose faces reach 3 and 3.5, within the snap, become one
                            // segment (0, 6).
                            open = (previous.OpenMin, Math.Max(previous.OpenMax, max));
                            continue;
                        }
                    }

                    // When no support bridges the gap, the held span is closed as a segment and
                    // the current span opens next.
                    if (open.HasValue)
                    {
                        (double OpenMin, double OpenMax) previous = open.GetValueOrDefault();
                        axis.Segments.Add(new SlabRibSegment
                                          {
                                              Start = previous.OpenMin,
                                              End = previous.OpenMax
                                          });
                    }

                    open = (min, max);
                }

                // The last open span is never closed inside the loop, so it is flushed here.
                if (open.HasValue)
                {
                    (double last_min, double last_max) = open.GetValueOrDefault();
                    axis.Segments.Add(new SlabRibSegment
                                      {
                                          Start = last_min,
                                          End = last_max
                                      });
                }

                if (axis.Segments.Count > 0)
                {
                    ribs.Add(axis);
                    index++;
                }
            }

            return ribs;
        }

        /// <summary>Whether a support bridges the gap between two open spans of a rib line.</summary>
        private static bool CoversDivide(SlabGeometry geometry, double divide, double at)
        {
            // A support of zero width never bridges a gap. Both faces are widened by AnchorSnap,
            // so a support that stops just short of a span end still counts.
            return geometry.Supports.Any(s => s.Width > Tolerance
                                              && s.FaceBefore <= divide + AnchorSnap
                                              && s.FaceAfter >= at - AnchorSnap);
        }

        /// <summary>
        /// Finds the support a bar end should anchor in and where the bar then ends: at the support's
        /// outer face less its cover, or at the plain end cover when no member is there.
        /// </summary>
        private static (double End, SlabSupport Anchor) ExtendPastLastSupport(
            SlabGeometry geometry,
            SlabRebarDefinition definition,
            double segmentEnd,
            bool atStart,
            double cross)
        {
            // The search takes the first support in list order whose faces reach the segment end
            // within AnchorSnap and that has a member on the bar's side. It also requires the
            // rib's cross position to fall inside the support's cross extent when that extent is
            // fully known.
            double endCover = definition.Options.EndCover;

            // Only a member on the bar's side of the support counts, and only where the bar crosses
            // its extent.
            SlabSupport support = geometry.Supports.FirstOrDefault(
                s => (atStart ? s.ElementBefore : s.ElementAfter) != null
                     && s.FaceBefore <= segmentEnd + AnchorSnap
                     && s.FaceAfter >= segmentEnd - AnchorSnap
                     && (!s.CrossMin.HasValue
                         || !s.CrossMax.HasValue
                         || (cross >= s.CrossMin.Value - AnchorSnap
                             && cross <= s.CrossMax.Value + AnchorSnap)));

            // With no anchoring member, the end is moved inward from the segment end by the plain
            // end cover: forward at the start, backward at the end.
            if (support is null)
            {
                // No member at the end: the bar stops at the cover.
                double plain = atStart
                                   ? segmentEnd + endCover
                                   : segmentEnd - endCover;
                return (plain, null);
            }

            // The member's own cover on that side is used when it has one, else the slab's end
            // cover.
            double memberCover = (atStart ? support.CoverBefore : support.CoverAfter).GetValueOrDefault(endCover);

            // The end is measured from whichever of the support face and the segment end lies
            // farther out. For example, at the start with FaceBefore 10.0, segment start 10.02 and
            // cover 0.1, the end lands at 10.1.
            double faceOutside = atStart
                                     ? Math.Min(support.FaceBefore, segmentEnd)
                                     : Math.Max(support.FaceAfter, segmentEnd);
            return atStart
                       ? (faceOutside + memberCover, support)
                       : (faceOutside - memberCover, support);
        }

        /// <summary>
        /// Lays the bottom bars along every rib segment, one set per bar level across the rib. Each
        /// end gets a hook anchored in the support there when the hook fits the section, else the
        /// end stays straight at the end cover, and a summary warning reports the straight ends.
        /// </summary>
        private static void LayPositive(
            SlabGeometry geometry,
            SlabRebarDefinition definition,
            SlabLayout layout)
        {
            RebarBarType type = definition.Positive.BarType;
            // Depth grows upward: bottom bars sit one cover plus half a diameter above
            // BottomDepth, and top bars sit the same amount below TopDepth.
            double baseDepth = geometry.BottomDepth + layout.BottomCover + (type.BarModelDiameter / 2d);
            // A null hook means every bottom bar is laid straight, and the hooked and straight
            // counts stay zero.
            SlabHookShape hook = SlabHookShape.For(type, definition.Positive.HookType);

            int straight = 0;
            int hooked = 0;

            // Each level becomes its own group of runs, so bars at different offsets across the
            // rib are never merged.
            foreach ((int level, double depth) in PositiveLevels(definition, type.BarModelDiameter))
            {
                List<BarCandidate> candidates = new List<BarCandidate>();
                foreach (SlabRibAxis rib in layout.Ribs)
                {
                    foreach (SlabRibSegment segment in rib.Segments)
                    {
                        // These end-cover insets are the fallback ends, kept for any end whose
                        // hook is not placed.
                        double start = segment.Start + definition.Options.EndCover;
                        double end = segment.End - definition.Options.EndCover;

                        bool hookAtStart = hook != null;
                        bool hookAtEnd = hook != null;

                        SlabSupport startAnchor = null;
                        SlabSupport endAnchor = null;

                        // For a hooked bar, each end is first carried to its anchoring member or
                        // end cover and then pulled back by the hook's Retreat, so that the bent
                        // leg lands on that point.
                        if (hook != null)
                        {
                            (double finalStart, SlabSupport matchedStart) =
                                ExtendPastLastSupport(
                                    geometry,
                                    definition,
                                    segment.Start,
                                    true,
                                    rib.Cross);
                            (double finalEnd, SlabSupport matchedEnd) = ExtendPastLastSupport(
                                                                            geometry,
                                                                            definition,
                                                                            segment.End,
                                                                            false,
                                                                            rib.Cross);

                            // The fit test uses the Retreat-adjusted end and the bottom bar's
                            // depth, with the start hook pointing backward along the span.
                            if (Clears(
                                    geometry,
                                    layout,
                                    hook,
                                    finalStart + hook.Retreat,
                                    baseDepth,
                                    -1))
                            {
                                start = finalStart + hook.Retreat;
                                startAnchor = matchedStart;
                            }
                            else
                            {
                                // An end whose hook would poke past the section keeps the straight
                                // end-cover inset and no anchor.
                                hookAtStart = false;
                            }

                            if (Clears(
                                    geometry,
                                    layout,
                                    hook,
                                    finalEnd - hook.Retreat,
                                    baseDepth,
                                    1))
                            {
                                end = finalEnd - hook.Retreat;
                                endAnchor = matchedEnd;
                            }
                            else
                            {
                                hookAtEnd = false;
                            }
                        }

                        // Bars shorter than 20 cm are dropped before counting, so their ends
                        // appear in neither count of the warning.
                        if (end - start < MinimumBarLength)
                        {
                            continue;
                        }

                        if (hook != null)
                        {
                            // Each bar adds two ends in total, split between the hooked and
                            // straight counts. These counts only grow when a hook exists.
                            hooked += (hookAtStart ? 1 : 0) + (hookAtEnd ? 1 : 0);
                            straight += (!hookAtStart ? 1 : 0) + (!hookAtEnd ? 1 : 0);
                        }

                        // The bar's offset is the rib centre plus this level's offset across the
                        // rib.
                        candidates.Add(new BarCandidate(
                                           rib.Cross + depth,
                                           start,
                                           end,
                                           hookAtStart,
                                           hookAtEnd,
                                           startAnchor,
                                           endAnchor));
                    }
                }

                // Levels are labelled by number only when a rib carries more than one bottom bar.
                string label = definition.Positive.BarsPerRib > 1
                                   ? string.Format(Language.SlabBarLevel, level + 1)
                                   : Language.SlabMainBar;

                // Hook sense 1 makes bottom hooks bend upward, and later measurements compare them
                // with the top cover.
                AddRun(
                    candidates,
                    SlabBarRole.Positive,
                    true,
                    baseDepth,
                    type,
                    hook,
                    1,
                    label,
                    layout);
            }

            // The hook cannot be null here, because straight only grows when a hook exists. The
            // extra text names how many ends were hooked and stays empty when none were.
            if (straight > 0)
            {
                string work = hooked > 0 ? string.Format(Language.SlabPositiveZigzagCage, hooked) : string.Empty;
                layout.Warnings.Add(string.Format(
                                        Language.SlabPositiveFold,
                                        straight,
                                        Units.FeetToCm(hook.Reach(8)),
                                        Units.FeetToCm(geometry.Thickness),
                                        work));
            }
        }

        /// <summary>Whether a hook at the given span position stays within the section's covers.</summary>
        private static bool Clears(
            SlabGeometry geometry,
            SlabLayout layout,
            SlabHookShape hook,
            double span,
            double baseDepth,
            int sense)
        {
            // The hook's points give the lowest and highest depth it reaches, and the last point's
            // span position is where the leg ends.
            double lowest = double.MaxValue;
            double highest = double.MinValue;
            double endSpan = span;
            foreach ((double legSpan, double legDepth) in hook.Points(span, baseDepth, sense, 1, 8))
            {
                lowest = Math.Min(lowest, legDepth);
                highest = Math.Max(highest, legDepth);
                endSpan = legSpan;
            }

            // Bar radius is added on both sides so that the bar's surface, not its centre line, is
            // measured against the cover, with the upward sense used for bottom hooks.
            CoverClearance clearance = MeasureBarExcess(
                geometry,
                layout,
                1,
                endSpan,
                lowest - (hook.BarDiameter / 2d),
                highest + (hook.BarDiameter / 2d));
            // A hook may pass the cover by up to 0.5 cm and still count as fitting, the same
            // allowance MarkShallowRunEnds uses.
            return clearance.Excess <= Units.CmToFeet(0.5d);
        }

        /// <summary>
        /// The index of each bottom bar in a rib and its offset across the rib: a single bar sits on
        /// the rib's centre, several are spread evenly across the width inside the covers.
        /// </summary>
        private static IEnumerable<(int Index, double Depth)> PositiveLevels(SlabRebarDefinition definition, double barDiameter)
        {
            // A count of zero or less is treated as one bar.
            int count = Math.Max(1, definition.Positive.BarsPerRib);
            if (count == 1)
            {
                yield return (0, 0);
                yield break;
            }

            // This is the width left for bar centres inside both side covers. For example, a 12 cm
            // rib with 2.5 cm covers and a 1.2 cm bar leaves 5.8 cm, so three bars sit at -2.9, 0
            // and 2.9.
            double legLength = definition.RibWidth - (2d * definition.Options.BottomCover) - barDiameter;
            // When the covers leave no room, every bar still gets a level, but all of them lie on
            // the rib centre.
            if (legLength <= 0)
            {
                for (int index = 0; index < count; index++)
                {
                    yield return (index, 0);
                }

                yield break;
            }

            double step = legLength / (count - 1);
            for (int index = 0; index < count; index++)
            {
                yield return (index, (-legLength / 2d) + (index * step));
            }
        }

        /// <summary>
        /// Lays the top bars over each support: the support's own settings where it has them, else the
        /// default bar with a fixed length or a fraction of the adjoining spans.
        /// </summary>
        private static void LayNegative(
            SlabGeometry geometry,
            SlabRebarDefinition definition,
            SlabLayout layout)
        {
            List<SlabSupport> supports = geometry.Supports;
            // A default top bar exists only with a bar type and either a span fraction or a
            // positive fixed length.
            bool hasDefault = definition.Negative.BarType != null
                              && (definition.Negative.UseSpanFraction || definition.Negative.Length > 0d);

            // Supports are taken in list order along the span, so index 0 and the last index mark
            // the start and end edges.
            for (int index = 0; index < supports.Count; index++)
            {
                SlabSupport support = supports[index];

                // An edge support with a slab joint may carry its bars on past the joint.
                JointOwnership? joint = ResolveSharedJointEnd(geometry, definition, supports, index);

                // A per-support setting, looked up by frame, support and floor id, replaces the
                // defaults entirely for this support.
                SlabSupportNegative pin = definition.Negative.OwnFor(
                    geometry.Frame,
                    support,
                    geometry.Floor.Id.Value);
                // An edge support counts as a start or end edge only at the matching end of the
                // list.
                bool atStartEdge = support.IsEdge && index == 0;
                bool atEndEdge = support.IsEdge && index == supports.Count - 1;

                List<RebarBarType> bars;
                double lengthBefore;
                double lengthAfter;
                double length;
                if (pin != null)
                {
                    // A support's own setting can switch its top bars off.
                    if (!pin.Enabled)
                    {
                        continue;
                    }

                    bars = pin.Bars();
                    // When the setting's span direction points against the frame's U axis, its
                    // front and back swap sides.
                    bool springsBefore = pin.SpanDirection.DotProduct(geometry.Frame.U) < 0;
                    double bareBefore = springsBefore ? pin.Front : pin.Back;
                    double bareAfter = springsBefore ? pin.Back : pin.Front;
                    // Nothing extends beyond a start edge on the before side. At an end edge the
                    // before side takes the front value, or the back value when the front is zero.
                    // For example, an end edge with bareBefore 0 and bareAfter 1.2 gives
                    // lengthBefore 1.2 and lengthAfter 0.
                    lengthBefore = atStartEdge ? 0d : atEndEdge ? bareBefore > Tolerance ? bareBefore : bareAfter : bareBefore;
                    lengthAfter = atEndEdge ? 0d : atStartEdge ? bareAfter > Tolerance ? bareAfter : bareBefore : bareAfter;
                    // This length is the one a joint extension may carry past the edge.
                    length = atEndEdge ? bareAfter : bareBefore;
                }
                else
                {
                    // Edge supports are skipped unless edges are included or a joint lets the bars
                    // continue across them.
                    if (support.IsEdge && !definition.Negative.IncludeEdges && !joint.HasValue)
                    {
                        continue;
                    }

                    // Without a default bar, a support is skipped. The warning is raised only when
                    // some supports do carry their own settings, so a definition with no top bars
                    // at all stays silent.
                    if (!hasDefault)
                    {
                        if (definition.Negative.PerSupport.Count <= 0)
                        {
                            continue;
                        }

                        layout.Warnings.Add(string.Format(
                                                Language.SlabNegativeNoType,
                                                support.Label));
                        continue;
                    }

                    bars = new List<RebarBarType>
                           {
                               definition.Negative.BarType
                           };
                    (lengthBefore, lengthAfter) = NegativeSprings(definition, supports, index);
                    // At an end edge the length on the before side is the one a joint extension
                    // may reuse, otherwise the after side.
                    length = atEndEdge ? lengthBefore : lengthAfter;
                }

                // The extension past the slab edge belongs to the support that owns the joint.
                double own = 0;
                // Only the owning support lays the extension past the joint, and the other floor's
                // support then leaves the shared ribs alone.
                if (joint.HasValue && joint.Value.Owner)
                {
                    JointOwnership owned = joint.Value;
                    // When the chosen side has no length, the extension falls back to the length
                    // on the side facing the joint.
                    if (length <= Tolerance)
                    {
                        length = owned.AtEnd ? lengthBefore : lengthAfter;
                    }

                    // The extension must fit in the joint's room less the end cover and less the
                    // support's own half-width from station to outer face. For example, room 1.0,
                    // end cover 0.05 and a face 0.15 past the station allow 0.8, so a length of
                    // 1.2 is cut to 0.8.
                    double allowance = owned.Room - definition.Options.EndCover
                                       - (owned.AtEnd
                                              ? support.FaceAfter - support.Station
                                              : support.Station - support.FaceBefore);
                    own = Math.Max(0, Math.Min(length, allowance));
                }

                // A per-support setting can yield no bar types, and then no bar is laid.
                if (bars.Count == 0)
                {
                    continue;
                }

                // With no length on either side and no extension, there is nothing to lay.
                if (lengthBefore <= Tolerance && lengthAfter <= Tolerance && own <= Tolerance)
                {
                    continue;
                }

                // The bar reaches outward from each face of the support by that side's length.
                double outerBefore = support.FaceBefore - lengthBefore;
                double outerAfter = support.FaceAfter + lengthAfter;
                // The bundle spreads evenly across the rib inside the top covers, spaced by the
                // thickest bar in it, so thinner bars share the same grid.
                List<double> bundle = GridPositions(
                    bars.Count,
                    definition.RibWidth,
                    definition.Options.TopCover,
                    bars.Max(b => b.BarModelDiameter));
                for (int unit = 0; unit < bars.Count; unit++)
                {
                    // The suffix keeps the pieces of one support apart when there are several.
                    string barLabel = Language.SlabNegativeLabelPrefix + support.Label
                                      + (bars.Count > 1 ? string.Format(
                                                              Language.SlabNegativeLabelUnit,
                                                              unit + 1)
                                                        : string.Empty);
                    LaySupport(
                        geometry,
                        definition,
                        layout,
                        support,
                        outerBefore,
                        outerAfter,
                        bars[unit],
                        bundle[unit],
                        barLabel,
                        joint,
                        own);
                }
            }
        }

        /// <summary>
        /// The joint at an edge support whose bars may run on across it, or null when there is none.
        /// The joint must belong to this slab, run across the span and lie at the support.
        /// </summary>
        private static JointOwnership? ResolveSharedJointEnd(SlabGeometry geometry, SlabRebarDefinition definition,
                                                             List<SlabSupport> supports, int index)
        {
            // With no joints defined, no support can carry bars across one.
            if (definition.Joints.Count == 0)
            {
                return null;
            }

            SlabSupport support = supports[index];
            bool atStartEdge = support.IsEdge && index == 0;
            bool atEndEdge = support.IsEdge && index == supports.Count - 1;
            // Only edge supports at the ends of the list can lie on a joint.
            if (!atStartEdge && !atEndEdge)
            {
                return null;
            }

            long floor = geometry.Floor.Id.Value;
            SlabFrame frame = geometry.Frame;
            // The support's reference point sits at its station on the frame's cross and depth
            // zero.
            XYZ member = frame.Point(support.Station, 0d, 0d);
            // A joint counts as at the support when it lies within half the support's width along
            // the span, but never less than 5 cm.
            double near = Math.Max(Units.CmToFeet(5d), support.Width / 2d);
            foreach (SlabJoint joint in definition.Joints)
            {
                // Only joints that name this floor on one of their sides are considered.
                if (joint.Before != floor && joint.After != floor)
                {
                    continue;
                }

                double dot = joint.SpanDirection.DotProduct(frame.U);
                // The joint's span direction must be nearly parallel or antiparallel to the
                // frame's U axis, and the joint must lie within that distance of the support along
                // its own span direction.
                if (Math.Abs(dot) < 0.98 || Math.Abs((member - joint.Point).DotProduct(joint.SpanDirection)) > near)
                {
                    continue;
                }

                // The floor on the joint's Before side owns the joint and lays the bars that
                // continue across it.
                bool owner = joint.Before == floor;

                // The joint has to be on the side the span runs toward.
                bool onRunningSide = owner
                                         ? dot > 0
                                         : dot < 0;
                // An end edge needs the joint on the running side and a start edge needs it on the
                // other side. A single support that is both start and end edge accepts the running
                // side. The first matching joint in list order is returned.
                if (onRunningSide == atEndEdge || (onRunningSide && atStartEdge && atEndEdge))
                {
                    // The room used is the one on the far side of the joint from the floor that is
                    // being laid.
                    double room = owner
                                      ? joint.RoomAfter
                                      : joint.RoomBefore;
                    return new JointOwnership(
                        joint,
                        owner,
                        onRunningSide,
                        room,
                        at =>
                        {
                            // The predicate maps a rib's cross position to a world point at the
                            // support and accepts it when that point falls inside the joint's
                            // cross extent, widened by AnchorSnap.
                            double across = frame.Point(support.Station, at, 0d).DotProduct(joint.CrossDirection);
                            return across >= joint.CrossFrom - AnchorSnap && across <= joint.CrossTo + AnchorSnap;
                        });
                }
            }

            return null;
        }

        /// <summary>The top bar's length on each side of a support.</summary>
        internal static (double Before, double After) GetNegativeExtents(
            SlabRebarDefinition definition, List<SlabSupport> supports, int index)
        {
            // This exposes the same side lengths to code outside the solver.
            return NegativeSprings(definition, supports, index);
        }

        /// <summary>
        /// The top bar's length on each side of a support: either a fixed length, or a fraction of the
        /// adjoining clear span, each side measured on its own.
        /// </summary>
        private static (double Before, double After) NegativeSprings(
            SlabRebarDefinition definition, List<SlabSupport> supports, int index)
        {
            SlabSupport support = supports[index];
            if (!definition.Negative.UseSpanFraction)
            {
                // With a fixed length, both sides take that length, except the outer side of a
                // first or last edge support, which is zero.
                double springs = definition.Negative.Length;
                return (support.IsEdge && index == 0 ? 0 : springs,
                        support.IsEdge && index == supports.Count - 1 ? 0 : springs);
            }

            double fraction = definition.Negative.SpanFraction;
            // Each side is a fraction of the clear span between facing support faces, clamped to
            // zero when the faces overlap. For example, faces at 0.5 and 4.0 with a fraction of
            // 0.25 give 0.875. The first and last supports have no neighbour on their outer side
            // and get zero there.
            double before = index > 0 ? Math.Max(0, support.FaceBefore - supports[index - 1].FaceAfter) * fraction : 0;
            double after = index < supports.Count - 1 ? Math.Max(0, supports[index + 1].FaceBefore - support.FaceAfter) * fraction : 0;
            return (before, after);
        }

        /// <summary>The offsets across the rib of a bundle of bars spread evenly inside the covers.</summary>
        private static List<double> GridPositions(int count, double ribWidth, double cover, double barDiameter)
        {
            List<double> positions = new List<double>();
            // The rule matches PositiveLevels, but with the top cover and the thickest bar of the
            // bundle.
            double usable = ribWidth - (2d * cover) - barDiameter;
            if (count <= 1 || usable <= 0d)
            {
                // A count of zero still yields one position, so callers may index the first entry.
                for (int index = 0; index < Math.Max(1, count); index++)
                {
                    positions.Add(0d);
                }

                return positions;
            }

            double step = usable / (count - 1);
            for (int index = 0; index < count; index++)
            {
                positions.Add((-usable / 2d) + (index * step));
            }

            return positions;
        }

        /// <summary>
        /// Lays one top bar of a support along every rib segment it crosses, hooking the ends that
        /// reach the end of a segment and anchoring them in the member there.
        /// </summary>
        private static void LaySupport(SlabGeometry geometry, SlabRebarDefinition definition, SlabLayout layout,
                                       SlabSupport support, double outerBefore, double outerAfter, RebarBarType barType,
                                       double offsetFromTop, string label, JointOwnership? joint = null,
                                       double ownExtension = 0)
        {
            // Where this support owns the joint, bars on the shared ribs run on past the face by the
            // owned extension.
            double ownedBefore = joint.HasValue && joint.Value.Owner && !joint.Value.AtEnd
                                     ? support.FaceBefore - ownExtension
                                     : outerBefore;
            // The extension is measured from the support face itself, not from the ends computed
            // from the default lengths. It applies only to the side where this support owns the
            // joint.
            double ownedAfter = joint.HasValue && joint.Value.Owner && joint.Value.AtEnd
                                    ? support.FaceAfter + ownExtension
                                    : outerAfter;
            // Top bars sit one top cover plus half a diameter below the top of the slab.
            double level = geometry.TopDepth - layout.TopCover - (barType.BarModelDiameter / 2d);
            SlabHookShape hook = SlabHookShape.For(barType, definition.Negative.HookType);

            List<BarCandidate> candidates = new List<BarCandidate>();
            // The field named shortest holds the greatest length among the dropped pieces, which
            // the warning below reports.
            int skipped = 0;
            double shortest = 0;
            foreach (SlabRibAxis rib in layout.Ribs)
            {
                foreach (SlabRibSegment segment in rib.Segments)
                {
                    bool shared = false;
                    // A segment is shared only when the joint covers this rib and the segment
                    // reaches the support face on the joint's side.
                    if (joint.HasValue && joint.Value.Shared(rib.Cross))
                    {
                        shared = joint.Value.AtEnd
                                     ? segment.End >= support.FaceBefore - AnchorSnap
                                     : segment.Start <= support.FaceAfter + AnchorSnap;
                    }

                    // A support that does not own the joint leaves shared segments to the owning
                    // floor.
                    if (shared && !joint.Value.Owner)
                    {
                        continue;
                    }

                    double pastBefore = shared ? ownedBefore : outerBefore;
                    double toAfter = shared ? ownedAfter : outerAfter;
                    // Segments that lie wholly outside the bar's reach along the span get no bar.
                    if (segment.End <= pastBefore || segment.Start >= toAfter)
                    {
                        continue;
                    }

                    double segmentStart = segment.Start + definition.Options.EndCover;
                    double segmentEnd = segment.End - definition.Options.EndCover;
                    // The bar is clipped to the segment inset by the end cover.
                    double start = Math.Max(pastBefore, segmentStart);
                    double end = Math.Min(toAfter, segmentEnd);

                    // A hook is offered only where the bar reaches at least the segment's
                    // end-cover inset. A bar that stops inside the span stays straight.
                    bool hookAtStart = hook != null && pastBefore <= segmentStart + Tolerance;
                    bool hookAtEnd = hook != null && toAfter >= segmentEnd - Tolerance;

                    // On a shared rib the owned end runs straight on to the extension.
                    if (shared)
                    {
                        // The owned side ignores the segment clip and runs straight to the
                        // extension, while the other end keeps its normal handling.
                        if (joint.Value.AtEnd)
                        {
                            end = toAfter;
                            hookAtEnd = false;
                        }
                        else
                        {
                            start = pastBefore;
                            hookAtStart = false;
                        }
                    }

                    SlabSupport startAnchor = null;
                    SlabSupport endAnchor = null;
                    // A hooked end is moved to its anchor less the hook's Retreat only when a
                    // member is there. Without a member, the end stays at the clipped position and
                    // is laid straight.
                    if (hookAtStart)
                    {
                        (double wallFinal, SlabSupport wallAnchor) =
                            ExtendPastLastSupport(geometry, definition, segment.Start, true, rib.Cross);
                        startAnchor = wallAnchor;
                        if (wallAnchor != null)
                        {
                            start = wallFinal + hook.Retreat;
                        }
                        else
                        {
                            hookAtStart = false;
                        }
                    }

                    if (hookAtEnd)
                    {
                        (double wallFinal, SlabSupport wallAnchor) =
                            ExtendPastLastSupport(geometry, definition, segment.End, false, rib.Cross);
                        endAnchor = wallAnchor;
                        if (wallAnchor != null)
                        {
                            end = wallFinal - hook.Retreat;
                        }
                        else
                        {
                            hookAtEnd = false;
                        }
                    }

                    // Pieces under the minimum length are dropped and counted, and the longest
                    // dropped piece is kept for the message.
                    if (end - start < MinimumBarLength)
                    {
                        skipped++;
                        shortest = Math.Max(shortest, end - start);
                        continue;
                    }

                    candidates.Add(new BarCandidate(
                                       rib.Cross + offsetFromTop,
                                       start,
                                       end,
                                       hookAtStart,
                                       hookAtEnd,
                                       startAnchor,
                                       endAnchor));
                }
            }

            // When every piece is too short the support gets one message with the lengths involved,
            // otherwise the dropped pieces are counted.
            if (candidates.Count == 0 && skipped > 0)
            {
                // The third value is the length a piece would need, which is the minimum plus the
                // end cover and, where there is a hook, its Retreat.
                layout.Warnings.Add(string.Format(
                                        Language.SlabTopBetweenSupportless,
                                        support.Label,
                                        Units.FeetToCm(Math.Max(0, shortest)),
                                        Units.FeetToCm(MinimumBarLength),
                                        Units.FeetToCm(MinimumBarLength + definition.Options.EndCover
                                                       + (hook?.Retreat ?? 0))));
            }
            else if (skipped > 0)
            {
                layout.Warnings.Add(string.Format(
                                        Language.SlabNegativeShortRuns,
                                        skipped,
                                        support.Label,
                                        Units.FeetToCm(MinimumBarLength)));
            }

            // Hook sense -1 makes top hooks bend downward, and later measurements compare them
            // with the bottom of the slab or of the support.
            AddRun(candidates, SlabBarRole.Negative, true, level, barType, hook, -1, label, layout);
        }

        /// <summary>
        /// Lays the temperature bars across the ribs at the set spacing, below the top bars where
        /// those are laid.
        /// </summary>
        private static void LayTemperature(
            SlabGeometry geometry,
            SlabRebarDefinition definition,
            SlabLayout layout)
        {
            RebarBarType barType = definition.Temperature.BarType;
            // When top bars are laid, temperature bars sit below the thickest top bar. For
            // example, with a top cover of 2.5 cm, a 1.6 cm top bar and a 0.8 cm temperature bar,
            // the centre sits 4.5 cm below the top.
            double reinforcement = definition.Negative.Enabled
                                 ? definition.Negative.ThickestBar()
                                 : 0;

            double level = geometry.TopDepth - layout.TopCover - reinforcement - (barType.BarModelDiameter / 2d);
            double spacing = definition.Temperature.Spacing;
            // A spacing of zero or near zero would never advance the loop, so no temperature bars
            // are laid.
            if (spacing < Tolerance)
            {
                return;
            }

            List<BarCandidate> candidates = new List<BarCandidate>();
            // Stations start one end cover in from the span bounds and repeat at the set spacing,
            // and the tolerance keeps a station that lands exactly on the end.
            double start = geometry.SpanMin + definition.Options.EndCover;
            double end = geometry.SpanMax - definition.Options.EndCover;
            for (double station = start; station <= end + Tolerance; station += spacing)
            {
                // Each station probes a line across the span at the bar's own depth, so bars break
                // where that level leaves the solid.
                foreach ((double runStart, double runEnd) in IntersectSolidSpans(geometry, station, level, false, layout))
                {
                    double toStart = runStart + definition.Options.EndCover;
                    double toEnd = runEnd - definition.Options.EndCover;
                    if (toEnd - toStart < MinimumBarLength)
                    {
                        continue;
                    }

                    // Temperature bars are straight and unanchored, and their offset is the
                    // station along the span.
                    candidates.Add(new BarCandidate(station, toStart, toEnd, false, false, null, null));
                }
            }

            AddRun(
                candidates,
                SlabBarRole.Temperature,
                false,
                level,
                barType,
                null,
                0,
                Language.SlabTemperatureLabel,
                layout);
        }

        /// <summary>
        /// Reports each hooked run whose hook does not fit in the section, once per label with the
        /// worst of its ends.
        /// </summary>
        private static void MarkShallowRunEnds(SlabGeometry geometry, SlabLayout layout)
        {
            // Ends that pass the cover by no more than 0.5 cm are not reported, matching the
            // allowance in Clears.
            double onTheSpot = Units.CmToFeet(0.5d);

            Dictionary<string, (CoverClearance Excess, SlabBarRole Role, double LegReach)> owed =
                new Dictionary<string, (CoverClearance Excess, SlabBarRole Role, double LegReach)>();
            foreach (SlabBarRun run in layout.Runs)
            {
                // Only runs along the span with a hook and a bending sense are measured, so
                // temperature runs are never checked.
                if (run.Hook is null || run.HookEnds == 0 || !run.AlongSpan || run.HookSense == 0)
                {
                    continue;
                }

                // The start hook points backward along the span and the end hook forward.
                foreach ((bool hooked, double span, int sense) in new[]
                                                                  {
                                                                      (run.HookAtStart, run.Start, -1),
                                                                      (run.HookAtEnd, run.End, 1)
                                                                  })
                {
                    if (!hooked)
                    {
                        continue;
                    }

                    CoverClearance excess = MeasureHookExcess(geometry, layout, run, span, sense);
                    if (excess.Excess <= onTheSpot)
                    {
                        continue;
                    }

                    // Each label keeps only its worst end, so runs that share a label, such as the
                    // levels and pieces of one support, produce a single warning.
                    if (!owed.TryGetValue(run.Label, out (CoverClearance Excess, SlabBarRole Role, double LegReach) known)
                        || excess.Excess > known.Excess.Excess)
                    {
                        owed[run.Label] = (excess, run.Role, run.Hook.Reach(8));
                    }
                }
            }

            foreach (KeyValuePair<string, (CoverClearance Excess, SlabBarRole Role, double LegReach)> run in owed)
            {
                // One warning is added per label, in the dictionary's enumeration order.
                layout.Warnings.Add(BuildHookWarning(run.Key, run.Value.Excess, run.Value.Role, run.Value.LegReach, geometry));
            }
        }

        /// <summary>
        /// The message for a run whose hook does not fit: its leg length, and how far the hook reaches
        /// past the concrete when it does.
        /// </summary>
        internal static string BuildHookWarning(string label, CoverClearance excess,
                                                SlabBarRole role, double legReach, SlabGeometry geometry)
        {
            // Lengths are turned into centimetres before they go into the messages.
            double leg = Units.FeetToCm(legReach);
            double margin = Units.FeetToCm(excess.Outside);
            // Bottom-bar messages quote the slab thickness. The extra text tells whether the hook
            // leaves the concrete, judged at 0.05 cm, or stays within the covers' band.
            if (role == SlabBarRole.Positive)
            {
                return string.Format(
                    Language.SlabPositiveShortAtEnd,
                    label,
                    leg,
                    Units.FeetToCm(geometry.Thickness),
                    margin >= 0.05 ? string.Format(
                                          Language.SlabShortInCasting,
                                          margin)
                                        : Language.SlabShortWithinDesignation);
            }

            // A top hook with no support under its leg gets its own message.
            if (excess.NoSupport)
            {
                return string.Format(
                    Language.SlabNegativeShortNoSupport,
                    label,
                    leg,
                    margin >= 0.05 ? string.Format(Language.SlabShortOpposite, margin) : Language.SlabShortOpposite);
            }

            return string.Format(
                Language.SlabNegativeShortAtEnd,
                label,
                leg,
                margin >= 0.05 ? string.Format(Language.SlabShortInCasting, margin) : Language.SlabShortWithFlange);
        }

        /// <summary>How far the hook at one end of a run reaches past the section's covers.</summary>
        internal static CoverClearance MeasureHookExcess(
            SlabGeometry geometry,
            SlabLayout layout,
            SlabBarRun run,
            double span,
            int sense)
        {
            // This repeats the measurement in Clears, but takes the depth and bending sense from
            // the finished run.
            SlabHookShape hook = run.Hook;
            double lowest = double.MaxValue;
            double highest = double.MinValue;
            double endSpan = span;
            foreach ((double legSpan, double legDepth) in hook.Points(span, run.Depth, sense, run.HookSense, 8))
            {
                lowest = Math.Min(lowest, legDepth);
                highest = Math.Max(highest, legDepth);
                endSpan = legSpan;
            }

            // Bar radius is added so that the bar's surface, not its centre line, is measured.
            lowest -= hook.BarDiameter / 2d;
            highest += hook.BarDiameter / 2d;
            return MeasureBarExcess(geometry, layout, run.HookSense, endSpan, lowest, highest);
        }

        /// <summary>
        /// How far a bar between two depths reaches past the cover it bends toward, feet: the top cover
        /// when it bends up, else the bottom cover of the slab or of the support it stands on.
        /// </summary>
        internal static CoverClearance MeasureBarExcess(
            SlabGeometry geometry,
            SlabLayout layout,
            int sense,
            double legSpan,
            double lowest,
            double highest)
        {
            // For an upward bend, excess is measured from the top cover line, and the part outside
            // the concrete from the top face. For example, with a top at 0.83, a top cover of 0.08
            // and a highest point of 0.8, the excess is 0.05 and the outside part is 0.
            if (sense > 0)
            {
                return new CoverClearance(
                    highest - (geometry.TopDepth - layout.TopCover),
                    Math.Max(0, highest - geometry.TopDepth),
                    false);
            }

            // A leg within 1 cm of a support's faces still counts as standing on it.
            double near = Units.CmToFeet(1.0);

            // The support the leg comes down on, if any; its underside counts as the bottom there.
            SlabSupport support = geometry.Supports.FirstOrDefault(s => s.BottomDepth.HasValue
                                                                        && legSpan >= s.FaceBefore - near
                                                                        && legSpan <= s.FaceAfter + near);
            // Depth grows upward, so the smaller value is the deeper bottom: a beam below the slab
            // lets a downward hook drop further. For example, with a slab bottom at 0.5 and a beam
            // bottom at 0.0, the bottom used is 0.0.
            double supported = Math.Min(geometry.BottomDepth, support?.BottomDepth ?? geometry.BottomDepth);
            // A positive excess means the hook's lowest point lies above the bottom plus cover
            // line. The outside part counts only what lies below the concrete itself.
            return new CoverClearance(
                supported + layout.BottomCover - lowest,
                Math.Max(0, supported - lowest),
                support is null);
        }

        /// <summary>
        /// The spans where a line through the slab solid lies inside it, in local span or cross
        /// coordinates. The line runs along the span at the given cross position, or across it at the
        /// given span position.
        /// </summary>
        internal static List<(double Min, double Max)> IntersectSolidSpans(
            SlabGeometry geometry,
            double at,
            double depth,
            bool alongSpan,
            SlabLayout layout)
        {
            List<(double Min, double Max)> spans = new List<(double Min, double Max)>();
            // The probe line is extended 100 cm past the slab bounds so that it starts and ends
            // outside the solid.
            double margin = Units.CmToFeet(100d);
            double lineStart = (alongSpan ? geometry.SpanMin : geometry.CrossMin) - margin;
            double lineEnd = (alongSpan ? geometry.SpanMax : geometry.CrossMax) + margin;
            XYZ startPoint = alongSpan
                                 ? geometry.Frame.Point(lineStart, at, depth)
                                 : geometry.Frame.Point(at, lineStart, depth);
            XYZ endPoint = alongSpan
                               ? geometry.Frame.Point(lineEnd, at, depth)
                               : geometry.Frame.Point(at, lineEnd, depth);
            // A degenerate frame could collapse the line to a point, and Line.CreateBound rejects
            // lines that short.
            if (startPoint.DistanceTo(endPoint) < Tolerance)
            {
                return spans;
            }

            // Results are mapped back to span positions for lines along the span, or to cross
            // positions for lines across it.
            Func<XYZ, double> toLocal = alongSpan
                                            ? new Func<XYZ, double>(geometry.Frame.SpanOf)
                                            : new Func<XYZ, double>(geometry.Frame.CrossOf);
            try
            {
                // Only the pieces of the line inside the solid are requested.
                SolidCurveIntersectionOptions options = new SolidCurveIntersectionOptions
                                                        {
                                                            ResultType = SolidCurveIntersectionMode.CurveSegmentsInside
                                                        };
                SolidCurveIntersection intersection = geometry.Solid.IntersectWithCurve(
                    Line.CreateBound(startPoint, endPoint),
                    options);
                if (intersection is null)
                {
                    return spans;
                }

                for (int index = 0; index < intersection.SegmentCount; index++)
                {
                    Curve segment = intersection.GetCurveSegment(index);
                    double first = toLocal(segment.GetEndPoint(0));
                    double second = toLocal(segment.GetEndPoint(1));
                    // Each piece is stored with its smaller end first, whichever way the segment's
                    // end points run.
                    spans.Add((Math.Min(first, second), Math.Max(first, second)));
                }
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException ex)
            {
                // A failed intersection is reported as a warning, and whatever spans were gathered
                // before it are returned.
                layout.Warnings.Add(Language.SlabIntersectionFailed + ex.Message);
            }

            return spans;
        }

        /// <summary>Rounds a length to the step bar ends are grouped by.</summary>
        private static double Quantize(double value)
        {
            // Math.Round rounds midpoints to even. For example, ends of 100.02 cm and 100.04 cm
            // become 100.00 cm and 100.05 cm.
            return Math.Round(value / QuantumLength) * QuantumLength;
        }

        /// <summary>
        /// Groups bars with the same ends and hooks and turns each stretch of evenly spaced offsets in
        /// a group into one run.
        /// </summary>
        private static void AddRun(
            List<BarCandidate> candidates,
            SlabBarRole role,
            bool alongSpan,
            double depth,
            RebarBarType barType,
            SlabHookShape hook,
            int hookSense,
            string label,
            SlabLayout layout)
        {
            // Hook flags join the key only when a hook exists, so with no hook, bars differing
            // only in their flags still group together.
            foreach (var group in candidates.GroupBy(c => (Start: Quantize(c.Start),
                                                             End: Quantize(c.End),
                                                             HookAtStart: hook != null && c.HookAtStart,
                                                             HookAtEnd: hook != null && c.HookAtEnd)))
            {
                SlabBarRun CreateRun(double offset, int count, double spacing)
                {
                    // A group without hooked ends gets no hook and sense zero, which keeps it out
                    // of MarkShallowRunEnds.
                    bool hooked = group.Key.HookAtStart || group.Key.HookAtEnd;
                    return new SlabBarRun
                           {
                               Role = role,
                               AlongSpan = alongSpan,
                               Start = group.Key.Start,
                               End = group.Key.End,
                               Offset = offset,
                               Depth = depth,
                               Count = count,
                               Spacing = spacing,
                               BarType = barType,
                               Hook = hooked ? hook : null,
                               HookAtStart = group.Key.HookAtStart,
                               HookAtEnd = group.Key.HookAtEnd,
                               HookSense = hooked ? hookSense : 0,
                               AnchorAtStart = group.Key.HookAtStart ? group.First().AnchorAtStart : null,
                               AnchorAtEnd = group.Key.HookAtEnd ? group.First().AnchorAtEnd : null,
                               Label = label
                           };
                }

                // Offsets are sorted so that evenly spaced neighbours can be split into runs.
                List<double> offsets = group.Select(c => c.Offset).OrderBy(o => o).ToList();
                int first = 0;
                while (first < offsets.Count)
                {
                    // A lone remaining offset becomes a single bar with zero spacing.
                    if (first + 1 == offsets.Count)
                    {
                        layout.Runs.Add(CreateRun(offsets[first], 1, 0d));
                        break;
                    }

                    // The first gap sets the spacing, and the run extends while later gaps match
                    // it within tolerance. For example, offsets 0, 2, 4, 7 and 9 give a run of
                    // three at 0 with spacing 2, then a run of two at 7. Duplicate offsets give a
                    // run with zero spacing.
                    double spacing = offsets[first + 1] - offsets[first];
                    int last = first + 1;
                    while (last + 1 < offsets.Count && Math.Abs(offsets[last + 1] - offsets[last] - spacing) < Tolerance)
                    {
                        last++;
                    }

                    layout.Runs.Add(CreateRun(offsets[first], last - first + 1, spacing));
                    first = last + 1;
                }
            }
        }

        /// <summary>
        /// The code checks on the rib width, the filler width, the topping, the temperature steel and
        /// how many ribs carry bottom bars.
        /// </summary>
        private static List<CodeCheck> EvaluateCodeClauses(SlabGeometry geometry, SlabRebarDefinition definition, SlabLayout layout)
        {
            List<CodeCheck> checks = new List<CodeCheck>();
            // All checks compare values in centimetres.
            double ribWidth = Units.FeetToCm(definition.RibWidth);
            double brickWidth = Units.FeetToCm(definition.BrickWidth);
            double topping = Units.FeetToCm(definition.SlabTopping);

            // The rib must be at least 10 cm wide, with a small allowance for conversion error.
            checks.Add(new CodeCheck
                       {
                           Title = Language.CheckRibWidthTitle,
                           Required = Language.CheckRibWidthRequired,
                           Achieved = string.Format(Language.CheckValueCm, ribWidth),
                           Passes = ribWidth >= 9.999999
                       });
            // The filler width may be at most 75 cm, with the same kind of allowance.
            checks.Add(new CodeCheck
                       {
                           Title = Language.CheckBrickWidthTitle,
                           Required = Language.CheckBrickWidthRequired,
                           Achieved = string.Format(Language.CheckValueCm, brickWidth),
                           Passes = brickWidth <= 75.000001
                       });

            // The topping must be at least 5 cm and a twelfth of the clear width between ribs.
            double minimumTopping = Math.Max(5d, brickWidth / 12d);
            checks.Add(new CodeCheck
                       {
                           Title = Language.CheckToppingTitle,
                           Required = string.Format(Language.CheckValueCm, minimumTopping),
                           Achieved = string.Format(Language.CheckValueCm, topping),
                           Passes = topping >= minimumTopping - Tolerance
                       });

            if (definition.Temperature.Enabled && definition.Temperature.BarType != null)
            {
                double spacing = Units.FeetToCm(definition.Temperature.Spacing);
                // Temperature spacing may not exceed five toppings or 40 cm, whichever is smaller.
                // For example, a 5 cm topping allows 25 cm.
                double maximumSpacing = Math.Min(5d * topping, 40d);
                checks.Add(new CodeCheck
                           {
                               Title = Language.CheckTemperatureSpacingTitle,
                               Required = string.Format(Language.CheckMaximumCm, maximumSpacing),
                               Achieved = string.Format(Language.CheckValueCm, spacing),
                               Passes = spacing <= maximumSpacing + Tolerance
                           });

                // Steel area per metre of width against 0.0018 of the topping section.
                double diameter = Units.FeetToCm(definition.Temperature.BarType.BarNominalDiameter);
                // Provided area is one bar's area times the number of bars per metre. For example,
                // an 8 mm bar at 25 cm gives 0.503 × 4 ≈ 2.01 cm²/m, against a required 0.0018 × 5
                // × 100 = 0.9 cm²/m.
                double provided = Math.PI * diameter * diameter / 4d * 100d / spacing;
                double required = 0.0018 * topping * 100d;
                checks.Add(new CodeCheck
                           {
                               Title = Language.CheckTemperatureAreaTitle,
                               Required = string.Format(Language.CheckAreaPerMetre, required),
                               Achieved = string.Format(Language.CheckAreaPerMetre, provided),
                               Passes = provided >= required - Tolerance
                           });
            }

            if (definition.Positive.Enabled)
            {
                // The ribs covered are the positive bar count divided by bars per rib, using
                // integer division. For example, 10 ribs with 2 bars per rib and 17 bars counts 8
                // ribs, so 2 are missing. A negative shortfall is clamped in the reported figure.
                int missing = layout.Ribs.Count
                              - (layout.Runs.Where(r => r.Role == SlabBarRole.Positive).Sum(r => r.Count)
                                 / Math.Max(1, definition.Positive.BarsPerRib));
                checks.Add(new CodeCheck
                           {
                               Title = Language.CheckRibsReinforcedTitle,
                               Required = string.Format(Language.CheckRibCount, layout.Ribs.Count),
                               Achieved = string.Format(Language.CheckRibCount, layout.Ribs.Count - Math.Max(0, missing)),
                               Passes = missing <= 0
                           });
            }

            return checks;
        }

        /// <summary>One bar before it is grouped into a run: its offset, ends, hooks and anchors.</summary>
        private readonly record struct BarCandidate(
            double Offset,
            double Start,
            double End,
            bool HookAtStart,
            bool HookAtEnd,
            SlabSupport AnchorAtStart = null,
            SlabSupport AnchorAtEnd = null);

        /// <summary>
        /// A slab joint at an edge support: whether the support owns it, on which end it lies, the room
        /// it leaves, and which rib positions it spans.
        /// </summary>
        private readonly record struct JointOwnership(
            SlabJoint Joint,
            bool Owner,
            bool AtEnd,
            double Room,
            Func<double, bool> Shared);

        /// <summary>
        /// How far a bar reaches past the cover (feet), how far past the concrete itself, and whether
        /// no support stands under it.
        /// </summary>
        internal readonly record struct CoverClearance(double Excess, double Outside, bool NoSupport);
    }
}
