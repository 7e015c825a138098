// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public static class GroupTypeId
    {
            public static ForgeTypeId Data { get; } = new ForgeTypeId("group:data");
        public static ForgeTypeId Constraints { get; } = new("group:constraints");
        public static ForgeTypeId Visibility { get; } = new("group:visibility");
        public static ForgeTypeId Geometry { get; } = new("group:geometry");
        public static ForgeTypeId Materials { get; } = new("group:materials");
        public static ForgeTypeId IdentityData { get; } = new("group:identitydata");
        public static ForgeTypeId Text { get; } = new("group:text");
}
}
