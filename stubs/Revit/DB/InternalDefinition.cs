// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>A project parameter's definition (not from a shared-parameter file).</summary>
    public class InternalDefinition : Definition
    {
        public InternalDefinition(string name) : base(name) { }
    }
}
