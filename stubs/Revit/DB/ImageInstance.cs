// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class ImageInstance : Element
    {
        /// <summary>
        /// Width and height start at 1 whatever the image file holds, while in Revit an image
        /// instance takes its size from its image.
        /// </summary>
        private double _ancho = 1, _alto = 1;
        public new XYZ Location { get; private set; } = XYZ.Zero;
        public BoxPlacement Placement { get; private set; }
        public bool LockProportions { get; set; }
        public DrawLayer DrawLayer { get; set; }
        public double Height { get => _alto; set { if (LockProportions) _ancho *= value / _alto; _alto = value; } }
        public double Width { get => _ancho; set { if (LockProportions) _alto *= value / _ancho; _ancho = value; } }

        public static ImageInstance Create(Document document, View view, ElementId typeId, ImagePlacementOptions options)
            => document.Add(new ImageInstance { OwnerViewId = view.Id, TypeId = typeId, Location = options.Location, Placement = options.PlacementPoint });

        public void SetLocation(XYZ location, BoxPlacement alignment) { Location = location; Placement = alignment; }
    }
}
