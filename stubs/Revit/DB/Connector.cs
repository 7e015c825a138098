// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class Connector
    {
        public Element Owner { get; set; }
        public ConnectorType ConnectorType { get; set; } = ConnectorType.End;
        public Transform CoordinateSystem { get; set; } = Transform.Identity;
        public ConnectorSet AllRefs { get; } = new ConnectorSet();
        public bool IsConnected => AllRefs.Count > 0;
        public bool IsConnectedTo(Connector other) => AllRefs.Contains(other);
        public XYZ Origin { get; set; } = XYZ.Zero;
    }
}
