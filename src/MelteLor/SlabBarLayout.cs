/*
 * Describes reinforcement bars as data. SlabHookShape turns a bar type and a hook type into a bend
 * radius, an extension and an angle, and draws the hook as points in a (span offset, height)
 * plane. SlabBarRun holds one group of identical parallel bars with their ends, spacing, depth and
 * optional hook. It derives per-bar and total lengths from the hook's developed length. For
 * returns null for missing or non-standard hooks, and a run with a null Hook counts no hooked
 * ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Structure;

namespace MelteLor
{
    /// <summary>
    /// The shape of a standard hook at a bar end, taken from the bar type and the hook type.
    /// </summary>
    public sealed class SlabHookShape
    {
        public RebarHookType HookType { get; set; }

        /// <summary>db - the model diameter of the bar.</summary>
        public double BarDiameter { get; set; }

        /// <summary>r - the bend radius at the bar's axis.</summary>
        public double AxisRadius { get; set; }

        /// <summary>Straight run after the bend.</summary>
        public double Extension { get; set; }

        /// <summary>The hook's bend angle, in radians.</summary>
        public double Angle { get; set; }

        /// <summary>
        /// The axis radius plus half the bar's own diameter.
        /// </summary>
        public double Retreat
        {
            // With r 0.14 and db 0.04 this is 0.16, the distance from the bend's centre to the
            // bar's outer face.
            get { return AxisRadius + BarDiameter / 2.0; }
        }

        /// <summary>
        /// Length measured along the bar, from the beginning of the bend to the end of the
        /// extension.
        /// </summary>
        public double DevelopedLength
        {
            // This is the arc length at the axis, angle times radius, plus the straight part. A
            // 90° hook with r 0.14 and extension 0.48 gives about 0.22 + 0.48 = 0.70.
            get { return Angle * AxisRadius + Extension; }
        }

        /// <summary>
        /// Points along the hook as (span offset, height) pairs: the bend in
        /// <paramref name="arcSteps"/> steps, then the end of the extension.
        ///
        /// <para>
        /// <paramref name="outward"/> flips the shape along the span, <paramref name="sense"/>
        /// flips it in height.
        /// </para>
        /// </summary>
        public List<(double Pos, double Depth)> Points(double endSpan, double depth, int outward, int sense, int arcSteps)
        {
            var points = new List<(double, double)>();
            // Step counts below one are raised to one, so the list always holds at least the
            // bend's start, the bend's end and the tip.
            int steps = Math.Max(1, arcSteps);
            // The bend starts at (endSpan, depth) and circles around (endSpan, planeTop), so sense
            // +1 turns the hook upward and -1 turns it downward.
            double planeTop = depth + sense * AxisRadius;

            for (int i = 0; i <= steps; i++)
            {
                // Example with Angle π/2, AxisRadius 2, endSpan 0, depth 0, outward 1, sense 1 and
                // one step: planeTop is 2, i=0 gives (0, 0) and i=1 gives (2, 2).
                double t = Angle * i / steps;
                points.Add((endSpan + outward * AxisRadius * Math.Sin(t),
                            planeTop - sense * AxisRadius * Math.Cos(t)));
            }

            // The last point is the end of the bend; the extension runs on from it.
            var tipPoint = points[points.Count - 1];
            // The extension leaves the bend at its final angle, so cos(Angle) carries it along the
            // span and sin(Angle) carries it in height. With Extension 5 the example's tip is (2 +
            // 0·5, 2 + 1·5) = (2, 7).
            points.Add((tipPoint.Item1 + outward * Math.Cos(Angle) * Extension,
                        tipPoint.Item2 + sense * Math.Sin(Angle) * Extension));
            return points;
        }

        /// <summary>The tip of the hook, where the extension stops.</summary>
        public (double, double) Tip(double endSpan, double depth, int outward, int sense)
        {
            // One step is enough because the end of the bend, and so the tip, is computed from the
            // full Angle whatever the step count.
            var points = Points(endSpan, depth, outward, sense, 1);
            return points[points.Count - 1];
        }

        /// <summary>
        /// The highest point of the hook above its start, outer face of the bar included.
        /// </summary>
        public double Reach(int arcSteps = 8)
        {
            double height = 0.0;
            // The hook is drawn from the origin turning upward, so heights are measured from the
            // bar's start. Because height starts at zero, points below the start never count.
            foreach (var point in Points(0.0, 0.0, 1, 1, arcSteps))
                height = Math.Max(height, point.Item2);
            // Half a diameter is added because the points trace the bar's axis and the outer face
            // sits that much higher; the example reaches 7 + db/2.
            return height + BarDiameter / 2.0;
        }

        /// <summary>
        /// The hook's shape for this bar type and hook, or null when there is no hook or the
        /// hook is not of the standard style.
        /// </summary>
        public static SlabHookShape For(Autodesk.Revit.DB.Structure.RebarBarType barType, RebarHookType hook)
        {
            // Only standard-style hooks get a shape, so callers must handle null.
            if (hook == null || hook.Style != Autodesk.Revit.DB.Structure.RebarStyle.Standard)
                return null;

            // The axis radius adds half a bar diameter to half the standard bend diameter. For
            // diameter 0.04 and bend diameter 0.24 it is 0.12 + 0.02 = 0.14, and a multiplier of
            // 12 gives an extension of 0.48.
            double diameter = barType.BarModelDiameter;
            return new SlabHookShape
            {
                HookType = hook,
                BarDiameter = diameter,
                AxisRadius = barType.StandardHookBendDiameter / 2.0 + diameter / 2.0,
                Extension = hook.StraightLineMultiplier * diameter,
                Angle = hook.HookAngle,
            };
        }
    }

    /// <summary>One continuous bar, as drawn in the model: both ends, Count bars at
    /// Spacing, at Depth.</summary>
    public sealed class SlabBarRun
    {
        public SlabBarRole Role { get; set; }
        /// <summary>True when the run goes along the span rather than across it.</summary>
        public bool AlongSpan { get; set; }
        /// <summary>Run start and end along the span.</summary>
        public double Start { get; set; }
        public double End { get; set; }
        /// <summary>Offset of the run along the perpendicular axis from the layout origin.</summary>
        public double Offset { get; set; }
        public double Depth { get; set; }
        public int Count { get; set; }
        public double Spacing { get; set; }
        public Autodesk.Revit.DB.Structure.RebarBarType BarType { get; set; }
        /// <summary>
        /// The hook drawn on this run's hooked ends; null where the run has none.
        /// </summary>
        public SlabHookShape Hook { get; set; }
        /// <summary>The hook type of <see cref="Hook"/>; null where there is no hook.</summary>
        public Autodesk.Revit.DB.Structure.RebarHookType HookType
        {
            // HookType follows Hook, so it is null whenever Hook is null and is never set
            // separately.
            get { return Hook == null ? null : Hook.HookType; }
        }
        public bool HookAtStart { get; set; }
        public bool HookAtEnd { get; set; }
        /// <summary>+1 or -1, the direction the hooks turn.</summary>
        public int HookSense { get; set; }
        /// <summary>
        /// What the bar ends in at each end.
        /// </summary>
        public SlabSupport AnchorAtStart { get; set; }
        public SlabSupport AnchorAtEnd { get; set; }
        public string Label { get; set; }

        public double Length { get { return End - Start; } }
        public int HookEnds
        {
            // The hook flags count only when Hook is set; with Hook null a run reports zero hooked
            // ends even if HookAtStart or HookAtEnd is true.
            get { return Hook == null ? 0 : (HookAtStart ? 1 : 0) + (HookAtEnd ? 1 : 0); }
        }
        /// <summary>Length of one bar including its hooks.</summary>
        public double BarLength
        {
            // A run of length 4 with both ends hooked by a 0.70 hook gives bars of 5.40, and
            // TotalLength for Count 10 is 54.0.
            get { return Length + HookEnds * (Hook == null ? 0.0 : Hook.DevelopedLength); }
        }
        /// <summary>Total length of the run including hooks.</summary>
        public double TotalLength { get { return BarLength * Count; } }
    }
}
