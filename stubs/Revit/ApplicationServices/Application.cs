// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        public string VersionNumber { get; set; } = "2025";
        public double ShortCurveTolerance => 0.00256026455729167;
        public Autodesk.Revit.Creation.Application Create { get; } = new Autodesk.Revit.Creation.Application();
        public string SharedParametersFilename { get; set; } = "";
        private static readonly Dictionary<string, Autodesk.Revit.DB.DefinitionFile> _sharedFiles = new();
        /// <summary>Stand-in: the shared-parameter file named by SharedParametersFilename, kept in memory; null when it does not exist.</summary>
        public Autodesk.Revit.DB.DefinitionFile OpenSharedParameterFile()
        {
        if (string.IsNullOrEmpty(SharedParametersFilename) || !System.IO.File.Exists(SharedParametersFilename)) return null;
        lock (_sharedFiles) return _sharedFiles.TryGetValue(SharedParametersFilename, out var f) ? f : _sharedFiles[SharedParametersFilename] = new Autodesk.Revit.DB.DefinitionFile(SharedParametersFilename);
        }
        /// <summary>The stand-in cannot read .rvt files.</summary>
        public Autodesk.Revit.DB.Document OpenDocumentFile(string fileName) => throw new NotSupportedException("The stand-in cannot open " + fileName);
    }
}
