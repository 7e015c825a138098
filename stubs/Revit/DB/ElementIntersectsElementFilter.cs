// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class ElementIntersectsElementFilter : ElementFilter
    {
        public ElementIntersectsElementFilter(Element element) { _element = element; }
        private readonly Element _element;
        /// <summary>Stand-in: the two elements' solids (axis-aligned prisms) share some volume.</summary>
        public override bool PassesFilter(Element element) => element.Id != _element.Id
        && _element.get_Geometry(null).OfType<Solid>().Any(a => element.get_Geometry(null).OfType<Solid>().Any(b =>
        Math.Min(a.Max.X, b.Max.X) > Math.Max(a.Min.X, b.Min.X) && Math.Min(a.Max.Y, b.Max.Y) > Math.Max(a.Min.Y, b.Min.Y) && Math.Min(a.Max.Z, b.Max.Z) > Math.Max(a.Min.Z, b.Min.Z)));
    }
}
