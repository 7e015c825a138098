// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public static class UnitUtils
    {
        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value * unitTypeId.InternalPerUnit;
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value / unitTypeId.InternalPerUnit;
        public static bool IsValidUnit(ForgeTypeId unitTypeId) => unitTypeId != null && unitTypeId.TypeId.StartsWith("autodesk.unit.unit:");
        public static bool IsMeasurableSpec(ForgeTypeId specTypeId) => specTypeId != null && specTypeId.TypeId.StartsWith("autodesk.spec.aec:");
        public static bool IsValidUnit(ForgeTypeId specTypeId, ForgeTypeId unitTypeId) => IsMeasurableSpec(specTypeId) && IsValidUnit(unitTypeId);
    }
}
