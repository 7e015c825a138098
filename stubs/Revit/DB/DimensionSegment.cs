// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class DimensionSegment
    {
        public XYZ Origin { get; set; }
        public double? Value { get; set; }
        public XYZ TextPosition { get; set; }
    }
}
