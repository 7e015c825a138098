// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class AssemblyInstance : Element
    {
        private readonly List<ElementId> _miembros = new();
        public ElementId NamingCategoryId { get; set; } = ElementId.InvalidElementId;
        public string AssemblyTypeName { get => Name; set => Name = value; }
        public ICollection<ElementId> GetMemberIds() => _miembros.ToList();
        public static bool IsValidNamingCategory(Document document, ElementId namingCategory, ICollection<ElementId> assemblyMemberIds)
            => assemblyMemberIds.Select(document.GetElement).Any(e => e?.Category?.Id == namingCategory);
        /// <summary>
        /// Neither the naming category nor the members are checked here, whereas Revit throws when
        /// they cannot form an assembly.
        /// </summary>
        public static AssemblyInstance Create(Document document, ICollection<ElementId> assemblyMemberIds, ElementId namingCategoryId)
        {
            var a = document.Add(new AssemblyInstance { NamingCategoryId = namingCategoryId, Name = "Assembly" });
            a.Name = "Assembly " + a.Id.Value;
            foreach (var id in assemblyMemberIds) { a._miembros.Add(id); if (document.GetElement(id) is Element e) e.AssemblyInstanceId = a.Id; }
            return a;
        }
    }
}
