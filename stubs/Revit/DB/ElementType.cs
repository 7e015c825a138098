// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class ElementType : Element
    {
        /// <summary>A new type of the same kind with the given name, added to the same document.</summary>
        public virtual ElementType Duplicate(string name)
        {
            var copia = (ElementType)Activator.CreateInstance(GetType());
            copia.Name = name;
            return Document.Add(copia);
        }
    }
}
