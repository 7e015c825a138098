/*
 * Wraps a Revit rebar shape, or a null placeholder, with a frozen WPF preview outline and segment
 * statistics for list display. The constructor either draws a fixed 10 by 8 rectangle for the
 * placeholder or asks BuildCombinedGeometry to tessellate the shape's browser curves, project them
 * onto the two widest axes, and report line and arc counts plus the span ratio. ShapeHint turns
 * those numbers into a summary string. EsCerrada separately tests the same browser curves for a
 * closed loop. LoadStirrupShapes builds the list with the placeholder first, then every stirrup or
 * tie shape in the document sorted by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Point = System.Windows.Point;


namespace MelteLor
{
    /// <summary>
    /// 一個鋼筋形狀的包裝器，包含用於下拉清單顯示的瀏覽器幾何資料。
    /// 呼叫者應該在建立時傳遞 null 以表示“留空”條目。
    /// </summary>
    public sealed class ShapeInfo
    {
        public ShapeInfo(RebarShape shape)
        {
            Shape = shape;
            DisplayName = shape?.Name ?? "Leave blank";
            if (shape == null)
            {
                // The placeholder values match this outline: four straight edges of a 10 by 8
                // rectangle give a ratio of 8 / 10 = 0.8, and CurvedCount stays 0.
                BrowserGeometry = BuildFallbackGeometry();
                StraightCount = 4;
                AspectRatio = 0.8;
            }
            else
            {
                // Geometry can come back null. When the curves cannot be read at all, the out
                // values stay zero and ShapeHint reads "degenerate".
                BrowserGeometry = BuildCombinedGeometry(
                    shape, out int straight, out int curved, out double aspect);
                StraightCount = straight;
                CurvedCount = curved;
                AspectRatio = aspect;
            }
        }

        public RebarShape? Shape { get; }
        public string DisplayName { get; }
        public System.Windows.Media.Geometry? BrowserGeometry { get; }
        public int StraightCount { get; }
        public int CurvedCount { get; }
        public double AspectRatio { get; }
        /// <summary>
        /// Includes curves that later yield too few tessellated points to be drawn, since counting
        /// happens before tessellation.
        /// </summary>
        public int SegmentCount => StraightCount + CurvedCount;

        /// <summary>
        /// Human-readable shape summary. Pairs the segment counts with the aspect
        /// ratio so users can tell geometrically distinct shapes apart even when
        /// named similarly.
        /// </summary>
        public string ShapeHint
        {
            get
            {
                // For 4 lines, 1 arc and a ratio of 0.5 the result is "4 lines + 1 arc · size
                // ratio 0.50". The ratio part is dropped at 0.001 or below, as for a single
                // straight bar whose second-largest span is zero.
                var parts = new System.Collections.Generic.List<string>();
                if (StraightCount > 0)
                {
                    parts.Add($"{StraightCount}{(StraightCount == 1 ? " line" : " lines")}");
                }
                if (CurvedCount > 0)
                {
                    parts.Add($"{CurvedCount}{(CurvedCount == 1 ? " arc" : " arcs")}");
                }
                var segments = parts.Count > 0 ? string.Join(" + ", parts) : "degenerate";
                return AspectRatio > 0.001
                    ? $"{segments} · size ratio {AspectRatio:F2}"
                    : segments;
            }
        }

        public override string ToString() => DisplayName;

        private static System.Windows.Media.Geometry BuildFallbackGeometry()
        {
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                // The figure is unfilled but closed, so after the polyline reaches (0, 8) it is
                // joined back to the origin to form the fourth edge.
                ctx.BeginFigure(new Point(0, 0), false, true);
                ctx.PolyLineTo(
                    new[] { new Point(10, 0), new Point(10, 8), new Point(0, 8) },
                    true, true);
            }
            // Freezing makes the geometry read-only, so it can be shared between list items and
            // used off the UI thread.
            g.Freeze();
            return g;
        }

        // 組合給定 RebarShape 的瀏覽器曲線至單一 WPF StreamGeometry。
        // 繪製平面取形狀在三個 XYZ 軸向中跨度最大的兩軸（捨去跨度最小的軸）。
        private static System.Windows.Media.Geometry? BuildCombinedGeometry(
            RebarShape shape, out int straightCount, out int curvedCount, out double aspectRatio)
        {
            // Out parameters must be assigned before every early return, so an unreadable shape
            // reports zero counts and a zero ratio.
            straightCount = 0;
            curvedCount = 0;
            aspectRatio = 0;

            IList<Curve> curves;
            try
            {
                curves = shape.GetCurvesForBrowser();
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
                return null;
            }

            if (curves == null || curves.Count == 0)
            {
                return null;
            }

            // Any curve that is not a Line, such as an arc, counts as curved. Curves skipped
            // during tessellation below are still counted here.
            foreach (var c in curves)
            {
                if (c is Line) straightCount++;
                else curvedCount++;
            }

            var tessellated = new List<List<XYZ>>();
            // Bounds start at opposite extremes so the first point processed sets both the minimum
            // and the maximum.
            double minX = double.MaxValue, maxX = double.MinValue;
            double minY = double.MaxValue, maxY = double.MinValue;
            double minZ = double.MaxValue, maxZ = double.MinValue;

            foreach (var c in curves)
            {
                var pts = c.Tessellate().ToList();
                // A curve with fewer than two points cannot form a segment, so it is left out of
                // both the drawing and the bounds.
                if (pts.Count < 2)
                {
                    continue;
                }
                tessellated.Add(pts);
                foreach (var p in pts)
                {
                    if (p.X < minX) minX = p.X;
                    if (p.X > maxX) maxX = p.X;
                    if (p.Y < minY) minY = p.Y;
                    if (p.Y > maxY) maxY = p.Y;
                    if (p.Z < minZ) minZ = p.Z;
                    if (p.Z > maxZ) maxZ = p.Z;
                }
            }

            if (tessellated.Count == 0)
            {
                return null;
            }

            // 依跨度由大到小排序；最大的兩軸成為繪製平面。
            // 形狀寬高比 = 次大跨度 / 最大跨度。
            var dims = new[]
            {
                (span: maxX - minX, idx: 0),
                (span: maxY - minY, idx: 1),
                (span: maxZ - minZ, idx: 2),
            };
            // Example: spans of X 10, Y 0 and Z 4 sort to X, Z, Y, giving a ratio of 4 / 10 = 0.4
            // with X drawn across and Z up. Array.Sort is not stable, so for equal spans the
            // winning axis is not fixed, though the ratio is unaffected.
            Array.Sort(dims, (a, b) => b.span.CompareTo(a.span));
            double depth = dims[0].span;
            double other = dims[1].span;
            // Guards the case where every point coincides, so the largest span is zero; the ratio
            // is then left at 0.
            aspectRatio = depth > 1e-9 ? other / depth : 0;

            // Orientation is chosen by axis index, not by span, so the wider axis is not
            // necessarily horizontal.
            int axisH = Math.Min(dims[0].idx, dims[1].idx);  // 繪製平面兩軸中
            int axisV = Math.Max(dims[0].idx, dims[1].idx);  // 較小索引 → 水平方向

            Point ToPoint(XYZ v) => new Point(
                GetAxisValue(v, axisH),
                -GetAxisValue(v, axisV));  // 翻轉 Y（Revit 數學 Y 中向上 → WPF Y 向下）

            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                foreach (var pts in tessellated)
                {
                    // Each curve starts its own open, unfilled figure, so consecutive curves are
                    // never joined by an extra stroke.
                    ctx.BeginFigure(ToPoint(pts[0]), isFilled: false, isClosed: false);
                    var tail = pts.Skip(1).Select(ToPoint).ToList();
                    ctx.PolyLineTo(tail, isStroked: true, isSmoothJoin: true);
                }
            }
            // Coordinates stay in model units and are not scaled or normalized here.
            geometry.Freeze();
            return geometry;
        }

        // 依索引取 XYZ 的座標分量（0 → X、1 → Y、其他 → Z）。
        internal static double GetAxisValue(XYZ v, int idx) => idx switch
        {
            0 => v.X,
            1 => v.Y,
            _ => v.Z,
        };

        /// <summary>
        /// 判斷形狀幾何是否為封閉迴圈：首條曲線起點與末條曲線終點的距離
        /// 小於所有曲線總長的 5%。曲線少於三條或讀取失敗時視為開放。
        /// </summary>
        public static bool EsCerrada(RebarShape forma)
        {
            try
            {
                var curves = forma.GetCurvesForBrowser();
                if (curves.Count < 3)
                {
                    return false;
                }
                double totalLength = curves.Sum(c => c.Length);
                // With a total length of 100, a gap of 4 counts as closed but a gap of exactly 5
                // counts as open, because the comparison is strict.
                return curves[0].GetEndPoint(0).DistanceTo(curves[curves.Count - 1].GetEndPoint(1)) < totalLength * 0.05;
            }
            catch (Exception)
            {
                // Any failure, including a null shape or a null curve list, is reported as open
                // rather than thrown.
                return false;
            }
        }

        /// <summary>
        /// 取得當前 Revit 文件中箍筋樣式（StirrupTie）的 RebarShape 元素，
        /// 依名稱排序。「留空」哨兵放在頂端。
        /// </summary>
        public static List<ShapeInfo> LoadStirrupShapes(Document doc)
        {
            // Building the null entry first keeps the placeholder at index 0 even when the
            // document has no matching shapes.
            var results = new List<ShapeInfo> { new ShapeInfo(null) };

            var collected = new List<RebarShape>();
            foreach (var el in new FilteredElementCollector(doc).OfClass(typeof(RebarShape)))
            {
                if (el is RebarShape rs)
                {
                    collected.Add(rs);
                }
            }

            // Only the StirrupTie style is kept, and names are ordered with the default
            // culture-sensitive comparer. Each ShapeInfo tessellates its shape in its constructor,
            // so every preview is built during this call.
            results.AddRange(collected
                .Where(c => c.RebarStyle == RebarStyle.StirrupTie)
                .OrderBy(c => c.Name)
                .Select(c => new ShapeInfo(c)));
            return results;
        }
    }
}
