// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.Architecture
{
    public class StairsRun : Element
    {
        public StairsRunStyle StairsRunStyle { get; set; } = StairsRunStyle.Straight;
        /// <summary>Stand-in: the plan outline and walk path a test gives the run.</summary>
        public CurveLoop Footprint { get; set; }
        public CurveLoop Path { get; set; }
        public CurveLoop GetFootprintBoundary() => Footprint ?? throw new Exceptions.InvalidOperationException("The run has no footprint.");
        public CurveLoop GetStairsPath() => Path ?? throw new Exceptions.InvalidOperationException("The run has no path.");
        public CurveLoop FootprintBoundary { get; set; }
        public CurveLoop StairsPath { get; set; }
        public int ActualRisersNumber { get; set; }
        public double Height { get; set; }
        public bool BeginsWithRiser { get; set; }
        public bool EndsWithRiser { get; set; }
        public ElementId StairsId { get; set; } = ElementId.InvalidElementId;
        public Stairs GetStairs() => Document?.GetElement(StairsId) as Stairs;
        /// <summary>Stand-in only: the run's walk line.</summary>
        public CurveLoop Recorrido { get; set; } = new CurveLoop();
    }
}
