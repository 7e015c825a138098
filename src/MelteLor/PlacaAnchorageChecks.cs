/*
 * Self-check for PLACA end anchorage, run only against the PLACA test model. First it probes
 * FaceOutward on a 4×2 rectangle in four ways: near each edge, with the winding reversed, and with
 * the whole outline rotated. Then it reads every PLACA-typed structural column at one elevation
 * and sorts them bottom to top. It gives each a single boundary bar and generates anchored bars
 * inside a transaction group. It checks that only the lowest and highest runs get one horizontal
 * leg each, and that each leg points the expected way. It then regenerates the lowest run alone
 * and expects two legs. The group is always rolled back, and the report ends with the rebar count
 * before and after.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Annotations;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace MelteLor;

/// <summary>
/// Checks of PLACA end anchorage, run against the PLACA test model.
/// </summary>
public static class PlacaAnchorageChecks
{
    /// <summary>
    /// Probes the outward face direction on an axis-aligned and a rotated outline, then
    /// generates anchored bars on the model's PLACA runs inside a transaction group that
    /// is rolled back, and reports what was found.
    /// </summary>
    public static string Run(Document doc)
    {
        // The test model is recognised by its document title, and any other document only gets a
        // refusal message.
        if (doc.Title != Strings.PlacaDocumentTitle)
        {
            return Strings.AnchoragePlacaOnly;
        }

        var report = new StringBuilder();

        // The outline's corners run counterclockwise, with the bottom edge on y=0 and the right
        // edge on x=4.
        var rectangle = new[]
        {
            new XYZ(0, 0, 0), new XYZ(4, 0, 0), new XYZ(4, 2, 0), new XYZ(0, 2, 0),
        };
        // Each start point lies 0.1 inside one edge, and its expected outward direction is that
        // edge's normal. For example, (1,0.1) sits just above y=0, so it expects (0,-1), and
        // (3.9,1) sits next to x=4, so it expects +X.
        foreach (var (start, expected) in new (XYZ Start, XYZ Expected)[]
        {
            (new(1, 0.1, 0), new(0, -1, 0)),
            (new(3.9, 1, 0), XYZ.BasisX),
            (new(1, 1.9, 0), XYZ.BasisY),
            (new(0.1, 1, 0), -XYZ.BasisX),
        })
        {
            var outward = PlacaEndAnchorage.FaceOutward(start, rectangle);
            // Both vectors are unit length, so a dot product of at least 0.999 allows an angle
            // error of only about 2.6 degrees.
            if (outward.DotProduct(expected) < 0.999)
            {
                throw new InvalidOperationException("outward pointed the wrong way");
            }

            // Reversing the outline's winding must not change the outward direction.
            var perpendicular = PlacaEndAnchorage.FaceOutward(start, ArrayExtensions.Reversed(rectangle).ToArray());
            if (outward.DotProduct(perpendicular) < 0.999)
            {
                throw new InvalidOperationException("outward depends on outline direction");
            }
        }

        // Rotate turns a point about the origin in the XY plane by 0.63 rad, so the rotated
        // outline no longer lines up with the axes.
        const double angle = 0.63;
        XYZ Rotate(XYZ point) => new(
            point.X * Math.Cos(angle) - point.Y * Math.Sin(angle),
            point.X * Math.Sin(angle) + point.Y * Math.Cos(angle),
            0);

        // The probe point, the outline and the expected normal are all rotated by the same angle,
        // so the bottom-edge normal (0,-1) must follow the rotation.
        if (PlacaEndAnchorage.FaceOutward(Rotate(new XYZ(1, 0.1, 0)), rectangle.Select(Rotate).ToArray())
                .DotProduct(Rotate(new XYZ(0, -1, 0))) < 0.999)
        {
            throw new InvalidOperationException("a rotated section's outward is not perpendicular to its face");
        }
        report.AppendLine("orientation probe: ok (axis-aligned faces and a section rotated 0.63 rad)");

        // This count is taken before anything is generated so the report can show that the
        // rollback removed every bar.
        var before = new FilteredElementCollector(doc).OfClass(typeof(Rebar)).GetElementCount();

        const double elevation = 4.0;
        var placaGeometries = new List<PlacaGeometry>();
        foreach (var instance in new FilteredElementCollector(doc)
                     .OfCategory(BuiltInCategory.OST_StructuralColumns)
                     .WhereElementIsNotElementType()
                     .OfType<FamilyInstance>())
        {
            // A column whose run-type parameter is missing gives null here and is skipped like any
            // other non-PLACA column.
            if (instance.LookupParameter(Strings.RebarRunType)?.AsString() != Strings.RunTypePlaca)
            {
                continue;
            }
            // A grouped column, or one checked out by another user, stops the whole check before
            // any transaction starts.
            if (instance.GroupId != ElementId.InvalidElementId
                || doc.IsWorkshared
                    && WorksharingUtils.GetCheckoutStatus(doc, instance.Id) == CheckoutStatus.OwnedByOtherUser)
            {
                return Strings.AnchorageFixtureOwned;
            }

            // A section that cannot be read returns its refusal text as the report.
            if (!PlacaSectionReader.TryRead(instance, elevation, out var geometry, out var refusal))
            {
                return refusal;
            }
            placaGeometries.Add(geometry);
        }
        // Sorting by base elevation makes index 0 the lowest run and the last index the highest,
        // and the leg checks below rely on this order.
        placaGeometries = placaGeometries.OrderBy(geometry => geometry.BaseElevation).ToList();
        // At least three runs are needed so one middle run exists, and that middle run must get no
        // leg.
        if (placaGeometries.Count < 3)
        {
            return Strings.AnchorageFixtureMissing;
        }

        // Bottom leg on the interior side, top leg on the exterior side.
        var definition = PlacaRebarDefinition.CreateDefault(doc, placaGeometries[0]);
        // Legs are 30 cm long with a 60 cm embedment. In this first pass the bottom leg uses the
        // interior side and the top leg uses the exterior side.
        definition.Anchorage = new PlacaEndAnchorage
        {
            BottomEnabled = true,
            TopEnabled = true,
            BottomLength = Units.CmToFeet(30),
            TopLength = Units.CmToFeet(30),
            Embedment = Units.CmToFeet(60),
            BottomSide = PlacaLegSide.Interior,
            TopSide = PlacaLegSide.Exterior,
        };

        // Each run gets a sketch holding exactly one boundary bar, placed at the first position of
        // the first boundary element the solver returns. This is what gives one bar per run.
        foreach (var geometry in placaGeometries)
        {
            var layout = PlacaRebarSolver.Solve(geometry, definition, null)
                .BoundaryElements.First();
            var boundary = definition.For(layout.NodeIndex);
            var sketch = new SectionSketch(geometry.Outline.Select(p => new SectionPoint(p.X, p.Y)).ToList(),
                geometry.Cover);
            var position = layout.BarPositions.First();
            sketch.AddBar(position.X, position.Y, boundary.LongitudinalBarType, SketchBarRole.Boundary);
            definition.Sketches.Add(geometry.ElementId, sketch);
        }

        using var group = new TransactionGroup(doc, Strings.SlicePlacaAnchorage);
        group.Start();
        try
        {
            var result = new PlacaRebarService(doc).Generate(placaGeometries, definition);

            foreach (var id in result.CreatedRebarIds)
            {
                var bar = (Rebar)doc.GetElement(id);
                var index = placaGeometries.FindIndex(geometry => geometry.ElementId == bar.GetHostId());
                // Only planar centerline curves are read back. A straight segment whose direction
                // has a Z component below 1e-6 counts as a horizontal leg.
                var curves = bar.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeOnlyPlanarCurves, 0);
                var horizontal = curves.OfType<Line>().Count(line => Math.Abs(line.Direction.Z) < 1e-6);
                // With three runs, indices 0 and 2 expect one horizontal leg each and index 1
                // expects none.
                var expected = index == 0 || index == placaGeometries.Count - 1 ? 1 : 0;
                if (horizontal != expected)
                {
                    throw new InvalidOperationException($"wrong horizontal curve count on host {bar.GetHostId()}");
                }
                if (expected > 0)
                {
                    // The bottom leg must point inward and the top leg outward.
                    var geometry = placaGeometries[index];
                    var boundary = definition.Sketches[geometry.ElementId].Bars.Single();
                    var orientation = new XYZ(boundary.HorizontalPosition, boundary.VerticalPosition, 0);
                    var outward = PlacaEndAnchorage.FaceOutward(orientation, geometry.Outline);
                    // The 2D outward direction from the sketch's bar position is mapped into world
                    // XY through the section's local X and Y axes.
                    var inward = geometry.LocalSystem.BasisX * outward.X +
                                 geometry.LocalSystem.BasisY * outward.Y;
                    var origin = geometry.PointAt(orientation, 0);
                    var leg = curves.OfType<Line>().Single(line => Math.Abs(line.Direction.Z) < 1e-6);
                    var first = (leg.GetEndPoint(0) - origin).DotProduct(inward);
                    var second = (leg.GetEndPoint(1) - origin).DotProduct(inward);
                    // The leg end farther from the bar point along that direction shows which way
                    // the leg extends.
                    var far = Math.Abs(first) > Math.Abs(second) ? first : second;
                    var top = index == placaGeometries.Count - 1;
                    // The top run's leg must extend in the positive sense of that direction
                    // (exterior), and a bottom run's leg in the negative sense (interior). A zero
                    // distance fails in both cases.
                    if (top && far <= 0 || !top && far >= 0)
                    {
                        throw new InvalidOperationException("leg points the wrong way");
                    }
                }
                report.AppendLine($"'{bar.GetHostId()}': {horizontal} horizontal, embedment {expected}");
            }

            // One bar per run.
            if (result.CreatedRebarIds.Count != placaGeometries.Count)
            {
                throw new InvalidOperationException("expected one end-anchored bar per run");
            }

            // A single run is both the first and the last, so it takes both legs.
            var bottom = placaGeometries[0];
            // The sketches are cleared so the second generation sees only the lowest run's sketch.
            definition.Sketches.Clear();
            var bottomSketch = new SectionSketch(bottom.Outline.Select(p => new SectionPoint(p.X, p.Y)).ToList(),
                bottom.Cover);
            var bottomLayout = PlacaRebarSolver.Solve(bottom, definition, null).BoundaryElements.First();
            var bottomPosition = bottomLayout.BarPositions.First();
            bottomSketch.AddBar(bottomPosition.X, bottomPosition.Y,
                definition.For(bottomLayout.NodeIndex).LongitudinalBarType, SketchBarRole.Boundary);
            definition.Sketches.Add(bottom.ElementId, bottomSketch);
            // The sides are swapped and the top leg is shortened to 10 cm for the single-run case.
            definition.Anchorage.BottomSide = PlacaLegSide.Exterior;
            definition.Anchorage.TopSide = PlacaLegSide.Interior;
            definition.Anchorage.TopLength = Units.CmToFeet(10);
            var single = new PlacaRebarService(doc).Generate(new[] { bottom }, definition);
            var singleBar = (Rebar)doc.GetElement(single.CreatedRebarIds.Single());
            if (singleBar.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeOnlyPlanarCurves, 0)
                    .OfType<Line>().Count(line => Math.Abs(line.Direction.Z) < 1e-6) != 2)
            {
                throw new InvalidOperationException("a single run should have two horizontal legs");
            }
            report.AppendLine("anchorage: carried by every run; single run with both legs ok");
        }
        catch (Exception ex)
        {
            report.AppendLine(Strings.AnchorageFailed + ex);
        }
        finally
        {
            // The group is rolled back whenever it is still open, so nothing generated here stays
            // in the model.
            if (group.HasStarted() && !group.HasEnded())
            {
                group.RollBack();
            }
        }

        var after = new FilteredElementCollector(doc).OfClass(typeof(Rebar)).GetElementCount();
        report.AppendLine($"Rebar count: {before} -> {after} after rollback");
        return report.ToString();
    }
}
