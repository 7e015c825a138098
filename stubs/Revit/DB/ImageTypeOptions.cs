// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class ImageTypeOptions : IDisposable
    {
        public ImageTypeOptions(string path, bool useRelativePath, ImageTypeSource sourceType) { Path = path; UseRelativePath = useRelativePath; SourceType = sourceType; }
        public string Path { get; }
        public bool UseRelativePath { get; }
        public ImageTypeSource SourceType { get; }
        public void Dispose() { }
    }
}
