// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class View : Element
    {
        public bool IsTemplate { get; set; }
        public ViewDiscipline Discipline { get; set; } = ViewDiscipline.Coordination;
        public bool HasViewDiscipline() => true;
        public bool CanBePrinted { get; set; } = true;
        private readonly HashSet<long> _ocultas = new();
        public DisplayStyle DisplayStyle { get; set; }
        public int Scale { get; set; } = 100;
        public ElementId ViewTemplateId { get; set; } = ElementId.InvalidElementId;

        public void SetCategoryHidden(ElementId categoryId, bool hide) { if (hide) _ocultas.Add(categoryId.Value); else _ocultas.Remove(categoryId.Value); }
        public bool GetCategoryHidden(ElementId categoryId) => _ocultas.Contains(categoryId.Value);
        public ViewType ViewType { get; set; }
        public Level GenLevel { get; set; }
        public ViewDetailLevel DetailLevel { get; set; }
        private readonly HashSet<long> _ocultos = new();
        public void HideElements(ICollection<ElementId> elementIdSet) { foreach (var id in elementIdSet) _ocultos.Add(id.Value); }
    }
}
