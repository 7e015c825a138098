/*
 * Flattens a Revit view into 2D coordinates, with u along the view's horizontal right axis and z
 * as model elevation, and tests label rectangles against obstacles in those coordinates.
 * ViewContext fixes the axes and cut depth once from the view. CollectElements then fills the
 * obstacle lists with rectangles and Bounds2D segments. After that, Collides and IntersectsLabels
 * are asked about each candidate position, and DescribeConflicts spells out why one was rejected.
 * Puestos, Modelo, Vanos and Directrices are filled by other code, so each answer depends on what
 * has been placed before the call.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MelteLor.Comun;

namespace MelteLor.Documentacion
{
    public partial class RotulosCortesCommand : ComandoSeguro
    {
        private readonly partial struct Bounds2D : IEquatable<Bounds2D>
        {
            /// <summary>
            /// Clips the segment against the rectangle in parametric form, where t runs from 0 at
            /// the start point to 1 at the end point. It returns true only if some stretch of
            /// positive length lies inside or on the rectangle, so a segment that only touches a
            /// corner does not count.
            /// </summary>
            public bool IntersectsRect(LabelRect rect)
            {
                // The direction vector is not normalised, so the clip ratios below are fractions
                // of the whole segment.
                var dx = EndX - StartX;
                var dy = EndY - StartY;
                var enter = 0.0;
                var leave = 1.0;
                // Each call handles one edge: left, right, bottom, top. Example: segment
                // (0,0)-(10,0) against rect x 2..4, y -1..1 gives enter 0.2 from the left edge and
                // leave 0.4 from the right. The two horizontal-edge calls see direction 0 with
                // positive distance, and 0.4 > 0.2 so the result is true.
                return ClipEdge(-dx, StartX - rect.X0, ref enter, ref leave)
                    && ClipEdge(dx, rect.X1 - StartX, ref enter, ref leave)
                    && ClipEdge(-dy, StartY - rect.Y0, ref enter, ref leave)
                    && ClipEdge(dy, rect.Y1 - StartY, ref enter, ref leave)
                    && leave > enter + 1e-9;
            }

            /// <summary>
            /// Narrows the shared [enter, leave] interval for one edge. A negative direction means
            /// the segment is entering across that edge, and a positive one means it is leaving. It
            /// returns false as soon as the interval becomes empty, which short-circuits the
            /// &amp;&amp; chain in IntersectsRect.
            /// </summary>
            private static bool ClipEdge(double direction, double distance, ref double enter, ref double leave)
            {
                // A segment parallel to the edge gives no ratio. It stays in play only if its
                // start point is on the inner side, where a distance of 0 counts as inside.
                if (Math.Abs(direction) < 1e-12)
                    return distance >= 0;
                var ratio = distance / direction;
                // Entering edges can only raise enter, and leaving edges can only lower leave. A
                // ratio past the opposite bound means the segment misses the rectangle.
                if (direction < 0)
                {
                    if (ratio > leave)
                        return false;
                    if (ratio > enter)
                        enter = ratio;
                }
                else
                {
                    if (ratio < enter)
                        return false;
                    if (ratio < leave)
                        leave = ratio;
                }
                return true;
            }

            /// <summary>
            /// Renders the four coordinates as "{"x0": …, "y0": …, "x1": …, "y1": … }" for
            /// diagnostic text. The numbers are appended with the current culture's formatting.
            /// </summary>
            public override string ToString()
            {
                var builder = new StringBuilder();
                builder.Append("{");
                // AppendCoordinates always returns true, so a space is always written before the
                // closing brace.
                if (AppendCoordinates(builder))
                    builder.Append(" ");
                builder.Append('}');
                return builder.ToString();
            }

            private bool AppendCoordinates(StringBuilder builder)
            {
                builder.Append("\"x0\": ");
                builder.Append(StartX);
                builder.Append(", \"y0\": ");
                builder.Append(StartY);
                builder.Append(", \"x1\": ");
                builder.Append(EndX);
                builder.Append(", \"y1\": ");
                builder.Append(EndY);
                return true;
            }

            public static bool operator !=(Bounds2D left, Bounds2D right)
            {
                return !left.Equals(right);
            }

            public static bool operator ==(Bounds2D left, Bounds2D right)
            {
                return left.Equals(right);
            }

            /// <summary>
            /// Combines the same four stored fields that Equals compares, so values that are equal
            /// always give equal hashes and work as dictionary keys.
            /// </summary>
            public override int GetHashCode()
            {
                var hash = EqualityComparer<double>.Default.GetHashCode(minX);
                hash = hash * -1521134295 + EqualityComparer<double>.Default.GetHashCode(minY);
                hash = hash * -1521134295 + EqualityComparer<double>.Default.GetHashCode(endXValue);
                return hash * -1521134295 + EqualityComparer<double>.Default.GetHashCode(endYValue);
            }

            public override bool Equals(object obj)
            {
                return obj is Bounds2D other && Equals(other);
            }

            /// <summary>
            /// Compares field by field with EqualityComparer&lt;double&gt;.Default. Coordinates
            /// must match exactly with no tolerance, and NaN is treated as equal to NaN.
            /// </summary>
            public bool Equals(Bounds2D other)
            {
                return EqualityComparer<double>.Default.Equals(minX, other.minX)
                    && EqualityComparer<double>.Default.Equals(minY, other.minY)
                    && EqualityComparer<double>.Default.Equals(endXValue, other.endXValue)
                    && EqualityComparer<double>.Default.Equals(endYValue, other.endYValue);
            }

            /// <summary>
            /// Lets callers write var (x0, y0, x1, y1) = segment. It returns the start and end
            /// properties in that order.
            /// </summary>
            public void Deconstruct(out double startX, out double startY, out double endX, out double endY)
            {
                startX = StartX;
                startY = StartY;
                endX = EndX;
                endY = EndY;
            }
        }

        /// <summary>
        /// Working state for one label while a position is searched for. It bundles the label's
        /// rectangles and the callbacks that propose positions and run once it is placed.
        /// </summary>
        private sealed class LabelPlacement
        {
            public double Offset;

            public double Span;

            public LabelRect Rel;

            public LabelRect Estimada;

            public LabelRect? Region;

            public bool Apilar;

            public Action AlColocar;

            public readonly List<Element> Partes = new List<Element>();

            /// <summary>
            /// Starts at -1 until a caller assigns it.
            /// </summary>
            public long Propio = -1L;

            public string Text = "";

            /// <summary>
            /// The default yields an empty sequence, so callers can enumerate it without a null
            /// check when no candidate positions are supplied.
            /// </summary>
            public Func<LabelRect, IEnumerable<(double vx, double vy)>> Candidatos = (r => Array.Empty<(double, double)>());

            /// <summary>
            /// The default returns null for any rectangle, so a label without a configured Objetivo
            /// has no preferred point.
            /// </summary>
            public Func<LabelRect, (double vx, double vy)?> Objetivo = (r => null);
        }

        private sealed partial class ViewContext
        {
            /// <summary>
            /// All lists below hold 2D shapes in (u, z) view coordinates built by ProjectToRight
            /// and BoundingRect.
            /// </summary>
            public readonly Document Doc;

            public readonly View View;

            /// <summary>
            /// Both axes drop their Z component before normalising, so depth and horizontal offset
            /// are measured in plan. This suits a section whose view direction is horizontal.
            /// </summary>
            public readonly XYZ ViewNormal;

            public readonly XYZ RightAxis;

            /// <summary>
            /// The view origin with Z zeroed. u is measured from here along RightAxis.
            /// </summary>
            public readonly XYZ Origin2D;

            /// <summary>
            /// MmToFeet scaled by the view scale, with the scale floored at 1. Sizes written as n *
            /// MmScale below therefore grow with the scale; at scale 50 a 3.0 * MmScale margin is
            /// 150 * MmToFeet.
            /// </summary>
            public readonly double MmScale;

            /// <summary>
            /// Depth of the view origin along ViewNormal. PointAtCutDepth measures its shift from
            /// this value.
            /// </summary>
            public readonly double DVista;

            /// <summary>
            /// The far depth of the crop box when the box has depth. Otherwise it falls back to
            /// DVista.
            /// </summary>
            public readonly double DCorte;

            /// <summary>
            /// The crop box's extent in (u, z), used to judge how large a filled region is.
            /// </summary>
            public readonly LabelRect Recorte;

            public int NMuebles = 0;

            /// <summary>
            /// Annotation obstacles filled by CollectElements, including boxes reserved for level
            /// and grid heads.
            /// </summary>
            public readonly List<LabelRect> Anotaciones = new List<LabelRect>();

            public readonly List<LabelRect> Modelo = new List<LabelRect>();

            public readonly List<LabelRect> Puestos = new List<LabelRect>();

            /// <summary>
            /// Straight detail lines and datum lines, tested as segments rather than as bounding
            /// boxes so a diagonal line does not block its whole bounding area.
            /// </summary>
            public readonly List<Bounds2D> Lineas = new List<Bounds2D>();

            public readonly List<Bounds2D> Directrices = new List<Bounds2D>();

            /// <summary>
            /// Cells tagged with an id. Collides and DescribeConflicts skip the cell whose id
            /// equals the caller's ownerId.
            /// </summary>
            public readonly List<(long id, LabelRect cell)> Vanos = new List<(long, LabelRect)>();

            public readonly List<ElementId> Creados = new List<ElementId>();

            /// <summary>
            /// Maps an annotation rectangle to a readable "Type #id" source for DescribeConflicts.
            /// An element whose rectangle is equal to an earlier one replaces that entry.
            /// </summary>
            public readonly Dictionary<LabelRect, string> Origenes = new Dictionary<LabelRect, string>();

            public ViewContext(Document document, View view)
            {
                Doc = document;
                View = view;
                // The view's Z components are discarded here. A view direction with no horizontal
                // part would make Normalize degenerate.
                ViewNormal = new XYZ(view.ViewDirection.X, view.ViewDirection.Y, 0.0).Normalize();
                RightAxis = new XYZ(view.RightDirection.X, view.RightDirection.Y, 0.0).Normalize();
                Origin2D = new XYZ(view.Origin.X, view.Origin.Y, 0.0);
                // Math.Max keeps a scale of 0 or less from collapsing every margin to zero.
                MmScale = MmToFeet * Math.Max(1, view.Scale);
                DVista = view.Origin.DotProduct(ViewNormal);
                var crop = view.CropBox;
                var corners = new List<XYZ>();
                // The crop box has its own transform, so all eight corners are mapped to model
                // space before projecting. A rotated box then still yields its true extent.
                foreach (var x in new double[] { crop.Min.X, crop.Max.X })
                    foreach (var y in new double[] { crop.Min.Y, crop.Max.Y })
                        foreach (var z in new double[] { crop.Min.Z, crop.Max.Z })
                            corners.Add(crop.Transform.OfPoint(new XYZ(x, y, z)));
                Recorte = BoundingRect(corners);
                var minDepth = corners.Min(DepthMin);
                var maxDepth = corners.Max(DepthMax);
                // A crop box with less than 1e-6 of depth along the normal is treated as flat, and
                // the cut depth stays at the view origin.
                DCorte = maxDepth - minDepth > 1e-6 ? maxDepth : DVista;
            }

            /// <summary>
            /// Signed horizontal distance of a model point from the view origin along the right
            /// axis. The point's Z is ignored because ViewNormal has no vertical part.
            /// </summary>
            public double ProjectToRight(XYZ point)
            {
                return (point - Origin2D).DotProduct(RightAxis);
            }

            /// <summary>
            /// Inverse of ProjectToRight plus elevation. The point returned lies at depth DVista.
            /// </summary>
            public XYZ PointAt(double u, double z)
            {
                return new XYZ(Origin2D.X + RightAxis.X * u, Origin2D.Y + RightAxis.Y * u, z);
            }

            /// <summary>
            /// Same point pushed along the normal to depth DCorte, so created elements can sit at
            /// the far side of the crop.
            /// </summary>
            public XYZ PointAtCutDepth(double u, double z)
            {
                return PointAt(u, z) + ViewNormal * (DCorte - DVista);
            }

            /// <summary>
            /// Axis-aligned (u, z) bounds of the points. An empty sequence leaves min above max,
            /// and that case returns a zero rectangle at the origin rather than an inverted one.
            /// </summary>
            public LabelRect BoundingRect(IEnumerable<XYZ> points)
            {
                var minU = double.MaxValue;
                var maxU = double.MinValue;
                var minZ = double.MaxValue;
                var maxZ = double.MinValue;
                foreach (var point in points)
                {
                    var u = ProjectToRight(point);
                    minU = Math.Min(minU, u);
                    maxU = Math.Max(maxU, u);
                    minZ = Math.Min(minZ, point.Z);
                    maxZ = Math.Max(maxZ, point.Z);
                }
                if (minU > maxU)
                    return new LabelRect(0.0, 0.0, 0.0, 0.0);
                return new LabelRect(minU, minZ, maxU, maxZ);
            }

            /// <summary>
            /// Keeps the true endpoints, not a bounding box, so IntersectsRect can test the actual
            /// line.
            /// </summary>
            public Bounds2D ToSegment(XYZ start, XYZ end)
            {
                return new Bounds2D(ProjectToRight(start), start.Z, ProjectToRight(end), end.Z);
            }

            /// <summary>
            /// Dimensions are tried first from their own geometry. If that fails they fall back to
            /// the view bounding box like every other element. A bounding box whose width and
            /// height are both below 1e-9 yields null, but a thin box with one real side is kept.
            /// </summary>
            public LabelRect? GetAnnotationRect(Element element)
            {
                if (element is Dimension dimension)
                {
                    var dimensionRect = GetDimensionRect(dimension);
                    if (dimensionRect.HasValue)
                        return dimensionRect;
                }
                BoundingBoxXYZ box;
                try
                {
                    // Exceptions thrown while reading the view bounding box are treated the same
                    // as a missing box.
                    box = element.get_BoundingBox(View);
                }
                catch (Exception)
                {
                    box = null;
                }
                if (box == null)
                    return null;
                var rect = BoundingRect(GetBoxCorners(box));
                if (rect.Ancho < 1e-9 && rect.Alto < 1e-9)
                    return null;
                return rect;
            }

            /// <summary>
            /// Rebuilds a linear dimension's footprint from each segment's origin ±half its value
            /// along the line, plus its text position. Example: origin at u=10 with value 2 gives
            /// points at u=9 and u=11. Non-linear dimensions and any thrown error return null.
            /// </summary>
            private LabelRect? GetDimensionRect(Dimension dimension)
            {
                try
                {
                    if (!(dimension.Curve is Line line))
                        return null;
                    var direction = line.Direction.Normalize();
                    var points = new List<XYZ>();
                    // A multi-segment dimension reports a value per segment, so each segment is
                    // sampled. A segment with no origin or no value is skipped.
                    if (dimension.NumberOfSegments > 1)
                    {
                        foreach (DimensionSegment segment in dimension.Segments)
                        {
                            var origin = segment.Origin;
                            if (origin != null && segment.Value.HasValue)
                            {
                                var value = segment.Value.GetValueOrDefault();
                                points.Add(origin - direction * (value / 2.0));
                                points.Add(origin + direction * (value / 2.0));
                                var textPosition = segment.TextPosition;
                                if (textPosition != null)
                                    points.Add(textPosition);
                            }
                        }
                    }
                    else
                    {
                        var origin = dimension.Origin;
                        if (origin != null && dimension.Value.HasValue)
                        {
                            var value = dimension.Value.GetValueOrDefault();
                            points.Add(origin - direction * (value / 2.0));
                            points.Add(origin + direction * (value / 2.0));
                            var textPosition = dimension.TextPosition;
                            if (textPosition != null)
                                points.Add(textPosition);
                        }
                    }
                    // Nothing usable was sampled, so the caller falls back to the bounding box.
                    if (points.Count == 0)
                        return null;
                    var rect = BoundingRect(points);
                    // The 3 mm-scaled inflation gives room around extension lines and text beyond
                    // the sampled points.
                    return rect.Inflate(3.0 * MmScale);
                }
                catch (Exception)
                {
                    return null;
                }
            }

            /// <summary>
            /// Fills Anotaciones and Lineas. The first pass covers elements owned by this view; the
            /// second covers level and grid lines and their head boxes. An element that throws is
            /// skipped without stopping the pass.
            /// </summary>
            public void CollectElements()
            {
                foreach (Element element in new FilteredElementCollector(Doc, View.Id).WhereElementIsNotElementType().Where(IsOwnedByView))
                {
                    try
                    {
                        if (element is TextNote || element is IndependentTag || element is SpatialElementTag || element is Dimension)
                        {
                            var rect = GetAnnotationRect(element);
                            if (!rect.HasValue)
                                continue;
                            var box = rect.GetValueOrDefault();
                            Anotaciones.Add(box);
                            // Only these annotation types and filled regions record a source name.
                            // Other rectangles show as "?" in DescribeConflicts.
                            Origenes[box] = element.GetType().Name + " #" + element.Id.Value.ToString();
                        }
                        else if (element is DetailCurve detailCurve)
                        {
                            // Straight detail lines become segments. Any other curve shape is
                            // blocked out by its bounding rectangle instead.
                            if (detailCurve.GeometryCurve is Line line)
                            {
                                Lineas.Add(ToSegment(line.GetEndPoint(0), line.GetEndPoint(1)));
                                continue;
                            }
                            var rect = GetAnnotationRect(element);
                            if (!rect.HasValue)
                                continue;
                            var box = rect.GetValueOrDefault();
                            Anotaciones.Add(box);
                        }
                        else if (element is FilledRegion region)
                        {
                            var typeName = ((Doc.GetElement(region.GetTypeId()) as FilledRegionType)?.Name ?? "");
                            // Regions whose type name contains Midline or Centerline, in any
                            // letter case, are not treated as obstacles.
                            if (typeName.IndexOf("Midline", StringComparison.OrdinalIgnoreCase) < 0 && typeName.IndexOf("Centerline", StringComparison.OrdinalIgnoreCase) < 0)
                            {
                                var rect = GetAnnotationRect(element);
                                if (rect.HasValue)
                                {
                                    var box = rect.GetValueOrDefault();
                                    // A region at least half the crop width or half the crop
                                    // height is left out, so large fills do not block most
                                    // positions.
                                    if (box.Ancho < 0.5 * Recorte.Ancho && box.Alto < 0.5 * Recorte.Alto)
                                    {
                                        Anotaciones.Add(box);
                                        Origenes[box] = "FilledRegion (" + typeName + " #" + element.Id.Value.ToString();
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                var datumFilter = new ElementMulticategoryFilter(new BuiltInCategory[]
                {
                    BuiltInCategory.OST_Levels,
                    BuiltInCategory.OST_Grids
                });
                // Levels and grids are not owned by the view, so they come from a separate
                // collector that is not restricted to view-owned elements.
                foreach (Element element in new FilteredElementCollector(Doc, View.Id).WherePasses(datumFilter).WhereElementIsNotElementType())
                {
                    if (!(element is DatumPlane datum))
                        continue;
                    IList<Curve> curves;
                    try
                    {
                        curves = datum.GetCurvesInView(DatumExtentType.ViewSpecific, View);
                    }
                    catch (Exception)
                    {
                        // A datum whose in-view curves cannot be read contributes nothing.
                        continue;
                    }
                    foreach (Curve curve in curves)
                    {
                        var start = curve.GetEndPoint(0);
                        var end = curve.GetEndPoint(1);
                        var segment = ToSegment(start, end);
                        // The line itself is always an obstacle, even when its length is too small
                        // to give a head direction.
                        Lineas.Add(segment);
                        var length = Math.Sqrt((segment.EndX - segment.StartX) * (segment.EndX - segment.StartX) + (segment.EndY - segment.StartY) * (segment.EndY - segment.StartY));
                        if (length < 1e-9)
                            continue;
                        // For each end, (dx, dy) is the unit vector pointing outward from the
                        // other end, so head boxes extend beyond the line.
                        foreach (var (datumEnd, ex, ey, dx, dy) in new (DatumEnds end, double ex, double ey, double dx, double dy)[]
                        {
                            (DatumEnds.End0, segment.StartX, segment.StartY, (segment.StartX - segment.EndX) / length, (segment.StartY - segment.EndY) / length),
                            (DatumEnds.End1, segment.EndX, segment.EndY, (segment.EndX - segment.StartX) / length, (segment.EndY - segment.StartY) / length)
                        })
                        {
                            bool visible;
                            try
                            {
                                visible = datum.IsBubbleVisibleInView(datumEnd, View);
                            }
                            catch (Exception)
                            {
                                // When bubble visibility cannot be read, the head is assumed
                                // visible so space stays reserved.
                                visible = true;
                            }
                            if (!visible)
                                continue;
                            if (datum is Level)
                            {
                                // Level head box: from 3 mm behind the end to 28 mm past it along
                                // the outward x direction, and from 4 mm below to 9 mm above the
                                // end's elevation. Example: a rightward end at u=10 spans 10-3m to
                                // 10+28m, with m = MmScale.
                                var near = ex - dx * (3.0 * MmScale);
                                var far = ex + dx * (28.0 * MmScale);
                                Anotaciones.Add(new LabelRect(Math.Min(near, far), ey - 4.0 * MmScale, Math.Max(near, far), ey + 9.0 * MmScale));
                            }
                            else
                            {
                                // Grid head: a 12 mm square centred 4 mm beyond the end along the
                                // line.
                                var centerX = ex + dx * (4.0 * MmScale);
                                var centerY = ey + dy * (4.0 * MmScale);
                                Anotaciones.Add(new LabelRect(centerX - 6.0 * MmScale, centerY - 6.0 * MmScale, centerX + 6.0 * MmScale, centerY + 6.0 * MmScale));
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Even-odd ray casting on X and Y only. The division runs only after the Y-straddle
            /// test passes, so b.Y - a.Y is never zero there.
            /// </summary>
            private static bool IsPointInPolygon(List<XYZ> polygon, XYZ point)
            {
                var inside = false;
                var current = 0;
                for (var previous = polygon.Count - 1; current < polygon.Count; previous = current++)
                {
                    var a = polygon[current];
                    var b = polygon[previous];
                    if ((a.Y > point.Y) != (b.Y > point.Y) && point.X < (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y) + a.X)
                        inside = !inside;
                }
                return inside;
            }

            /// <summary>
            /// Builds a readable list of obstacle kinds matched by the rectangle. Rectangle
            /// obstacles are tested with Contains and segments with IntersectsRect. Parts are
            /// joined with " | ", at most two annotation sources are named, and "{vacio}" is
            /// returned when nothing matched.
            /// </summary>
            public string DescribeConflicts(LabelRect rect, long ownerId, LabelRect cell)
            {
                var propio = ownerId;
                var list = new List<string>();
                if (!cell.Contains(rect))
                    list.Add(string.Format("pieza [{0:F2},{1:F2},{2:F2},{3:F2}] excede la celda [{4:F2},{5:F2},{6:F2},{7:F2}] m", rect.X0, rect.Y0, rect.X1, rect.Y1, cell.X0, cell.Y0, cell.X1, cell.Y1));
                if (Puestos.Any(v => v.Contains(rect)))
                    list.Add("puesto");
                if (Anotaciones.Any(v => v.Contains(rect)))
                    list.Add(string.Format("{0} anotacion(es): ", Anotaciones.Count(v => v.Contains(rect))) + string.Join(" #", Anotaciones.Where(v => v.Contains(rect)).Take(2).Select(v => Origenes.TryGetValue(v, out var origin) ? origin : "?")) + $" @[{rect.X0:F2},{rect.Y0:F2} - {rect.X1:F2},{rect.Y1:F2}] m");
                if (Modelo.Any(v => v.Contains(rect)))
                    list.Add("elemento del modelo");
                // The caller's own cell, matched by ownerId, is never reported.
                if (Vanos.Any(v => v.id != propio && v.cell.Contains(rect)))
                    list.Add("mobiliario vano " + string.Join(",", Vanos.Where(v => v.id != propio && v.cell.Contains(rect)).Select(v => v.id)));
                if (Lineas.Any(v => v.IntersectsRect(rect)))
                    list.Add(string.Format("{0} linea(s) de detalle cruzan la celda", Lineas.Count(v => v.IntersectsRect(rect))));
                if (Directrices.Any(v => v.IntersectsRect(rect)))
                    list.Add("directriz del corte");
                if (list.Count == 0)
                    return "{vacio}";
                return string.Join(" | ", list);
            }

            /// <summary>
            /// Returns true at the first hit, checking cheap and most likely obstacles first.
            /// ignoreModel skips Modelo for labels allowed to sit over model geometry. The cell
            /// whose id equals ownerId never blocks, so a label can sit inside its own cell.
            /// </summary>
            public bool Collides(LabelRect rect, long ownerId, bool ignoreModel)
            {
                foreach (var placed in Puestos)
                {
                    if (placed.Intersects(rect))
                        return true;
                }
                foreach (var note in Anotaciones)
                {
                    if (note.Intersects(rect))
                        return true;
                }
                if (!ignoreModel)
                {
                    foreach (var model in Modelo)
                    {
                        if (model.Intersects(rect))
                            return true;
                    }
                }
                foreach (var vano in Vanos)
                {
                    var item = vano.id;
                    var vanoCell = vano.cell;
                    if (item != ownerId && vanoCell.Intersects(rect))
                        return true;
                }
                foreach (var line in Lineas)
                {
                    if (line.IntersectsRect(rect))
                        return true;
                }
                foreach (var line in Directrices)
                {
                    if (line.IntersectsRect(rect))
                        return true;
                }
                return false;
            }

            /// <summary>
            /// Tests a segment against placed labels and annotations only. Placed labels are shrunk
            /// by a 0.4 mm-scaled margin first, so a segment that ends at or grazes a label's edge
            /// is not counted as crossing it.
            /// </summary>
            public bool IntersectsLabels(Bounds2D segment)
            {
                var margin = 0.4 * MmScale;
                foreach (var placed in Puestos)
                {
                    if (segment.IntersectsRect(placed.Inflate(-margin)))
                        return true;
                }
                foreach (var note in Anotaciones)
                {
                    if (segment.IntersectsRect(note))
                        return true;
                }
                return false;
            }

            /// <summary>
            /// Signed depth along the view normal. The constructor uses it to find the crop box's
            /// depth range.
            /// </summary>
            private double DepthMin(XYZ point)
            {
                return point.DotProduct(ViewNormal);
            }

            private double DepthMax(XYZ point)
            {
                return point.DotProduct(ViewNormal);
            }

            /// <summary>
            /// Keeps only view-specific elements owned by this view. Model elements and datums fail
            /// this test.
            /// </summary>
            private bool IsOwnedByView(Element element)
            {
                return element.OwnerViewId == View.Id;
            }

            private double DepthSample(XYZ point)
            {
                return point.DotProduct(ViewNormal);
            }

            private double DepthAlt(XYZ point)
            {
                return point.DotProduct(ViewNormal);
            }

            private double DepthOther(XYZ point)
            {
                return point.DotProduct(ViewNormal);
            }
        }
    }
}
