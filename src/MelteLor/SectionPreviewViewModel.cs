using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;

using GeometryPoint = System.Windows.Point;

namespace MelteLor
{
    public sealed class SectionPreviewViewModel : ObservableObject
    {
        /// <summary>
        /// Pixels kept free on every side for labels. A viewport smaller than 104 pixels in either
        /// direction draws nothing.
        /// </summary>
        private const double Margin = 52;
        private double _viewportWidth;
        private double _viewportHeight;
        private ColumnGeometry _geometry;
        private IReadOnlyList<BarPlacement> _placements;
        private LongitudinalDefinition _longitudinal;
        private ShapeInfo _stirrupShape;
        private double _cover;
        private double _stirrupDiameter;
        private string _emptyMessage = Strings.PreviewIdle;
        private string _contextLabel = string.Empty;

        public ObservableCollection<PreviewRect> BackgroundShapes { get; } =
            new ObservableCollection<PreviewRect>();

        public ObservableCollection<PreviewRect> Stirrups { get; } =
            new ObservableCollection<PreviewRect>();

        public ObservableCollection<PreviewPath> StirrupPaths { get; } =
            new ObservableCollection<PreviewPath>();

        public ObservableCollection<PreviewLine> Hooks { get; } =
            new ObservableCollection<PreviewLine>();

        public ObservableCollection<PreviewBar> Bars { get; } =
            new ObservableCollection<PreviewBar>();

        public ObservableCollection<PreviewText> Annotations { get; } =
            new ObservableCollection<PreviewText>();

        /// <summary>
        /// Viewport size comes from the view. A new value triggers a rebuild only when Set reports
        /// a change.
        /// </summary>
        public double ViewportWidth
        {
            get { return _viewportWidth; }
            set { if (Set(ref _viewportWidth, value, nameof(ViewportWidth))) Rebuild(); }
        }

        public double ViewportHeight
        {
            get { return _viewportHeight; }
            set { if (Set(ref _viewportHeight, value, nameof(ViewportHeight))) Rebuild(); }
        }

        /// <summary>
        /// Based only on the bar count, so a section drawn without bars still counts as empty.
        /// </summary>
        public bool IsEmpty { get { return Bars.Count == 0; } }

        public string EmptyMessage
        {
            get { return _emptyMessage; }
            private set { Set(ref _emptyMessage, value, nameof(EmptyMessage)); }
        }

        public string ContextLabel
        {
            get { return _contextLabel; }
            private set { Set(ref _contextLabel, value, nameof(ContextLabel)); }
        }

        /// <summary>
        /// Replaces all stored inputs at once before a single rebuild. A null error falls back to
        /// the idle message, and a null geometry clears the context label.
        /// </summary>
        public void Update(ColumnGeometry geometry,
            IReadOnlyList<BarPlacement> placements,
            LongitudinalDefinition longitudinal,
            ShapeInfo stirrupShape,
            double cover,
            double stirrupDiameter,
            string error)
        {
            _geometry = geometry;
            _placements = placements;
            _longitudinal = longitudinal;
            _stirrupShape = stirrupShape;
            _cover = cover;
            _stirrupDiameter = stirrupDiameter;
            EmptyMessage = error ?? Strings.PreviewIdle;
            ContextLabel = geometry == null
                ? string.Empty
                : BuildContextLabel(geometry);
            Rebuild();
        }

        private static string BuildContextLabel(ColumnGeometry geometry)
        {
            // Level names are joined with the range separator, and both heights are converted from
            // feet to centimetres.
            var levelText = geometry.Levels.Count > 0
                ? string.Join(Strings.LevelRangeSeparator,
                    geometry.Levels.Select(level => level.Name))
                : Strings.PreviewLevelUnavailable;
            return string.Format(Strings.PreviewContext, levelText,
                Units.FeetToCm(geometry.ClearHeight), Units.FeetToCm(geometry.Height));
        }

