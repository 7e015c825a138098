/*
 * Draws a section along one rib of a ribbed slab into four bound collections of shapes, bar lines,
 * bar dots and captions, plus a title. Update supplies the layout and rebar definition, and each
 * viewport size change triggers the same full rebuild. Refresh picks the rib, fixes the horizontal
 * span and both scales, then draws in this order: supports, stem segments, openings beyond the
 * stem ends, bars, then captions. Local mapping functions turn lengths in feet into view
 * coordinates, and they capture the span start and scales computed earlier in the same call.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using App.Icons;

namespace MelteLor {
   /// <summary>
   /// Section along one rib of the slab: the longest rib, and of those the one nearest the middle.
   /// It makes the supports the rib crosses, the bars that lie on it and their captions readable in
   /// the drawing.
   ///
   /// Position along the span is the horizontal axis. Depth is the vertical axis and is exaggerated
   /// where the viewport allows it.
   /// </summary>
   public sealed class SlabRibCutViewModel : ObservableObject {
      /// <summary>
      /// Left inset of the drawing; the horizontal scale subtracts 48, which is this inset on both
      /// sides.
      /// </summary>
      const double Margin = 24;
      /// <summary>
      /// Estimated width of one caption character, used to centre captions and keep them inside the
      /// viewport by their length alone.
      /// </summary>
      const double CharWidth = 6.6;
      /// <summary>Height of one row of support captions above the section. Crowded captions alternate
      /// between two rows.</summary>
      const double LabelRow = 14;

      double _viewportWidth;
      double _viewportHeight;

      /// <summary>
      /// Both scales depend on the viewport, so any size change rebuilds the whole drawing.
      /// </summary>
      public double ViewportWidth {
         get => _viewportWidth;
         set { if (Set(ref _viewportWidth, value)) Refresh(); }
      }
      public double ViewportHeight {
         get => _viewportHeight;
         set { if (Set(ref _viewportHeight, value)) Refresh(); }
      }

      SlabLayout _layout;
      SlabRebarDefinition _definition;

      /// <summary>
      /// Both inputs are replaced together; if either is null, the next refresh leaves the drawing
      /// empty.
      /// </summary>
      public void Update(SlabLayout layout, SlabRebarDefinition definition) {
         _layout = layout;
         _definition = definition;
         Refresh();
      }

      /// <summary>
      /// All collections are cleared first, so any early return leaves an empty drawing rather than
      /// a stale one; Title is set only after the checks, so it keeps its previous text on such a
      /// return.
      /// </summary>
      void Refresh() {
         Shapes.Clear(); Bars.Clear(); Dots.Clear(); Annotations.Clear();
         if (_layout == null || _definition == null || _layout.Ribs.Count == 0
             || _viewportWidth < 96 || _viewportHeight < 96) return;

         var g = _layout.Geometry;
         var thickness = g.Thickness;
         if (thickness <= 0) return;

         // Lengths are rounded to two decimals so ribs that differ only by rounding tie; with 5
         // ribs, middle is 2 and a tie goes to index 2, then 1 and 3.
         var middle = _layout.Ribs.Count / 2;
         var rib = _layout.Ribs.OrderByDescending(d => Math.Round(d.Segments.Sum(s => s.Length), 2))
            .ThenBy(d => Math.Abs(d.Index - middle)).First();
         // The small tolerance makes a bar exactly on the rib face count as lying on the rib.
         var half = _definition.RibWidth / 2 + 1e-6;

         // Horizontal limits: the span, widened to the faces of the supports and to the along-span
         // runs that lie on this rib.
         var spanFrom = Math.Min(g.SpanMin, g.Supports.Where(s => s.Width > 1e-6).Select(s => s.FaceBefore).DefaultIfEmpty(g.SpanMin).Min());
         // Zero-width supports do not widen the span; DefaultIfEmpty keeps the span bound when no
         // support has width.
         var spanTo = Math.Max(g.SpanMax, g.Supports.Where(s => s.Width > 1e-6).Select(s => s.FaceAfter).DefaultIfEmpty(g.SpanMax).Max());
         foreach (var c in _layout.Runs.Where(d => d.AlongSpan && Claims(d, rib.Cross, half))) {
            spanFrom = Math.Min(spanFrom, c.Start);
            spanTo = Math.Max(spanTo, c.End);
         }
         // Guards the division in scaleX against an empty or inverted range.
         if (spanTo - spanFrom <= 0) return;

         // Supports are drawn this much deeper than the slab, at most 30 cm.
         var hoopButton = Math.Min(thickness * 1.5, Units.CmToFeet(30));
         // Support captions occupy rows above the slab. Support names and the positive bill sit
         // below it.
         var top = 58.0;
         var bottom = 18.0;
         // Scale the horizontal axis to the span. The depth gets the remaining height; it is
         // exaggerated at most 14 times and is never squashed below the horizontal scale.
         var scaleX = (_viewportWidth - 48) / (spanTo - spanFrom);
         // Example: a 600×300 viewport, a 20 ft span and a 0.83 ft slab (hoopButton = 30 cm ≈ 0.98
         // ft) give scaleX = 552/20 = 27.6 and scaleY = min(216/1.81 ≈ 119, 386) ≈ 119, so the
         // depth is exaggerated about 4.3 times.
         var scaleY = Math.Min((_viewportHeight - top - bottom - 8) / (thickness + hoopButton), scaleX * 14);
         scaleY = Math.Max(scaleY, scaleX);
         var left = Margin;

         var temperature = _layout.Runs.FirstOrDefault(r => r.Role == SlabBarRole.Temperature);
         // The title receives the exaggeration ratio; only the first temperature run is captioned,
         // with its spacing converted to metres.
         Title = string.Format(Resources.RibCutTitle, rib.Index + 1, _layout.Ribs.Count, scaleY / scaleX,
            temperature == null ? string.Empty : string.Format(Resources.RibHoopCaption, temperature.BarType.Name, Units.FeetToCm(_definition.Temperature.Spacing) / 100));
         // Title has a private setter that raises no notification, so the change is announced
         // here.
         OnPropertyChanged(nameof(Title));

         // Supports with a width are drawn behind the stem, and each support is named below the section.
         foreach (var s in g.Supports) {
            // Zero-width supports get only their name, with no rectangle.
            if (s.Width > 1e-6)
               Shapes.Add(new PreviewRect {
                  Left = ToViewX(s.FaceBefore), Top = ToViewY(0), Width = Math.Max(2, s.Width * scaleX), Height = (thickness + hoopButton) * scaleY,
                  Fill = PreviewBrushes.Beam, Stroke = PreviewBrushes.Level, StrokeThickness = 1, ZIndex = 0});
            var joist = s.Label;
            // A label is cut at the marker only when the marker comes after the first character;
            // otherwise the whole label is shown.
            var paren = joist.IndexOf(Resources.RibMultiCutMarker, StringComparison.Ordinal);
            if (paren > 0) joist = joist.Substring(0, paren);
            var at = ToViewX(s.Station);
            // The name sits just under the support rectangle's bottom.
            Annotations.Add(new PreviewText {
               Left = ClampLabelX(at - joist.Length * CharWidth / 2, joist.Length), Top = ToViewY(-thickness - hoopButton) + 3,
               Text = joist, Fill = PreviewBrushes.Dimension, ZIndex = 9});
         }

         // Concrete stem, with one block per segment.
         foreach (var seg in rib.Segments) {
            // ZIndex 1 puts the stem over the support rectangles at 0.
            Shapes.Add(new PreviewRect {
               Left = ToViewX(seg.Start), Top = ToViewY(0), Width = seg.Length * scaleX, Height = thickness * scaleY,
               Fill = PreviewBrushes.Concrete, Stroke = PreviewBrushes.ConcreteEdge, StrokeThickness = 1.2, ZIndex = 1});
         }

         // Measured from the stem itself. Over an opening a transverse rib runs into the hole, so the
         // outermost stem is not at the slab edge.
         var stemFrom = rib.Segments.Count > 0 ? rib.Segments.Min(s => s.Start) : g.SpanMin;
         // With no segments, the stem is taken as the whole span, so no opening is drawn.
         var stemTo = rib.Segments.Count > 0 ? rib.Segments.Max(s => s.End) : g.SpanMax;

         // Beyond the stem ends, the line runs through an opening up to the face of any support that
         // stands there. The opening is drawn and captioned.
         foreach (var (from, to) in new[]{(spanFrom, stemFrom), (stemTo, spanTo)}) {
            // A support straddling the outer end moves the opening's start to its after face; for
            // example, a support from 0 to 0.82 ft with the stem starting at 3 ft leaves an
            // opening from 0.82 to 3.
            var clearFrom = Math.Max(from, g.Supports.Where(s => s.FaceBefore <= from + 1e-6 && s.FaceAfter >= from - 1e-6)
               .Select(s => s.FaceAfter).DefaultIfEmpty(from).Max());
            var clearTo = Math.Min(to, g.Supports.Where(s => s.FaceBefore <= to + 1e-6 && s.FaceAfter >= to - 1e-6)
               .Select(s => s.FaceBefore).DefaultIfEmpty(to).Min());
            // Gaps under 5 cm are skipped, so a stem ending at a support face draws no sliver.
            if (clearTo - clearFrom < Units.CmToFeet(5)) continue;
            Shapes.Add(new PreviewRect {
               Left = ToViewX(clearFrom), Top = ToViewY(0), Width = (clearTo - clearFrom) * scaleX, Height = thickness * scaleY,
               Fill = PreviewBrushes.Beam, Stroke = PreviewBrushes.Level, StrokeThickness = 1, ZIndex = 0});
            Annotations.Add(new PreviewText {
               Left = ClampLabelX(ToViewX((clearFrom + clearTo) / 2) - Resources.RibCutOpeningCaption.Length * CharWidth / 2, Resources.RibCutOpeningCaption.Length), Top = ToViewY(-thickness) + 3,
               Text = Resources.RibCutOpeningCaption, Fill = PreviewBrushes.Dimension, ZIndex = 9});
         }

         // Temperature bars that cross this rib appear as dots. Along-span runs that fall under the
         // rib appear as lines with their hooks, sorted into negatives and positives for the captions.
         var negatives = new System.Collections.Generic.List<SlabBarRun>();
         var positives = new System.Collections.Generic.List<SlabBarRun>();
         foreach (var run in _layout.Runs) {
            if (run.Role == SlabBarRole.Temperature) {
               // A crossing temperature run shows as dots only if its range covers the rib
               // position; each dot sits at offset + k × spacing and has a fixed size of 5 view
               // units at any scale.
               if (run.AlongSpan || run.Start > rib.Cross || run.End < rib.Cross) continue;
               var d = 5.0;
               for (var k = 0; k < run.Count; ++k) {
                  var at = run.Offset + k * run.Spacing;
                  Dots.Add(new PreviewBar {
                     Left = ToViewX(at) - d / 2, Top = ToViewY(run.Depth) - d / 2, Diameter = d,
                     Fill = SlabBarStyle.BrushForRole(run.Role),
                     ToolTip = Resources.Temperature + run.BarType.Name, ZIndex = 6});
               }
               continue;
            }
            // Every other role must run along the span and have one of its bars under the rib.
            if (!(run.AlongSpan && Claims(run, rib.Cross, half))) continue;
            (run.Role == SlabBarRole.Negative ? negatives : positives).Add(run);
            var brush = SlabBarStyle.BrushForRole(run.Role);
            var barThick = run.Role == SlabBarRole.Negative ? 2.4 : 2;
            Bars.Add(new PreviewLine {Left = ToViewX(run.Start), Top = ToViewY(run.Depth), DeltaX = (run.End - run.Start) * scaleX, DeltaY = 0,
               Stroke = brush, StrokeThickness = barThick, ZIndex = 7});
            if (run.Hook == null) continue;
            // Pairs each hook flag with its bar end and outward direction: −1 at the start, +1 at
            // the end.
            foreach (var (atStart, end, direction) in new[]{(run.HookAtStart, run.Start, -1), (run.HookAtEnd, run.End, 1)}) {
               if (!atStart) continue;
               var poly = run.Hook.Points(end, run.Depth, direction, run.HookSense, 6);
               // Consecutive polyline points become line pieces; DeltaY is negated because view y
               // grows downward while depth grows upward.
               for (var i = 0; i + 1 < poly.Count; ++i)
                  Bars.Add(new PreviewLine {Left = ToViewX(poly[i].Item1), Top = ToViewY(poly[i].Item2), DeltaX = (poly[i + 1].Item1 - poly[i].Item1) * scaleX,
                     DeltaY = -(poly[i + 1].Item2 - poly[i].Item2) * scaleY,
                     Stroke = brush, StrokeThickness = barThick, ZIndex = 7});
            }
         }

         // One caption per support. It gives the bill of the negative bars that reach the support and
         // how far they extend past its faces. A support that has no bars here but has a problem with
         // its negative reinforcement is captioned as unchecked.
         var row = 0;
         // Starting at negative infinity means the first caption always takes row 0.
         var lastEnd = double.NegativeInfinity;
         foreach (var support in g.Supports) {
            // Negative runs count for a support when they overlap its faces, with a small
            // tolerance.
            var mine = negatives.Where(c => c.Start < support.FaceAfter + 1e-6 && c.End > support.FaceBefore - 1e-6).ToList();
            var own = _definition.Negative.OwnFor(g.Frame, support, g.Floor.Id.Value);
            var problem = own != null && own.Problem != null;
            string label;
            if (mine.Count > 0) {
               // Groups bars by type name, largest model diameter first, each as count, diameter
               // sign and number.
               var cages = string.Join(Resources.On, mine.GroupBy(c => c.BarType.Name).OrderByDescending(d => d.First().BarType.BarModelDiameter)
                  .Select(d => $"{d.Count()}{Resources.BarDiameter}{Numbers(d.Key)}"));
               var leg = support.FaceBefore - mine.Min(c => c.Start);
               var hook = mine.Max(c => c.End) - support.FaceAfter;
               // When both extensions exceed 0.03 ft and differ by under 1 cm, one value is shown;
               // for example, 1.50 and 1.52 ft give "0.46". Otherwise both values are shown, or
               // only the larger one when one side barely extends.
               var cells = leg > 0.03 && hook > 0.03
                  ? Math.Abs(leg - hook) < Units.CmToFeet(1) ? Format(leg) : $"{Format(leg)}{Resources.And}{Format(hook)}"
                  : Format(Math.Max(leg, hook));
               label = $"{cages}{Resources.Colon}{cells}";
            } else if (problem) label = Resources.TurnaroundUnchecked;
            else continue;

            // Two rows cover a crowded support. A caption that would overlap the previous one moves
            // to the other row, and the captions go back to the first row when there is room.
            var width = label.Length * CharWidth;
            var tx = ClampLabelX(ToViewX(support.Station) - width / 2, label.Length);
            // An overlap within 6 units flips the row, and any room returns to row 0, so three
            // crowded captions go to rows 1, 0, 1.
            row = tx < lastEnd + 6 ? 1 - row : 0;
            lastEnd = tx + width;
            // Row 0 sits 20 units above the slab top and row 1 sits 34 units above it, both inside
            // the 58 reserved at the top.
            Annotations.Add(new PreviewText {
               Left = tx, Top = ToViewY(0) - 6 - LabelRow * (row + 1), Text = label,
               Fill = problem ? PreviewBrushes.Problem : SlabBarStyle.BrushForRole(SlabBarRole.Negative), ZIndex = 9});
         }
         if (positives.Count > 0) {
            // Positive groups keep the order in which their types first appear, with no diameter
            // sort.
            var bill = string.Join(Resources.On, positives.GroupBy(c => c.BarType.Name)
               .Select(d => $"{d.Count()}{Resources.BarDiameter}{Numbers(d.Key)}"));
            // The bill is centred over the widest gap between neighbouring supports, or over the span
            // when there is no such gap.
            var faces = g.Supports.SelectMany(s => new[]{s.FaceBefore, s.FaceAfter}).OrderBy(x => x).ToList();
            var labelFrom = spanFrom;
            var labelTo = spanTo;
            var widest = -1.0;
            // In the sorted faces, the pairs (1,2), (3,4) and so on are the gaps between
            // neighbouring supports; supports at [0,1], [9,10] and [14,15] give gaps of 8 and 4,
            // so the caption centres on 1–9. With fewer than two supports, the loop does nothing.
            for (var i = 1; i + 1 < faces.Count; i += 2) {
               if (faces[i + 1] - faces[i] > widest) {
                  widest = faces[i + 1] - faces[i];
                  labelFrom = faces[i];
                  labelTo = faces[i + 1];
               }
            }
            var text = Resources.RibCutPositiveCaption + bill;
            Annotations.Add(new PreviewText {Left = ClampLabelX(ToViewX((labelFrom + labelTo) / 2) - text.Length * CharWidth / 2, text.Length), Top = ToViewY(-thickness) + 3,
               Text = text, Fill = SlabBarStyle.BrushForRole(SlabBarRole.Positive), ZIndex = 9});
         }

         double ToViewX(double feet) => left + (feet - spanFrom) * scaleX;
         // Zero is the slab top at view y = top; negative feet go downward, so −thickness is the
         // slab underside.
         double ToViewY(double feet) => top + -feet * scaleY;
         // Keeps the estimated caption width 2 units inside the right edge; the left limit of 2
         // wins when a caption is wider than the viewport.
         double ClampLabelX(double x, int length) => Math.Max(2, Math.Min(x, _viewportWidth - length * CharWidth - 2));
      }

      /// <summary>A run lies on this rib only if one of its evenly spaced bars falls under it. The
      /// positive runs between turnarounds are distributed to fit the gap, so testing the whole range
      /// would wrongly paint their untouched ends on the rib.</summary>
      static bool Claims(SlabBarRun c, double position, double half) {
         // For a single bar or no spacing, only the offset is tested.
         if (c.Count <= 1 || c.Spacing <= 1e-9) return Math.Abs(c.Offset - position) <= half;
         var k = Math.Round((position - c.Offset) / c.Spacing);
         // The nearest bar index is rounded; for an offset of 0.5, spacing of 1 and 4 bars,
         // position 2.4 gives k = 2 with its bar at 2.5, within a half-width of 0.33, while
         // position 5 gives k = 4, which is out of range.
         return k >= 0 && k < c.Count && Math.Abs(c.Offset + k * c.Spacing - position) <= half;
      }

      /// <summary>A bar type name without diameter signs, inch marks and spaces.</summary>
      static string Numbers(string text) => new string(text.Where(c => c != 'Ø' && c != 'ø' && c != '"' && c != ' ').ToArray());

      /// <summary>
      /// Example: 3.5 ft is 1.0668 m and shows as "1.1"; lengths under 1 m keep two decimals. The
      /// invariant culture always writes a decimal point.
      /// </summary>
      static string Format(double feet) {
         var meters = Units.FeetToCm(feet) / 100;
         return meters.ToString(meters < 1 ? "0.##" : "0.#", System.Globalization.CultureInfo.InvariantCulture);
      }

      /// <summary>
      /// These collection instances are never replaced, only cleared and refilled, so bindings made
      /// once stay valid.
      /// </summary>
      public ObservableCollection<PreviewRect> Shapes { get; } = new ObservableCollection<PreviewRect>();
      public ObservableCollection<PreviewLine> Bars { get; } = new ObservableCollection<PreviewLine>();
      public ObservableCollection<PreviewBar> Dots { get; } = new ObservableCollection<PreviewBar>();
      public ObservableCollection<PreviewText> Annotations { get; } = new ObservableCollection<PreviewText>();
      /// <summary>
      /// Shows the empty-state text until the first refresh that passes all checks.
      /// </summary>
      public string Title { get; private set; } = Resources.RibCutTitleEmpty;
   }
}
