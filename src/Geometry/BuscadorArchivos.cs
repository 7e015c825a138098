/*
 * Finds a file (a family template) by its name: the first of the names given that exists as it is,
 * or under the host's family-template folder or one of its subfolders. Null when none is found.
 */
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;

namespace Geometry
{
    internal static class BuscadorArchivos
    {
        public static string? BuscarArchivo(Application app, string[] nombres)
        {
            string carpeta = app?.FamilyTemplatePath ?? "";
            foreach (string nombre in nombres)
            {
                if (File.Exists(nombre)) return Path.GetFullPath(nombre);
                if (carpeta.Length == 0 || !Directory.Exists(carpeta)) continue;
                string ruta = Path.Combine(carpeta, nombre);
                if (File.Exists(ruta)) return ruta;
                string? hallada = Directory.EnumerateFiles(carpeta, Path.GetFileName(nombre), SearchOption.AllDirectories).FirstOrDefault();
                if (hallada != null) return hallada;
            }
            return null;
        }
    }
}
