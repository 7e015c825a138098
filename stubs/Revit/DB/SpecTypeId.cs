// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public static class SpecTypeId
    {
            public static ForgeTypeId Length { get; } = new ForgeTypeId("spec:length");
        public static class String { public static ForgeTypeId Text { get; } = new ForgeTypeId("spec:text"); }
        public static ForgeTypeId Area { get; } = new("spec:area");
        public static ForgeTypeId Volume { get; } = new("spec:volume");
        public static ForgeTypeId Angle { get; } = new("spec:angle");
        public static ForgeTypeId Number { get; } = new("spec:number");
        public static class Int { public static ForgeTypeId Integer { get; } = new("spec:int.integer"); }
        public static class Boolean { public static ForgeTypeId YesNo { get; } = new("spec:boolean.yesno"); }
        public static class Reference { public static ForgeTypeId Material { get; } = new("spec:reference.material"); }
}
}
