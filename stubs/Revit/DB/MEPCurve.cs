// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>A straight run (pipe, duct) between two end connectors.</summary>
    public class MEPCurve : Element
    {
        public ConnectorManager ConnectorManager { get; protected set; }
        public double Diameter { get; set; }
        public ElementId ReferenceLevelId { get; set; } = ElementId.InvalidElementId;
        public Level ReferenceLevel => Document?.GetElement(ReferenceLevelId) as Level;
        public MEPSystem MEPSystem { get; set; }
    }
}