        /// <summary>
        /// The collections are cleared before any guard, so every early return leaves the preview
        /// blank rather than stale.
        /// </summary>
        private void Rebuild()
        {
            BackgroundShapes.Clear();
            Stirrups.Clear();
            StirrupPaths.Clear();
            Hooks.Clear();
            Bars.Clear();
            Annotations.Clear();

            try
            {
                if (_geometry == null || _placements == null ||
                    _viewportWidth < Margin * 2 || _viewportHeight < Margin * 2)
                    return;

                var width = _geometry.Width;
                var depth = _geometry.Depth;
                if (width <= 0 || depth <= 0) return;

                // The smaller ratio keeps both sides inside the viewport. For example, a 500 x 400
                // px viewport and a 2 ft x 1 ft section give min(396/2, 296/1) = 198 px per foot.
                // That makes halfWidth 198 px and halfDepth 99 px.
                var scale = Math.Min((_viewportWidth - Margin * 2) / width,
                    (_viewportHeight - Margin * 2) / depth);
                var centerX = _viewportWidth / 2;
                var centerY = _viewportHeight / 2;
                var halfWidth = width * scale / 2;
                var halfDepth = depth * scale / 2;

                // For a circular section, half the scaled width is used as the radius, so the
                // depth does not affect the shape.
                if (_geometry.IsCircular)
                {
                    BuildCircularBackground(centerX, centerY, halfWidth, scale);
                }
                else
                {
                    BuildBackground(centerX, centerY, halfWidth, halfDepth, scale);
                }
                // Bars come after the background and before the annotations in both cases, and the
                // annotations reuse the same centre and half-sizes.
                BuildBars(centerX, centerY, halfWidth, halfDepth, scale);
                if (_geometry.IsCircular)
                {
                    BuildCircularAnnotations(centerX, centerY, halfWidth);
                }
                else
                {
                    BuildAnnotations(centerX, centerY, halfWidth, halfDepth,
                        width, depth);
                }
            }
            finally
            {
                // Runs even after an early return or an exception, so bindings always re-read
                // IsEmpty after the collections change.
                OnPropertyChanged(nameof(IsEmpty));
            }
        }

        private void BuildCircularBackground(double centerX, double centerY,
            double radius, double scale)
        {
            // A square with its corner radius equal to half its side gives the circular outline.
            BackgroundShapes.Add(RoundRect(centerX, centerY, radius,
                PreviewBrushes.Concrete, PreviewBrushes.ConcreteEdge, 1.5, 0));

            // Cover is converted from feet to pixels with the same scale. The dashed cover circle
            // is only drawn while more than 1 px of radius remains inside it.
            var cover = _cover * scale;
            if (radius - cover > 1.0)
            {
                var coverLine = RoundRect(centerX, centerY, radius - cover,
                    null, PreviewBrushes.CoverLine, 1, 1);
                coverLine.DashArray = new DoubleCollection { 4, 3 };
                BackgroundShapes.Add(coverLine);
            }

            // The hoop centreline lies one cover plus half a stirrup diameter inside the edge. The
            // stroke never falls below 1.5 px. For example, with radius 100 px, cover 20 px and
            // stirrup 4 px, the centre radius is 78 px and the radius passed on is 80 px.
            var hoopCenterRadius = radius - cover - _stirrupDiameter * scale / 2.0;
            var hoopStroke = Math.Max(1.5, _stirrupDiameter * scale);
            if (hoopCenterRadius > 1.0)
                Stirrups.Add(RoundRect(centerX, centerY,
                    hoopCenterRadius + hoopStroke / 2.0,
                    null, PreviewBrushes.Stirrup, hoopStroke, 2));
        }

        /// <summary>
        /// Builds a square of side 2 * radius centred on the given point, with the corner radius
        /// set to the full radius.
        /// </summary>
        private PreviewRect RoundRect(double centerX, double centerY,
            double radius, Brush fill, Brush stroke, double thickness, int zIndex)
        {
            return new PreviewRect
            {
                Left = centerX - radius,
                Top = centerY - radius,
                Width = radius * 2,
                Height = radius * 2,
                CornerRadius = radius,
                Fill = fill,
                Stroke = stroke,
                StrokeThickness = thickness,
                ZIndex = zIndex
            };
        }

