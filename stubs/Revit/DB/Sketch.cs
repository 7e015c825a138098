// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class Sketch : Element
    {
        public CurveArrArray Profile { get; set; } = new CurveArrArray();
        /// <summary>Stand-in only: the elements that depend on the sketch (its dimensions...).</summary>
        public List<ElementId> Dependents { get; } = new();
        public IList<ElementId> GetDependentElements(ElementFilter filter) => Dependents.Where(id => filter == null || (Document?.GetElement(id) is Element e && filter.PassesFilter(e))).ToList();
    }
}
