// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class LocationCurve : Location
    {
        public LocationCurve(Curve curve) { Curve = curve; }
        public Curve Curve { get; set; }
        /// <summary>Stand-in only: the elements joined at each end, as whoever joins them sets it.</summary>
        public List<Element>[] Uniones { get; } = { new List<Element>(), new List<Element>() };
        public IList<Element> get_ElementsAtJoin(int end) => Uniones[end].ToList();
    }
}