        private void BuildCircularAnnotations(double centerX, double centerY,
            double radius)
        {
            // Labels use fixed pixel offsets from the circle, so their spacing does not change
            // with scale. The diameter label is based on the geometry's Diameter, not on the width
            // used for drawing.
            Annotations.Add(new PreviewText
            {
                Left = centerX - 30, Top = centerY + radius + 12,
                Text = string.Format(Strings.PreviewDiameter,
                    Units.FeetToCm(_geometry.Diameter)),
                Fill = PreviewBrushes.Dimension, ZIndex = 5
            });
            Annotations.Add(new PreviewText
            {
                Left = centerX - radius, Top = centerY - radius - 22,
                Text = string.Format(Strings.PreviewCover, Units.FeetToCm(_cover)),
                Fill = PreviewBrushes.Dimension, ZIndex = 5
            });
            Annotations.Add(new PreviewText
            {
                Left = centerX + radius + 8, Top = centerY - 8,
                Text = Strings.PreviewXAxis, Fill = PreviewBrushes.Axis, ZIndex = 5
            });
            Annotations.Add(new PreviewText
            {
                Left = centerX - 8, Top = centerY - radius - 38,
                Text = Strings.PreviewYAxis, Fill = PreviewBrushes.Axis, ZIndex = 5
            });
        }

        private void BuildBackground(double centerX, double centerY,
            double halfWidth, double halfDepth, double scale)
        {
            BackgroundShapes.Add(new PreviewRect
            {
                Left = centerX - halfWidth, Top = centerY - halfDepth,
                Width = halfWidth * 2, Height = halfDepth * 2,
                Fill = PreviewBrushes.Concrete,
                Stroke = PreviewBrushes.ConcreteEdge,
                StrokeThickness = 1.5, ZIndex = 0
            });

            // The dashed rectangle is inset by the scaled cover on all sides and is skipped when
            // either inner half-size would be 1 px or less.
            var cover = _cover * scale;
            if (halfWidth - cover > 1.0 && halfDepth - cover > 1.0)
            {
                BackgroundShapes.Add(new PreviewRect
                {
                    Left = centerX - halfWidth + cover, Top = centerY - halfDepth + cover,
                    Width = (halfWidth - cover) * 2, Height = (halfDepth - cover) * 2,
                    Stroke = PreviewBrushes.CoverLine, StrokeThickness = 1,
                    DashArray = new DoubleCollection { 4, 3 }, ZIndex = 1
                });
            }

            // The hoop rectangle is placed on the stirrup centreline: cover plus half the scaled
            // stirrup diameter in from each face.
            var hoopCenterOffset = cover + _stirrupDiameter * scale / 2.0;
            var hoopStroke = Math.Max(1.5, _stirrupDiameter * scale);
            if (halfWidth - hoopCenterOffset > 1.0 && halfDepth - hoopCenterOffset > 1.0)
            {
                var hoopLeft = centerX - halfWidth + hoopCenterOffset;
                var hoopTop = centerY - halfDepth + hoopCenterOffset;
                var hoopWidth = (halfWidth - hoopCenterOffset) * 2;
                var hoopHeight = (halfDepth - hoopCenterOffset) * 2;
                // A stirrup shape with geometry is drawn as a path inside the hoop box. Otherwise
                // a rounded rectangle is used, with its corner radius capped at 10 px or twice the
                // stroke, whichever is smaller.
                if (_stirrupShape?.BrowserGeometry != null)
                {
                    StirrupPaths.Add(new PreviewPath
                    {
                        Left = hoopLeft, Top = hoopTop,
                        Width = hoopWidth, Height = hoopHeight,
                        Data = _stirrupShape.BrowserGeometry,
                        Stroke = PreviewBrushes.Stirrup,
                        StrokeThickness = hoopStroke, ZIndex = 2
                    });
                }
                else
                {
                    Stirrups.Add(new PreviewRect
                    {
                        Left = hoopLeft, Top = hoopTop,
                        Width = hoopWidth, Height = hoopHeight,
                        Stroke = PreviewBrushes.Stirrup,
                        StrokeThickness = hoopStroke,
                        CornerRadius = Math.Min(10, hoopStroke * 2), ZIndex = 2
                    });
                }
            }
        }

