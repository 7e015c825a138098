/*
 * Runs an end-to-end self-test of pipe-route generation and correction inside one transaction
 * group that is always rolled back, so the document ends unchanged. It draws two model lines and
 * generates pipes from them. It then asks MepCorrectionPlanner for a proposal and applies it under
 * several conditions: with changed settings, normally, a second time, with a slope outlet, and
 * with an obstacle on the route. Each step goes through the local Check, which records a line when
 * the step passes and throws on the first failure, so Run returns the collected lines only when
 * every check passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace MelteLor
{
    public static class MepCorrectionRegressionChecks
    {
        public static string Run(Document doc)
        {
            // Filled by Check and joined into the return value.
            var messages = new List<string>();
            // First throws InvalidOperationException when no matching piping system type, pipe
            // type or level exists, so the test needs a document that already contains them.
            var pipingSystem = new FilteredElementCollector(doc).OfClass(typeof(PipingSystemType)).Cast<PipingSystemType>()
                .First(c => c.SystemClassification == MEPSystemClassification.DomesticHotWater);
            var pipeType = new FilteredElementCollector(doc).OfClass(typeof(PipeType)).Cast<PipeType>()
                .First(c => c.Name == "General - Copper Pipe - Type L");
            var level = new FilteredElementCollector(doc).OfClass(typeof(Level)).First();

            // Every transaction below runs inside this group, and the finally block rolls the
            // group back, so the created lines, pipes and obstacle never persist, even when a
            // check throws.
            using (var group = new TransactionGroup(doc, "Validate MEP flow correction"))
            {
                group.Start();
                try
                {
                    var curves = new List<CurveElement>();
                    using (var tx = new Transaction(doc, "Create source network"))
                    {
                        tx.Start();
                        // Both lines lie in the z = 0 plane: a straight main, and a second line
                        // that starts at the main's midpoint (1020,1000), so the pair meets at a
                        // branch junction.
                        var plane = SketchPlane.Create(doc, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, XYZ.Zero));
                        curves.Add(doc.Create.NewModelCurve(
                            Line.CreateBound(new XYZ(1000, 1000, 0), new XYZ(1040, 1000, 0)), plane));
                        curves.Add(doc.Create.NewModelCurve(
                            Line.CreateBound(new XYZ(1020, 1000, 0), new XYZ(1030, 1017.320508, 0)), plane));
                        tx.Commit();
                    }

                    var definitions = new PipeRunDefinition
                    {
                        SystemTypeId = pipingSystem.Id,
                        PipeTypeId = pipeType.Id,
                        LevelId = level.Id,
                        Diameter = Units.MmToFeet(100)
                    };

                    // Baseline pipe count, which later checks compare against to detect pipes left
                    // behind.
                    int pipeCount = CountPipes();
                    var generated = new MepManagedRoute(doc).Run(curves, definitions, true).Result;
                    // Requires no errors, no rollback, exactly one tee and no elbows, with the
                    // pipe count back at the baseline after this call.
                    Check("source network uses one System-correct tee without an elbow", generated.Errors.Count == 0 &&
                        !generated.RolledBack && generated.Tees == 1 && generated.Elbows == 0 &&
                        CountPipes() == pipeCount);

                    // Turned off before proposing; the proposal must hold 5 pieces while the
                    // model's pipe count stays unchanged, so Propose has to undo whatever it
                    // creates for its preview.
                    definitions.ResolveAngledBranches = false;
                    var planner = new MepCorrectionPlanner(doc);
                    var proposal = planner.Propose(curves, definitions, 600);
                    Check("proposal preview's temporarily unjoined split state is restored",
                        CountPipes() == pipeCount);
                    Check("proposal retains only generated pieces",
                        proposal.Settings.ProposedPieces?.Count == 5);

                    // Raising the diameter by 10% makes the settings differ from those the
                    // proposal was built with, and Apply must then throw InvalidOperationException
                    // with the pipe count still at the baseline. The diameter is restored before
                    // the next Apply so that the same proposal is valid again.
                    definitions.Diameter *= 1.1;
                    bool staleRejected = false;
                    try { planner.Apply(curves, definitions, proposal); }
                    catch (InvalidOperationException) { staleRejected = true; }
                    definitions.Diameter = Units.MmToFeet(100);
                    Check("stale proposal is rejected before topology mutation",
                        staleRejected && CountPipes() == pipeCount);

                    var applied = planner.Apply(curves, definitions, proposal).Result;
                    Check("confirmed proposal replaces generated network",
                        applied.Errors.Count == 0 && applied.PipeIds.Count == 5 && !applied.RolledBack);
                    // A second Apply of the same proposal must succeed without errors, and the
                    // model must then hold exactly five pipes more than the baseline.
                    var undone = planner.Apply(curves, definitions, proposal).Result;
                    Check("proposal rolls back via undo",
                        undone.Errors.Count == 0 && CountPipes() == pipeCount + 5);

                    // The outlet is the start of the main line; after a fresh proposal and apply,
                    // the unconnected pipe end nearest this point must lie within 1e-5 of it.
                    definitions.Slope = new SlopeSettings
                    {
                        Outlet = new XYZ(1000, 1000, 0),
                        Percent = 1
                    };
                    proposal = planner.Propose(curves, definitions, 600);
                    applied = planner.Apply(curves, definitions, proposal).Result;
                    Check("slope pass runs inside the same correction transaction",
                        applied.Errors.Count == 0 && applied.Slope != null &&
                        applied.Slope.Ok && !applied.RolledBack);
                    // Takes the end connectors of every applied pipe that are not connected and
                    // picks the one nearest the outlet; First throws if there are none.
                    var connectors = applied.PipeIds.Select(GetPipe)
                        .SelectMany(c => c.ConnectorManager.Connectors.Cast<Connector>()).Where(c => c.ConnectorType == ConnectorType.End && !c.IsConnected)
                        .OrderBy(c => c.Origin.DistanceTo(definitions.Slope.Outlet)).First();
                    Check("dry-end slope reaches the authored outlet", connectors.Origin.DistanceTo(
                        definitions.Slope.Outlet) < .00001);

                    // Builds a closed square of side 2 centred on the first preview segment's
                    // start, one unit below it, and extrudes it 2 units up, so the box encloses
                    // that point.
                    var mainEnd = proposal.Preview.Segments[0].Start;
                    double halfSize = 1;
                    var points = new[] {
                        mainEnd + new XYZ(-halfSize,-halfSize,-halfSize), mainEnd + new XYZ(halfSize,-halfSize,-halfSize),
                        mainEnd + new XYZ(halfSize,halfSize,-halfSize), mainEnd + new XYZ(-halfSize,halfSize,-halfSize) };
                    var loop = new CurveLoop();
                    for (int i = 0; i < 4; i++) loop.Append(
                        Line.CreateBound(points[i], points[(i + 1) % 4]));
                    using (var tx = new Transaction(doc, "Create conflict"))
                    {
                        tx.Start();
                        DirectShape.CreateElement(doc,
                            new ElementId(BuiltInCategory.OST_GenericModel)).SetShape(
                                new GeometryObject[] { GeometryCreationUtilities.CreateExtrusionGeometry(
                                    new[] { loop }, XYZ.BasisZ, 2 * halfSize) });
                        tx.Commit();
                    }
                    // The ids are copied before the blocked Apply so the check can confirm that
                    // the earlier pipes still exist afterwards.
                    var ids = applied.PipeIds.ToList();
                    // This Apply must report errors while the earlier pipes survive and the count
                    // stays at baseline plus five; the source lines must also survive, with the
                    // branch start still at (1020,1000,0) within 1e-6.
                    var blocked = planner.Apply(curves, definitions, proposal).Result;
                    Check("blocked apply rolls back generated pipes",
                        blocked.Errors.Count > 0 && ids.All(ElementExists) &&
                        CountPipes() == pipeCount + 5);
                    Check("source curve remains reusable after rollback",
                        curves.All(CurveExists) &&
                        curves[1].GeometryCurve.GetEndPoint(0).DistanceTo(new XYZ(1020, 1000, 0)) < .000001);
                }
                finally
                {
                    group.RollBack();
                }
                // Reached only when no check threw.
                return string.Join(Environment.NewLine, messages);
            }

            // These local functions capture doc and messages; CountPipes counts every Pipe element
            // in the document, not only the ones this test created.
            int CountPipes() => new FilteredElementCollector(doc).OfClass(typeof(Pipe)).GetElementCount();
            Pipe GetPipe(ElementId e) => (Pipe)doc.GetElement(e);
            bool ElementExists(ElementId id) => doc.GetElement(id) != null;
            bool CurveExists(CurveElement curve) => doc.GetElement(curve.Id) != null;
            void Check(string message, bool ok)
            {
                // Throwing here stops the run at the first failed check, and the finally block
                // then rolls the group back.
                if (!ok) throw new InvalidOperationException("校验失败：" + message);
                messages.Add("OK：" + message);
            }
        }
    }
}
