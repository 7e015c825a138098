// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class FillPattern : IDisposable
    {
        public FillPattern(string name, FillPatternTarget target, FillPatternHostOrientation hostOrientation, double angle, double spacing)
        { Name = name; Target = target; HostOrientation = hostOrientation; Angle = angle; Spacing = spacing; }
        public string Name { get; set; }
        public FillPatternTarget Target { get; set; }
        public FillPatternHostOrientation HostOrientation { get; set; }
        public double Angle { get; set; }
        public double Spacing { get; set; }
        public bool IsSolidFill { get; set; }
        public void Dispose() { }
    }
}
