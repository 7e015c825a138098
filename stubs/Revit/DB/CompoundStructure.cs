// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class CompoundStructure
    {
        private readonly List<(MaterialFunctionAssignment funcion, double ancho, ElementId material)> _capas = new();

        public EndCapCondition EndCap { get; set; }

        public static CompoundStructure CreateSingleLayerCompoundStructure(MaterialFunctionAssignment layerFunction, double width, ElementId materialId)
        {
            var cs = new CompoundStructure();
            cs._capas.Add((layerFunction, width, materialId));
            return cs;
        }

        public double GetWidth() => _capas.Sum(c => c.ancho);
    }
}
