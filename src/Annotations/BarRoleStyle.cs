/*
 * Maps each beam bar role to the brush for its preview marker and to a bilingual label, with a
 * generic value for any role not listed.
 */
namespace Annotations;
using MelteLor;

/// <summary>Maps bar roles to preview brushes and labels.</summary>
internal static class BarRoleStyle
{
    /// <summary>
    /// Node top and node bottom share one brush, and unlisted roles reuse the skin brush, so colour
    /// alone cannot tell those roles apart.
    /// </summary>
    public static System.Windows.Media.Brush BrushFor(BeamBarRole role) => role switch
    {
        BeamBarRole.Top => PreviewBrushes.BarCorner,
        BeamBarRole.Bottom => PreviewBrushes.Stirrup,
        BeamBarRole.Skin => PreviewBrushes.BarFace,
        BeamBarRole.NodeTop or BeamBarRole.NodeBottom => PreviewBrushes.Hook,
        BeamBarRole.SpanExtra => PreviewBrushes.SegmentCut,
        _ => PreviewBrushes.BarFace
    };

    /// <summary>
    /// Unlisted roles get the generic bar label rather than an exception.
    /// </summary>
    public static string LabelFor(BeamBarRole role) => role switch
    {
        BeamBarRole.Top => MelteLor.Localization.Text("顶筋", "Top bar"),
        BeamBarRole.Bottom => MelteLor.Localization.Text("底筋", "Bottom bar"),
        BeamBarRole.Skin => MelteLor.Localization.Text("腰筋", "Skin bar"),
        BeamBarRole.NodeTop => MelteLor.Localization.Text("节点顶筋", "Node top"),
        BeamBarRole.NodeBottom => MelteLor.Localization.Text("节点底筋", "Node bottom"),
        BeamBarRole.SpanExtra => MelteLor.Localization.Text("附加钢筋", "Extra bar"),
        _ => MelteLor.Localization.Text("钢筋", "Bar")
    };
}
