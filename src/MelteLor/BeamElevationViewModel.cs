/*
 * Turns a beam chain and its bar layout into rectangles, lines and text in viewport pixels for a
 * view to bind. Every change of input, size or toggle goes through Rebuild, which clears all four
 * collections and refills them. Stations map linearly to x, while depth gets its own, usually
 * exaggerated, vertical scale.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Annotations;

namespace MelteLor
{
    /// <summary>Side elevation drawn in exact chain stations.</summary>
    public sealed class BeamElevationViewModel : ObservableObject
    {
        /// <summary>
        /// Rebuild draws nothing unless the viewport is at least 84 wide and 112 tall, which is
        /// both margins plus 40.
        /// </summary>
        private const double MarginX = 42;
        private const double MarginTop = 26;
        private const double MarginBottom = 46;
        private double _viewportWidth, _viewportHeight;
        private bool _showBars = true, _showStirrups = true, _showSupports = true;
        private BeamChain _chain;
        private BeamLayout _layout;
        private double _station;

        public ObservableCollection<PreviewRect> Bodies { get; } =
            new ObservableCollection<PreviewRect>();
        public ObservableCollection<PreviewLine> Bars { get; } =
            new ObservableCollection<PreviewLine>();
        /// <summary>
        /// Also receives the dashed cut-station marker, which is added outside the toggle checks
        /// and so shows even when ShowStirrups is false.
        /// </summary>
        public ObservableCollection<PreviewLine> Stirrups { get; } =
            new ObservableCollection<PreviewLine>();
        public ObservableCollection<PreviewText> Annotations { get; } =
            new ObservableCollection<PreviewText>();

        public double ViewportWidth { get => _viewportWidth;
            set { if (Set(ref _viewportWidth, value)) Rebuild(); } }
        public double ViewportHeight
        {
            get => _viewportHeight;
            set { if (Set(ref _viewportHeight, value)) Rebuild(); }
        }

        public bool ShowBars
        {
            get => _showBars;
            set { if (Set(ref _showBars, value)) Rebuild(); }
        }

        public bool ShowStirrups
        {
            get => _showStirrups;
            set { if (Set(ref _showStirrups, value)) Rebuild(); }
        }

        public bool ShowSupports
        {
            get => _showSupports;
            set { if (Set(ref _showSupports, value)) Rebuild(); }
        }

        /// <summary>
        /// Stores all three inputs before one Rebuild, so the drawing never mixes a new chain with
        /// an old layout.
        /// </summary>
        public void Update(BeamChain chain, BeamLayout layout, double station)
        {
            _chain = chain;
            _layout = layout;
            _station = station;
            Rebuild();
        }

        private void Rebuild()
        {
            Bodies.Clear();
            Bars.Clear();
            Stirrups.Clear();
            Annotations.Clear();

            if (_chain == null || _layout == null || _chain.Spans.Count == 0
                || _viewportWidth < MarginX * 2 || _viewportHeight < MarginTop + MarginBottom + 40)
            {
                return;
            }

            // A non-positive length or depth would make a scale zero or infinite, so nothing is
            // drawn.
            double length = _chain.TotalLength;
            double deepest = _chain.Spans.Max(s => s.Height);
            if (length <= 0 || deepest <= 0)
            {
                return;
            }

            double scaleX = (_viewportWidth - MarginX * 2) / length;
            double supportDepth = deepest * scaleX;
            double usableHeight = _viewportHeight - MarginTop - MarginBottom;
            // The band is three times its true-scale depth, at least 56 px, capped at 55% of
            // usable height. Example: width 884 and length 20 give scaleX 40; deepest 2 gives 80,
            // tripled to 240; height 400 leaves 328, capped at 180.4, so scaleY is 90.2.
            double depth = Math.Min(usableHeight * 0.55, Math.Max(56, supportDepth * 3));
            double scaleY = depth / deepest;
            double left = MarginX;
            // After 18 px for span labels, the band is centred in the leftover height; above, top
            // is 44 + 73.8 = 117.8.
            double top = MarginTop + 18 + Math.Max(0, (usableHeight - depth) / 2);

            // Pixel y grows downward, so Y subtracts elevation. It measures from each span's own
            // top face, so all spans share the top line and deeper spans hang lower.
            double X(double station) => left + station * scaleX;
            double Y(double elevation, BeamSpan span) =>
                top + (span.CentreUp + span.Height / 2 - elevation) * scaleY;

            if (_showSupports)
            {
                foreach (BeamSupport support in _chain.Supports)
                {
                    if (support.IsEnd || support.Width <= 0)
                    {
                        continue;
                    }

                    // Starts at the leading face, overhangs the band by 14 px above and below, and
                    // is at least 2 px wide.
                    Bodies.Add(new PreviewRect
                    {
                        Left = X(support.FaceBefore),
                        Top = top - 14,
                        Width = Math.Max(2, support.Width * scaleX),
                        Height = depth + 28,
                        Fill = PreviewBrushes.Beam,
                        Stroke = PreviewBrushes.Boundary,
                        StrokeThickness = 1.2,
                        ZIndex = 1
                    });
                }
            }

            foreach (BeamSpan span in _chain.Spans)
            {
                // Covers only the clear span; gaps between spans are left to the support blocks.
                Bodies.Add(new PreviewRect
                {
                    Left = X(span.Start),
                    Top = Y(span.CentreUp + span.Height / 2, span),
                    Width = Math.Max(1, span.ClearSpan * scaleX),
                    Height = span.Height * scaleY,
                    Fill = PreviewBrushes.Concrete,
                    Stroke = PreviewBrushes.ConcreteEdge,
                    StrokeThickness = 1.2,
                    ZIndex = 2
                });

                Annotations.Add(new PreviewText
                {
                    Left = X(span.MidStation) - 22,
                    Top = MarginTop - 12,
                    Text = span.Label,
                    Fill = PreviewBrushes.Level,
                    ZIndex = 10
                });
                // Invariant culture keeps the decimal point fixed across locales, and 0.## drops
                // trailing zeros.
                Annotations.Add(new PreviewText
                {
                    Left = X(span.MidStation) - 26,
                    Top = top + depth + 16,
                    Text = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "{0:0.##} m", Units.FeetToCm(span.ClearSpan) / 100.0),
                    Fill = PreviewBrushes.Dimension,
                    ZIndex = 10
                });
            }

            if (_showStirrups)
            {
                foreach (BeamStirrupSet set in _layout.Stirrups)
                {
                    // Sets are matched to spans by Index; a set with no matching span is skipped.
                    BeamSpan span = _chain.Spans.FirstOrDefault(s => s.Index == set.SpanIndex);
                    if (span == null)
                    {
                        continue;
                    }

                    foreach (double station in set.Stations)
                    {
                        Stirrups.Add(new PreviewLine
                        {
                            Left = X(station),
                            Top = Y(set.TopUp, span),
                            DeltaX = 0,
                            DeltaY = (set.TopUp - set.BottomUp) * scaleY,
                            Stroke = PreviewBrushes.Dimension,
                            StrokeThickness = 0.9,
                            ZIndex = 4
                        });
                    }
                }
            }

            if (_showBars)
            {
                BeamSpan fallback = _chain.Spans[0];
                // Bars with equal role, level and end stations, rounded to 0.1 cm, collapse into
                // one line; only the first bar of each group sets the line and hooks.
                foreach (var grouped in _layout.Bars.GroupBy(b => (b.Role,
                    Up: Math.Round(Units.FeetToCm(b.Up), 1),
                    X1: Math.Round(Units.FeetToCm(b.StartStation), 1),
                    X2: Math.Round(Units.FeetToCm(b.EndStation), 1))))
                {
                    BeamBarPlacement bar = grouped.First();
                    BeamSpan span = _chain.Spans.FirstOrDefault(s =>
                        bar.StartStation <= s.End && bar.EndStation >= s.Start)
                        ?? fallback;
                    // Top and bottom bars are heavier and sit beneath the other roles, ZIndex 6
                    // versus 7.
                    Bars.Add(new PreviewLine
                    {
                        Left = X(bar.StartStation),
                        Top = Y(bar.Up, span),
                        DeltaX = Math.Max(1, (bar.EndStation - bar.StartStation) * scaleX),
                        DeltaY = 0,
                        Stroke = BarRoleStyle.BrushFor(bar.Role),
                        StrokeThickness = bar.Role == BeamBarRole.Top || bar.Role == BeamBarRole.Bottom ? 2 : 1.6,
                        ZIndex = bar.Role == BeamBarRole.Top || bar.Role == BeamBarRole.Bottom ? 6 : 7
                    });

                    if (bar.HookLength <= 1e-9)
                    {
                        continue;
                    }

                    // HookAngle is in radians. Top bars bend down into the beam and other bars
                    // bend up. Side points the start hook left and the end hook right. Example:
                    // angle π/2, length 0.5 and scaleY 90.2 give a vertical leg of about 45 px.
                    double direction = bar.IsTop ? -1 : 1;
                    double dx = Math.Cos(bar.HookAngle);
                    double dy = Math.Sin(bar.HookAngle);
                    foreach (var end in new[]
                    {
                        (Station: bar.StartStation, Side: -1),
                        (Station: bar.EndStation, Side: 1)
                    })
                    {
                        // Each end follows its own flag, so a hook may appear at one end only.
                        if ((end.Side < 0 && !bar.HookAtStart) || (end.Side > 0 && !bar.HookAtEnd))
                        {
                            continue;
                        }

                        Bars.Add(new PreviewLine
                        {
                            Left = X(end.Station),
                            Top = Y(bar.Up, span),
                            DeltaX = end.Side * dx * bar.HookLength * scaleX,
                            DeltaY = -direction * dy * bar.HookLength * scaleY,
                            Stroke = BarRoleStyle.BrushFor(bar.Role),
                            StrokeThickness = 2,
                            ZIndex = 8
                        });
                    }
                }
            }

            // vertical cut-station indicator
            Stirrups.Add(new PreviewLine
            {
                Left = X(_station),
                Top = top - 22,
                DeltaX = 0,
                DeltaY = depth + 30,
                Stroke = PreviewBrushes.Level,
                StrokeThickness = 1.4,
                DashArray = new System.Windows.Media.DoubleCollection { 4, 3 },
                ZIndex = 9
            });

            // Counts every non-end support, including zero-width ones that get no block.
            Annotations.Add(new PreviewText
            {
                Left = 8,
                Top = _viewportHeight - 22,
                Text = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0:0.##} m total, {1} spans, {2} user supports",
                    Units.FeetToCm(length) / 100.0,
                    _chain.Spans.Count,
                    _chain.Supports.Count(s => !s.IsEnd)),
                Fill = PreviewBrushes.Dimension,
                ZIndex = 10
            });
        }
    }
}
