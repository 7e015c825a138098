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
        private readonly List<Connector> _joined = new();

        public Connector(Element owner, XYZ origin, XYZ facing, double radius)
        {
            Owner = owner;
            Origin = origin;
            var z = facing.Normalize();
            var x = Math.Abs(z.Z) < 0.9 ? XYZ.BasisZ.CrossProduct(z).Normalize() : XYZ.BasisX;
            CoordinateSystem = Transform.Identity;
            CoordinateSystem.Origin = origin; CoordinateSystem.BasisX = x; CoordinateSystem.BasisY = z.CrossProduct(x); CoordinateSystem.BasisZ = z;
            Radius = radius;
        }
        public double Radius { get; set; }
        public double Angle { get; set; }

        public void ConnectTo(Connector other)
        {
            if (!_joined.Contains(other)) _joined.Add(other);
            if (!other._joined.Contains(this)) other._joined.Add(this);
        }

        public void DisconnectFrom(Connector other) { _joined.Remove(other); other._joined.Remove(this); }
    }
}
