// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class ImageType : ElementType
    {
        public string Path { get; private set; }
        public static ImageType Create(Document document, ImageTypeOptions options)
            => document.Add(new ImageType { Path = options.Path, Name = System.IO.Path.GetFileName(options.Path) });
    }
}
