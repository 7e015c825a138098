/*
 * Collects views, sheets, levels or rooms from the active project, then computes a new name for
 * each one. The new name comes from a replace, a prefix and suffix and a case change, and
 * unchanged results are dropped. The planned changes are previewed in a dialog, and after Ok they
 * are written inside a single transaction. `Objetivo`, `Nombre` and `Renombrar` all switch on the
 * same target index from `Objetivos`. Index 2 reads and writes the sheet number, index 4 the
 * room-name parameter, and every other index uses `Element.Name`. Per-element failures are
 * collected and shown in the final report rather than aborting the batch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using MelteLor.Comun;

namespace MelteLor.Documentacion;

/// <summary>
/// Renombra en lote vistas / planos / niveles / habitaciones con buscar-reemplazar
/// y prefijo / sufijo sobre el parámetro de nombre adecuado.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class RenombrarLoteCommand : ComandoSeguro
{
    private const string Titulo = "Renombrar en lote";
    /// <summary>
    /// The order of these labels is the target index used by `Objetivo`, `Nombre` and `Renombrar`,
    /// so reordering them changes which property gets renamed.
    /// </summary>
    private static readonly string[] Objetivos = { "Vistas", "Planos", "Número de plano", "Niveles", "Habitaciones" };
    private static readonly string[] Casos = { "Sin cambiar", "MAYÚSCULAS", "minúsculas", "Título Propio" };

    protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // When the gate refuses, the command ends as Cancelled before any document access.
        if (!LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true))
            return Result.Cancelled;

        UIDocument ? uiDoc = commandData.Application.ActiveUIDocument;
        // Family documents are rejected because the collectors below look for project elements
        // such as sheets and rooms.
        if (uiDoc == null || uiDoc.Document.IsFamilyDocument)
        {
            message = Mensajes.EjecutarEnProyecto;
            return Result.Failed;
        }
        Document doc = uiDoc.Document;
        // The selection is captured before the form opens, so the scope reflects what was selected
        // at launch.
        HashSet<ElementId> seleccion = new HashSet<ElementId>(uiDoc.Selection.GetElementIds());

        Formulario form = new Formulario(Titulo, "Renombrado múltiple con buscar/reemplazar y prefijo/sufijo");
        form.BotonAceptar = "Vista previa";
        form.Opcion("Objetivo", "Elemento a renombrar", Objetivos, 0);
        form.Opcion("Alcance", "Qué renombrar",
            new[] { seleccion.Count > 0 ? $"Elementos seleccionados ({seleccion.Count})" : "Elementos seleccionados (ninguno)",
                    "Todos los del proyecto" },
            seleccion.Count > 0 ? 0 : 1);
        form.Nota("Buscar/reemplazar espera a que compruebes la previa antes de aplicar. Prefijo y sufijo no.");
        form.Seccion("Buscar / reemplazar");
        form.Cadena("Buscar", "Texto a buscar (vacío = no buscar)", "");
        form.Cadena("Reemplazar con", "Por qué sustituirlo (vacío = borrar)", "");
        form.SiNo("Ignorar mayúsc./minúsc.", "Comparar sin distinguir mayúsculas", false);
        form.Cadena("Prefijo", "Añadir al principio", "");
        form.Cadena("Sufijo", "Añadir al final", "");
        form.Opcion("Caso", "Pasar el resultado a", Casos, 0);
        if (!form.Mostrar(commandData.Application)) return Result.Cancelled;

        int objetivo = form.LeerOpcion("Objetivo");
        // An empty selection forces project-wide scope even if "selected elements" was chosen, so
        // the filter below never produces a pointless empty set.
        bool todos = form.LeerOpcion("Alcance") == 1 || seleccion.Count == 0;

        string buscar = form.LeerCadena("Buscar");
        string reemplazarCon = form.LeerCadena("Reemplazar con");
        string prefijo = form.LeerCadena("Prefijo");
        string sufijo = form.LeerCadena("Sufijo");
        StringComparison comparacion = form.LeerSiNo("Ignorar mayúsc./minúsc.")
            ? StringComparison.CurrentCultureIgnoreCase
            : StringComparison.Ordinal;
        int caso = form.LeerOpcion("Caso");

        // The candidates arrive already sorted by `Objetivo`, which keeps the preview order
        // stable.
        List<Element> elementos = Objetivo(doc, objetivo)
            .Where(e => todos || seleccion.Contains(e.Id))
            .ToList();
        if (elementos.Count == 0)
        {
            TaskDialog.Show(Titulo,
                todos ? "El proyecto no tiene elementos del tipo elegido."
                      : "La selección no contiene ningún elemento del tipo elegido.");
            return Result.Cancelled;
        }

        List<(Element Elemento, string Actual, string Nuevo)> cambios = new List<(Element Elemento, string Actual, string Nuevo)>();
        foreach (Element elemento in elementos)
        {
            string actual = Nombre(elemento, objetivo);
            string nuevo = actual;
            // An empty search text skips replacement entirely, so an empty replacement only
            // deletes text when something is being searched.
            if (buscar.Length > 0)
                nuevo = SystemHelpers.ReplaceWithComparison(nuevo, buscar, reemplazarCon, comparacion);
            nuevo = prefijo + nuevo + sufijo;
            // Example: actual "Planta 1", search "Planta", replace "Nivel", prefix "A-", case 1
            // gives "A-NIVEL 1". Case 3 lowercases first, so "A-NIVEL 1" becomes "A-Nivel 1".
            nuevo = caso switch
            {
                1 => nuevo.ToUpper(CultureInfo.CurrentCulture),
                2 => nuevo.ToLower(CultureInfo.CurrentCulture),
                3 => CultureInfo.CurrentCulture.TextInfo.ToTitleCase(nuevo.ToLower(CultureInfo.CurrentCulture)),
                _ => nuevo,
            };
            // Trimming runs after the prefix and suffix, so a prefix made only of spaces is
            // removed again.
            nuevo = nuevo.Trim();
            // A result that trims to empty, or equals the current name, is left out, so the
            // element is never touched.
            if (nuevo.Length > 0 && nuevo != actual)
                cambios.Add((elemento, actual, nuevo));
        }

        if (cambios.Count == 0)
        {
            TaskDialog.Show(Titulo, $"Con esos criterios no cambiaría ninguno de los {elementos.Count} elementos.");
            return Result.Cancelled;
        }

        TaskDialog previa = new TaskDialog(Titulo)
        {
            MainInstruction = $"Se renombrarán {cambios.Count} de {elementos.Count} elementos.",
            MainContent = string.Join(Environment.NewLine, cambios.Take(8).Select(c => c.Actual + "  →  " + c.Nuevo))
                + (cambios.Count > 8 ? Environment.NewLine + $"… y {cambios.Count - 8} más." : string.Empty),
            CommonButtons = TaskDialogCommonButtons.Ok | TaskDialogCommonButtons.Cancel,
            DefaultButton = TaskDialogResult.Ok,
        };
        if (previa.Show() != TaskDialogResult.Ok) return Result.Cancelled;

        List<string> avisos = new List<string>();
        int hechos = 0;
        using (Transaction t = new Transaction(doc, "MelteLor · Renombrar en lote"))
        {
            t.Start();
            FailureHandlingOptions failureOptions = t.GetFailureHandlingOptions();
            // Failures raised during the renames are routed to `SinAvisos` for the whole
            // transaction.
            failureOptions.SetFailuresPreprocessor(new SinAvisos());
            t.SetFailureHandlingOptions(failureOptions);

            foreach ((Element elemento, string actual, string nuevo) in cambios)
            {
                // Each rename has its own try, so one failed name does not undo the others, and
                // the transaction still commits the successful ones.
                try
                {
                    Renombrar(elemento, objetivo, nuevo);
                    hechos++;
                }
                catch (Exception ex)
                {
                    // A Revit ArgumentException is reported as the target name already existing.
                    // Any other exception, including the one thrown by `Renombrar` for read-only
                    // room names, is reported with its own message.
                    avisos.Add($"{actual}: {(ex is Autodesk.Revit.Exceptions.ArgumentException ? $"«{nuevo}» ya existe" : ex.Message)}");
                }
            }
            t.Commit();
        }

        Informe.Mostrar(Titulo, $"Elementos renombrados: {hechos}", avisos);
        return Result.Succeeded;
    }

    private static IEnumerable<Element> Objetivo(Document doc, int objetivo)
    {
        // Only instances are collected. Element types are excluded for every target.
        FilteredElementCollector collector = new FilteredElementCollector(doc).WhereElementIsNotElementType();
        switch (objetivo)
        {
            case 0:
                // Templates, sheets, and browser, internal and undefined view types are excluded,
                // so only renameable model and drafting views remain.
                return collector.OfClass(typeof(View)).Cast<View>()
                    .Where(v => !v.IsTemplate && !(v is ViewSheet)
                             && v.ViewType is not (ViewType.Undefined or ViewType.ProjectBrowser
                                                   or ViewType.SystemBrowser or ViewType.Internal))
                    .OrderBy(v => v.Name, StringComparer.CurrentCultureIgnoreCase);
            case 1:
            // Sheet names and sheet numbers share one collector. `Nombre` and `Renombrar` decide
            // which property is used.
            case 2:
                return collector.OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                    .OrderBy(v => v.SheetNumber, StringComparer.CurrentCultureIgnoreCase);
            case 3:
                // Levels are ordered by elevation rather than name.
                return collector.OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation);
            default:
                // Any index above 3 falls through to rooms, ordered by their number string.
                return collector.OfCategory(BuiltInCategory.OST_Rooms).Cast<Element>()
                    .OfType<Room>().OrderBy(r => r.Number);
        }
    }

    private static string Nombre(Element elemento, int objetivo) => objetivo switch
    {
        2 => ((ViewSheet)elemento).SheetNumber,
        4 => elemento.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? string.Empty,
        _ => elemento.Name,
    };

    private static void Renombrar(Element elemento, int objetivo, string nuevo)
    {
        switch (objetivo)
        {
            case 2:
                ((ViewSheet)elemento).SheetNumber = nuevo;
                break;
            case 4:
                Parameter ? p = elemento.get_Parameter(BuiltInParameter.ROOM_NAME);
                // The exception thrown here is caught in the loop in `Ejecutar` and becomes a line
                // in the report.
                if (p == null || p.IsReadOnly) throw new System.InvalidOperationException("El nombre no admite cambios");
                p.Set(nuevo);
                break;
            default:
                elemento.Name = nuevo;
                break;
        }
    }
}
