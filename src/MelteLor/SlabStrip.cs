/*
 * Groups slab geometries into numbered strips in three stages. First, every pair of slabs is
 * tested for a joint on a shared edge support. Joined pairs are then merged into chains with a
 * union-find. Finally, chains whose deduplicated support stations match one by one are collected
 * into one strip. Each strip picks a governing slab, builds its support lines in order with head,
 * foot or interior labels, and hands out rib origins for chains of more than one slab. Positions
 * are projections onto a frame's span direction U or cross direction V, compared in feet against
 * tolerances given in centimetres.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace MelteLor
{
    /// <summary>
    /// 一條板帶（strip）：沿主筋方向走的一列板 + 跨主筋的連接點。
    ///
    /// 帶＝朝一個方向的一列板。若好幾條板鏈的支承線站位相同，它們合併成同一條帶的 Chains。
    /// Members 是展平後的清單；Chains 記著哪些板用連接點搭在一起。
    /// </summary>
    public sealed class SlabStrip
    {
        /// <summary>
        /// Only Group calls this, and always with at least one non-empty chain, so First on Members
        /// has an element. Lines is built last because BuildLines reads Members and Geometry.
        /// </summary>
        private SlabStrip(int number, List<List<SlabGeometry>> chains, List<SlabJoint> joints)
        {
            Number = number;
            Chains = chains;
            Members = chains.SelectMany(c => c).ToList();
            // The governing slab is the member with the largest FloorThickness value.
            // OrderByDescending is stable, so on a tie the earliest member in chain order wins.
            Geometry = Members.OrderByDescending(g => FloorThickness(g.Floor)).First();
            Hosts = new HashSet<long>(Members.Select(g => g.Floor.Id.Value));
            Joints = joints;
            Lines = BuildLines();
        }

        /// <summary>這條帶所含樓板的編號集合。</summary>
        public HashSet<long> Hosts { get; }

        public int Number { get; }
        public SlabGeometry Geometry { get; }
        public List<SlabGeometry> Members { get; }
        /// <summary>用連接點搭接起來的板鏈；只有一塊板的鏈是長度 1。</summary>
        public List<List<SlabGeometry>> Chains { get; }
        public List<SlabJoint> Joints { get; }
        public List<SlabStripLine> Lines { get; }

        /// <summary>板走的方向（主筋方向）。</summary>
        public XYZ SpanDirection => Geometry.Frame.U;

        public string Name => Resources.Messages.StripPrefix() + Number;

        public string Span
        {
            get
            {
                // Lines are sorted by ascending coordinate along the span, so this runs from the
                // first support line to the last.
                return Lines.Count == 0 ? Resources.Messages.StripNoSpan()
                    : SupportLabel(Lines[0].Support) + Resources.Messages.StripSpanDash() + SupportLabel(Lines[Lines.Count - 1].Support);
            }
        }

        public string Direction => DescribeAngle(Geometry.Frame.U);

        public string DisplayName =>
            string.Format(Resources.Messages.StripEntryFormat(), Name, Span,
                Members.Count == 1 ? Resources.Messages.StripSingleCount() : Members.Count + Resources.Messages.StripSpans(), Direction);

        public override string ToString() => DisplayName;

        internal static string SupportLabel(SlabSupport support)
        {
            // A marker found at index 0 leaves cut at 0, so the whole label is kept rather than an
            // empty one.
            var cut = support.Label.IndexOf(Resources.Messages.ColumnSuffixMarker(), System.StringComparison.Ordinal);
            return cut > 0 ? support.Label.Substring(0, cut) : support.Label;
        }

        /// <summary>方向以軸向或「度數」報出。</summary>
        internal static string DescribeAngle(XYZ direction)
        {
            // Either sign of a near-axis direction reports the positive-axis label. Any other
            // direction gives its atan2 angle in degrees, for example (0.707, 0.707) gives 45.
            if (System.Math.Abs(direction.Y) > 0.999) return Resources.Messages.AxisPositiveY();
            if (System.Math.Abs(direction.X) > 0.999) return Resources.Messages.AxisPositiveX();
            var degrees = System.Math.Atan2(direction.Y, direction.X) * 180.0 / System.Math.PI;
            return string.Format(Resources.Messages.AngleFormat(), degrees);
        }

        /// <summary>每條多板鏈：以代表板起點、跨向內縮 firstRibOffset 為原點，配給鏈上其餘的板。
        /// 回傳 (hostElementId, point)。</summary>
        public IEnumerable<(long hostElementId, XYZ origin)> RibOrigins(double firstRibOffset)
        {
            // Single-slab chains yield nothing. Every other slab in a chain shares the one origin
            // taken from the chain's reference slab, and the reference itself is skipped.
            foreach (List<SlabGeometry> chain in Chains.Where(c => c.Count > 1))
            {
                SlabGeometry reference = chain.OrderByDescending(c => FloorThickness(c.Floor)).First();
                XYZ origin = reference.Frame.Point(reference.SpanMin, reference.CrossMin + firstRibOffset, 0.0);
                foreach (SlabGeometry owned in chain.Where(c => !ReferenceEquals(c, reference)))
                    yield return (owned.Floor.Id.Value, origin);
            }
        }

        /// <summary>兩塊板若真的用連接點搭在一起，這兩塊就屬於同一條鏈；支承線相同的鏈併成同一條帶。</summary>
        public static List<SlabStrip> Group(IEnumerable<SlabGeometry> geometries)
        {
            // Floors are ordered by rounded Y descending, then X ascending. This order fixes the
            // union-find indices and therefore the chain and strip numbering.
            var floors = geometries.OrderByDescending(g => System.Math.Round(OriginOf(g.Floor).Y)).ThenBy(g => OriginOf(g.Floor).X).ToList();

            var parent = Enumerable.Range(0, floors.Count).ToArray();
            // Path halving keeps the trees shallow. Because the smaller root always wins, each
            // root is the lowest index in its set.
            int Find(int i) { while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; } return i; }

            var joints = new List<SlabJoint>();
            // Every unordered pair is tested once, O(n²). Each joint is recorded even when the two
            // floors already share a chain.
            for (var i = 0; i < floors.Count; i++)
            {
                for (var j = i + 1; j < floors.Count; j++)
                {
                    SlabJoint joint = CreateJoint(floors[i], floors[j]);
                    if (joint == null) continue;
                    joints.Add(joint);
                    int a = Find(i), b = Find(j);
                    if (a != b) parent[System.Math.Max(a, b)] = System.Math.Min(a, b);
                }
            }

            // Ordering by root, which is the lowest member index, lists chains in the floor sort
            // order.
            var chains = floors.Select((g, i) => (g, root: Find(i)))
                .GroupBy(x => x.root)
                .OrderBy(x => x.Key)
                .Select(x => x.Select(y => y.g).ToList())
                .ToList();

            var strips = new List<List<List<SlabGeometry>>>();
            foreach (List<SlabGeometry> chain in chains)
            {
                // A chain is compared only with the first chain of each existing strip. It joins
                // the first strip that matches; otherwise it starts a new one.
                List<List<SlabGeometry>> strip = strips.FirstOrDefault(s => SameLine(s[0], chain));
                if (strip != null) strip.Add(chain);
                else strips.Add(new List<List<SlabGeometry>> { chain });
            }

            return strips.Select((s, i) =>
            {
                var hosts = new HashSet<long>(s.SelectMany(c => c).Select(g => g.Floor.Id.Value));
                // A joint belongs to the strip that holds its Before floor.
                return new SlabStrip(i + 1, s, joints.Where(j => hosts.Contains(j.Before)).ToList());
            }).ToList();
        }

        /// <summary>
        /// 走向不同的兩條鏈不在同一條帶；同走向時支承站位要逐一相符（容差 LineTolerance）。
        /// </summary>
        private static bool SameLine(List<SlabGeometry> a, List<SlabGeometry> b)
        {
            XYZ u = a[0].Frame.U;
            // Directions must be parallel or opposite within about 11.5 degrees, since the dot
            // product must be at least 0.98 in absolute value.
            if (System.Math.Abs(u.DotProduct(b[0].Frame.U)) < 0.98) return false;
            var sa = Stations(a, u);
            var sb = Stations(b, u);
            if (sa.Count == 0 || sa.Count != sb.Count) return false;
            // Stations are sorted, so they are compared position by position. Any pair more than
            // LineTolerance apart rejects the match.
            return !sa.Where((s, i) => System.Math.Abs(s - sb[i]) > LineTolerance).Any();
        }

        private static readonly double LineTolerance = Units.CmToFeet(10.0);

        private static readonly double MinimumShared = Units.CmToFeet(30.0);

        private static List<double> Stations(IEnumerable<SlabGeometry> members, XYZ direction)
        {
            var all = members.SelectMany(g => g.Supports.Select(s => Station(g, s, direction))).OrderBy(s => s).ToList();
            var result = new List<double>();
            foreach (var s in all)
            {
                // Each station is compared with the last kept value, not the first of a cluster.
                // With a tolerance of about 0.328 ft, stations 0.0, 0.2 and 0.5 give [0.0, 0.5].
                if (result.Count == 0 || s - result[result.Count - 1] > LineTolerance) result.Add(s);
            }
            return result;
        }

        private static double Station(SlabGeometry g, SlabSupport support, XYZ direction) =>
            g.Frame.Point(support.Station, 0.0, 0.0).DotProduct(direction);

        private static SlabJoint CreateJoint(SlabGeometry a, SlabGeometry b)
        {
            XYZ u = a.Frame.U;
            if (System.Math.Abs(u.DotProduct(b.Frame.U)) < 0.98) return null;
            // Slabs must have tops within 2 cm and thicknesses within 1 cm to be joined.
            if (System.Math.Abs(a.WorldZMax - b.WorldZMax) > Units.CmToFeet(2.0)
                || System.Math.Abs(a.Thickness - b.Thickness) > Units.CmToFeet(1.0)) return null;
            XYZ v = a.Frame.V;

            // Only outer edge supports with a neighbouring element are paired. The first pair that
            // passes every test makes the joint, and later pairs are not examined.
            foreach (SlabSupport sa in Strong(a))
            foreach (SlabSupport sb in Strong(b))
            {
                double t = Station(a, sa, u);
                if (System.Math.Abs(t - Station(b, sb, u)) > LineTolerance) continue;
                (double aStart, double aEnd) = Extent(a, u);
                (double bStart, double bEnd) = Extent(b, u);
                double aCenter = (aStart + aEnd) / 2.0, bCenter = (bStart + bEnd) / 2.0;
                // The two slab centres must lie on opposite sides of the support station. For t =
                // 10, aCenter = 5 and bCenter = 15 give -25, which passes; a centre exactly on t
                // fails.
                if ((aCenter - t) * (bCenter - t) >= 0.0) continue;
                (double aFront, double aBack) = CrossExtent(a, sa, v);
                (double bFront, double bBack) = CrossExtent(b, sb, v);
                double frontLap = System.Math.Max(aFront, bFront);
                double backLap = System.Math.Min(aBack, bBack);
                // The overlap of the two cross ranges at the support must be at least 30 cm.
                if (backLap - frontLap < MinimumShared) continue;
                // The slab whose centre lies before the station along U becomes Before. RoomBefore
                // and RoomAfter measure from that slab's start and to the other slab's end.
                bool aBefore = aCenter < t;
                return new SlabJoint
                {
                    Point = a.Frame.Point(sa.Station, 0.0, 0.0),
                    SpanDirection = u,
                    CrossDirection = v,
                    CrossFrom = frontLap,
                    CrossTo = backLap,
                    Before = (aBefore ? a : b).Floor.Id.Value,
                    After = (aBefore ? b : a).Floor.Id.Value,
                    RoomBefore = t - (aBefore ? aStart : bStart),
                    RoomAfter = (aBefore ? bEnd : aEnd) - t,
                    Label = SupportLabel(sa)
                };
            }
            return null;
        }

        /// <summary>板的兩端站（去重）中，有相鄰構件的邊支承。</summary>
        private static IEnumerable<SlabSupport> Strong(SlabGeometry g)
        {
            List<SlabSupport> all = g.Supports;
            if (all.Count == 0) yield break;
            // With a single support, the first and last entries are the same object, and Distinct
            // yields it once.
            foreach (SlabSupport s in new[] { all[0], all[all.Count - 1] }.Distinct())
            {
                if (s.IsEdge && (s.ElementBefore != null || s.ElementAfter != null)) yield return s;
            }
        }

        private static (double Front, double Back) Extent(SlabGeometry g, XYZ direction)
        {
            double first = g.Frame.Point(g.SpanMin, 0.0, 0.0).DotProduct(direction);
            double last = g.Frame.Point(g.SpanMax, 0.0, 0.0).DotProduct(direction);
            return (System.Math.Min(first, last), System.Math.Max(first, last));
        }

        /// <summary>單塊單站的跨向範圍：兩塊板在這個站位的跨向範圍若有重疊，才有東西要共用。</summary>
        private static (double Front, double Back) CrossExtent(SlabGeometry g, SlabSupport support, XYZ direction)
        {
            // A support's own cross range, when given, is clamped into the slab's range; a null
            // bound falls back to the slab's.
            var low = System.Math.Max(support.CrossMin ?? g.CrossMin, g.CrossMin);
            var high = System.Math.Min(support.CrossMax ?? g.CrossMax, g.CrossMax);
            var first = g.Frame.Point(support.Station, low, 0.0).DotProduct(direction);
            var last = g.Frame.Point(support.Station, high, 0.0).DotProduct(direction);
            return (System.Math.Min(first, last), System.Math.Max(first, last));
        }

        private List<SlabStripLine> BuildLines()
        {
            XYZ direction = SpanDirection;
            var all = Members
                .SelectMany(g => g.Supports.Select((s, i) => (g, s, i, at: Station(g, s, direction))))
                .OrderBy(t => t.at)
                .ToList();

            // support0 is the lowest span start among members and serves as the zero point for
            // interior labels.
            double support0 = Members.Min(g => Extent(g, direction).Front);
            var lines = new List<SlabStripLine>();
            for (int i = 0; i < all.Count;)
            {
                var run = new List<(SlabGeometry g, SlabSupport s, int i, double at)> { all[i] };
                int j = i + 1;
                while (j < all.Count && all[j].at - all[i].at <= LineTolerance) run.Add(all[j++]);
                double at = run.Average(t => t.at);
                double reach = run.Max(t => t.s.Width) / 2.0 + LineTolerance;

                // back is true when some member crosses the point a reach behind the line, and
                // front when one crosses the point a reach ahead. reach is half the widest support
                // plus the tolerance.
                bool back = Members.Any(g => Extent(g, direction).Front < at - reach && Extent(g, direction).Back > at - reach);
                bool front = Members.Any(g => Extent(g, direction).Back > at + reach && Extent(g, direction).Front < at + reach);

                // The line's representative support comes first from the governing slab, then from
                // any non-edge support, then from the first in the run.
                var line = run.FirstOrDefault(t => ReferenceEquals(t.g, Geometry));
                if (line.g == null) line = run.FirstOrDefault(t => !t.s.IsEdge);
                if (line.g == null) line = run[0];

                lines.Add(new SlabStripLine
                {
                    Geometry = line.g,
                    Support = line.s,
                    Index = line.i,
                    Coordinate = at,
                    Point = line.g.Frame.Point(line.s.Station, 0.0, 0.0),
                    BackAllowed = back,
                    FrontAllowed = front,
                    Where = !back ? Resources.Messages.SupportHeadsOut()
                        : !front ? Resources.Messages.SupportFoot()
                        : string.Format(Resources.Messages.SupportInterior(), Units.FeetToCm(at - support0) / 100.0),
                    StripU = direction
                });
                i = j;
            }
            return lines;
        }

        internal static double FloorThickness(Floor floor) =>
            floor.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM)?.AsDouble() ?? 0.0;

        /// <summary>板的代表點：BoundingBox 中心，沒有時取原點。</summary>
        private static XYZ OriginOf(Floor floor)
        {
            BoundingBoxXYZ box = floor.get_BoundingBox(null);
            return box != null ? (box.Min + box.Max) / 2.0 : XYZ.Zero;
        }
    }
}
