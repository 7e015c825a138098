// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class FamilyInstance : Element
    {
        public Element Host { get; set; }
        public FamilySymbol Symbol => Document?.GetElement(GetTypeId()) as FamilySymbol;
        public ElementId StructuralMaterialId { get; set; } = ElementId.InvalidElementId;
        public Structure.StructuralMaterialType StructuralMaterialType { get; set; }
        public MEPModel MEPModel { get; set; }
        public Structure.StructuralType StructuralType { get; set; }
    }
}
