/*
 * Small selector and measurement helpers used by the geometry code of a building-model add-in,
 * mostly written as instance methods so that they can be bound once to reusable delegates.
 * SelectorCache holds those delegates in static fields beside one shared instance; the methods
 * that chain delegates fill a field on first use and reuse it afterwards. The collector methods
 * narrow a FilteredElementCollector to framing, roofs, ceilings, columns, floors or walls. The
 * other nested classes carry a little captured state for per-point work: tangents of polygon
 * sides, distances along a direction, lengths along an arc and optional transformation of points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Geometry
{
    internal static partial class GeometryHelpers
    {
        /// <summary>
        /// Stateless apart from its static delegate fields; every instance method reads only its
        /// argument, so SharedInstance can serve as the single delegate target.
        /// </summary>
        [Serializable]
        private sealed class SelectorCache
        {
            /// <summary>
            /// Delegate slots, each meant to hold a method of SharedInstance; a slot stays null
            /// until some code assigns it, and the methods below that use one assign it on first
            /// call.
            /// </summary>
            public static Func<(XYZ, XYZ, XYZ), XYZ[]> TripleToPointsFunc;
            public static Func<XYZ, double> ElevationOfPoint;
            public static Func<XYZ, double> ElevationOfVertex;
            public static Func<Interval, double> SegmentT0Func;
            public static Func<Interval, double> SegmentT1Func;
            public static Func<Interval, double> SegmentZ0Func;
            public static Func<Interval, double> SegmentZ1Func;
            public static Func<FilteredElementCollector, IEnumerable<Element>> NonTypeCategoryTwelve;
            public static Func<FilteredElementCollector, IEnumerable<Element>> NonTypeCategoryThirteen;
            public static Func<FilteredElementCollector, IEnumerable<Element>> NonTypeCategoryFourteen;
            public static Func<XYZ, double> XOfPoint;
            public static Func<XYZ, double> XOfVertex;
            public static Func<XYZ, double> YOfPoint;
            public static Func<XYZ, double> YOfVertex;
            public static Func<Face, bool> SlantedPlanarFaceTest;
            public static Func<Solid, bool> SolidHasVolumeTest;
            public static Func<CompoundStructureLayer, bool> FinishLayerTest;
            public static Func<CompoundStructureLayer, bool> FinishLayerTestCopy;
            public static Func<Solid, double> SolidVolumeFunc;
            public static Func<FilteredElementCollector, IEnumerable<Element>> NonTypeCategoryTen;
            public static Func<FilteredElementCollector, IEnumerable<Element>> NonTypeCategoryEleven;
            public static Func<BoxElement, double> CajaMinZFunc;
            public static Func<BoxElement, double> CajaMinZFuncCopy;
            public static Func<BoxElement, double> CajaMinZFuncSecond;
            public static Func<BoxElement, double> CajaMinZFuncThird;
            public static Func<BoxElement, double> CajaMinZFuncFourth;
            public static Func<BoxElement, double> CajaMaxZFunc;
            public static Func<IList<BoundarySegment>, IEnumerable<BoundarySegment>> BoundarySegmentsFunc;
            public static Func<FilteredElementCollector, IEnumerable<Element>> NonTypeCategoryOne;
            public static Action<CurveLoop> FlipLoopAction;
            public static Func<FilteredElementCollector, IEnumerable<Element>> NonTypeCategoryTwo;
            public static Func<FilteredElementCollector, IEnumerable<Element>> NonTypeCategoryThree;
            public static Func<FilteredElementCollector, IEnumerable<Element>> NonTypeCategoryFour;
            public static Func<FilteredElementCollector, IEnumerable<Element>> NonTypeCategoryFive;
            public static Func<BoxElement, double> MinZSixthFunc;
            public static Func<List<CurveLoop>, bool> LargeLoopPredicate;
            public static Func<BoxElement, double> MinZSeventhFunc;
            public static Func<FilteredElementCollector, IEnumerable<Element>> NonTypeCategorySix;
            public static Func<Solid, bool> SolidIsValidTest;
            public static Func<EdgeArray, IEnumerable<Edge>> EdgeArrayToEdgesFunc;
            public static Func<Edge, IEnumerable<XYZ>> EdgeTessellationFunc;
            public static Func<XYZ, double> ZOfStart;
            public static Func<XYZ, double> ZOfEnd;
            public static Func<XYZ, double> XOfStart;
            public static Func<XYZ, double> XOfEnd;
            public static Func<XYZ, double> YOfStart;
            public static Func<XYZ, double> YOfEnd;
            public static Func<(double, double), double> PairFirstValueFunc;
            public static Func<(double, double), double> PairFirstValueFuncCopy;
            public static Func<Floor, bool> FloorIsNotSlabTest;
            public static Func<FilteredElementCollector, IEnumerable<Element>> NonTypeCategorySeven;
            public static Func<Element, BoxElement> WrapElementFunc;
            public static Func<RevitLinkInstance, bool> HasLinkDocumentTest;
            public static Func<RevitLinkType, ElementId> LinkTypeIdFunc;
            public static Func<IGrouping<ElementId, RevitLinkType>, RevitLinkType> FirstLinkTypeInGroupFunc;
            public static Func<RevitLinkType, bool> IsLinkTypeUsableTest;
            public static Func<RevitLinkType, string> DecoratedLinkNameFunc;
            public static Func<FilteredElementCollector, IEnumerable<Element>> NonTypeCategoryEight;
            public static Func<Wall, bool> WallHasBasicTypeTest;
            public static Func<FilteredElementCollector, IEnumerable<Element>> NonTypeCategoryNine;
            public static Func<List<BoundaryCurve>, IEnumerable<BoundaryCurve>> ListAsEnumerableFunc;
            public static Func<BoundaryCurve, Curve> CurveOfItemFunc;
            public static Func<List<BoundaryCurve>, IEnumerable<Curve>> CurvesOfItemsFunc;
            public static Func<Curve, double> CurveLengthFunc;
            public static Func<Curve, Curve> ReversedCurveFunc;
            public static Func<List<BoundaryCurve>, IEnumerable<BoundaryCurve>> ListAsEnumerableFuncCopy;
            public static Func<List<BoundaryCurve>, IEnumerable<BoundaryCurve>> ListAsEnumerableFuncSecond;
            public static Func<(double, double, BoundaryCurve), double> TripleFirstValueFunc;
            public static Func<CurveLoop, bool> IsCounterclockwiseLoopTest;
            public static Func<Curve, IEnumerable<XYZ>> CurvePointsFunc;
            public static Func<WallType, bool> IsBasicWallTypeTest;
            public static Func<FloorType, bool> IsNotFoundationSlabTest;
            public static Func<CeilingType, bool> HasCompoundStructureTest;

            /// <summary>
            /// Single target for all delegates built from this class, so a cached delegate never
            /// keeps more than this one object alive.
            /// </summary>
            public static readonly SelectorCache SharedInstance = new SelectorCache();

            /// <summary>
            /// Keeps the first two items of the side and drops the third; for a side (a, b, m) the
            /// result is the two-element array [a, b].
            /// </summary>
            internal XYZ[] TripleToPoints((XYZ, XYZ, XYZ) side)
            {
                return new XYZ[] { side.Item1, side.Item2 };
            }

            internal double GetZ(XYZ point) => point.Z;

            internal double GetZCopy(XYZ point) => point.Z;

            internal double GetSegmentT0(Interval interval) => interval.StartU;

            internal double GetSegmentT1(Interval interval) => interval.EndU;

            internal double GetSegmentZ0(Interval interval) => interval.StartZ;

            internal double GetSegmentZ1(Interval interval) => interval.EndZ;

            /// <summary>
            /// Revit applies OfCategory and WhereElementIsNotElementType to the collector passed in
            /// and returns that same collector, so the caller's collector is narrowed in place by
            /// this and the similar methods below.
            /// </summary>
            internal IEnumerable<Element> NonTypeFramingElements(FilteredElementCollector collector)
            {
                return collector.OfCategory(BuiltInCategory.OST_StructuralFraming).WhereElementIsNotElementType();
            }

            internal IEnumerable<Element> NonTypeRoofElements(FilteredElementCollector collector)
            {
                return collector.OfCategory(BuiltInCategory.OST_Roofs).WhereElementIsNotElementType();
            }

            internal IEnumerable<Element> ElementsOfCeilingClass(FilteredElementCollector collector)
            {
                return collector.OfClass(typeof(Ceiling));
            }

            internal double GetX(XYZ point) => point.X;

            internal double GetXCopy(XYZ point) => point.X;

            internal double GetY(XYZ point) => point.Y;

            internal double GetYCopy(XYZ point) => point.Y;

            /// <summary>
            /// Any stops at the first matching face; the test delegate is created on the first call
            /// and reused for every later solid.
            /// </summary>
            internal bool HasSlantedFace(Solid solid)
            {
                return solid.Faces.Cast<Face>().Any(SlantedPlanarFaceTest ?? (SlantedPlanarFaceTest = SharedInstance.IsSlantedPlanarFace));
            }

            internal bool IsSlantedPlanarFace(Face face)
            {
                PlanarFace planar = face as PlanarFace;
                // True only for planar faces whose normal points downward at a slant. A normal Z
                // of -0.5 passes, while -1 (a flat underside), 0 (a vertical face) and any
                // positive value fail; non-planar faces always fail.
                return planar != null && planar.FaceNormal.Z < -0.2 && planar.FaceNormal.Z > -0.999;
            }

            /// <summary>
            /// True for layers whose function is Finish1 or Finish2 and false for every other
            /// function; the method below applies the same test.
            /// </summary>
            internal bool IsFinishLayer(CompoundStructureLayer layer)
            {
                MaterialFunctionAssignment function = layer.Function;
                return function == MaterialFunctionAssignment.Finish1 || function == MaterialFunctionAssignment.Finish2;
            }

            internal bool IsFinishLayerCopy(CompoundStructureLayer layer)
            {
                MaterialFunctionAssignment function = layer.Function;
                return function == MaterialFunctionAssignment.Finish1 || function == MaterialFunctionAssignment.Finish2;
            }

            internal double GetSolidVolume(Solid solid) => solid.Volume;

            internal IEnumerable<Element> NonTypeRoofElementsCopy(FilteredElementCollector collector)
            {
                return collector.OfCategory(BuiltInCategory.OST_Roofs).WhereElementIsNotElementType();
            }

            internal IEnumerable<Element> NonTypeFramingElementsCopy(FilteredElementCollector collector)
            {
                return collector.OfCategory(BuiltInCategory.OST_StructuralFraming).WhereElementIsNotElementType();
            }

            internal double GetCajaMinZ(BoxElement box) => box.Caja.Min.Z;

            internal double GetCajaMinZCopy(BoxElement box) => box.Caja.Min.Z;

            internal double GetCajaMinZSecond(BoxElement box) => box.Caja.Min.Z;

            internal double GetCajaMinZThird(BoxElement box) => box.Caja.Min.Z;

            internal double GetCajaMinZFourth(BoxElement box) => box.Caja.Min.Z;

            internal double GetCajaMaxZ(BoxElement box) => box.Caja.Max.Z;

            internal IEnumerable<BoundarySegment> AsBoundarySegments(IList<BoundarySegment> segments) => segments;

            internal IEnumerable<Element> NonTypeRoofElementsThird(FilteredElementCollector collector)
            {
                return collector.OfCategory(BuiltInCategory.OST_Roofs).WhereElementIsNotElementType();
            }

            internal void ReverseLoop(CurveLoop loop)
            {
                loop.Flip();
            }

            internal IEnumerable<Element> NonTypeRoofElementsSecond(FilteredElementCollector collector)
            {
                return collector.OfCategory(BuiltInCategory.OST_Roofs).WhereElementIsNotElementType();
            }

            internal IEnumerable<Element> NonTypeFramingElementsSecond(FilteredElementCollector collector)
            {
                return collector.OfCategory(BuiltInCategory.OST_StructuralFraming).WhereElementIsNotElementType();
            }

            internal IEnumerable<Element> NonTypeFramingElementsThird(FilteredElementCollector collector)
            {
                return collector.OfCategory(BuiltInCategory.OST_StructuralFraming).WhereElementIsNotElementType();
            }

            internal IEnumerable<Element> NonTypeFramingElementsFourth(FilteredElementCollector collector)
            {
                return collector.OfCategory(BuiltInCategory.OST_StructuralFraming).WhereElementIsNotElementType();
            }

            internal double GetCajaMinZRounded(BoxElement box)
            {
                // The minimum Z is multiplied by Ft before rounding to two decimals, so
                // boxes whose bottoms differ only past the second decimal give equal keys.
                return Math.Round(box.Caja.Min.Z * Ft, 2);
            }

            // Bucle principal con más de 0,02 m² de área.
            internal bool IsLargeLoop(List<CurveLoop> loops)
            {
                // Only the first loop is measured, and an empty list gives false without calling
                // ComputeLoopArea.
                return loops.Count > 0 && FormworkTools.ComputeLoopArea(loops[0]) > 0.21527820833419445;
            }

            internal double GetCajaMinZPlain(BoxElement box) => box.Caja.Min.Z;

            internal IEnumerable<Element> NonTypeFramingElementsFifth(FilteredElementCollector collector)
            {
                return collector.OfCategory(BuiltInCategory.OST_StructuralFraming).WhereElementIsNotElementType();
            }

            /// <summary>
            /// The 1e-06 threshold counts solids with a tiny positive volume as empty, as well as
            /// those with zero or negative volume.
            /// </summary>
            internal bool HasPositiveVolume(Solid solid) => solid.Volume > 1e-06;

            internal IEnumerable<Edge> EdgesOfArray(EdgeArray edges) => edges.Cast<Edge>();

            internal IEnumerable<XYZ> TessellateEdge(Edge edge) => edge.Tessellate();

            internal double GetZStart(XYZ point) => point.Z;

            internal double GetZStartCopy(XYZ point) => point.Z;

            internal double GetXStart(XYZ point) => point.X;

            internal double GetXStartCopy(XYZ point) => point.X;

            internal double GetYStart(XYZ point) => point.Y;

            internal double GetYStartCopy(XYZ point) => point.Y;

            internal double GetPairFirst((double, double) pair) => pair.Item1;

            internal double GetPairFirstCopy((double, double) pair) => pair.Item1;

            /// <summary>
            /// The class filter runs inside the collector; the floor-type test then runs in memory,
            /// element by element, as the result is enumerated.
            /// </summary>
            internal IEnumerable<Element> FloorElements(FilteredElementCollector collector)
            {
                return collector.OfClass(typeof(Floor)).Cast<Floor>()
                    .Where(FloorIsNotSlabTest ?? (FloorIsNotSlabTest = SharedInstance.IsNotSlabFloor));
            }

            internal bool IsNotSlabFloor(Floor floor)
            {
                // Keeps a floor only when IsSimpleFloorType returns false for its floor type.
                return !GeometryHelpers.IsSimpleFloorType(floor.FloorType);
            }

            internal BoxElement WrapElement(Element element)
            {
                // The box is built with null as its second argument.
                return new BoxElement(element, null);
            }

            internal bool HasLinkDocument(RevitLinkInstance instance)
            {
                return instance.GetLinkDocument() != null;
            }

            internal ElementId GetLinkTypeId(RevitLinkType linkType) => linkType.Id;

            internal RevitLinkType FirstLinkType(IGrouping<ElementId, RevitLinkType> group) => group.First();

            internal bool IsLinkNotHidden(RevitLinkType linkType)
            {
                // When the link type has no such parameter, the null-conditional call yields a
                // null int?, and null != 1 is true, so a missing parameter counts as passing; only
                // a stored value of exactly 1 fails.
                return linkType.get_Parameter(BuiltInParameter.RVT_LINK_REFERENCE_TYPE)?.AsInteger() != 1;
            }

            internal string DecorateLinkName(RevitLinkType linkType)
            {
                // Places the link type's name between two resource strings, so the label follows
                // the current resource culture.
                return Resources.Messages.aAc() + linkType.Name + Resources.Messages.sJ();
            }

            internal IEnumerable<Element> NonTypeMulticategoryElements(FilteredElementCollector collector)
            {
                // One multicategory filter covers both structural and architectural columns in a
                // single pass, and type elements of either category are excluded.
                return collector.WherePasses(new ElementMulticategoryFilter(new BuiltInCategory[]
                {
                    BuiltInCategory.OST_StructuralColumns,
                    BuiltInCategory.OST_Columns
                })).WhereElementIsNotElementType();
            }

            internal IEnumerable<Element> WallElements(FilteredElementCollector collector)
            {
                // Walls are filtered in memory after the class filter; a wall is kept when
                // IsCandidateWallType accepts its wall type.
                return collector.OfClass(typeof(Wall)).Cast<Wall>()
                    .Where(WallHasBasicTypeTest ?? (WallHasBasicTypeTest = SharedInstance.HasBasicWallType));
            }

            internal bool HasBasicWallType(Wall wall)
            {
                return GeometryHelpers.IsCandidateWallType(wall.WallType);
            }

            internal IEnumerable<BoundaryCurve> AsEnumerableOfT(List<BoundaryCurve> items) => items;

            internal IEnumerable<Curve> SelectCurves(List<BoundaryCurve> items)
            {
                // The selection is lazy, so each item's Curve is read only when the result is
                // enumerated, not when this method returns.
                return items.Select(CurveOfItemFunc ?? (CurveOfItemFunc = SharedInstance.GetCurve));
            }

            internal Curve GetCurve(BoundaryCurve item) => item.C;

            internal double GetCurveLength(Curve curve) => curve.Length;

            /// <summary>
            /// CreateReversed returns a new curve running the opposite way; the original curve is
            /// left as it is.
            /// </summary>
            internal Curve ReverseCurve(Curve curve) => curve.CreateReversed();

            internal IEnumerable<BoundaryCurve> AsEnumerableOfTCopy(List<BoundaryCurve> items) => items;

            internal IEnumerable<BoundaryCurve> AsEnumerableOfTSecond(List<BoundaryCurve> items) => items;

            internal double GetTripleFirst((double, double, BoundaryCurve) triple) => triple.Item1;

            internal bool IsCounterclockwiseLoop(CurveLoop loop)
            {
                // Orientation is judged as seen from above, with the plan normal +Z.
                return loop.IsCounterclockwise(XYZ.BasisZ);
            }

            internal IEnumerable<XYZ> GetCurvePointsExceptLast(Curve curve)
            {
                IList<XYZ> points = curve.Tessellate();
                // The final tessellation point is dropped because, for curves joined end to start
                // in a loop, it coincides with the next curve's first point. An empty point list
                // gives an empty result, since Take with a negative count returns nothing.
                return points.Take(points.Count - 1);
            }

            internal bool IsBasicWallType(WallType wallType)
            {
                // Only WallKind.Basic passes; curtain and stacked kinds fail.
                return wallType.Kind == WallKind.Basic;
            }

            internal bool IsNotFoundationSlabType(FloorType floorType)
            {
                // Keeps every floor type except foundation slabs.
                return !floorType.IsFoundationSlab;
            }

            internal bool HasCompoundStructure(CeilingType ceilingType)
            {
                // Ceiling types without a layered compound structure fail this test.
                return ceilingType.GetCompoundStructure() != null;
            }
        }

        /// <summary>
        /// Each closed generic type, such as one built on WallType or on FloorType, gets its own
        /// static delegate fields and its own shared instance.
        /// </summary>
        [Serializable]
        private sealed class NameCache<T0> where T0 : HostObjAttributes
        {
            public static Func<T0, string> NameSelector;
            public static Func<string, string> IdentitySelector;

            public static readonly NameCache<T0> SharedGeneric = new NameCache<T0>();

            internal string GetElementName(T0 type) => type.Name;

            internal string GetStringIdentity(string name) => name;
        }

        private sealed class ArcTangents
        {
            public List<(XYZ, XYZ, XYZ)> lados;
            public List<XYZ[]> PointPairs;

            /// <summary>
            /// Gives the unit tangent of side index: parameter 0 gives the start of an arc side and
            /// 1 its end, because the derivatives are taken on the normalized parameter.
            /// </summary>
            internal XYZ ComputeTangentAt(int index, int parameter)
            {
                (XYZ start, XYZ end, XYZ mid) = lados[index];
                // A side with a null third point is straight, and its tangent is the chord
                // direction below.
                if (mid != null)
                {
                    try
                    {
                        // The arc runs through start and end and passes through mid; BasisX of the
                        // derivative transform is the first derivative, which is normalized to a
                        // unit tangent.
                        return Arc.Create(start, end, mid).ComputeDerivatives(parameter, true).BasisX.Normalize();
                    }
                    catch (Autodesk.Revit.Exceptions.ArgumentException)
                    {
                    }
                }
                // Used for straight sides and as the fallback when Revit rejects the three arc
                // points, so an arc that cannot be built is treated as its chord.
                return (end - start).Normalize();
            }

            /// <summary>
            /// Keeps the side's third point, which decides whether it is an arc, and takes the
            /// start and end from PointPairs at the same index, so PointPairs must hold at least
            /// two points for every index passed.
            /// </summary>
            internal (XYZ, XYZ, XYZ) BuildSideTriple((XYZ, XYZ, XYZ) side, int index)
            {
                return (PointPairs[index][0], PointPairs[index][1], side.Item3);
            }
        }

        private sealed class PlanarProjector
        {
            public XYZ Origin;
            public XYZ dirx;

            /// <summary>
            /// Signed projection of the point onto dirx, measured from Origin. With Origin (0,0,0),
            /// dirx (1,0,0) and point (3,4,0) the result is 3. It equals a distance only when dirx
            /// has unit length.
            /// </summary>
            internal double ProjectOntoDirection(XYZ point)
            {
                return (point - Origin).DotProduct(dirx);
            }
        }

        private sealed class ArcMeasure
        {
            public XYZ Center;
            public XYZ StartDirection;
            /// <summary>
            /// Multiplies the angle to choose the direction in which length along the arc counts as
            /// positive.
            /// </summary>
            public double sentido;
            public Arc arco;

            /// <summary>
            /// Returns a signed length along the arc from StartDirection to the point; only X and Y
            /// count, so the point's height is ignored.
            /// </summary>
            internal double ArcLengthAt(XYZ point)
            {
                XYZ v = point - Center;
                // Atan2 of the plan cross and dot products gives the signed angle from
                // StartDirection to the point in the range (-π, π]; the length of StartDirection
                // cancels out, since both arguments scale by it.
                double angle = Math.Atan2(StartDirection.X * v.Y - StartDirection.Y * v.X, StartDirection.X * v.X + StartDirection.Y * v.Y) * sentido;
                // Points well behind the start are moved to the far end of a full turn, while
                // points just behind it stay slightly negative. With radius 2 and angle -2, both
                // tests hold and the angle becomes about 4.283, a length of about 8.566. With
                // angle -0.1 the length stays -0.2.
                if (angle < -Math.PI / 2 && angle * arco.Radius < -1d)
                {
                    angle += 2 * Math.PI;
                }
                return angle * arco.Radius;
            }
        }

        private sealed class PointMapping
        {
            public Transform PointTransform;
            public Func<XYZ, XYZ> PointMapper;

            internal XYZ ApplyTransform(XYZ point)
            {
                // With no transform set, the point is returned unchanged, so the same call serves
                // for both host and linked geometry.
                return PointTransform?.OfPoint(point) ?? point;
            }
        }
    }
}
