// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.Architecture
{
    public class StairsRun : Element
    {
        public int ActualRisersNumber { get; set; }
        public double Height { get; set; }
        public bool BeginsWithRiser { get; set; }
        public bool EndsWithRiser { get; set; }
        public StairsRunStyle StairsRunStyle { get; set; }
        public ElementId StairsId { get; set; } = ElementId.InvalidElementId;
        public Stairs GetStairs() => Document?.GetElement(StairsId) as Stairs;
        /// <summary>Stand-in only: the run's walk line.</summary>
        public CurveLoop Recorrido { get; set; } = new CurveLoop();
        public CurveLoop GetStairsPath() => Recorrido;
    }
}
