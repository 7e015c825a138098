// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class Family : Element
    {
        public Category FamilyCategory { get; set; }
        public bool IsEditable => true;
        public bool IsInPlace { get; set; }
        /// <summary>The types of this family that its document holds.</summary>
        public ISet<ElementId> GetFamilySymbolIds()
            => new SortedSet<ElementId>(Document?.Elements.OfType<FamilySymbol>().Where(s => s.Family == this).Select(s => s.Id) ?? Enumerable.Empty<ElementId>());
        public Structure.StructuralMaterialType StructuralMaterialType { get; set; }
        public FamilyPlacementType FamilyPlacementType { get; set; } = FamilyPlacementType.OneLevelBased;
    }
}
