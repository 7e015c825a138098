// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class FillPatternElement : Element
    {
        public FillPattern Pattern { get; set; } = new FillPattern();
        public FillPattern GetFillPattern() => Pattern;
    }
}
