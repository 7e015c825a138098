// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.Architecture
{
    /// <summary>A stair: the ids of its runs and landings.</summary>
    public class Stairs : Element
    {
        public List<ElementId> Runs { get; } = new();
        public List<ElementId> Landings { get; } = new();
        public ICollection<ElementId> GetStairsRuns() => Runs.ToList();
        public ICollection<ElementId> GetStairsLandings() => Landings.ToList();
    }
}
