// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Holds layers in two separate lists: GetLayers, SetLayers, GetWidth and the core indices use
    /// one, while LayerCount and the per-index width and material methods use the other.
    /// </summary>
    public class CompoundStructure
    {
        private List<CompoundStructureLayer> _layers = new();
        public int StructuralMaterialIndex { get; set; }

        public static CompoundStructure CreateSingleLayerCompoundStructure(MaterialFunctionAssignment layerFunction, double width, ElementId materialId)
        {
            var cs = new CompoundStructure();
            cs._layers.Add(new CompoundStructureLayer(width, layerFunction, materialId));
            return cs;
        }

        public void SetLayers(IList<CompoundStructureLayer> layers) => _layers = layers.ToList();
        public IList<CompoundStructureLayer> GetLayers() => _layers.ToList();
        public double GetWidth() => _layers.Sum(l => l.Width);
            public List<CompoundStructureLayer> Layers { get; } = new();
        private readonly List<(double Ancho, ElementId Material)> _capas = new();

        /// <summary>Stand-in only: builds a structure from its layers.</summary>
        public CompoundStructure(params (double Ancho, ElementId Material)[] capas) { _capas.AddRange(capas); }
        internal CompoundStructure Copia() => new CompoundStructure(_capas.ToArray())
        {
            _layers = _layers.Select(l => new CompoundStructureLayer(l.Width, l.Function, l.MaterialId)).ToList(),
            StructuralMaterialIndex = StructuralMaterialIndex,
        };

        /// <summary>
        /// In this stub, a structure from CreateSingleLayerCompoundStructure gives LayerCount 0,
        /// unlike Revit, where LayerCount matches GetLayers.
        /// </summary>
        public int LayerCount => _capas.Count;
        public double GetLayerWidth(int layerIdx) => _capas[layerIdx].Ancho;
        public void SetLayerWidth(int layerIdx, double width) => _capas[layerIdx] = (width, _capas[layerIdx].Material);
        public ElementId GetMaterialId(int layerIdx) => _capas[layerIdx].Material;
        public void SetMaterialId(int layerIdx, ElementId materialId) => _capas[layerIdx] = (_capas[layerIdx].Ancho, materialId);
        public EndCapCondition EndCap { get; set; }
        public bool IsVerticallyCompound { get; set; }
        public int VariableLayerIndex { get; set; } = -1;
        /// <summary>The core: the structure layers (all layers when none is marked structure).</summary>
        public int GetFirstCoreLayerIndex() { int i = _layers.FindIndex(l => l.Function == MaterialFunctionAssignment.Structure); return i < 0 ? 0 : i; }
        public int GetLastCoreLayerIndex() { int i = _layers.FindLastIndex(l => l.Function == MaterialFunctionAssignment.Structure); return i < 0 ? _layers.Count - 1 : i; }
    }
}
