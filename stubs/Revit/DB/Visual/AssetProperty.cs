// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.Visual
{
    public class AssetProperty
    {
        public string Name { get; set; } = "";
        public int NumberOfConnectedProperties { get; protected set; }
        public void RemoveConnectedAsset() => NumberOfConnectedProperties = 0;
        public bool IsEditable() => true;
    }
}
