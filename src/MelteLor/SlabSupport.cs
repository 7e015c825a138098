/*
 * Describes one support strip across the slab in frame coordinates, with optional cover values and
 * element references on either side.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace MelteLor;

// 支座是一个沿跨度方向带有中心线位置的矩形带。它不一定与梁或墙相交，
// 例如梁边支撑可能只覆盖被支撑边中间的一段，这时需要同时记录支撑边长度。
public sealed class SlabSupport
{
    public required double Station { get; set; }
    public required double Width { get; set; }
    public required string Label { get; set; }
    public required bool IsEdge { get; set; }
    public double? BottomDepth { get; set; }
    public ElementId ElementBefore { get; set; }
    public ElementId ElementAfter { get; set; }
    public double? CoverBefore { get; set; }
    public double? CoverAfter { get; set; }
    public double? CrossMin { get; set; }
    public double? CrossMax { get; set; }
    /// <summary>
    /// The faces lie half a width either side of the station, e.g. station 10 and width 1 give
    /// faces at 9.5 and 10.5.
    /// </summary>
    public double FaceBefore => Station - Width / 2;
    public double FaceAfter => Station + Width / 2;
}
