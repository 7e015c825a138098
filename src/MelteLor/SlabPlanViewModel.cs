/*
 * Builds a scaled plan preview from a SlabLayout as five observable collections of shapes:
 * concrete polygons, bricks, supports, bar lines and text. Update stores the layout. Rebuild then
 * runs again after every layout change, viewport resize or layer toggle, and starts from empty
 * collections each time. Rebuild fits the span range, widened to the support faces, and the cross
 * length into the viewport minus a margin at one uniform scale, and centres the drawing. Local
 * functions map slab coordinates to pixels. Outline rings, bricks, supports, bar runs with hooks,
 * and a summary line are then added in turn.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using App.Icons;

namespace MelteLor;

#nullable enable

/// <summary>
///     Turns a <see cref="SlabLayout" /> into flat, laid-out shapes in slab coordinates mapped onto a
///     pixel surface.
/// </summary>
public sealed class SlabPlanViewModel : ObservableObject
{
    /// <summary>
    /// Pixels kept free on each side. Nothing is drawn when the viewport is narrower or shorter
    /// than 68 pixels.
    /// </summary>
    private const double Margin = 34;
    /// <summary>
    /// Pixel offset added to the Y of negative along-span bars and their hooks.
    /// </summary>
    private const double NegativeNudge = -4;

    private bool _showBricks = true;
    private bool _showNegative = true;
    private bool _showRibs = true;
    private bool _showSupports = true;

    private bool _showTemperature = true;
    private double _viewportHeight;

    private double _viewportWidth;
    private SlabLayout? _layout;

    public ObservableCollection<PreviewPolygon> Concrete { get; } = new();
    public ObservableCollection<PreviewRect> Bricks { get; } = new();
    public ObservableCollection<PreviewRect> Supports { get; } = new();
    public ObservableCollection<PreviewLine> Bars { get; } = new();
    public ObservableCollection<PreviewText> Annotations { get; } = new();

    /// <summary>
    /// The setter is private, so Rebuild raises the change notification itself after assigning the
    /// title.
    /// </summary>
    public string Title { get; private set; } = Resources.Messages.BeV();

    /// <summary>
    /// Each setter rebuilds only when Set returns true. Assigning an unchanged value does not
    /// redraw.
    /// </summary>
    public double ViewportWidth
    {
        get => _viewportWidth;
        set
        {
            if ( Set(ref _viewportWidth, value, Resources.Messages.awQ()) )
            {
                Rebuild();
            }
        }
    }

    public double ViewportHeight
    {
        get => _viewportHeight;
        set
        {
            if ( Set(ref _viewportHeight, value, Resources.Messages.awq()) )
            {
                Rebuild();
            }
        }
    }

    public bool ShowRibs
    {
        get => _showRibs;
        set
        {
            if ( Set(ref _showRibs, value, Resources.Messages.Beq()) )
            {
                Rebuild();
            }
        }
    }

    public bool ShowNegative
    {
        get => _showNegative;
        set
        {
            if ( Set(ref _showNegative, value, Resources.Messages.BeR()) )
            {
                Rebuild();
            }
        }
    }

    public bool ShowTemperature
    {
        get => _showTemperature;
        set
        {
            if ( Set(ref _showTemperature, value, Resources.Messages.Ber()) )
            {
                Rebuild();
            }
        }
    }

    public bool ShowSupports
    {
        get => _showSupports;
        set
        {
            if ( Set(ref _showSupports, value, Resources.Messages.awu()) )
            {
                Rebuild();
            }
        }
    }

    public bool ShowBricks
    {
        get => _showBricks;
        set
        {
            if ( Set(ref _showBricks, value, Resources.Messages.BeS()) )
            {
                Rebuild();
            }
        }
    }

    /// <summary>
    /// False when no layout has been given yet.
    /// </summary>
    public bool HasBricks => _layout is { Bricks.Count: > 0 };

    /// <summary>
    ///     Above this many bricks, each row is drawn as merged runs instead of one glyph per brick.
    /// </summary>
    private const int MaxBricksDrawn = 700;

    /// <summary>
    /// Raises a property-change notification before rebuilding, so bindings see the new layout
    /// state.
    /// </summary>
    public void Update(SlabLayout layout)
    {
        _layout = layout;
        OnPropertyChanged(Resources.Messages.Bes());
        Rebuild();
    }

    /// <summary>
    /// Even-odd ray test. For each edge that straddles p's Cross value, it checks whether the
    /// crossing point lies beyond p along Span, and flips the result each time it does. The
    /// division is evaluated only for straddling edges, so its denominator is never zero.
    /// </summary>
    private static bool Inside(List<SlabPoint> ring, SlabPoint p)
    {
        var inside = false;
        for ( int i = 0, j = ring.Count - 1; i < ring.Count; j = i++ )
        {
            var a = ring[i];
            var b = ring[j];
            if ( a.Cross > p.Cross != b.Cross > p.Cross && p.Span < (b.Span - a.Span) * (p.Cross - a.Cross) / (b.Cross - a.Cross) + a.Span )
            {
                inside = !inside;
            }
        }

        return inside;
    }

    /// <summary>
    /// Clearing first means every early return below leaves an empty preview rather than stale
    /// shapes.
    /// </summary>
    private void Rebuild()
    {
        Concrete.Clear();
        Bricks.Clear();
        Supports.Clear();
        Bars.Clear();
        Annotations.Clear();

        if ( _layout == null || _viewportWidth < Margin * 2 || _viewportHeight < Margin * 2 )
        {
            return;
        }

        var g = _layout.Geometry;
        double spanLength = g.SpanLength;
        double crossLength = g.CrossLength;

        // A zero extent would make the scale below divide by zero.
        if ( spanLength <= 0 || crossLength <= 0 )
        {
            return;
        }

        // The drawn span is widened to the faces of the supports that have a width.
        double spanFrom = Math.Min(g.SpanMin, (g.Supports.Where(c => c.Width > 1e-6 ).Select(c => c.FaceBefore).DefaultIfEmpty(g.SpanMin).Min()));
        // Despite the name, spanTo holds the drawn width. With SpanMin 0, SpanMax 5 and one
        // support with faces at -0.15 and 5.15, spanFrom is -0.15 and spanTo is 5.3.
        double spanTo = Math.Max(g.SpanMax, g.Supports.Where(c => c.Width > 1e-6 ).Select(c => c.FaceAfter).DefaultIfEmpty(g.SpanMax).Max()) - spanFrom;

        // The smaller ratio keeps the whole slab visible. For example, a 600 by 400 viewport with
        // a 4-unit cross length gives min(532/5.3, 332/4) = 83, so left = (600 - 439.9) / 2 ≈ 80
        // and top = 34.
        double scale = Math.Min((_viewportWidth - Margin * 2) / spanTo, (_viewportHeight - Margin * 2) / crossLength);
        double left = (_viewportWidth - spanTo * scale) / 2;
        double top = (_viewportHeight - crossLength * scale) / 2;

        // These mappings capture spanFrom, scale, left and top from this rebuild. Y grows downward
        // as Cross grows.
        double X(double span) => left + (span - spanFrom) * scale;
        double Y(double cross) => top + (cross - g.CrossMin) * scale;
        Point P(SlabPoint p) => new(X(p.Span), Y(p.Cross));

        // The third value is the distance between the first two ribs, or 0 when there are fewer
        // than two ribs.
        Title = string.Format(Resources.Messages.BeT(), Units.FeetToCm(spanLength), Units.FeetToCm(crossLength), Units.FeetToCm(_layout.Ribs.Count > 1 ? _layout.Ribs[1].Cross - _layout.Ribs[0].Cross : 0 ));
        OnPropertyChanged(Resources.Messages.avx());

        // One polygon per outline ring; a ring lying inside an earlier one is drawn as a hole.
        for ( int r = 0; r < g.Outline.Count; r++ )
        {
            var probe = g.Outline[r][0];
            // Only the ring's first point is tested, and only against rings listed before it. An
            // inner ring must therefore follow its outer ring to be treated as a hole.
            bool hole = Enumerable.Range(0, r).Any(c => Inside(g.Outline[c], probe ));
            // Holes get no fill and ZIndex 2, so their dashed edge draws above the bricks at
            // ZIndex 1.
            Concrete.Add(new PreviewPolygon(){Points = new PointCollection(g.Outline[r].Select(P)), Fill = hole ? null : PreviewBrushes.Concrete, Stroke = hole ? PreviewBrushes.SegmentCut : PreviewBrushes.ConcreteEdge, StrokeThickness = hole ? 1.2 : 1.6, DashArray = hole ? new DoubleCollection(new double[]{3, 2} ) : null, ToolTip = hole ? Resources.Messages.Bet() : Resources.Messages.VQ(), ZIndex = hole ? 2 : 0});
        }

        if ( _showBricks && _layout.Bricks.Count > 0 )
        {
            if ( _layout.Bricks.Count <= MaxBricksDrawn )
            {
                foreach ( var brick in _layout.Bricks )
                {
                    Bricks.Add(new PreviewRect(){Left = X(brick.Start), Top = Y(brick.Cross - brick.Width / 2), Width = Math.Max(1, brick.Length * scale), Height = Math.Max(1, brick.Width * scale), Fill = SlabBarStyle.Brick, Stroke = brick.IsCut ? PreviewBrushes.SegmentCut : SlabBarStyle.BrickEdge, StrokeThickness = brick.IsCut ? 1.0 : 0.5, ZIndex = 1});
                }
            }
            else
            {
                // Too many bricks to draw one by one: touching bricks in each row are merged into one rectangle.
                foreach ( var row in _layout.Bricks.GroupBy(c => Math.Round(c.Cross, 6) ) )
                {
                    // Rows are grouped by Cross rounded to six decimals, so tiny floating
                    // differences do not split a row. Merged rectangles take the first brick's
                    // width and lose the cut styling.
                    var bricks = row.OrderBy(c => c.Start ).ToList();
                    double from = bricks[0].Start;
                    double to = bricks[0].End;
                    double width = bricks[0].Width;

                    // Reads the current from, to and width values, so it must run before from is
                    // moved to a new run.
                    void Flush()
                    {
                        Bricks.Add(new PreviewRect(){Left = X(from), Top = Y(row.Key - width / 2), Width = Math.Max(1, (to - from) * scale), Height = Math.Max(1, width * scale), Fill = SlabBarStyle.Brick, Stroke = SlabBarStyle.BrickEdge, StrokeThickness = 0.5, ZIndex = 1});
                    }

                    for ( int i = 1; i < bricks.Count; i++ )
                    {
                        // A gap larger than 1e-6 closes the current rectangle. Bricks at [0, 0.3],
                        // [0.3, 0.6] and [0.7, 1.0] become two rectangles, [0, 0.6] and [0.7,
                        // 1.0].
                        if ( bricks[i].Start - to > 1e-6 )
                        {
                            Flush();
                            from = bricks[i].Start;
                        }

                        to = bricks[i].End;
                    }

                    Flush();
                }
            }
        }

        if ( _showSupports )
        {
            foreach ( var support in g.Supports )
            {
                // Supports without width are skipped, the same way they are left out of the span
                // widening.
                if ( support.Width <= 1e-6 )
                {
                    continue;
                }

                // Each support spans the full cross length and is drawn at least 2 pixels wide.
                Supports.Add(new PreviewRect(){Left = X(support.FaceBefore), Top = Y(g.CrossMin), Width = Math.Max(2, support.Width * scale), Height = crossLength * scale, Fill = PreviewBrushes.Beam, Stroke = PreviewBrushes.Level, StrokeThickness = 1, ZIndex = 1});
            }
        }

        foreach ( var run in _layout.Runs )
        {
            // Positive runs follow the ShowRibs toggle. Supports and concrete outlines are not
            // filtered here.
            if ( !Visible(run.Role) )
            {
                continue;
            }

            var barBrush = SlabBarStyle.BrushForRole(run.Role);

            for ( int i = 0; i < run.Count; i++ )
            {
                // Bar i sits at Offset + i × Spacing. With Offset 0.05 and Spacing 0.4, bar 2 lies
                // at 0.85.
                double cross = run.Offset + i * run.Spacing;
                double nudge = run.Role == SlabBarRole.Negative ? NegativeNudge : 0; // so a bar sits just above its rib

                // Along-span runs become horizontal lines and the others vertical lines. Negatives
                // are thicker and drawn on top.
                if ( run.AlongSpan )
                {
                    Bars.Add(new PreviewLine(){Left = X(run.Start), Top = Y(cross) + nudge, DeltaX = (run.End - run.Start) * scale, DeltaY = 0, Stroke = barBrush, StrokeThickness = run.Role == SlabBarRole.Negative ? 2.2 : 1.5, ZIndex = run.Role == SlabBarRole.Negative ? 5 : 4});
                }
                else
                {
                    Bars.Add(new PreviewLine(){Left = X(cross), Top = Y(run.Start), DeltaX = 0, DeltaY = (run.End - run.Start) * scale, Stroke = barBrush, StrokeThickness = 1.0, ZIndex = 3});
                }

                // Hooks are drawn at whichever ends of the bar have them.
                if ( run.AlongSpan && run.Hook != null)
                {
                    if ( run.HookAtStart )
                    {
                        Hook(run, run.Start, -1, Y(cross) + nudge, barBrush);
                    }

                    if ( run.HookAtEnd )
                    {
                        Hook(run, run.End, 1, Y(cross) + nudge, barBrush);
                    }
                }
            }
        }

        // The summary sits 20 pixels above the drawing but never closer than 4 pixels to the top
        // edge.
        Annotations.Add(new PreviewText(){Left = left, Top = Math.Max(4, top - 20), Text = string.Format(Resources.Messages.BeU(), _layout.Ribs.Count, _layout.Runs.Count, _layout.BarCount, _layout.Bricks.Count > 0 ? string.Format(Resources.Messages.Beu(), _layout.Bricks.Count) : string.Empty ), Fill = PreviewBrushes.Dimension, ZIndex = 9});
        // The explicit return sits before the local Hook function, which is declared after it.
        return;

        // A hook: the bends at a bar's end, in colour and to scale.
        void Hook(SlabBarRun run, double end, int inward, double barY, Brush brush)
        {
            double sense = run.Role == SlabBarRole.Negative ? -1 : 1; // negatives are drawn upward

            List<(double Along, double Height)> steps = run.Hook.Points(end, run.Depth, inward, run.HookSense, 1);
            for ( int p = 0; p + 1 < steps.Count; p++ )
            {
                double ax = X(steps[p].Along);
                double ay = barY + sense * Math.Abs(steps[p].Height - run.Depth) * scale;
                double bx = X(steps[p + 1].Along);
                double by = barY + sense * Math.Abs(steps[p + 1].Height - run.Depth) * scale;
                Bars.Add(new PreviewLine(){Left = ax, Top = ay, DeltaX = bx - ax, DeltaY = by - ay, Stroke = brush, StrokeThickness = run.Role == SlabBarRole.Negative ? 2.2 : 1.5, ZIndex = run.Role == SlabBarRole.Negative ? 5 : 4});
            }
        }
    }

    /// <summary>
    /// Roles not listed here are always visible.
    /// </summary>
    private bool Visible(SlabBarRole role)
    {
        return role switch
        {
            SlabBarRole.Positive => _showRibs, SlabBarRole.Negative => _showNegative, SlabBarRole.Temperature => _showTemperature, _ => true
        };
    }
}
