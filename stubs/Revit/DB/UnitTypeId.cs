// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public static class UnitTypeId
    {
        public static ForgeTypeId Meters { get; } = new ForgeTypeId("meters");
        public static ForgeTypeId Degrees { get; } = new ForgeTypeId("degrees");
        public static ForgeTypeId SquareMeters { get; } = new ForgeTypeId("squareMeters");
        public static ForgeTypeId CubicMeters { get; } = new ForgeTypeId("cubicMeters");
    }
}
