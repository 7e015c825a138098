// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class InternalDefinition : Definition
    {
        public InternalDefinition(BuiltInParameter builtInParameter) : base(builtInParameter.ToString()) { BuiltInParameter = builtInParameter; }
        public BuiltInParameter BuiltInParameter { get; }
        public InternalDefinition(string name) : base(name) { }
    }
}
