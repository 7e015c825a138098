// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public static class GeometryCreationUtilities
    {
        /// <summary>A prism from the first (outer) loop; inner loops are not cut (stand-in).</summary>
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist) =>
            new Solid(profileLoops[0], extrusionDir, extrusionDist);

        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist, SolidOptions options) =>
            CreateExtrusionGeometry(profileLoops, extrusionDir, extrusionDist);
    }
}
