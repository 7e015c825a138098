// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class Material : Element
    {
        public Color Color { get; set; }
        public bool UseRenderAppearanceForShading { get; set; }
        public string MaterialClass { get; set; } = "";

        /// <summary>
        /// Any name is accepted here, repeated ones too, while Revit throws an ArgumentException
        /// when another material already uses the name.
        /// </summary>
        public static ElementId Create(Document document, string name) => document.Add(new Material { Name = name }).Id;
        public ElementId StructuralAssetId { get; set; } = ElementId.InvalidElementId;
        public ElementId AppearanceAssetId { get; set; } = ElementId.InvalidElementId;
        public string MaterialCategory { get; set; } = "";
        public int Shininess { get; set; }
        public ElementId CutForegroundPatternId { get; set; } = ElementId.InvalidElementId;
        public Color CutForegroundPatternColor { get; set; } = new Color(0, 0, 0);
        public ElementId CutBackgroundPatternId { get; set; } = ElementId.InvalidElementId;
        public Color CutBackgroundPatternColor { get; set; } = new Color(255, 255, 255);
        public int Transparency { get; set; }
        public int Smoothness { get; set; }
    }
}
