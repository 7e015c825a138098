// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class CompoundStructure
    {
        public List<CompoundStructureLayer> Layers { get; } = new();
        public IList<CompoundStructureLayer> GetLayers() => Layers.ToList();
        public int StructuralMaterialIndex { get; set; } = -1;
    }
}
