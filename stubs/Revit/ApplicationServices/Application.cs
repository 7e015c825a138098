// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        public string VersionNumber { get; set; } = "2025";
        public double ShortCurveTolerance => 0.00256026455729167;
        /// <summary>Stand-in only: the library assets the application offers.</summary>
        public List<Autodesk.Revit.DB.Visual.Asset> Assets { get; } = new();
        public IList<Autodesk.Revit.DB.Visual.Asset> GetAssets(Autodesk.Revit.DB.Visual.AssetType assetType) => Assets;
    }
}
