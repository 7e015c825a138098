// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.Structure
{
    /// <summary>The stand-in keeps no constraints: a bar has no handles to constrain.</summary>
    public class RebarConstraintsManager
    {
        private readonly Rebar _rebar;

        public RebarConstraintsManager(Rebar rebar) { _rebar = rebar; }

        public IList<RebarConstrainedHandle> GetAllHandles() => new List<RebarConstrainedHandle>();
        public RebarConstraint GetCurrentConstraintOnHandle(RebarConstrainedHandle handle) => null;
        public IList<RebarConstraint> GetConstraintCandidatesForHandle(RebarConstrainedHandle handle, ElementId hostId) => new List<RebarConstraint>();
        public void SetPreferredConstraintForHandle(RebarConstrainedHandle handle, RebarConstraint constraint) { }
    }
}
