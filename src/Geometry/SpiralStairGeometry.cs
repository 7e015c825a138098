/*
 * Builds a polar model of a stairs run whose footprint is concentric arcs joined by radial lines;
 * the run must be neither sketched nor a winder. The model is a shared centre, StartAngle, sweep
 * (Barrido) and direction sign (Sentido), which map model points to angles measured from the start
 * of the run. Create checks the footprint, gathers the run's solids, finds the sweep from the
 * widest angular gap among edge points, and records one strip per tread level. If the treads climb
 * toward smaller angles, Create reverses the angle direction. The helpers then convert between
 * angles and points using that state, and GetProfile fits and caches a straight z-versus-angle
 * underside line at a given radius by probing the solids with vertical lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace Geometry
{
    internal sealed class SpiralStairGeometry
    {
        /// <summary>
        /// Revit lengths are in feet, so the tolerances below are in feet too; for example 0.0328
        /// is 0.01 × this value, one centimetre.
        /// </summary>
        private const double FeetPerMeter = 3.280839895013123;

        public StairsRun Run { get; }

        public double InnerRadius { get; private set; }

        public double OuterRadius { get; private set; }

        public double PathRadius { get; private set; }

        /// <summary>
        /// True only when PathRadius came from a concentric arc of the run's stairs path, not from
        /// the mid-width default.
        /// </summary>
        public bool RDeRevit { get; private set; }

        /// <summary>
        /// Absolute polar angle, in radians from +X, where normalized angle 0 lies; when Sentido is
        /// −1 this is the far end of the swept range.
        /// </summary>
        public double StartAngle { get; private set; }

        /// <summary>
        /// Sweep in radians, at least 5° and below 2π; normalized angles run from 0 at StartAngle
        /// to Barrido.
        /// </summary>
        public double Barrido { get; private set; }

        /// <summary>
        /// Zmin and MaxZ are the lowest and highest Z of the tessellated solid edges, so vertical
        /// probes can be built to cross every solid.
        /// </summary>
        public double Zmin { get; private set; }

        public double MaxZ { get; private set; }

        public XYZ Centro { get; private set; } = XYZ.Zero;

        /// <summary>
        /// Sign applied to angles: +1 when treads rise counterclockwise seen from above, −1 when
        /// they rise clockwise.
        /// </summary>
        public int Sentido { get; private set; } = 1;

        public List<Solid> Solidos { get; private set; } = new List<Solid>();

        /// <summary>
        /// Ordered by ascending elevation, one strip per distinct tread height.
        /// </summary>
        public List<FootprintStrip> Huellas { get; private set; } = new List<FootprintStrip>();

        /// <summary>
        /// Fitted profiles keyed by radius in whole millimetres; a null entry records a fit that
        /// failed.
        /// </summary>
        private readonly Dictionary<long, Helix> _gargantas = new Dictionary<long, Helix>();

        private SpiralStairGeometry(StairsRun run)
        {
            Run = run;
        }

        public double NormalizedAngle(XYZ point)
        {
            double angle = Math.Atan2(point.Y - Centro.Y, point.X - Centro.X);
            // Sentido makes the result grow in the climbing direction whichever way the stair
            // turns.
            double relative = Sentido * (angle - StartAngle);
            double fullTurn = 2 * Math.PI;
            relative -= Math.Floor(relative / fullTurn) * fullTurn;
            // Angles past the middle of the empty gap are shifted below zero, so points just
            // before the start read as small negatives. Example: Barrido 3π/2 gives a cut at 7π/4,
            // so 1.9π becomes −0.1π.
            if (relative > Barrido + (fullTurn - Barrido) / 2d)
            {
                relative -= fullTurn;
            }
            return relative;
        }

        public double DistanceFromCenter(XYZ point)
        {
            return Math.Sqrt((point.X - Centro.X) * (point.X - Centro.X) + (point.Y - Centro.Y) * (point.Y - Centro.Y));
        }

        public XYZ PointAt(double radius, double angle, double z)
        {
            // Inverse of NormalizedAngle: a normalized angle and radius give a model point at the
            // requested Z.
            double theta = StartAngle + Sentido * angle;
            return new XYZ(Centro.X + radius * Math.Cos(theta), Centro.Y + radius * Math.Sin(theta), z);
        }

        public XYZ TangentAt(double angle)
        {
            double theta = StartAngle + Sentido * angle;
            // Horizontal unit vector along the arc, pointing toward increasing normalized angle.
            return new XYZ(-Math.Sin(theta) * Sentido, Math.Cos(theta) * Sentido, 0d);
        }

        public XYZ DirectionAt(double angle)
        {
            double theta = StartAngle + Sentido * angle;
            // Outward horizontal radial unit vector; Sentido affects only which absolute angle is
            // used.
            return new XYZ(Math.Cos(theta), Math.Sin(theta), 0d);
        }

        /// <summary>
        /// Gives the lowest and highest Z where a vertical line at this radius and angle passes
        /// through any collected solid. The values are the envelope over all solids, so gaps
        /// between solids are bridged.
        /// </summary>
        public (double, double)? FindZRange(double radius, double angle)
        {
            XYZ point = PointAt(radius, angle, 0d);
            Line line;
            try
            {
                // One unit past the solid extents at both ends, so the probe fully crosses every
                // solid.
                line = Line.CreateBound(new XYZ(point.X, point.Y, Zmin - 1d), new XYZ(point.X, point.Y, MaxZ + 1d));
            }
            catch (Exception)
            {
                return null;
            }

            double low = double.MaxValue;
            double high = double.MinValue;
            foreach (Solid solid in Solidos)
            {
                SolidCurveIntersection intersection;
                try
                {
                    intersection = solid.IntersectWithCurve(line, new SolidCurveIntersectionOptions());
                }
                catch (Exception)
                {
                    // A solid that fails to intersect is skipped, and the others still count.
                    continue;
                }

                for (int i = 0; i < intersection.SegmentCount; i++)
                {
                    Curve segment = intersection.GetCurveSegment(i);
                    double z0 = segment.GetEndPoint(0).Z;
                    double z1 = segment.GetEndPoint(1).Z;
                    low = Math.Min(low, Math.Min(z0, z1));
                    high = Math.Max(high, Math.Max(z0, z1));
                }
            }

            // No hit leaves low at MaxValue and high at MinValue, so this returns null; so does a
            // single touching point.
            if (!(low < high))
            {
                return null;
            }
            return (low, high);
        }

        public Helix GetProfile(double radius)
        {
            // Radii within half a millimetre share one entry: radius × 304.8 is in millimetres.
            long key = (long)Math.Round(radius * 304.8);
            Helix cached;
            if (_gargantas.TryGetValue(key, out cached))
            {
                return cached;
            }

            Helix profile = null;
            try
            {
                profile = FitProfile(radius);
            }
            catch (Exception)
            {
            }
            // Failures are cached as null too, so a radius that cannot be fitted is not sampled
            // again.
            _gargantas[key] = profile;
            return profile;
        }

        /// <summary>
        /// Samples the underside at this radius across the sweep and fits z = intercept + slope ×
        /// angle on the middle samples. It then extends the fitted stretch outward while samples
        /// stay within 6 mm and refines its two ends by bisection. It also measures the smallest
        /// tread-to-underside clearance.
        /// </summary>
        private Helix FitProfile(double radius)
        {
            if (Barrido <= 0.001 || radius <= 0.001)
            {
                return null;
            }

            // About one sample per 4 cm of arc, clamped to 24–240. Example: sweep π at radius 3 ft
            // gives 9.42 / 0.1312 ≈ 71 steps.
            int steps = Math.Max(24, Math.Min(240, (int)(Barrido * radius / 0.13123359580052493)));
            var samples = new List<(double Angle, double Z)>();
            for (int i = 0; i <= steps; i++)
            {
                // Samples from 0.2% to 99.8% of the sweep, keeping off the exact run ends.
                double angle = Barrido * (0.002 + 0.996 * i / steps);
                (double, double)? range = FindZRange(radius, angle);
                if (range.HasValue)
                {
                    // Item1 is the lowest solid Z, so samples trace the underside.
                    samples.Add((angle, range.Value.Item1));
                }
            }

            if (samples.Count < 8)
            {
                return null;
            }

            // Only the middle 60% of the sweep feeds the least-squares fit, keeping the end
            // landings and ends of the run out of it.
            var middle = samples.Where(s => s.Angle >= 0.2 * Barrido && s.Angle <= 0.8 * Barrido).ToList();
            if (middle.Count < 4)
            {
                return null;
            }

            double meanAngle = middle.Average(s => s.Angle);
            double meanZ = middle.Average(s => s.Z);
            double varianceSum = middle.Sum(s => (s.Angle - meanAngle) * (s.Angle - meanAngle));
            double covarianceSum = middle.Sum(s => (s.Angle - meanAngle) * (s.Z - meanZ));
            if (varianceSum < 1e-12)
            {
                return null;
            }

            double slope = covarianceSum / varianceSum;
            double intercept = meanZ - slope * meanAngle;
            // The fit must rise with normalized angle; a flat or falling underside gives no
            // profile.
            if (slope <= 1e-06)
            {
                return null;
            }

            // 6 mm: the largest gap for a sample to count as on the line.
            double tolerance = 0.01968503937007874;

            Func<double, bool> isOnFit = angle =>
            {
                (double, double)? range = FindZRange(radius, angle);
                if (range.HasValue)
                {
                    return Math.Abs(range.Value.Item1 - (intercept + slope * angle)) <= tolerance;
                }
                return false;
            };

            // The sample nearest half the sweep seeds the fitted stretch and must lie within 15 mm
            // of the line.
            int centerIndex = 0;
            for (int i = 1; i < samples.Count; i++)
            {
                if (Math.Abs(samples[i].Angle - Barrido / 2d) < Math.Abs(samples[centerIndex].Angle - Barrido / 2d))
                {
                    centerIndex = i;
                }
            }

            if (Math.Abs(samples[centerIndex].Z - (intercept + slope * samples[centerIndex].Angle)) > 0.049212598425196846)
            {
                return null;
            }

            int first = centerIndex;
            int last = centerIndex;
            // Grows outward one sample at a time and stops at the first sample off the line on
            // each side.
            while (first > 0 && Math.Abs(samples[first - 1].Z - (intercept + slope * samples[first - 1].Angle)) <= tolerance)
            {
                first--;
            }
            while (last < samples.Count - 1 && Math.Abs(samples[last + 1].Z - (intercept + slope * samples[last + 1].Angle)) <= tolerance)
            {
                last++;
            }

            double startAngle = samples[first].Angle;
            double endAngle = samples[last].Angle;

            // Six bisections between the last sample on the line and the first off it place the
            // boundary within 1/64 of the sample spacing.
            if (first > 0)
            {
                double outside = samples[first - 1].Angle;
                double inside = startAngle;
                for (int i = 0; i < 6; i++)
                {
                    double mid = (outside + inside) / 2d;
                    if (isOnFit(mid))
                    {
                        inside = mid;
                    }
                    else
                    {
                        outside = mid;
                    }
                }
                startAngle = inside;
            }
            else
            {
                // The fit reached the first sample, so the profile starts at the run start.
                startAngle = 0d;
            }

            if (last < samples.Count - 1)
            {
                double outside = samples[last + 1].Angle;
                double inside = endAngle;
                for (int i = 0; i < 6; i++)
                {
                    double mid = (outside + inside) / 2d;
                    if (isOnFit(mid))
                    {
                        inside = mid;
                    }
                    else
                    {
                        outside = mid;
                    }
                }
                endAngle = inside;
            }
            else
            {
                // The fit reached the last sample, so the profile runs to the end of the sweep.
                endAngle = Barrido;
            }

            if (endAngle - startAngle < 0.001)
            {
                return null;
            }

            // slope / radius is rise per horizontal arc length; dividing a vertical gap by this
            // factor gives the distance measured square to the inclined line.
            double stretch = Math.Sqrt(1d + slope / radius * (slope / radius));
            var clearances = new List<double>();
            // Checks every strip except the highest, at each strip's largest angle (held in Span).
            // Gaps of 5 cm or less are ignored.
            for (int i = 1; i < Huellas.Count; i++)
            {
                double edgeAngle = Huellas[i - 1].Span;
                double clearance = (Huellas[i - 1].Elevation - (intercept + slope * edgeAngle)) / stretch;
                if (clearance > 0.16404199475065617)
                {
                    clearances.Add(clearance);
                }
            }

            // Clearance is 0 when no strip cleared 5 cm.
            return new Helix(radius, intercept, slope, startAngle, endAngle, clearances.Count > 0 ? clearances.Min() : 0d);
        }

        /// <summary>
        /// Returns the point halfway along a chain of curves by length, or null for an empty or
        /// zero-length chain. Example: lengths 2 and 4 give half 3, so the second curve is
        /// evaluated at (3 − 2) / 4 = 0.25.
        /// </summary>
        internal static XYZ MidpointAlongCurves(IList<Curve> curves)
        {
            double total = curves.Sum(c => c.Length);
            double walked = 0d;
            if (curves.Count == 0 || total <= 1e-09)
            {
                return null;
            }

            foreach (Curve curve in curves)
            {
                double length = curve.Length;
                if (walked + length >= total / 2d && length > 1e-09)
                {
                    return curve.Evaluate(Math.Max(0d, Math.Min(1d, (total / 2d - walked) / length)), true);
                }
                walked += length;
            }
            // Reached only when no curve of useful length crosses the halfway mark.
            return curves[curves.Count - 1].GetEndPoint(1);
        }

        /// <summary>
        /// Returns null with a matching message for each shape it rejects; all checks and the order
        /// of the steps below must hold before the polar helpers are valid.
        /// </summary>
        internal static SpiralStairGeometry Create(StairsRun run, out string message)
        {
            message = Resources.Messages.bu();
            if (run.StairsRunStyle == StairsRunStyle.Sketched)
            {
                message = Resources.Messages.aVc();
                return null;
            }
            if (run.StairsRunStyle == StairsRunStyle.Winder)
            {
                message = Resources.Messages.aVD();
                return null;
            }

            CurveLoop footprint = null;
            try
            {
                footprint = run.GetFootprintBoundary();
            }
            catch (Exception)
            {
            }
            if (footprint == null)
            {
                message = Resources.Messages.aVd();
                return null;
            }

            List<Arc> arcs = footprint.OfType<Arc>().ToList();
            if (arcs.Count < 2)
            {
                message = Resources.Messages.aVE();
                return null;
            }

            XYZ center = new XYZ(arcs[0].Center.X, arcs[0].Center.Y, 0d);
            // All arcs must share a centre in plan within 1 cm.
            if (arcs.Any(arc => new XYZ(arc.Center.X, arc.Center.Y, 0d).DistanceTo(center) > 0.03280839895013123))
            {
                message = Resources.Messages.aVe();
                return null;
            }

            foreach (Curve curve in footprint)
            {
                if (curve is Arc)
                {
                    continue;
                }

                Line line = curve as Line;
                if (line == null)
                {
                    message = Resources.Messages.aVF();
                    return null;
                }

                XYZ direction = line.GetEndPoint(1) - line.GetEndPoint(0);
                XYZ offset = (line.GetEndPoint(0) + line.GetEndPoint(1)) / 2d - center;
                direction = new XYZ(direction.X, direction.Y, 0d);
                offset = new XYZ(offset.X, offset.Y, 0d);
                // Every straight edge must point at the centre. The sine of the angle between the
                // edge and the centre-to-midpoint vector may not exceed 0.05, about 2.9°.
                // Degenerate edges skip this test.
                if (!(direction.GetLength() < 1e-06) && !(offset.GetLength() < 1e-06) && Math.Abs(direction.Normalize().CrossProduct(offset.Normalize()).Z) > 0.05)
                {
                    message = Resources.Messages.aVf();
                    return null;
                }
            }

            var spiral = new SpiralStairGeometry(run)
            {
                Centro = center,
                InnerRadius = arcs.Min(arc => arc.Radius),
                OuterRadius = arcs.Max(arc => arc.Radius)
            };

            // The run must be at least 10 cm wide between its inner and outer arcs.
            if (spiral.OuterRadius - spiral.InnerRadius < 0.32808398950131235)
            {
                message = Resources.Messages.aVG();
                return null;
            }

            var options = new Options { DetailLevel = ViewDetailLevel.Fine };
            // Recurses into geometry instances; solids of near-zero volume are dropped.
            Action<GeometryElement> collectSolids = null;
            collectSolids = element =>
            {
                if (element == null)
                {
                    return;
                }

                foreach (GeometryObject obj in element)
                {
                    Solid solid = obj as Solid;
                    if (solid != null && solid.Volume > 1e-06)
                    {
                        spiral.Solidos.Add(solid);
                    }
                    else
                    {
                        GeometryInstance instance = obj as GeometryInstance;
                        if (instance != null)
                        {
                            collectSolids(instance.GetInstanceGeometry());
                        }
                    }
                }
            };

            try
            {
                collectSolids(run.get_Geometry(options));
            }
            catch (Exception)
            {
            }

            if (spiral.Solidos.Count == 0)
            {
                message = Resources.Messages.aVg();
                return null;
            }

            List<XYZ> points = spiral.Solidos
                .SelectMany(solid => solid.Edges.Cast<Edge>())
                .SelectMany(edge => edge.Tessellate())
                .ToList();
            if (points.Count == 0)
            {
                message = Resources.Messages.aVg();
                return null;
            }

            spiral.Zmin = points.Min(p => p.Z);
            spiral.MaxZ = points.Max(p => p.Z);

            // Points within 1 cm of the centre are skipped because their angle is undefined; the
            // rest become angles in [0, 2π).
            List<double> angles = points
                .Where(p => spiral.DistanceFromCenter(p) > 0.03280839895013123)
                .Select(p =>
                {
                    double angle = Math.Atan2(p.Y - center.Y, p.X - center.X);
                    return angle < 0d ? angle + 2 * Math.PI : angle;
                })
                .OrderBy(angle => angle)
                .ToList();
            if (angles.Count < 4)
            {
                message = Resources.Messages.aVg();
                return null;
            }

            // Starts with the wrap-around gap from the last angle back to the first. Example:
            // angles 0.5 to 4.0 give 0.5 + 2π − 4.0 ≈ 2.78.
            double largestGap = angles[0] + 2 * Math.PI - angles[angles.Count - 1];
            double gapEnd = angles[0];
            for (int i = 1; i < angles.Count; i++)
            {
                if (angles[i] - angles[i - 1] > largestGap)
                {
                    largestGap = angles[i] - angles[i - 1];
                    gapEnd = angles[i];
                }
            }

            // The run begins where the widest empty gap ends. Sentido is provisionally +1 so
            // NormalizedAngle works for the tread pass.
            spiral.StartAngle = gapEnd;
            spiral.Sentido = 1;
            spiral.Barrido = 2 * Math.PI - largestGap;
            // Sweeps under 5° (0.0873 rad) are rejected.
            if (spiral.Barrido < 0.08726646259971647)
            {
                message = Resources.Messages.aVH();
                return null;
            }

            // Upward-facing planar faces larger than 0.01 sq ft count as treads; they are grouped
            // by elevation rounded to the millimetre.
            var treadGroups = spiral.Solidos
                .SelectMany(solid => solid.Faces.OfType<PlanarFace>())
                .Where(face => face.FaceNormal.Z > 0.99 && face.Area > 0.01)
                .ToList()
                .GroupBy(face => Math.Round(face.Origin.Z / FeetPerMeter, 3))
                .OrderBy(group => group.Key);

            foreach (IGrouping<double, PlanarFace> group in treadGroups)
            {
                List<double> treadAngles = group
                    .SelectMany(face => face.GetEdgesAsCurveLoops().SelectMany(loop => loop).SelectMany(c => c.Tessellate()))
                    .Select(spiral.NormalizedAngle)
                    .ToList();
                if (treadAngles.Count != 0)
                {
                    // Strip holds the tread Z, its smallest normalized angle as StartOffset and
                    // its largest as Span.
                    spiral.Huellas.Add(new FootprintStrip(group.First().Origin.Z, treadAngles.Min(), treadAngles.Max()));
                }
            }

            if (spiral.Huellas.Count == 0)
            {
                message = Resources.Messages.aVh();
                return null;
            }

            FootprintStrip lastStrip = spiral.Huellas[spiral.Huellas.Count - 1];
            FootprintStrip firstStrip = spiral.Huellas[0];
            // If the top tread ends at a smaller angle than the bottom one, the stair climbs the
            // other way. Angles are then measured from the far end and mirrored. Example: Barrido
            // 2 turns (z, 1.5, 1.8) into (z, 0.2, 0.5).
            if (spiral.Huellas.Count >= 2 && lastStrip.StartOffset + lastStrip.Span < firstStrip.StartOffset + firstStrip.Span)
            {
                spiral.Sentido = -1;
                spiral.StartAngle = gapEnd + spiral.Barrido;
                spiral.Huellas = spiral.Huellas
                    .Select(strip => new FootprintStrip(strip.Elevation, spiral.Barrido - strip.Span, spiral.Barrido - strip.StartOffset))
                    .ToList();
            }

            // The walking radius defaults to mid-width and is replaced only by a concentric
            // stairs-path arc lying more than 1 cm inside both edges.
            spiral.PathRadius = (spiral.InnerRadius + spiral.OuterRadius) / 2d;
            try
            {
                CurveLoop path = run.GetStairsPath();
                if (path != null)
                {
                    Arc pathArc = path.OfType<Arc>().FirstOrDefault(arc => new XYZ(arc.Center.X, arc.Center.Y, 0d).DistanceTo(center) < 0.03280839895013123);
                    if (pathArc != null && pathArc.Radius > spiral.InnerRadius + 0.03280839895013123 && pathArc.Radius < spiral.OuterRadius - 0.03280839895013123)
                    {
                        spiral.PathRadius = pathArc.Radius;
                        spiral.RDeRevit = true;
                    }
                }
            }
            catch (Exception)
            {
            }

            return spiral;
        }

        /// <summary>
        /// StartOffset and Span hold the tread's smallest and largest normalized angles, not an
        /// offset and width.
        /// </summary>
        internal sealed record FootprintStrip(double Elevation, double StartOffset, double Span);
    }
}
