// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class FillPattern : IDisposable
    {
        public FillPattern(string name, FillPatternTarget target, FillPatternHostOrientation orientation) { Name = name; Target = target; HostOrientation = orientation; IsSolidFill = true; }
        public FillPattern(string name, FillPatternTarget target, FillPatternHostOrientation hostOrientation, double angle, double spacing)
            : this(name, target, hostOrientation) { IsSolidFill = false; Angulo = angle; Espacios = new[] { spacing }; }
        public FillPattern(string name, FillPatternTarget target, FillPatternHostOrientation hostOrientation, double angle, double spacing1, double spacing2)
            : this(name, target, hostOrientation) { IsSolidFill = false; Angulo = angle; Espacios = new[] { spacing1, spacing2 }; }
        public string Name { get; set; }
        public FillPatternTarget Target { get; set; }
        public FillPatternHostOrientation HostOrientation { get; set; }
        public bool IsSolidFill { get; set; }
        /// <summary>Stand-in only: hatch angle (radians) and spacings (feet) of a hatch pattern.</summary>
        public double Angulo { get; }
        public double[] Espacios { get; } = Array.Empty<double>();
        public void Dispose() { }
        public double Angle => Angulo;
        public double Spacing => Espacios.FirstOrDefault();
    }
}
