// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class Edge : GeometryObject
    {
        public Edge(Curve curve) { Curve = curve; }

        public Curve Curve { get; }

        public Curve AsCurveFollowingFace(Face faceForDirection) => Curve;
    }
}
