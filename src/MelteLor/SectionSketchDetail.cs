/*
 * Turns a tie's ordered bar ids into the path its axis follows around those bars and draws it as
 * one frozen WPF geometry. Centreline moves each bar centre sideways by half the bar diameter plus
 * half the tie diameter, so the axis runs tangent to the bars. Draw projects those points to
 * picture coordinates, rounds each interior corner with the bend radius and appends a hook at each
 * end through DrawHook. Closed ties take their offset side and hook side from the winding of the
 * points, and open ties take them from FlipHooks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Annotations;

namespace MelteLor
{
    /// <summary>
    /// Converts a tie's measured projected centreline into section-plane
    /// picture coordinates and draws the real tie radius and hooks.
    /// </summary>
    public static class SectionSketchDetail
    {
        /// <summary>
        /// Ids that FindBar cannot resolve are skipped, so the result can have fewer points than
        /// the tie has nodes. With fewer than two bars, the bar positions are returned unchanged.
        /// </summary>
        public static IReadOnlyList<SectionPoint> Centreline(SectionSketch sketch, SketchTie tie)
        {
            List<SketchBar> bars = [.. tie.NodeIds.Select(sketch.FindBar).Where(bar => bar != null).Select(bar => bar)];
            if (bars.Count < 2)
            {
                return [.. bars.Select(bar => bar.Position)];
            }

            bool closed = tie.Kind == SketchTieKind.Closed;
            // Shoelace sum giving twice the signed area of the bar polygon; its sign gives the
            // winding, and for two bars it is zero.
            double area = 0;
            for (int i = 0; i < bars.Count; i++)
            {
                area += bars[i].HorizontalPosition * bars[(i + 1) % bars.Count].VerticalPosition
                    - bars[(i + 1) % bars.Count].HorizontalPosition * bars[i].VerticalPosition;
            }

            // Multiplying the left normal by this sign sends closed ties to the polygon's exterior
            // for either winding; for open ties FlipHooks picks the side.
            double turn = closed
                ? area >= 0 ? -1 : 1
                : tie.FlipHooks ? 1 : -1;
            double tieDiameter = tie.BarType?.BarModelDiameter ?? 0;
            var result = new List<SectionPoint>();
            for (int index = 0; index < bars.Count; index++)
            {
                Vector current = new(bars[index].HorizontalPosition, bars[index].VerticalPosition);
                // For an open tie the first bar is its own previous bar and the last bar is its
                // own next bar. That gives a zero edge, which the checks below replace with the
                // other edge, so each end point is offset perpendicular to its single segment.
                int previousIndex = index == 0
                    ? closed ? bars.Count - 1 : 0
                    : index - 1;
                int nextIndex = index == bars.Count - 1
                    ? closed ? 0 : index
                    : index + 1;
                Vector previous = current - new Vector(
                    bars[previousIndex].HorizontalPosition,
                    bars[previousIndex].VerticalPosition);
                Vector next = new Vector(
                    bars[nextIndex].HorizontalPosition,
                    bars[nextIndex].VerticalPosition) - current;
                if (previous.Length < 1E-9)
                {
                    previous = next;
                }

                if (next.Length < 1E-9)
                {
                    next = previous;
                }

                // Both edges can still be zero only when neighbouring bars coincide; in that case
                // the bar centre is kept.
                if (previous.Length < 1E-9 || next.Length < 1E-9)
                {
                    result.Add(bars[index].Position);
                    continue;
                }

                previous.Normalize();
                next.Normalize();
                Vector previousNormal = new Vector(-previous.Y, previous.X) * turn;
                Vector nextNormal = new Vector(-next.Y, next.X) * turn;
                // A bar centre is not the tie axis. Each endpoint is measured
                // from the exterior corner spanned by its adjacent bend.
                double radius = (bars[index].Diameter + tieDiameter) / 2;
                // Two edges each moved out by radius meet at current + (n1+n2)·radius/(1+n1·n2).
                // At a right angle n1·n2 is 0, so with radius 13 the point lies 13 from both
                // edges. Near a full reversal n1·n2 approaches -1 and the offset grows without
                // bound, so below 0.05 the bar centre is kept.
                double denominator = 1 + Vector.Multiply(previousNormal, nextNormal);
                if (denominator < 0.05)
                {
                    result.Add(bars[index].Position);
                    continue;
                }

                // Example: an open tie from (0,0) to (100,0) with turn -1, bar diameter 16 and tie
                // diameter 10 has radius 13. Both normals are (0,-1), the denominator is 2, and
                // the first point becomes (0,-13).
                Vector centreline = current + (previousNormal + nextNormal) * (radius / denominator);
                result.Add(new SectionPoint(centreline.X, centreline.Y));
            }

            return result;
        }

        /// <summary>
        /// Returns an empty group when fewer than two points remain. Otherwise it returns one
        /// frozen PathGeometry that holds the tie figure and any hook figures.
        /// </summary>
        public static System.Windows.Media.Geometry Draw(
            SectionSketch sketch,
            SketchTie tie,
            Func<SectionPoint, Point> project,
            double scale)
        {
            List<Point> points = [.. Centreline(sketch, tie).Select(project)];
            GeometryGroup geometry = new();
            if (points.Count < 2)
            {
                return geometry;
            }

            bool closed = tie.Kind == SketchTieKind.Closed;
            // Bend radius measured to the tie axis: half of the bend diameter plus one tie
            // diameter, multiplied by scale.
            double axisRadius = ((tie.BarType?.StirrupTieBendDiameter ?? 0) + (tie.BarType?.BarModelDiameter ?? 0)) * scale / 2;
            // Corners start as copies of the vertices, so any vertex skipped below is drawn as a
            // sharp corner with no arc. That covers open ends, zero-length edges and straight or
            // reversing turns.
            Point[] firstCorner = [.. points];
            Point[] secondCorner = [.. points];
            SweepDirection[] directions = new SweepDirection[points.Count];
            double[] arcRadius = new double[points.Count];
            for (int index = 0; index < points.Count; index++)
            {
                if (!closed && (index == 0 || index == points.Count - 1))
                {
                    continue;
                }

                Vector incoming = points[index] - points[(index + points.Count - 1) % points.Count];
                Vector outgoing = points[(index + 1) % points.Count] - points[index];
                // Each fillet may use at most 45% of its shorter edge, so two fillets sharing an
                // edge never overlap.
                double tangent = Math.Min(incoming.Length, outgoing.Length) * 0.45;
                if (tangent < 1E-6)
                {
                    continue;
                }

                incoming.Normalize();
                outgoing.Normalize();
                // This is the turning angle between the two edges, 0 when going straight on and π
                // for a reversal. The clamp keeps rounding error inside the domain of Acos.
                double angle = Math.Acos(ValueHelpers.Clamp(Vector.Multiply(incoming, outgoing), -1, 1));
                if (angle < 1E-3 || angle > Math.PI - 1E-3)
                {
                    continue;
                }

                // A fillet's tangent length is r·tan(angle/2); when that exceeds the cap, the
                // radius is recomputed from the cap. Example: a 90° turn with axisRadius 20 and
                // shorter edge 100 gives tangent 20 and arc radius 20. With a shorter edge of 30,
                // the cap of 13.5 gives arc radius 13.5.
                double goodRadius = Math.Min(axisRadius * Math.Tan(angle / 2), tangent);
                arcRadius[index] = goodRadius / Math.Tan(angle / 2);
                firstCorner[index] = points[index] - incoming * goodRadius;
                secondCorner[index] = points[index] + outgoing * goodRadius;
                // The sign of the cross product decides which way the arc sweeps.
                directions[index] = Vector.CrossProduct(incoming, outgoing) > 0
                    ? SweepDirection.Clockwise
                    : SweepDirection.Counterclockwise;
            }

            // Open ties start at the first vertex itself. Closed ties start after the first
            // vertex's fillet and, because index wraps back to 0, finish with that vertex's line
            // and arc.
            PathFigure figure = new()
            {
                StartPoint = secondCorner[0],
                IsClosed = closed,
                IsFilled = false
            };
            for (int i = 1; i <= (closed ? points.Count : points.Count - 1); i++)
            {
                int index = i % points.Count;
                figure.Segments.Add(new LineSegment(firstCorner[index], true));
                if (arcRadius[index] > 0)
                {
                    figure.Segments.Add(new ArcSegment(
                        secondCorner[index],
                        new Size(arcRadius[index], arcRadius[index]),
                        0,
                        false,
                        directions[index],
                        true));
                }
            }

            geometry.Children.Add(new PathGeometry([figure]));
            // Hooks need both a hook type and a bar type. The straight leg is
            // StraightLineMultiplier bar diameters long.
            if (tie.HookType != null && tie.BarType != null)
            {
                double hookLength = tie.HookType.StraightLineMultiplier
                    * tie.BarType.BarModelDiameter * scale;
                double hookRotation = tie.HookType.HookAngle;
                double area = 0;
                for (int index = 0; index < points.Count; index++)
                {
                    area += points[index].X * points[(index + 1) % points.Count].Y
                        - points[(index + 1) % points.Count].X * points[index].Y;
                }

                // Closed ties take the hook side from the winding of the projected points; open
                // ties always start from -1.
                double turn = closed ? area >= 0 ? 1 : -1 : -1;
                // Flipping both endpoints together preserves the continuous loop.
                if (tie.FlipHooks)
                {
                    turn *= -1;
                }

                // A closed tie gets both hooks at vertex 0, one where the figure starts and one
                // where it ends, turned to opposite sides. An open tie is hooked at its two end
                // points, each travelling toward its neighbour.
                DrawHook(geometry, closed ? secondCorner[0] : points[0], points[1] - points[0], turn, hookRotation, axisRadius, hookLength);
                DrawHook(geometry, closed
                    ? firstCorner[0]
                    : points[points.Count - 1],
                    closed ? points[points.Count - 1] - points[0] : points[points.Count - 2] - points[points.Count - 1],
                    -turn,
                    hookRotation,
                    axisRadius,
                    hookLength);
            }

            // Only the figures are copied into a single PathGeometry. Freezing it makes it
            // read-only and usable from any thread.
            PathGeometry result = new(
                geometry.Children.OfType<PathGeometry>().SelectMany(shape => shape.Figures));
            result.Freeze();
            return result;
        }

        private static void DrawHook(
            GeometryGroup geometry,
            Point end,
            Vector travel,
            double turn,
            double rotation,
            double arcRadius,
            double length)
        {
            // Nothing is drawn for a zero travel direction or a non-positive hook length.
            if (travel.Length < 1E-8 || length <= 0)
            {
                return;
            }

            travel.Normalize();
            Vector inward = -travel;
            Vector side = new Vector(-travel.Y, travel.X) * turn;
            // arcEnd is the bend centre, placed arcRadius to the side of the end point. radius
            // points from that centre back to the end, and rotating it by rotation gives
            // lineCentre, where the arc stops and the straight leg starts.
            Point arcEnd = end + side * arcRadius;
            Vector radius = end - arcEnd;
            // Example: travel (1,0), turn 1, rotation π/2 and radius r give the centre end+(0,r)
            // and lineCentre end+(-r,r), after which the leg runs in +Y for length.
            double angle = -turn * rotation;
            Point lineCentre = arcEnd + Rotate(radius);
            PathFigure figure = new() { StartPoint = end, IsFilled = false };
            // With zero radius the arc is skipped and the leg starts at the end point itself.
            // Rotations above π set the large-arc flag.
            if (arcRadius > 0)
            {
                figure.Segments.Add(new ArcSegment(
                    lineCentre,
                    new Size(arcRadius, arcRadius),
                    0,
                    rotation > Math.PI,
                    angle > 0 ? SweepDirection.Clockwise : SweepDirection.Counterclockwise,
                    true));
            }

            figure.Segments.Add(new LineSegment(lineCentre + Rotate(inward) * length, true));
            geometry.Children.Add(new PathGeometry([figure]));

            Vector Rotate(Vector vector) => new(
                vector.X * Math.Cos(angle) - vector.Y * Math.Sin(angle),
                vector.X * Math.Sin(angle) + vector.Y * Math.Cos(angle));
        }
    }
}
