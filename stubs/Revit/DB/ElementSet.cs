// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class ElementSet : List<Element>
    {
        public void Insert(Element element) => Add(element);
        public int Size => Count;
    }
}
