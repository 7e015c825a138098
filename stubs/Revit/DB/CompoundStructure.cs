// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>Layers of a host type, each with a width (feet) and a material.</summary>
    public class CompoundStructure
    {
        private readonly List<(double Ancho, ElementId Material)> _capas = new();

        /// <summary>Stand-in only: builds a structure from its layers.</summary>
        public CompoundStructure(params (double Ancho, ElementId Material)[] capas) { _capas.AddRange(capas); }
        internal CompoundStructure Copia() => new CompoundStructure(_capas.ToArray());

        public int LayerCount => _capas.Count;
        public double GetWidth() => _capas.Sum(c => c.Ancho);
        public double GetLayerWidth(int layerIdx) => _capas[layerIdx].Ancho;
        public void SetLayerWidth(int layerIdx, double width) => _capas[layerIdx] = (width, _capas[layerIdx].Material);
        public ElementId GetMaterialId(int layerIdx) => _capas[layerIdx].Material;
        public void SetMaterialId(int layerIdx, ElementId materialId) => _capas[layerIdx] = (_capas[layerIdx].Ancho, materialId);
    }
}
