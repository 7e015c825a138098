/*
 * Exports the model's printable sheets, or only the selected sheets, as PDF and/or DWG files into
 * a folder the user chooses, then shows a summary. The command checks the licence and the
 * document, gathers the eligible sheets and the current selection, and asks for options in a form.
 * It then sorts the sheets with SheetNumberComparer and exports them. Both Sanear overloads build
 * the file names by removing characters that are invalid in file names. Each failure is collected
 * as text rather than stopping the run, so every sheet is attempted, and the result is Succeeded
 * if at least one file was exported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using MelteLor.Comun;

namespace MelteLor.Documentacion
{
    /// <summary>
    /// Exporta las láminas del proyecto a PDF y/o DWG en la carpeta elegida.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ExportarLaminasCommand : ComandoSeguro
    {
        private const string Titulo = "Exportar láminas";

        /// <summary>
        /// Drops the element set and forwards to the public overload, so the Revit entry and the
        /// embedded entry run the same code.
        /// </summary>
        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
            => Ejecutar(commandData.Application, ref message);

        /// <summary>Punto de entrada para el comando embebido.</summary>
        public Result Ejecutar(UIApplication app, ref string message)
        {
            // The licence check comes first, so a refusal cancels before the document is touched.
            if (!LicenseGate.IsCommandAllowed(app, GetType(), true)) return Result.Cancelled;
            var uidoc = app.ActiveUIDocument;
            var doc = ModoPrueba.Documento(app);
            // A missing document or a family document ends with Failed and a message for Revit to
            // show.
            if (doc == null || doc.IsFamilyDocument)
            {
                message = Resources.Messages.AbrirProyecto;
                return Result.Failed;
            }

            // Only sheets that are not placeholders and can be printed are eligible; if none
            // exist, the command cancels after a notice.
            var disponibles = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .Where(s => !s.IsPlaceholder && s.CanBePrinted).ToList();
            if (disponibles.Count == 0)
            {
                Aviso.Mostrar(Resources.Messages.Exportar_Laminas, Resources.Messages.No_hay_laminas_en_el_proyecto);
                return Result.Cancelled;
            }

            List<ElementId> ids;
            if (ModoPrueba.Activo)
                ids = ModoPrueba.Seleccion ?? new List<ElementId>();
            else
                ids = uidoc?.Selection.GetElementIds().ToList() ?? new List<ElementId>();
            // OfType drops selected elements that are not sheets, so a selection with no sheets in
            // it falls back to exporting every eligible sheet.
            var seleccion = ids.Select(doc.GetElement).OfType<ViewSheet>().ToList();

            // The default folder is the saved file's folder when that file exists on disk,
            // otherwise the user's Personal folder; a subfolder named from the current time is
            // appended.
            var carpetaSugerida = !string.IsNullOrEmpty(doc.PathName) && System.IO.File.Exists(doc.PathName)
                ? System.IO.Path.GetDirectoryName(doc.PathName)
                : Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            var form = new Formulario(Resources.Messages.Exportar_Laminas,
                (seleccion.Count > 0
                    ? string.Format(Resources.Messages.Seleccion_de_laminas, seleccion.Count, disponibles.Count)
                    : string.Format(Resources.Messages.Todas_las_laminas_del_proyecto, disponibles.Count)))
            {
                BotonAceptar = Resources.Messages.Exportar
            };
            // The chosen index drives the export: 0 gives one PDF per sheet, 1 gives a single
            // combined PDF, 2 gives DWG per sheet, and 3 gives both PDF and DWG per sheet.
            form.Opcion(Resources.Messages.que_exportar, Resources.Messages.que_exportar_d,
                new[] { Resources.Messages.Opcion_r, Resources.Messages.Opcion_l, Resources.Messages.Opcion_r_2, Resources.Messages.Opcion_l_2 }, 0);
            form.Cadena(Resources.Messages.carpeta_destino, Resources.Messages.carpeta_destino_d, System.IO.Path.Combine(carpetaSugerida, string.Format(Resources.Messages.YDhm, DateTime.Now)));
            // Index 1 of this option sets soloNumero, so files are named by sheet number only
            // instead of number plus name.
            form.Opcion(Resources.Messages.formato, Resources.Messages.formato_d,
                new[] { Resources.Messages.Opcion_r_3, Resources.Messages.Opcion_l_3 }, 0);
            // Defaults to yes; yes exports PDF in colour and no exports it in grayscale.
            form.SiNo(Resources.Messages.Opcion_l_4, Resources.Messages.Solo_aplica_a_PDF__Blanco_y_negro_reduce_el_peso_del_archivo, true);

            if (!form.Mostrar(app)) return Result.Cancelled;
            int opcion = form.LeerOpcion(Resources.Messages.que_exportar);
            string carpeta = form.LeerCadena(Resources.Messages.carpeta_destino).Trim();
            bool soloNumero = form.LeerOpcion(Resources.Messages.formato) == 1;

            // Orden por numeración: numérico natural ("1-2" < "1-10" < "13"), no alfabético puro.
            var lista = (seleccion.Count > 0 ? seleccion : disponibles)
                .OrderBy(s => s.SheetNumber, new SheetNumberComparer()).ToList();

            // CreateDirectory also succeeds when the folder already exists; any failure, such as
            // an invalid path, stops the command with Failed.
            try { System.IO.Directory.CreateDirectory(carpeta); }
            catch (Exception ex) { Aviso.Mostrar(Resources.Messages.Exportar_Laminas, Resources.Messages.No_se_pudo_crear_la_carpeta_destino__ + ex.Message); return Result.Failed; }

            var errores = new List<string>();
            int okPdf = 0, okDwg = 0;

            if (opcion == 0 || opcion == 1 || opcion == 3)   // hoja por hoja o todas juntas
            {
                // One options object is shared by every PDF export, and only FileName changes
                // between calls.
                var pdfOpciones = new PDFExportOptions
                {
                    ColorDepth = form.LeerSiNo(Resources.Messages.Opcion_l_4) ? ColorDepthType.Color : ColorDepthType.GrayScale,
                    ExportQuality = PDFExportQualityType.DPI600,
                    PaperFormat = ExportPaperFormat.Default,
                    ZoomType = ZoomType.Zoom,
                    ZoomPercentage = 100,
                    HideCropBoundaries = true, HideReferencePlane = true, HideScopeBoxes = true, HideUnreferencedViewTags = true,
                    Combine = true
                };
                if (opcion == 1)   // un único PDF con todas las láminas
                {
                    // On success the combined file counts every sheet, so exporting 12 sheets
                    // leaves okPdf at 12, and the summary reports that figure.
                    pdfOpciones.FileName = Sanear(doc.Title);
                    try { if (doc.Export(carpeta, lista.Select(s => s.Id).ToList(), pdfOpciones)) okPdf += lista.Count; }
                    catch (Exception ex) { errores.Add(Resources.Messages.Exportacion_combinada__ + ex.Message); }
                }
                else
                {
                    // A false return and an exception are both recorded with the sheet number, and
                    // the loop continues with the next sheet.
                    foreach (var sh in lista)
                    {
                        pdfOpciones.FileName = Sanear(sh, soloNumero);
                        try { if (doc.Export(carpeta, new List<ElementId> { sh.Id }, pdfOpciones)) okPdf++; else errores.Add(sh.SheetNumber + Resources.Messages.No_se_pudo_exportar_a_PDF_); }
                        catch (Exception ex) { errores.Add(sh.SheetNumber + Resources.Messages.__PDF + ex.Message); }
                    }
                }
            }
            if (opcion == 2 || opcion == 3)  // DWG hoja por hoja (el DWG de vista única no combina varias láminas)
            {
                // Each DWG call receives one sheet and takes its file name as an argument instead
                // of from the options.
                var dwgOpciones = new DWGExportOptions { MergedViews = true, SharedCoords = false };
                foreach (var sh in lista)
                {
                    try { if (doc.Export(carpeta, Sanear(sh, soloNumero), new List<ElementId> { sh.Id }, dwgOpciones)) okDwg++; else errores.Add(sh.SheetNumber + Resources.Messages.No_se_pudo_exportar_a_DWG_); }
                    catch (Exception ex) { errores.Add(sh.SheetNumber + Resources.Messages._DWG_ + ex.Message); }
                }
            }

            // With okPdf 5 and okDwg 5, the summary joins the PDF part, the conjunction and the
            // DWG part, then names the folder; when both counts are 0, advisory text replaces the
            // folder.
            string resumen = (okPdf > 0 ? (opcion == 1 ? string.Format(Resources.Messages.Exportada_una_unica_lamina_PDF_combinada__0_, okPdf) : string.Format(Resources.Messages.PDFs_exportados__0, okPdf)) : "")
                          + (okPdf > 0 && okDwg > 0 ? Resources.Messages.__y_ : "")
                          + (okDwg > 0 ? string.Format(Resources.Messages.DWGs_exportados__0, okDwg) : "")
                          + (okPdf + okDwg == 0 ? Resources.Messages._Revisa_los_detalles_de_arriba_sobre_por_que_no_se_pudo_COMo_la_carpeta_esta_abierta_o_bloqueada__ : Resources.Messages._en_ + carpeta)
                          + ".";
            // Lists every attempted sheet number first, whatever the outcome of each export.
            errores.Insert(0, Resources.Messages.Exportadas_ + string.Join(", ", lista.Select(s => s.SheetNumber)));
            Informe.Mostrar(Resources.Messages.Exportar_Laminas, resumen, errores);
            return okPdf + okDwg > 0 ? Result.Succeeded : Result.Failed;
        }

        /// <summary>Quita del nombre los caracteres no válidos para un nombre de archivo (como "/").</summary>
        private static string Sanear(string nombre)
            => string.Concat(nombre.Split(System.IO.Path.GetInvalidFileNameChars())).Trim();

        /// <summary>Compara cadenas de número de lámina de forma numérica-natural, ignorando
        /// mayúsculas/minúsculas: los segmentos de dígitos se comparan como números ("1-9" &lt; "1-10",
        /// "2" &lt; "10"), no carácter a carácter con el número entero ("13" &lt; "2").</summary>
        internal sealed class SheetNumberComparer : IComparer<string>
        {
            /// <summary>
            /// Walks both strings with separate indices, because digit runs of different lengths
            /// advance i and j by different amounts.
            /// </summary>
            public int Compare(string a, string b)
            {
                // A null value is treated as an empty string, so null and "" compare equal and
                // both sort before any non-empty number.
                a = a ?? ""; b = b ?? "";
                int i = 0, j = 0;
                while (i < a.Length && j < b.Length)
                {
                    // When both positions start digit runs, each whole run is read and compared by
                    // value, for example "10" against "9" gives 10 > 9 where a character
                    // comparison would put "10" first.
                    if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                    {
                        int iniA = i, iniB = j;
                        while (i < a.Length && char.IsDigit(a[i])) i++;
                        while (j < b.Length && char.IsDigit(b[j])) j++;
                        // Cada tramo de dígitos se compara por su valor numérico (hasta 18 dígitos),
                        // no como secuencia de caracteres: "1-9" < "1-10" y "2" < "10".
                        int cmp = long.Parse(a.Substring(iniA, i - iniA).PadLeft(1, '0').Substring(0, Math.Min(18, i - iniA))).CompareTo(
                                  long.Parse(b.Substring(iniB, j - iniB).PadLeft(1, '0').Substring(0, Math.Min(18, j - iniB))));
                        // Runs with equal value, such as "01" and "1", do not decide the order,
                        // and the walk continues.
                        if (cmp != 0) return cmp;
                    }
                    else
                    {
                        // Other characters are compared one at a time after upper-casing, so "a1"
                        // and "A1" compare equal.
                        int cmp = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
                        if (cmp != 0) return cmp;
                        i++; j++;
                    }
                }
                // When one string runs out, the one with fewer characters left sorts first, so
                // "A1" comes before "A1B"; if both have nothing left the result is 0.
                return (a.Length - i).CompareTo(b.Length - j);
            }
        }

        /// <summary>Composición final del nombre de archivo de una lámina: número de lámina solo, o
        /// número y nombre, según la opción del formulario.</summary>
        private static string Sanear(ViewSheet vista, bool soloNumero)
            => Sanear(soloNumero ? vista.SheetNumber : vista.SheetNumber + Resources.Messages._ + vista.Name);
    }
}
