// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class ExternalDefinition : Definition
    {
        public ExternalDefinition(string name) : base(name) { }
            public Guid GUID { get; set; }
        public string Description { get; set; } = "";
        public ForgeTypeId DataType { get; set; }
        internal ExternalDefinition(string name, ForgeTypeId spec, Guid guid) : base(name) { Spec = spec; GUID = guid; }
        public ForgeTypeId Spec { get; }
        public bool Visible { get; internal set; } = true;
}
}
