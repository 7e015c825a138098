// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public static class GeometryCreationUtilities
    {
        /// <summary>Extrusion of the loops' plan box along Z by the distance: exact for rectangular loops.</summary>
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist)
        {
            var pts = profileLoops.SelectMany(l => l).SelectMany(c => c.Tessellate()).ToList();
            if (pts.Count == 0) return new Solid();
            double z = pts.Min(p => p.Z);
            return new Solid(new XYZ(pts.Min(p => p.X), pts.Min(p => p.Y), z), new XYZ(pts.Max(p => p.X), pts.Max(p => p.Y), z + extrusionDist));
        }
    }
}
