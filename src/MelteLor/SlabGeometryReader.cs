/*
 * Turns a floor into a SlabGeometry measured in a frame on its top face, then finds the members it
 * rests on along the chosen span direction. Read checks its inputs and takes the floor's largest
 * solid and that solid's largest upward planar face. It then settles the span direction from a
 * per-host setting, the definition's override, a shortest-span search or the floor's own span
 * angle, and builds thickness and extents from tessellated edge points. Outline loops, supports
 * and obstacles are added to that one geometry object in turn, each using the frame and extents
 * already set. Grid lines are read from the document once per reader and reused for labelling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace MelteLor
{
    /// <summary>
    /// Reads a floor into a <see cref="SlabGeometry"/>: its solid, its frame
    /// along the span direction, its extents and host cover, the outline of
    /// its top face and the supports that cross its span.
    /// </summary>
    public sealed partial class SlabGeometryReader
    {
        /// <summary>
        /// Model-unit tolerance used for lengths, areas and volumes alike; solids at or below it
        /// count as empty, and a slab thinner than it is refused.
        /// </summary>
        private const double Tolerance = 1e-6;

        // How far above and below the slab members are searched, and the
        // least overlap a member needs with the slab's span.
        private static readonly double VerticalSlack = Units.CmToFeet(30);
        private static readonly double MinimumOverlap = Units.CmToFeet(1);

        // Geometry never ends exactly where a span should begin: everything
        // within this of the slab's footprint is part of it.
        private static readonly double EdgeSnap = Units.CmToFeet(2);

        private readonly Document _doc;
        /// <summary>
        /// Filled on the first call to Grids and kept for the life of the reader, so every slab
        /// read by one reader is labelled against the same grid list.
        /// </summary>
        private List<(string Name, XYZ Point, XYZ Direction)> _grids;

        public SlabGeometryReader(Document document)
        {
            _doc = document ?? throw new ArgumentNullException(nameof(document));
        }

        /// <summary>
        /// Reads the floor's geometry, span direction and supports.
        /// </summary>
        public SlabGeometry Read(Floor floor, SlabRebarDefinition definition)
        {
            if (floor == null)
            {
                throw new ArgumentNullException(nameof(floor));
            }
            if (definition == null)
            {
                throw new ArgumentNullException(nameof(definition));
            }

            // The largest solid stands for the floor, and its largest upward face fixes the
            // frame's origin and normal; both are needed before any direction can be chosen.
            var solid = GetSolid(floor)
                ?? throw new InvalidOperationException("The slab has no solid geometry.");
            var upward = FindUpwardFace(solid)
                ?? throw new InvalidOperationException("The slab has no upward face to work in.");

            // The floor's span angle, taken as radians in plan; it is kept on the result and
            // turned into a unit vector when nothing else sets the direction.
            var cross = floor.SpanDirectionAngle;
            var edges = GetEdgePoints(solid);
            if (edges.Count == 0)
            {
                throw new InvalidOperationException("The slab has no edges to work in.");
            }

            // A setting made for this host replaces the definition's own.
            XYZ spanDirection = definition.SpanDirectionOverride;
            bool useShortestSpan = definition.UseShortestSpan;
            // A per-host entry replaces both settings even when its direction is null; in that
            // case its Shortest flag alone decides how the direction is found.
            if (definition.SpanByHost.TryGetValue(floor.Id.Value, out var byHost))
            {
                spanDirection = byHost.Direction;
                useShortestSpan = byHost.Shortest;
            }
            // Only an explicit direction counts as overridden; a direction found by the
            // shortest-span search does not.
            var spanDirectionOverridden = spanDirection != null;
            // With no explicit direction, the shortest-span search is used, or else the span angle
            // as a plan vector: an angle of π/2 gives (0, 1, 0).
            spanDirection ??= useShortestSpan
                ? ShortestSpanDirection(floor, solid, upward, edges, cross)
                : new XYZ(Math.Cos(cross), Math.Sin(cross), 0);

            // Order matters here: the outline and the supports are both measured in the frame and
            // extents that ReadSlab sets, and obstacles are read last from the same geometry.
            var geometry = ReadSlab(floor, solid, upward, edges, spanDirection, cross, spanDirectionOverridden);
            geometry.Outline.AddRange(Slivers(solid, upward, geometry.Frame));
            geometry.Supports.AddRange(GetSupports(geometry));
            geometry.Obstacles.AddRange(GetObstacles(geometry));
            return geometry;
        }

        private SlabGeometry ReadSlab(Floor floor, Solid solid, PlanarFace upward, List<XYZ> edges, XYZ spanDirection, double cross, bool spanDirectionOverridden)
        {
            // The frame takes its origin and normal from the top face and its span axis from
            // spanDirection; every extent below is read through it.
            var frame = new SlabFrame(upward.Origin, upward.FaceNormal, spanDirection);
            // Thickness is the spread of edge-point depths, so points at depths 0 and 0.66 give
            // 0.66 whichever way depth is signed.
            var thickness = edges.Max(frame.DepthOf) - edges.Min(frame.DepthOf);
            if (thickness < Tolerance)
            {
                throw new InvalidOperationException("The slab has no thickness.");
            }

            return new SlabGeometry
            {
                Floor = floor,
                Solid = solid,
                Frame = frame,
                Thickness = thickness,
                WorldZMin = edges.Min(p => p.Z),
                WorldZMax = edges.Max(p => p.Z),
                SpanMin = edges.Min(frame.SpanOf),
                SpanMax = edges.Max(frame.SpanOf),
                CrossMin = edges.Min(frame.CrossOf),
                CrossMax = edges.Max(frame.CrossOf),
                HostCover = GetCover(floor),
                SpanDirectionAngle = cross,
                SpanDirectionOverridden = spanDirectionOverridden,
            };
        }

        /// <summary>
        /// The span direction for the shortest span: of the two plan axes, the
        /// one whose supports, with the slab's edges at both ends, leave the
        /// smallest worst gap between them.  No candidate or a tie falls back
        /// to the span across the shorter footprint extent.
        /// </summary>
        private XYZ ShortestSpanDirection(Floor floor, Solid solid, PlanarFace upward, List<XYZ> edges, double cross)
        {
            // Computed up front so that every path below that finds no clear winner has an answer
            // ready.
            var fallback = ReadSpanDirection(edges);
            var candidates = new List<(XYZ Span, double Worst)>();
            // Only the two world plan axes are tried, not the floor's own span angle.
            foreach (var span in new[] { XYZ.BasisX, XYZ.BasisY })
            {
                SlabGeometry candidate;
                try
                {
                    // Each axis gets a throwaway geometry so that GetSupports can measure along
                    // it; an axis that fails the thickness check is dropped.
                    candidate = ReadSlab(floor, solid, upward, edges, span, cross, false);
                }
                catch (InvalidOperationException)
                {
                    continue;
                }

                var along = GetSupports(candidate);
                // A candidate counts only if it has at least two supports and both end supports
                // carry an element; after merging, this means both slab edges sit on members.
                if (along.Count < 2 || !HasHostElement(along[0]) || !HasHostElement(along[along.Count - 1]))
                {
                    continue;
                }
                // Worst is the widest clear gap between consecutive supports: faces 0–0.3, 4.0–4.3
                // and 8.0–8.3 give gaps of 3.7 and 3.7, so worst is 3.7.
                var worst = 0.0;
                for (int i = 1; i < along.Count; i++)
                {
                    worst = Math.Max(worst, along[i].FaceBefore - along[i - 1].FaceAfter);
                }
                candidates.Add((span, worst));
            }
            // When neither axis has members at both ends, the footprint test decides.
            if (candidates.Count == 0)
            {
                return fallback;
            }
            // A single valid axis wins even if its worst gap is large.
            if (candidates.Count == 1)
            {
                return candidates[0].Span;
            }
            // Worst gaps within a centimetre of each other are a tie.
            if (Math.Abs(candidates[0].Worst - candidates[1].Worst) < Units.CmToFeet(1))
            {
                return fallback;
            }
            // Otherwise the axis with the smaller worst gap wins.
            return candidates.OrderBy(c => c.Worst).First().Span;
        }

        private static Solid GetSolid(Element element, bool computeReferences = false)
        {
            // Fine detail without hidden objects. References are computed only when a caller needs
            // face references, as FaceCovers does for per-face cover.
            var options = new Options
            {
                ComputeReferences = computeReferences,
                DetailLevel = ViewDetailLevel.Fine,
                IncludeNonVisibleObjects = false,
            };
            var geometry = element.get_Geometry(options);
            if (geometry == null)
            {
                return null;
            }

            // Of several solids, the largest by volume stands for the element. No geometry or no
            // solid gives null, which callers treat as no slab or no support.
            Solid largest = null;
            foreach (var solid in Solids(geometry))
            {
                if (largest == null || solid.Volume > largest.Volume)
                {
                    largest = solid;
                }
            }

            return largest;
        }

        // Every solid with volume, nested instances included.
        private static IEnumerable<Solid> Solids(GeometryElement geometry)
        {
            foreach (var geometryObject in geometry)
            {
                // Solids with no volume are skipped. Instance geometry is taken in model
                // coordinates and searched recursively, so nested families still contribute.
                if (geometryObject is Solid solid && solid.Volume > Tolerance)
                {
                    yield return solid;
                }
                else if (geometryObject is GeometryInstance instance)
                {
                    foreach (var inner in Solids(instance.GetInstanceGeometry()))
                    {
                        yield return inner;
                    }
                }
            }
        }

        private static XYZ ReadSpanDirection(List<XYZ> edges)
        {
            if (edges.Count == 0)
            {
                return XYZ.BasisX;
            }

            // The span runs across the shorter footprint extent; ties keep
            // BasisX.
            var extentU = edges.Max(p => p.X) - edges.Min(p => p.X);
            var extentV = edges.Max(p => p.Y) - edges.Min(p => p.Y);
            // A footprint 10 long in X and 4 in Y gives extentV 4 < 10, so BasisY; a square one
            // keeps BasisX.
            return extentV < extentU - Tolerance ? XYZ.BasisY : XYZ.BasisX;
        }

        private static List<XYZ> GetEdgePoints(Solid solid)
        {
            var points = new List<XYZ>();
            // Edge tessellation repeats shared vertices; callers only take minima and maxima, so
            // the duplicates don't change their results.
            foreach (Edge edge in solid.Edges)
            {
                points.AddRange(edge.Tessellate());
            }
            return points;
        }

        private static PlanarFace FindUpwardFace(Solid solid)
        {
            PlanarFace best = null;
            foreach (Face face in solid.Faces)
            {
                // Only planar faces with a normal Z of at least 0.1 qualify, which excludes
                // vertical sides and downward faces.
                if (face is not PlanarFace planar || planar.FaceNormal.Z < 0.1)
                {
                    continue;
                }

                // A later face must beat the current best by more than Tolerance, so near-equal
                // areas keep the face met first.
                if (best == null || face.Area > best.Area + Tolerance)
                {
                    best = planar;
                }
            }

            return best;
        }

        /// <summary>
        /// The loops of the faces coplanar with the top face in the slab's own
        /// frame, one run of points apiece, largest first.
        /// </summary>
        private static List<List<SlabPoint>> Slivers(Solid solid, PlanarFace top, SlabFrame frame)
        {
            var runs = new List<List<SlabPoint>>();
            // Faces parallel to the top (dot > 0.999, within about 2.6°) whose origin lies within
            // 1 cm of its plane, so a top split into several faces still yields all its loops.
            foreach (var face in solid.Faces.OfType<PlanarFace>().Where(face =>
                face.FaceNormal.DotProduct(top.FaceNormal) > 0.999
                && Math.Abs((face.Origin - top.Origin).DotProduct(top.FaceNormal)) < Units.CmToFeet(1)))
            {
                foreach (var loop in face.GetEdgesAsCurveLoops())
                {
                    var run = new List<SlabPoint>();
                    foreach (var curve in loop)
                    {
                        var points = curve.Tessellate();
                        // Each curve's last tessellated point is left out because it is the next
                        // curve's first, so a closed loop lists each point once.
                        for (int i = 0; i < points.Count - 1; i++)
                        {
                            run.Add(new SlabPoint(frame.SpanOf(points[i]), frame.CrossOf(points[i])));
                        }
                    }
                    // Runs with fewer than three points enclose nothing and are dropped.
                    if (run.Count >= 3)
                    {
                        runs.Add(run);
                    }
                }
            }
            // Sorted largest first by bounding-rectangle area, not true polygon area.
            runs.Sort((a, b) => Area(b).CompareTo(Area(a)));
            return runs;
        }

        internal static double Area(List<SlabPoint> points)
        {
            // Bounding-rectangle area in span and cross: an L-shaped run spanning 0–4 by 0–3
            // scores 12 whatever its notch.
            return (points.Max(p => p.Span) - points.Min(p => p.Span))
                * (points.Max(p => p.Cross) - points.Min(p => p.Cross));
        }

        private static double? GetCover(Element element)
        {
            // Null when the floor has no rebar host data or no common cover type, so HostCover
            // stays unset rather than being zero.
            var coverType = RebarHostData.GetRebarHostData(element)?.GetCommonCoverType();
            if (coverType == null)
            {
                return null;
            }
            return coverType.CoverDistance;
        }

        /// <summary>
        /// The smaller of two optional values, or whichever one is present.
        /// </summary>
        internal static double? MinOrNull(double? a, double? b)
        {
            // For example, (null, 3) gives 3, (2, 3) gives 2, and (null, null) gives null.
            if (!a.HasValue)
            {
                return b;
            }
            if (!b.HasValue)
            {
                return a;
            }
            return Math.Min(a.Value, b.Value);
        }

        /// <summary>
        /// Whether the support carries an element on either face.
        /// </summary>
        internal static bool HasHostElement(SlabSupport support)
        {
            return support.ElementBefore != null || support.ElementAfter != null;
        }

        private bool IsEdgeFamily(Element element)
        {
            // Members whose type name contains "Footing", in any case, are left out of the
            // supports; an element without a type gets an empty name and is kept.
            var typeName = _doc.GetElement(element.GetTypeId())?.Name ?? string.Empty;
            return typeName.IndexOf("Footing", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private List<SlabSupport> GetSupports(SlabGeometry slab)
        {
            // A floor with no bounding box yields an empty list, without even its edge supports.
            var bb = slab.Floor.get_BoundingBox(null);
            if (bb == null)
            {
                return new List<SlabSupport>();
            }
            // The search box grows by EdgeSnap in plan and by VerticalSlack up and down, so
            // members just beside, below or above the slab are still considered.
            var search = new Outline(
                new XYZ(bb.Min.X - EdgeSnap, bb.Min.Y - EdgeSnap, bb.Min.Z - VerticalSlack),
                new XYZ(bb.Max.X + EdgeSnap, bb.Max.Y + EdgeSnap, bb.Max.Z + VerticalSlack));

            // The members the slab may rest on: structural framing and walls.
            var categories = new List<BuiltInCategory>
            {
                BuiltInCategory.OST_StructuralFraming,
                BuiltInCategory.OST_Walls,
            };

            var supports = new List<SlabSupport>();
            foreach (var category in categories)
            {
                var members = new FilteredElementCollector(_doc)
                    .OfCategory(category)
                    .WhereElementIsNotElementType()
                    .WherePasses(new BoundingBoxIntersectsFilter(search))
                    .ToElements();

                foreach (var member in members)
                {
                    if (IsEdgeFamily(member))
                    {
                        continue;
                    }
                    var support = ReadSupport(member, slab);
                    if (support != null)
                    {
                        supports.Add(support);
                    }
                }
            }

            // The slab's own edges: a support with no member beyond it.
            supports.Add(EdgeSupport(slab.SpanMin, "Slab edge"));
            supports.Add(EdgeSupport(slab.SpanMax, "Slab end"));

            // Edges are added before merging so that an edge landing on a beam or wall becomes
            // part of that support; the merged list is then labelled with grid names.
            return SupportsAcross(slab, MergeTouching(supports));
        }

        /// <summary>
        /// The columns that pass through the slab, each as the span and cross range of its box in
        /// the slab's frame, clipped to the slab.
        /// </summary>
        private List<SlabRegion> GetObstacles(SlabGeometry slab)
        {
            var obstacles = new List<SlabRegion>();
            var bb = slab.Floor.get_BoundingBox(null);
            if (bb == null)
            {
                return obstacles;
            }
            var search = new Outline(
                new XYZ(bb.Min.X - EdgeSnap, bb.Min.Y - EdgeSnap, bb.Min.Z - VerticalSlack),
                new XYZ(bb.Max.X + EdgeSnap, bb.Max.Y + EdgeSnap, bb.Max.Z + VerticalSlack));
            foreach (var column in new FilteredElementCollector(_doc)
                         .OfCategory(BuiltInCategory.OST_StructuralColumns)
                         .WhereElementIsNotElementType()
                         .WherePasses(new BoundingBoxIntersectsFilter(search)))
            {
                var cb = column.get_BoundingBox(null);
                if (cb == null)
                {
                    continue;
                }
                var corners = new[]
                {
                    new XYZ(cb.Min.X, cb.Min.Y, cb.Min.Z), new XYZ(cb.Max.X, cb.Min.Y, cb.Min.Z),
                    new XYZ(cb.Min.X, cb.Max.Y, cb.Min.Z), new XYZ(cb.Max.X, cb.Max.Y, cb.Min.Z),
                };
                double spanMin = Math.Max(slab.SpanMin, corners.Min(slab.Frame.SpanOf));
                double spanMax = Math.Min(slab.SpanMax, corners.Max(slab.Frame.SpanOf));
                double crossMin = Math.Max(slab.CrossMin, corners.Min(slab.Frame.CrossOf));
                double crossMax = Math.Min(slab.CrossMax, corners.Max(slab.Frame.CrossOf));
                if (spanMax - spanMin < MinimumOverlap || crossMax - crossMin < MinimumOverlap)
                {
                    continue;
                }
                obstacles.Add(new SlabRegion
                {
                    SpanMin = spanMin, SpanMax = spanMax, CrossMin = crossMin, CrossMax = crossMax, Label = column.Name,
                });
            }
            return obstacles;
        }

        /// <summary>
        /// The document's straight grid lines, flattened to plan, read once.
        /// </summary>
        private List<(string Name, XYZ Point, XYZ Direction)> Grids()
        {
            if (_grids != null)
            {
                return _grids;
            }
            _grids = new List<(string, XYZ, XYZ)>();
            foreach (Grid grid in new FilteredElementCollector(_doc)
                         .OfClass(typeof(Grid))
                         .Cast<Grid>())
            {
                // Only straight grids are read; arcs and other curves are skipped, as are lines
                // with no plan length.
                if (grid.Curve is not Line line)
                {
                    continue;
                }
                var direction = new XYZ(line.Direction.X, line.Direction.Y, 0);
                if (direction.GetLength() < Tolerance)
                {
                    continue;
                }
                // The origin keeps its height and only the direction is flattened, which is enough
                // because distances are taken along a plan axis.
                _grids.Add((grid.Name, line.Origin, direction.Normalize()));
            }
            return _grids;
        }

        /// <summary>
        /// Labels each support with the grid line running across the span at
        /// its station, where one lies within half the support's width plus a
        /// small slack.
        /// </summary>
        private List<SlabSupport> SupportsAcross(SlabGeometry slab, List<SlabSupport> supports)
        {
            // The span axis flattened to plan; if it has no plan length there is nothing to
            // measure along, and the supports come back unlabelled.
            var along = new XYZ(slab.Frame.U.X, slab.Frame.U.Y, 0);
            if (along.GetLength() < Tolerance)
            {
                return supports;
            }
            along = along.Normalize();
            var origin = slab.Frame.Origin;
            var slack = Units.CmToFeet(5);

            var grids = Grids();
            var labelled = new List<SlabSupport>();
            foreach (var s in supports)
            {
                // The support's station is turned back into a model point and measured along the
                // plan span axis from the frame origin, the same way each grid's point is
                // measured.
                var station = (slab.Frame.Point(s.Station, 0, 0) - origin).DotProduct(along);
                // Only grids within about 3° of square to the span count (|dot| < 0.05). The
                // nearest one within half the width plus 5 cm wins: a 30 cm beam matches a grid up
                // to 20 cm from its centre, and a bare edge only within 5 cm.
                var nearest = grids
                    .Where(g => Math.Abs(g.Direction.DotProduct(along)) < 0.05)
                    .Select(g => (g.Name, Miss: Math.Abs((g.Point - origin).DotProduct(along) - station)))
                    .Where(g => g.Miss <= s.Width / 2 + slack)
                    .OrderBy(g => g.Miss)
                    .Select(g => g.Name)
                    .FirstOrDefault();
                // A support with elements keeps its own name; the grid line,
                // where one is near, goes in front of it.
                var own = s.ElementBefore != null || s.ElementAfter != null
                    ? s.Label + (s.IsEdge ? " (top)" : string.Empty)
                    : s.IsEdge ? (nearest != null ? "Slab edge" : s.Label) : s.Label;
                // An edge merged with a member gets " (top)" after the member's label, and a bare
                // edge near a grid becomes "Slab edge" even if it was the slab end. A new support
                // is built with every other field copied, so the input list is left as it was.
                labelled.Add(new SlabSupport
                {
                    Station = s.Station,
                    Width = s.Width,
                    Label = nearest != null ? $"{nearest} · {own}" : own,
                    IsEdge = s.IsEdge,
                    BottomDepth = s.BottomDepth,
                    ElementBefore = s.ElementBefore,
                    ElementAfter = s.ElementAfter,
                    CoverBefore = s.CoverBefore,
                    CoverAfter = s.CoverAfter,
                    CrossMin = s.CrossMin,
                    CrossMax = s.CrossMax,
                });
            }
            return labelled;
        }

        private static SlabSupport EdgeSupport(double station, string label)
        {
            // Zero width, with no elements or covers; IsEdge lets MergeTouching snap it onto a
            // member within EdgeSnap.
            return new SlabSupport { Station = station, Width = 0, Label = label, IsEdge = true };
        }

        private SlabSupport ReadSupport(Element element, SlabGeometry slab)
        {
            // Members without a location curve, or with a vertical one, are not treated as
            // supports.
            var axis = LocationAxis(element);
            if (axis == null)
            {
                return null;
            }
            // Only members running across the span.
            if (Math.Abs(axis.DotProduct(slab.Frame.U)) > 0.5)
            {
                return null;
            }

            var solid = GetSolid(element);
            if (solid == null)
            {
                return null;
            }
            var points = GetEdgePoints(solid);
            if (points.Count == 0)
            {
                return null;
            }

            // Only members reaching into the slab's height band.
            if (points.Min(p => p.Z) > slab.WorldZMax + Tolerance
                || points.Max(p => p.Z) < slab.WorldZMin - Tolerance)
            {
                return null;
            }

            // The member's faces along the span are the extremes of its edge points, so a skewed
            // member counts as its span-wise bounding width.
            var fromFace = points.Min(slab.Frame.SpanOf);
            var toFace = points.Max(slab.Frame.SpanOf);

            // A support overlaps the slab's span by at least the minimum, or
            // reaches past one of its edges from within snapping distance.
            var overlapsSlab = toFace >= slab.SpanMin + MinimumOverlap
                               && fromFace <= slab.SpanMax - MinimumOverlap;
            // On a span from 0 to 500 cm, a member from 499.5 to 530 cm overlaps by less than 1 cm
            // and fails the first test, but it passes this end test because it starts within 2 cm
            // of the end.
            var overEdge = fromFace < slab.SpanMin && toFace >= slab.SpanMin - EdgeSnap;
            var underEdge = toFace > slab.SpanMax && fromFace <= slab.SpanMax + EdgeSnap;
            if (!overlapsSlab && !overEdge && !underEdge)
            {
                return null;
            }

            // Enough of the slab's width must be covered: half a metre, or a
            // quarter of the width where that is less.
            var fromCross = points.Min(slab.Frame.CrossOf);
            var toCross = points.Max(slab.Frame.CrossOf);
            // The covered width is the overlap of the member's and slab's cross ranges. With a
            // CrossLength of 1.2 m a quarter is 30 cm, so 30 cm must be shared; on wider slabs the
            // need is capped at 50 cm.
            if (Math.Min(toCross, slab.CrossMax) - Math.Max(fromCross, slab.CrossMin)
                < Math.Min(Units.CmToFeet(50), 0.25 * slab.CrossLength))
            {
                return null;
            }

            // The cover declared on each face of the member.
            var (coverBefore, coverAfter) = FaceCovers(element, slab.Frame);
            // Station is the midpoint of the two faces and Width their distance. A single member
            // is both the before and the after element, and BottomDepth is the least frame depth
            // of its points.
            return new SlabSupport
            {
                Station = (fromFace + toFace) / 2,
                Width = toFace - fromFace,
                Label = SupportLabel(element),
                IsEdge = false,
                BottomDepth = points.Min(slab.Frame.DepthOf),
                ElementBefore = element.Id,
                ElementAfter = element.Id,
                CoverBefore = coverBefore,
                CoverAfter = coverAfter,
                CrossMin = fromCross,
                CrossMax = toCross,
            };
        }

        private (double? BeforeStation, double? AfterStation) FaceCovers(Element element, SlabFrame frame)
        {
            // Elements that cannot host rebar have no cover to read.
            RebarHostData hostData;
            try
            {
                // Elements that are not valid rebar hosts throw here and yield no covers, so the
                // support is still read.
                hostData = RebarHostData.GetRebarHostData(element);
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
                return (null, null);
            }
            if (hostData == null)
            {
                return (null, null);
            }
            double? common = null;
            double? before = null;
            double? after = null;
            try
            {
                // The host's common cover, read back whatever faces it has.
                common = hostData.GetCommonCoverType()?.CoverDistance;
                if (common == null)
                {
                    // Without a common cover, the cover type set on the
                    // element's "Rebar Cover - Other Faces" parameter.
                    var typeId = element.get_Parameter(BuiltInParameter.CLEAR_COVER_OTHER)?.AsElementId();
                    if (typeId != null && _doc.GetElement(typeId) is RebarCoverType generic)
                    {
                        common = generic.CoverDistance;
                    }
                }

                // References are needed because face cover is looked up by face reference.
                var solid = GetSolid(element, computeReferences: true);
                var beforeArea = 0.0;
                var afterArea = 0.0;
                if (solid != null)
                {
                    foreach (Face face in solid.Faces)
                    {
                        if (face is not PlanarFace planar || face.Reference == null)
                        {
                            continue;
                        }

                        // Faces within about 26° of the span axis (|dot| ≥ 0.9) are end faces:
                        // negative ones face the span start (before), positive ones face its end
                        // (after).
                        var outwardness = planar.FaceNormal.DotProduct(frame.U);
                        if (Math.Abs(outwardness) < 0.9)
                        {
                            continue;
                        }

                        var cover = hostData.GetCoverType(face.Reference)?.CoverDistance;
                        if (!cover.HasValue)
                        {
                            continue;
                        }
                        // Of several faces on one side, the largest area wins.
                        if (outwardness < 0 && face.Area > beforeArea)
                        {
                            before = cover;
                            beforeArea = face.Area;
                        }
                        else if (outwardness > 0 && face.Area > afterArea)
                        {
                            after = cover;
                            afterArea = face.Area;
                        }
                    }
                }
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
                // Faces whose cover cannot be read keep the common cover.
            }

            // Each side falls back to the common cover on its own, giving for example (face cover,
            // common). An exception part way through keeps any face covers already found.
            return (before ?? common, after ?? common);
        }

        private static XYZ LocationAxis(Element element)
        {
            if (element.Location is not LocationCurve curve)
            {
                return null;
            }

            // The start-to-end chord is flattened to plan, so a curved member gives the direction
            // between its ends and a vertical member gives null.
            var end = curve.Curve.GetEndPoint(1) - curve.Curve.GetEndPoint(0);
            var flat = new XYZ(end.X, end.Y, 0);
            return flat.GetLength() < Tolerance ? null : flat.Normalize();
        }

        private string SupportLabel(Element element)
        {
            // The Mark, trimmed, comes first; otherwise the type's type-name parameter, then the
            // category name, then "Support".
            var name = element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString();
            if (!string.IsNullOrWhiteSpace(name))
            {
                return name.Trim();
            }
            return _doc.GetElement(element.GetTypeId())?.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_NAME)?.AsString()
                         ?? element.Category?.Name
                         ?? "Support";
        }

        private static List<SlabSupport> MergeTouching(List<SlabSupport> supports)
        {
            var merged = new List<SlabSupport>();
            // Sorted by before face so each support is compared only with the last merged one,
            // letting a chain of overlapping members fold into a single support.
            foreach (var support in supports.OrderBy(s => s.FaceBefore))
            {
                var previous = merged.Count > 0 ? merged[merged.Count - 1] : null;
                // Two members merge only when they overlap by more than Tolerance, but a gap of up
                // to EdgeSnap is bridged when either is a slab edge. An edge at 0 and a beam
                // starting at 1.5 cm merge; two beams 1.5 cm apart stay separate.
                var snap = previous != null && (previous.IsEdge || support.IsEdge) ? EdgeSnap : -Tolerance;
                if (previous == null || support.FaceBefore > previous.FaceAfter + snap)
                {
                    merged.Add(support);
                    continue;
                }

                // The merged support runs from the lower before face to the higher after face,
                // centred between them.
                var from = Math.Min(previous.FaceBefore, support.FaceBefore);
                var to = Math.Max(previous.FaceAfter, support.FaceAfter);
                // Each face's cover travels with the element whose face it
                // came from — in whichever order the two ran across the span.
                var first = MergeSupports(previous, support, s => -s.FaceBefore, s => s.ElementBefore);
                var second = MergeSupports(previous, support, s => s.FaceAfter, s => s.ElementAfter);
                merged[merged.Count - 1] = new SlabSupport
                {
                    Station = (from + to) / 2,
                    Width = to - from,
                    Label = HasAdjacentElement(previous) ? previous.Label : HasAdjacentElement(support) ? support.Label : previous.Label,
                    IsEdge = previous.IsEdge || support.IsEdge,
                    BottomDepth = MinOrNull(previous.BottomDepth, support.BottomDepth),
                    ElementBefore = first.ElementBefore,
                    CoverBefore = first.CoverBefore,
                    ElementAfter = second.ElementAfter,
                    CoverAfter = second.CoverAfter,
                    CrossMin = CombineOrNull(previous.CrossMin, support.CrossMin, Math.Min),
                    CrossMax = CombineOrNull(previous.CrossMax, support.CrossMax, Math.Max),
                };
            }
            return merged;
        }

        // Combines two optional values, or keeps whichever one is present.
        internal static double? CombineOrNull(double? a, double? b, Func<double, double, double> merge)
        {
            // For example, (2, 5, Math.Max) gives 5 and (null, 5, Math.Max) gives 5.
            if (a.HasValue && b.HasValue)
            {
                return merge(a.Value, b.Value);
            }
            return a ?? b;
        }

        internal static bool HasAdjacentElement(SlabSupport support)
            => support.ElementBefore != null || support.ElementAfter != null;

        internal static SlabSupport MergeSupports(SlabSupport a, SlabSupport b, Func<SlabSupport, double> station, Func<SlabSupport, Autodesk.Revit.DB.ElementId> element)
        {
            // Faces within EdgeSnap of each other count as the same face, and the support carrying
            // an element wins. An edge at 0 and a beam face at -1 cm give the beam's ElementBefore
            // and CoverBefore.
            if (Math.Abs(station(a) - station(b)) <= EdgeSnap)
            {
                return element(a) != null ? a : element(b) != null ? b : a;
            }
            // Otherwise the larger station wins; with the before face negated, this is the support
            // whose face lies further toward the span start.
            return station(a) > station(b) ? a : b;
        }
    }
}
