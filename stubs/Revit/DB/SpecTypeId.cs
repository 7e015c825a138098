// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public static class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new ForgeTypeId("length");
        public static ForgeTypeId Angle { get; } = new ForgeTypeId("angle");
        public static ForgeTypeId Area { get; } = new ForgeTypeId("area");
        public static ForgeTypeId Volume { get; } = new ForgeTypeId("volume");
    }
}
