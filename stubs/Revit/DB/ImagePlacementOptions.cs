// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class ImagePlacementOptions : IDisposable
    {
        public ImagePlacementOptions(XYZ location, BoxPlacement alignment) { Location = location; PlacementPoint = alignment; }
        public XYZ Location { get; }
        public BoxPlacement PlacementPoint { get; }
        public void Dispose() { }
    }
}