        private void BuildBars(double centerX, double centerY, double halfWidth,
            double halfDepth, double scale)
        {
            // Hooks are drawn for every bar only when the longitudinal definition asks for a
            // bottom or top hook.
            var showHooks = _longitudinal != null &&
                            (_longitudinal.UseBottomHook || _longitudinal.UseTopHook);
            foreach (var placement in _placements)
            {
                // Bars keep a minimum size of 5 px so thin bars in large sections stay visible and
                // clickable.
                var diameter = Math.Max(5, placement.BarType.BarModelDiameter * scale);
                var centerlineU = placement.U;
                var centerlineV = placement.V;
                var x = centerX + centerlineU * scale;
                // V is negated because screen Y grows downward while the section's V axis grows
                // upward.
                var y = centerY - centerlineV * scale;
                double dx, dy;
                if (showHooks)
                {
                    (dx, dy) = RebarGenerationService.HookOffsetDirection(
                        _geometry, placement, _longitudinal.BendDirection);
                    // Hook length is twelve bar diameters, clamped for tiny or
                    // narrow sections.
                    var length = Math.Min(Math.Max(10, placement.BarType.BarModelDiameter * 12 * scale),
                        Math.Min(halfWidth, halfDepth) * 0.55);
                    // The hook starts at the bar centre. DeltaY flips the sign of dy for the same
                    // screen-axis reason as y.
                    Hooks.Add(new PreviewLine
                    {
                        Left = x, Top = y, DeltaX = dx * length, DeltaY = -dy * length,
                        Stroke = PreviewBrushes.Hook,
                        StrokeThickness = Math.Max(1.5, diameter * 0.55), ZIndex = 3
                    });
                }
                // Corner bars get a different fill from the other bars. The tooltip shows the
                // nominal diameter and the U/V position in centimetres with one decimal.
                Bars.Add(new PreviewBar
                {
                    Left = x - diameter / 2, Top = y - diameter / 2, Diameter = diameter,
                    Fill = placement.Role == BarRole.Corner ? PreviewBrushes.BarCorner : PreviewBrushes.BarFace,
                    ToolTip = (_geometry.IsCircular
                        ? Strings.PreviewCircularBar
                        : placement.Role == BarRole.Corner ? Strings.PreviewCornerBar : Strings.PreviewFaceBar)
                        + Environment.NewLine + "Ø " + Units.FeetToCm(placement.BarType.BarNominalDiameter).ToString("0.0")
                        + " cm; X=" + Units.FeetToCm(placement.U).ToString("0.0")
                        + ", Y=" + Units.FeetToCm(placement.V).ToString("0.0"),
                    ZIndex = 4
                });
            }
        }

        private void BuildAnnotations(double centerX, double centerY, double halfWidth,
            double halfDepth, double width, double depth)
        {
            Annotations.Add(new PreviewText
            {
                Left = centerX - 26, Top = centerY + halfDepth + 12,
                Text = string.Format(Strings.PreviewColumnWidth, Units.FeetToCm(width)),
                Fill = PreviewBrushes.Dimension, ZIndex = 5
            });
            // The depth label is rotated -90 degrees and placed left of the section so it reads
            // along the vertical side.
            Annotations.Add(new PreviewText
            {
                Left = centerX - halfWidth - 36, Top = centerY + 26,
                Angle = -90,
                Text = string.Format(Strings.PreviewColumnDepth, Units.FeetToCm(depth)),
                Fill = PreviewBrushes.Dimension, ZIndex = 5
            });
            // The cover label sits above the top-left corner, and the Y-axis label sits 16 px
            // higher, so the two do not overlap.
            Annotations.Add(new PreviewText
            {
                Left = centerX - halfWidth, Top = centerY - halfDepth - 22,
                Text = string.Format(Strings.PreviewCover, Units.FeetToCm(_cover)),
                Fill = PreviewBrushes.Dimension, ZIndex = 5
            });
            Annotations.Add(new PreviewText
            {
                Left = centerX + halfWidth + 8, Top = centerY - 8,
                Text = Strings.PreviewXAxis, Fill = PreviewBrushes.Axis, ZIndex = 5
            });
            Annotations.Add(new PreviewText
            {
                Left = centerX - 10, Top = centerY - halfDepth - 38,
                Text = Strings.PreviewYAxis, Fill = PreviewBrushes.Axis, ZIndex = 5
            });
        }
    }
}
