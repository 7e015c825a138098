// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>Casts a ray against the prisms of the given DirectShapes; the nearest hit ahead of the origin wins.</summary>
    public class ReferenceIntersector
    {
        private readonly Document _doc;
        private readonly List<ElementId> _ids;
        public ReferenceIntersector(ICollection<ElementId> elementIds, FindReferenceTarget targetType, View3D view3d) { _ids = elementIds.ToList(); _doc = view3d.Document; }
        public bool FindReferencesInRevitLinks { get; set; }

        public ReferenceWithContext FindNearest(XYZ origin, XYZ direction)
        {
            ReferenceWithContext mejor = null;
            foreach (var ds in _ids.Select(id => _doc.GetElement(id)).OfType<DirectShape>())
                foreach (var s in ds.Shape.OfType<Solid>())
                    foreach (var (planta, z0, z1) in s.Piezas)
                    {
                        double? t = Cruce(origin, direction, planta, z0, z1);
                        if (t.HasValue && (mejor == null || t.Value < mejor.Proximity)) mejor = new ReferenceWithContext(new Reference(ds), t.Value);
                    }
            return mejor;
        }

        // Ray against a vertical prism: clip the ray to [z0, z1], then to each side's half-plane (convex plan).
        private static double? Cruce(XYZ o, XYZ d, List<XYZ> planta, double z0, double z1)
        {
            double t0 = 1e-9, t1 = double.MaxValue;
            if (Math.Abs(d.Z) < 1e-12) { if (o.Z < z0 || o.Z > z1) return null; }
            else
            {
                double a = (z0 - o.Z) / d.Z, b = (z1 - o.Z) / d.Z;
                t0 = Math.Max(t0, Math.Min(a, b)); t1 = Math.Min(t1, Math.Max(a, b));
            }
            for (int i = 0; i < planta.Count && t0 <= t1; i++)
            {
                XYZ p = planta[i], q = planta[(i + 1) % planta.Count];
                double nx = q.Y - p.Y, ny = p.X - q.X;          // outward normal of a counter-clockwise side
                double num = nx * (p.X - o.X) + ny * (p.Y - o.Y), den = nx * d.X + ny * d.Y;
                if (Math.Abs(den) < 1e-12) { if (num < 0) return null; continue; }
                double t = num / den;
                if (den > 0) t1 = Math.Min(t1, t); else t0 = Math.Max(t0, t);
            }
            return t0 <= t1 ? t0 : null;
        }
        public ReferenceIntersector(ElementFilter filter, FindReferenceTarget targetType, View3D view3d)
            : this(new FilteredElementCollector(view3d.Document).WherePasses(filter).ToElementIds(), targetType, view3d) { }
    }
}
