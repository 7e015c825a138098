// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class FamilySymbol : ElementType
    {
        public Family Family { get; set; }
        public override string FamilyName => Family?.Name ?? base.FamilyName;
        public bool IsActive { get; private set; }
        public void Activate() => IsActive = true;
        protected override void CopyTypeData(ElementType copy) => ((FamilySymbol)copy).Family = Family;
    }
}
