/*
 * Turns a beam chain and its reinforcement layout into WPF-bindable preview shapes for one
 * cross-section. Update stores the chain, layout, station and cover, and any change to those or to
 * the viewport size runs Recalculate, which clears all four collections and rebuilds them. The
 * span under the station is scaled to fit the viewport inside a fixed margin. The concrete
 * outline, the stirrup outline and hooks, markers for the bars that run through the station, and
 * two text lines are then added in that order. Z-indexes stack text over bars, bars over hooks,
 * and hooks over the outlines.
 */
namespace MelteLor;
using System;
using System.Collections.ObjectModel;
using System.Linq;

/// <summary>Draws a schematic current-span section from the generated plan.</summary>
public sealed class BeamSectionViewModel : ObservableObject
{
    /// <summary>
    /// Blank border in WPF units on every side; the viewport must be at least twice this in each
    /// direction before anything is drawn.
    /// </summary>
    private const double Margin = 44;
    private double _viewportWidth;
    private double _viewportHeight;
    private BeamChain? _chain;
    private BeamLayout? _layout;
    private double _station;
    private double _cover;
    public ObservableCollection<PreviewRect> Shapes { get; } = new ObservableCollection<PreviewRect>();
    public ObservableCollection<PreviewLine> Hooks { get; } = new ObservableCollection<PreviewLine>();
    public ObservableCollection<PreviewBar> Bars { get; } = new ObservableCollection<PreviewBar>();
    public ObservableCollection<PreviewText> Annotations
    { get; } = new ObservableCollection<PreviewText>();
    public string Title { get; private set; } = string.Empty;

    /// <summary>Width in WPF units.</summary>
    public double ViewportWidth
    {
        get => _viewportWidth;
        // Redraws only when Set reports a change, so layout passes that repeat the same size do
        // not rebuild the collections.
        set { if (Set(ref _viewportWidth, value)) { Recalculate(); } }
    }

    /// <summary>Height in WPF units.</summary>
    public double ViewportHeight
    {
        get => _viewportHeight;
        // Same rule as ViewportWidth: redraw only on a changed value.
        set { if (Set(ref _viewportHeight, value)) { Recalculate(); } }
    }

    /// <summary>
    /// Updates the schematic current-span section from the generated reinforcement plan.
    /// </summary>
    /// <param name="chain">Active boundary chain.</param>
    /// <param name="layout">Reinforcement placement plan.</param>
    /// <param name="station">Revit internal horizontal coordinate.</param>
    /// <param name="cover">Chain-local cover.</param>
    public void Update(BeamChain? chain, BeamLayout? layout, double station, double cover)
    {
        _chain = chain;
        _layout = layout;
        _station = station;
        _cover = cover;
        Recalculate();
    }

