// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class Level : Element
    {
        public double Elevation { get; set; }
        public double ProjectElevation => Elevation;

        public static Level Create(Document document, double elevation)
        {
            var nivel = document.Add(new Level { Elevation = elevation, Category = Category.GetCategory(document, BuiltInCategory.OST_Levels) });
            nivel.Name = "Nivel " + nivel.Id;
            return nivel;
        }
    }
}
