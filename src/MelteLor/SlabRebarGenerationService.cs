/*
 * Builds real Rebar elements in a Revit document from a slab layout that SlabRebarSolver computes,
 * all inside one transaction. Generate first checks the input and the host floor, then deletes the
 * bars this tool placed on that floor earlier, and calls Build once for each run. Build collects
 * every bar that actually got a hook type into one shared list. After a regenerate, FitHookEnds
 * uses that list to measure the built geometry, flip hooks that turn the wrong way, and have
 * AlignHookEnds move end constraints until each hook tip lands at its computed span. Bricks are
 * placed last, and any exception rolls the whole transaction back, so the earlier bars survive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Annotations;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using ApplicationException = Autodesk.Revit.Exceptions.ApplicationException;

namespace MelteLor
{
    /// <summary>
    /// 將 <see cref="SlabGeometry"/> 與 <see cref="SlabRebarDefinition"/> 轉成實體 Rebar，
    /// 並在同一筆交易裡調整牛腿端點。
    /// </summary>
    public sealed class SlabRebarGenerationService
    {
        /// <summary>
        /// Tolerance in Revit internal units (feet), used to skip zero-length bars and to treat a
        /// near-zero spacing as no spacing.
        /// </summary>
        private const double Tolerance = 1e-6;

        /// <summary>
        /// Every create, delete and regenerate goes through this document, and all of them assume
        /// the transaction that Generate opens.
        /// </summary>
        private readonly Document _doc;

        public SlabRebarGenerationService(Document document)
        {
            // A null document is rejected here, so no later method checks for it.
            _doc = document ?? throw new ArgumentNullException(nameof(document));
        }

        /// <summary>
        /// Returns the counts and warnings for one floor. It throws on null input, on validation
        /// problems (joined into one message), or when the floor is not a usable host.
        /// presentationView is used only by ApplyOptions.
        /// </summary>
        public SlabRebarResult Generate(
            SlabGeometry geometry,
            SlabRebarDefinition definition,
            View3D? presentationView = null)
        {
            if (geometry == null)
            {
                throw new ArgumentNullException(nameof(geometry));
            }

            if (definition == null)
            {
                throw new ArgumentNullException(nameof(definition));
            }

            // Validation runs before any model change, so an invalid definition never opens a
            // transaction.
            IReadOnlyList<string> problems = definition.Validate();
            if (problems.Count > 0)
            {
                throw new InvalidOperationException(string.Join(Environment.NewLine, problems));
            }

            // A brick-only job needs only a brick host and a job with steel needs a rebar host.
            // hostReason comes from whichever of the two checks ran.
            bool usable = definition.AnySteel
                ? SlabSelectionFilter.IsUsableRebarHost(geometry.Floor, out string hostReason)
                : SlabSelectionFilter.IsUsableBrickHost(geometry.Floor, out hostReason);
            if (!usable)
            {
                throw new InvalidOperationException(hostReason);
            }

            // The solver does not touch the model. Its checks and warnings are copied first, so
            // they also reach the caller on the early return below.
            SlabLayout layout = SlabRebarSolver.Solve(geometry, definition);

            var result = new SlabRebarResult
            {
                RibCount = layout.Ribs.Count,
            };
            result.Checks.AddRange(layout.Checks);
            result.Warnings.AddRange(layout.Warnings);

            // With nothing to place, this returns before any transaction opens and leaves the
            // model untouched. The warning text depends on whether bricks were requested.
            if (layout.Runs.Count == 0 && layout.Bricks.Count == 0)
            {
                result.Warnings.Add(definition.Bricks.Enabled
                    ? "看不到圈梁（沒有合理深度內的梁），沒有任何東西可以下"
                    : "沒有產生任何鋼筋（檢查深度區間、保護層）");

                return result;
            }

            using Transaction transaction = new Transaction(_doc,
                definition.Bricks.Enabled
                    ? (definition.AnySteel ? "MelteLor 鋼筋＋磚石" : "MelteLor 座浆墁磚")
                    : "MelteLor 板筋");

            // result.Warnings is handed to SlabWarningCollector as the failures preprocessor
            // before Start, so the Revit failures raised in this transaction pass through it.
            var failureOptions = transaction.GetFailureHandlingOptions();
            failureOptions.SetFailuresPreprocessor(new SlabWarningCollector(result.Warnings));
            transaction.SetFailureHandlingOptions(failureOptions);
            transaction.Start();

            // Deletion, creation, hook fitting and bricks share this one transaction, so a failure
            // at any step undoes all of them.
            try
            {
                // 13️⃣ 重算才換上新筋；先刪舊的，且要在同一筆交易裡（失敗就一起退回）。
                if (definition.AnySteel && layout.Runs.Count > 0)
                {
                    (List<ElementId> ownRebars, int foreign) =
                        SlabRebarOwnership.Find(_doc, geometry.Floor);

                    // Only elements that SlabRebarOwnership reports as this tool's own are
                    // deleted, and those are the bars that Build tagged. ReplacedSets counts the
                    // deleted elements.
                    if (ownRebars.Count > 0)
                    {
                        _doc.Delete(ownRebars);
                        result.ReplacedSets = ownRebars.Count;
                    }

                    // The foreign count is recorded even when it is zero, and the warning is added
                    // only when it is positive.
                    result.ForeignBars = foreign;
                    if (foreign > 0)
                    {
                        result.Warnings.Add(string.Format(
                            "上級清單裡有 {0} 支想要重畫、想填成己筋卻已下過筋的主體（手輸下筋）——檢查它的洞編號是否要跟隨的清單不同。" +
                            "這些 Rebar 約束手輸的結構就筋（rebar constraint），刪除途中止住建置、無法保留磚石重來。先從主體移除法令的約束鋼筋，或把強度等級換成 400 存放畇完成。",
                            foreign));
                    }
                }

                // Filled by Build with each created bar whose hook type resolved, together with
                // its run. FitHookEnds works only from this list.
                List<(ElementId id, SlabBarRun run)> hooked = new List<(ElementId, SlabBarRun)>();
                foreach (SlabBarRun run in layout.Runs)
                {
                    Build(geometry, definition, run, presentationView, result, hooked);
                }

                // Must run after every bar exists, because it regenerates and measures the built
                // geometry. It also runs before bricks are placed.
                FitHookEnds(geometry, layout, hooked, result);

                if (definition.Bricks.Enabled)
                {
                    // Bricks go in after the steel and inside the same transaction, so a brick
                    // failure also discards the new bars.
                    new SlabBrickService(_doc).Place(geometry, definition, layout, result);
                }

                transaction.Commit();
            }
            catch
            {
                // Rolls back only while the transaction is still open. If it has already ended,
                // the rollback is skipped, and the bare throw rethrows the original exception.
                if (transaction.HasStarted() && !transaction.HasEnded())
                {
                    transaction.RollBack();
                }

                throw;
            }

            return result;
        }

        /// <summary>
        /// Turns one run into at most one Rebar set. It adds to result and to hooked, and a
        /// degenerate or rejected run leaves every count unchanged.
        /// </summary>
        private void Build(
            SlabGeometry geometry,
            SlabRebarDefinition definition,
            SlabBarRun run,
            View3D? view,
            SlabRebarResult result,
            List<(ElementId id, SlabBarRun run)> hooked)
        {
            SlabFrame frame = geometry.Frame;

            // Along-span runs use Start and End as the first frame coordinate and Offset as the
            // second; cross runs swap the two, and Depth is always third. Example: an along-span
            // run with Start 0.5, End 10 and Offset 2 goes from frame.Point(0.5, 2, d) to
            // frame.Point(10, 2, d).
            XYZ start = run.AlongSpan
                ? frame.Point(run.Start, run.Offset, run.Depth)
                : frame.Point(run.Offset, run.Start, run.Depth);
            XYZ end = run.AlongSpan
                ? frame.Point(run.End, run.Offset, run.Depth)
                : frame.Point(run.Offset, run.End, run.Depth);

            // A zero-length run is skipped silently, with no warning.
            if (start.DistanceTo(end) < Tolerance)
            {
                return;
            }

            // frame.V for along-span runs and frame.U otherwise. It is passed to
            // RebarFactory.CreateRebar and also enters the hook orientation cross product.
            XYZ barAxis = run.AlongSpan ? frame.V : frame.U;
            IList<Curve> curves = new List<Curve> { Line.CreateBound(start, end) };

            Rebar? rebar;
            bool hookEnds = false;

            // The terminations object is disposed as soon as the bar is created.
            using (BarTerminationsData terminations = new BarTerminationsData(_doc))
            {
                // A hook type is looked up only when the run asks for hooked ends. A missing hook
                // or one of the wrong style comes back invalid, and the bar is then built
                // straight.
                ElementId hookTypeId = run.HookEnds > 0
                    ? ResolveHookType(run.HookType, RebarStyle.Standard, run.Label, result)
                    : ElementId.InvalidElementId;

                // hookEnds is true only for a valid hook type, and each end receives that type
                // only if the run flags that end.
                hookEnds = hookTypeId != ElementId.InvalidElementId;
                terminations.HookTypeIdAtStart = hookEnds && run.HookAtStart ? hookTypeId : ElementId.InvalidElementId;
                terminations.HookTypeIdAtEnd = hookEnds && run.HookAtEnd ? hookTypeId : ElementId.InvalidElementId;

                if (hookEnds)
                {
                    // Both ends get the same first-guess orientation. FitHookEnds later flips
                    // single ends after measuring them.
                    RebarHookOrientation orientation = ResolveHookOrientation(frame, run, barAxis, (end - start).Normalize());
                    terminations.TerminationOrientationAtStart = orientation;
                    terminations.TerminationOrientationAtEnd = orientation;
                }

                rebar = RebarFactory.CreateRebar(
                    _doc,
                    RebarStyle.Standard,
                    run.BarType,
                    geometry.Floor,
                    barAxis,
                    curves,
                    terminations,
                    true,
                    true);
            }

            // A null result means the bar was not created: the run is skipped with a warning and
            // counts nothing.
            if (rebar == null)
            {
                result.Warnings.Add("無法建立鋼筋 " + run.Label + "（Revit 不接受這個徑筋組合或線段，跳過）");
                return;
            }

            // Layout and options are applied before the ownership tag. The tag is what lets the
            // next Generate find this bar and replace it.
            ApplyLayout(rebar, run, result);
            ApplyOptions(rebar, definition.Options, view);
            SlabRebarOwnership.Tag(rebar, geometry.Floor);

            result.CreatedRebarIds.Add(rebar.Id);
            result.Sets++;

            // Hooks grows by HookEnds times Count. Example: 2 hooked ends on a set of 12 bars adds
            // 24.
            if (hookEnds)
            {
                hooked.Add((rebar.Id, run));
                result.Hooks += run.HookEnds * run.Count;
            }

            // Only these three roles have their own counters; any other role adds to Sets alone.
            switch (run.Role)
            {
                case SlabBarRole.Positive:      result.PositiveBars    += run.Count; break;
                case SlabBarRole.Negative:      result.NegativeBars    += run.Count; break;
                case SlabBarRole.Temperature:   result.TemperatureBars += run.Count; break;
                default: break;
            }
        }

        /// <summary>
        /// 排列只能用在形狀驅動（shape driven）的筋上；其他筋只放一支，並在多支時警告。
        /// </summary>
        private static void ApplyLayout(Rebar rebar, SlabBarRun run, SlabRebarResult result)
        {
            // A bar that is not shape driven stays a single bar, and a warning is added only if
            // the run wanted more than one.
            if (!rebar.IsRebarShapeDriven())
            {
                if (run.Count > 1)
                {
                    result.Warnings.Add("鋼筋 " + run.Label + " 只放了一支（Revit 只允許形狀驅動筋做排列陣列）");
                }

                return;
            }

            RebarShapeDrivenAccessor accessor = rebar.GetShapeDrivenAccessor();
            // A count of 1 or less, or a spacing below Tolerance, gives a single bar. Otherwise
            // Count bars are placed at Spacing, on the normal side and with the first and last
            // bars included.
            if (run.Count <= 1 || run.Spacing < Tolerance)
            {
                accessor.SetLayoutAsSingle();
            }
            else
            {
                accessor.SetLayoutAsNumberWithSpacing(run.Count, run.Spacing, true, true, true);
            }
        }

        /// <summary>
        /// A null hook means a plain end and adds no warning. A hook whose Style differs from
        /// expectedStyle adds a warning and also returns InvalidElementId.
        /// </summary>
        private static ElementId ResolveHookType(
            RebarHookType? hook,
            RebarStyle expectedStyle,
            string label,
            SlabRebarResult result)
        {
            if (hook == null)
            {
                return ElementId.InvalidElementId;
            }

            if (hook.Style != expectedStyle)
            {
                result.Warnings.Add(string.Format(
                    "鋼筋 {0} 的牛腿形狀 {1} 不是 {2}，不帶牛腿",
                    hook.Name,
                    hook.Style,
                    label));

                return ElementId.InvalidElementId;
            }

            return hook.Id;
        }

        private static RebarHookOrientation ResolveHookOrientation(
            SlabFrame frame,
            SlabBarRun run,
            XYZ barAxis,
            XYZ alongBar)
        {
            // Picks Left when barAxis × alongBar points the same way as frame.Normal × HookSense
            // (dot ≥ 0, so a perpendicular case also gets Left), and Right otherwise.
            XYZ crossProduct = barAxis.CrossProduct(alongBar);
            XYZ threat = frame.Normal * run.HookSense;

            return crossProduct.DotProduct(threat) >= 0
                ? RebarHookOrientation.Left
                : RebarHookOrientation.Right;
        }

        private static RebarHookOrientation Flipped(RebarHookOrientation orientation)
        {
            // Only Left maps to Right; every other value maps to Left.
            return orientation == RebarHookOrientation.Left
                ? RebarHookOrientation.Right
                : RebarHookOrientation.Left;
        }

        private static void FlipEnd(Rebar rebar, int end)
        {
            // end 0 is the start of the bar and 1 is its end. Any Revit exception reaches the
            // caller, which catches it.
            rebar.SetHookOrientation(end, Flipped(rebar.GetHookOrientation(end)));
        }

        /// <summary>
        /// 量測已建好的筋在某一端的牛腿：尾巴相對直段的升高、尾端的跨向座標與尾巴的深度範圍。
        /// </summary>
        private static HookProfile? MeasureHook(Rebar rebar, SlabFrame frame, SlabBarRun run, int end)
        {
            IList<Curve> curves;
            try
            {
                // Hooks and bend radii are kept and the first bar position (index 0) is read. A
                // Revit exception here makes the end unmeasurable.
                curves = rebar.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeAllMultiplanarCurves, 0);
            }
            catch (ApplicationException)
            {
                return null;
            }

            // With fewer than two curves there is no tail to separate from the straight part.
            if (curves == null || curves.Count < 2)
            {
                return null;
            }

            // The main segment is the longest Line, with the search starting from index 0. Curves
            // before it are the start tail and curves after it are the end tail. Example: [line,
            // arc, main, arc, line] gives straight = 2, so the start tail is the first two curves
            // and the end tail the last two.
            int straight = 0;
            for (int index = 1; index < curves.Count; index++)
            {
                if (curves[index] is Line && curves[index].Length > curves[straight].Length)
                {
                    straight = index;
                }
            }

            List<Curve> tail = end == 0
                ? curves.Take(straight).ToList()
                : curves.Skip(straight + 1).ToList();
            // The requested end has no tail, so it has no hook to measure.
            if (tail.Count == 0)
            {
                return null;
            }

            // SpanOf is used for along-span runs and CrossOf otherwise, so TipSpan is always read
            // along the bar's own direction.
            Func<XYZ, double> along = run.AlongSpan
                ? new Func<XYZ, double>(frame.SpanOf)
                : new Func<XYZ, double>(frame.CrossOf);
            // The depth of the bar is taken at the midpoint of the main segment (normalized
            // parameter 0.5).
            double barDepth = frame.DepthOf(curves[straight].Evaluate(0.5, true));
            // The tip is the outermost point: the start of the first curve, or the end of the last
            // curve.
            XYZ tip = end == 0 ? curves[0].GetEndPoint(0) : curves[curves.Count - 1].GetEndPoint(1);

            // The depth range covers every tessellated point of the tail. It is then widened by
            // half the model diameter, so it bounds the bar's surface. Example: a centerline from
            // 3 to 8 cm with a 1.2 cm bar gives 2.4 to 8.6 cm.
            double lowest = double.MaxValue;
            double highest = double.MinValue;
            foreach (Curve curve in tail)
            {
                foreach (XYZ point in curve.Tessellate())
                {
                    double depth = frame.DepthOf(point);
                    lowest = Math.Min(lowest, depth);
                    highest = Math.Max(highest, depth);
                }
            }

            double radius = run.BarType.BarModelDiameter / 2.0;
            // Rise is the tip depth minus the main depth, and its sign is checked against
            // HookSense.
            return new HookProfile(frame.DepthOf(tip) - barDepth, along(tip), lowest - radius, highest + radius);
        }

        /// <summary>
        /// 翻轉朝錯方向的牛腿、對齊尾端，再檢查保護層與尾端位置，必要時加警告。
        /// </summary>
        private void FitHookEnds(
            SlabGeometry geometry,
            SlabLayout layout,
            List<(ElementId id, SlabBarRun run)> hooked,
            SlabRebarResult result)
        {
            // With no hooked bars, HookEndsFlipped and HookEndsAligned are never set.
            if (hooked.Count == 0)
            {
                return;
            }

            SlabFrame frame = geometry.Frame;
            // A 0.1 cm allowance on the sign of Rise. The regenerate is needed so that the bars
            // just created have geometry to measure.
            double slack = Units.CmToFeet(0.1);
            _doc.Regenerate();

            int flipped = 0;
            foreach ((ElementId id, SlabBarRun run) in hooked)
            {
                if (!(_doc.GetElement(id) is Rebar rebar))
                {
                    continue;
                }

                // Only the ends the run flags are checked. An end flips when Rise × HookSense <
                // -slack; example: HookSense -1 and Rise +0.3 give -0.3, so that end flips.
                foreach (int end in WithKeystoneTransition(run))
                {
                    HookProfile? profile = MeasureHook(rebar, frame, run, end);
                    if (!profile.HasValue || profile.Value.Rise * run.HookSense >= -slack)
                    {
                        continue;
                    }

                    // A failed flip is ignored here, and the end is reported by the check pass
                    // below.
                    try
                    {
                        FlipEnd(rebar, end);
                        flipped++;
                    }
                    catch (ApplicationException)
                    {
                    }
                }
            }

            // The document is regenerated only after a real flip, so later measurements see the
            // new hook side.
            if (flipped > 0)
            {
                _doc.Regenerate();
                result.HookEndsFlipped = flipped;
            }

            // Alignment runs after flipping, so tips are measured with their final orientation.
            AlignHookEnds(geometry, hooked, result);

            // Tolerances are 0.5 cm for cover and 1.5 cm for tip position. reported keys each
            // warning by label and kind, so a set warns at most once per kind across both of its
            // ends.
            double coverSlack = Units.CmToFeet(0.5);
            double tipSlack = Units.CmToFeet(1.5);
            var reported = new HashSet<string>();

            foreach ((ElementId id, SlabBarRun run) in hooked)
            {
                if (!(_doc.GetElement(id) is Rebar rebar) || run.Hook == null)
                {
                    continue;
                }

                foreach (int end in WithKeystoneTransition(run))
                {
                    HookProfile? measured = MeasureHook(rebar, frame, run, end);
                    if (!measured.HasValue)
                    {
                        continue;
                    }

                    HookProfile profile = measured.Value;
                    // An end that still turns the wrong way gets one direction warning per run,
                    // and its other checks are skipped.
                    if (profile.Rise * run.HookSense < -slack)
                    {
                        if (reported.Add(run.Label + "|方向"))
                        {
                            result.Warnings.Add(string.Format(
                                "鋼筋 {0} 的牛腿翻轉後仍未朝{1}",
                                run.Label,
                                run.HookSense < 0 ? "下" : "上"));
                        }

                        continue;
                    }

                    // direction is -1 at the start and +1 at the end, pointing outward along the
                    // bar. position is the computed coordinate of that end.
                    int direction = end == 0 ? -1 : 1;
                    double position = end == 0 ? run.Start : run.End;

                    // The measured cover warning is added only when the solver's MeasureHookExcess
                    // for this end is within coverSlack but the measured tail depth range exceeds
                    // it.
                    bool hookExceeds = SlabRebarSolver.MeasureHookExcess(geometry, layout, run, position, direction).Excess > coverSlack;
                    SlabRebarSolver.CoverClearance clearance = SlabRebarSolver.MeasureBarExcess(
                        geometry, layout, run.HookSense, profile.TipSpan, profile.Lowest, profile.Highest);
                    if (!hookExceeds && clearance.Excess > coverSlack && reported.Add(run.Label + "|保護層"))
                    {
                        result.Warnings.Add("牛腿超出保護層：" +
                            SlabRebarSolver.BuildHookWarning(run.Label, clearance, run.Role, run.Hook.Reach(8), geometry));
                    }

                    (double tipSpan, double tipDepth) = run.Hook.Tip(position, run.Depth, direction, run.HookSense);
                    // Distance in the span and depth plane between the measured tip and
                    // run.Hook.Tip. Both depths are taken relative to the bar's depth. Example:
                    // 1.2 cm off in span and 0.9 cm in depth gives 1.5 cm, which does not exceed
                    // tipSlack.
                    double deviation = Math.Sqrt(
                        Math.Pow(profile.TipSpan - tipSpan, 2) +
                        Math.Pow(profile.Rise - (tipDepth - run.Depth), 2));
                    if (deviation > tipSlack && reported.Add(run.Label + "|尾端"))
                    {
                        result.Warnings.Add(string.Format(
                            "鋼筋 {0} 的牛腿尾端與計算位置相差 {1:0.0} cm",
                            run.Label,
                            Units.FeetToCm(deviation)));
                    }
                }
            }
        }

        /// <summary>
        /// 沿跨向的牛腿筋：把端點約束改到保護層，再以割線法調整距離，讓尾端落在計算位置。
        /// </summary>
        private void AlignHookEnds(
            SlabGeometry geometry,
            List<(ElementId id, SlabBarRun run)> hooked,
            SlabRebarResult result)
        {
            SlabFrame frame = geometry.Frame;
            // A 0.3 cm tolerance. Ends already within it are never touched.
            double tolerance = Units.CmToFeet(0.3);

            var adjustments = new List<HandleAdjustment>();
            foreach ((ElementId id, SlabBarRun run) in hooked)
            {
                // Only along-span runs with a hook are aligned; cross runs keep their built ends.
                if (!(_doc.GetElement(id) is Rebar rebar) || run.Hook == null || !run.AlongSpan)
                {
                    continue;
                }

                foreach (int end in WithKeystoneTransition(run))
                {
                    double? error = MeasureTipError(rebar, frame, run, end);
                    if (error.HasValue && Math.Abs(error.Value) > tolerance)
                    {
                        adjustments.Add(new HandleAdjustment(id, run, end, error.Value));
                    }
                }
            }

            if (adjustments.Count == 0)
            {
                return;
            }

            // First phase: each end's constraint is moved onto the nearest cover face that points
            // outward. reset holds the ends whose constraint actually changed.
            var reset = new List<HandleAdjustment>();
            foreach (HandleAdjustment adjustment in adjustments)
            {
                try
                {
                    RebarConstraintsManager manager = ((Rebar)_doc.GetElement(adjustment.Id)).GetRebarConstraintsManager();
                    // An end with no handle of the matching type cannot be adjusted.
                    RebarConstrainedHandle? handle = FindHandle(manager, adjustment.End);
                    if (handle == null)
                    {
                        adjustment.Stuck = true;
                        continue;
                    }

                    RebarConstraint? current = manager.GetCurrentConstraintOnHandle(handle);

                    // Candidate targets, in order: the neighbour from the run's anchor
                    // (ElementBefore at the start, ElementAfter at the end), the floor, then the
                    // current constraint's target. Duplicates are dropped in FindCoverConstraint.
                    var targets = new List<ElementId>();
                    ElementId? neighbour = adjustment.End == 0
                        ? adjustment.Run.AnchorAtStart?.ElementBefore
                        : adjustment.Run.AnchorAtEnd?.ElementAfter;
                    if (neighbour != null)
                    {
                        targets.Add(neighbour);
                    }

                    targets.Add(geometry.Floor.Id);
                    Element? target = current?.GetTargetElement();
                    if (target != null)
                    {
                        targets.Add(target.Id);
                    }

                    RebarConstraint? best = FindCoverConstraint(
                        manager,
                        handle,
                        targets,
                        TipPoint(frame, adjustment.Run, adjustment.End),
                        TipDirection(frame, adjustment.Run, adjustment.End));

                    // The constraint is switched only when the best cover constraint differs from
                    // the current one. Its cover distance is reset to 0, and 0 becomes the
                    // starting point for the iteration.
                    if (best != null && (current == null || !current.IsEqual(best)))
                    {
                        best.SetDistanceToTargetCover(0.0);
                        SetPreferred(manager, handle, best);
                        adjustment.Distance = 0.0;
                        reset.Add(adjustment);
                    }
                    else if (current != null && IsAdjustable(current))
                    {
                        adjustment.Distance = CurrentDistance(current);
                    }
                    else
                    {
                        adjustment.Stuck = true;
                    }
                }
                catch (ApplicationException)
                {
                    // A Revit exception stops only this end; the others continue.
                    adjustment.Stuck = true;
                }
            }

            // Ends whose constraint changed are regenerated and measured again before the secant
            // steps.
            if (reset.Count > 0)
            {
                _doc.Regenerate();
                RemeasureErrors(reset, frame);
            }

            // At most three secant passes, and each pass takes only the ends that are still free
            // and out of tolerance.
            for (int iteration = 0; iteration < 3; iteration++)
            {
                List<HandleAdjustment> pending = adjustments
                    .Where(a => !a.Stuck && Math.Abs(a.Error) > tolerance)
                    .ToList();
                if (pending.Count == 0)
                {
                    break;
                }

                foreach (HandleAdjustment adjustment in pending)
                {
                    double next;
                    if (!adjustment.HasPrevious)
                    {
                        // The first step moves the distance by the whole error. Later steps use
                        // the secant. Example: distance 0 with error 2 cm sets 2; a new error of
                        // 0.5 gives slope (0.5 − 2) / 2 = −0.75, so next = 2 − 0.5 / (−0.75) ≈
                        // 2.67.
                        next = adjustment.Distance + adjustment.Error;
                    }
                    else
                    {
                        double step = adjustment.Distance - adjustment.PreviousDistance;
                        double slope = Math.Abs(step) > 1e-9
                            ? (adjustment.Error - adjustment.PreviousError) / step
                            : 0.0;
                        // A slope below 0.2 in size, or a slope of 0 from a zero step, means the
                        // tip barely follows the constraint. The end stops rather than taking a
                        // huge jump.
                        if (double.IsNaN(slope) || Math.Abs(slope) < 0.2)
                        {
                            adjustment.Stuck = true;
                            continue;
                        }

                        next = adjustment.Distance - adjustment.Error / slope;
                    }

                    // Only a distance that was actually set moves the history forward. A failed
                    // set stops the end with its history unchanged.
                    if (!TrySetDistance(adjustment, next))
                    {
                        adjustment.Stuck = true;
                        continue;
                    }

                    adjustment.PreviousDistance = adjustment.Distance;
                    adjustment.PreviousError = adjustment.Error;
                    adjustment.HasPrevious = true;
                    adjustment.Distance = next;
                }

                // One regenerate per pass serves every end, and only the ends still free are
                // measured again.
                _doc.Regenerate();
                RemeasureErrors(pending.Where(a => !a.Stuck).ToList(), frame);
            }

            // Counts every end whose last error is within tolerance, including ends that had
            // stopped.
            result.HookEndsAligned = adjustments.Count(a => Math.Abs(a.Error) <= tolerance);
        }

        private void RemeasureErrors(List<HandleAdjustment> adjustments, SlabFrame frame)
        {
            // An end whose bar is gone, or that can no longer be measured, is marked stuck and
            // keeps its old error.
            foreach (HandleAdjustment adjustment in adjustments)
            {
                if (_doc.GetElement(adjustment.Id) is Rebar rebar)
                {
                    double? error = MeasureTipError(rebar, frame, adjustment.Run, adjustment.End);
                    if (error.HasValue)
                    {
                        adjustment.Error = error.Value;
                        continue;
                    }
                }

                adjustment.Stuck = true;
            }
        }

        /// <summary>尾端實際位置與計算位置沿筋向外的差（正＝還要往外）。</summary>
        private static double? MeasureTipError(Rebar rebar, SlabFrame frame, SlabBarRun run, int end)
        {
            if (run.Hook == null)
            {
                return null;
            }

            HookProfile? profile = MeasureHook(rebar, frame, run, end);
            if (!profile.HasValue)
            {
                return null;
            }

            // The result is (measured − computed) × direction, so the sign follows the same
            // outward convention at both ends.
            int direction = end == 0 ? -1 : 1;
            double position = end == 0 ? run.Start : run.End;
            (double tipSpan, _) = run.Hook.Tip(position, run.Depth, direction, run.HookSense);
            return (profile.Value.TipSpan - tipSpan) * direction;
        }

        private static XYZ TipPoint(SlabFrame frame, SlabBarRun run, int end)
        {
            int direction = end == 0 ? -1 : 1;
            // The computed tip is placed at run.Offset and run.Depth with the span as the first
            // coordinate. This matches the along-span runs that AlignHookEnds passes in. It serves
            // only as the origin for the face search.
            double position = end == 0 ? run.Start : run.End;
            (double tipSpan, _) = run.Hook.Tip(position, run.Depth, direction, run.HookSense);
            return frame.Point(tipSpan, run.Offset, run.Depth);
        }

        private static XYZ TipDirection(SlabFrame frame, SlabBarRun run, int end)
        {
            // frame.U at end 1 and its negation at end 0: the outward direction for the face
            // search.
            return end != 0 ? frame.U : frame.U.Negate();
        }

        private static RebarConstrainedHandle? FindHandle(RebarConstraintsManager manager, int end)
        {
            // Returns the first handle of the matching start or end type, or null if there is
            // none.
            RebarHandleType type = end == 0 ? RebarHandleType.StartOfBar : RebarHandleType.EndOfBar;
            foreach (RebarConstrainedHandle handle in manager.GetAllHandles())
            {
                if (handle.GetHandleType() == type)
                {
                    return handle;
                }
            }

            return null;
        }

        /// <summary>在候選約束中找出尾端沿筋向外最近的保護層約束。</summary>
        private static RebarConstraint? FindCoverConstraint(
            RebarConstraintsManager manager,
            RebarConstrainedHandle handle,
            IEnumerable<ElementId> targets,
            XYZ tip,
            XYZ direction)
        {
            RebarConstraint? best = null;
            double bestDistance = double.MaxValue;
            // Targets are deduplicated by id value, so a repeated element is queried only once.
            var seen = new HashSet<long>();

            foreach (ElementId target in targets)
            {
                if (!seen.Add(target.Value))
                {
                    continue;
                }

                IList<RebarConstraint> candidates;
                try
                {
                    // A target that throws while listing candidates is skipped.
                    candidates = manager.GetConstraintCandidatesForHandle(handle, target);
                }
                catch (ApplicationException)
                {
                    continue;
                }

                foreach (RebarConstraint candidate in candidates)
                {
                    // Only cover constraints count. The smallest DistanceAlong wins, and on a tie
                    // the earlier one stays.
                    if (!candidate.IsToCover())
                    {
                        continue;
                    }

                    double? distance = DistanceAlong(candidate, tip, direction);
                    if (distance.HasValue && distance.Value < bestDistance)
                    {
                        best = candidate;
                        bestDistance = distance.Value;
                    }
                }
            }

            return best;
        }

        /// <summary>從尾端沿筋向外到約束目標面的距離；面不朝外或打不到面時為 <c>null</c>。</summary>
        private static double? DistanceAlong(RebarConstraint constraint, XYZ point, XYZ direction)
        {
            try
            {
                // Revit fills the transform for the target face. Only planar faces are handled.
                Transform transform = Transform.Identity;
                if (!(constraint.GetTargetHostFaceAndTransform(0, transform) is PlanarFace face))
                {
                    return null;
                }

                XYZ normal = transform.OfVector(face.FaceNormal).Normalize();
                // The face must point within about 25.8° of the outward direction (cosine 0.9).
                double facing = normal.DotProduct(direction);
                if (facing < 0.9)
                {
                    return null;
                }

                // Signed distance from the tip to the face plane, measured along the face normal.
                // A tip up to 0.5 cm beyond the plane is still accepted.
                double distance = (transform.OfPoint(face.Origin) - point).DotProduct(normal);
                if (distance < -Units.CmToFeet(0.5))
                {
                    return null;
                }

                // Dividing by facing turns the normal distance into a distance along the ray;
                // example: 0.9 at facing 0.9 travels 1.0. The hit is projected in the face's own
                // coordinates and must land on the face. The value returned is still the normal
                // distance.
                XYZ hit = point + direction * (distance / facing);
                IntersectionResult projection = face.Project(transform.Inverse.OfPoint(hit));
                if (projection == null
                    || projection.Distance > Units.CmToFeet(0.5)
                    || !face.IsInside(projection.UVPoint))
                {
                    return null;
                }

                return distance;
            }
            catch (ApplicationException)
            {
                return null;
            }
        }

        private static bool IsAdjustable(RebarConstraint constraint)
        {
            // These are the only two constraint kinds that CurrentDistance and TrySetDistance can
            // read and write.
            return constraint.IsToCover() || constraint.IsFixedDistanceToHostFace();
        }

        private static double CurrentDistance(RebarConstraint constraint)
        {
            // Reads whichever distance matches the constraint kind, so it pairs with the setter
            // chosen in TrySetDistance.
            return constraint.IsToCover()
                ? constraint.GetDistanceToTargetCover()
                : constraint.GetDistanceToTargetHostFace();
        }

        private bool TrySetDistance(HandleAdjustment adjustment, double distance)
        {
            try
            {
                // The bar, its handle and its current constraint are fetched fresh on every call.
                // Any missing piece or Revit exception returns false.
                if (!(_doc.GetElement(adjustment.Id) is Rebar rebar))
                {
                    return false;
                }

                RebarConstraintsManager manager = rebar.GetRebarConstraintsManager();
                RebarConstrainedHandle? handle = FindHandle(manager, adjustment.End);
                RebarConstraint? constraint = handle == null ? null : manager.GetCurrentConstraintOnHandle(handle);
                if (handle == null || constraint == null || !IsAdjustable(constraint))
                {
                    return false;
                }

                if (constraint.IsToCover())
                {
                    constraint.SetDistanceToTargetCover(distance);
                }
                else
                {
                    constraint.SetDistanceToTargetHostFace(distance);
                }

                // After the distance changes, the constraint is set again as the handle's
                // preferred one.
                SetPreferred(manager, handle, constraint);
                return true;
            }
            catch (ApplicationException)
            {
                return false;
            }
        }

        private static void SetPreferred(
            RebarConstraintsManager manager,
            RebarConstrainedHandle handle,
            RebarConstraint constraint)
        {
            // The handle keeps this constraint as its preferred one.
            manager.SetPreferredConstraintForHandle(handle, constraint);
        }

        /// <summary>
        /// 已建好的筋在某一端量到的牛腿。
        /// </summary>
        private readonly struct HookProfile
        {
            public HookProfile(double rise, double tipSpan, double lowest, double highest)
            {
                Rise = rise;
                TipSpan = tipSpan;
                Lowest = lowest;
                Highest = highest;
            }

            /// <summary>尾端相對直段的深度差。</summary>
            public double Rise { get; }

            /// <summary>尾端沿筋向的座標。</summary>
            public double TipSpan { get; }

            /// <summary>尾巴最低的深度（含半個筋徑）。</summary>
            public double Lowest { get; }

            /// <summary>尾巴最高的深度（含半個筋徑）。</summary>
            public double Highest { get; }
        }

        /// <summary>
        /// 一個要對齊的牛腿端點與它的迭代狀態。
        /// </summary>
        private sealed class HandleAdjustment
        {
            public HandleAdjustment(ElementId id, SlabBarRun run, int end, double error)
            {
                Id = id;
                Run = run;
                End = end;
                Error = error;
            }

            /// <summary>
            /// The bar is looked up again by this id on every step.
            /// </summary>
            public ElementId Id { get; }

            public SlabBarRun Run { get; }

            /// <summary>0＝起點端，1＝終點端。</summary>
            public int End { get; }

            /// <summary>目前量到的尾端誤差。</summary>
            public double Error { get; set; }

            /// <summary>目前設定在約束上的距離。</summary>
            public double Distance { get; set; }

            /// <summary>
            /// Error from the previous secant step; only meaningful when HasPrevious is set.
            /// </summary>
            public double PreviousError { get; set; }

            /// <summary>
            /// Distance from the previous secant step; also valid only when HasPrevious is set.
            /// </summary>
            public double PreviousDistance { get; set; }

            /// <summary>
            /// False until one distance has been set, so the first step uses Error directly.
            /// </summary>
            public bool HasPrevious { get; set; }

            /// <summary>無法再調整。</summary>
            public bool Stuck { get; set; }
        }

        private static IEnumerable<int> WithKeystoneTransition(SlabBarRun run)
        {
            // Yields 0 for the start end and 1 for the end end, by the run's flags. A run with
            // both flags yields 0 then 1; a run with neither yields nothing.
            if (run.HookAtStart) yield return 0;
            if (run.HookAtEnd) yield return 1;
        }

        private static void ApplyOptions(Rebar rebar, SlabRebarOptions options, View3D? view)
        {
            // View templates are skipped, and a Revit exception here is ignored.
            if (view != null && !view.IsTemplate)
            {
                try
                {
                    rebar.SetUnobscuredInView(view, options.UnobscuredInView);
                }
                catch (ApplicationException)
                {
                }
            }

            // Without a partition name the parameter is left as it is.
            if (string.IsNullOrWhiteSpace(options.PartitionName))
            {
                return;
            }

            // The parameter is found by name and written only if it exists, is writable and stores
            // a string.
            Parameter partition = rebar.LookupParameter("分區");
            if (partition != null && !partition.IsReadOnly && partition.StorageType == StorageType.String)
            {
                partition.Set(options.PartitionName);
            }
        }
    }
}
