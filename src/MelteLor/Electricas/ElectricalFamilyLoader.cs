/*
 * Familias eléctricas que usan los comandos de Electricas: carga por nombre (el .rfa junto al
 * complemento o en la carpeta de plantillas de familia), búsqueda del tipo de una familia y
 * asignación del sistema de distribución de un tablero.
 */
#pragma warning disable CS8600, CS8601, CS8602, CS8604, CS8625
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace MelteLor.Electricas
{
    internal static class ElectricalFamilyLoader
    {
        /// <summary>Carga las familias que el documento aún no tiene. Devuelve los nombres que no se
        /// encontraron; los fallos de carga se agregan a <paramref name="avisos"/>.</summary>
        public static List<string> LoadFamilies(Document doc, string[] familias, List<string> avisos)
        {
            var faltantes = new List<string>();
            string carpeta = Path.GetDirectoryName(typeof(ElectricalFamilyLoader).Assembly.Location) ?? "";
            foreach (string nombre in familias)
            {
                if (new FilteredElementCollector(doc).OfClass(typeof(Family)).Any(f => f.Name == nombre)) continue;
                string ruta = global::Geometry.BuscadorArchivos.BuscarArchivo(doc.Application,
                    new[] { Path.Combine(carpeta, nombre + ".rfa"), nombre + ".rfa" });
                if (ruta == null) { faltantes.Add(nombre); continue; }
                try
                {
                    if (!doc.LoadFamily(ruta, out Family _)) faltantes.Add(nombre);
                }
                catch (Exception ex) { avisos.Add(nombre + ": " + ex.Message); }
            }
            return faltantes;
        }

        /// <summary>El primer tipo de la familia con ese nombre, o null.</summary>
        public static FamilySymbol FindFamilySymbol(Document doc, string familia) =>
            new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .FirstOrDefault(s => s.FamilyName == familia);

        /// <summary>Da al tablero el primer sistema de distribución del documento, si no tiene uno.</summary>
        public static void AssignDistributionSystem(Document doc, FamilyInstance tablero)
        {
            if (tablero.MEPModel is not ElectricalEquipment equipo)
                throw new InvalidOperationException(tablero.Name);
            if (equipo.DistributionSystem != ElementId.InvalidElementId) return;
            ElementId sistema = new FilteredElementCollector(doc).OfClass(typeof(DistributionSysType)).FirstElementId();
            if (sistema == ElementId.InvalidElementId) throw new InvalidOperationException(nameof(DistributionSysType));
            equipo.DistributionSystem = sistema;
        }
    }
}
