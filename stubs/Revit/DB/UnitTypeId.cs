// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>Units, each with its factor to the internal units (feet, square and cubic feet, radians, kilograms, seconds).</summary>
    public static class UnitTypeId
    {
        public static ForgeTypeId Meters { get; } = new("autodesk.unit.unit:meters", 1 / 0.3048);
        public static ForgeTypeId Centimeters { get; } = new("autodesk.unit.unit:centimeters", 1 / 30.48);
        public static ForgeTypeId Millimeters { get; } = new("autodesk.unit.unit:millimeters", 1 / 304.8);
        public static ForgeTypeId SquareMeters { get; } = new("autodesk.unit.unit:squareMeters", 1 / (0.3048 * 0.3048));
        public static ForgeTypeId CubicMeters { get; } = new("autodesk.unit.unit:cubicMeters", 1 / (0.3048 * 0.3048 * 0.3048));
        public static ForgeTypeId Degrees { get; } = new("autodesk.unit.unit:degrees", Math.PI / 180);
        public static ForgeTypeId Kilograms { get; } = new("autodesk.unit.unit:kilograms", 1);
        public static ForgeTypeId KilogramsPerMeter { get; } = new("autodesk.unit.unit:kilogramsPerMeter", 0.3048);
        public static ForgeTypeId Megapascals { get; } = new("autodesk.unit.unit:megapascals", 1e6 * 0.3048);
        public static ForgeTypeId Watts { get; } = new("autodesk.unit.unit:watts", 1 / (0.3048 * 0.3048));
        public static ForgeTypeId VoltAmperes { get; } = new("autodesk.unit.unit:voltAmperes", 1 / (0.3048 * 0.3048));
    }
}
