// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public static class SolidUtils
    {
        /// <summary>Moves the boxes by the transform (translations and quarter turns keep them boxes).</summary>
        public static Solid CreateTransformed(Solid solid, Transform transform)
        {
            var r = new Solid();
            foreach (var c in solid.Cajas)
            {
                XYZ a = transform.OfPoint(c.Min), b = transform.OfPoint(c.Max);
                r.Cajas.Add((new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z)), new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z))));
            }
            return r;
        }
    }
}
