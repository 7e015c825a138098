/*
 * Supports the search for label positions when annotating section views. Small holder classes
 * carry the values that filters, scorers and point generators need, such as a start position, a
 * target rectangle, a scale and the view context, and their methods are handed out as
 * single-argument callbacks. LabelPointSequence lazily generates translations that place a label
 * on or around a box at growing distances. BoxGridPointSequence lazily yields a 3D box's corners
 * in world coordinates. BuildState and NotesContext link those callbacks to the running session:
 * they read the document, the visible-element set and the facade-wall map, and increment result
 * counters. Each holder's fields must be set before its methods run, because the methods read them
 * directly.
 */
using Autodesk.Revit.DB;
using MelteLor.Comun;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace MelteLor.Documentacion
{
    public partial class RotulosCortesCommand : ComandoSeguro
    {
        /// <summary>
        /// Bundles a start pair with the facade BuildState so that generating facade candidates and
        /// looking up the start point can each be passed as a one-argument callback.
        /// </summary>
        private sealed class FacadePointSource
        {
            public double StartU;

            public double StartW;

            public BuildState Facade;

            public FacadePointSource()
            {
            }

            internal IEnumerable<(double, double)> GetFacadePoints(LabelRect s)
            {
                // Uses the facade box as the reference rectangle and the facade margin as the
                // spacing factor, with true as the final flag, where NotePointSource passes false.
                return RotulosCortesCommand.CandidateOffsets(Facade.Box, s, StartU, StartW, Facade.Margin, true);
            }

            internal (double, double)? GetStartPoint(LabelRect s)
            {
                // Ignores the rectangle and returns the stored pair, so every label searched
                // through this source starts from the same point.
                return new ValueTuple<double, double>(StartU, StartW);
            }
        }

        /// <summary>
        /// Label and Parameters must be set before ComputeDistance runs; Distance is only a
        /// delegate slot and no method here reads it.
        /// </summary>
        private sealed class LabelCenterDistance
        {
            public LabelRect Label;

            public ViewContext Parameters;

            public Func<(double, double), double> Distance;

            public LabelCenterDistance()
            {
            }

            internal double ComputeDistance(ValueTuple<double, double> p)
            {
                // Manhattan distance from the candidate to the label centre: a centre of (10, 4)
                // and p of (13, 2) give 3 + 2 = 5.
                return Math.Abs(p.Item1 - this.Label.CenterX) + Math.Abs(p.Item2 - this.Label.CenterY);
            }
        }

        /// <summary>
        /// Tests whether the fixed point (PointU, PointZ) lies on or close to a rectangle, and
        /// takes the tolerance from Scorer's view parameters.
        /// </summary>
        private sealed class NearbyRoomFilter
        {
            public double PointU;

            public double PointZ;

            public LabelCenterDistance Scorer;

            public NearbyRoomFilter()
            {
            }

            internal bool IsNear(ValueTuple<long, LabelRect> v)
            {
                ValueTuple<long, LabelRect> entrada = v;
                LabelRect caja = entrada.Item2;
                ValueTuple<double, double> punto = new ValueTuple<double, double>(PointU, PointZ);
                // Tolerance is two units of MmScale; with MmScale 0.5 the rectangle grows by 1.0
                // on every side before the containment test.
                double dentroM = 2d * Scorer.Parameters.MmScale;
                // Only the rectangle is tested; the long in the tuple plays no part.
                return caja.Inflate(dentroM).ContainsPoint(punto.Item1, punto.Item2);
            }
        }

        private sealed partial class BuildState
        {
            internal IEnumerable<ElementId> GetFacadeWalls(Level s)
            {
                IEnumerable<ElementId> muros;
                // Levels with no entry in the map get a new empty list rather than null, so
                // callers can enumerate the result without checking.
                if (!Finishes.MurosFachada.TryGetValue(((Element)s).Id.Value, out var registrados))
                {
                    IEnumerable<ElementId> vacia = new List<ElementId>();
                    muros = vacia;
                }
                else
                {
                    muros = registrados;
                }
                return muros;
            }

            internal bool IsVisible(ElementId s)
            {
                // Compares by the id's numeric value against the enVista set.
                return enVista.Contains(s.Value);
            }

            internal Wall GetWall(ElementId s)
            {
                // Gives null when the id resolves to nothing or to an element that is not a Wall,
                // so callers must skip nulls.
                return Context2.Doc.GetElement(s) as Wall;
            }

            internal (Wall, List<XYZ>, LabelRect) WithPlaneInfo((Wall, List<XYZ>) x)
            {
                (Wall, List<XYZ>) tuple = x;
                // Adds the bounding rectangle of the points to the tuple; the wall and the point
                // list pass through by reference.
                return new ValueTuple<Wall, List<XYZ>, LabelRect>(tuple.Item1, tuple.Item2, this.Context.BoundingRect(tuple.Item2));
            }

            internal double ProjectOnNormal(XYZ s)
            {
                // Signed position of the point along the view normal; larger values lie further in
                // the normal's direction.
                return s.DotProduct(this.Context.ViewNormal);
            }

            internal void CountFacade()
            {
                // Each call adds one to the shared facade counter on the session result.
                Context2.Res.Fachadas++;
            }
        }

        /// <summary>
        /// Per-note search inputs: view parameters, the label rectangle, the spacing scale and the
        /// session whose counters change; NormalProjection and OnNoteCounted are delegate slots
        /// that no method here reads.
        /// </summary>
        private sealed class NotesContext
        {
            public ViewContext Parameters;

            public LabelRect Label;

            public double Scale;

            public CutSession Context;

            public Func<XYZ, double> NormalProjection;

            public Action OnNoteCounted;

            public NotesContext()
            {
            }

            internal double ProjectOnNormal(XYZ s)
            {
                // The same projection as BuildState's, but it takes the normal from Parameters.
                return s.DotProduct(this.Parameters.ViewNormal);
            }

            internal void CountNote()
            {
                // Context must be set, or this throws NullReferenceException.
                Context.Res.Notas++;
            }
        }

        private sealed class NotePointSource
        {
            public double StartU;

            public double StartW;

            public NotesContext Notes;

            public NotePointSource()
            {
            }

            internal IEnumerable<(double, double)> GetNotePoints(LabelRect s)
            {
                // Unlike the facade source, this uses the note's label rectangle as the reference,
                // Notes.Scale as the spacing and false as the final flag.
                return RotulosCortesCommand.CandidateOffsets(Notes.Label, s, StartU, StartW, Notes.Scale, false);
            }

            internal (double, double)? GetStartPoint(LabelRect s)
            {
                return new ValueTuple<double, double>(StartU, StartW);
            }
        }

        private sealed class GridSearch
        {
            public double OriginU;

            public double pesoW;

            public double OriginW;

            public GridSearch()
            {
            }

            /// <summary>
            /// Squared distance with the vertical term weighted by pesoW: for an origin of (0, 0)
            /// and pesoW 4, c (3, 1) scores 9 + 4 = 13 while c (1, 3) scores 1 + 36 = 37, so
            /// vertical moves cost more.
            /// </summary>
            internal double ComputeWeightedDistance((double u, double z) c)
            {
                return (c.u - OriginU) * (c.u - OriginU) + pesoW * (c.z - OriginW) * (c.z - OriginW);
            }
        }

        private sealed class TextNoteNameFilter
        {
            public string nombre;

            public TextNoteNameFilter()
            {
            }

            internal bool MatchesName(TextNoteType s)
            {
                // string == is an exact, case-sensitive ordinal comparison, so a type whose name
                // differs only in case does not match.
                return ((Element)s).Name == nombre;
            }
        }

        private sealed class ElementTypeNameMatcher
        {
            public ElementType TargetType;

            public ElementTypeNameMatcher()
            {
            }

            internal bool ContainsName(string s)
            {
                // Case-insensitive substring test, so "muro" matches "Muro Exterior"; a null s
                // throws ArgumentNullException.
                return ((Element)TargetType).Name.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        private sealed class ViewElementMapper
        {
            public View View;

            public ViewElementMapper()
            {
            }

            internal Element ResolveElement(ElementId s)
            {
                // Resolves through the view's own document, so the id must belong to that
                // document.
                return ((Element)View).Document.GetElement(s);
            }
        }

        /// <summary>
        /// Single-pass lazy generator of (du, dv) translations that move the Anchor rectangle
        /// relative to the Box rectangle; set Box, Anchor and ScaleFactor, then enumerate.
        /// </summary>
        private sealed class LabelPointSequence : IEnumerable<(double, double)>, IEnumerable, IEnumerator<(double, double)>, IDisposable, IEnumerator
        {
            /// <summary>
            /// -2 means created but not yet handed out, 0 ready to start, -1 running or finished,
            /// and 1 to 9 are resume points after each yielded candidate.
            /// </summary>
            private int state;

            private (double, double) current;

            private int initialThreadId;

            /// <summary>
            /// sourceBox, anchor and scale are copies taken in GetEnumerator, so changing the
            /// public fields mid-enumeration has no effect.
            /// </summary>
            private LabelRect sourceBox;

            public LabelRect Box;

            private LabelRect anchor;

            public LabelRect Anchor;

            private double scale;

            public double ScaleFactor;

            /// <summary>
            /// Gap multipliers for the rings around the box; offsetIndex selects the ring and
            /// currentOffset holds its gap multiplied by scale.
            /// </summary>
            private double[] offsets;

            private int offsetIndex;

            private double currentOffset;

            [DebuggerHidden]
            public LabelPointSequence(int initialState)
            {
                state = initialState;
                initialThreadId = Environment.CurrentManagedThreadId;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                offsets = null;
                state = -2;
            }

            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        // The first candidate centres the anchor on the source box.
                        current = new ValueTuple<double, double>(sourceBox.CenterX - anchor.CenterX, sourceBox.CenterY - anchor.CenterY);
                        state = 1;
                        return true;
                    case 1:
                        state = -1;
                        // Six rings of eight positions each, so the whole sequence yields 1 + 6 ×
                        // 8 = 49 candidates.
                        offsets = new double[6] { 2.0, 5.0, 9.0, 14.0, 20.0, 28.0 };
                        offsetIndex = 0;
                        break;
                    case 2:
                        state = -1;
                        // Above, centred horizontally: the anchor's bottom sits currentOffset
                        // above the source's top.
                        current = new ValueTuple<double, double>(sourceBox.CenterX - anchor.CenterX, sourceBox.MaxY + currentOffset - anchor.MinY);
                        state = 3;
                        return true;
                    case 3:
                        state = -1;
                        // Right, centred vertically: the anchor's left edge sits currentOffset
                        // past the source's right edge.
                        current = new ValueTuple<double, double>(sourceBox.MaxX + currentOffset - anchor.MinX, sourceBox.CenterY - anchor.CenterY);
                        state = 4;
                        return true;
                    case 4:
                        state = -1;
                        // Left, centred vertically, with the anchor's right edge currentOffset
                        // before the source's left edge.
                        current = new ValueTuple<double, double>(sourceBox.MinX - currentOffset - anchor.MaxX, sourceBox.CenterY - anchor.CenterY);
                        state = 5;
                        return true;
                    case 5:
                        state = -1;
                        // Diagonal lower right.
                        current = new ValueTuple<double, double>(sourceBox.MaxX + currentOffset - anchor.MinX, sourceBox.MinY - currentOffset - anchor.MaxY);
                        state = 6;
                        return true;
                    case 6:
                        state = -1;
                        // Diagonal lower left.
                        current = new ValueTuple<double, double>(sourceBox.MinX - currentOffset - anchor.MaxX, sourceBox.MinY - currentOffset - anchor.MaxY);
                        state = 7;
                        return true;
                    case 7:
                        state = -1;
                        // Diagonal upper right.
                        current = new ValueTuple<double, double>(sourceBox.MaxX + currentOffset - anchor.MinX, sourceBox.MaxY + currentOffset - anchor.MinY);
                        state = 8;
                        return true;
                    case 8:
                        state = -1;
                        // Diagonal upper left, the last position of the ring.
                        current = new ValueTuple<double, double>(sourceBox.MinX - currentOffset - anchor.MaxX, sourceBox.MaxY + currentOffset - anchor.MinY);
                        state = 9;
                        return true;
                    case 9:
                        state = -1;
                        // Moves to the next, wider gap after the ring's eighth position.
                        offsetIndex++;
                        break;
                    default:
                        return false;
                }
                if (offsetIndex < offsets.Length)
                {
                    // Example: multiplier 2 and scale 0.5 give a gap of 1; with source MinY 10 and
                    // anchor MaxY 3, dv = 10 - 1 - 3 = 6, so the anchor's top moves to 9, one unit
                    // below the source.
                    currentOffset = offsets[offsetIndex] * scale;
                    // Each ring begins below the box, centred horizontally.
                    current = new ValueTuple<double, double>(sourceBox.CenterX - anchor.CenterX, sourceBox.MinY - currentOffset - anchor.MaxY);
                    state = 2;
                    return true;
                }
                // Once the rings run out, state stays -1, so further MoveNext calls return false.
                offsets = null;
                return false;
            }

            (double, double) IEnumerator<(double, double)>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                // A new pass needs a fresh GetEnumerator call.
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            IEnumerator<(double, double)> IEnumerable<(double, double)>.GetEnumerator()
            {
                LabelPointSequence enumerator;
                // Reuses this object only for the first enumeration on the creating thread; any
                // other request gets a new instance at state 0, so separate enumerations never
                // share position.
                if (state == -2 && initialThreadId == Environment.CurrentManagedThreadId)
                {
                    state = 0;
                    enumerator = this;
                }
                else
                {
                    enumerator = new LabelPointSequence(0);
                }
                enumerator.sourceBox = Box;
                enumerator.anchor = Anchor;
                enumerator.scale = ScaleFactor;
                return enumerator;
            }

            [DebuggerHidden]
            IEnumerator IEnumerable.GetEnumerator()
            {
                return ((IEnumerable<(double, double)>)this).GetEnumerator();
            }
        }

        // Las 8 esquinas de la caja, pasadas al espacio del mundo
        private sealed class BoxGridPointSequence : IEnumerable<XYZ>, IEnumerable, IEnumerator<XYZ>, IDisposable, IEnumerator
        {
            /// <summary>
            /// -2 means not yet handed out, 0 ready, -1 running or finished, and 1 means resume
            /// after a yielded corner.
            /// </summary>
            private int state;

            private XYZ current;

            private int initialThreadId;

            private BoundingBoxXYZ box;

            public BoundingBoxXYZ SourceBox;

            private Transform transform;

            /// <summary>
            /// xs, ys and zs hold min and max per axis; a null array marks its loop level as not
            /// entered or finished, which MoveNext uses to resume.
            /// </summary>
            private double[] xs;

            private int xIndex;

            private double x;

            private double[] ys;

            private int yIndex;

            private double y;

            private double[] zs;

            private int zIndex;

            [DebuggerHidden]
            public BoxGridPointSequence(int initialState)
            {
                state = initialState;
                initialThreadId = Environment.CurrentManagedThreadId;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                transform = null;
                xs = null;
                ys = null;
                zs = null;
                state = -2;
            }

            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        // A null box Transform counts as identity, so an untransformed box yields
                        // its Min and Max coordinates unchanged.
                        transform = box.Transform ?? Transform.Identity;
                        xs = new double[2] { box.Min.X, box.Max.X };
                        xIndex = 0;
                        break;
                    case 1:
                        state = -1;
                        zIndex++;
                        break;
                    default:
                        return false;
                }
                // Nested loops with x outermost and z innermost: resuming increments zIndex, and a
                // finished inner array is set to null, which advances the next outer index. The
                // order runs (minX, minY, minZ), (minX, minY, maxZ), (minX, maxY, minZ) and so on
                // to (maxX, maxY, maxZ).
                while (true)
                {
                    if (zs != null)
                    {
                        if (zIndex < zs.Length)
                        {
                            double z = zs[zIndex];
                            // Maps the box-local corner through the transform.
                            current = transform.OfPoint(new XYZ(x, y, z));
                            state = 1;
                            return true;
                        }
                        zs = null;
                        yIndex++;
                    }
                    if (ys != null)
                    {
                        if (yIndex < ys.Length)
                        {
                            y = ys[yIndex];
                            zs = new double[2] { box.Min.Z, box.Max.Z };
                            zIndex = 0;
                            continue;
                        }
                        ys = null;
                        xIndex++;
                    }
                    if (xIndex < xs.Length)
                    {
                        x = xs[xIndex];
                        ys = new double[2] { box.Min.Y, box.Max.Y };
                        yIndex = 0;
                        continue;
                    }
                    xs = null;
                    return false;
                }
            }

            XYZ IEnumerator<XYZ>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            IEnumerator<XYZ> IEnumerable<XYZ>.GetEnumerator()
            {
                BoxGridPointSequence enumerator;
                // Same reuse rule as LabelPointSequence: only the first request on the creating
                // thread gets this object.
                if (state == -2 && initialThreadId == Environment.CurrentManagedThreadId)
                {
                    state = 0;
                    enumerator = this;
                }
                else
                {
                    enumerator = new BoxGridPointSequence(0);
                }
                // The box reference is captured here, so reassigning SourceBox later does not
                // change a running enumeration.
                enumerator.box = SourceBox;
                return enumerator;
            }

            [DebuggerHidden]
            IEnumerator IEnumerable.GetEnumerator()
            {
                return ((IEnumerable<XYZ>)this).GetEnumerator();
            }
        }

        /// <summary>
        /// Static delegate slots shared by every use of the command; they stay null until assigned,
        /// so they must be set before anyone calls them.
        /// </summary>
        private static class BoxCornerCache
        {
            public static Func<View, bool> ViewFilter;

            public static Func<BoundingBoxXYZ, IEnumerable<XYZ>> BoxToPoints;
        }
    }
}
