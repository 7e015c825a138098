// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class Dimension : Element
    {
        public ReferenceArray References { get; internal set; }
        public Line Line { get; internal set; }
        public FamilyParameter FamilyLabel { get; set; }
        public bool IsLocked { get; set; }
    }
}
