/*
 * Holds the editable model of one section: a polygon outline, a cover value, and lists of bars and
 * ties, where ties refer to bars by id. Ids come from two private counters that only increase, so
 * AddBar and AddTie never reissue an id freed by a removal. The geometry members treat the outline
 * as a closed polygon whose last point joins the first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Structure;

namespace MelteLor
{
    /// <summary>The sketch of one reinforced section: the outline, the cover,
    /// the bars and how they are tied, expressed in the member plane.</summary>
    public sealed class SectionSketch
    {
        private int _nextBarId = 1;
        private int _nextTieId = 1;

        public SectionSketch(IReadOnlyList<SectionPoint> outline, double cover)
        {
            if (outline == null) throw new ArgumentNullException(nameof(outline));
            if (outline.Count < 3)
                throw new ArgumentException("The outline needs at least three points.");
            // The points are copied into a new list, so later changes to the caller's list do not
            // reach the sketch.
            Outline = outline.ToList();
            Cover = cover;
        }

        public IReadOnlyList<SectionPoint> Outline { get; }
        public double Cover { get; set; }

        /// <summary>What kind of member the sketch stands for.</summary>
        public SketchMemberKind MemberKind { get; set; }
        public List<SketchBar> Bars { get; } = new();
        public List<SketchTie> Ties { get; } = new();

        public SketchBar AddBar(double u, double v, RebarBarType barType, SketchBarRole role)
        {
            var bar = new SketchBar { Id = _nextBarId++, HorizontalPosition = u, VerticalPosition = v, BarType = barType, Role = role };
            Bars.Add(bar);
            return bar;
        }

        public SketchBar? FindBar(int id) => Bars.FirstOrDefault(b => b.Id == id);

        /// <summary>Removing a bar also drops it from every tie that runs
        /// through it, and removes the ties left with too few nodes.</summary>
        public void RemoveBar(int id)
        {
            Bars.RemoveAll(b => b.Id == id);
            // Every occurrence of the id is removed, so a tie that passes the bar twice loses
            // both.
            foreach (var tie in Ties) tie.NodeIds.RemoveAll(n => n == id);
            // Example: removing one bar from a three-node closed tie leaves two nodes, below its
            // minimum of three, so the tie goes; a three-node open tie keeps two and stays.
            Ties.RemoveAll(t => t.NodeIds.Count < MinimumNodes(t.Kind));
        }

        public SketchTie AddTie(IEnumerable<int> nodeIds, SketchTieKind kind, RebarBarType barType,
            RebarHookType? hookType, string label)
        {
            var tie = new SketchTie
            {
                Id = _nextTieId++,
                Kind = kind,
                BarType = barType,
                HookType = hookType,
                Label = label,
            };
            tie.NodeIds.AddRange(nodeIds);
            Ties.Add(tie);
            return tie;
        }

        public void RemoveTie(int id) => Ties.RemoveAll(t => t.Id == id);

        /// <summary>The smallest number of bars a tie of the given kind needs:
        /// three for a closed tie, two for the others.</summary>
        public static int MinimumNodes(SketchTieKind kind)
        {
            return kind == SketchTieKind.Closed ? 3 : 2;
        }

        /// <summary>Resolve a tie into the path its bars trace, before any hook
        /// or length correction is applied. Missing bars are skipped.</summary>
        public IReadOnlyList<SectionPoint> PathOf(SketchTie tie)
        {
            var points = new List<SectionPoint>();
            foreach (var id in tie.NodeIds)
            {
                var bar = FindBar(id);
                // A skipped id shortens the path, so callers cannot assume it has one point per
                // entry of NodeIds.
                if (bar != null) points.Add(bar.Position);
            }
            return points;
        }

        /// <summary>A detached copy of the sketch.</summary>
        public SectionSketch Clone()
        {
            // The initialiser may set the private counters because it runs inside the class;
            // copying them keeps ids made in the copy from colliding with existing ones.
            var copy = new SectionSketch(Outline, Cover) { MemberKind = MemberKind, _nextBarId = _nextBarId, _nextTieId = _nextTieId };
            copy.Bars.AddRange(Bars.Select(b => b.Clone()));
            copy.Ties.AddRange(Ties.Select(t => t.Clone()));
            return copy;
        }

        /// <summary>Area centroid of the outline treated as a polygon. Falls
        /// back to the vertex average for a degenerate outline with no area.</summary>
        public SectionPoint Centroid
        {
            get
            {
                double a = 0, cu = 0, cv = 0;
                for (int i = 0; i < Outline.Count; i++)
                {
                    var p = Outline[i];
                    var q = Outline[(i + 1) % Outline.Count];
                    // Twice the signed area of the triangle formed by the origin and this edge, as
                    // in the shoelace formula.
                    double cross = p.U * q.V - q.U * p.V;
                    a += cross;
                    cu += (p.U + q.U) * cross;
                    cv += (p.V + q.V) * cross;
                }
                // Collinear or repeated points give a near-zero area, where the division below
                // would blow up.
                if (Math.Abs(a) < 1e-12)
                    return new SectionPoint(Outline.Average(p => p.U), Outline.Average(p => p.V));
                // With a being twice the signed area, the usual 1/(6A) becomes 1/(3a), and the
                // sign cancels for either winding. Example: square (0,0),(2,0),(2,2),(0,2) gives a
                // = 8 and cu = cv = 24, so the centroid is (1,1).
                return new SectionPoint(cu / (3 * a), cv / (3 * a));
            }
        }

        /// <summary>Whether a point lies inside the outline, by ray casting.</summary>
        public bool Contains(SectionPoint point)
        {
            bool inside = false;
            for (int i = 0, j = Outline.Count - 1; i < Outline.Count; j = i++)
            {
                var a = Outline[i];
                var b = Outline[j];
                // The first test asks whether the edge straddles the point's height, which also
                // excludes horizontal edges so the division never hits zero; the second asks
                // whether the crossing lies right of the point.
                if ((a.V > point.V) != (b.V > point.V) &&
                    point.U < (b.U - a.U) * (point.V - a.V) / (b.V - a.V) + a.U)
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        /// <summary>Distance from a point to the nearest edge of the outline,
        /// following its boundary rather than assuming an axis-aligned box.</summary>
        public double DistanceToEdge(SectionPoint point) => ClosestOnBoundary(point).distance;

        /// <summary>Distance to the outline and the closest point on it.</summary>
        public (double distance, SectionPoint onBoundary) ClosestOnBoundary(SectionPoint point)
        {
            double best = double.MaxValue;
            SectionPoint bestPoint = point;

            for (int i = 0; i < Outline.Count; i++)
            {
                var a = Outline[i];
                var b = Outline[(i + 1) % Outline.Count];
                var foot = ClosestOnSegment(point, a, b);
                double d = point.DistanceTo(foot);
                if (d < best) { best = d; bestPoint = foot; }
            }
            return (best, bestPoint);
        }

        private static SectionPoint ClosestOnSegment(SectionPoint p, SectionPoint a, SectionPoint b)
        {
            double du = b.U - a.U, dv = b.V - a.V;
            double len2 = du * du + dv * dv;
            // A zero-length edge from a repeated outline point would divide by zero, so its one
            // point is the answer.
            if (len2 < 1e-18) return a;
            double t = ((p.U - a.U) * du + (p.V - a.V) * dv) / len2;
            // Example: a = (0,0), b = (4,0), p = (6,1) gives t = 1.5, clamped to 1, so the foot is
            // b.
            t = Math.Max(0, Math.Min(1, t));
            return new SectionPoint(a.U + t * du, a.V + t * dv);
        }
    }
}
