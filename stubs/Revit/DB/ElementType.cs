// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class ElementType : Element
    {
        /// <summary>A new type of the same class with the given name and copies of this one's parameters.</summary>
        public virtual ElementType Duplicate(string name)
        {
            var copy = (ElementType)Activator.CreateInstance(GetType());
            copy.Name = name;
            copy.Category = Category;
            foreach (Parameter p in Parameters) copy.AddParameter(p.Copy());
            return Document.Add(copy);
        }
        public string FamilyName { get; set; } = "";
    }
}
