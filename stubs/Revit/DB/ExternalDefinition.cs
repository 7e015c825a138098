// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>A shared parameter's definition, from a shared-parameter file.</summary>
    public class ExternalDefinition : Definition
    {
        internal ExternalDefinition(string name, ForgeTypeId spec, Guid guid) : base(name) { DataType = spec; GUID = guid; }
        public ForgeTypeId Spec => DataType;
        public Guid GUID { get; set; }
        public bool Visible { get; internal set; } = true;
        public ExternalDefinition(string name) : base(name) { }
        public string Description { get; set; } = "";
    }
}
