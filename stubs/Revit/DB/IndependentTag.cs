// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class IndependentTag : Element
    {
        public ICollection<ElementId> TaggedLocalElementIds { get; set; } = new List<ElementId>();
        public ICollection<ElementId> GetTaggedLocalElementIds() => TaggedLocalElementIds.ToList();
    }
}
