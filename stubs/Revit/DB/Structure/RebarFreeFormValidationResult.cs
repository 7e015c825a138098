// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.Structure
{
    public enum RebarFreeFormValidationResult
    {
        Success = 0,
        CurvesOutsideHost,
        CurveLoopsNormalMismatch,
        CurvesNotCoplanar,
        CurvesDoNotFormAContinuousLoop,
    }
}
