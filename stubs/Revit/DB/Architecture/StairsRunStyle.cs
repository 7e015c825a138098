// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.Architecture
{
    public enum StairsRunStyle
    {
        Straight = 0,
        Winder = 1,
        Spiral = 2,
        Sketched = 3,
    }
}
