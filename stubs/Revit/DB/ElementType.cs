// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class ElementType : Element
    {
        public string FamilyName { get; set; } = "";
        public virtual ElementType Duplicate(string name)
        {
            var copia = (ElementType)Activator.CreateInstance(GetType(), true);
            copia.Name = name; copia.Category = Category; copia.FamilyName = FamilyName;
            return Document.Add(copia);
        }
    }
}
