// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public enum ViewType
    {
        Undefined,
        FloorPlan,
        CeilingPlan,
        Elevation,
        ThreeD,
        Section,
        DrawingSheet,
        ProjectBrowser,
        SystemBrowser,
        Internal,
        EngineeringPlan,
        AreaPlan,
        Detail,
        DraftingView,
        Legend,

    }
}
