/*
 * Describes one network problem for display: a severity, a title and detail text, a model point
 * and the elements involved. Factory methods build diagnostics for unconnected gaps, crowded
 * branch points and skipped lines, and only gap diagnostics carry a gap distance.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace MelteLor
{
    public sealed class NetworkDiagnostic
    {
        public NetworkDiagnostic(DiagnosticSeverity severity, string title, string detail, XYZ point,
            IReadOnlyList<ElementId> elements = null)
        {
            Severity = severity;
            Title = title;
            Detail = detail;
            Point = point;
            // A null element list becomes an empty array, so Elements is never null.
            Elements = elements ?? Array.Empty<ElementId>();
        }

        public DiagnosticSeverity Severity { get; }
        public string Title { get; }
        public string Detail { get; }
        public XYZ Point { get; }
        public IReadOnlyList<ElementId> Elements { get; }
        public double GapMm { get; set; }
        /// <summary>
        /// Only Gap sets GapMm, so diagnostics from the other factories never report as closable,
        /// and neither does a gap of exactly zero.
        /// </summary>
        public bool ClosableByTolerance => GapMm > 0;
        /// <summary>
        /// Each coordinate goes through Units.FeetToMm and is then divided by 1000 and printed with
        /// up to three decimals; a converted value of 1500 shows as 1.5 m.
        /// </summary>
        public string Location =>
            $"X={Units.FeetToMm(Point.X)/1000.0:0.###} m, Y={Units.FeetToMm(Point.Y)/1000.0:0.###} m, Z={Units.FeetToMm(Point.Z)/1000.0:0.###} m";
        /// <summary>
        /// Any severity other than Error or Warning gets the third label.
        /// </summary>
        public string Mark => Severity == DiagnosticSeverity.Error ? "错误" :
            Severity == DiagnosticSeverity.Warning ? "警告" : "提示";
        public override string ToString() => Title + " — " + Location;

        /// <summary>
        /// The gap is converted once for the title and again for GapMm, so both show the same
        /// millimetre value.
        /// </summary>
        public static NetworkDiagnostic Gap(XYZ point, double gap, ElementId first, ElementId second) =>
            new NetworkDiagnostic(DiagnosticSeverity.Error,
                string.Format("前后段 end 距离 {0} mm，未接上", Units.FeetToMm(gap)),
                "相邻线段没有在字面声明的连接容差内接在同一点。",
                point, new[] { first, second }) { GapMm = Units.FeetToMm(gap) };
        public static NetworkDiagnostic Crowded(XYZ point, int count, IReadOnlyList<ElementId> elements) =>
            new NetworkDiagnostic(DiagnosticSeverity.Error,
                string.Format("{0} 条管端挤在同一个自动分岔分组点，已停止生成点阀件", count),
                "相近但不同的 X/Y/Z 没有合并；这是为了防止坐标精度导致静默连接。",
                point, elements);
        public static NetworkDiagnostic Unusable(XYZ point, ElementId line, string reason) =>
            new NetworkDiagnostic(DiagnosticSeverity.Warning, "跳过无效线段",
                reason, point, new[] { line });
    }
}
