/*
 * Builds Revit rebar from a section sketch. Generate first rejects a sketch with blocking
 * problems, then makes one straight bar per sketch bar from the bottom to the top elevation, then
 * one tie element per sketch tie and stirrup run. Sketch points become model points through the
 * base frame shifted to each elevation, and tie curves and hook orientations come from
 * SectionSketchGeometry. Every created element has its view setting and partition applied and is
 * recorded in the result; anything that cannot be built becomes a warning instead of stopping the
 * run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace MelteLor
{
    /// <summary>Turns a <see cref="SectionSketch"/> into Revit reinforcement:
    /// one bar per sketch bar along the member, and ties following the path
    /// the sketch draws at each run along the member.</summary>
    public sealed class SectionSketchRebarService
    {
        /// <summary>
        /// Smallest height difference accepted as a real member height; anything less counts as
        /// zero.
        /// </summary>
        private const double Tolerance = 1e-9;

        private readonly Document _doc;

        public SectionSketchRebarService(Document document)
        {
            _doc = document ?? throw new ArgumentNullException(nameof(document));
        }

        /// <param name="host">The structural element being reinforced.</param>
        /// <param name="sketch">What to build, in the member plane.</param>
        /// <param name="baseFrame">The frame at the start of the segment being
        /// placed, whose normal is the direction of travel.</param>
        /// <param name="bottomElevation">Where the longitudinal bars start.</param>
        /// <param name="topElevation">Where they end.</param>
        /// <param name="runs">Where ties sit along the member.</param>
        /// <param name="options">Hooks and how the created bars are finished.</param>
        /// <param name="view">A view in which the created bars are set
        /// unobscured or not, as the options say; templates are skipped.</param>
        public SectionSketchResult Generate(Element host, SectionSketch sketch, SectionFrame baseFrame,
            double bottomElevation, double topElevation, IReadOnlyList<StirrupRun> runs,
            SectionSketchOptions options, View3D? view = null)
        {
            if (host == null) throw new ArgumentNullException(nameof(host));
            if (sketch == null) throw new ArgumentNullException(nameof(sketch));
            if (baseFrame == null) throw new ArgumentNullException(nameof(baseFrame));
            if (options == null) throw new ArgumentNullException(nameof(options));

            var result = new SectionSketchResult();

            // All checks run before anything is created, so a rejected sketch leaves the document
            // unchanged.
            var problems = SectionSketchGeometry.ValidateBlocking(sketch).ToList();
            // Without longitudinal bars, messages starting with this prefix are dropped so they no
            // longer block the ties.
            if (!options.CreateLongitudinal)
                problems = problems.Where(p => !p.StartsWith("Barras ao longo", StringComparison.Ordinal)).ToList();
            if (problems.Count > 0)
                throw new InvalidOperationException(string.Join(Environment.NewLine, problems));

            if (options.CreateLongitudinal)
                CreateLongitudinalBars(host, sketch, baseFrame, bottomElevation, topElevation,
                    options, view, result);

            // A null runs list counts as empty, which with ties present gives a warning rather
            // than an error.
            CreateTies(host, sketch, baseFrame, runs ?? Array.Empty<StirrupRun>(), options, view, result);
            return result;
        }

        private void CreateLongitudinalBars(Element host, SectionSketch sketch, SectionFrame baseFrame,
            double bottomElevation, double topElevation, SectionSketchOptions options,
            View3D? view, SectionSketchResult result)
        {
            // A top at or below the bottom also lands here.
            if (topElevation - bottomElevation <= Tolerance)
            {
                result.Warnings.Add("O elemento tem altura nula; as barras longitudinais não foram criadas.");
                return;
            }

            // Each bar starts at its sketch point in the frame shifted by the bottom elevation and
            // ends the member height further along the normal; for example, bottom 2 and top 12
            // give bars 10 long.
            var startFrame = baseFrame.AtOffset(bottomElevation);
            double length = topElevation - bottomElevation;

            foreach (var bar in sketch.Bars)
            {
                // Bars with no type are skipped without a warning, so LongitudinalBars can be
                // lower than the bar count.
                if (bar.BarType == null) continue;

                var start = startFrame.Point(bar.Position);
                var end = start + startFrame.Normal * length;
                IList<Curve> curves = new List<Curve> { Line.CreateBound(start, end) };

                using (var terms = new BarTerminationsData(_doc))
                {
                    // Each end is resolved on its own, so a hook of the wrong style warns once per
                    // end for every bar.
                    terms.HookTypeIdAtStart = ResolveHook(options.StartHook, RebarStyle.Standard,
                        $"barra longitudinal {bar.Id}", result);
                    terms.HookTypeIdAtEnd = ResolveHook(options.EndHook, RebarStyle.Standard,
                        $"barra longitudinal {bar.Id}", result);

                    var rebar = RebarFactory.CreateRebar(_doc,
                        RebarStyle.Standard, bar.BarType!, host,
                        startFrame.U, curves, terms, true, true);

                    if (rebar == null)
                    {
                        result.Warnings.Add($"A barra longitudinal {bar.Id} não foi criada.");
                        continue;
                    }
                    // Shape-driven bars are set to a single layout so each sketch bar yields one
                    // bar rather than a set.
                    if (rebar.IsRebarShapeDriven())
                    {
                        rebar.GetShapeDrivenAccessor().SetLayoutAsSingle();
                    }
                    Finish(rebar, options, view);
                    result.CreatedRebarIds.Add(rebar.Id);
                    result.LongitudinalBars++;
                }
            }
        }

        private void CreateTies(Element host, SectionSketch sketch, SectionFrame baseFrame,
            IReadOnlyList<StirrupRun> runs, SectionSketchOptions options, View3D? view,
            SectionSketchResult result)
        {
            if (sketch.Ties.Count == 0) return;
            if (runs.Count == 0)
            {
                result.Warnings.Add("Há estribos no esboço, mas nenhum trecho do elemento para recebê-los.");
                return;
            }

            foreach (var tie in sketch.Ties)
            {
                if (tie.BarType == null) continue;

                // One shape per run, placed at the run's own elevation.
                foreach (var run in runs)
                {
                    if (run.Count <= 0) continue;

                    // Curves are rebuilt for each run at its own start elevation, so a shape
                    // problem is reported once per run.
                    var frame = baseFrame.AtOffset(run.StartElevation);
                    var curves = SectionSketchGeometry.BuildCurves(sketch, tie, frame,
                        out string shapeProblem);
                    if (curves == null)
                    {
                        result.Warnings.Add(
                            $"O estribo {TieName(tie)} no trecho {run.Label} não foi criado: {shapeProblem}");
                        continue;
                    }

                    // Resolved inside the run loop, so a hook of the wrong style warns once per
                    // run.
                    var hook = ResolveHook(tie.HookType, RebarStyle.StirrupTie,
                        $"estribo {TieName(tie)}", result);

                    var rebar = TryCreateTie(host, sketch, tie, frame, curves, hook);
                    if (rebar == null)
                    {
                        result.Warnings.Add($"O estribo {TieName(tie)} no trecho {run.Label} não foi criado.");
                        continue;
                    }

                    // A free-form bar cannot take a set layout, so it stays one piece and counts
                    // as one set of one.
                    if (!rebar.IsRebarShapeDriven())
                    {
                        result.Warnings.Add(
                            $"O estribo {TieName(tie)} no trecho {run.Label} não segue uma forma; ficou como peça única.");
                        result.CreatedRebarIds.Add(rebar.Id);
                        result.TieSets++;
                        result.TiePieces++;
                        continue;
                    }

                    var accessor = rebar.GetShapeDrivenAccessor();
                    if (options.ApplyTieLayout != null)
                    {
                        // Replaced for each tie and run so it captures the current tie and hook; a
                        // custom layout calling it gets this tie rebuilt at another run's
                        // elevation, or null when the shape or creation fails. It remains on the
                        // options after Generate returns.
                        options.CreateTieAt = other =>
                        {
                            var otherFrame = baseFrame.AtOffset(other.StartElevation);
                            var otherCurves = SectionSketchGeometry.BuildCurves(sketch, tie, otherFrame, out _);
                            return otherCurves == null
                                ? null
                                : TryCreateTie(host, sketch, tie, otherFrame, otherCurves, hook);
                        };

                        // Copies already listed are remembered, so only those added by this call
                        // are finished and counted; the service never clears the list.
                        int firstCopy = options.TieLayoutCopies.Count;
                        options.ApplyTieLayout(rebar);
                        Finish(rebar, options, view);
                        result.CreatedRebarIds.Add(rebar.Id);
                        result.TieSets++;
                        // The layout may change the number of positions, so it is read back from
                        // the element.
                        result.TiePieces += rebar.NumberOfBarPositions;

                        for (int i = firstCopy; i < options.TieLayoutCopies.Count; i++)
                        {
                            var copy = options.TieLayoutCopies[i];
                            Finish(copy, options, view);
                            result.CreatedRebarIds.Add(copy.Id);
                            result.TiePieces += copy.NumberOfBarPositions;
                        }
                    }
                    else
                    {
                        // One tie needs no spacing. Example: Count 5 with Spacing 0.5 gives five
                        // ties and four gaps, 2.0 from first to last.
                        if (run.Count == 1)
                        {
                            accessor.SetLayoutAsSingle();
                        }
                        else
                        {
                            accessor.SetLayoutAsNumberWithSpacing(run.Count, run.Spacing, true, true, true);
                        }
                        Finish(rebar, options, view);
                        result.CreatedRebarIds.Add(rebar.Id);
                        result.TieSets++;
                        result.TiePieces += run.Count;
                    }
                }
            }
        }

        private static string TieName(SketchTie tie)
        {
            if (!string.IsNullOrWhiteSpace(tie.Label)) return tie.Label;
            return tie.Id.ToString();
        }

        /// <summary>The hook's id, or the invalid id when there is no hook or
        /// its style does not match the bar's, which is reported as a warning.</summary>
        private static ElementId ResolveHook(RebarHookType? hook, RebarStyle style, string owner,
            SectionSketchResult result)
        {
            if (hook == null) return ElementId.InvalidElementId;
            // Longitudinal bars ask for the standard style and ties for the stirrup-tie style; a
            // mismatch is reported and the bar is made without a hook.
            if (hook.Style != style)
            {
                result.Warnings.Add(string.Format(
                    "O gancho {0} tem o estilo {1} e não serve para {2}; foi ignorado.",
                    hook.Name, hook.Style, owner));
                return ElementId.InvalidElementId;
            }
            return hook.Id;
        }

        /// <summary>Returns null when Revit could not create the tie.</summary>
        private Rebar? TryCreateTie(Element host, SectionSketch sketch, SketchTie tie,
            SectionFrame frame, IList<Curve> curves, ElementId hook)
        {
            // The same hook type goes on both ends, but each end gets its own orientation from the
            // sketch geometry.
            var (orient0, orient1) = SectionSketchGeometry.HooksFor(sketch, tie, curves, frame);

            using (var terms = new BarTerminationsData(_doc))
            {
                terms.HookTypeIdAtStart = hook;
                terms.HookTypeIdAtEnd = hook;
                terms.TerminationOrientationAtStart = orient0;
                terms.TerminationOrientationAtEnd = orient1;

                // Ties take the frame normal as their plane normal, while longitudinal bars take
                // the frame's U direction; both flags let Revit reuse a matching shape or create
                // one.
                return RebarFactory.CreateRebar(_doc,
                    RebarStyle.StirrupTie, tie.BarType!, host,
                    frame.Normal, curves, terms, true, true);
            }
        }

        private static void Finish(Rebar rebar, SectionSketchOptions options, View3D? view)
        {
            // A view that rejects the setting throws a Revit exception, which is swallowed so
            // finishing never fails on visibility.
            if (view != null && !view.IsTemplate)
            {
                try
                {
                    rebar.SetUnobscuredInView(view, options.UnobscuredInView);
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException)
                {
                    // Views that do not accept the setting are left as they are.
                }
            }

            if (string.IsNullOrWhiteSpace(options.PartitionName)) return;

            // Set only when the parameter exists, is writable and holds text; otherwise nothing
            // happens and no warning is given.
            var partition = rebar.LookupParameter("Partition");
            if (partition != null && !partition.IsReadOnly && partition.StorageType == StorageType.String)
            {
                partition.Set(options.PartitionName);
            }
        }
    }
}
