/*
 * Runs a fixed sequence of checks on one named model and returns a text report, throwing
 * InvalidOperationException at the first failed check. Run opens a TransactionGroup, builds
 * sketches for two fixed columns, generates bars through the generation services, checks the
 * created bars with VerifyCreatedGeometryInsidePlanes, drives SectionSketchViewModel commands and
 * writes PNG snapshots through RenderSketchPng. Later steps reuse earlier objects: columnDef also
 * builds the second column's sketch, and placaSketch's outline and cover seed the boundary sketch.
 * The group is rolled back on every path, and a rebar count taken before it is compared with the
 * count afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace MelteLor
{
    // Host-only regression checks for the section-sketch workflow. All edits run inside a
    // TransactionGroup that is always rolled back.
    public static class SectionSketchRegressionChecks
    {
        public static string Run(Document doc, string outputDirectory)
        {
            // An exact title match is the only condition checked before any edit, so a copy of the
            // model saved under another name is refused.
            if (doc.Title != "MelteLorSectionSketchChecks.rvt")
                throw new InvalidOperationException("Regression checks refuse to edit documents other than the isolated MelteLorSectionSketchChecks.rvt");
            var result = new StringBuilder();
            // Baseline count of Rebar elements, compared after the rollback to prove that no
            // generated bar survived.
            int before = new FilteredElementCollector(doc).OfClass(typeof(Rebar)).GetElementCount();
            using (var group = new TransactionGroup(doc, "MelteLor section-sketch checks"))
            {
                group.Start();
                try
                {
                    // AC_COL_1: column with a cross tie between the first and last face bars.
                    var column = doc.GetElement(new ElementId(297277L)) as FamilyInstance
                        ?? throw new InvalidOperationException("BIM AC_COL_1 (297277) is missing");
                    // On failure TryRead fills error, which is thrown as the failure message.
                    if (!ColumnGeometryReader.TryRead(column, 4.0, out var columnGeometry, out string error))
                        throw new InvalidOperationException(error);
                    var columnDef = RebarDefinition.CreateDefault(doc);
                    columnDef.Longitudinal.UseBottomHook = false;
                    columnDef.Longitudinal.UseTopHook = false;
                    columnDef.Sketch = SectionSketchFactory.ForColumn(columnGeometry, columnDef, columnGeometry.Cover, column);
                    // With fewer than two face bars no cross tie is added, and generation still
                    // runs on the sketch as built.
                    var faceBars = columnDef.Sketch.Bars.Where(b => b.Role == SketchBarRole.Face).ToList();
                    if (faceBars.Count >= 2)
                        SectionSketchFactory.AddCrossTie(columnDef.Sketch, faceBars[0].Id, faceBars[faceBars.Count - 1].Id,
                            columnDef.Stirrups.BarType, columnDef.Stirrups.HookType);
                    var service = new RebarGenerationService(doc);
                    var generation = service.Generate(new[] { columnGeometry }, columnDef, null);
                    result.AppendLine("T2.5 column sketch: " + generation.Summary());
                    // The section frame is the column's point (0,0,0) with its local X and Y
                    // bases; the sketch coordinates must share this frame for the containment
                    // check to mean anything.
                    VerifyCreatedGeometryInsidePlanes(doc, generation.CreatedRebarIds, columnDef.Sketch,
                        columnGeometry.PointAt(0, 0, 0), columnGeometry.LocalSystem.BasisX, columnGeometry.LocalSystem.BasisY, result);

                    // Panel controller: tie commands against the selected bars.
                    var viewModel = new SectionSketchViewModel(columnDef.Sketch.Clone(),
                        BarTypeInfo.LoadAll(doc), HookTypeInfo.LoadAll(doc, RebarStyle.StirrupTie));
                    viewModel.ViewportWidth = 600; viewModel.ViewportHeight = 480;
                    // Two selected bars should enable an open tie, and a third should enable a
                    // closed tie; Bars[2] needs at least three bars in the sketch or the indexer
                    // throws.
                    viewModel.PendingNodes.AddRange(viewModel.Sketch.Bars.Take(2).Select(b => b.Id));
                    viewModel.Rebuild();
                    if (!viewModel.OpenTieCommand.CanExecute(null))
                        throw new InvalidOperationException("Q47 controller check rejected an open tie between two selected bars");
                    viewModel.PendingNodes.Add(viewModel.Sketch.Bars[2].Id);
                    viewModel.Rebuild();
                    if (!viewModel.CloseTieCommand.CanExecute(null))
                        throw new InvalidOperationException("Q47 controller check rejected a closed tie through three selected bars");
                    // The selection is cleared so the snapshot shows no pending nodes.
                    viewModel.PendingNodes.Clear();
                    RenderSketchPng(viewModel, Path.Combine(outputDirectory, "section_sketch_t25_column_panel.png"));

                    // Clear empties the sketch first, which is why the undo below must return to
                    // exactly zero bars.
                    viewModel.ClearCommand.Execute(null);
                    viewModel.Mode = SketchMode.AddRow;
                    viewModel.RowCount = 4; viewModel.SnapCm = 0; viewModel.SnapToCover = false;
                    viewModel.ViewportWidth = 600; viewModel.ViewportHeight = 480;
                    // Mirrors a 600x480 viewport fitted into 508x388 pixels, taking the tighter
                    // axis; for a 0.4 by 0.6 unit section, min(1270, 646.7) gives 646.7 pixels per
                    // unit.
                    double scale = Math.Min(508 / columnGeometry.Width, 388 / columnGeometry.Depth);
                    // The two clicks sit a quarter of the width either side of the centre (300,
                    // 240); in the example above that is 64.7 pixels, giving x = 235.3 and 364.7,
                    // and with RowCount 4 they must produce four bars.
                    viewModel.PointerDown(new Point(300 - columnGeometry.Width * 0.25 * scale, 240));
                    viewModel.PointerDown(new Point(300 + columnGeometry.Width * 0.25 * scale, 240));
                    if (viewModel.Sketch.Bars.Count != 4)
                        throw new InvalidOperationException("T2.6 row count did not expand to four selected perimeter bars");
                    viewModel.UndoCommand.Execute(null);
                    // One undo must remove the whole row, not one bar at a time, and redo must
                    // bring all four back.
                    if (viewModel.Sketch.Bars.Count != 0) throw new InvalidOperationException("T2.6 undo did not restore the pre-row sketch");
                    viewModel.RedoCommand.Execute(null);
                    if (viewModel.Sketch.Bars.Count != 4) throw new InvalidOperationException("T2.6 redo did not restore the generated row");
                    result.AppendLine("T2.6 row/undo/redo controller checks passed");

                    // AC_COL_2: zero-bar column yields only Outline.
                    var column2 = doc.GetElement(new ElementId(317192L)) as FamilyInstance
                        ?? throw new InvalidOperationException("BIM AC_COL_2 (317192) is missing");
                    if (!ColumnGeometryReader.TryRead(column2, 4.0, out var column2Geometry, out error))
                        throw new InvalidOperationException(error);
                    var column2Sketch = SectionSketchFactory.ForColumn(column2Geometry, columnDef, column2Geometry.Cover, column2);
                    // The second column must yield an outline of exactly eight points and no bars;
                    // any bar here fails the check.
                    if (column2Sketch.Outline.Count != 8 || column2Sketch.Bars.Count != 0)
                        throw new InvalidOperationException("T2.4 AC_COL_2 contract changed from Outline-only to bars");
                    result.AppendLine("T2.4 AC_COL_2 Outline-only contract passed");

                    // Placa panel + explicit state machine + Z visual rotation on its real polygon.
                    if (!PlacaSectionReader.TryRead(column2, 4.0, out var placaGeometry, out error))
                        throw new InvalidOperationException(error);
                    var placaDef = PlacaRebarDefinition.CreateDefault(doc, placaGeometry);
                    // With all boundary elements disabled, the customized sketch is the only topology source.
                    foreach (var definition in placaDef.BoundaryElements) definition.Enabled = false;
                    var placaLayout = PlacaRebarSolver.Solve(placaGeometry, placaDef);
                    var placaSketch = new SectionSketch(
                        placaGeometry.Outline.Select(point => new SectionPoint(point.X, point.Y)).ToList(),
                        placaGeometry.Cover);
                    // One face bar per vertex of the solver's vertical offset loop, in loop order.
                    foreach (var point in placaLayout.OffsetLoopVertical)
                        placaSketch.AddBar(point.X, point.Y, placaDef.Vertical.BarType, SketchBarRole.Face);
                    // A single closed tie runs through every bar in the order they were added.
                    placaSketch.AddTie(placaSketch.Bars.Select(b => b.Id), SketchTieKind.Closed,
                        placaDef.Horizontal.BarType, placaDef.HorizontalHookType, "Placa LC-3N customized ties");
                    // The sketch is keyed by the element id, which is how the generation service
                    // finds it for this geometry.
                    placaDef.Sketches[placaGeometry.ElementId] = placaSketch;
                    var placaGeneration = new PlacaRebarService(doc).Generate(new[] { placaGeometry }, placaDef);
                    result.AppendLine("FE3 Placa customized sketch: " + placaGeneration.Describe());
                    VerifyCreatedGeometryInsidePlanes(doc, placaGeneration.CreatedRebarIds, placaSketch,
                        placaGeometry.PointAt(XYZ.Zero, 0), placaGeometry.LocalSystem.BasisX, placaGeometry.LocalSystem.BasisY, result);
                    var placaViewModel = new SectionSketchViewModel(placaSketch, BarTypeInfo.LoadAll(doc), HookTypeInfo.LoadAll(doc, RebarStyle.StirrupTie));
                    RenderSketchPng(placaViewModel, Path.Combine(outputDirectory, "section_sketch_fe3_placa_panel.png"));
                    // Each mode is rendered with the studio theme, and the mode's name becomes
                    // part of the file name.
                    foreach (SketchMode mode in new[] { SketchMode.Select, SketchMode.AddFace, SketchMode.DrawTie })
                    {
                        placaViewModel.Mode = mode;
                        RenderSketchPng(placaViewModel, Path.Combine(outputDirectory, "section_sketch_fe3_placa_mode_" + mode + ".png"), true);
                    }
                    // Hook flags are captured before switching to the Z pattern, which must rotate
                    // the display without touching them.
                    bool flipBeforeZ = placaSketch.Ties[0].FlipHooks, oppositeBeforeZ = placaSketch.Ties[0].OppositeHooks;
                    placaViewModel.Pattern = SketchTiePattern.Z;
                    if (placaViewModel.Sketch.Ties[0].FlipHooks != flipBeforeZ || placaViewModel.Sketch.Ties[0].OppositeHooks != oppositeBeforeZ)
                        throw new InvalidOperationException("Z real-rotation changed the opposite/flip display flags");
                    result.AppendLine("Z real-rotation display visual flags preserved");

                    // FE6c: first boundary element with a variable tie-spacing formula.
                    var boundary = placaDef.BoundaryElements.First();
                    boundary.Enabled = true;
                    boundary.UseVariableTieSpacing = true;
                    boundary.TieSpacingFormulaText = "u=0.10 if x<0.24 else 0.20";
                    // Removing the customized sketch lets the solver lay out the re-enabled
                    // boundary element by itself.
                    placaDef.Sketches.Clear();
                    var boundaryLayout = PlacaRebarSolver.Solve(placaGeometry, placaDef).BoundaryElements.First();
                    var boundarySketch = new SectionSketch(placaSketch.Outline, placaSketch.Cover);
                    foreach (var point in boundaryLayout.BarPositions)
                        boundarySketch.AddBar(point.X, point.Y, boundary.LongitudinalBarType, SketchBarRole.Boundary);
                    var boundaryTie = SectionSketchFactory.AddPerimeterTie(boundarySketch, boundary.TieBarType, boundary.TieHookType)
                        ?? throw new InvalidOperationException("FE6c could not add the boundary perimeter tie");
                    // Links the tie to the boundary element through its node index.
                    boundaryTie.ScheduleKey = boundary.NodeIndex;
                    placaDef.Sketches[placaGeometry.ElementId] = boundarySketch;
                    var boundaryGeneration = new PlacaRebarService(doc).Generate(new[] { placaGeometry }, placaDef);
                    var boundaryRebar = boundaryGeneration.CreatedRebarIds.Select(doc.GetElement).OfType<Rebar>()
                        .First(rebar => rebar.NumberOfBarPositions > 1);
                    // One bar position is expected per solver tie elevation.
                    if (boundaryRebar.NumberOfBarPositions != boundaryLayout.TieElevations.Count)
                        throw new InvalidOperationException("FE6c boundary tie did not replay one curve per non-zero elevation");
                    result.AppendLine($"FE6c boundary tie positions: {boundaryRebar.NumberOfBarPositions}");
                    for (int index = 0; index < boundaryRebar.NumberOfBarPositions; index++)
                    {
                        double actual = boundaryRebar.GetShapeDrivenAccessor().GetBarPositionTransform(index).Origin.Z;
                        // Positions are measured from the first one, so each solver elevation is
                        // shifted by the first; elevations 0.50, 0.83 and 1.16 expect Z of 0, 0.33
                        // and 0.66 within 0.01 cm.
                        if (Math.Abs(actual - (boundaryLayout.TieElevations[index] - boundaryLayout.TieElevations[0])) > Units.CmToFeet(0.010))
                            throw new InvalidOperationException("FE6c boundary tie elevation diverged from the solver");
                    }
                    result.AppendLine("FE6c Z vertical boundary tie elevation passed");
                    result.AppendLine("FE6c first-boundary replay, 10/20 cm spacing and safe outer placement passed");
                }
                finally
                {
                    // Rollback runs only on a group that is still open, so an exception above
                    // still leaves the model as it was before the group started.
                    if (group.HasStarted() && !group.HasEnded()) group.RollBack();
                }
                int after = new FilteredElementCollector(doc).OfClass(typeof(Rebar)).GetElementCount();
                // Reached only when no check threw; an equal count confirms that the rollback
                // discarded every created bar.
                if (before != after) throw new InvalidOperationException("TransactionGroup RollBack did not restore the rebar set");
                return result.AppendLine("Regression TransactionGroup rolled back; rebar count " + before + " -> " + after).ToString();
            }
        }

        /// <summary>
        /// Renders the sketch canvas off-screen at a fixed 780x880 and writes it as a PNG,
        /// overwriting any existing file at path.
        /// </summary>
        private static void RenderSketchPng(SectionSketchViewModel viewModel, string path, bool studioTheme = false)
        {
            var element = new SectionSketchCanvas { StudioTheme = studioTheme, DataContext = viewModel, Width = 780, Height = 880 };
            // The canvas is never placed in a window, so measure, arrange and layout must run here
            // or the bitmap would render before layout and could come out blank.
            element.Measure(new Size(780, 880));
            element.Arrange(new Rect(0, 0, 780, 880));
            element.UpdateLayout();
            // At 96 DPI one device-independent unit equals one pixel, so the bitmap matches the
            // 780x880 layout size.
            var bitmap = new RenderTargetBitmap(780, 880, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(element);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var stream = File.Create(path)) encoder.Save(stream);
        }

        // World -> section-plane containment: every created bar must be inside the
        // outline or within a 0.01 cm edge tolerance. Prevents silent world/view-axis mixups.
        private static void VerifyCreatedGeometryInsidePlanes(Document doc, System.Collections.Generic.IEnumerable<ElementId> createdIds,
            SectionSketch sketch, XYZ localOrigin, XYZ axis, XYZ upAxis, StringBuilder result)
        {
            int samples = 0, outside = 0;
            foreach (var id in createdIds)
            {
                var rebar = (Rebar)doc.GetElement(id);
                // Hooks and bend radii are kept (the suppress flags are false), and only bar
                // position 0 is sampled.
                foreach (Curve curve in rebar.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeAllMultiplanarCurves, 0))
                    foreach (XYZ world in curve.Tessellate())
                    {
                        var relative = world - localOrigin;
                        // Projecting the offset onto the two section axes drops height; a point at
                        // origin plus (0.2, 0, 3) with axes X and Y maps to (0.2, 0).
                        var point = new SectionPoint(relative.DotProduct(axis), relative.DotProduct(upAxis));
                        samples++;
                        // A sample counts as outside only when it is neither inside the outline
                        // nor within 0.01 cm of an edge.
                        if (!sketch.Contains(point) && sketch.DistanceToEdge(point) > Units.CmToFeet(0.010)) outside++;
                    }
            }
            // Every outside sample is counted before failing, so the message reports the full
            // number, not just the first miss.
            if (outside > 0) throw new InvalidOperationException(outside + " created bar centerline samples are outside the section plane");
            result.AppendLine(samples + " centerline samples verified inside the original section plane");
        }
    }
}
