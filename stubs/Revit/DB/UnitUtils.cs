// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public static class UnitUtils
    {
        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value * unitTypeId.InternalPerUnit;
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value / unitTypeId.InternalPerUnit;
        public static bool IsValidUnit(ForgeTypeId unitTypeId) => unitTypeId != null && unitTypeId.TypeId.StartsWith("autodesk.unit.unit:");
        public static bool IsMeasurableSpec(ForgeTypeId specTypeId) => specTypeId != null && specTypeId.TypeId.StartsWith("autodesk.spec.aec:");
        /// <summary>Internal units: feet, square feet, cubic feet, radians.</summary>
        private static double Factor(ForgeTypeId unit) => unit?.TypeId switch { "meters" => 0.3048, "squareMeters" => 0.3048 * 0.3048, "cubicMeters" => 0.3048 * 0.3048 * 0.3048, "degrees" => 180.0 / Math.PI, _ => 1.0 };
        public static bool IsValidUnit(ForgeTypeId specTypeId, ForgeTypeId unitTypeId) => IsMeasurableSpec(specTypeId) && IsValidUnit(unitTypeId);
    }
}
