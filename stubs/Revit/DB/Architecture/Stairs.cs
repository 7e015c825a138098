// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.Architecture
{
    public class Stairs : Element
    {
        /// <summary>Stand-in only: the ids of the stair's runs.</summary>
        public List<ElementId> Runs { get; } = new();
        public ICollection<ElementId> GetStairsRuns() => Runs;
        public List<ElementId> Landings { get; } = new();
        public ICollection<ElementId> GetStairsLandings() => Landings.ToList();
        public double ActualTreadDepth { get; set; }
    }
}
