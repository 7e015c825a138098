/*
 * Exports schedule views to an Excel workbook, one sheet per schedule, and the model is only read.
 * Templates, title-block revision schedules and internal keynote schedules are excluded, and the
 * rest are sorted by name ignoring case. The user can pick all schedules or only those whose names
 * start with the takeoff prefix. Each schedule's body rows are written to its own sheet, with
 * numeric-looking cells stored as numbers. A schedule that throws is recorded as a warning and
 * skipped. The workbook is saved next to the project file or in the Documents folder, and can then
 * be opened.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelteLor.Comun;

namespace MelteLor.Metrados
{
    /// <summary>
    /// Vuelca a un libro de Excel todas las tablas del modelo, formateadas como la
    /// vista lo calculó (campos calculados y totales), cada una en su hoja.
    /// Sólo extrae: no modifica el proyecto.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class TablasExcelCommand : ComandoSeguro
    {
        private const string Titulo = "Tablas a Excel";
        /// <summary>
        /// The pattern allows an optional minus sign and spaces, then only digits, dots and commas.
        /// Any unit text makes it fail: "12.5 m2" stays text.
        /// </summary>
        private static readonly Regex Numero = new Regex(@"^(-?\s*[\d.,]+)\s*$");

        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true)) return Result.Cancelled;
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            if (uidoc == null || uidoc.Document.IsFamilyDocument) { message = MelteLor.Comun.Mensajes.NoProyecto; return Result.Failed; }
            Document doc = uidoc.Document;

            var tablas = new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
                .Where(v => !v.IsTemplate && !v.IsTitleblockRevisionSchedule && !v.IsInternalKeynoteSchedule)
                .OrderBy(v => v.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            if (tablas.Count == 0) { TaskDialog.Show(Titulo, "No hay tablas de planificación en el modelo."); return Result.Cancelled; }

            int metradoCount = tablas.Count(t => t.Name.StartsWith(TablasMetrado.Prefijo));
            var fmt = new Formulario(Titulo, $"Se exportarán las {tablas.Count} tablas del modelo a Excel (en cuarentena):");
            fmt.BotonAceptar = "Exportar";
            var opciones = new List<string> { $"Exportar las {tablas.Count} tablas del modelo" };
            if (metradoCount > 0) opciones.Add($"Sólo las {metradoCount} del metrado (prefijo {TablasMetrado.Prefijo})");
            // When prefixed schedules exist, option 1 (only those) is preselected.
            fmt.Opcion("alcance", "Qué tablas exportar", opciones, metradoCount > 0 ? 1 : 0, true);
            fmt.SiNo("abrir", "Abrir el Excel al terminar", true);
            if (!fmt.Mostrar(commandData.Application)) return Result.Cancelled;

            // Index 1 exists only when metradoCount is greater than zero, so otherwise every
            // schedule is exported.
            List<ViewSchedule> exportar = fmt.LeerOpcion("alcance") == 1
                ? tablas.Where(t => t.Name.StartsWith(TablasMetrado.Prefijo)).ToList()
                : tablas;

            var xlsx = new Xlsx();
            // The set ignores case because Excel sheet names must be unique regardless of case.
            var usados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var avisos = new List<string>();
            foreach (ViewSchedule tabla in exportar)
            {
                try
                {
                    // Replace removes every occurrence of the prefix from the sheet name, while
                    // the sheet title keeps the full schedule name.
                    string hoja = Limpia(tabla.Name.Replace(TablasMetrado.Prefijo, ""), usados);
                    Hoja h = xlsx.Hoja(hoja).Titulo(tabla.Name);
                    // Only the body section is read, so the sizes and cells come from it alone.
                    TableSectionData sec = tabla.GetTableData().GetSectionData(SectionType.Body);
                    int filas = sec.NumberOfRows, columnas = sec.NumberOfColumns;
                    for (int r = 0; r < filas; r++)
                    {
                        object[] fila = new object[columnas];
                        for (int c = 0; c < columnas; c++)
                        {
                            string texto = tabla.GetCellText(SectionType.Body, r, c);
                            // Row 0 is kept as raw text for the header, and later rows go through
                            // the number conversion.
                            fila[c] = r == 0 ? (object)texto : ValorCelda(texto);
                        }
                        if (r == 0) h.Encabezado(fila);
                        else h.Fila(fila);
                    }
                    h.Congelar(2, 0);
                    for (int c = 0; c < columnas; c++) h.Ancho(c, 16);
                }
                catch (Exception ex) { avisos.Add($"Tabla \"{tabla.Name}\": {ex.Message}"); }
            }

            // A saved project whose file still exists uses its own folder; otherwise the workbook
            // goes to the user's Documents folder.
            string carpeta = !string.IsNullOrEmpty(doc.PathName) && File.Exists(doc.PathName)
                ? Path.GetDirectoryName(doc.PathName)
                : Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // Removes characters invalid in file names from the title; for example, "A:B" becomes
            // "AB".
            string nombre = string.Concat(doc.Title.Split(Path.GetInvalidFileNameChars()));
            string ruta = Path.Combine(carpeta, $"Tablas {nombre} {DateTime.Now:yyyy-MM-dd}.xlsx");
            try { xlsx.Guardar(ruta); }
            catch (Exception ex) { message = "No se pudo guardar el Excel: " + ex.Message; return Result.Failed; }

            if (fmt.LeerSiNo("abrir"))
                try { Process.Start(new ProcessStartInfo(ruta) { UseShellExecute = true }); } catch { }

            // Each warning stands for one schedule that failed, so subtracting them gives the
            // number written.
            Informe.Mostrar(Titulo, $"{exportar.Count - avisos.Count} tablas exportadas a:\n{ruta}", avisos);
            return Result.Succeeded;
        }

        // Nombre de hoja válido: sin \ / * ? : [ ], máximo 31, único dentro del libro.
        private static string Limpia(string nombre, HashSet<string> usados)
        {
            // Removes characters invalid in file names plus those Excel forbids in sheet names.
            string s = new string(nombre.Where(c => Path.GetInvalidFileNameChars().Contains(c) == false && c != ':' && c != '\\' && c != '/' && c != '?' && c != '*' && c != '[' && c != ']').ToArray()).Trim();
            // A name left empty after cleaning falls back to "Tabla".
            if (s.Length == 0) s = "Tabla";
            // With 28 characters, suffixes "_2" through "_99" keep the name within 31.
            if (s.Length > 28) s = s.Substring(0, 28); // deja holgura para el sufijo
            string propuesto = s; int n = 2;
            while (usados.Contains(propuesto)) propuesto = s + "_" + (n++);
            usados.Add(propuesto);
            return propuesto;
        }

        // Números se guardan como número (alineados y sumables en Excel); el resto como texto.
        internal static object ValorCelda(string texto)
        {
            // Blank or whitespace-only text yields null, which is an empty cell.
            if (string.IsNullOrWhiteSpace(texto)) return null;
            var m = Numero.Match(texto.Trim());
            if (!m.Success) return texto;
            string n = m.Groups[1].Value;
            int ultimaComa = n.LastIndexOf(','), ultimoPunto = n.LastIndexOf('.');
            // Whichever separator comes last is taken as the decimal point. With no dot, the index
            // is -1, so "1,234" is read as 1.234.
            if (ultimaComa > ultimoPunto) n = n.Replace(".", "").Replace(',', '.'); // "1.234,5" → 1234.5
            else n = n.Replace(",", "");                                            // "1,234.5" → 1234.5
            // If parsing fails, as with "1.2.3", the original untrimmed text is returned.
            return double.TryParse(n, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d) ? (object)d : texto;
        }
    }
}
