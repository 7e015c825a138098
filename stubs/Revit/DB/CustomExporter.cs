// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class CustomExporter : IDisposable
    {
        private readonly Document _doc;
        private readonly IExportContext _context;
        public CustomExporter(Document document, IExportContext context) { _doc = document; _context = context; }
        public bool IncludeGeometricObjects { get; set; }
        public bool ShouldStopOnError { get; set; }
        public void Export(View view) => throw new NotSupportedException("The host's rendering export is not part of the stand-in.");
        public void Dispose() { }
    }
}
