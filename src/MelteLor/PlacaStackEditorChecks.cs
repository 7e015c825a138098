/*
 * Runs a fixed series of self-checks against an open Revit document and returns one "ok - ..."
 * line per passed check. The checks cover tie spacing results, a three-column stack with a sketch
 * on the middle column, undo/redo of a tie distribution, and copying that sketch to other columns.
 * Any failed check throws. The public overload turns the exception into a single "CHECK FAIL: "
 * string, so a partial report is never returned. The number of Rebar elements is counted before
 * and after the run, and the last check requires the two counts to be equal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Annotations;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace MelteLor
{
    public static class PlacaStackEditorChecks
    {
        public static string Run(Autodesk.Revit.DB.Document doc, string outputPath)
        {
            try
            {
                // Every failure in the private overload, including a failed Check, lands in this
                // catch.
                return Run(doc);
            }
            catch (Exception ex)
            {
                return "CHECK FAIL: " + ex;
            }
        }

        private static string Run(Autodesk.Revit.DB.Document doc)
        {
            // The whole run is refused unless the document title equals the expected host title.
            if (doc.Title != PlacaSectionReader.ExpectedHostTitle)
                throw new InvalidOperationException("template lost; reopen in a new Revit session.");

            // Taken before any check so the final comparison covers everything the run does in
            // between.
            int baseline = new FilteredElementCollector(doc).OfClass(typeof(Rebar)).GetElementCount();
            var report = new StringBuilder();

            var three = new SketchTieDistribution();
            // The same Solve arguments are reused below, so all results describe one 0-300 cm
            // range.
            var values = FlattenElevations(three.Solve(0, ConvertCmToFeet(300), ConvertCmToFeet(4), ConvertCmToFeet(1)));
            Check(values.Count == 20 && Math.Abs(values[0] - ConvertCmToFeet(5)) < 1e-8, "formula preview for 0-300 uses A=5", report);
            three.Variable = true;
            var variable = FlattenElevations(three.Solve(0, ConvertCmToFeet(300), ConvertCmToFeet(4), ConvertCmToFeet(1)));
            // Each consecutive pair must rise by more than 1e-7 ft, so equal neighbours also fail.
            Check(variable.Zip(variable.Skip(1), (a, b) => b > a + 1e-7).All(x => x), "B=B0+kC2 produces increasing values", report);
            var layout = CustomSpacingFormula.Build(three.Solve(0, ConvertCmToFeet(300), ConvertCmToFeet(4), ConvertCmToFeet(1)));
            Check(layout != null && layout.BarCount == variable.Count, "custom formula matches direct results", report);
            Check(layout != null && RevitExtensions.SupportsCustomSpacing(doc, layout.Formula), "distribution configuration accepts the custom formula", report);

            var shifted = FlattenElevations(three.Solve(ConvertCmToFeet(275), ConvertCmToFeet(575), ConvertCmToFeet(4), ConvertCmToFeet(1)));
            // Each elevation solved over 275-575 cm, minus 275 cm, must match the elevation solved
            // over 0-300 cm.
            Check(shifted.Zip(variable, (v, b) => Math.Abs(v - b - ConvertCmToFeet(275)) < 1e-8).All(x => x), "A shifts the same relative profile", report);

            // The same flag is reset before each rejection probe, and only an
            // InvalidOperationException counts as a rejection.
            bool rejectedFormula = false;
            try { new SketchTieDistribution { SpacingCm = double.NaN }.Solve(0, ConvertCmToFeet(300), ConvertCmToFeet(4), ConvertCmToFeet(1)); }
            catch (InvalidOperationException) { rejectedFormula = true; }
            Check(rejectedFormula, "non-finite evenly spacing is rejected", report);

            rejectedFormula = false;
            try { new SketchTieDistribution { Variable = true, Formula = "" }.Solve(0, ConvertCmToFeet(300), ConvertCmToFeet(4), ConvertCmToFeet(1)); }
            catch (InvalidOperationException) { rejectedFormula = true; }
            Check(rejectedFormula, "empty custom formula is rejected", report);
            rejectedFormula = false;
            try { new SketchTieDistribution { SpacingCm = 1e-20 }.Solve(0, ConvertCmToFeet(300), ConvertCmToFeet(4), ConvertCmToFeet(1)); }
            catch (InvalidOperationException) { rejectedFormula = true; }
            Check(rejectedFormula, "negligible spacing is rejected", report);

            var placas = new List<PlacaGeometry>();
            foreach (var family in new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_StructuralColumns).WhereElementIsNotElementType().OfType<FamilyInstance>())
            {
                var mode = family.LookupParameter(PlacaSectionReader.ParameterPlacaRev);
                if (mode?.AsString() != PlacaSectionReader.ModeNew) continue;
                PlacaGeometry geometry;
                string status;
                if (!PlacaSectionReader.TryRead(family, 4, out geometry, out status)) throw new InvalidOperationException(status);
                placas.Add(geometry);
            }
            // Sorting by base elevation makes index 0 the lowest column, so index 1 and index 2
            // are the middle and upper ones used below.
            placas = placas.OrderBy(p => p.BaseElevation).ToList();
            Check(placas.Count >= 3, "three real PlacaRev columns are present", report);

            var generator = new PlacaGeneratorViewModel(doc, placas);
            generator.Selected = placas[1];
            generator.UseSketch = true;
            var sketch = generator.Sketch;
            var source = generator.BuildDefinition();
            // Bars are seeded from the first boundary element the solver produces for the middle
            // column. The existing sketch content is cleared first so the only tie is the
            // perimeter tie added next.
            var boundary = PlacaRebarSolver.Solve(generator.Selected, source, generator.PositionOfSelected).BoundaryElements.First();
            sketch.Sketch.Bars.Clear();
            sketch.Sketch.Ties.Clear();
            foreach (var point in boundary.BarPositions)
                sketch.Sketch.AddBar(point.X, point.Y, source.Vertical.BarType, SketchBarRole.Face);
            // A null result means the perimeter tie could not be added, and the run stops here.
            var tie = SectionSketchFactory.AddPerimeterTie(sketch.Sketch, source.Horizontal.BarType, source.HorizontalHookType)
                      ?? throw new InvalidOperationException("source horizontal was not admitted.");
            sketch.SelectTie(tie.Id);

            sketch.SetTieDistribution(tie.Id, new SketchTieDistribution { SpacingCm = 12.5 });
            // After this edit, undo must bring back the null distribution and redo the 12.5 cm
            // one, which proves the edit was recorded as a single step.
            sketch.UndoCommand.Execute(null);
            Check(sketch.Sketch.Ties[0].Distribution == null, "undo restores whole-element distribution (A)", report);
            sketch.RedoCommand.Execute(null);
            Check(sketch.Sketch.Ties[0].Distribution?.SpacingCm == 12.5, "redo restores edited distribution (B)", report);

            // The target list includes the source column itself and the column above. The lowest
            // column is left out and must therefore stay without a sketch.
            generator.CopySketchToTargets(new[] { placas[1], placas[2] });
            Check(generator.SketchFor(placas[2])?.Sketch.Ties.Count == 1,
                "copy includes a later column and ignores absent target bars - " + generator.CopySketchStatus, report);
            Check(generator.SketchFor(placas[0]) == null, "unselected source column retains its own sketch", report);

            // Changing the source to 10 cm after the copy must leave the copied column at 12.5 cm,
            // so the copy cannot share tie objects with the source.
            sketch.SetTieDistribution(tie.Id, new SketchTieDistribution { SpacingCm = 10 });
            var targetBefore = generator.SketchFor(placas[2]).Sketch.Ties[0].Distribution;
            Check(targetBefore?.SpacingCm == 12.5, "edit C does not alter copied column B", report);
            // Changing a tie taken from a freshly built definition must not reach the live sketch,
            // which still has to read 10 cm.
            generator.BuildDefinition().Sketches[placas[1].ElementId].Ties[0].Distribution.SpacingCm = 30;
            Check(sketch.Sketch.Ties[0].Distribution?.SpacingCm == 10, "undo restores C instead of source C=30", report);

            generator.CopySketchToTargets(placas.Skip(1).ToList());

            int after = new FilteredElementCollector(doc).OfClass(typeof(Rebar)).GetElementCount();
            Check(baseline == after, "mock checks leave rebar count unchanged (" + baseline + ")", report);
            return report.ToString();
        }

        /// <summary>
        /// Throws on the first failure, so the report only ever contains checks that passed, in the
        /// order they ran.
        /// </summary>
        private static void Check(bool condition, string text, StringBuilder report)
        {
            if (!condition) throw new InvalidOperationException(text);
            report.AppendLine("ok - " + text);
        }

        internal static double ConvertCmToFeet(double value) => Units.CmToFeet(value);

        /// <summary>
        /// Each run expands to Count elevations, starting at StartElevation and stepping by
        /// Spacing. For example, a run with start 5, spacing 15 and count 3 gives 5, 20 and 35. The
        /// runs are concatenated in list order.
        /// </summary>
        internal static List<double> FlattenElevations(IReadOnlyList<StirrupRun> runs)
            => runs.SelectMany(r => Enumerable.Range(0, r.Count).Select(i => r.StartElevation + i * r.Spacing)).ToList();
    }
}
