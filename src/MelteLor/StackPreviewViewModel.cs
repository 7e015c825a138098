/*
 * Draws a scaled vertical section of a planned column stack as WPF shape collections: beams,
 * column bodies, stirrups, bars with hooks, lap bands and level lines. Update stores the stack and
 * plans. Any change of data or viewport size clears every collection and redraws through
 * RebuildPaths. All drawing shares one elevation-to-pixel function built from the combined
 * elevation range. Within that process, ZIndex values set the layering.
 */
using System.Collections.ObjectModel;
using Autodesk.Revit.DB;

namespace MelteLor;

/// <summary>纵剖立面预览。</summary>
public sealed class StackPreviewViewModel : ObservableObject
{
    /// <summary>
    /// Pixel sizes for the margins and gutters. MaxStirrupsDrawn caps how many stirrup lines one
    /// plan adds.
    /// </summary>
    private const double MarginY = 26;
    private const double LeftGutter = 104;
    private const double RightGutter = 108;
    private const double MaxColumnWidth = 68;
    private const double BeamOverhang = 0.85;
    private const int MaxStirrupsDrawn = 900;

    private double _viewportWidth;
    private double _viewportHeight;
    private ColumnStack? _stack;
    private IReadOnlyList<StackColumnPlan>? _plans;

    public ObservableCollection<PreviewRect> Beams { get; } = new();

    public ObservableCollection<PreviewRect> Bodies { get; } = new();

    public ObservableCollection<PreviewLine> Stirrups { get; } = new();

    public ObservableCollection<PreviewLine> Bars { get; } = new();

    public ObservableCollection<PreviewLine> Guides { get; } = new();

    public ObservableCollection<PreviewText> Labels { get; } = new();

    public double ViewportWidth
    {
        get => _viewportWidth;
        set
        {
            // A redraw happens only when Set reports a real change, so setting the same size again
            // does nothing.
            if (Set(ref _viewportWidth, value)) RebuildPaths();
        }
    }

    public double ViewportHeight
    {
        get => _viewportHeight;
        set
        {
            if (Set(ref _viewportHeight, value)) RebuildPaths();
        }
    }

    private string _headline = string.Empty;
    public string Headline
    {
        get => _headline;
        private set => Set(ref _headline, value);
    }

    public void Update(ColumnStack? stack, IReadOnlyList<StackColumnPlan>? plans)
    {
        _stack = stack;
        _plans = plans;
        Headline = stack is null || plans is null || plans.Count == 0
            ? Resources.Messages.PreviewEmptyHeadline
            : string.Format(Resources.Messages.ColumnStackPlannedHeadline, plans.Count, Units.FeetToCm(stack.TotalHeight) / 100);
        RebuildPaths();
    }

    private void RebuildPaths()
    {
        Beams.Clear();
        Bodies.Clear();
        Stirrups.Clear();
        Bars.Clear();
        Guides.Clear();
        Labels.Clear();

        // Nothing is drawn while the viewport is shorter than 104 px or narrower than 252 px.
        // Because the collections were already cleared, the preview is left empty.
        if (_stack is null || _plans is null || _plans.Count == 0 ||
            _viewportHeight < LeftGutter || _viewportWidth < LeftGutter + RightGutter + 40)
        {
            return;
        }

        // The vertical range covers column bodies, bars that extend past them through laps, and
        // detected slab boundaries including their thickness. This keeps the beams and lap bars
        // inside the view.
        var bottom = _plans.Min(c => Math.Min(c.Geometry.BaseElevation, c.BarBottom));
        var top = _plans.Max(c => Math.Max(c.Geometry.TopElevation, c.BarTop));
        foreach (var plan in _plans)
        {
            if (plan.Geometry.TopBoundary.IsDetected)
                top = Math.Max(top, plan.Geometry.TopBoundary.Elevation + plan.Geometry.TopBoundary.Thickness);
            if (plan.Geometry.BottomBoundary.IsDetected)
                bottom = Math.Min(bottom, plan.Geometry.BottomBoundary.Elevation - plan.Geometry.BottomBoundary.Thickness);
        }
        var totalElevationFeet = top - bottom;
        if (totalElevationFeet <= 0) return;

        // With a viewport 400 px high and a range of 20 ft, scaleY is (400 − 52) / 20 = 17.4 px
        // per ft. The lowest elevation lands at y = 374, and the highest at y = 26.
        var scaleY = (_viewportHeight - MarginY * 2) / totalElevationFeet;
        var bottomY = _viewportHeight - MarginY;
        double YOf(double elevation) => bottomY - (elevation - bottom) * scaleY;

        var maxWidth = _plans.Max(c => c.Geometry.Width);
        var availableWidth = _viewportWidth - LeftGutter - RightGutter;
        // With a viewport 500 px wide, availableWidth is 288 and 288 / 2.7 ≈ 106.7, which is
        // capped to 68. Dividing by the widest section makes that column exactly beamWidth px
        // wide, and narrower columns scale down in proportion.
        var beamWidth = Math.Min(MaxColumnWidth, availableWidth / 2.7);
        var scaleX = beamWidth / maxWidth;
        var centerX = LeftGutter + availableWidth / 2;

        AddBeams(YOf, centerX, beamWidth);

        foreach (var plan in _plans) AddPlan(plan, YOf, centerX, scaleX);

        AddContinuityMarks(YOf, centerX, beamWidth);
        AddLevelGuides(YOf);
    }

