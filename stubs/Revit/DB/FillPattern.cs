// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class FillPattern
    {
        public bool IsSolidFill { get; set; }
        public FillPatternTarget Target { get; set; }
    }
}
