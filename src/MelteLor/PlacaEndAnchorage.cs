/*
 * Computes the bent path of a placa's vertical bar. PlacaEndAnchorage holds the anchorage lengths
 * in feet, validates them and builds the polyline; PlacaEndAnchorageViewModel edits the same
 * values in centimetres for the dialog. Path first runs Validate, then uses the stack position to
 * decide which ends are anchored. It takes the outward normal of the outline edge nearest the bar
 * from FaceOutward, checks with Segement that an inward top leg fits, and returns the points from
 * foot to head. Path reads only the flat fields, so per-element embedments take effect only
 * through the copy that ParaPlaca returns.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Annotations;
using Autodesk.Revit.DB;

namespace MelteLor
{
    /// <summary>
    /// Horizontal anchorage legs at the bottom and top ends of a placa's vertical bar.
    /// Each enabled end turns the bar's path outward or inward from the member's
    /// face by its own length.
    /// </summary>
    public sealed class PlacaEndAnchorage
    {
        /// <summary>Whether the bottom (foundation) end gets an anchorage segment.</summary>
        public bool BottomEnabled { get; set; }

        /// <summary>Whether the top end gets an anchorage segment.</summary>
        public bool TopEnabled { get; set; }

        /// <summary>Foundation-end segment length (feet) measured outward from the vertical centreline.</summary>
        public double BottomLength { get; set; }

        /// <summary>Top-end segment length (feet) measured outward from the vertical centreline.</summary>
        public double TopLength { get; set; }

        /// <summary>How far below the bottom the bar continues before it turns (feet).</summary>
        public double Embedment { get; set; }

        /// <summary>Whether the bottom horizontal leg points to the exterior or the interior.</summary>
        public PlacaLegSide BottomSide { get; set; }

        /// <summary>Whether the top horizontal leg points to the exterior or the interior.</summary>
        public PlacaLegSide TopSide { get; set; }

        /// <summary>Per-element override of <see cref="Embedment"/>: when this map holds
        /// a key, that element's value wins. A null value means the element's bottom
        /// end is not anchored. Null (the default) keeps the fields above.</summary>
        public IReadOnlyDictionary<ElementId, double?> EmbedmentPorPlaca { get; set; }

        /// <summary>This element's contract: the per-element override when one
        /// exists, the contract itself otherwise.</summary>
        public PlacaEndAnchorage ParaPlaca(ElementId placaId)
        {
            // With no map, no id or no entry, this same instance comes back, so callers may share
            // it and should not change it.
            if (EmbedmentPorPlaca == null || placaId == null
                || !EmbedmentPorPlaca.TryGetValue(placaId, out var emb))
                return this;
            // A shallow copy. Clearing its map makes it a flat contract, so a later ParaPlaca call
            // on it returns it unchanged.
            var p = (PlacaEndAnchorage)MemberwiseClone();
            p.EmbedmentPorPlaca = null;
            // A value replaces the embedment. A null entry turns off bottom anchorage and zeroes
            // the embedment, so the foot sits at the bottom itself.
            if (emb.HasValue) p.Embedment = emb.Value;
            else { p.BottomEnabled = false; p.Embedment = 0; }
            return p;
        }

        /// <summary>Validation messages; <see cref="Path"/> turns them into one exception.</summary>
        public IReadOnlyList<string> Validate()
        {
            // Lengths and embedment are checked only for enabled ends, while both side enums are
            // always checked. An undefined cast value therefore fails even with both ends off.
            // Embedment may be zero, but leg lengths must be strictly positive. Values that
            // double.IsFinite rejects also fail.
            var messages = new List<string>();
            if (BottomEnabled && (!double.IsFinite(BottomLength) || BottomLength <= 0))
                messages.Add("Bottom anchor length must be positive.");
            if (BottomEnabled && (!double.IsFinite(Embedment) || Embedment < 0))
                messages.Add("Base embedment cannot be negative.");
            if (!Enum.IsDefined(typeof(PlacaLegSide), BottomSide)
                || !Enum.IsDefined(typeof(PlacaLegSide), TopSide))
                messages.Add("The anchor foot must be Interior or Exterior.");
            if (TopEnabled && (!double.IsFinite(TopLength) || TopLength <= 0))
                messages.Add("Top anchor length must be positive.");
            return messages;
        }

        /// <summary>The bar's polyline from the (embedded) bottom to the top, turned
        /// horizontally at whichever ends are anchored for this stack position.</summary>
        public IReadOnlyList<XYZ> Path(
            XYZ local, double bottom, double top, PlacaStackPosition position,
            IReadOnlyList<XYZ> outline = null, double cover = 0)
        {
            // Any message makes Path throw, with all messages joined by spaces.
            var validation = Validate();
            if (validation.Count > 0)
                throw new System.InvalidOperationException(string.Join(" ", validation));

            // An end is anchored only when it is enabled and the stack position is that end. A
            // middle position anchors neither end and returns just the two vertical points.
            bool anchorsBottom = BottomEnabled && position.IsBottom;
            bool anchorsTop = TopEnabled && position.IsTop;
            double embedment = anchorsBottom ? Embedment : 0.0;

            // For example, a bottom of 0 ft with 0.5 ft embedment puts the foot at -0.5 ft. The
            // top must lie strictly above the foot.
            double zFoot = bottom - embedment;
            if (!double.IsFinite(zFoot) || !double.IsFinite(top) || top <= zFoot)
                throw new System.InvalidOperationException(
                    "The anchorage path has no valid vertical segment.");

            // This starting direction is never applied to a point unless an end is anchored, and
            // in that case it is replaced below.
            var outward = XYZ.BasisX;
            if (anchorsBottom || anchorsTop)
            {
                // The outline is required only when some end turns; a straight bar needs none.
                if (outline == null)
                    throw new System.InvalidOperationException(
                        "The anchorage needs the member's outline to detect its face.");
                outward = FaceOutward(local, outline);
                // Only an inward top leg is checked for clearance. Exterior legs and the bottom
                // leg are not measured against the outline.
                if (anchorsTop && TopSide == PlacaLegSide.Interior)
                {
                    // An inward top leg plus the cover must fit inside the outline.
                    var depth = Segement(
                        local, -outward, outline) - cover;
                    if (depth < TopLength)
                        throw new System.InvalidOperationException(
                            "The top anchorage has no clearance past the column's " +
                                "longitudinal bars at the selected hook length. Reduce it " +
                                "or choose Exterior.");
                }
            }

            // Both ends keep the plan position of local, and only Z differs between foot and head.
            var s = new XYZ(local.X, local.Y, zFoot);   // foundation interface
            var e = new XYZ(local.X, local.Y, top);
            var points = new List<XYZ>();
            // Exterior adds the length along outward and Interior subtracts it. The list runs
            // bottom leg, foot, head, top leg, so it holds two to four points.
            if (anchorsBottom)
                points.Add(s + outward * (BottomSide
                    == PlacaLegSide.Exterior ? BottomLength : -BottomLength));
            points.Add(s);
            points.Add(e);
            if (anchorsTop)
                points.Add(e + outward * (TopSide
                    == PlacaLegSide.Exterior ? TopLength : -TopLength));
            return points;
        }

        /// <summary>The outward normal of the outline edge closest to a point,
        /// oriented away from the outline's area.</summary>
        public static XYZ FaceOutward(XYZ point, IReadOnlyList<XYZ> outline)
        {
            // Fewer than three vertices cannot enclose an area.
            if (outline.Count < 3)
                throw new System.InvalidOperationException(
                    "The anchorage outline has fewer than three vertices.");

            // Shoelace sum: twice the signed area, positive for a counter-clockwise outline and
            // negative for a clockwise one. A near-zero sum throws, and only the sign is used
            // afterwards.
            double twiceArea = 0;
            for (int i = 0; i < outline.Count; i++)
            {
                var a = outline[i];
                var b = outline[(i + 1) % outline.Count];
                twiceArea += a.X * b.Y - b.X * a.Y;
            }
            if (System.Math.Abs(twiceArea) < 1e-10)
                throw new System.InvalidOperationException(
                    "The anchorage outline is degenerate.");

            double best = double.PositiveInfinity;
            XYZ outward = null;
            for (int i = 0; i < outline.Count; i++)
            {
                var a = outline[i];
                var b = outline[(i + 1) % outline.Count];
                var edge = b - a;
                double lengthSquared = edge.X * edge.X + edge.Y * edge.Y;
                if (lengthSquared < 1e-16) continue;
                // Projects the point onto the edge and clamps the parameter to 0..1. For example,
                // for edge (0,0)→(2,0) and point (3,1), the raw value 1.5 clamps to 1, so the
                // nearest point is (2,0) and the squared distance is 2.
                double value = Math.Min(
                    Math.Max(((point.X - a.X) * edge.X
                        + (point.Y - a.Y) * edge.Y) / lengthSquared, 0.0), 1.0);
                double distanceX = a.X + value * edge.X - point.X;
                double distanceY = a.Y + value * edge.Y - point.Y;
                double distanceSquared = distanceX * distanceX + distanceY * distanceY;
                // A later edge must beat the best by more than 1e-12 to replace it, so at a corner
                // tie the edge listed first wins.
                if (distanceSquared >= best - 1e-12) continue;
                best = distanceSquared;
                // (edge.Y, -edge.X) points right of the direction of travel, which is outside for
                // a counter-clockwise outline; the sign flips it for clockwise ones. For example,
                // the counter-clockwise edge (2,0) gives (0,-1).
                double sign = twiceArea > 0 ? 1.0 : -1.0;
                outward = new XYZ(sign * edge.Y, -sign * edge.X, 0.0).Normalize();
            }
            // The result is null only when every edge has zero length.
            return outward ?? throw new System.InvalidOperationException(
                "The anchorage could not identify any outline edge.");
        }

        /// <summary>Distance from <paramref name="centre"/> along unit <paramref name="dir"/>
        /// to the nearest intersection with the outline, or 0 when none.</summary>
        private static double Segement(
            XYZ centre, XYZ dir, IReadOnlyList<XYZ> outline)
        {
            // Solves centre + t·dir = a + u·edge with 2D cross products, where distance is t and
            // fraction is u. For example, centre (0,0), dir (1,0) and edge (1,-1)→(1,1) give
            // denominator 2, distance 1 and fraction 0.5.
            double best = double.PositiveInfinity;
            for (int i = 0; i < outline.Count; i++)
            {
                var a = outline[i];
                var edge = outline[(i + 1) % outline.Count] - a;
                double denominator =
                    dir.X * edge.Y - dir.Y * edge.X;
                if (Math.Abs(denominator) < 1e-10) continue;
                var offset = a - centre;
                double distance =
                    (offset.X * edge.Y - offset.Y * edge.X) / denominator;
                double fraction =
                    (offset.X * dir.Y - offset.Y * dir.X) / denominator;
                // Parallel edges were skipped above. A hit must lie ahead of the centre and on the
                // edge, with small tolerances at both ends.
                if (distance > 1e-8 && fraction >= -1e-8 && fraction <= 1.00000001)
                    best = Math.Min(best, distance);
            }
            return (double.IsInfinity(best) || double.IsNaN(best)) ? 0.0 : best;
        }
    }

    /// <summary>The end-anchorage controls of the placa dialog; <see cref="Build"/>
    /// converts them to a <see cref="PlacaEndAnchorage"/>.</summary>
    public sealed class PlacaEndAnchorageViewModel : ObservableObject
    {
        /// <summary>
        /// Both ends start disabled.
        /// </summary>
        private bool _bottomEnabled;
        private bool _topEnabled;
        /// <summary>
        /// Build divides by 30.48 cm per foot, so the 30 cm defaults become about 0.984 ft. Nothing
        /// here checks the range; zero or negative values fail only when Validate or Path runs on
        /// the built contract.
        /// </summary>
        private double _bottomLengthCm = 30, _topLengthCm = 30, _embedmentCm;
        /// <summary>
        /// Both sides start at PlacaLegSide's default value and are copied unchanged by Build.
        /// </summary>
        private PlacaLegSide _bottomSide;
        private PlacaLegSide _topSide;

        /// <summary>The leg sides offered in the dialog.</summary>
        public IReadOnlyList<PlacaLegSide> Sides { get; } = new[]
        {
            PlacaLegSide.Interior,
            PlacaLegSide.Exterior
        };

        public PlacaLegSide BottomSide { get => _bottomSide; set => Set(ref _bottomSide, value); }

        public PlacaLegSide TopSide { get => _topSide; set => Set(ref _topSide, value); }

        /// <summary>Whether the bottom (foundation) end gets an anchorage segment.</summary>
        public bool BottomEnabled { get => _bottomEnabled; set => Set(ref _bottomEnabled, value); }

        /// <summary>Whether the top end gets an anchorage segment.</summary>
        public bool TopEnabled { get => _topEnabled; set => Set(ref _topEnabled, value); }

        /// <summary>Foundation-end segment length in cm.</summary>
        public double BottomLengthCm { get => _bottomLengthCm; set => Set(ref _bottomLengthCm, value); }

        /// <summary>Top-end segment length in cm.</summary>
        public double TopLengthCm { get => _topLengthCm; set => Set(ref _topLengthCm, value); }

        /// <summary>Base embedment in cm.</summary>
        public double EmbedmentCm { get => _embedmentCm; set => Set(ref _embedmentCm, value); }

        /// <summary>Snapshot the controls as the anchorage contract (lengths in feet).</summary>
        public PlacaEndAnchorage Build() => new PlacaEndAnchorage
        {
            BottomEnabled = BottomEnabled,
            TopEnabled = TopEnabled,
            BottomSide = BottomSide,
            TopSide = TopSide,
            BottomLength = BottomLengthCm / 30.48,
            TopLength = TopLengthCm / 30.48,
            Embedment = EmbedmentCm / 30.48,
        };
    }
}