    /// <summary>
    /// A single drawer is used for all plans, so its Drawn set removes duplicates of a slab shared
    /// by the top of one column and the bottom of the next. The beam width is 2.7 × beamWidth,
    /// which fills the available width unless the 68 px cap applied.
    /// </summary>
    private void AddBeams(Func<double, double> yOf, double centerX, double beamWidth)
    {
        var beamDrawer = new BeamPreviewDrawer
        {
            YOf = yOf,
            FoundationCenterX = centerX,
            FoundationWidth = beamWidth * 2.7,
            Drawn = new HashSet<long>()
        };
        foreach (var plan in _plans)
        {
            beamDrawer.DrawBoundary(plan.Geometry.TopBoundary, isTopEdge: true, Beams);
            beamDrawer.DrawBoundary(plan.Geometry.BottomBoundary, isTopEdge: false, Beams);
        }
    }

    private void AddPlan(StackColumnPlan plan, Func<double, double> yOf, double centerX, double scaleX)
    {
        var geometry = plan.Geometry;
        var halfWidth = geometry.Width * scaleX / 2;
        var top = yOf(geometry.TopElevation);
        var bottom = yOf(geometry.BaseElevation);

        Bodies.Add(new PreviewRect
        {
            Left = centerX - halfWidth,
            Top = top,
            Width = halfWidth * 2,
            Height = Math.Max(1, bottom - top),
            Fill = PreviewBrushes.Concrete,
            Stroke = PreviewBrushes.ConcreteEdge,
            StrokeThickness = 1.2,
            ZIndex = 1
        });

        // The counter is per plan. Once it reaches 900, the inner loop stops for every remaining
        // run. Each stirrup is drawn at StartElevation + i × Spacing.
        var drawnStirrups = 0;
        foreach (var run in plan.Runs)
        {
            var brush = PreviewBrushes.ForZoneLabel(run.Label);
            for (var i = 0; i < run.Count && drawnStirrups < MaxStirrupsDrawn; i++, drawnStirrups++)
            {
                Stirrups.Add(new PreviewLine
                {
                    Left = centerX - halfWidth,
                    Top = yOf(run.StartElevation + i * run.Spacing),
                    DeltaX = halfWidth * 2,
                    DeltaY = 0,
                    Stroke = brush,
                    StrokeThickness = 0.9,
                    ZIndex = 3
                });
            }
        }

        var barTopY = yOf(plan.BarTop);
        var barBottomY = yOf(plan.BarBottom);
        // Bars are grouped by their U offset rounded to 0.1 cm, so bars at the same horizontal
        // position are drawn once, from left to right.
        foreach (var bar in plan.Placements
            .GroupBy(b => Math.Round(Units.FeetToCm(b.U), 1))
            .Select(g => g.First())
            .OrderBy(b => b.U))
        {
            var x = centerX + bar.U * scaleX;
            Bars.Add(new PreviewLine
            {
                Left = x,
                Top = barTopY,
                DeltaX = 0,
                DeltaY = barBottomY - barTopY,
                Stroke = bar.Role == BarRole.Corner ? PreviewBrushes.BarCorner : PreviewBrushes.BarFace,
                StrokeThickness = 1.3,
                ZIndex = 4
            });
            // Only the first (horizontal) part of the inward hook offset is used. If it is zero,
            // no hook is drawn. Hooks appear only at the ends of the whole stack, with a length of
            // half the half-width but at least 5 px.
            var hook = RebarGenerationService.HookOffsetDirection(geometry, bar, HookBendDirection.Inward).Item1;
            if (Math.Abs(hook) >= 1e-9)
            {
                var length = Math.Max(5, halfWidth * 0.5);
                if (plan.IsStackBottom) DrawHook(x, barBottomY, hook * length);
                if (plan.IsStackTop) DrawHook(x, barTopY, hook * length);
            }
        }

        // The label is placed in the right gutter, centred on the column body.
        Labels.Add(new PreviewText
        {
            Left = _viewportWidth - RightGutter + 6,
            Top = (top + bottom) / 2 - 8,
            Text = string.Format(Resources.Messages.PreviewSectionBarsFormat, geometry.SectionText, plan.Placements.Count),
            Fill = PreviewBrushes.Dimension,
            ZIndex = 7
        });
    }

    private void DrawHook(double x, double y, double deltaX) => Bars.Add(new PreviewLine
    {
        Left = x,
        Top = y,
        DeltaX = deltaX,
        DeltaY = 0,
        Stroke = PreviewBrushes.Hook,
        StrokeThickness = 2,
        ZIndex = 5
    });

