// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>An end of a pipe or fitting: where it is, which way it faces, and what it is joined to.</summary>
    public class Connector
    {
        private readonly List<Connector> _joined = new();

        /// <summary>
        /// Unlike Revit, where a connector cannot be built directly, this stub's public constructor
        /// lets a test make one, with its coordinate system's Z axis along facing.
        /// </summary>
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

        public Element Owner { get; }
        public XYZ Origin { get; set; }
        public Transform CoordinateSystem { get; }
        public double Radius { get; set; }
        public double Angle { get; set; }
        public ConnectorType ConnectorType { get; set; } = ConnectorType.End;
        public bool IsConnected => _joined.Count > 0;
        public ConnectorSet AllRefs { get { var s = new ConnectorSet(); foreach (var c in _joined) s.Insert(c); return s; } }

        public bool IsConnectedTo(Connector other) => _joined.Contains(other);

        public void ConnectTo(Connector other)
        {
            if (!_joined.Contains(other)) _joined.Add(other);
            if (!other._joined.Contains(this)) other._joined.Add(this);
        }

        public void DisconnectFrom(Connector other) { _joined.Remove(other); other._joined.Remove(this); }
        public int Id { get; set; }
        public Domain Domain { get; set; } = Domain.DomainPiping;
        public Plumbing.PipeSystemType PipeSystemType { get; set; } = Plumbing.PipeSystemType.UndefinedSystemType;
        public Electrical.ElectricalSystemType ElectricalSystemType { get; set; } = Electrical.ElectricalSystemType.UndefinedSystemType;
        public MEPSystem MEPSystem { get; set; }
    }
}
