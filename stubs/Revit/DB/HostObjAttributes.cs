// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>Type of walls, floors and roofs: it holds their layers.</summary>
    public class HostObjAttributes : ElementType
    {
        private CompoundStructure _estructura;

        public CompoundStructure GetCompoundStructure() => _estructura;
        public void SetCompoundStructure(CompoundStructure structure) => _estructura = structure;

        protected override void CopyTypeData(ElementType copy) => ((HostObjAttributes)copy)._estructura = _estructura;
    }
}
