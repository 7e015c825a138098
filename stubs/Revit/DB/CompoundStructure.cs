// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class CompoundStructure
    {
        private List<CompoundStructureLayer> _layers = new();
        public static CompoundStructure CreateSingleLayerCompoundStructure(MaterialFunctionAssignment function, double width, ElementId materialId) { var cs = new CompoundStructure(); cs.SetLayers(new List<CompoundStructureLayer> { new CompoundStructureLayer(width, function, materialId) }); return cs; }
        public bool EndCap { get; set; }
        public int LayerCount => _layers.Count;
        public int StructuralMaterialIndex { get; set; }
        public IList<CompoundStructureLayer> GetLayers() => _layers.ToList();
        public void SetLayers(IList<CompoundStructureLayer> layers) => _layers = layers.ToList();
        public double GetWidth() => _layers.Sum(l => l.Width);
    }
}
