/*
 * Builds a scaled cross-section preview of a ribbed slab as three observable collections:
 * rectangles, bar dots and text. All three are rebuilt from scratch whenever the viewport size
 * changes or Update supplies a new layout and definition. Width and depth use separate scales so
 * that a thin slab stays readable. Only the first few ribs are drawn, while the title reports the
 * real rib count. ZIndex stacks the parts in this order: concrete, rib gaps, topping line, bars,
 * then the cover label.
 */
#nullable enable
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using App.Icons;

namespace MelteLor
{
    /// <summary>
    /// 單向肋樓版斷面預覽：x 向右、y 為深度（朝上為正）。
    /// 顯示至多 6 組肋並標示實際總數。
    /// </summary>
    public sealed class SlabSectionViewModel : ObservableObject
    {
        /// <summary>
        /// Padding kept clear on every side of the viewport, in viewport units.
        /// </summary>
        private const double Margin = 40d;
        private const int MaxRibsShown = 6;

        private double _viewportWidth;
        public double ViewportWidth
        {
            get => _viewportWidth;
            // Rebuild runs only when Set reports a changed size.
            set { if (Set(ref _viewportWidth, value)) Rebuild(); }
        }

        private double _viewportHeight;
        public double ViewportHeight
        {
            get => _viewportHeight;
            set { if (Set(ref _viewportHeight, value)) Rebuild(); }
        }

        private SlabLayout? _layout;

        private SlabRebarDefinition? _definition;

        public ObservableCollection<PreviewRect> Shapes { get; } = new();
        public ObservableCollection<PreviewBar> Bars { get; } = new();
        public ObservableCollection<PreviewText> Annotations { get; } = new();

        public string Title { get; private set; } = "單向肋樓版斷面 (x→右, y 深度↑)";

        public void Update(SlabLayout? layout, SlabRebarDefinition? definition)
        {
            _layout = layout;
            _definition = definition;
            Rebuild();
        }

