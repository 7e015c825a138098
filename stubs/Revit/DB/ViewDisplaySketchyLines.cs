// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class ViewDisplaySketchyLines
    {
        public bool EnableSketchyLines { get; set; }
        public int Jitter { get; set; }
        public int Extension { get; set; }
    }
}
