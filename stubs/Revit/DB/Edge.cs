// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class Edge : GeometryObject
    {
        public Edge(XYZ start, XYZ end) { _start = start; _end = end; }
        private readonly XYZ _start, _end;
        public IList<XYZ> Tessellate() => new List<XYZ> { _start, _end };
    }
}
