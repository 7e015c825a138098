// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
using System.IO;
using Autodesk.Revit.DB;
namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        public string VersionNumber { get; set; } = "2025";
        public double ShortCurveTolerance => 0.00256026455729167;
        public string FamilyTemplatePath { get; set; } = "";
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
        /// <summary>Stand-in only: the library assets the application offers.</summary>
        public List<Autodesk.Revit.DB.Visual.Asset> Assets { get; } = new();
        public IList<Autodesk.Revit.DB.Visual.Asset> GetAssets(Autodesk.Revit.DB.Visual.AssetType assetType) => Assets;
        /// <summary>A new family document from a template file (the template must exist).</summary>
        public Document NewFamilyDocument(string templateFileName)
        {
            if (!File.Exists(templateFileName)) throw new Exceptions.FileNotFoundException("The template does not exist: " + templateFileName);
            var familia = new Document { IsFamilyDocument = true, Title = Path.GetFileNameWithoutExtension(templateFileName) };
            familia.Add(new ViewPlan { Name = familia.Title }); // the template's plan view
            return familia;
        }
        public string Language { get; set; } = System.Globalization.CultureInfo.CurrentUICulture.EnglishName;
        public event EventHandler<Autodesk.Revit.DB.Events.DocumentChangedEventArgs> DocumentChanged;
        public IDictionary<string, string> LibraryPaths { get; set; } = new Dictionary<string, string>();
        public IDictionary<string, string> GetLibraryPaths() => LibraryPaths;
    }
}
