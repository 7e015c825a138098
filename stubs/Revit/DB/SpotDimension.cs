// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class SpotDimension : Dimension
    {
        public string Prefix { get; set; } = "";
        public Reference Referencia { get; set; }
        public XYZ Punto { get; set; }
    }
}
