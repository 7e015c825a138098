/*
 * Computes where the blocks go without touching the model. It reads the frame, supports and
 * obstacles from the geometry and adds SlabBrick entries and warnings to the layout. Place walks
 * consecutive rib pairs and narrows each metope to the spans that are solid along three probe
 * lines, using Intersect. It then cuts out supports and obstacles with Subtract and hands each
 * remaining span to PlaceAlongRib. The layout's BrickHeight, which the service later extrudes, is
 * set here.
 */
namespace MelteLor;

/// <summary>
/// Lays the blocks between the ribs of a ribbed slab (<i>ladrillos de techo</i>).
/// </summary>
/// <remarks>
/// Pure: it works on the slab's frame and touches no element. Along each metope between two
/// ribs at the regular pitch, it keeps the spans that are solid under both sides and the middle
/// of the metope, leaves out the supports and the obstacles, and fills what remains with whole
/// bricks of <see cref="SlabBrickDefinition.Length"/>, the last one of each span cut to fit.
/// </remarks>
public static class SlabBrickSolver
{
    /// <summary>
    /// In feet; interval ends and overlaps closer than this count as touching, so rounding leaves
    /// no slivers.
    /// </summary>
    private const double Tolerance = 1e-6;

    /// <summary>V: below this brick height no bricks are laid.</summary>
    private static readonly double MinimumHeight = Units.CmToFeet(5); // 5.0 cm

    /// <summary>V: narrower than this there is no metope left between the ribs.</summary>
    private static readonly double MinimumWidth = Units.CmToFeet(5); // 5.0 cm

    /// <summary>V: how far inside the side of a rib the solid span is probed.</summary>
    private static readonly double Inset = Units.CmToFeet(0.2); // 0.2 cm

    /// <summary>V: margin under which a rib pitch is read as regular.</summary>
    private static readonly double PitchSlack = Units.CmToFeet(1); // 1.0 cm

    public static void Place(SlabGeometry geometry, SlabRebarDefinition definition, SlabLayout layout)
    {
        SlabBrickDefinition block = definition.Bricks;

        // Stored before the minimum check, so the layout always carries the height that was tried.
        double height = definition.BrickHeight(geometry.Thickness);
        layout.BrickHeight = height;
        if (height < MinimumHeight)
        {
            layout.Warnings.Add(string.Format(
                LadrilloResources.SlabBrickTooLong,
                Units.FeetToCm(geometry.Thickness), Units.FeetToCm(definition.SlabTopping)));
            return;
        }

        // Depth at which the solid spans are probed: the middle of the brick, under the topping.
        double bottom = -(definition.SlabTopping + height / 2.0);

        // Sorting by Cross makes each consecutive pair two adjacent ribs, whatever order the
        // layout holds them in.
        List<SlabRibAxis> ribs = layout.Ribs.OrderBy(rib => rib.Cross).ToList();
        int irregulares = 0;
        for (int i = 0; i + 1 < ribs.Count; i++)
        {
            // Example: with a 40 cm pitch, ribs 40.6 cm apart still count as regular, while ribs
            // 42 cm apart are skipped and counted for the warning.
            if (Math.Abs(ribs[i + 1].Cross - ribs[i].Cross - definition.RibPitch) > PitchSlack)
            {
                irregulares++;
                continue;
            }

            // Face to face of the two ribs: with a 40 cm pitch and 10 cm ribs the metope is 30 cm
            // wide, and its centre lies halfway between the faces.
            double left = ribs[i].Cross + definition.RibWidth / 2.0;
            double right = ribs[i + 1].Cross - definition.RibWidth / 2.0;
            double width = right - left;
            if (width < MinimumWidth)
            {
                continue;
            }

            double center = (left + right) / 2.0;

            // Spans that are solid along both sides and the middle of the metope.
            List<(double Min, double Max)> spans = Intersect(
                Intersect(
                    SlabRebarSolver.IntersectSolidSpans(geometry, left + Inset, bottom, true, layout),
                    SlabRebarSolver.IntersectSolidSpans(geometry, center, bottom, true, layout)),
                SlabRebarSolver.IntersectSolidSpans(geometry, right - Inset, bottom, true, layout));

            // The supports, with their clearance.
            foreach (SlabSupport support in geometry.Supports)
            {
                // Every support is cut out of every metope, widened by the clearance on both
                // faces. Example: faces at 200 and 225 cm with a 2 cm clearance remove 198 to 227
                // cm.
                spans = Subtract(spans,
                    support.FaceBefore - block.SupportClearance, support.FaceAfter + block.SupportClearance);
            }

            // Obstacles that cross the metope.
            foreach (SlabRegion obstacle in geometry.Obstacles)
            {
                // Only obstacles whose cross range overlaps the metope by more than the tolerance
                // are cut; one that just touches a rib face is ignored.
                if (obstacle.CrossMax <= left + Tolerance || obstacle.CrossMin >= right - Tolerance)
                {
                    continue;
                }

                spans = Subtract(spans, obstacle.SpanMin, obstacle.SpanMax);
            }

            foreach ((double from, double to) in spans)
            {
                // Each brick gets the full metope width and the metope centre, whatever its span.
                PlaceAlongRib(from, to, center, width, block.Length, layout.Bricks);
            }
        }

        // One warning carries the count of all skipped pairs, not one warning per pair.
        if (irregulares > 0)
        {
            layout.Warnings.Add(string.Format(LadrilloResources.SlabRibsPitchIrregular, irregulares));
        }

        // With fewer than two ribs there is no metope, so an empty result there raises no warning.
        if (layout.Bricks.Count == 0 && layout.Ribs.Count > 1)
        {
            layout.Warnings.Add(LadrilloResources.SlabNoBricks);
        }
    }

