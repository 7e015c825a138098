// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>An element drawn along a curve.</summary>
    public class CurveElement : Element
    {
        public Curve GeometryCurve { get; set; }
    }
}
