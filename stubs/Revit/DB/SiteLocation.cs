// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>The project's place on Earth: angles in radians, time zone in hours.</summary>
    public class SiteLocation : Element
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double TimeZone { get; set; }
        public string PlaceName { get; set; } = "";
    }
}
