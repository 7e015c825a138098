// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class FamilyInstance : Element
    {
        public FamilySymbol Symbol { get; set; }
        public Structure.StructuralType StructuralType { get; set; }
        public Structure.StructuralMaterialType StructuralMaterialType => Symbol?.Family?.StructuralMaterialType ?? Structure.StructuralMaterialType.Undefined;
        public Element Host { get; set; }
    }
}
