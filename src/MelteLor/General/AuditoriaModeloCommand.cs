/*
 * Audits an open Revit project model and turns what it finds into a 0–100 health index, an
 * on-screen summary and a two-sheet spreadsheet. Ejecutar runs eight collectors in a fixed order,
 * and each one appends Finding records to one shared list. Each record carries a severity label, a
 * detail text and the offending element ids. The index is computed from that list before export.
 * The spreadsheet and the summary then read the same list, sorted by severity rank.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using MelteLor.Comun;
using Result = Autodesk.Revit.UI.Result;

namespace MelteLor.General
{
    /// <summary>
    /// Audita la salud del modelo Revit y propone un Índice de Salud (0–100),
    /// un informe de decisión y un Excel con todos los hallazgos localizables.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class AuditoriaModeloCommand : ComandoSeguro
    {
        private const string Titulo = "Auditoría del modelo";

        /// <summary>
        /// The severity labels come from resources on every access. Findings are grouped and scored
        /// by plain string equality against them, so any new collector must pass one of these three
        /// properties.
        /// </summary>
        private static string GravCritica => global::Resources.Messages.BRS();
        private static string GravAviso => global::Resources.Messages.BRr();
        private static string GravSugerencia => global::Resources.Messages.BRn();

        /// <summary>
        /// Revit's entry point hands off to the public overload, so the audit can also be run with
        /// only a UIApplication.
        /// </summary>
        protected override Result Ejecutar(ExternalCommandData commandData, ref string message,
            ElementSet elements)
        {
            return Ejecutar(commandData.Application, ref message);
        }

        public Result Ejecutar(UIApplication app, ref string message)
        {
            // If the license gate rejects the command, it returns Cancelled before any document is
            // touched. A missing document or a family document ends with Failed and a message.
            if (!LicenseGate.IsCommandAllowed(app, GetType(), true)) return Result.Cancelled;
            Document doc = ModoPrueba.Documento(app);
            if (doc == null || doc.IsFamilyDocument)
            {
                message = "Abre el modelo de proyecto en Revit.";
                return Result.Failed;
            }

            var hallazgos = new List<Finding>();
            RecopilarAvisosRevit(doc, hallazgos);
            RecopilarPatronesSucios(doc, hallazgos);
            RecopilarSalas(doc, hallazgos);
            RecopilarMateriales(doc, hallazgos);
            RecopilarImportaciones(doc, hallazgos);
            RecopilarInSitu(doc, hallazgos);
            RecopilarCargasLocales(doc, hallazgos);
            RecopilarBasura(doc, hallazgos);

            // Severity totals add up element ids, not findings, so a finding with an empty id list
            // adds nothing to the score.
            int criticos = hallazgos.Where(h => h.Gravedad == GravCritica).Sum(h => h.Ids.Count);
            int avisos = hallazgos.Where(h => h.Gravedad == GravAviso).Sum(h => h.Ids.Count);
            int sugerencias = hallazgos.Where(h => h.Gravedad == GravSugerencia).Sum(h => h.Ids.Count);
            // Each deduction is capped, at 40, 30 and 15, so the index can only fall to 15. For
            // example, 3 critical ids, 45 warning ids and 42 suggestion ids give 100 − 6 − 30 − 8
            // = 56.
            int indice = Math.Max(0, 100 - Math.Min(40, criticos * 2) - Math.Min(30, avisos) - Math.Min(15, sugerencias / 5));

            string xlsx = RutaXlsx(doc);
            // A failed export clears the path and adds a suggestion finding instead. Because the
            // index is already computed, that finding shows in the summary but changes neither the
            // score nor the spreadsheet.
            try { ExportarXlsx(doc, hallazgos, indice, xlsx); }
            catch (Exception ex)
            {
                xlsx = "";
                hallazgos.Add(new Finding("Excel", GravSugerencia, "No se pudo generar: " + ex.Message, Array.Empty<ElementId>()));
            }

            // El informe muestra un resumen por grupo, no todos los identificadores.
            var lineas = hallazgos.OrderBy(h => OrdenGravedad(h.Gravedad)).Select(h =>
                $"[{h.Gravedad}] {h.Revision}: {h.Detalle}" + (h.Ids.Count > 0 ? $" ({h.Ids.Count} elementos)" : "")).ToList();
            // The path line is only added when the export succeeded, since a failure leaves xlsx
            // empty.
            if (xlsx.Length > 0) lineas.Add("Detalle completo en: " + xlsx);
            Informe.Mostrar(Titulo, $"Índice de salud del modelo: {indice}/100  —  {criticos} críticos · {avisos} avisos · {sugerencias} sugerencias.", lineas);
            return Result.Succeeded;
        }

        /// <summary>
        /// Sort rank for severities. Any label that is neither critical nor warning ranks 2,
        /// alongside suggestions.
        /// </summary>
        private static int OrdenGravedad(string g) => g == GravCritica ? 0 : g == GravAviso ? 1 : 2;

        // 1) Mensajes de editado del propio Revit.
        private static void RecopilarAvisosRevit(Document d, List<Finding> h)
        {
            // Warnings are grouped by their description text and listed most frequent first.
            // Failing element ids are de-duplicated within each group.
            foreach (var grupo in d.GetWarnings().GroupBy(w => w.GetDescriptionText()).OrderByDescending(g => g.Count()))
            {
                var ids = grupo.SelectMany(w => w.GetFailingElements()).Distinct().ToList();
                // Only the first warning decides the group's severity: Error makes it critical.
                // Otherwise, a description containing one of the listed keywords, matched
                // case-insensitively, makes it a warning, and anything else is a suggestion.
                string g = grupo.First().GetSeverity() == FailureSeverity.Error ? GravCritica :
                    grupo.Key.IndexOf("inviable", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    grupo.Key.IndexOf("unencosed", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    grupo.Key.IndexOf("room", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    grupo.Key.IndexOf("sala", StringComparison.OrdinalIgnoreCase) >= 0
                    ? GravAviso : GravSugerencia;
                h.Add(new Finding("Revisión", g, $"{grupo.Key} ({grupo.Count()})", ids));
            }
        }

        // 2) Ejemplares de familia duplicados en la misma posición.
        private static void RecopilarPatronesSucios(Document d, List<Finding> h)
        {
            var groups = new Dictionary<string, List<ElementId>>();
            foreach (var fi in new FilteredElementCollector(d).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
            {
                // Nested components, view-specific instances, instances without a category and
                // non-model categories are excluded before fingerprinting.
                if (fi.SuperComponent != null || fi.ViewSpecific || fi.Category == null ||
                    fi.Category.CategoryType != CategoryType.Model) continue;
                long cat = fi.Category.Id.Value;
                if (cat == -2000949 || cat == -2000948 || cat == -2000128 || cat == -2000127) continue;
                var bb = fi.get_BoundingBox(null);
                string cota = bb == null ? "" : $"{Dim(bb.Min.Z)}→{Dim(bb.Max.Z)}";
                string ubic = fi.Location is LocationPoint lp ? $" | P({Dim(lp.Point.X)},{Dim(lp.Point.Y)},{Dim(lp.Point.Z)})|R{Math.Round(lp.Rotation, 3)}" :
                    fi.Location is LocationCurve lc && lc.Curve.IsBound ? $" | L({Dim(lc.Curve.GetEndPoint(0).X)},{Dim(lc.Curve.GetEndPoint(0).Y)},{Dim(lc.Curve.GetEndPoint(0).Z)})-({Dim(lc.Curve.GetEndPoint(1).X)},{Dim(lc.Curve.GetEndPoint(1).Y)},{Dim(lc.Curve.GetEndPoint(1).Z)})" : "";
                // An instance with neither a point location nor a bound curve cannot be
                // fingerprinted, so it is never reported as a duplicate.
                if (ubic.Length == 0) continue;
                // Instances count as duplicates only when type id, rounded location, rotation and
                // bounding-box heights all match as text.
                string huella = $"{fi.Symbol.Id.Value} | {ubic} | {cota}";
                if (!groups.TryGetValue(huella, out var lista))
                    groups[huella] = lista = new List<ElementId>();
                lista.Add(fi.Id);
            }
            // The first instance of each matching group is kept, and every later one is reported.
            // For example, three identical chairs yield two ids.
            var dup = groups.Values.Where(g => g.Count > 1).SelectMany(g => g.Skip(1)).ToList();
            if (dup.Count > 0)
                h.Add(new Finding("Familias", GravCritica, "Muebles/equipos duplicados exactamente (misma posición, giro y cota).", dup));
        }

        /// <summary>
        /// Converts internal feet to whole millimetres, so tiny coordinate noise still produces the
        /// same fingerprint. For example, 1.0 ft gives "305".
        /// </summary>
        private static string Dim(double piesInt) => Math.Round(piesInt * 304.8).ToString("0");

        // 3) Salas mal definidas (línea frontera).
        private static void RecopilarSalas(Document d, List<Finding> h)
        {
            var salas = new FilteredElementCollector(d).OfCategory(BuiltInCategory.OST_Rooms)
                .Cast<Room>().ToList();
            // A room with no location is treated as having no boundary. A placed room counts as
            // unenclosed when its area is zero or less. Only rooms with positive area are checked
            // for a blank name.
            var sinFrontera = salas.Where(r => r.Location == null).Select(r => r.Id).ToList();
            var sinArea = salas.Where(r => r.Location != null && r.Area <= 0).Select(r => r.Id).ToList();
            var sinNombre = salas.Where(r => r.Area > 0).Where(r =>
                    string.IsNullOrWhiteSpace(r.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString()))
                .Select(r => r.Id).ToList();
            if (sinArea.Count > 0) h.Add(new Finding("Salas", GravAviso, "Salas colocadas sin superficie (área 0).", sinArea));
            if (sinFrontera.Count > 0) h.Add(new Finding("Salas", GravSugerencia, "Salas sin frontera.", sinFrontera));
            if (sinNombre.Count > 0) h.Add(new Finding("Salas", GravSugerencia, "Salas sin nombre.", sinNombre));
        }

        // 4) Elementos estructurales sin material válido.
        private static void RecopilarMateriales(Document d, List<Finding> h)
        {
            var categorias = new List<BuiltInCategory>
            {
                BuiltInCategory.OST_StructuralColumns,
                BuiltInCategory.OST_StructuralFraming,
                BuiltInCategory.OST_StructuralFoundation
            };
            var sinMaterial = new List<ElementId>();
            foreach (Element e in new FilteredElementCollector(d).WherePasses(new ElementMulticategoryFilter(categorias)).WhereElementIsNotElementType())
            {
                var mats = e.GetMaterialIds(false);
                // An element is skipped when at least one of its material ids resolves to a
                // Material. An empty list, or ids that resolve to nothing of that type, flag it.
                if (mats.Count != 0 && !mats.All(m => !(d.GetElement(m) is Material))) continue;
                sinMaterial.Add(e.Id);
            }
            if (sinMaterial.Count > 0)
                h.Add(new Finding(global::Resources.Messages.BRw(), GravAviso, global::Resources.Messages.BRX(), sinMaterial));
        }

        // 5) Importaciones.
        private static void RecopilarImportaciones(Document d, List<Finding> h)
        {
            var imports = new FilteredElementCollector(d).OfClass(typeof(ImportInstance)).Cast<ImportInstance>().ToList();
            // Import instances are split on IsLinked, and each side becomes its own finding with a
            // different severity.
            var ocultos = imports.Where(i => !i.IsLinked).Select(i => i.Id).ToList();
            var vinculos = imports.Where(i => i.IsLinked).Select(i => i.Id).ToList();
            if (ocultos.Count > 0) h.Add(new Finding("Importación", GravAviso, "DWG importados ocultos o inválidos. No cargan geometría y siguen ensuciando líneas de trabajo.", ocultos));
            if (vinculos.Count > 0) h.Add(new Finding("Importación", GravSugerencia, "Importaciones convertidas a vínculo.", vinculos));
        }

        // 6) Familias modeladas in situ.
        private static void RecopilarInSitu(Document d, List<Finding> h)
        {
            // The null-conditional chain treats an instance whose symbol or family is missing as
            // not in-place.
            var inSitu = new FilteredElementCollector(d).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                .Where(fi => fi.Symbol?.Family?.IsInPlace ?? false)
                .Select(fi => fi.Id).ToList();
            if (inSitu.Count > 0)
                h.Add(new Finding(global::Resources.Messages.BRZ(), GravSugerencia, global::Resources.Messages.BRz(), inSitu));
        }

        // 7) Familias cargadas y no usadas.
        private static void RecopilarCargasLocales(Document d, List<Finding> h)
        {
            // Collects the family of every placed instance. Null family ids are dropped before the
            // set is built.
            var usados = new HashSet<ElementId>(new FilteredElementCollector(d).OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>().Select(fi => fi.Symbol?.Family?.Id).Where(f => f != null));
            // A family counts as unused only if it is editable, not in-place, of a model category
            // and absent from the set above.
            var sinUso = new FilteredElementCollector(d).OfClass(typeof(Family)).Cast<Family>()
                .Where(f => f.IsEditable && !f.IsInPlace && f.FamilyCategory != null
                    && f.FamilyCategory.CategoryType == CategoryType.Model && !usados.Contains(f.Id))
                .Select(f => f.Id).ToList();
            if (sinUso.Count > 0)
                h.Add(new Finding("Familias", GravSugerencia, "Familias cargadas y sin ninguna instancia en el modelo.", sinUso));
        }

        // 8) Vistas que no están en ninguna lámina.
        private static void RecopilarBasura(Document d, List<Finding> h)
        {
            // A view counts as placed when some viewport references it, so views on sheets are
            // excluded by id.
            var enLamina = new HashSet<ElementId>(new FilteredElementCollector(d).OfClass(typeof(Viewport)).Cast<Viewport>().Select(v => v.ViewId));
            var sinLamina = new FilteredElementCollector(d).OfClass(typeof(View)).Cast<View>()
                .Where(v => !v.IsTemplate && v.CanBePrinted && IsBasuraView(v) && !enLamina.Contains(v.Id))
                .Select(v => v.Id).ToList();
            if (sinLamina.Count > 0)
                h.Add(new Finding("Vistas", GravSugerencia, "Vistas no impresas que no están en ninguna lámina.", sinLamina));
        }

        /// <summary>
        /// Only these plan, elevation, section and detail view types are candidates. Every other
        /// type is ignored by the view check.
        /// </summary>
        private static bool IsBasuraView(View v)
        {
            switch (v.ViewType)
            {
                case ViewType.FloorPlan:
                case ViewType.CeilingPlan:
                case ViewType.Elevation:
                case ViewType.EngineeringPlan:
                case ViewType.Section:
                case ViewType.Detail:
                    return true;
                default:
                    return false;
            }
        }

        // ----------------------- Salida Excel -------------------------

        private static string RutaXlsx(Document d)
        {
            // The spreadsheet goes next to the saved model file when that file exists, and to the
            // user's documents folder otherwise.
            string carpeta = !string.IsNullOrEmpty(d.PathName) && File.Exists(d.PathName)
                ? Path.GetDirectoryName(d.PathName)!
                : Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // Invalid file-name characters are stripped from the title. The timestamp has minute
            // precision, so two runs within the same minute target the same file name.
            string nombre = string.Concat(d.Title.Split(Path.GetInvalidFileNameChars())) + "  AUDITORIA " +
                DateTime.Now.ToString("yyyy-MM-dd_HHmm") + ".xlsx";
            return Path.Combine(carpeta, nombre);
        }

        private static void ExportarXlsx(Document d, List<Finding> hallazgos, int indice, string ruta)
        {
            var libro = new MelteLor.Comun.Xlsx();
            var resumen = libro.Hoja("Resumen");
            resumen.Titulo("Auditoría — " + d.Title);
            resumen.Fila("Fecha", DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            resumen.Fila("Índice de salud del modelo", indice + "/100");
            resumen.Vacia();
            resumen.Encabezado("Gravedad", "Revisión", "Detalle", "Elementos");
            // The summary sheet lists one row per finding in severity order. The detail sheet
            // keeps the findings in collection order.
            foreach (var hall in hallazgos.OrderBy(h => OrdenGravedad(h.Gravedad)))
                resumen.Fila(hall.Gravedad, hall.Revision, hall.Detalle, hall.Ids.Count);
            resumen.Ancho(0, 10).Ancho(1, 22).Ancho(2, 90).Ancho(3, 10);

            var det = libro.Hoja("Detalle");
            det.Encabezado("Gravedad", "Revisión", "Detalle", "Id", "Categoría", "Nombre", "Nivel");
            foreach (var hall in hallazgos)
                foreach (var id in hall.Ids.Take(2000))
                {
                    // Ids that no longer resolve to an element still get a row, with empty
                    // category, name and level.
                    var e = d.GetElement(id);
                    det.Fila(hall.Gravedad, hall.Revision, hall.Detalle, id.Value,
                        e?.Category?.Name ?? "", e?.Name ?? "",
                        (e != null ? d.GetElement(e.LevelId) as Level : null)?.Name ?? "");
                }
            det.Ancho(2, 60).Congelar(1, 0);
            libro.Guardar(ruta);
        }

        public AuditoriaModeloCommand()
        {
        }

        /// <summary>
        /// One audit result: review group, severity label, detail text and the element ids it
        /// applies to. Ids.Count feeds both the score and the element counts shown.
        /// </summary>
        private sealed record Finding(string Revision, string Gravedad, string Detalle, IList<ElementId> Ids);
    }
}
