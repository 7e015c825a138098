// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class ReferenceIntersector
    {
        public ReferenceIntersector(ElementFilter filter, FindReferenceTarget targetType, View3D view3d) { Filter = filter; TargetType = targetType; View = view3d; }
        public ElementFilter Filter { get; }
        public FindReferenceTarget TargetType { get; }
        public View3D View { get; }
        /// <summary>Stand-in: the ray against the axis-aligned boxes of the elements the filter passes; the nearest entry point wins.</summary>
        public ReferenceWithContext FindNearest(XYZ origin, XYZ direction)
        {
            ReferenceWithContext mejor = null;
            foreach (var e in View.Document.Elements.Where(e => e is not Autodesk.Revit.DB.View && e.get_BoundingBox(null) != null && (Filter == null || Filter.PassesFilter(e))))
            {
                var b = e.get_BoundingBox(null);
                double t0 = 0, t1 = double.MaxValue;
                bool corta = true;
                for (int k = 0; k < 3 && corta; k++)
                {
                    double o = k == 0 ? origin.X : k == 1 ? origin.Y : origin.Z, d = k == 0 ? direction.X : k == 1 ? direction.Y : direction.Z;
                    double lo = k == 0 ? b.Min.X : k == 1 ? b.Min.Y : b.Min.Z, hi = k == 0 ? b.Max.X : k == 1 ? b.Max.Y : b.Max.Z;
                    if (Math.Abs(d) < 1e-12) { corta = o >= lo && o <= hi; continue; }
                    double a = (lo - o) / d, c = (hi - o) / d;
                    t0 = Math.Max(t0, Math.Min(a, c)); t1 = Math.Min(t1, Math.Max(a, c));
                    corta = t0 <= t1;
                }
                if (!corta) continue;
                double dist = t0 * direction.GetLength();
                if (mejor == null || dist < mejor.Proximity)
                    mejor = new ReferenceWithContext(new Reference(e) { GlobalPoint = origin + direction * t0 }, dist);
            }
            return mejor;
        }
    }
}
