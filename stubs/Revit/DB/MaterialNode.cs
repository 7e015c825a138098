// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class MaterialNode
    {
        public Color Color { get; set; }
        public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;
        public string NodeName { get; set; } = "";
        public int Smoothness { get; set; }
        public double Transparency { get; set; }
    }
}
