// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public static class GeometryCreationUtilities
    {
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist)
            => Solid.Prism(profileLoops[0].Select(c => c.GetEndPoint(0)).ToList(), extrusionDir.Normalize() * extrusionDist);
    }
}
