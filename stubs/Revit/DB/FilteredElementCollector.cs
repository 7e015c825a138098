// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
using System.Collections;

namespace Autodesk.Revit.DB
{
    /// <summary>Filters the elements a document holds, lazily, in the order they were added.</summary>
    public class FilteredElementCollector : IEnumerable<Element>
    {
        private readonly Document _doc;
        private readonly List<Func<Element, bool>> _tests = new();

        public FilteredElementCollector(Document document) { _doc = document; }

        public FilteredElementCollector(Document document, ElementId viewId) : this(document)
        {
            // Keeps view-independent elements and those owned by the view, with no visibility
            // test, while Revit returns the elements visible in the view.
            _tests.Add(e => e.OwnerViewId == ElementId.InvalidElementId || e.OwnerViewId == viewId);
        }

        public FilteredElementCollector(Document document, ICollection<ElementId> elementIds) : this(document)
        {
            var set = new HashSet<long>(elementIds.Select(i => i.Value));
            _tests.Add(e => set.Contains(e.Id.Value));
        }

        private FilteredElementCollector Where(Func<Element, bool> test) { _tests.Add(test); return this; }

        public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);
        public FilteredElementCollector OfCategory(BuiltInCategory category) => Where(e => e.Category?.BuiltInCategory == category);
        public FilteredElementCollector OfCategoryId(ElementId categoryId) => Where(e => e.Category?.Id == categoryId);
        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => e is not ElementType);
        public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);
        public FilteredElementCollector OwnedByView(ElementId viewId) => Where(e => e.OwnerViewId == viewId);
        public FilteredElementCollector Excluding(ICollection<ElementId> ids)
        {
            var set = new HashSet<long>(ids.Select(i => i.Value));
            return Where(e => !set.Contains(e.Id.Value));
        }

        /// <summary>
        /// With no filter added this yields every element, while Revit throws when a collector is
        /// iterated without a filter.
        /// </summary>
        public IEnumerator<Element> GetEnumerator() => _doc.Elements.ToList().Where(e => _tests.All(t => t(e))).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public IList<Element> ToElements() => this.ToList();
        public ICollection<ElementId> ToElementIds() => this.Select(e => e.Id).ToList();
        public Element FirstElement() => this.FirstOrDefault();
        public ElementId FirstElementId() => FirstElement()?.Id ?? ElementId.InvalidElementId;
        public int GetElementCount() => this.Count();

        public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.PassesFilter);
        public FilteredElementCollector WhereElementIsViewIndependent() => Where(e => e.OwnerViewId == ElementId.InvalidElementId);
    }
}
