// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class FamilyInstance : Element
    {
        public FamilySymbol Symbol { get; set; }
        public Element SuperComponent { get; set; }
        /// <summary>Stand-in only: the instance's placement.</summary>
        public Transform Transform { get; set; } = Transform.Identity;
        public Transform GetTransform() => Transform;
    }
}
