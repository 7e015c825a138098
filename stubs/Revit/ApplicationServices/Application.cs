// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
using System.IO;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        public string VersionNumber { get; set; } = "2025";
        public double ShortCurveTolerance => 0.00256026455729167;
        public string SharedParametersFilename { get; set; } = "";

        /// <summary>A new family document from a template file (the template must exist).</summary>
        public Document NewFamilyDocument(string templateFileName)
        {
            if (!File.Exists(templateFileName)) throw new Exceptions.FileNotFoundException("The template does not exist: " + templateFileName);
            return new Document { IsFamilyDocument = true, Title = Path.GetFileNameWithoutExtension(templateFileName) };
        }

        /// <summary>The shared-parameter file SharedParametersFilename names, or null when it does not exist.</summary>
        public DefinitionFile OpenSharedParameterFile() => File.Exists(SharedParametersFilename) ? new DefinitionFile(SharedParametersFilename) : null;
    }
}
