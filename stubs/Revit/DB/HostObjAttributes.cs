// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class HostObjAttributes : ElementType
    {
        public CompoundStructure GetCompoundStructure() => (this as WallType)?.GetCompoundStructure() ?? (this as FloorType)?.GetCompoundStructure();
    }
}
