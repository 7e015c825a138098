// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class SunAndShadowSettings : Element
    {
        /// <summary>Nominal time zone of a place from its longitude (radians): one hour per 15°.</summary>
        public static double CalculateTimeZone(double latitude, double longitude) => Math.Round(longitude * 180.0 / Math.PI / 15.0);
    }
}
