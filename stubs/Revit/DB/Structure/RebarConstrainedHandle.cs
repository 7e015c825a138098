// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.Structure
{
    public class RebarConstrainedHandle
    {
        public RebarHandleType HandleType { get; set; }

        public RebarHandleType GetHandleType() => HandleType;
    }
}
