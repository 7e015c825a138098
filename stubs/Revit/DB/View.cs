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
        private readonly Dictionary<long, OverrideGraphicSettings> _overrides = new();
        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings) => _overrides[elementId.Value] = overrideGraphicSettings;
        public OverrideGraphicSettings GetElementOverrides(ElementId elementId) => _overrides.TryGetValue(elementId.Value, out var o) ? o : new OverrideGraphicSettings();
        public virtual ElementId Duplicate(ViewDuplicateOption duplicateOption)
        {
            var copia = (View)Activator.CreateInstance(GetType(), true);
            copia.Name = Name + " (copia)"; copia.ViewType = ViewType; copia.Category = Category;
            return Document.Add(copia).Id;
        }
        public ViewDetailLevel DetailLevel { get; set; }
        public Level GenLevel { get; set; }
        private readonly HashSet<long> _ocultos = new();
        public void HideElements(ICollection<ElementId> elementIdSet) { foreach (var id in elementIdSet) _ocultos.Add(id.Value); }
    }
}
