// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public enum AssemblyDetailViewOrientation
    {
        ElevationTop,
        ElevationBottom,
        ElevationLeft,
        ElevationRight,
        ElevationFront,
        ElevationBack,
        DetailSectionA,
        DetailSectionB,
        HorizontalDetail,
    }
}
