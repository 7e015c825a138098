// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.Structure
{
    /// <summary>The covers of a host: one common cover type (held in a parameter of the host) for every face.</summary>
    public class RebarHostData
    {
        private readonly Element _host;

        private RebarHostData(Element host) { _host = host; }

        public static RebarHostData GetRebarHostData(Element host) => host == null ? null : new RebarHostData(host);

        public bool IsValidHost() => IsValidHost(_host);

        public RebarCoverType GetCommonCoverType() =>
            _host.Document?.GetElement(_host.get_Parameter(BuiltInParameter.CLEAR_COVER_OTHER)?.AsElementId() ?? ElementId.InvalidElementId) as RebarCoverType;

        public RebarCoverType GetCoverType(Reference face) => GetCommonCoverType();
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

        public IList<Rebar> GetRebarsInHost() => _host.Document.Elements.OfType<Rebar>().Where(r => r.HostId == _host.Id).ToList();
        public IList<AreaReinforcement> GetAreaReinforcementsInHost() => _host.Document.Elements.OfType<AreaReinforcement>().Where(a => a.HostId == _host.Id).ToList();
    }
}
