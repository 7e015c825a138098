// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class WallType : HostObjAttributes
    {
        public WallKind Kind { get; set; } = WallKind.Basic;
        public double Width { get; set; }
        private CompoundStructure _estructura;
        public CompoundStructure GetCompoundStructure() => _estructura;
        public void SetCompoundStructure(CompoundStructure structure) { _estructura = structure; Width = structure.GetWidth(); }
        public CompoundStructure CompoundStructure { get; set; }
    }
}
