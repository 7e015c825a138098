// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class FreeFormElement : GenericForm
    {
        public Solid Solid { get; internal set; }
        public static FreeFormElement Create(Document document, Solid solid) => document.Add(new FreeFormElement { Solid = solid });
    }
}
