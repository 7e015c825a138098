// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>Booleans of box solids (see Solid): exact for axis-aligned boxes.</summary>
    public static class BooleanOperationsUtils
    {
        public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType booleanType)
        {
            var r = new Solid();
            switch (booleanType)
            {
                case BooleanOperationsType.Intersect:
                    foreach (var a in solid0.Cajas)
                        foreach (var b in solid1.Cajas)
                        {
                            var min = new XYZ(Math.Max(a.Min.X, b.Min.X), Math.Max(a.Min.Y, b.Min.Y), Math.Max(a.Min.Z, b.Min.Z));
                            var max = new XYZ(Math.Min(a.Max.X, b.Max.X), Math.Min(a.Max.Y, b.Max.Y), Math.Min(a.Max.Z, b.Max.Z));
                            if (max.X > min.X && max.Y > min.Y && max.Z > min.Z) r.Cajas.Add((min, max));
                        }
                    break;
                case BooleanOperationsType.Difference:
                    r.Cajas.AddRange(Restar(solid0.Cajas, solid1.Cajas));
                    break;
                default:
                    r.Cajas.AddRange(solid0.Cajas);
                    r.Cajas.AddRange(Restar(solid1.Cajas, solid0.Cajas));
                    break;
            }
            return r;
        }

        private static List<(XYZ Min, XYZ Max)> Restar(List<(XYZ Min, XYZ Max)> de, List<(XYZ Min, XYZ Max)> quitar)
        {
            var actual = de.ToList();
            foreach (var q in quitar)
            {
                var sig = new List<(XYZ Min, XYZ Max)>();
                foreach (var c in actual)
                {
                    double x0 = Math.Max(c.Min.X, q.Min.X), x1 = Math.Min(c.Max.X, q.Max.X), y0 = Math.Max(c.Min.Y, q.Min.Y), y1 = Math.Min(c.Max.Y, q.Max.Y), z0 = Math.Max(c.Min.Z, q.Min.Z), z1 = Math.Min(c.Max.Z, q.Max.Z);
                    if (x1 <= x0 || y1 <= y0 || z1 <= z0) { sig.Add(c); continue; }
                    void Add(XYZ a, XYZ b) { if (b.X - a.X > 1e-9 && b.Y - a.Y > 1e-9 && b.Z - a.Z > 1e-9) sig.Add((a, b)); }
                    Add(c.Min, new XYZ(x0, c.Max.Y, c.Max.Z));
                    Add(new XYZ(x1, c.Min.Y, c.Min.Z), c.Max);
                    Add(new XYZ(x0, c.Min.Y, c.Min.Z), new XYZ(x1, y0, c.Max.Z));
                    Add(new XYZ(x0, y1, c.Min.Z), new XYZ(x1, c.Max.Y, c.Max.Z));
                    Add(new XYZ(x0, y0, c.Min.Z), new XYZ(x1, y1, z0));
                    Add(new XYZ(x0, y0, z1), new XYZ(x1, y1, c.Max.Z));
                }
                actual = sig;
            }
            return actual;
        }
    }
}
