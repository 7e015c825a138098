/*
 * Helpers for slab reinforcement plans: small closure-style classes that each carry one captured
 * value (a station, a position, a direction, a scale, a previous cut) and expose a method to use
 * as a LINQ predicate, selector or projection over rebar series, cut rectangles and view crops.
 * Filter instances can point at one shared state object, so changing that object changes what
 * later filter calls accept. The structs at the end bundle a document, view, frame, layout or
 * sheet cursor so they travel together as one value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace MelteLor.Documentacion
{
    public partial class PlantaAceroLosasCommand : MelteLor.Comun.ComandoSeguro
    {
        private sealed partial class FloorGeometryHolder
        {
            internal GeometryObject GetGeometry(Reference reference)
            {
                return Floor.GetGeometryObjectFromReference(reference);
            }
        }

        private sealed class SegmentDistanceEvaluator
        {
            public XYZ Origin;

            /// <summary>
            /// Hands the tuple's two points to DistanceToSegment as the segment ends, with Origin
            /// as the point being measured, so a list of segments can be ranked by distance with
            /// one projection.
            /// </summary>
            internal double MeasureSegment(ValueTuple<XYZ, XYZ> segment)
            {
                return DistanceToSegment(Origin, segment.Item1, segment.Item2);
            }
        }

        private sealed class TopElevationOffset
        {
            public double Elevation;

            /// <summary>
            /// Gives how far the box top sits above Elevation, for example a box Max.Z of 10.5 with
            /// Elevation 10 gives 0.5, and a negative result when the top is below it.
            /// </summary>
            internal double TopOffset(BoundingBoxXYZ box)
            {
                return box.Max.Z - Elevation;
            }
        }

        private sealed class CropFitChecker
        {
            public int Scale;

            /// <summary>
            /// Divides the crop width and height by Scale and tests each against its own fixed
            /// limit, both inclusive. Scale must not be zero, and either axis over its limit
            /// rejects the view.
            /// </summary>
            internal bool FitsCropBox(ViewPlan view)
            {
                return (view.CropBox.Max.X - view.CropBox.Min.X) / Scale <= 1.919291338582677
                    && (view.CropBox.Max.Y - view.CropBox.Min.Y) / Scale <= 1.6568241469816272;
            }
        }

        private sealed class ParallelDirectionMatcher
        {
            public XYZ Direction;

            /// <summary>
            /// The Z part of the cross product is the plan-view cross term, so a value near zero
            /// means the two plan directions line up. Parallel and opposite vectors both pass, and
            /// for non-unit vectors the test scales with their lengths.
            /// </summary>
            internal bool IsNearlyParallel(XYZ v)
            {
                return Math.Abs(v.CrossProduct(Direction).Z) < Math.Sin(0.017453292519943295);
            }
        }

        private sealed class ProjectionAxis
        {
            public XYZ Axis;

            internal double ProjectOntoAxis(XYZ v)
            {
                return v.DotProduct(Axis);
            }

            internal double ProjectOntoAxisAlt(XYZ v)
            {
                return v.DotProduct(Axis);
            }
        }

        private sealed class StationCutFilter
        {
            public double estacion;
            public List<Rect4> cortes;
            public Predicate<CutMark> CutFilter;

            /// <summary>
            /// Widens the rectangle's spacing range by the same fixed margin on both ends,
            /// inclusive, so a station just outside the bars still counts.
            /// </summary>
            internal bool OverlapsStation(Rect4 v)
            {
                return v.StartSpacing - 0.4921259842519684 <= estacion && estacion <= v.EndSpacing + 0.4921259842519684;
            }

            /// <summary>
            /// Builds a fresh matcher for the given mark and reports true when any rectangle in
            /// cortes lies within its web height of the mark. An empty cortes gives false.
            /// </summary>
            internal bool HasCutAtStation(CutMark v)
            {
                CutWidthMatcher matcher = new CutWidthMatcher();
                matcher.CutReference = v;
                return cortes.Any(matcher.IsWithinCutWidth);
            }
        }

        private sealed class PreviousCutState
        {
            /// <summary>
            /// Kept in a class so several filters can hold the same instance and see the value
            /// change after they were created.
            /// </summary>
            public double previa;
        }

        private sealed class PositionMapper
        {
            public RebarSeries Segment;

            internal ValueTuple<double, RebarSeries> CreateSeparationTuple(double v)
            {
                return new ValueTuple<double, RebarSeries>(v, Segment);
            }
        }

        private sealed class CutWidthMatcher
        {
            public CutMark CutReference;

            internal bool IsWithinCutWidth(Rect4 v)
            {
                // Strict comparison: a centre exactly one web height from the mark's average does
                // not match.
                return Math.Abs(CutReference.Average - v.Centre) < v.WebHeight;
            }
        }

        private sealed class BetweenCutsFilter
        {
            public CutMark CutReference;
            public PreviousCutState PreviousCut;

            /// <summary>
            /// Accepts only centres strictly between the previous cut and the current one, so a
            /// rectangle sitting exactly on either cut is left out of both intervals.
            /// </summary>
            internal bool IsBetweenCuts(Rect4 v)
            {
                return v.Centre > PreviousCut.previa && v.Centre < CutReference.Average;
            }
        }

        private sealed class StationRangeFilter
        {
            public double estacion;
            public Func<Rect4, bool> Predicate;

            internal bool OverlapsRange(Rect4 v)
            {
                return v.StartSpacing - 0.4921259842519684 <= estacion && estacion <= v.EndSpacing + 0.4921259842519684;
            }
        }

        private sealed class MetaDistanceCalculator
        {
            public double meta;

            internal double DistanceToTarget(double v)
            {
                // Absolute gap to meta, for ranking candidates by closeness: with meta 3, both 1.2
                // and 4.8 give 1.8.
                return Math.Abs(v - meta);
            }
        }

        private sealed class CandidateHolder
        {
            public double Center;

            internal bool WithinTolerance(double v)
            {
                return Math.Abs(v - Center) < Tolerance;
            }
        }

        private sealed class SpanContainment
        {
            public double Position;

            /// <summary>
            /// Inclusive length-range test, widened by Tolerance on both ends.
            /// </summary>
            internal bool ContainsPosition(RebarSeries v)
            {
                return v.LengthStart - Tolerance <= Position && Position <= v.LengthEnd + Tolerance;
            }

            /// <summary>
            /// Pos must hold at least one entry. With Pos 1, 2, 3 and Spacing 1, the accepted range
            /// runs from 0.5 minus Tolerance to 3.5 plus Tolerance, half a spacing beyond the outer
            /// bars.
            /// </summary>
            internal bool ContainsPositionInSeparations(RebarSeries v)
            {
                return v.Pos[0] - v.Sep / 2d - Tolerance <= Position
                    && Position <= v.Pos[v.Pos.Count - 1] + v.Sep / 2d + Tolerance;
            }
        }

        private sealed class SpanPositionChecker
        {
            public double SpanCenter;
            public double SpanPosition;

            /// <summary>
            /// Combines both SpanContainment tests: SpanCenter must fall in the length range and
            /// the given position in the bar range, and Pos must not be empty.
            /// </summary>
            internal bool ContainsCenterAndPosition(RebarSeries v, double position)
            {
                return v.LengthStart - Tolerance <= SpanCenter && SpanCenter <= v.LengthEnd + Tolerance
                    && v.Pos[0] - v.Sep / 2d - Tolerance <= position
                    && position <= v.Pos[v.Pos.Count - 1] + v.Sep / 2d + Tolerance;
            }

            internal bool ContainsSpanPosition(RebarSeries v)
            {
                return ContainsCenterAndPosition(v, SpanPosition);
            }

            internal bool ContainsSpanPositionAlt(RebarSeries v)
            {
                return ContainsCenterAndPosition(v, SpanPosition);
            }
        }

        private sealed class BastonContext
        {
            public SlabData Supports;
            public Func<RebarSeries, int> IndexSelector;

            /// <summary>
            /// Looks up v's index among the Apoyos of the captured slab data via the command's
            /// shared static helper.
            /// </summary>
            internal int FindSupportIndex(RebarSeries v)
            {
                return PlantaAceroLosasCommand.FindSupportIndex(Supports.Apoyos, v);
            }
        }

        private sealed class DirectionProjector
        {
            public XYZ dir;

            internal double ProjectOnDirection(XYZ v)
            {
                return v.DotProduct(dir);
            }
        }

        enum RebarRole { Positivo, Baston, Temperatura }

        private struct EdgeCollector
        {
            public List<XYZ> Points;
        }

        private struct PlanViewContext
        {
            public Document doc;
            public ViewPlan PlanView;
        }

        private struct FrameRef
        {
            public SlabFrame Frame;
        }

        private struct MemberLayoutHolder
        {
            public BoundaryRebarSet Layout;
        }

        private struct DocumentHolder
        {
            public Document doc;
        }

        /// <summary>
        /// Holds a sheet with the current placement offsets and its drawer. As a struct it is
        /// copied on assignment, so offset changes made on a copy do not reach the original.
        /// </summary>
        private struct SheetCursor
        {
            public ViewSheet hoja;
            public double OffsetX;
            public double OffsetY;
            public MelteLor.Ubicacion.LaminaVolumetria.SheetDrawer Drawing;
        }
    }
}
