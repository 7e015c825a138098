// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.Structure
{
    /// <summary>The covers of a host: one common cover type (held in a parameter of the host) for every face.</summary>
    public class RebarHostData
    {
        private readonly Element _host;

        private RebarHostData(Element host) { _host = host; }

        public static RebarHostData GetRebarHostData(Element host) => host == null ? null : new RebarHostData(host);

        public bool IsValidHost() => _host is FamilyInstance || _host is Wall || _host is Floor;

        public RebarCoverType GetCommonCoverType() =>
            _host.Document?.GetElement(_host.get_Parameter(BuiltInParameter.CLEAR_COVER_OTHER)?.AsElementId() ?? ElementId.InvalidElementId) as RebarCoverType;

        public RebarCoverType GetCoverType(Reference face) => GetCommonCoverType();
        public IList<Rebar> GetRebarsInHost() => _host.Document.Elements.OfType<Rebar>().Where(r => r.HostId == _host.Id).ToList();
    }
}
