// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class SharedParameterElement : Element
    {
        public Guid GuidValue { get; set; }
        public static SharedParameterElement Lookup(Document document, Guid guid) => document.Elements.OfType<SharedParameterElement>().FirstOrDefault(s => s.GuidValue == guid);
    }
}
