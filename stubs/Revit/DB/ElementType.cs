// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class ElementType : Element
    {
        /// <summary>A new type of the same kind, with this one's parameters and data, under another name.</summary>
        public virtual ElementType Duplicate(string name)
        {
            var copia = (ElementType)Activator.CreateInstance(GetType(), true);
            copia.Category = Category;
            foreach (Parameter p in Parameters)
            {
                object valor = p.StorageType switch { StorageType.Double => p.AsDouble(), StorageType.Integer => p.AsInteger(), StorageType.ElementId => p.AsElementId(), _ => p.AsString() };
                var q = p.BuiltIn != BuiltInParameter.INVALID ? new Parameter(p.BuiltIn, valor, p.StorageType) : new Parameter(p.Definition.Name, valor, p.StorageType);
                q.IsReadOnly = p.IsReadOnly;
                copia.AddParameter(q);
            }
            CopyTypeData(copia);
            Document.Add(copia);
            copia.Name = name;
            return copia;
        }

        /// <summary>Copies what a kind of type holds besides its parameters.</summary>
        protected virtual void CopyTypeData(ElementType copy) { }
        public virtual string FamilyName => "";
    }
}
