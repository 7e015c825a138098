// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class Toposolid : HostObject
    {
        public IList<XYZ> Puntos { get; private set; }

        public static Toposolid Create(Document document, IList<XYZ> points, ElementId topoTypeId, ElementId levelId)
            => document.Add(new Toposolid { Puntos = points, TypeId = topoTypeId, LevelId = levelId });
    }
}