    /// <summary>
    /// Bricks of <paramref name="step"/> from <paramref name="start"/>. The last one is cut to
    /// halt flush at <paramref name="end"/>; a piece shorter than
    /// <see cref="SlabBrickDefinition.MinimumPiece"/> is left out.
    /// </summary>
    private static void PlaceAlongRib(
        double start, double end, double cross, double width, double step, List<SlabBrick> bricks)
    {
        // A span shorter than the minimum piece, or a near-zero step, lays nothing; this also
        // keeps the division below finite.
        double span = end - start;
        if (span < SlabBrickDefinition.MinimumPiece || step < Tolerance)
        {
            return;
        }

        // The tolerance lets a span that is an exact multiple of the step, up to rounding, keep
        // its last whole brick. Example: a 100 cm span with 30 cm bricks gives wholes at 0–30,
        // 30–60 and 60–90 from start, then a 10 cm cut piece from 90 to 100 if that reaches the
        // minimum piece.
        int wholes = (int)Math.Floor((span + Tolerance) / step);
        for (int k = 0; k < wholes; k++)
        {
            bricks.Add(new SlabBrick
            {
                Start = start + k * step,
                End = start + (k + 1) * step,
                Cross = cross,
                Width = width,
                IsCut = false
            });
        }

        // Near an exact multiple this is tiny or slightly negative, falls below the minimum piece,
        // and adds no cut brick.
        double cut = span - wholes * step;
        if (cut >= SlabBrickDefinition.MinimumPiece)
        {
            bricks.Add(new SlabBrick
            {
                Start = end - cut,
                End = end,
                Cross = cross,
                Width = width,
                IsCut = true
            });
        }
    }

    /// <summary>
    /// Removes [<paramref name="min"/>, <paramref name="max"/>] from the intervals, keeping the
    /// parts on either side.
    /// </summary>
    private static List<(double Min, double Max)> Subtract(List<(double Min, double Max)> intervals, double min, double max)
    {
        var parts = new List<(double Min, double Max)>();
        foreach ((double Min, double Max) interval in intervals)
        {
            // Touching at an end counts as no overlap and keeps the interval whole; the input
            // order is preserved.
            if (max <= interval.Min || min >= interval.Max)
            {
                parts.Add(interval);
                continue;
            }

            // Each side part is kept only if it is longer than the tolerance, so an interval
            // covered entirely by the removed range drops out.
            if (min - interval.Min > Tolerance)
            {
                parts.Add((interval.Min, min));
            }

            if (interval.Max - max > Tolerance)
            {
                parts.Add((max, interval.Max));
            }
        }

        return parts;
    }

    /// <summary>The overlaps of two sets of intervals, sorted by their start.</summary>
    private static List<(double Min, double Max)> Intersect(List<(double Min, double Max)> a, List<(double Min, double Max)> b)
    {
        var intervals = new List<(double Min, double Max)>();
        // Every pair is compared, so the cost is the product of the two list sizes. Example: [0,
        // 100] against [20, 50] and [70, 120] gives [20, 50] and [70, 100].
        foreach ((double aMin, double aMax) in a)
        {
            foreach ((double bMin, double bMax) in b)
            {
                double min = Math.Max(aMin, bMin);
                double max = Math.Min(aMax, bMax);
                if (max - min > Tolerance)
                {
                    intervals.Add((min, max));
                }
            }
        }

        return intervals.OrderBy(i => i.Min).ToList();
    }
}

/// <summary>A brick laid along the metope between two ribs.</summary>
public sealed class SlabBrick
{
    /// <summary>V: along the metope.</summary>
    public required double Start { get; init; }

    /// <summary>V: along the metope.</summary>
    public required double End { get; init; }

    /// <summary>V: the middle of the metope, across the ribs.</summary>
    public required double Cross { get; init; }

    /// <summary>V: across the ribs.</summary>
    public required double Width { get; init; }

    /// <summary>P: the last one of a span, cut to fit.</summary>
    public required bool IsCut { get; init; }

    /// <summary>V.</summary>
    public double Length => End - Start;
}
