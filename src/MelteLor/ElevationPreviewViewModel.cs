/*
 * Turns a column's geometry, stirrup runs, stacked segments and bar placements into screen-space
 * rectangles, lines and labels for an elevation preview. Update stores the inputs and calls
 * Render, and changing either viewport size also calls Render. Render clears every output
 * collection and rebuilds it from the stored fields. One vertical scale maps elevations from the
 * column base up to the highest visible top (which includes the lap) onto the viewport height. One
 * horizontal scale maps the column width onto a body of fixed width, and DrawBoundary and DrawBars
 * add their shapes to the same shared collections.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace MelteLor
{
    /// <summary>Elevation-view preview in real elevations: floor and cap bounds,
    /// joint zones, and the stirrup run of each spacing zone.</summary>
    public sealed class ElevationPreviewViewModel : ObservableObject
    {
        /// <summary>
        /// Render uses this margin at the bottom (bottomY is the height minus 34) and again at the
        /// top through the 68 it subtracts, so the drawn span always sits between two 34-unit
        /// margins.
        /// </summary>
        private const double MarginY = 34d;
        private const double BodyLeft = 60d;
        /// <summary>
        /// The body always has this fixed width on screen whatever the real column width, and the
        /// horizontal scale in Render is derived from it.
        /// </summary>
        private const double BodyWidth = 84d;
        /// <summary>
        /// This cap counts stirrups across all runs together, not per run, so long runs late in the
        /// list may be cut short.
        /// </summary>
        private const int MaxRenderedStirrups = 600;

        public ObservableCollection<PreviewRect> BodyShapes { get; } = new ObservableCollection<PreviewRect>();
        public ObservableCollection<PreviewLine> Stirrups { get; } = new ObservableCollection<PreviewLine>();
        public ObservableCollection<PreviewLine> Bars { get; } = new ObservableCollection<PreviewLine>();
        public ObservableCollection<PreviewLine> LevelLines { get; } = new ObservableCollection<PreviewLine>();
        public ObservableCollection<PreviewText> LevelLabels { get; } = new ObservableCollection<PreviewText>();
        public ObservableCollection<PreviewText> ZoneLabels { get; } = new ObservableCollection<PreviewText>();

        /// <summary>
        /// The viewport sizes come from the view, and their setters re-render only when Set reports
        /// that the value changed.
        /// </summary>
        private double _viewportWidth;
        private double _viewportHeight;
        private ColumnGeometry? _geometry;
        private IReadOnlyList<StirrupRun>? _runs;
        private IReadOnlyList<ColumnSegment>? _segments;
        private IReadOnlyList<BarPlacement>? _placements;
        private LongitudinalDefinition? _longitudinal;
        private double _lapLength;

        public double ViewportWidth
        {
            get { return _viewportWidth; }
            set { if (Set(ref _viewportWidth, value)) { Render(); } }
        }

        public double ViewportHeight
        {
            get { return _viewportHeight; }
            set { if (Set(ref _viewportHeight, value)) { Render(); } }
        }

        /// <summary>
        /// Every input may be null, but Render draws nothing unless both geometry and runs are
        /// present, so the preview stays empty until both arrive.
        /// </summary>
        public void Update(
            ColumnGeometry? geometry,
            IReadOnlyList<StirrupRun>? runs,
            IReadOnlyList<ColumnSegment>? segments,
            IReadOnlyList<BarPlacement>? placements,
            LongitudinalDefinition? longitudinal,
            double lapLength)
        {
            _geometry = geometry;
            _runs = runs;
            _segments = segments;
            _placements = placements;
            _longitudinal = longitudinal;
            _lapLength = lapLength;
            Render();
        }

        /// <summary>Top of the last segment (or of the column) plus the lap length,
        /// so the lap continuing into the element above stays visible.</summary>
        private double VisibleTopElevation()
        {
            // Example: if the last segment's top is at 9.8 and the lap is 1.5, the result is 11.3;
            // with no segments the column's own top elevation is used instead.
            if (_geometry == null) { return 0d; }
            double last = _segments != null && _segments.Count > 0
                ? _segments[_segments.Count - 1].Top
                : _geometry.TopElevation;
            return last + _lapLength;
        }

        private void Render()
        {
            // Clearing comes first so an early return below still leaves an empty preview rather
            // than stale shapes from the previous call.
            BodyShapes.Clear();
            Stirrups.Clear();
            Bars.Clear();
            LevelLines.Clear();
            LevelLabels.Clear();
            ZoneLabels.Clear();
            // Below 184 by 136 units of viewport, or without geometry and runs, nothing is drawn.
            if (_geometry == null || _runs == null || _viewportHeight < 136d || _viewportWidth < 184d)
            {
                return;
            }

            double bottom = _geometry.BaseElevation;
            // Taking the maximum keeps the column top in view even when the segments plus the lap
            // end below it.
            double visibleTop = Math.Max(_geometry.TopElevation, VisibleTopElevation());
            double span = visibleTop - bottom;
            if (span <= 0d) { return; }
            // Worked example: with height 400 and span 12, scaleY is (400 - 68) / 12 ≈ 27.67, so
            // the base maps to 366 and visibleTop maps to 366 - 332 = 34, which is the top margin.
            double scaleY = (_viewportHeight - 68d) / span;
            double bottomY = _viewportHeight - MarginY;
            double Y(double e) => bottomY - ((e - bottom) * scaleY);

            double scaleX = BodyWidth / _geometry.Width;
            // A u of 0 lands at 102, the body's centre (60 + 84 / 2), and u values of ±Width/2
            // land on the body's two edges.
            double X(double u) => 102d + (u * scaleX);

            // The body runs only from the column base to its own top, so bars rising into the lap
            // show above the concrete, and its height never drops below 1.
            BodyShapes.Add(new PreviewRect
            {
                Left = BodyLeft,
                Top = Y(_geometry.TopElevation),
                Width = BodyWidth,
                Height = Math.Max(1d, Y(_geometry.BaseElevation) - Y(_geometry.TopElevation)),
                Fill = PreviewBrushes.Concrete,
                Stroke = PreviewBrushes.ConcreteEdge,
                StrokeThickness = 1.5d,
                ZIndex = 0,
            });
            // The bottom boundary passes above: true and the top passes false; that flag decides
            // whether the beam band extends downward or upward from the edge and on which side the
            // label sits.
            DrawBoundary(_geometry.BottomBoundary, bottom, e => Y(e), above: true);
            DrawBoundary(_geometry.TopBoundary, visibleTop, e => Y(e), above: false);

            foreach (JointZone joint in _geometry.Joints)
            {
                double top = Y(joint.Top);
                double bottomY2 = Y(joint.Bottom);
                // Joint zones less than one unit tall on screen are skipped rather than drawn as
                // slivers.
                if (bottomY2 - top < 1d) { continue; }
                BodyShapes.Add(new PreviewRect
                {
                    Left = BodyLeft,
                    Top = top,
                    Width = BodyWidth,
                    Height = bottomY2 - top,
                    Fill = new SolidColorBrush(Color.FromArgb(38, 197, 134, 192)),
                    ZIndex = 1,
                });
            }

            // Shape order in the collections does not decide stacking; the ZIndex values do
            // (concrete 0, joints 1, bars 2, stirrups 3, hooks 4, levels 5, cuts 6, labels 7).
            DrawBars(Y, X, scaleX);

            int rendered = 0;
            foreach (StirrupRun run in _runs)
            {
                Brush stroke = PreviewBrushes.ForZoneLabel(run.Label);
                for (int i = 0; i < run.Count && rendered < MaxRenderedStirrups; i++, rendered++)
                {
                    // Example: a StartElevation of 0.5, a spacing of 0.33 and i = 3 place the
                    // stirrup at 1.49.
                    double z = run.StartElevation + (i * run.Spacing);
                    double yStirrup = Y(z);
                    // Stirrups beyond the visible band are skipped but still count toward the cap,
                    // because the counter advances in the loop header.
                    if (yStirrup < 32d || yStirrup > bottomY + 2d) { continue; }
                    Stirrups.Add(new PreviewLine
                    {
                        Left = BodyLeft,
                        Top = yStirrup,
                        DeltaX = BodyWidth,
                        DeltaY = 0d,
                        Stroke = stroke,
                        ZIndex = 3,
                    });
                }

                // Each zone label is centred on its run's midpoint and reads as the count followed
                // by the spacing in centimetres to one decimal.
                double zoneCenter = Y((run.StartElevation + run.EndElevation) / 2d);
                ZoneLabels.Add(new PreviewText
                {
                    Left = BodyLeft + BodyWidth + 10d,
                    Top = zoneCenter - 8d,
                    Text = string.Concat(run.Count.ToString(System.Globalization.CultureInfo.CurrentCulture), " × @ ", Units.FeetToCm(run.Spacing).ToString("N1", System.Globalization.CultureInfo.CurrentCulture)),
                    Fill = stroke,
                    ZIndex = 6,
                });
            }

            foreach (LevelMark level in _geometry.Levels)
            {
                double yLevel = Y(level.Elevation);
                // Levels whose line would fall outside the viewport are left out, and their labels
                // are dropped with them.
                if (yLevel < 2d || yLevel > _viewportHeight - 2d) { continue; }
                LevelLines.Add(new PreviewLine
                {
                    Left = 6d,
                    Top = yLevel,
                    DeltaX = _viewportWidth - 12d,
                    DeltaY = 0d,
                    Stroke = PreviewBrushes.Level,
                    StrokeThickness = 1d,
                    DashArray = new DoubleCollection { 6d, 4d },
                    ZIndex = 5,
                });
                // The label shows the elevation in metres to two decimals, converting feet to
                // centimetres and then dividing by 100.
                LevelLabels.Add(new PreviewText
                {
                    Left = 6d,
                    Top = yLevel - 15d,
                    Text = string.Concat(level.Name, " · ", (Units.FeetToCm(level.Elevation) / 100d).ToString("N2", System.Globalization.CultureInfo.CurrentCulture), " m"),
                    Fill = PreviewBrushes.Level,
                    ZIndex = 7,
                });
            }

            // Mark each cut between stacked segments.
            if (_segments != null && _segments.Count > 1)
            {
                // Skipping the first segment marks one cut at the bottom of each later segment,
                // drawn from 50 to 154 so that it overhangs the body by 10 on each side.
                foreach (ColumnSegment segment in _segments.Skip(1))
                {
                    LevelLines.Add(new PreviewLine
                    {
                        Left = 50d,
                        Top = Y(segment.Bottom),
                        DeltaX = 104d,
                        DeltaY = 0d,
                        Stroke = PreviewBrushes.SegmentCut,
                        StrokeThickness = 1.6d,
                        ZIndex = 6,
                    });
                }
            }
        }

        /// <summary>
        /// Draws nothing for an undetected boundary; otherwise it draws an optional beam band 30
        /// wider than the body on each side, an edge line and the role label, with the label placed
        /// below the line for the bottom boundary and above it for the top.
        /// </summary>
        private void DrawBoundary(ColumnBoundary boundary, double fallbackEdge, Func<double, double> screenY, bool above)
        {
            if (!boundary.IsDetected || _geometry == null) { return; }
            double edgeY = screenY(boundary.Elevation);
            if (boundary.Thickness > 0d)
            {
                // Example: with an elevation of 0 and a thickness of 1.5, the bottom boundary's
                // outer face is at -1.5 and the top boundary's is at 1.5; the band's height is at
                // least 2.
                double beamOuter = screenY(boundary.Elevation + (above ? -boundary.Thickness : boundary.Thickness));
                BodyShapes.Add(new PreviewRect
                {
                    Left = BodyLeft - 30d,
                    Top = Math.Min(edgeY, beamOuter),
                    Width = BodyWidth + 60d,
                    Height = Math.Max(2d, Math.Abs(beamOuter - edgeY)),
                    Fill = PreviewBrushes.Beam,
                    Stroke = PreviewBrushes.ConcreteEdge,
                    StrokeThickness = 1d,
                    ZIndex = 0,
                });
            }
            LevelLines.Add(new PreviewLine
            {
                Left = BodyLeft - 30d,
                Top = edgeY,
                DeltaX = BodyWidth + 60d,
                DeltaY = 0d,
                Stroke = PreviewBrushes.Boundary,
                StrokeThickness = 1.6d,
                ZIndex = 6,
            });
            LevelLabels.Add(new PreviewText
            {
                Left = BodyLeft + BodyWidth + 10d,
                Top = above ? edgeY + 3d : edgeY - 16d,
                Text = boundary.Role,
                Fill = PreviewBrushes.Boundary,
                ZIndex = 7,
            });
        }

        /// <summary>Draws one vertical line per distinct bar position and, where hooks
        /// are enabled, a stub at the bottom and/or top end pointing outward or inward
        /// per the bend direction.</summary>
        private void DrawBars(Func<double, double> Y, Func<double, double> X, double scaleX)
        {
            // With no placements, no bars or hooks are drawn, while the rest of the preview is
            // still rendered.
            if (_placements == null || _placements.Count == 0 || _geometry == null) { return; }
            double bottom = _geometry.BaseElevation;
            double visibleTop = VisibleTopElevation();
            // Without a longitudinal definition neither hook is drawn, and the bend direction
            // falls back to inward.
            bool bottomHook = _longitudinal?.UseBottomHook ?? false;
            bool topHook = _longitudinal?.UseTopHook ?? false;
            HookBendDirection bend = _longitudinal?.BendDirection ?? HookBendDirection.Inward;
            // Positions within the same 0.1 cm of U collapse to one line using the first placement
            // in each group, and the lines are drawn from left to right.
            foreach (BarPlacement placement in _placements
                .GroupBy(p => Math.Round(Units.FeetToCm(p.U), 1))
                .Select(g => g.First())
                .OrderBy(p => p.U))
            {
                double u = X(placement.U);
                double yTop = Y(visibleTop);
                double yArrange = Y(bottom);
                Brush stroke = placement.Role == BarRole.Corner
                    ? PreviewBrushes.BarCorner
                    : PreviewBrushes.BarFace;
                // Each bar runs from the base up to the visible top, lap included, so it
                // overshoots the concrete body.
                Bars.Add(new PreviewLine
                {
                    Left = u,
                    Top = yTop,
                    DeltaX = 0d,
                    DeltaY = yArrange - yTop,
                    Stroke = stroke,
                    StrokeThickness = 1.6d,
                    ZIndex = 2,
                });

                if (!bottomHook && !topHook) { continue; }
                // Only the first item of the returned pair is used, as the sign of the horizontal
                // stub; a sign of zero draws no hook for that bar.
                double localSign = RebarGenerationService.HookOffsetDirection(_geometry, placement, bend).Item1;
                if (Math.Abs(localSign) < 1e-9) { continue; }
                // The stub length is in screen units and is clamped to between 8 and 33.6; for
                // example, a diameter of 0.1 with scaleX 84 gives 100.8, which is cut to 33.6.
                double hookFeet = Math.Min(Math.Max(8d, placement.BarType.BarModelDiameter * 12d * scaleX), 33.6d);
                if (bottomHook)
                {
                    Bars.Add(new PreviewLine
                    {
                        Left = u,
                        Top = yArrange,
                        DeltaX = localSign * hookFeet,
                        DeltaY = 0d,
                        Stroke = PreviewBrushes.Hook,
                        StrokeThickness = 2.0d,
                        ZIndex = 4,
                    });
                }

                if (topHook)
                {
                    Bars.Add(new PreviewLine
                    {
                        Left = u,
                        Top = yTop,
                        DeltaX = localSign * hookFeet,
                        DeltaY = 0d,
                        Stroke = PreviewBrushes.Hook,
                        StrokeThickness = 2.0d,
                        ZIndex = 4,
                    });
                }
            }
        }
    }
}
