// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class ElevationMarker : Element
    {
        private readonly ElementId[] _vistas = new ElementId[4];
        public XYZ Posicion { get; set; } = XYZ.Zero;
        public int MaximumViewCount { get; set; } = 4;
        public int CurrentViewCount => _vistas.Count(id => id != null && Document?.GetElement(id) != null);
        public ElementId GetViewId(int index) => _vistas[index] ?? ElementId.InvalidElementId;
        public static ElevationMarker CreateElevationMarker(Document document, ElementId viewFamilyTypeId, XYZ origin, int initialViewScale)
            => document.Add(new ElevationMarker { TypeId = viewFamilyTypeId, Posicion = origin });
        /// <summary>Slot i looks along -Y, +X, +Y, -X in turn, turned with the marker.</summary>
        public double Giro { get; set; }
        public ViewSection CreateElevation(Document document, ElementId viewPlanId, int index)
        {
            double a = Giro + index * Math.PI / 2;
            XYZ mira = new XYZ(Math.Sin(a), -Math.Cos(a), 0);
            var v = document.Add(new ViewSection { ViewType = ViewType.Elevation, Origin = Posicion, ViewDirection = -mira, RightDirection = new XYZ(-mira.Y, mira.X, 0), UpDirection = XYZ.BasisZ, Scale = 100 });
        v.CropBox = new BoundingBoxXYZ { Min = new XYZ(-50, -10, -100), Max = new XYZ(50, 50, 0), Transform = Transform.CreateTranslation(Posicion) };
        v.CropBox.Transform.BasisX = v.RightDirection; v.CropBox.Transform.BasisY = XYZ.BasisZ; v.CropBox.Transform.BasisZ = v.ViewDirection;
            _vistas[index] = v.Id;
            return v;
        }
    }
}
