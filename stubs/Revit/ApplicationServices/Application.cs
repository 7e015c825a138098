// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        public string VersionNumber { get; set; } = "2025";
        public double ShortCurveTolerance => 0.00256026455729167;
        public IDictionary<string, string> LibraryPaths { get; set; } = new Dictionary<string, string>();
        public IDictionary<string, string> GetLibraryPaths() => LibraryPaths;
    }
}
