// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.Architecture
{
    public class StairsRun : Element
    {
        public StairsRunStyle StairsRunStyle { get; set; }
        public CurveLoop FootprintBoundary { get; set; }
        public CurveLoop StairsPath { get; set; }
        public CurveLoop GetFootprintBoundary() => FootprintBoundary;
        public CurveLoop GetStairsPath() => StairsPath;
    }
}
