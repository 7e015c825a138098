// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class ElementType : Element
    {

        /// <summary>A new type of the same class under the new name, added to the same document.</summary>
        public virtual ElementType Duplicate(string name)
        {
            var copy = (ElementType)Activator.CreateInstance(GetType())!;
            copy.Name = name;
            copy.Category = Category;
            foreach (Parameter p in Parameters) copy.AddParameter(p.Copy());
            CopyTypeData(copy);
            return Document.Add(copy);
        }
        public virtual string FamilyName { get; set; } = "";
        /// <summary>Copies what a kind of type holds besides its parameters.</summary>
        protected virtual void CopyTypeData(ElementType copy) { }
    }
}
