// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.Electrical
{
    /// <summary>A wire drawn in a view through the given vertices, joined to the given connectors.</summary>
    public class Wire : Element
    {
        public IList<XYZ> Vertices { get; private set; } = new List<XYZ>();
        public WiringType WiringType { get; private set; }
        public Connector StartConnector { get; private set; }
        public Connector EndConnector { get; private set; }

        public static Wire Create(Document document, ElementId wireTypeId, ElementId viewId, WiringType wiringType, IList<XYZ> vertexPoints, Connector startConnectorTo, Connector endConnectorTo)
        {
            if (vertexPoints == null || vertexPoints.Count < 2) throw new Autodesk.Revit.Exceptions.ArgumentException("A wire needs two vertices.");
            return document.Add(new Wire { TypeId = wireTypeId, OwnerViewId = viewId, WiringType = wiringType, Vertices = vertexPoints.ToList(),
                StartConnector = startConnectorTo, EndConnector = endConnectorTo });
        }
    }
}