        private void Rebuild()
        {
            // Clearing happens before the guard, so invalid input leaves an empty preview rather
            // than stale shapes.
            Shapes.Clear();
            Bars.Clear();
            Annotations.Clear();

            if (_layout == null || _definition == null
                || _viewportWidth < 80 || _viewportHeight < 80)
                return;

            var g = _layout.Geometry;
            double thickness = g.Thickness;
            double pitch = _definition.RibPitch;
            double ribW = _definition.RibWidth;
            // The topping is clamped to the slab thickness so the gap height (thickness - top) is
            // never negative.
            double top = Math.Min(_definition.SlabTopping, thickness);

            if (thickness <= 0 || pitch <= 0)
                return;

            // At least one rib is drawn even when Ribs is empty, so spanWidth stays positive. With
            // 10 ribs, only 6 are shown.
            int shown = Math.Max(1, Math.Min(MaxRibsShown, _layout.Ribs.Count));
            double spanWidth = shown * pitch;
            double scale = Math.Min(
                (_viewportWidth - 2 * Margin) / spanWidth,
                (_viewportHeight - 2 * Margin) / thickness);
            // Depth is exaggerated up to 3.5 times the horizontal scale, capped by what fits
            // vertically. For example, a 600×300 viewport, a 2 ft pitch over 6 ribs and a 1 ft
            // thickness give scale = min(520/12, 220) ≈ 43.3 and depthScale ≈ 151.7, so the title
            // shows ×3.5.
            double depthScale = Math.Min(scale * 3.5, (_viewportHeight - 2 * Margin) / thickness);
            // Centres the drawn span horizontally and the section vertically.
            double left = (_viewportWidth - spanWidth * scale) / 2;
            double spanTop = (_viewportHeight - thickness * depthScale) / 2;

            // Title has no notifying setter, so the change is raised explicitly on the next line.
            Title = $"單向肋樓版斷面（顯示 {shown}/{_layout.Ribs.Count} 組肋，版厚 {Units.FeetToCm(thickness):0.#}cm，y 軸 ×{depthScale / scale:0.#}）";
            OnPropertyChanged(nameof(Title));

            double X(double x) => left + x * scale;
            // Depth increases upward, so a larger depth maps to a smaller screen y.
            double Y(double depth) => spanTop - depth * depthScale;

            Shapes.Add(new PreviewRect
            {
                Left = X(0),
                Top = Y(g.TopDepth),
                Width = spanWidth * scale,
                Height = thickness * depthScale,
                Fill = PreviewBrushes.Concrete,
                Stroke = PreviewBrushes.ConcreteEdge,
                StrokeThickness = 1.6,
                ZIndex = 0,
            });

            // Each gap starts after the rib width inside its pitch. A gap is skipped when the rib
            // fills the pitch or when the gap would pass the span end. The 1e-9 tolerance keeps
            // the last gap, which ends exactly at shown * pitch.
            for (int k = 0; k < shown; k++)
            {
                double ribLeft = k * pitch + ribW;
                double gapW = pitch - ribW;
                if (gapW <= 0 || ribLeft + gapW > spanWidth + 1e-9)
                    continue;

                // Brick infill needs both the enabled flag and bricks in the layout; otherwise the
                // gap is drawn as a dashed outline.
                bool infill = _definition.Bricks.Enabled && _layout.Bricks.Count > 0;
                Shapes.Add(new PreviewRect
                {
                    Left = X(ribLeft),
                    Top = Y(-top),
                    Width = gapW * scale,
                    Height = (thickness - top) * depthScale,
                    Fill = infill ? SlabBarStyle.Brick : PreviewBrushes.Beam,
                    Stroke = infill ? SlabBarStyle.BrickEdge : PreviewBrushes.CoverLine,
                    StrokeThickness = 1,
                    DashArray = infill ? null : new DoubleCollection(new double[] { 4, 3 }),
                    ZIndex = 1,
                });
            }

            // 頂板面
            Shapes.Add(new PreviewRect
            {
                Left = X(0),
                Top = Y(-top),
                Width = spanWidth * scale,
                Height = 0,
                Stroke = PreviewBrushes.Dimension,
                StrokeThickness = 1,
                DashArray = new DoubleCollection(new double[] { 6, 4 }),
                ZIndex = 2,
            });

            // Bar dots represent 1.4 cm at the current scale but are never smaller than 5.
            double d = Math.Max(5, Units.CmToFeet(1.4) * scale);
            foreach (var role in new[] { SlabBarRole.Positive, SlabBarRole.Negative, SlabBarRole.Temperature })
            {
                // Only the first run of each role is drawn, and roles without a run are skipped.
                var run = _layout.Runs.FirstOrDefault(r => r.Role == role);
                if (run == null)
                    continue;

                var brush = SlabBarStyle.BrushForRole(role);

                if (role == SlabBarRole.Temperature)
                {
                    double sp = _definition.Temperature.Spacing;
                    if (sp <= 0)
                        continue;
                    // Temperature bars are spread along the whole span from half a spacing in.
                    // With a 1 ft spacing over 12 ft, that gives dots at 0.5 through 11.5, twelve
                    // in all.
                    for (double y = sp / 2; y < spanWidth; y += sp)
                        Bars.Add(new PreviewBar
                        {
                            Left = X(y) - d / 2,
                            Top = Y(run.Depth) - d / 2,
                            Diameter = d,
                            Fill = brush,
                            ToolTip = SlabBarStyle.LabelForRole(role) + " " + run.BarType.Name,
                            ZIndex = 6,
                        });
                }
                else
                {
                    for (int k = 0; k < shown; k++)
                    {
                        // Bottom and top bars are placed one per shown rib, at the rib centre.
                        double y = ribW / 2 + k * pitch;
                        Bars.Add(new PreviewBar
                        {
                            Left = X(y) - d / 2,
                            Top = Y(run.Depth) - d / 2,
                            Diameter = d,
                            Fill = brush,
                            ToolTip = SlabBarStyle.LabelForRole(role) + " " + run.BarType.Name,
                            ZIndex = 7,
                        });
                    }
                }
            }

            // The cover label sits just above the section but never closer than 4 to the viewport
            // top.
            Annotations.Add(new PreviewText
            {
                Left = left,
                Top = Math.Max(4, spanTop - 20),
                Text = $"↑ {Units.FeetToCm(_layout.TopCover):0.#}cm 表面",
                Fill = PreviewBrushes.Dimension,
                ZIndex = 9,
            });
        }
    }
}
