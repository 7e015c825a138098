/*
 * Works out which parts of a straight model-space segment lie inside one solid, as spans of the
 * segment parameter from 0 at the start to 1 at the end. A padded bounding-box test rejects
 * distant segments first. The exact answer comes from Revit's solid-curve intersection. When the
 * solid has no volume, or that call throws, the instance switches for good to a plan-outline test
 * with a Z clip. The box, outline loops and Z range are each read once and kept in fields, so one
 * instance is meant to be reused for many segments; FromElement makes one per solid of an element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Annotations
{
    /// <summary>
    /// Finds where a straight segment lies inside one solid. Uses Revit's solid-curve
    /// intersection and falls back to the solid's plan outline where that is not possible.
    /// </summary>
    internal sealed class SolidIntersector
    {
        // Shorter segments are grazes.
        static readonly double MinLength = MelteLor.Units.CmToFeet(0.05);

        readonly Solid _solid;
        /// <summary>
        /// Once true this never goes back to false.
        /// </summary>
        bool _useOutline;
        bool _outlineRead;
        /// <summary>
        /// Null means there is no usable outline; it is meaningful only after _outlineRead is set.
        /// </summary>
        List<List<(double X, double Y)>>? _loops;

        /// <summary>
        /// _hasBox false after a read means the box could not be read, and MayIntersect then lets
        /// every segment through.
        /// </summary>
        bool _boxRead;
        bool _hasBox;
        double _bx0, _by0, _bz0, _bx1, _by1, _bz1;

        /// <summary>
        /// These start inverted so that the first point narrows them; only EnsureOutline fills
        /// them, so they matter only on the outline path.
        /// </summary>
        double _zMin = double.MaxValue;
        double _zMax = double.MinValue;

        public SolidIntersector(Solid solid)
        {
            _solid = solid;
            // The negated comparison also sends a NaN volume to the outline path.
            _useOutline = !(solid.Volume > 1e-9);
        }

        /// <summary>
        /// Cheap pre-test against the solid's box in model coordinates, padded by 5 mm.
        /// True when the box could not be read.
        /// </summary>
        public bool MayIntersect(XYZ from, XYZ to)
        {
            if (!_boxRead) ReadBox();
            if (!_hasBox) return true;

            // The pad is 0.5 cm, that is 5 mm. Each axis is an interval-overlap test: for a box
            // spanning X 0 to 1, a segment from X 2 to 3 fails because 2 > 1 + pad.
            double pad = MelteLor.Units.CmToFeet(0.5);
            return Math.Max(from.X, to.X) >= _bx0 - pad
                && Math.Min(from.X, to.X) <= _bx1 + pad
                && Math.Max(from.Y, to.Y) >= _by0 - pad
                && Math.Min(from.Y, to.Y) <= _by1 + pad
                && Math.Max(from.Z, to.Z) >= _bz0 - pad
                && Math.Min(from.Z, to.Z) <= _bz1 + pad;
        }

        void ReadBox()
        {
            _boxRead = true;
            try
            {
                BoundingBoxXYZ box = _solid.GetBoundingBox();
                // The box is given in its own transform's frame, so all eight corners are mapped
                // and their model extents taken; a rotated box therefore yields a larger model
                // box, never a smaller one.
                Transform t = box.Transform;
                _bx0 = _by0 = _bz0 = double.MaxValue;
                _bx1 = _by1 = _bz1 = double.MinValue;
                foreach (double x in new[] { box.Min.X, box.Max.X })
                foreach (double y in new[] { box.Min.Y, box.Max.Y })
                foreach (double z in new[] { box.Min.Z, box.Max.Z })
                {
                    XYZ w = t.OfPoint(new XYZ(x, y, z));
                    _bx0 = Math.Min(_bx0, w.X); _by0 = Math.Min(_by0, w.Y); _bz0 = Math.Min(_bz0, w.Z);
                    _bx1 = Math.Max(_bx1, w.X); _by1 = Math.Max(_by1, w.Y); _bz1 = Math.Max(_bz1, w.Z);
                }

                _hasBox = true;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
                _hasBox = false;
            }
        }

        /// <summary>
        /// Inside spans between <paramref name="from"/> and <paramref name="to"/>,
        /// in segment parameter 0–1.
        /// </summary>
        public List<(double Start, double End)>? SegmentIntervals(XYZ from, XYZ to)
        {
            double len = from.DistanceTo(to);
            // Too-short or far-away segments give an empty list, not null.
            if (len < MinLength || !MayIntersect(from, to)) return new();

            if (!_useOutline)
            {
                try
                {
                    Line line;
                    try
                    {
                        line = Line.CreateBound(from, to);
                    }
                    catch (Autodesk.Revit.Exceptions.ArgumentsInconsistentException)
                    {
                        // Too short for a Revit line: only this segment uses the plan outline.
                        return OutlineSpans(from, to);
                    }
                    SolidCurveIntersectionOptions opts = new()
                    {
                        ResultType = SolidCurveIntersectionMode.CurveSegmentsInside,
                    };
                    SolidCurveIntersection inside = _solid.IntersectWithCurve(line, opts);

                    // Projecting onto the unit direction gives a distance in feet, and dividing by
                    // len turns it into a segment parameter: with len 10, an end point 4 ft along
                    // becomes 0.4. The end points may come back in either order, so each pair is
                    // sorted.
                    XYZ unit = (to - from) / len;
                    List<(double Start, double End)> spans = new();
                    for (int i = 0; i < inside.SegmentCount; i++)
                    {
                        Curve seg = inside.GetCurveSegment(i);
                        double a = (seg.GetEndPoint(0) - from).DotProduct(unit) / len;
                        double b = (seg.GetEndPoint(1) - from).DotProduct(unit) / len;
                        spans.Add((Math.Min(a, b), Math.Max(a, b)));
                    }

                    // Spans keep the order Revit returns and are not merged.
                    return spans;
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException)
                {
                    // Fall back to the plan outline from now on.
                    _useOutline = true;
                }
            }

            // This is also reached right after a failed exact intersection.
            return OutlineSpans(from, to);
        }

        /// <summary>
        /// Plan outline fallback: parity ray-cast against the lowest horizontal face loops,
        /// clipped to the solid's Z range. Null when the outline cannot be read for a solid
        /// with volume.
        /// </summary>
        List<(double Start, double End)>? OutlineSpans(XYZ from, XYZ to)
        {
            double dx = to.X - from.X, dy = to.Y - from.Y;
            // Null is returned only when a solid with volume has no readable outline; a
            // volume-less solid without one simply has no inside spans.
            if (!EnsureOutline())
                return _solid.Volume > 1e-9 ? null : new List<(double, double)>();

            List<(double Start, double End)> ranges = new();
            double dirLen2 = dx * dx + dy * dy;
            // A segment with no plan extent is tested with a ray along +X from its point; an odd
            // count of crossings ahead of the point means it stands inside the footprint, so the
            // whole segment counts.
            if (dirLen2 < 1e-12)
            {
                // A vertical segment still passes through a region if the point is on one.
                if (CountCrossings(from.X, from.Y, 1.0, 0.0).Count(t => t > 0) % 2 == 1)
                    ranges.Add((0.0, 1.0));
            }
            else
            {
                // Crossings are parameters along the infinite plan line, and sorted pairs give
                // entry and exit. For a square with X from 0 to 4 and a segment from X -2 to 2 (dx
                // 4), the crossings are 0.5 and 1.5, clipped to (0.5, 1).
                List<double> ts = CountCrossings(from.X, from.Y, dx, dy);
                ts.Sort();

                // Region is [ts[0],ts[1]], [ts[2],ts[3]], ... then clipped to the segment.
                for (int i = 0; i + 1 < ts.Count; i += 2)
                {
                    double a = Math.Max(0.0, ts[i]), b = Math.Min(1.0, ts[i + 1]);
                    if (b > a) ranges.Add((a, b));
                }
            }

            // The Z range is that of the whole solid, not of the footprint face. For Z from 0 to 3
            // and a segment from Z -1 to 2 (dz 3), the slab is t from 1/3 to 4/3; a level segment
            // is either wholly inside or wholly outside.
            double dz = to.Z - from.Z;
            double tMin = 0.0, tMax = 1.0;
            if (Math.Abs(dz) < 1e-12)
            {
                if (from.Z < _zMin || from.Z > _zMax) return new();
            }
            else
            {
                double a = (_zMin - from.Z) / dz;
                double b = (_zMax - from.Z) / dz;
                tMin = Math.Min(a, b);
                tMax = Math.Max(a, b);
            }

            // Plan spans are intersected with the Z slab, and spans left empty are dropped.
            return ranges
                .Select(t => (Math.Max(t.Start, tMin), Math.Min(t.End, tMax)))
                .Where(t => t.Item2 > t.Item1)
                .ToList();
        }

        /// <summary>
        /// Parameters t of the line p + t·d where it crosses every loop edge.
        /// </summary>
        List<double> CountCrossings(double px, double py, double dx, double dy)
        {
            // All loops are tested together, so a hole loop inside an outer loop flips the parity
            // and leaves a gap.
            List<double> ts = new();
            foreach (List<(double X, double Y)> loop in _loops!)
            {
                for (int i = 0; i < loop.Count; i++)
                {
                    (double X, double Y) a = loop[i];
                    (double X, double Y) b = loop[(i + 1) % loop.Count];

                    // Half-open on the side test so a vertex crossed by both edges counts once.
                    double ca = dx * (a.Y - py) - dy * (a.X - px);
                    double cb = dx * (b.Y - py) - dy * (b.X - px);
                    // When both edge ends are on the same side of the line there is no crossing; a
                    // zero side value counts as not positive.
                    if (ca > 0 == cb > 0) continue;

                    double ex = b.X - a.X, ey = b.Y - a.Y;
                    double den = dx * ey - dy * ex;
                    // Edges parallel to the line are skipped.
                    if (Math.Abs(den) < 1e-15) continue;

                    // Solves p + t·d = a + s·e with plan cross products; t is in units of d, so it
                    // equals the segment parameter when d is the segment's plan delta.
                    ts.Add(((a.X - px) * ey - (a.Y - py) * ex) / den);
                }
            }

            return ts;
        }

        /// <summary>Read once; false if the BREP has no usable horizontal face.</summary>
        bool EnsureOutline()
        {
            // Later calls return the cached outcome without reading the geometry again.
            if (_outlineRead) return _loops != null;
            _outlineRead = true;
            try
            {
                // The Z range comes from tessellated points on every edge of the solid.
                foreach (Edge edge in _solid.Edges)
                    foreach (XYZ pt in edge.Tessellate())
                    {
                        _zMin = Math.Min(_zMin, pt.Z);
                        _zMax = Math.Max(_zMax, pt.Z);
                    }

                List<PlanarFace> flats = new();
                foreach (Face face in _solid.Faces)
                    if (face is PlanarFace pf && Math.Abs(pf.FaceNormal.Z) > 0.999) flats.Add(pf);

                // With no flat face, or a solid with no height, _loops stays null.
                if (flats.Count == 0 || _zMax <= _zMin) return false;

                // Horizontal faces aren't all the same height; the footprint is
                // the lowest, within 1 mm.
                double bottom = flats.Min(f => f.Origin.Z);
                double tolerance = MelteLor.Units.CmToFeet(0.1);
                // Every curve loop of the lowest faces is tessellated into plan points and
                // cleaned; loops left with fewer than three corners cannot enclose an area and are
                // dropped.
                _loops = flats
                    .Where(f => f.Origin.Z <= bottom + tolerance)
                    .SelectMany(f => f.GetEdgesAsCurveLoops())
                    .Select(loop => UniqueCorners(loop
                        .SelectMany(e => e.Tessellate())
                        .Select(p => (X: p.X, Y: p.Y))
                        .ToList()))
                    .Where(points => points.Count >= 3)
                    .ToList();
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
                _loops = null;
            }

            // An empty loop list is made null, so callers only ever see one failure state.
            if (_loops != null && _loops.Count == 0) _loops = null;
            return _loops != null;
        }

        /// <summary>
        /// Drops consecutive repeated points (tessellated curves share their end points)
        /// and a closing point equal to the first, which would give zero-length edges.
        /// </summary>
        static List<(double X, double Y)> UniqueCorners(List<(double X, double Y)> points)
        {
            List<(double X, double Y)> clean = new();
            foreach ((double X, double Y) in points)
            {
                if (clean.Count > 0)
                {
                    (double X, double Y) last = clean[clean.Count - 1];
                    // The point tolerance is 1e-7 ft.
                    if (Math.Abs(last.X - X) < 1e-7 && Math.Abs(last.Y - Y) < 1e-7) continue;
                }

                clean.Add((X, Y));
            }

            // Dropping the closing duplicate is safe because CountCrossings already wraps from the
            // last corner back to the first.
            if (clean.Count > 1)
            {
                (double X, double Y) first = clean[0];
                (double X, double Y) last = clean[clean.Count - 1];
                if (Math.Abs(first.X - last.X) < 1e-7 && Math.Abs(first.Y - last.Y) < 1e-7)
                    clean.RemoveAt(clean.Count - 1);
            }

            return clean;
        }

        /// <summary>
        /// Solid geometry of an element, flattening geometry instances. Empty on failure.
        /// </summary>
        public static List<SolidIntersector> FromElement(Element element)
        {
            List<SolidIntersector> list = new();
            try
            {
                // Geometry is requested at fine detail, without references and without hidden
                // objects.
                Options geomOpts = new()
                {
                    ComputeReferences = false,
                    IncludeNonVisibleObjects = false,
                    DetailLevel = ViewDetailLevel.Fine,
                };
                GeometryElement? geom = element.get_Geometry(geomOpts);
                if (geom == null) return list;

                list.AddRange(Solids(geom).Select(s => new SolidIntersector(s)));
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { }

            return list;
        }

        static IEnumerable<Solid> Solids(GeometryElement geom)
        {
            foreach (GeometryObject go in geom)
            {
                // Solids with no faces are skipped.
                if (go is Solid s && s.Faces.Size > 0) yield return s;
                else if (go is GeometryInstance gi)
                {
                    // Instance geometry is taken in model coordinates, so nested solids line up
                    // with segment points; the recursion handles instances within instances.
                    GeometryElement? sub = gi.GetInstanceGeometry();
                    if (sub == null) continue;
                    foreach (Solid inner in Solids(sub)) yield return inner;
                }
            }
        }
    }
}
