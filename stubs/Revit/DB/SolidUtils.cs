// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public static class SolidUtils
    {
        public static Solid CreateTransformed(Solid solid, Transform transform)
        {
            var r = new Solid { MaterialId = solid.MaterialId };
            foreach (var (planta, z0, z1) in solid.Piezas)
                r.Piezas.Add((planta.Select(p => transform.OfPoint(p) - new XYZ(0, 0, transform.Origin.Z)).ToList(), z0 + transform.Origin.Z, z1 + transform.Origin.Z));
            return r;
        }
        public static Solid Clone(Solid solid) => CreateTransformed(solid, Transform.Identity);
    }
}
