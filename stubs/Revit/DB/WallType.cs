// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class WallType : HostObjAttributes
    {
        public WallKind Kind { get; set; } = WallKind.Basic;
        public double Width { get; set; }
        public override void SetCompoundStructure(CompoundStructure structure) { base.SetCompoundStructure(structure); Width = structure.GetWidth(); }
        protected override void CopyTypeData(ElementType copy) { base.CopyTypeData(copy); ((WallType)copy).Kind = Kind; }
    }
}
