// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class Dimension : Element
    {
        public ReferenceArray References { get; internal set; }
        public Line Line { get; internal set; }
        public FamilyParameter FamilyLabel { get; set; }
        public bool IsLocked { get; set; }
        public Curve Curve => Line;
        public List<DimensionSegment> Segmentos { get; } = new();
        public int NumberOfSegments => Math.Max(1, Segmentos.Count);
        public DimensionSegmentArray Segments { get { var a = new DimensionSegmentArray(); a.AddRange(Segmentos); return a; } }
        /// <summary>Stand-in: the middle of the dimension line.</summary>
        public XYZ Origin => Line == null ? null : Line.Evaluate(0.5, true);
        public double? Value => Line?.Length;
        public XYZ TextPosition { get; set; }
    }
}
