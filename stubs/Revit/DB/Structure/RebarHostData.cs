// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.Structure
{
    /// <summary>What an element hosts: the bars and area systems whose host it is.</summary>
    public class RebarHostData
    {
        private readonly Element _host;
        private RebarHostData(Element host) { _host = host; }

        /// <summary>
        /// Concrete hosts: walls (unless marked not structurally significant), floors, wall
        /// foundations, stairs and their parts, and structural family instances.
        /// </summary>
        public static bool IsValidHost(Element element) => element switch
        {
            Wall w => w.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT)?.AsInteger() != 0,
            Floor or WallFoundation or Architecture.Stairs or Architecture.StairsRun or Architecture.StairsLanding => true,
            FamilyInstance f => f.Category?.BuiltInCategory is BuiltInCategory.OST_StructuralColumns or BuiltInCategory.OST_StructuralFraming or BuiltInCategory.OST_StructuralFoundation,
            _ => false,
        };

        public static RebarHostData GetRebarHostData(Element host) => IsValidHost(host) ? new RebarHostData(host) : null;
        public bool IsValidHost() => IsValidHost(_host);

        public IList<Rebar> GetRebarsInHost() => _host.Document.Elements.OfType<Rebar>().Where(r => r.HostId == _host.Id).ToList();
        public IList<AreaReinforcement> GetAreaReinforcementsInHost() => _host.Document.Elements.OfType<AreaReinforcement>().Where(a => a.HostId == _host.Id).ToList();
        /// <summary>The cover type named by the host's CLEAR_COVER parameter, if any.</summary>
        public RebarCoverType GetCommonCoverType() => _host.Document.GetElement(_host.get_Parameter(BuiltInParameter.CLEAR_COVER)?.AsElementId()) as RebarCoverType;
    }
}
