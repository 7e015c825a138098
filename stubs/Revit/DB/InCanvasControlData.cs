// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class InCanvasControlData
    {
        public InCanvasControlData(string imagePath, XYZ position) { ImagePath = imagePath; Position = position; }
        public string ImagePath { get; }
        public XYZ Position { get; }
    }
}
