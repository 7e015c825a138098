// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class ReferenceArray : List<Reference>
    {
        public int Size => Count;
        public bool IsEmpty => Count == 0;
        public void Append(Reference item) => Add(item);
        public Reference get_Item(int index) => this[index];
    }
}
