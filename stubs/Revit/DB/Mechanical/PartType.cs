// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.Mechanical
{
    public enum PartType { Undefined, Normal, Elbow, Tee, Cross, Transition, Union, Cap, Wye, LateralTee, LateralCross, Offset, MultiPort, PipeFlange, TapPerpendicular, TapAdjustable, SpudPerpendicular, SpudAdjustable }
}
