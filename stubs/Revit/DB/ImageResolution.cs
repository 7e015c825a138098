// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public enum ImageResolution
    {
        DPI_72,
        DPI_150,
        DPI_300,
        DPI_600,
    }
}
