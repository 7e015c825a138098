// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Booleans on prisms: the second solid's plan polygons are taken as convex (boxes, discs, strips),
    /// which is what the callers cut with. Clipping is Sutherland–Hodgman against its edges.
    /// </summary>
    public static class BooleanOperationsUtils
    {
        /// <summary>
        /// Union here only lists the pieces side by side without merging faces, and nothing throws,
        /// whereas Revit returns one merged solid and throws an InvalidOperationException when the
        /// operation fails.
        /// </summary>
        public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType booleanType)
        {
            var r = new Solid { MaterialId = solid0.MaterialId };
            if (booleanType == BooleanOperationsType.Intersect)
            {
                foreach (var a in solid0.Verticales)
                    foreach (var b in solid1.Verticales)
                    {
                        double z0 = Math.Max(a.Z0, b.Z0), z1 = Math.Min(a.Z1, b.Z1);
                        var p = a.Planta;
                        for (int i = 0; i < b.Planta.Count && p.Count > 0; i++) p = Recortar(p, b.Planta[i], b.Planta[(i + 1) % b.Planta.Count], true);
                        // a concave polygon cut this way keeps repeated corners and spikes along the cut: they go
                        for (int i = 0; i < p.Count; i++)
                            if (Math.Abs((p[i] - p[(i + p.Count - 1) % p.Count]).CrossProduct(p[(i + 1) % p.Count] - p[i]).Z) < 1e-9) { p.RemoveAt(i); i = -1; }
                        if (z1 > z0 && p.Count >= 3 && Math.Abs(Solid.Area(p)) > 1e-9) r.Piezas.Add((p, z0, z1));
                    }
                return r;
            }
            var piezas = solid0.Verticales.ToList();
            foreach (var b in solid1.Verticales) piezas = piezas.SelectMany(a => Restar(a, b)).ToList();
            r.Piezas.AddRange(piezas);
            if (booleanType == BooleanOperationsType.Union) r.Piezas.AddRange(solid1.Verticales);
            return r;
        }

        private static IEnumerable<(List<XYZ>, double, double)> Restar((List<XYZ> Planta, double Z0, double Z1) a, (List<XYZ> Planta, double Z0, double Z1) b)
        {
            double z0 = Math.Max(a.Z0, b.Z0), z1 = Math.Min(a.Z1, b.Z1);
            if (z1 <= z0) { yield return a; yield break; }
            if (a.Z0 < z0) yield return (a.Planta, a.Z0, z0);
            if (z1 < a.Z1) yield return (a.Planta, z1, a.Z1);
            // a minus b inside [z0, z1]: the part outside edge i and inside edges before it, for every edge.
            var dentro = a.Planta;
            for (int i = 0; i < b.Planta.Count && dentro.Count > 0; i++)
            {
                XYZ p = b.Planta[i], q = b.Planta[(i + 1) % b.Planta.Count];
                var fuera = Recortar(dentro, p, q, false);
                if (fuera.Count >= 3 && Math.Abs(Solid.Area(fuera)) > 1e-9) yield return (fuera, z0, z1);
                dentro = Recortar(dentro, p, q, true);
            }
        }

        private static List<XYZ> Recortar(List<XYZ> poli, XYZ p, XYZ q, bool izquierda)
        {
            double Lado(XYZ v) => ((q.X - p.X) * (v.Y - p.Y) - (q.Y - p.Y) * (v.X - p.X)) * (izquierda ? 1 : -1);
            var r = new List<XYZ>();
            for (int i = 0; i < poli.Count; i++)
            {
                XYZ a = poli[i], b = poli[(i + 1) % poli.Count];
                double la = Lado(a), lb = Lado(b);
                if (la >= 0) r.Add(a);
                if (la >= 0 != lb >= 0) r.Add(a + (b - a) * (la / (la - lb)));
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
