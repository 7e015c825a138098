// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.Visual
{
    /// <summary>Edits the asset of an appearance element in place; Cancel keeps the edits too (plain stand-in).</summary>
    public class AppearanceAssetEditScope : IDisposable
    {
        private readonly Document _doc;
        public AppearanceAssetEditScope(Document document) { _doc = document; }
        public Asset Start(ElementId assetElementId) => (_doc.GetElement(assetElementId) as AppearanceAssetElement)?.GetRenderingAsset() ?? new Asset();
        public void Commit(bool updateRenderingAssets) { }
        public void Cancel() { }
        public void Dispose() { }
    }
}
