// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class Level : Element
    {
        public double Elevation { get; set; }
        public double ProjectElevation { get; set; }
        public Reference GetPlaneReference() => new Reference(this);
        public static Level Create(Document document, double elevation) => document.Add(new Level { Elevation = elevation, Category = new Category(BuiltInCategory.OST_Levels) });
    }
}
