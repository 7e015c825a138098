// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class View : Element
    {
        public bool IsTemplate { get; set; }
        public ViewDiscipline Discipline { get; set; } = ViewDiscipline.Coordination;
        /// <summary>
        /// Always true in this stub, whereas Revit returns false for views that have no discipline
        /// property.
        /// </summary>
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
        /// <summary>
        /// The option is ignored, and only name, view type and category are copied, with " (copia)"
        /// appended to the name; Revit duplicates the view's settings, and more with detailing or
        /// as a dependent.
        /// </summary>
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
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ ViewDirection { get; set; } = XYZ.BasisZ;
        public XYZ RightDirection { get; set; } = XYZ.BasisX;
        public XYZ UpDirection { get; set; } = XYZ.BasisY;
        public BoundingBoxXYZ CropBox { get; set; } = new BoundingBoxXYZ();
        public bool CropBoxActive { get; set; }
        public bool CropBoxVisible { get; set; } = true;
        public ElementId AssociatedAssemblyInstanceId { get; set; } = ElementId.InvalidElementId;
        /// <summary>Stand-in only: whether HideElements hid the element here.</summary>
        public bool IsElementHidden(ElementId id) => _ocultos.Contains(id.Value);
        /// <summary>
        /// Always true here, whereas Revit returns false for categories that the view cannot hide.
        /// </summary>
        public bool CanCategoryBeHidden(ElementId categoryId) => true;
        public Dictionary<long, OverrideGraphicSettings> ElementOverrides { get; } = new();
        public Dictionary<long, OverrideGraphicSettings> CategoryOverrides { get; } = new();
        public void SetCategoryOverrides(ElementId categoryId, OverrideGraphicSettings overrideGraphicSettings) => CategoryOverrides[categoryId.Value] = overrideGraphicSettings;
        private ViewDisplayModel _modelo = new ViewDisplayModel();
        public ViewDisplayModel GetViewDisplayModel() => _modelo;
        public void SetViewDisplayModel(ViewDisplayModel model) => _modelo = model;
        private ViewDisplaySketchyLines _sketchy = new ViewDisplaySketchyLines();
        public ViewDisplaySketchyLines GetSketchyLines() => _sketchy;
        public void SetSketchyLines(ViewDisplaySketchyLines sketchyLines) => _sketchy = sketchyLines;
        /// <summary>
        /// The option is ignored here, whereas in Revit the answer also depends on which kind of
        /// duplicate is asked for.
        /// </summary>
        public bool CanViewBeDuplicated(ViewDuplicateOption option) => !IsTemplate && ViewType != ViewType.DrawingSheet;
        private readonly List<ElementId> _filtros = new();
        private readonly Dictionary<long, bool> _filtroVisible = new();
        private readonly Dictionary<long, OverrideGraphicSettings> _filtroAjustes = new();
        public ICollection<ElementId> GetFilters() => _filtros.ToList();
        public bool IsFilterApplied(ElementId filterElementId) => _filtros.Contains(filterElementId);
        public void AddFilter(ElementId filterElementId) { if (!_filtros.Contains(filterElementId)) _filtros.Add(filterElementId); }
        public void RemoveFilter(ElementId filterElementId) => _filtros.Remove(filterElementId);
        public bool GetFilterVisibility(ElementId filterElementId) => !_filtroVisible.TryGetValue(filterElementId.Value, out var v) || v;
        public void SetFilterVisibility(ElementId filterElementId, bool visibility) { AddFilter(filterElementId); _filtroVisible[filterElementId.Value] = visibility; }
        public OverrideGraphicSettings GetFilterOverrides(ElementId filterElementId) => _filtroAjustes.TryGetValue(filterElementId.Value, out var o) ? o : new OverrideGraphicSettings();
        public void SetFilterOverrides(ElementId filterElementId, OverrideGraphicSettings overrides) { AddFilter(filterElementId); _filtroAjustes[filterElementId.Value] = overrides; }
    }
}
