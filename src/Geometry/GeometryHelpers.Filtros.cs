/*
 * Supplies the small predicate and projection objects that the GeometryHelpers queries pass to
 * LINQ calls, each holding the values the lambda needs as fields. Most of them filter a
 * BoxElement by comparing its bounding box Caja with a region or level heights, and each
 * returns false when Caja is null. Others match wall layers and type names through
 * Formulario.ContainsIgnoringAccents, move curve loops to a new height, or cast vertical lines
 * through solids. SolidEnumerator walks a GeometryElement lazily and yields its usable solids,
 * descending into nested instances.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using MelteLor.Comun;

namespace Geometry;

internal static partial class GeometryHelpers
{
    private sealed class RayPointSampler
    {
        /// <summary>
        /// Start of the ray. PointAlong scales dirx by the distance, so distances are measured in
        /// dirx lengths and only equal true lengths when dirx is a unit vector.
        /// </summary>
        public XYZ origin;
        public XYZ dirx;

        internal XYZ PointAlong(double distance)
        {
            return origin + dirx.Multiply(distance);
        }
    }

    private sealed class CurveSampler
    {
        public Curve curva;

        /// <summary>
        /// Converts an arc length into a normalized parameter clamped to 0..1, so out-of-range
        /// lengths stick to the ends: with a curve of length 10, a length of 12 gives 1.2, which is
        /// clamped to 1 and returns the end point.
        /// </summary>
        internal XYZ PointAtLength(double length)
        {
            return curva.Evaluate(Math.Max(0d, Math.Min(1d, length / curva.Length)), true);
        }
    }

    private sealed class PointSampler
    {
        public Func<double, XYZ> punto;
        public double largo;

        /// <summary>
        /// Splits largo into eight equal steps, so indexes 0 to 8 run from the start to the end:
        /// with largo 16, index 3 samples distance 6.
        /// </summary>
        internal XYZ SamplePoint(int index)
        {
            return punto(largo * index / 8d);
        }
    }

    private sealed class SolidIntersectionFinder
    {
        public double minX;
        public double tolerance;
        public double maxX;
        public double minY;
        public double maxY;
        public double zMin;
        public double zMax;
        public Func<double, XYZ> punto;
        public List<(Solid, double?, double)> cerca;
        public SolidCurveIntersectionOptions dentro;
        public double margen;
        public int divisions;
        public double largo;

        /// <summary>
        /// Widens the XY range by tolerance on both sides but uses strict comparisons on Z, so an
        /// element that only touches zMin or zMax is excluded.
        /// </summary>
        internal bool IsInBounds(BoxElement element)
        {
            BoundingBoxXYZ box = element.Caja;
            return box != null
                && box.Max.X >= minX - tolerance && box.Min.X <= maxX + tolerance
                && box.Max.Y >= minY - tolerance && box.Min.Y <= maxY + tolerance
                && box.Max.Z > zMin && box.Min.Z < zMax;
        }

        /// <summary>
        /// Pairs each solid of the element with a fixed level and a top height. When any solid has
        /// a slanted face, the level is the box bottom raised to at least zMin and the top is the
        /// box top plus tolerance. Otherwise the level stays null and the top is zMax. When the
        /// level is null, the comparison with zMin is false, so no clamp happens.
        /// </summary>
        internal IEnumerable<(Solid, double?, double)> GetSolidLevels(BoxElement element)
        {
            var projector = new SolidLevelProjector();
            projector.finder = this;
            projector.wall = element;
            bool slanted = projector.wall.Solidos.Any(SelectorCache.SharedInstance.HasSlantedFace);
            projector.plano = slanted ? projector.wall.Caja.Min.Z : (double?)null;
            if (projector.plano < zMin)
                projector.plano = zMin;
            return projector.wall.Solidos.Select(projector.ProjectSolid);
        }

        /// <summary>
        /// Casts a vertical line at the sampled XY position from zMin up to each solid's top and
        /// keeps the lowest Z reached. A solid with a fixed level reports that level for every hit,
        /// while others report the lower end of each intersection segment. A solid whose
        /// intersection throws is skipped. The result is null when nothing is hit.
        /// </summary>
        internal double? FindLowestZ(double distance)
        {
            XYZ point = punto(distance);
            double? lowest = null;
            foreach (var (solid, plane, top) in cerca)
            {
                SolidCurveIntersection hits;
                try
                {
                    hits = solid.IntersectWithCurve(
                        Line.CreateBound(new XYZ(point.X, point.Y, zMin), new XYZ(point.X, point.Y, top)), dentro);
                }
                catch
                {
                    continue;
                }
                for (int i = 0; i < hits.SegmentCount; i++)
                {
                    Curve segment = hits.GetCurveSegment(i);
                    double z = plane ?? Math.Min(segment.GetEndPoint(0).Z, segment.GetEndPoint(1).Z);
                    if (!lowest.HasValue || z < lowest.Value)
                        lowest = z;
                }
            }
            return lowest;
        }

        internal double SampleHeight(int index)
        {
            // Pulls the first and last samples in by margen so they never sit exactly on the ends:
            // with largo 10, divisions 4 and margen 0.1, the heights are 0.1, 2.5, 5, 7.5 and 9.9.
            if (index == 0) return margen;
            if (index == divisions) return largo - margen;
            return largo * index / divisions;
        }
    }

    private sealed class SolidLevelProjector
    {
        public double? plano;
        public BoxElement wall;
        public SolidIntersectionFinder finder;

        internal (Solid, double?, double) ProjectSolid(Solid solid)
        {
            // A fixed level also fixes the top at the wall box top plus tolerance. Without one,
            // the finder's zMax is used.
            return (solid, plano, plano.HasValue ? wall.Caja.Max.Z + finder.tolerance : finder.zMax);
        }
    }

    private sealed class RoofFloorFilter
    {
        public Wall wall;

        /// <summary>
        /// Resolves the id in the wall's own document and accepts only roofs and floors.
        /// </summary>
        internal bool IsRoofOrFloor(ElementId id)
        {
            Element element = wall.Document.GetElement(id);
            return element is RoofBase || element is Floor;
        }
    }

    private sealed class WallLayerFilter
    {
        public WallType wallType;
        public Wall wall;

        internal bool MatchesName(string name)
        {
            return Formulario.ContainsIgnoringAccents(wallType.Name, name);
        }

        /// <summary>
        /// Only structural layers are considered. The layer's material must resolve to a Material
        /// whose name contains one of seven resource strings. A layer whose material id does not
        /// resolve to a Material gives false.
        /// </summary>
        internal bool HasMatchingLayer(CompoundStructureLayer layer)
        {
            var filter = new MaterialNameFilter();
            if (layer.Function == MaterialFunctionAssignment.Structure)
            {
                filter.material = wall.Document.GetElement(layer.MaterialId) as Material;
                if (filter.material != null)
                {
                    return new[]
                    {
                        Resources.Messages.CCp(), Resources.Messages.CCQ(), Resources.Messages.CCq(),
                        Resources.Messages.aVv(), Resources.Messages.aVW(), Resources.Messages.CCR(),
                        Resources.Messages.CCr()
                    }.Any(filter.MatchesName);
                }
            }
            return false;
        }
    }

    private sealed class MaterialNameFilter
    {
        public Material material;

        internal bool MatchesName(string name)
        {
            return Formulario.ContainsIgnoringAccents(material.Name, name);
        }
    }

    private sealed class MaterialTypeFilter
    {
        public string material;
        public string tipo;

        /// <summary>
        /// Succeeds when either the material name or the type name contains the given text.
        /// </summary>
        internal bool MatchesAny(string name)
        {
            return Formulario.ContainsIgnoringAccents(material, name) || Formulario.ContainsIgnoringAccents(tipo, name);
        }
    }

    private sealed class CurveLoopOffsetter
    {
        public double offsetDistance;

        internal CurveLoop Offset(CurveLoop loop)
        {
            // Offsets the whole loop by offsetDistance, with the Z axis as the reference normal.
            return CurveLoop.CreateViaOffset(loop, offsetDistance, XYZ.BasisZ);
        }
    }

    private sealed class FloorBoxFilter
    {
        public BoundingBoxXYZ bounds;
        public double zPiso;
        public double zTope;

        /// <summary>
        /// Requires a strict XY overlap with bounds and a box bottom between zPiso and zTope, both
        /// raised by the same constant 3.280839895013123. With zPiso 0 and zTope 10, the bottom
        /// must lie between about 3.28 and 13.28.
        /// </summary>
        internal bool IsWithinFloor(BoxElement element)
        {
            BoundingBoxXYZ box = element.Caja;
            return box != null
                && box.Max.X > bounds.Min.X && box.Min.X < bounds.Max.X
                && box.Max.Y > bounds.Min.Y && box.Min.Y < bounds.Max.Y
                && box.Min.Z >= zPiso + 3.280839895013123 && box.Min.Z <= zTope + 3.280839895013123;
        }
    }

    private sealed class RoofBoundaryFilter
    {
        public Document doc;
        public double zPiso;
        public BoundingBoxXYZ bounds;
        public double offsetZ;
        public Func<CurveLoop, CurveLoop> loopProjector;

        /// <summary>
        /// True only for a boundary segment that belongs to a wall whose element from
        /// FindTopAttachment is a RoofBase. Segments from other elements, and walls with no such
        /// element, give false.
        /// </summary>
        internal bool IsRoofBoundary(BoundarySegment segment)
        {
            if (doc.GetElement(segment.ElementId) is Wall wall)
            {
                ElementId topId = FindTopAttachment(wall);
                if (topId != null)
                    return doc.GetElement(topId) is RoofBase;
            }
            return false;
        }

        /// <summary>
        /// Same constant raise as FloorBoxFilter, but the upper limit comes from the top of bounds
        /// instead of a separate level.
        /// </summary>
        internal bool IsAboveFloor(BoxElement element)
        {
            BoundingBoxXYZ box = element.Caja;
            return box != null
                && box.Min.Z >= zPiso + 3.280839895013123 && box.Min.Z <= bounds.Max.Z + 3.280839895013123
                && box.Max.X > bounds.Min.X && box.Min.X < bounds.Max.X
                && box.Max.Y > bounds.Min.Y && box.Min.Y < bounds.Max.Y;
        }

        /// <summary>
        /// Rebuilds the loop as straight lines between the curve end points passed through WithZ
        /// with offsetZ, so arcs become chords. The new loop keeps the order of the original
        /// curves.
        /// </summary>
        internal CurveLoop ProjectLoop(CurveLoop loop)
        {
            var projected = new CurveLoop();
            foreach (Curve curve in loop)
            {
                projected.Append(Line.CreateBound(WithZ(curve.GetEndPoint(0), offsetZ), WithZ(curve.GetEndPoint(1), offsetZ)));
            }
            return projected;
        }
    }

    private sealed class AboveFloorFilter
    {
        public double zPiso;

        internal bool IsAboveFloor(BoxElement element)
        {
            BoundingBoxXYZ box = element.Caja;
            return box != null && box.Min.Z >= zPiso + 3.280839895013123;
        }
    }

    private sealed class TopOnLevelFilter
    {
        public BoundingBoxXYZ bounds;
        public double zPiso;
        public double tolerance;

        /// <summary>
        /// Keeps elements in the XY region whose top lies within tolerance of zPiso, above or below
        /// it.
        /// </summary>
        internal bool IsTopOnLevel(BoxElement element)
        {
            BoundingBoxXYZ box = element.Caja;
            return box != null
                && box.Max.X > bounds.Min.X && box.Min.X < bounds.Max.X
                && box.Max.Y > bounds.Min.Y && box.Min.Y < bounds.Max.Y
                && Math.Abs(box.Max.Z - zPiso) <= tolerance;
        }
    }

    private sealed class CeilingVoidFilter
    {
        public BoundingBoxXYZ bounds;
        public double zPiso;
        public double fondoLosa;
        public double zCielo;

        /// <summary>
        /// Selects elements inside the XY region whose bottom starts at least the constant above
        /// zPiso and below fondoLosa minus Holgura, and whose top rises past zCielo.
        /// </summary>
        internal bool IsInVoid(BoxElement element)
        {
            BoundingBoxXYZ box = element.Caja;
            return box != null
                && box.Max.X > bounds.Min.X && box.Min.X < bounds.Max.X
                && box.Max.Y > bounds.Min.Y && box.Min.Y < bounds.Max.Y
                && box.Min.Z >= zPiso + 3.280839895013123 && box.Min.Z < fondoLosa - Holgura
                && box.Max.Z > zCielo;
        }
    }

    private sealed class CeilingBandFilter
    {
        public BoundingBoxXYZ bounds;
        public double zPiso;
        public double fondoLosa;
        public double zCielo;

        /// <summary>
        /// Uses the same bounds and heights as CeilingVoidFilter and returns the same result for
        /// the same fields.
        /// </summary>
        internal bool IsInBand(BoxElement element)
        {
            BoundingBoxXYZ box = element.Caja;
            return box != null
                && box.Max.X > bounds.Min.X && box.Min.X < bounds.Max.X
                && box.Max.Y > bounds.Min.Y && box.Min.Y < bounds.Max.Y
                && box.Min.Z >= zPiso + 3.280839895013123 && box.Min.Z < fondoLosa - Holgura
                && box.Max.Z > zCielo;
        }
    }

    private sealed class PlaneProjector
    {
        public XYZ origin;
        public XYZ normal;
        public double planeZ;

        /// <summary>
        /// Projects the offset from origin onto normal, so the result is a true distance only when
        /// normal has unit length.
        /// </summary>
        internal double SignedDistance(XYZ point)
        {
            return (point - origin).DotProduct(normal);
        }

        internal double SignedDistance2(XYZ point)
        {
            return (point - origin).DotProduct(normal);
        }

        internal bool IsBelowPlane(XYZ point)
        {
            // Counts a point as below the plane up to the small margin 0.03280839895013123 above
            // planeZ.
            return point.Z < planeZ + 0.03280839895013123;
        }

        internal double SignedDistance3(XYZ point)
        {
            return (point - origin).DotProduct(normal);
        }

        /// <summary>
        /// Steps along normal from origin, then replaces Z with planeZ, so the result always lies
        /// at the plane height whatever the normal's Z part.
        /// </summary>
        internal XYZ PointOnPlane(double distance)
        {
            XYZ point = origin + normal.Multiply(distance);
            return new XYZ(point.X, point.Y, planeZ);
        }
    }

    private sealed class RangeOverlapFilter
    {
        public double minT;
        public double maxT;
        public Func<(double, double), bool> rangeFunc;

        /// <summary>
        /// Uses strict comparisons, so ranges that only share an end do not overlap: (0, 5) against
        /// minT 5 gives false.
        /// </summary>
        internal bool Overlaps((double, double) range)
        {
            return range.Item2 > minT && range.Item1 < maxT;
        }
    }

    private sealed class TransformedWallFactory
    {
        public Transform transform;

        internal BoxElement CreateWall(Element element)
        {
            // Every element built here shares the same transform instance.
            return new BoxElement(element, transform);
        }
    }

    private sealed class LinkTypeResolver
    {
        public Document doc;

        /// <summary>
        /// Returns the type element of a link instance, looked up in doc, which must be the
        /// document holding the instance.
        /// </summary>
        internal Element GetLinkType(RevitLinkInstance instance)
        {
            return doc.GetElement(instance.GetTypeId());
        }
    }

    private sealed class WallTypeLayerFilter
    {
        public WallType wallType;

        /// <summary>
        /// Works like WallLayerFilter.HasMatchingLayer, but reads materials from the wall type's
        /// document and compares them with three resource strings.
        /// </summary>
        internal bool HasNamedLayer(CompoundStructureLayer layer)
        {
            var filter = new MaterialLayerNameFilter();
            if (layer.Function == MaterialFunctionAssignment.Structure)
            {
                filter.material = wallType.Document.GetElement(layer.MaterialId) as Material;
                if (filter.material != null)
                {
                    return new[] { Resources.Messages.Bik(), Resources.Messages.acK(), Resources.Messages.alc() }
                        .Any(filter.MatchesName);
                }
            }
            return false;
        }
    }

    private sealed class MaterialLayerNameFilter
    {
        public Material material;

        internal bool MatchesName(string name)
        {
            return Formulario.ContainsIgnoringAccents(material.Name, name);
        }
    }

    private sealed class ContourProjector
    {
        public double contourZ;
        public List<List<BoundaryCurve>> contorno;
        public List<BoxElement> columnas;
        public double baseZ;
        public double height;
        public Func<Curve, Curve> curveProjector;
        public Func<Curve, IEnumerable<BoundaryCurve>> curveColumns;

        internal Curve ProjectCurve(Curve curve)
        {
            // Moves the curve to contourZ through MoveCurveToElevation.
            return MoveCurveToElevation(curve, contourZ);
        }

        /// <summary>
        /// Splits the curve at the mid height of the range: with baseZ 0 and height 10, the columns
        /// are checked at 5.
        /// </summary>
        internal IEnumerable<BoundaryCurve> GetColumnsForCurve(Curve curve)
        {
            return SplitCurveAroundColumns(curve, contorno, columnas, baseZ + height / 2d);
        }
    }

    private sealed class ContourLineSplitter
    {
        public Curve curve;
        public XYZ origin;
        public XYZ direction;
        public List<BoundaryCurve> res;
        public List<BoxElement> columnas;
        public double zMedio;

        /// <summary>
        /// Removes the part of the offset that lies along the line, leaving the perpendicular part.
        /// This gives the distance from the line only when direction has unit length.
        /// </summary>
        internal double DistanceFromLine(XYZ point)
        {
            XYZ offset = point - origin;
            return (offset - direction * offset.DotProduct(direction)).GetLength();
        }

        /// <summary>
        /// start and end are distances from origin along direction. Each piece records the type
        /// found by FindFirstCrossingType at zMedio.
        /// </summary>
        internal void AddSegment(double start, double end)
        {
            Line line = Line.CreateBound(origin + direction * start, origin + direction * end);
            res.Add(new BoundaryCurve(line, FindFirstCrossingType(line, columnas, zMedio), false));
        }
    }

    private sealed class EndpointProximityFilter
    {
        public XYZ point;
        public ContourLineSplitter splitter;

        /// <summary>
        /// Needs entry.C to lie within Tol of both end points of the splitter's curve and of
        /// point at the same time.
        /// </summary>
        internal bool IsNearEndpoints(BoundaryCurve entry)
        {
            return entry.C.Distance(splitter.curve.GetEndPoint(0)) < Tol
                && entry.C.Distance(splitter.curve.GetEndPoint(1)) < Tol
                && entry.C.Distance(point) < Tol;
        }
    }

    private sealed class VerticalSolidFilter
    {
        public XYZ point;
        public Line vertical;
        public Func<Solid, bool> solidTest;

        /// <summary>
        /// Does a cheap XY test against the box, widened by Tol, before any solid test. The
        /// intersection delegate is created on the first use and then reused for later elements.
        /// </summary>
        internal bool HasSolidAbove(BoxElement element)
        {
            BoundingBoxXYZ box = element.Caja;
            if (box != null
                && point.X > box.Min.X - Tol && point.X < box.Max.X + Tol
                && point.Y > box.Min.Y - Tol && point.Y < box.Max.Y + Tol)
            {
                return element.Solidos.Any(solidTest ?? (solidTest = IntersectsVertical));
            }
            return false;
        }

        internal bool IntersectsVertical(Solid solid)
        {
            // Uses default intersection options, so any segment of the vertical line inside the
            // solid counts as a hit.
            return solid.IntersectWithCurve(vertical, new SolidCurveIntersectionOptions()).SegmentCount > 0;
        }
    }

    private sealed class CurveLoopElevator
    {
        public double elevation;
        public Func<CurveLoop, CurveLoop> loopFunc;

        /// <summary>
        /// Builds a new loop with each curve moved to elevation, in the original order. The input
        /// loop is left unchanged.
        /// </summary>
        internal CurveLoop Elevate(CurveLoop loop)
        {
            var elevated = new CurveLoop();
            foreach (Curve curve in loop)
            {
                elevated.Append(MoveCurveToElevation(curve, elevation));
            }
            return elevated;
        }
    }

    private sealed class ContourSet
    {
        /// <summary>
        /// Kept in its own object so that ContourContainmentFilter reads the list as it is when the
        /// test runs.
        /// </summary>
        public List<CurveLoop> contornos;
    }

    private sealed class ContourContainmentFilter
    {
        public List<XYZ> poli;
        public ContourSet contourSet;

        /// <summary>
        /// With a single contour every loop is accepted. Otherwise only the first point of the loop
        /// is tested against the polygon poli.
        /// </summary>
        internal bool IsContained(CurveLoop loop)
        {
            return contourSet.contornos.Count == 1 || IsPointInPolygon(GetLoopPoints(loop)[0], poli);
        }
    }

    private sealed class NameExclusionFilter
    {
        public string nombre;

        /// <summary>
        /// A leading '-' turns the rest of the text into an exclusion: "-abc" matches only names
        /// that do not contain "abc". spec must not be empty, since its first character is read.
        /// </summary>
        internal bool IsNameMatch(string spec)
        {
            if (spec[0] != '-')
                return Formulario.ContainsIgnoringAccents(nombre, spec);
            return !Formulario.ContainsIgnoringAccents(nombre, spec.Substring(1));
        }
    }

    private sealed class TypeNameFinder<T0> where T0 : HostObjAttributes
    {
        public bool exacto;
        public Document doc;
        public Func<T0, bool> sirveDeBase;

        /// <summary>
        /// When exacto is set, the compound width is compared with cm divided by 100 and by
        /// Ft, within 0.0016404199475065617. A type with no compound structure counts as
        /// width 0. When exacto is not set, every type passes.
        /// </summary>
        internal bool HasWidth(T0 type, double cm)
        {
            if (exacto)
                return Math.Abs((type.GetCompoundStructure()?.GetWidth() ?? 0d) - cm / 100d / Ft) < 0.0016404199475065617;
            return true;
        }

        /// <summary>
        /// Collects every type of class T0 in doc and keeps those that pass sirveDeBase,
        /// MatchesNameSpec and the width test. It then sorts their names case-insensitively in the
        /// current culture and returns the first one, or null when none match.
        /// </summary>
        internal string FindName(string key, double cm)
        {
            var matcher = new TypeNameMatcher<T0>();
            matcher.finder = this;
            matcher.clave = key;
            matcher.width = cm;
            return new FilteredElementCollector(doc).OfClass(typeof(T0))
                .Cast<T0>()
                .Where(matcher.Matches)
                .Select(NameCache<T0>.SharedGeneric.GetElementName)
                .OrderBy(NameCache<T0>.SharedGeneric.GetStringIdentity, StringComparer.CurrentCultureIgnoreCase)
                .FirstOrDefault();
        }

        /// <summary>
        /// Item2 is the name key and Item3 the width in cm. The remaining parts of the tuple are
        /// ignored.
        /// </summary>
        internal bool IsMissing((string, string, double, Color) entry)
        {
            return FindName(entry.Item2, entry.Item3) == null;
        }

        internal bool IsBaseMatch(T0 type)
        {
            // Unlike Matches, this also rejects types without a compound structure.
            return sirveDeBase(type) && type.GetCompoundStructure() != null;
        }

        internal string GetName((string, string, double, Color) entry)
        {
            return FindName(entry.Item2, entry.Item3);
        }
    }

    private sealed class TypeNameMatcher<T0> where T0 : HostObjAttributes
    {
        public string clave;
        public double width;
        public TypeNameFinder<T0> finder;

        internal bool Matches(T0 type)
        {
            // sirveDeBase runs first, so types it rejects never reach the name or width checks.
            return finder.sirveDeBase(type) && MatchesNameSpec(type.Name, clave) && finder.HasWidth(type, width);
        }
    }

    private sealed class MaterialNameEquality
    {
        public string nombre;

        internal bool IsSameName(Material material)
        {
            // Uses the string == operator, so the match is exact and case-sensitive, unlike the
            // accent-ignoring matches above.
            return material.Name == nombre;
        }
    }

    // SolidEnumerator: its other half (GetEnumerator, Reset, Current) is missing and nothing uses it,
    // so it stays out of the build.
#if SOLID_ENUMERATOR
    private sealed partial class SolidEnumerator : IEnumerable<Solid>, IEnumerable, IEnumerator<Solid>, IDisposable, IEnumerator
    {
        /// <summary>
        /// Position of the walk. 0 means not started, 1 means a direct solid was just returned, 2
        /// means a nested solid was just returned, -3 means the top-level objects are being read,
        /// -4 means a nested instance is being read, -1 means finished and -2 means disposed.
        /// </summary>
        private int state;
        private Solid current;
        private int initialThreadId;
        private GeometryElement geometry;
        /// <summary>
        /// MoveNext reads the private geometry field, not this one. If geometry is null, the walk
        /// ends at once with no items.
        /// </summary>
        public GeometryElement SourceGeometry;
        private IEnumerator<GeometryObject> objectEnumerator;
        private IEnumerator<Solid> solidEnumerator;

        public SolidEnumerator(int state)
        {
            this.state = state;
            initialThreadId = Environment.CurrentManagedThreadId;
        }

        /// <summary>
        /// Clears up according to the state when disposal happens. It disposes the nested
        /// enumerator if a nested walk is open, always disposes the object enumerator, and leaves
        /// the enumerator in state -2.
        /// </summary>
        void IDisposable.Dispose()
        {
            int previous = state;
            if (previous == -4 || previous == -3 || previous == 1 || previous == 2)
            {
                try
                {
                    if (previous == -4 || previous == 2)
                        DisposeInstance();
                }
                finally
                {
                    DisposeGeometry();
                }
            }
            objectEnumerator = null;
            solidEnumerator = null;
            state = -2;
        }

        /// <summary>
        /// Starts or resumes the walk by mapping the saved state back to the step in progress. The
        /// finally block disposes everything if an exception escapes before a result is set.
        /// </summary>
        bool IEnumerator.MoveNext()
        {
            bool completed = false;
            try
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        if (geometry == null)
                        {
                            completed = true;
                            return false;
                        }
                        objectEnumerator = geometry.GetEnumerator();
                        state = -3;
                        break;
                    case 1:
                        state = -3;
                        break;
                    case 2:
                        state = -4;
                        break;
                    default:
                        completed = true;
                        return false;
                }

                while (true)
                {
                    if (state == -4)
                    {
                        // Finishes the nested solids first. Once they run out, the nested
                        // enumerator is disposed and the walk continues with the next top-level
                        // object.
                        if (solidEnumerator.MoveNext())
                        {
                            current = solidEnumerator.Current;
                            state = 2;
                            completed = true;
                            return true;
                        }
                        DisposeInstance();
                        solidEnumerator = null;
                    }

                    if (!objectEnumerator.MoveNext())
                        break;

                    GeometryObject item = objectEnumerator.Current;
                    // Skips solids with a volume of 1e-09 or less or with no faces, which leaves
                    // out empty solids.
                    if (item is Solid solid && solid.Volume > 1e-09 && solid.Faces.Size > 0)
                    {
                        current = solid;
                        state = 1;
                        completed = true;
                        return true;
                    }
                    if (item is GeometryInstance instance)
                    {
                        // Nested instance geometry is walked lazily through GetSolids, so
                        // instances inside instances are flattened into the same sequence.
                        solidEnumerator = GetSolids(instance.GetInstanceGeometry()).GetEnumerator();
                        state = -4;
                    }
                }

                // The end of the top-level objects disposes their enumerator and sets state -1, so
                // later calls return false.
                DisposeGeometry();
                objectEnumerator = null;
                completed = true;
                return false;
            }
            finally
            {
                if (!completed)
                    ((IDisposable)this).Dispose();
            }
        }

        private void DisposeGeometry()
        {
            state = -1;
            objectEnumerator?.Dispose();
        }

        private void DisposeInstance()
        {
            state = -3;
            solidEnumerator?.Dispose();
        }

        Solid IEnumerator<Solid>.Current => current;
    }
#endif
}
