/*
 * Finds free stretches along curves and wall segments, collects elements from the host model and
 * its loaded links, and cuts slab outlines around columns. Free stretches are measured as
 * distances from the curve start: the curve is intersected with the solids of nearby elements, and
 * the gaps between the covered intervals are kept. Elements are wrapped as BoxElement values, with
 * links carrying their total transform. Bounding-box prefilters widened by Tol skip elements
 * before any solid operation. Every kept piece must be at least MinTramo long, and slab cutting
 * returns null whenever no column removed anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Geometry;

internal static partial class GeometryHelpers {
    /// <summary>
    /// Returns (start, end) distances along the curve, not normalized parameters. Example with
    /// length 10 and covered intervals (2,3), (2.5,5), (8,9): the sweep yields (0,2), then (5,8),
    /// then (9,10), each kept only if at least MinTramo long.
    /// </summary>
    public static List<(double, double)> FindFreeSpans(Curve curve, List<BoxElement> elements) {
        var (largo, tramos) = (curve.Length, (List<(double, double)>)[]);
        if (largo < MinTramo) return tramos;
        // The tessellated points give the curve's plan extent, including the bulge of an arc, for
        // the cheap box test below.
        var ps = curve.Tessellate();
        var xMin = ps.Min(p => p.X);
        var xMax = ps.Max(p => p.X);
        var yMin = ps.Min(p => p.Y);
        var yMax = ps.Max(p => p.Y);
        // Only the first point's height is used, so an element passes the vertical test only when
        // its box straddles that elevation.
        var baseZ = ps[0].Z;
        var raw = new List<(double, double)>();
        foreach (var element in elements) {
            var bb = element.Caja;
            if (bb is null) continue;
            if (bb.Max.X < xMin - Tol || bb.Min.X > xMax + Tol ||
                bb.Max.Y < yMin - Tol || bb.Min.Y > yMax + Tol ||
                bb.Max.Z < baseZ || bb.Min.Z > baseZ)
                continue;
            foreach (var s in element.Solidos) {
                // Each segment of the result is a piece of the curve lying inside the solid, so
                // its endpoints mark one covered interval.
                var ici = s.IntersectWithCurve(curve, new());
                for (var i = 0; i < ici.SegmentCount; i++) {
                    var c = ici.GetCurveSegment(i);
                    var t0 = GetNormalizedPosition(c.GetEndPoint(0));
                    var t1 = GetNormalizedPosition(c.GetEndPoint(1));
                    // Ordering the ends makes the interval independent of the segment's direction.
                    raw.Add((Math.Min(t0, t1), Math.Max(t0, t1)));
                }
            }
        }

        // pos is the furthest covered distance so far; Math.Max merges overlapping and nested
        // intervals, so only real gaps become spans.
        var pos = 0.0;
        foreach (var (a, b) in raw.OrderBy(v => v.Item1)) {
            if (a - pos >= MinTramo)
                tramos.Add((pos, a));
            pos = Math.Max(pos, b);
        }

        // Adds the trailing gap after the last covered interval; with no intersections at all,
        // this yields the whole length.
        if (largo - pos >= MinTramo)
            tramos.Add((pos, largo));
        return tramos;

        // Projects the point onto the curve and scales its normalized parameter by the length,
        // e.g. 0.25 on a curve of length 8 gives 2.
        double GetNormalizedPosition(XYZ point) =>
            curve.ComputeNormalizedParameter(curve.Project(point).Parameter) * largo;
    }

    /// <summary>
    /// Removes the intervals in menos from each interval in a and keeps the leftovers of at least
    /// MinTramo. Example: a = (0,10) and menos = (3,4), (6,12) give (0,3) and (4,6), since pos ends
    /// at 12. A piece of a shorter than MinTramo is dropped even when menos is empty.
    /// </summary>
    public static List<(double, double)> SubtractIntervals(List<(double, double)> a, List<(double, double)> menos) {
        var result = new List<(double, double)>();
        foreach (var (t0, t1) in a) {
            var pos = t0;
            // Only strictly overlapping intervals count; one that merely touches t0 or t1 is
            // ignored.
            foreach (var (a2, b2) in menos.Where(e => e.Item1 < t1 && e.Item2 > t0).OrderBy(e => e.Item1)) {
                if (a2 - pos >= MinTramo) result.Add((pos, a2));
                pos = Math.Max(pos, b2);
            }

            if (t1 - pos >= MinTramo) result.Add((pos, t1));
        }

        return result;
    }

    /// <summary>
    /// Returns (start, end, top) tuples in distances along the segment. The sampling line starts
    /// start along the direction, nudged off the face by Tol along the normal, and runs end -
    /// start. Its vertical range is from StartOffset + MinBanda to EndOffset plus a fixed margin.
    /// </summary>
    public static List<(double, double, double)> CollectWallSpans(List<BoxElement> elements, LayerSegment segment, double start, double end) {
        var spans = new List<(double, double, double)>();
        var dir = segment.Direction;
        foreach (var (a, b, h) in SampleLinePlacements(
                     elements,
                     segment.Start + dir.Multiply(start) + segment.Normal.Multiply(Tol),
                     dir,
                     end - start,
                     segment.StartOffset + MinBanda,
                     segment.EndOffset + 1.6404199475065615)) {
            // The top is capped at EndOffset, and a null height falls back to EndOffset.
            var tope = Math.Min(segment.EndOffset, h ?? segment.EndOffset);
            if (spans.Count > 0) {
                var last = spans[spans.Count - 1];
                // If either the new span or the previous one is shorter than MinTramo, the
                // previous span is stretched to the new end and takes the lower top. Tiny slivers
                // never survive as separate spans.
                if (b - a < MinTramo || last.Item2 - last.Item1 < MinTramo) {
                    spans[spans.Count - 1] = (last.Item1, start + b, Math.Min(last.Item3, tope));
                    continue;
                }
            }

            // The sampled a and b are relative to the sampling start, so start is added back.
            spans.Add((start + a, start + b, tope));
        }

        return spans;
    }

    public static bool PointHitsAnySolid(XYZ point, IEnumerable<BoxElement> elements) {
        var linea = Line.CreateBound(point - XYZ.BasisZ.Multiply(Tol),
                                     point + XYZ.BasisZ.Multiply(Tol));
        foreach (var element in elements) {
            var bb = element.Caja;
            if (bb is null) continue;
            if (
                point.X < bb.Min.X - Tol || point.X > bb.Max.X + Tol ||
                point.Y < bb.Min.Y - Tol || point.Y > bb.Max.Y + Tol ||
                point.Z < bb.Min.Z - Tol || point.Z > bb.Max.Z + Tol)
                continue;
            foreach (var s in element.Solidos) {
                try {
                    // A solid whose intersection throws InvalidOperationException is skipped, as
                    // if it were not hit.
                    if (s.IntersectWithCurve(linea, new()).SegmentCount > 0)
                        return true;
                } catch (Autodesk.Revit.Exceptions.InvalidOperationException) {
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Floor instances from the host, unless includeHost is false, and from every loaded link.
    /// </summary>
    public static List<BoxElement> CollectElements(Document doc, bool includeHost = true) =>
        CollectWithLinkedElements(doc, c => c.OfCategory(BuiltInCategory.OST_Floors)
                    .WhereElementIsNotElementType(),
               includeHost);

    /// <summary>
    /// The selector gets a fresh collector for each document. Host elements get a null transform,
    /// and link elements get their instance's total transform. Only link instances placed in the
    /// host are walked, so links nested inside linked documents are not visited.
    /// </summary>
    public static List<BoxElement> CollectWithLinkedElements(Document doc, Func<FilteredElementCollector, IEnumerable<Element>> selector, bool includeHost = true) {
        var result = includeHost ? selector(new(doc)).Select(e => new BoxElement(e, null)).ToList() : [];
        foreach (var rli in new FilteredElementCollector(doc)
                    .OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>()) {
            var ld = rli.GetLinkDocument();
            if (ld is null) continue; // link sin cargar: se omite
            var t = rli.GetTotalTransform();
            result.AddRange(selector(new(ld)).Select(e => new BoxElement(e, t)));
        }

        return result;
    }

    /// <summary>
    /// A plain element is wrapped with no transform. For a link instance, the element is looked up
    /// by LinkElementId in the link document and paired with the instance transform. The result is
    /// null if the element is missing, the link is unloaded, or LinkElementId is invalid.
    /// </summary>
    public static BoxElement? ResolveBoundaryElement(Document doc, BoundarySegment segment) {
        var eid = segment.ElementId;
        var linkE = segment.LinkElementId;
        var e = doc.GetElement(eid);
        if (e is not RevitLinkInstance rli) return e is null ? null : new(e, null);
        var linked = linkE == ElementId.InvalidElementId
            ? null
            : rli.GetLinkDocument()?.GetElement(linkE);
        return linked is null ? null : new(linked, rli.GetTotalTransform());
    }

    /// <summary>
    /// Keeps only types that have at least one loaded instance, deduplicated by Id, and excludes
    /// nested link types.
    /// </summary>
    public static List<RevitLinkType> GetLinkTypesInUse(Document doc) =>
        [.. new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance))
                               .Cast<RevitLinkInstance>()
                               .Where(rli => rli.GetLinkDocument() != null)
                               .Select(rli => doc.GetElement(rli.GetTypeId()))
                               .OfType<RevitLinkType>()
                               .GroupBy(lt => lt.Id).Select(g => g.First())
                               .Where(lt => !lt.IsNestedLink)];

    /// <summary>
    /// Returns null when no loaded link is in use; otherwise the names are joined into a Spanish
    /// notice about the assumed base point alignment.
    /// </summary>
    public static string? BuildLinkListText(Document doc) {
        var links = GetLinkTypesInUse(doc);
        return links.Count == 0
            ? null
            : "Vínculos: "
          + string.Join(", ", links.Select(lt => lt.Name))
          + ". El punto de base del vínculo se asume coincidente en X-Y"
          + " (si se corrió Copiar/Monitorizar tras mover el vínculo, un"
          + " desplazamiento X-Y no contemplado mueve o descarta los vanos"
          + " de sus muros).";
    }

    /// <summary>
    /// Structural and architectural columns always come from the host and links; walls are appended
    /// only when includeWalls is true.
    /// </summary>
    public static List<BoxElement> CollectCandidateElements(Document doc, bool includeWalls = false) {
        var result = CollectWithLinkedElements(doc, c => c.WherePasses(new ElementMulticategoryFilter(
                                   new List<BuiltInCategory> { BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_Columns }))
                           .WhereElementIsNotElementType(), true);
        if (includeWalls) result.AddRange(CollectWithLinkedElements(doc, c => c.OfCategory(BuiltInCategory.OST_Walls)
                               .WhereElementIsNotElementType(), true));
        return result;
    }

    /// <summary>
    /// A null, non-Basic or simple type is rejected first. A name starting with "Estructural"
    /// accepts the type. Otherwise, some layer's material must be in the materials category and
    /// have "estructural" in its name.
    /// </summary>
    private static bool IsCandidateWallType(WallType? wallType) {
        if (wallType is null || wallType.Kind != WallKind.Basic || IsSimpleWallType(wallType)) return false;
        if (wallType.Name.StartsWith("Estructural", StringComparison.OrdinalIgnoreCase))
            return true;
        var cs = wallType.GetCompoundStructure();
        return cs != null && cs.GetLayers().Any(l =>
            wallType.Document.GetElement(l.MaterialId) is Material m &&
            m.Category != null &&
            m.Category.Id.Value == (int)BuiltInCategory.OST_Materials &&
            m.Name.ToLowerInvariant().Contains("estructural"));
    }

    /// <summary>
    /// Produces one list per loop, keeping segment order. A segment whose GetCurve throws is
    /// dropped, which can leave a gap in that loop. The flag is true only for room separation lines
    /// resolved as curve elements.
    /// </summary>
    public static List<List<BoundaryCurve>> BuildBoundaryCurves(Document doc, IList<IList<BoundarySegment>> loops) {
        var result = new List<List<BoundaryCurve>>();
        foreach (var bucle in loops) {
            var ciclo = new List<BoundaryCurve>();
            foreach (var s in bucle) {
                Curve eje;
                try {
                    eje = s.GetCurve();
                } catch {
                    continue;
                }

                var t = ResolveBoundaryElement(doc, s);
                ciclo.Add(new(eje, t, t?.E is CurveElement && t.E.Category?.BuiltInCategory == BuiltInCategory.OST_RoomSeparationLines));
            }

            result.Add(ciclo);
        }

        return result;
    }

    /// <summary>
    /// Proyecta el contorno de techo al plano del cielo y lo divide contra las columnas del entorno.
    /// </summary>
    public static List<List<BoundaryCurve>>? ExtractFaceLoops(
        List<List<BoundaryCurve>> contour, List<BoxElement> columns) {
        // The contour elevation comes from the first curve's start point. An empty contour or an
        // empty column list returns null at once.
        var prim = contour.SelectMany(b => b).FirstOrDefault();
        if (prim is null || columns.Count == 0) return null;
        var zc = prim.C.GetEndPoint(0).Z;
        // The probe slab is placed a fixed offset above the contour and has a fixed thickness, so
        // column cuts are read away from the floor level.
        var altura = zc + 3.280839895013123;
        var espesor = 0.32808398950131235;
        var solidoTecho = CreateExtrusion(
            contour.Select(b => b.Select(c => c.C)), altura, altura + espesor);
        // SubtractColumns returns null when nothing was cut, so an uncut slab also yields null
        // here.
        if (solidoTecho is null || (solidoTecho = SubtractColumns(
                solidoTecho, columns, altura, altura + espesor)) is null) return null;
        var r = new List<List<BoundaryCurve>>();
        foreach (Face f in solidoTecho.Faces) {
            // Keeps only the upward-facing top face at altura + espesor.
            if (f is not PlanarFace pf || pf.FaceNormal.Z < 0.999 ||
                Math.Abs(pf.Origin.Z - (altura + espesor)) > 1e-6) continue;
            foreach (var contorno in f.GetEdgesAsCurveLoops()) {
                var curvas = contorno.Select(c => MoveCurveToElevation(c, zc)).ToList();
                // Orientation check: a point a small distance to the left of the longest curve's
                // midpoint is lifted to the face. It is expressed in the face's X and Y vectors
                // and tested with IsInside.
                var derivadas = curvas.OrderByDescending(c => c.Length).First().ComputeDerivatives(0.5, true);
                var normal = derivadas.BasisX.Normalize();
                var sonda = WithZ(derivadas.Origin + new XYZ(-normal.Y, normal.X, 0d) * 0.03280839895013123, pf.Origin.Z)
                            - pf.Origin;
                if (!f.IsInside(new(sonda.DotProduct(pf.XVector), sonda.DotProduct(pf.YVector)))) {
                    // Reversing both the list order and each curve keeps the chain connected while
                    // flipping its direction.
                    curvas.Reverse();
                    curvas = curvas.Select(c => c.CreateReversed()).ToList();
                }

                // Splitting uses the slab's mid height for crossing tests.
                var aristas = curvas.SelectMany(c => SplitCurveAroundColumns(c, contour, columns, altura + espesor / 2)).ToList();
                if (aristas.Count > 0) r.Add(aristas);
            }
        }

        return r.Count > 0 ? r : null;
    }

    /// <summary>
    /// Recorta todas las haces contra las caras de cualquier columna dentro del techo.
    /// </summary>
    public static List<List<CurveLoop>>? CarveOpenings(
        List<List<CurveLoop>> loopGroups, List<BoxElement> columns, double bottom, double top, double elevation) {
        // A group whose extrusion fails or that no column cuts is kept unchanged. A cut group is
        // replaced by its face loops at elevation and may become several groups.
        var res = new List<List<CurveLoop>>();
        var any = false;
        foreach (var bucles in loopGroups) {
            var solidoTecho = CreateExtrusion(bucles, bottom, top);
            var recorte = solidoTecho is not null ? SubtractColumns(solidoTecho, columns, bottom, top) : null;
            if (recorte is null) {
                res.Add(bucles);
                continue;
            }

            res.AddRange(GetHorizontalFaceLoops(recorte, elevation));
            any = true;
        }

        // Null tells the caller that no group was cut.
        return any ? res : null;
    }

    /// <summary>
    /// Each group becomes one CurveLoop dropped to bottom and extruded upward by top - bottom.
    /// Empty groups are skipped, and any failure building loops or the solid returns null.
    /// </summary>
    private static Solid? CreateExtrusion(IEnumerable<IEnumerable<Curve>> groups, double bottom, double top) {
        try {
            var loops = new List<CurveLoop>();
            foreach (var grupo in groups) {
                var loop = new CurveLoop();
                foreach (var c in grupo)
                    loop.Append(MoveCurveToElevation(c, bottom));

                if (loop.Any()) loops.Add(loop);
            }

            return loops.Count == 0 ? null : GeometryCreationUtilities.CreateExtrusionGeometry(loops, XYZ.BasisZ, top - bottom);
        } catch {
            return null;
        }
    }

    private static Solid? SubtractColumns(Solid sector, List<BoxElement> columns, double bottom, double top) {
        var caja = sector.GetBoundingBox();
        // The solid's box is local to its transform, so both corners are mapped to model
        // coordinates before comparing with column boxes.
        var min = caja.Transform.OfPoint(caja.Min);
        var max = caja.Transform.OfPoint(caja.Max);
        // The minimum overlap volume scales with slab thickness; smaller intersections are treated
        // as grazing contact and ignored.
        var tolMinimo = 0.005381955208354861 * (top - bottom);
        var cambio = false;
        foreach (var element in columns) {
            var bb = element.Caja;
            if (bb == null) continue;
            if (
                bb.Max.X < min.X || bb.Min.X > max.X ||
                bb.Max.Y < min.Y || bb.Min.Y > max.Y ||
                bb.Max.Z < bottom || bb.Min.Z > top)
                continue;
            foreach (var s in element.Solidos) {
                try {
                    // Each overlapping solid is subtracted in turn, so later subtractions act on
                    // the already cut sector. A failing boolean skips just that solid.
                    if (BooleanOperationsUtils.ExecuteBooleanOperation(
                            sector, s, BooleanOperationsType.Intersect)
                        .Volume < tolMinimo) continue;
                    sector = BooleanOperationsUtils.ExecuteBooleanOperation(
                        sector, s, BooleanOperationsType.Difference);
                    cambio = true;
                } catch (Exception) {
                }
            }
        }

        return cambio ? sector : null;
    }

    /// <summary>
    /// Non-line curves stay whole. They copy Anf and Sep from a contour Line within Tol of
    /// their midpoint; failing that, they use FindFirstCrossingType and false.
    /// </summary>
    private static IEnumerable<BoundaryCurve> SplitCurveAroundColumns(Curve curve, List<List<BoundaryCurve>> contour, List<BoxElement> columns, double zMedio) {
        if (curve is not Line) {
            var m = curve.Evaluate(0.5, true);
            var t = contour.SelectMany(b => b).FirstOrDefault(e =>
                e.C is Line && e.C.Distance(m) < Tol);
            return [new(curve, t?.Anf ?? FindFirstCrossingType(curve, columns, zMedio),
                                    t?.Sep ?? false)];
        }
        var p = curve.GetEndPoint(0);
        var u = (curve.GetEndPoint(1) - p).Normalize();
        var largo = curve.Length;
        var claros = new List<(double, double, BoundaryCurve)>();
        foreach (var e in contour.SelectMany(b => b)) {
            // Only contour lines with both endpoints within Tol of the infinite line through
            // the curve count as coinciding.
            if (e.C is not Line || DistanceFromLine(e.C.GetEndPoint(0)) > Tol || DistanceFromLine(e.C.GetEndPoint(1)) > Tol) continue;
            var a1 = (e.C.GetEndPoint(0) - p).DotProduct(u);
            var b1 = (e.C.GetEndPoint(1) - p).DotProduct(u);
            // The projected interval is clipped to the curve, e.g. (-2,4) on length 10 becomes
            // (0,4).
            var a2 = Math.Max(0, Math.Min(a1, b1));
            var b2 = Math.Min(largo, Math.Max(a1, b1));
            if (b2 - a2 > Tol) claros.Add((a2, b2, e));
        }

        var res = new List<BoundaryCurve>();
        var pos = 0.0;
        // Sweep in order: gaps become new segments, and covered parts keep the contour's Anf and
        // Sep. Example on length 10 with (0,4) and (6,10): (0,4) from the contour, (4,6) new,
        // (6,10) from the contour.
        foreach (var (a, b, e) in claros.OrderBy(c => c.Item1)) {
            // An interval ending within Tol of pos adds nothing; a partial overlap starts at
            // pos.
            if (b <= pos + Tol) continue;
            if (a > pos + Tol) AddSegment(pos, a);
            res.Add(new(Line.CreateBound(p + u * Math.Max(pos, a), p + u * b),
                                       e.Anf, e.Sep));
            pos = b;
        }

        if (largo > pos + Tol) AddSegment(pos, largo);
        return res;

        double DistanceFromLine(XYZ point) {
            var d = point - p;
            // Distance from the infinite line: the part of d perpendicular to u.
            return (d - u * d.DotProduct(u)).GetLength();
        }

        void AddSegment(double a, double b) {
            var tramo = Line.CreateBound(p + u * a, p + u * b);
            res.Add(new(tramo, FindFirstCrossingType(tramo, columns, zMedio), false));
        }
    }
}
