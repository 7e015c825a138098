// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class FamilyInstance : Element
    {
        public Transform Transform { get; set; } = Transform.Identity;
        public Transform GetTransform() => Transform;
        public FamilySymbol Symbol => Document?.GetElement(GetTypeId()) as FamilySymbol;
    }
}
