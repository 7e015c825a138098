// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class ViewSheet : View
    {
        private ExtensibleStorage.Entity _entidad;
        public string SheetNumber { get; set; } = "";
        public bool IsPlaceholder { get; set; }

        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            int n = document.Elements.OfType<ViewSheet>().Count() + 1;
            return document.Add(new ViewSheet { SheetNumber = "A" + n.ToString("000"), TypeId = titleBlockTypeId });
        }

        public ExtensibleStorage.Entity GetEntity(ExtensibleStorage.Schema schema) => _entidad != null && _entidad.Schema == schema ? _entidad : new ExtensibleStorage.Entity();
        public void SetEntity(ExtensibleStorage.Entity entity) => _entidad = entity;
    }
}
