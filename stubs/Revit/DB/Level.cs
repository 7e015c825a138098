// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class Level : DatumPlane
    {
        public double Elevation { get; set; }
        public double ProjectElevation => Elevation;
        public Reference GetPlaneReference() => new Reference(this);
        public static Level Create(Document document, double elevation) => document.Add(new Level { Elevation = elevation, Category = new Category(BuiltInCategory.OST_Levels) });
        private readonly HashSet<(long, DatumEnds)> _burbujas = new();
        public bool Extendido3D { get; private set; }
        public bool CanBeVisibleInView(View view) => view != null;
        public void Maximize3DExtents() => Extendido3D = true;
        public bool IsBubbleVisibleInView(DatumEnds datumEnd, View view) => _burbujas.Contains((view.Id.Value, datumEnd));
        public void ShowBubbleInView(DatumEnds datumEnd, View view) => _burbujas.Add((view.Id.Value, datumEnd));
        public void HideBubbleInView(DatumEnds datumEnd, View view) => _burbujas.Remove((view.Id.Value, datumEnd));
    }
}