    /// <summary>
    /// The key joins the level name and its elevation rounded to four decimals, so a level shared
    /// by several plans is drawn once. Lines falling within 2 px of the viewport edge are skipped.
    /// The name label sits above each line and the elevation in metres below it.
    /// </summary>
    private void AddLevelGuides(Func<double, double> yOf)
    {
        var added = new HashSet<string>();
        foreach (var plan in _plans)
        {
            foreach (var level in plan.Geometry.Levels)
            {
                var key = level.Name + '\0' + Math.Round(level.Elevation, 4);
                if (!added.Add(key)) continue;
                var y = yOf(level.Elevation);
                if (y < 2 || y > _viewportHeight - 2) continue;
                Guides.Add(new PreviewLine
                {
                    Left = 94,
                    Top = y,
                    DeltaX = _viewportWidth - LeftGutter + 4,
                    DeltaY = 0,
                    Stroke = PreviewBrushes.Level,
                    StrokeThickness = 0.9,
                    DashArray = new System.Windows.Media.DoubleCollection { 5, 4 },
                    ZIndex = 6
                });
                Labels.Add(new PreviewText
                {
                    Left = 4,
                    Top = y - 7,
                    Text = ShortLevel(level.Name),
                    Fill = PreviewBrushes.Level,
                    ZIndex = 7
                });
                Labels.Add(new PreviewText
                {
                    Left = 4,
                    Top = y + 5,
                    Text = string.Format(Resources.Messages.PreviewElevationMetersFormat, Units.FeetToCm(level.Elevation) / 100),
                    Fill = PreviewBrushes.Dimension,
                    ZIndex = 7
                });
            }
        }
    }

    /// <summary>
    /// Names longer than 14 characters become the first 13 plus an ellipsis, which keeps them 14
    /// characters long.
    /// </summary>
    private static string ShortLevel(string value) => value.Length <= 14 ? value : value.Substring(0, 13) + "…";

    /// <summary>在梁板边界处绘制横向梁；同一标高的边界只绘制一次。</summary>
    private struct BeamPreviewDrawer
    {
        /// <summary>
        /// A reference shared by every copy of the struct, so duplicate removal still works when
        /// the struct value is copied.
        /// </summary>
        public required HashSet<long> Drawn;
        public required Func<double, double> YOf;
        public required double FoundationCenterX;
        public required double FoundationWidth;

        public void DrawBoundary(ColumnBoundary boundary, bool isTopEdge, ICollection<PreviewRect> beams)
        {
            if (!boundary.IsDetected || boundary.Thickness <= 0) return;
            // Boundaries are matched by elevation to the nearest 1 mm. For example, 3.5 ft =
            // 106.68 cm gives key 1067.
            var key = (long)Math.Round(Units.FeetToCm(boundary.Elevation) * 10);
            if (!Drawn.Add(key)) return;
            var axisY = YOf(boundary.Elevation);
            // A top boundary's slab extends upward from its elevation, and a bottom boundary's
            // extends downward. Min and Abs keep the rectangle's height positive, with at least 2
            // px.
            var otherY = YOf(boundary.Elevation + (isTopEdge ? boundary.Thickness : -boundary.Thickness));
            beams.Add(new PreviewRect
            {
                Left = FoundationCenterX - FoundationWidth / 2,
                Top = Math.Min(axisY, otherY),
                Width = FoundationWidth,
                Height = Math.Max(2, Math.Abs(otherY - axisY)),
                Fill = PreviewBrushes.Beam,
                Stroke = PreviewBrushes.ConcreteEdge,
                StrokeThickness = 1,
                ZIndex = 0
            });
        }
    }

    private void AddContinuityMarks(Func<double, double> yOf, double centerX, double beamWidth)
    {
        // After sorting by base, ordered[i] is the lower column. The band runs between the lower
        // column's BarTop and the upper column's BarBottom. It is drawn only if they overlap. For
        // example, a BarTop of 12 ft and a BarBottom of 10 ft give a band labelled 60.96 cm.
        var ordered = _plans.OrderBy(c => c.Geometry.BaseElevation).ToList();
        for (var i = 0; i < ordered.Count - 1; i++)
        {
            var lowerTop = ordered[i + 1].BarBottom;
            var upperBottom = ordered[i].BarTop;
            if (upperBottom <= lowerTop) continue;
            var topY = yOf(upperBottom);
            var bottomY = yOf(lowerTop);
            Bodies.Add(new PreviewRect
            {
                Left = centerX - beamWidth / 2 - 4,
                Top = topY,
                Width = beamWidth + 8,
                Height = Math.Max(1, bottomY - topY),
                Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(46, 87, 199, 126)),
                ZIndex = 2
            });
            Labels.Add(new PreviewText
            {
                Left = _viewportWidth - RightGutter + 6,
                Top = (topY + bottomY) / 2 - 7,
                Text = string.Format(Resources.Messages.PreviewLapFormat, Units.FeetToCm(upperBottom - lowerTop)),
                Fill = PreviewBrushes.Boundary,
                ZIndex = 7
            });
        }
    }
}
