// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.DB
{
    public class AppearanceAssetElement : Element
    {
        private Asset _asset;

        public Asset GetRenderingAsset() => _asset;
        public AppearanceAssetElement Duplicate(string name) => Document.Add(new AppearanceAssetElement { Name = name, _asset = _asset });
        public static AppearanceAssetElement Create(Document document, string name, Asset asset) => document.Add(new AppearanceAssetElement { Name = name, _asset = asset });
    }
}
