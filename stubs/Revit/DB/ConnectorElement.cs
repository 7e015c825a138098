// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>A connector placed in a family document.</summary>
    public class ConnectorElement : Element
    {
        public Domain Domain { get; set; }
    }
}
