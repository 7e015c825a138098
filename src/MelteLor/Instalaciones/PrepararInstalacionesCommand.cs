/*
 * Copies element types from up to three template files, found under the shared application-data
 * folder of the running Revit version, into the open project. The command checks the license and
 * the target document, then finds each file with RutaInstalacion and asks the user which sets to
 * import. It opens each chosen file in turn and passes it to CopiarConjunto with a selector that
 * picks the ids to copy. Summary lines and problem lines collect in two lists and are shown
 * together at the end, after a pass over the prefixed pipe types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using MelteLor.Comun;

namespace MelteLor.Instalaciones
{
    // Copia al proyecto actual los tipos de los tres conjuntos de instalaciones
    // instalados en la carpeta de datos comunes del año activo.

    [Transaction(TransactionMode.Manual)]
    public partial class PrepararInstalacionesCommand : ComandoSeguro
    {
        private const string Titulo = "Preparar instalaciones";
        private const string Prefijo = "MelteLor - ";

        /// <summary>
        /// Returns Cancelled when the license check fails or the form is dismissed, and Failed when
        /// there is no project document or it is a family document. Otherwise it returns Succeeded,
        /// even if every set reported a problem, because copy errors are collected in problemas
        /// instead of ending the command.
        /// </summary>
        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var app = commandData.Application;
            if (!LicenseGate.IsCommandAllowed(app, GetType(), true))
                return Result.Cancelled;

            var doc = ModoPrueba.Documento(app);
            if (doc == null || doc.IsFamilyDocument)
            {
                message = Resources.Messages.ZU();
                return Result.Failed;
            }

            // Each path is null when the folder is missing, the search throws, or no file matches,
            // and that null drives the form defaults and the problem lines below.
            string rutaFontaneria = RutaInstalacion(app, Resources.Messages.Bmf());
            string rutaEsquemas = RutaInstalacion(app, Resources.Messages.BmG());
            string rutaHvac = RutaInstalacion(app, Resources.Messages.Bmg());

            var formulario = new Formulario(Resources.Messages.BmH(), Resources.Messages.Bmh())
            {
                BotonAceptar = Resources.Messages.BmI()
            };
            // A checkbox starts ticked only when its file was found, and its description takes
            // different fragments depending on whether the path is null.
            formulario.SiNo(Resources.Messages.jl(), Resources.Messages.BI() + (rutaFontaneria == null ? Resources.Messages.Bmi() : Resources.Messages.bu()) + Resources.Messages.BmJ() + (rutaFontaneria == null ? Resources.Messages.Bmj() : Resources.Messages.bu()), rutaFontaneria != null);
            formulario.SiNo(Resources.Messages.jP(), Resources.Messages.BL() + (rutaHvac == null ? Resources.Messages.Bmi() : Resources.Messages.bu()) + Resources.Messages.BmK() + (rutaHvac == null ? Resources.Messages.Bmj() : Resources.Messages.bu()), rutaHvac != null);
            formulario.SiNo(Resources.Messages.BLx(), Resources.Messages.Blr() + (rutaEsquemas == null ? Resources.Messages.Bmi() : Resources.Messages.bu()) + Resources.Messages.Bmk() + (rutaEsquemas == null ? Resources.Messages.Bmj() : Resources.Messages.bu()), rutaEsquemas != null);
            // The note shows the folder of the first path found, in the order plumbing, HVAC,
            // schemes.
            formulario.Nota(Resources.Messages.BmL() + Path.GetDirectoryName(rutaFontaneria ?? rutaHvac ?? rutaEsquemas ?? Resources.Messages.bu()) + Resources.Messages.GS());
            if (!formulario.Mostrar(app))
                return Result.Cancelled;

            var resumen = new List<string>();
            var problemas = new List<string>();

            // Cada conjunto se abre como documento aparte y sus tipos se copian al actual.
            // El grupo de transacciones asimila las copias en una sola operación.
            using (var grupo = new TransactionGroup(doc, Resources.Messages.Bml()))
            {
                grupo.Start();
                // A set that is ticked but has no file adds a problem line and copies nothing.
                if (formulario.LeerSiNo(Resources.Messages.jl()))
                {
                    if (rutaFontaneria == null) problemas.Add(Resources.Messages.BmM());
                    else CopiarConjunto(app, doc, rutaFontaneria, Resources.Messages.BI(), d => TiposDeFamilia(d, doc), resumen, problemas);
                }

                if (formulario.LeerSiNo(Resources.Messages.jP()))
                {
                    if (rutaHvac == null) problemas.Add(Resources.Messages.Bmm());
                    else CopiarConjunto(app, doc, rutaHvac, Resources.Messages.BL(), d => IdsCopiables(d, doc), resumen, problemas);
                }

                if (formulario.LeerSiNo(Resources.Messages.BLx()))
                {
                    if (rutaEsquemas == null) problemas.Add(Resources.Messages.BmN());
                    else CopiarConjunto(app, doc, rutaEsquemas, Resources.Messages.Blr(), d => TiposVarios(d, doc), resumen, problemas);
                }

                // Assimilate merges the transactions that CopiarConjunto committed into one
                // operation under the group's name.
                grupo.Assimilate();
            }

            // Tipos de tubería con prefijo: se resume si tienen reglas de codo y de unión.
            foreach (PipeType tipo in new FilteredElementCollector(doc).OfClass(typeof(PipeType))
                .Cast<PipeType>().Where(t => t.Name.StartsWith(Resources.Messages.BmU())).ToList())
            {
                // The three results are: both elbow and junction rules give BmP, elbow rules only
                // give Bmo, and anything else gives BmO, including junction rules alone.
                RoutingPreferenceManager rpm = tipo.RoutingPreferenceManager;
                bool tieneCodo = rpm.GetNumberOfRules(RoutingPreferenceRuleGroupType.Elbows) > 0;
                bool tieneUnion = rpm.GetNumberOfRules(RoutingPreferenceRuleGroupType.Junctions) > 0;
                resumen.Add(Resources.Messages.Bmn() + tipo.Name + Resources.Messages.Sh() +
                    (tieneCodo & tieneUnion ? Resources.Messages.BmP() : tieneCodo ? Resources.Messages.Bmo() : Resources.Messages.BmO()));
            }

            resumen.Add(Resources.Messages.Bmp());
            // Bmp is always added, so Count > 1 only when a set or a pipe type added a line. With
            // nothing ticked and no prefixed pipe types, Count is 1 and the BmQ heading is used.
            Informe.Mostrar(Resources.Messages.BmH(), resumen.Count > 1 ? Resources.Messages.Bmq() : Resources.Messages.BmQ(), resumen.Concat(problemas));
            return Result.Succeeded;
        }

        // Ruta del archivo de la instalación dentro de la carpeta de datos comunes del
        // año activo; entre homónimos gana el de mejor prioridad.
        private static string RutaInstalacion(UIApplication app, string base1)
        {
            // The version number is appended to a fixed folder name, so each Revit version
            // searches its own folder.
            string carpeta = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Resources.Messages.all(), Resources.Messages.alM() + app.Application.VersionNumber, Resources.Messages.BmR());
            if (!Directory.Exists(carpeta))
                return null;

            List<string> candidatas;
            try
            {
                // The pattern is the base name plus a fixed suffix, searched through all
                // subfolders. Any exception during the search yields null, the same as a missing
                // folder.
                candidatas = Directory.EnumerateFiles(carpeta, base1 + Resources.Messages.Bmr(), SearchOption.AllDirectories).ToList();
            }
            catch (Exception)
            {
                return null;
            }

            // The lowest rank from PrioridadArchivo wins, and ties fall back to case-insensitive
            // path order, so the choice is deterministic. An empty list returns null.
            return candidatas.OrderBy(PrioridadArchivo).ThenBy(r => r, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
        }

        // Orden de preferencia entre archivos homónimos: el valor menor manda.
        internal static int PrioridadArchivo(string ruta)
        {
            string archivo = Path.GetFileName(ruta);
            string carpeta = Path.GetFileName(Path.GetDirectoryName(ruta) ?? Resources.Messages.bu());
            // The rules are tried in order and the first match decides. A parent folder starting
            // with Bmu, ignoring case, or a file name containing BmV, case-sensitive, gives 0. Bmv
            // in the name gives 1, and BmW in the folder gives 3. For example, a folder that meets
            // both the first rule and the BmW rule still gets 0.
            if (carpeta.StartsWith(Resources.Messages.Bmu(), StringComparison.OrdinalIgnoreCase) ||
                archivo.IndexOf(Resources.Messages.BmV(), StringComparison.Ordinal) >= 0) return 0;
            if (archivo.IndexOf(Resources.Messages.Bmv(), StringComparison.OrdinalIgnoreCase) >= 0) return 1;
            if (carpeta.IndexOf(Resources.Messages.BmW(), StringComparison.OrdinalIgnoreCase) >= 0) return 3;
            return 2;
        }

        // --- Copia a un documento del conjunto ------------------------------------

        private static void CopiarConjunto(UIApplication app, Document doc, string ruta, string etiqueta,
            Func<Document, List<ElementId>> ids, List<string> resumen, List<string> problemas)
        {
            // It starts as null so that the finally block closes only a document that actually
            // opened.
            Document origen = null;
            try
            {
                origen = app.Application.OpenDocumentFile(ruta);
                List<ElementId> seleccion;
                using (var t = new Transaction(origen, Resources.Messages.KF()))
                {
                    t.Start();
                    seleccion = ids(origen);
                    t.Commit();
                }

                // With nothing to copy, the set reports BmS and the target gets no transaction,
                // while finally still closes the source.
                if (seleccion.Count == 0)
                {
                    resumen.Add(etiqueta + Resources.Messages.BmS());
                    return;
                }

                // Every element type in the project is counted, so the figure is the net change
                // across all type classes. For example, 120 before and 135 after reports 15.
                int antes = ContarTipos(doc);
                using (var t = new Transaction(doc, Resources.Messages.Bms() + etiqueta))
                {
                    FailureHandlingOptions opciones = t.GetFailureHandlingOptions();
                    opciones.SetFailuresPreprocessor(new SinAvisos());
                    t.SetFailureHandlingOptions(opciones);
                    t.Start();
                    var copyPasteOptions = new CopyPasteOptions();
                    copyPasteOptions.SetDuplicateTypeNamesHandler(new DuplicateTypeHandler());
                    // Ante nombres repetidos se conservan los tipos del destino.
                    ElementTransformUtils.CopyElements(origen, seleccion, doc, Transform.Identity, copyPasteOptions);
                    t.Commit();
                }
                resumen.Add(string.Format(Resources.Messages.BmT(), etiqueta, ContarTipos(doc) - antes));
            }
            catch (Exception ex)
            {
                // Any failure, including a failure to open the file, becomes one problem line for
                // this set, and the remaining sets still run.
                problemas.Add(etiqueta + Resources.Messages.Bmt() + ex.Message + Resources.Messages.GS());
            }
            finally
            {
                // Errors while closing are swallowed so they cannot replace the result already
                // recorded.
                try { origen?.Close(false); }
                catch { }
            }
        }

        private static int ContarTipos(Document doc)
        {
            return new FilteredElementCollector(doc).WhereElementIsElementType().GetElementCount();
        }

        // Copia todos los tipos del origen; cuando dos comparten nombre gana el primero.
        private static List<ElementId> TodosLosTipos<T>(Document origen, Document destino) where T : ElementType
        {
            // Keys join the family name, the nK separator and the type name, and must be built the
            // same way as at the checks below.
            var enDoc = new HashSet<string>(
                new FilteredElementCollector(destino).OfClass(typeof(T)).Cast<T>().Select(t => t.FamilyName + Resources.Messages.nK() + t.Name));
            var resultado = new List<ElementId>();
            foreach (T tipo in new FilteredElementCollector(origen).OfClass(typeof(T)).Cast<T>())
            {
                // Los tipos del origen se renombran con el prefijo antes de copiarlos.
                string nombre = tipo.Name.StartsWith(Resources.Messages.BmU()) ? tipo.Name : (Resources.Messages.BmU() + tipo.Name);
                // A type is skipped when its prefixed name already exists in the same family in
                // the target or was claimed by an earlier source type. For example, if the target
                // already has the prefixed "A" in that family, the source's "A" is left out.
                if (enDoc.Contains(tipo.FamilyName + Resources.Messages.nK() + nombre)) continue;
                // A type whose rename throws is left out of the result and its key is not
                // recorded.
                try { tipo.Name = nombre; }
                catch { continue; }
                enDoc.Add(tipo.FamilyName + Resources.Messages.nK() + nombre);
                resultado.Add(tipo.Id);
            }
            return resultado;
        }

        /// <summary>
        /// Whole families are filtered by name. A family already loaded in the target adds none of
        /// its symbols, even if the source holds extra types for it.
        /// </summary>
        private static List<ElementId> TodosLosTipos(Document origen, Document destino, params BuiltInCategory[] cats)
        {
            var enDoc = new HashSet<string>(
                new FilteredElementCollector(destino).OfClass(typeof(Family)).Cast<Family>().Select(f => f.Name));
            var resultado = new List<ElementId>();
            foreach (BuiltInCategory cat in cats)
            {
                foreach (FamilySymbol tipo in new FilteredElementCollector(origen).OfCategory(cat).WhereElementIsElementType().OfType<FamilySymbol>())
                {
                    if (!enDoc.Contains(tipo.FamilyName)) resultado.Add(tipo.Id);
                }
            }
            return resultado;
        }

        /// <summary>
        /// Matches on the plain type name of T only, with no renaming and no family key.
        /// </summary>
        private static List<ElementId> NuevosTipos<T>(Document origen, Document destino) where T : ElementType
        {
            var enDoc = new HashSet<string>(
                new FilteredElementCollector(destino).OfClass(typeof(T)).Cast<T>().Select(t => t.Name));
            return new FilteredElementCollector(origen).OfClass(typeof(T)).Cast<T>()
                .Where(t => !enDoc.Contains(t.Name)).Select(t => t.Id).ToList();
        }

        /// <summary>
        /// Conduit types go in under the prefix, followed by conduit fitting symbols from families
        /// the target does not already have.
        /// </summary>
        private static List<ElementId> IdsCopiables(Document d, Document e)
        {
            List<ElementId> ids = TodosLosTipos<ConduitType>(d, e);
            ids.AddRange(TodosLosTipos(d, e, BuiltInCategory.OST_ConduitFitting));
            return ids;
        }

        /// <summary>
        /// Fontanería: pipe types under the prefix, new piping system types, and the pipe fitting,
        /// accessory and fixture symbols of families the target does not already have.
        /// </summary>
        private static List<ElementId> TiposDeFamilia(Document d, Document e)
        {
            List<ElementId> ids = TodosLosTipos<PipeType>(d, e);
            ids.AddRange(NuevosTipos<PipingSystemType>(d, e));
            ids.AddRange(TodosLosTipos(d, e, BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_PlumbingFixtures));
            return ids;
        }

        /// <summary>
        /// Every other type whose name the target does not have yet.
        /// </summary>
        private static List<ElementId> TiposVarios(Document d, Document e) => NuevosTipos<ElementType>(d, e);

        private sealed class DuplicateTypeHandler : IDuplicateTypeNamesHandler
        {
            /// <summary>
            /// It is used for every set and ignores args, so every name collision in a copy gets
            /// the same answer.
            /// </summary>
            public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args)
            {
                return DuplicateTypeAction.UseDestinationTypes;
            }
        }
    }
}
