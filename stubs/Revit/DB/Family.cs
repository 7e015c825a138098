// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class Family : Element
    {
        internal List<ElementId> SymbolIds { get; } = new();
        public Category FamilyCategory { get; set; }
        public bool IsEditable => true;
        public bool IsInPlace { get; set; }
        public ISet<ElementId> GetFamilySymbolIds() => new HashSet<ElementId>(SymbolIds);
        public Structure.StructuralMaterialType StructuralMaterialType { get; set; }
        public FamilyPlacementType FamilyPlacementType { get; set; } = FamilyPlacementType.OneLevelBased;
    }
}
