// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public static class UnitTypeId
    {
        public static ForgeTypeId Meters { get; } = new ForgeTypeId("m");
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId("mm");
        public static ForgeTypeId SquareMeters { get; } = new ForgeTypeId("m2");
        public static ForgeTypeId CubicMeters { get; } = new ForgeTypeId("m3");
        public static ForgeTypeId Kilograms { get; } = new ForgeTypeId("kg");
        public static ForgeTypeId KilogramsPerMeter { get; } = new ForgeTypeId("kg/m");
    }
}