    private void Recalculate()
    {
        // Clearing first means every early return below leaves an empty preview rather than the
        // previous one.
        Shapes.Clear();
        Hooks.Clear();
        Bars.Clear();
        Annotations.Clear();
        if (_chain == null || _layout == null || _chain.Spans.Count == 0 ||
            _viewportWidth < Margin * 2 || _viewportHeight < Margin * 2)
        {
            return;
        }
        // Span ends are inclusive, so a station on a shared support belongs to the earlier span; a
        // station outside every span uses the first span.
        BeamSpan span = _chain.Spans.FirstOrDefault(
            item => _station >= item.Start && _station <= item.End) ?? _chain.Spans[0];
        double width = span.Width;
        double height = span.Height;
        if (width <= 0 || height <= 0)
        {
            return;
        }
        // Takes the smaller of the two axis scales so the whole section fits. Example: a 400 by
        // 300 viewport leaves 312 by 212 inside the margins; a section 1 wide and 2 deep gives
        // min(312, 106) = 106 units per section unit.
        double scale = Math.Min((_viewportWidth - Margin * 2) / width,
            (_viewportHeight - Margin * 2) / height);
        double CentreX = _viewportWidth / 2;
        double CentreY = _viewportHeight / 2;
        // Across is measured from the section centre line. Up is flipped because screen Y grows
        // downward, and span.CentreUp lands on the viewport centre.
        double ToScreenX(double value) => CentreX + value * scale;
        double ToScreenY(double value) => CentreY - (value - span.CentreUp) * scale;

        Title = string.Format(
            MelteLor.Localization.Text("横断面  站号 {0}  跨段: {1}", "Section  Sta {0}  Span: {1}"),
            Units.FeetToCm(_station), span.Label);
        // Title's private auto-setter raises no notification, so the change is raised here by
        // hand.
        OnPropertyChanged(nameof(Title));
        Shapes.Add(new PreviewRect
        {
            Left = ToScreenX(-width / 2), Top = ToScreenY(span.CentreUp + height / 2),
            Width = width * scale, Height = height * scale,
            Fill = PreviewBrushes.Concrete, Stroke = PreviewBrushes.ConcreteEdge,
            StrokeThickness = 1.6, ZIndex = 0
        });
        // The stirrup outline is drawn only when the layout has a set for this span index with a
        // positive half-width; its height runs from BottomUp to TopUp.
        BeamStirrupSet? set = _layout.Stirrups.FirstOrDefault(item => item.SpanIndex == span.Index);
        if (set != null && set.HalfWidth > 0)
        {
            Shapes.Add(new PreviewRect
            {
                Left = ToScreenX(-set.HalfWidth), Top = ToScreenY(set.TopUp),
                Width = set.HalfWidth * 2 * scale,
                Height = (set.TopUp - set.BottomUp) * scale,
                Fill = null, Stroke = PreviewBrushes.Dimension,
                StrokeThickness = 1.8, ZIndex = 2
            });
            // HookAngle is in radians, as the degree conversion in the annotation shows. Both
            // strokes start near the outline's top-left corner, one moved right along the top edge
            // and one moved down the side by return90. That offset is 22% of the scaled arm but
            // never under 4 units. Example: at 3π/4, cos ≈ -0.707 and sin ≈ 0.707, so both deltas
            // become (0.707 L, 0.707 L), pointing down and right into the section.
            if (set.HookLength > 1e-9)
            {
                double direction = Math.Cos(set.HookAngle);
                double up = Math.Sin(set.HookAngle);
                double length = set.HookLength * scale;
                double hookLeft = ToScreenX(-set.HalfWidth);
                double hookTop = ToScreenY(set.TopUp);
                double return90 = Math.Max(4, length * 0.22);
                foreach ((double hx, double hy, double dx, double dy) in new[]
                         { (return90, 0.0, -direction * length, up * length),
                           (0.0, return90, up * length, -direction * length) })
                {
                    Hooks.Add(new PreviewLine
                    {
                        Left = hookLeft + hx, Top = hookTop + hy, DeltaX = dx, DeltaY = dy,
                        Stroke = PreviewBrushes.Dimension, StrokeThickness = 3.2, ZIndex = 5
                    });
                }
            }
        }
        // Markers share one size, 1.6 cm scaled with a floor of 5 units, so they show position but
        // not the real bar diameter.
        double drawing = Math.Max(5, Units.CmToFeet(1.6) * scale);
        foreach (BeamBarPlacement bar in _layout.Bars)
        {
            // A bar is shown only when its station range contains the current station, with a 1e-9
            // tolerance at both ends.
            if (_station < bar.StartStation - 1e-9 || _station > bar.EndStation + 1e-9)
            {
                continue;
            }
            Bars.Add(new PreviewBar
            {
                Left = ToScreenX(bar.Across) - drawing / 2,
                Top = ToScreenY(bar.Up) - drawing / 2,
                Diameter = drawing,
                Fill = global::Annotations.BarRoleStyle.BrushFor(bar.Role), ZIndex = 6, ToolTip = bar.Label
            });
        }
        // Dimensions are shown in centimetres with one decimal; the hook arm and angle are
        // appended only when the stirrup set has a hook.
        Annotations.Add(new PreviewText
        {
            Left = 10, Top = 8,
            Text = string.Format(
                MelteLor.Localization.Text(
                    "宽 {0:F1}  深 {1:F1}  保护层 {2:F1}  {3}",
                    "Width {0:F1}  Depth {1:F1}  Cover {2:F1}  {3}"),
                Units.FeetToCm(width), Units.FeetToCm(height), Units.FeetToCm(_cover),
                set != null && set.HookLength > 1e-9
                    ? string.Format(
                        MelteLor.Localization.Text("手臂 {0:F1}  角度 {1:F0} 度", "Arm {0:F1}  Angle {1:F0} deg"),
                        Units.FeetToCm(set.HookLength), set.HookAngle * 180 / Math.PI)
                    : string.Empty),
            Fill = PreviewBrushes.Dimension, ZIndex = 10
        });
        // Counts markers after the station filter, so it reports the bars crossing this section
        // rather than all bars in the layout. The text sits 22 units above the bottom edge.
        int visibleBars = Bars.Count;
        Annotations.Add(new PreviewText
        {
            Left = 10, Top = _viewportHeight - 22,
            Text = MelteLor.Localization.Text(
                $"显示 {visibleBars} 根钢筋",
                $"{visibleBars} bars displayed"),
            Fill = PreviewBrushes.Dimension, ZIndex = 10
        });
    }
}
