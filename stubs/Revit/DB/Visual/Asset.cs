// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.Visual
{
    /// <summary>A rendering asset: a named list of properties.</summary>
    public class Asset : AssetProperty
    {
        public List<AssetProperty> Propiedades { get; } = new();
        public int Size => Propiedades.Count;
        public AssetProperty Get(int index) => Propiedades[index];
        public AssetProperty FindByName(string name) => Propiedades.FirstOrDefault(p => p.Name == name);
    }
}
