// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class OverrideGraphicSettings
    {
        public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        /// <summary>
        /// Unset colors here stay null, while Revit returns an invalid Color whose IsValid is
        /// false, so code that calls IsValid on an unset color gets a null reference on this stub.
        /// </summary>
        public Color SurfaceForegroundPatternColor { get; private set; }
        public ElementId CutForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public Color CutForegroundPatternColor { get; private set; }
        public Color ProjectionLineColor { get; private set; }

        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) { SurfaceForegroundPatternId = id; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { SurfaceForegroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternId(ElementId id) { CutForegroundPatternId = id; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternColor(Color color) { CutForegroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetProjectionLineColor(Color color) { ProjectionLineColor = color; return this; }
        public int ProjectionLineWeight { get; private set; } = -1;
        public OverrideGraphicSettings SetProjectionLineWeight(int weight) { ProjectionLineWeight = weight; return this; }
        public bool Halftone { get; private set; }
        public bool IsCutForegroundPatternVisible { get; private set; } = true;
        public Color CutLineColor { get; private set; }
        public OverrideGraphicSettings SetHalftone(bool halftone) { Halftone = halftone; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternVisible(bool fillPatternVisible) { IsCutForegroundPatternVisible = fillPatternVisible; return this; }
        public OverrideGraphicSettings SetCutLineColor(Color color) { CutLineColor = color; return this; }
    }
}
