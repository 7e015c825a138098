/*
 * Reads a column's largest solid, takes its largest near-horizontal planar face, and projects that
 * face's edge loops into the column's local XY plane. In both methods the outer loop is the one
 * with the largest bounding box. TryRead tessellates that loop into points, drops collinear
 * vertices and returns them counter-clockwise. TryReadCircle instead checks the loop's curves
 * directly and gives a center and radius only when all of them are arcs that agree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace MelteLor;

/// <summary>
/// 柱幾何輪廓與圓形判定。
/// 從 Revit Solid 取底面外輪廓與圓形半徑；座標一律在柱 local 平面。
/// </summary>
public static class ColumnSectionOutline
{
    // 共線判定公差：三點叉積絕對值不大於此值的中間頂點視為冗餘。
    private static readonly double Collinear = Units.CmToFeet(0.05);

    // 圓形判定數值公差（內部單位 feet）。
    private static readonly double CircleTolerance = Units.MmToFeet(1.0);
    /// <summary>
    /// Threshold for discarding near-zero-volume solids and for deciding that one face area really
    /// exceeds another.
    /// </summary>
    private const double Tolerance = 1e-9;

    /// <summary>取最大的水平平面面，把各邊線環投到柱 local 座標系的 XY；
    /// 外框面積最大的環為外輪廓，剔除共線頂點後統一為逆時針。</summary>
    public static IReadOnlyList<SectionPoint>? TryRead(Element column, ColumnGeometry geometry, out string reason)
    {
        // Stays empty on success; each failure path sets a message and returns null.
        reason = string.Empty;
        if (column == null || geometry == null) { reason = "缺少柱元素或尚未解算幾何。"; return null; }

        Solid solid = GetBestSolid(column);
        if (solid == null) { reason = "柱子幾何中找不到可用的實體。"; return null; }

        PlanarFace base_ = GetFlatPlanarFace(solid);
        if (base_ == null) { reason = "底面不是平面或缺少面幾何（不可直接轉換）。"; return null; }

        Transform local = geometry.LocalSystem;
        var loops = base_.GetEdgesAsCurveLoops()
            .Select(l => LoopToPoints(l, local))
            .Where(p => p.Count >= 3)
            .ToList();
        if (loops.Count == 0) { reason = "底面外輪廓無法展開成平面點集（不可直接轉換）。"; return null; }

        // 外環 = 外框面積最大者（其餘環視為開孔）。
        List<SectionPoint> outer = loops.OrderByDescending(BoundingArea).First();
        outer = Normalize(outer);
        if (outer.Count < 3) { reason = "外輪廓頂點數不足 3（不可直接轉換）。"; return null; }

        return WalkLoop(outer);
    }

    /// <summary>圓形判定：外環全由同圓心、同半徑（公差內）的圓弧組成時，
    /// 回傳圓心（柱 local 座標）與半徑。</summary>
    public static bool TryReadCircle(Element column, Transform local, out double centerU, out double centerV, out double radius)
    {
        centerU = centerV = radius = 0.0;
        if (column == null || local == null) return false;
        Solid solid = GetBestSolid(column);
        PlanarFace base_ = solid == null ? null : GetFlatPlanarFace(solid);
        if (base_ == null) return false;

        // 外框面積最大的環視為外環，其餘環為開孔。
        CurveLoop outer = null;
        double best = -1.0;
        foreach (CurveLoop l in base_.GetEdgesAsCurveLoops())
        {
            List<SectionPoint> pts = LoopToPoints(l, local);
            if (pts.Count < 3) continue;
            double area = BoundingArea(pts);
            if (area > best) { best = area; outer = l; }
        }
        if (outer == null) return false;

        bool first = true;
        double centerX = 0.0, centerY = 0.0, r = 0.0;
        foreach (Curve c in outer)
        {
            // Any curve that is not an arc, such as a straight edge of a rounded rectangle, means
            // the section is not a circle.
            if (!(c is Arc arc)) return false;
            XYZ cen = arc.Center - local.Origin;
            double x = cen.DotProduct(local.BasisX);
            double y = cen.DotProduct(local.BasisY);
            // The first arc sets the reference center and radius; every later arc must match both
            // within CircleTolerance.
            if (first) { centerX = x; centerY = y; r = arc.Radius; first = false; }
            else
            {
                if (Math.Abs(arc.Radius - r) > CircleTolerance) return false;
                double dx = x - centerX;
                double dy = y - centerY;
                if (Math.Sqrt((dx * dx) + (dy * dy)) > CircleTolerance) return false;
            }
        }
        // If first is still true, the loop had no curves; a radius within tolerance of zero is
        // also rejected.
        if (first || r <= CircleTolerance) return false;
        centerU = centerX;
        centerV = centerY;
        radius = r;
        return true;
    }

    private static Solid? GetBestSolid(Element c)
    {
        // 包含子幾何元件；僅取正體積實體中體積最大者。
        var options = new Options
        {
            ComputeReferences = false,
            DetailLevel = ViewDetailLevel.Fine,
            IncludeNonVisibleObjects = false,
        };
        var geometry = c.get_Geometry(options);
        if (geometry == null) return null;
        Solid best = null;
        foreach (Solid s in SolidsOf(geometry))
        {
            // Keeps the largest-volume solid; SolidsOf has already dropped near-zero ones.
            if (best == null || s.Volume > best.Volume)
                best = s;
        }
        return best;
    }

    private static IEnumerable<Solid> SolidsOf(GeometryElement geometry)
    {
        foreach (GeometryObject obj in geometry)
        {
            if (obj is Solid s && s.Volume > Tolerance)
                yield return s;
            else if (obj is GeometryInstance instance)
            {
                // Recurses into instance geometry so that solids nested in instances are also
                // considered.
                foreach (Solid inner in SolidsOf(instance.GetInstanceGeometry()))
                    yield return inner;
            }
        }
    }

    private static PlanarFace? GetFlatPlanarFace(Solid solid)
    {
        PlanarFace best = null;
        foreach (Face f in solid.Faces)
        {
            // An absolute Z of at least 0.99 keeps faces whose normal is within about 8 degrees of
            // vertical, facing either up or down.
            if (!(f is PlanarFace pf) || Math.Abs(pf.FaceNormal.Z) < 0.99) continue;
            // Requires a margin above the current best area, so among equal-area faces the first
            // one found is kept.
            if (best == null || pf.Area > best.Area + Tolerance) best = pf;
        }
        return best;
    }

    private static List<SectionPoint> LoopToPoints(CurveLoop loop, Transform local)
    {
        var points = new List<SectionPoint>();
        foreach (Curve c in loop)
        {
            IList<XYZ> tess = c.Tessellate();
            // The last tessellated point of each curve is skipped because it is the start of the
            // next curve in the loop, which avoids duplicate vertices.
            for (int i = 0; i < tess.Count - 1; i++)
            {
                XYZ local_ = tess[i] - local.Origin;
                // Projects the offset from the local origin onto BasisX and BasisY; the component
                // along the local Z axis is dropped.
                points.Add(new SectionPoint(local_.DotProduct(local.BasisX), local_.DotProduct(local.BasisY)));
            }
        }
        return points;
    }

    private static double BoundingArea(List<SectionPoint> p)
    {
        // Uses bounding-box area, not polygon area; an opening lies inside the outer loop, so its
        // box is smaller.
        return (p.Max(q => q.U) - p.Min(q => q.U)) * (p.Max(q => q.V) - p.Min(q => q.V));
    }

    /// <summary>剔除共線冗餘頂點；剩餘不足 3 點時回傳原點集。</summary>
    private static List<SectionPoint> Normalize(List<SectionPoint> points)
    {
        var outer = new List<SectionPoint>();
        for (int i = 0; i < points.Count; i++)
        {
            SectionPoint a = points[(i - 1 + points.Count) % points.Count];
            SectionPoint b = points[i];
            SectionPoint c = points[(i + 1) % points.Count];
            // Gives twice the area of triangle a, b, c. For a=(0,0), b=(1,0), c=(2,0) it is 0, so
            // b is dropped. Each vertex is tested against its original neighbours, not against
            // vertices already kept.
            double area = Math.Abs((b.U - a.U) * (c.V - a.V) - (b.V - a.V) * (c.U - a.U));
            if (area > Collinear) outer.Add(b);
        }
        return outer.Count >= 3 ? outer : points;
    }

    private static List<SectionPoint> WalkLoop(List<SectionPoint> points)
    {
        double area = 0.0;
        for (int i = 0; i < points.Count; i++)
        {
            SectionPoint a = points[i];
            SectionPoint b = points[(i + 1) % points.Count];
            // Shoelace sum, which is twice the signed area. For (0,0),(1,0),(1,1) it totals 1,
            // which is positive, so the order is already counter-clockwise and is left unchanged.
            area += (a.U * b.V) - (b.U * a.V);
        }
        // 統一為逆時針（就地反轉）。
        if (area < 0.0) points.Reverse();
        return points;
    }
}
