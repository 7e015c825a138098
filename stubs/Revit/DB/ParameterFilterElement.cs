// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class ParameterFilterElement : Element
    {
        public ICollection<ElementId> Categorias { get; private set; } = new List<ElementId>();
        public ElementFilter Filtro { get; private set; }
        public static ParameterFilterElement Create(Document document, string name, ICollection<ElementId> categories, ElementFilter elementFilter)
            => document.Add(new ParameterFilterElement { Name = name, Categorias = categories.ToList(), Filtro = elementFilter });
        public ElementFilter GetElementFilter() => Filtro;
        public bool SetElementFilter(ElementFilter elementFilter) { Filtro = elementFilter; return true; }
        public ICollection<ElementId> GetCategories() => Categorias;
        public void SetCategories(ICollection<ElementId> categories) => Categorias = categories.ToList();
    }
}
