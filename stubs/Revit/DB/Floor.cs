// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class Floor : HostObject
    {
        public FloorType FloorType => Document?.GetElement(GetTypeId()) as FloorType;
        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId) => document.Add(new Floor { TypeId = floorTypeId, LevelId = levelId, Category = new Category(BuiltInCategory.OST_Floors), Contorno = profile.ToList() });
        /// <summary>Stand-in only: the outline the floor was created with.</summary>
        public List<CurveLoop> Contorno { get; set; } = new();
    }
}
