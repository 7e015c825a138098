/*
 * Plain data record for one bar splice: its world position and directions, the cross range it
 * covers, the two bar ids as long values and the room on each side.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace MelteLor;

// 搭接信息记录同一根钢筋跨接处的两段中心线和相邻间距，供钢筋标注显示。
public sealed class SlabJoint
{
    public required Autodesk.Revit.DB.XYZ Point { get; set; }
    public required Autodesk.Revit.DB.XYZ SpanDirection { get; set; }
    public required Autodesk.Revit.DB.XYZ CrossDirection { get; set; }
    public required double CrossFrom { get; set; }
    public required double CrossTo { get; set; }
    public required long Before { get; set; }
    public required long After { get; set; }
    public required double RoomBefore { get; set; }
    public required double RoomAfter { get; set; }
    public string Label { get; set; }
}
