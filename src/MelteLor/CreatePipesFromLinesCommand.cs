/*
 * Revit external command that prepares pipe creation from lines. It checks the licence, an active
 * project (not family) document, and that the project has at least one pipe type, piping system
 * type and level. Only then does it gather lines and open the pipe generator window with them.
 * Lines come from the current selection when any pass RoutingLineSelectionFilter; otherwise the
 * user is asked to pick them. If the project has no line instances at all, the window opens with
 * an empty list, and cancelling the pick cancels the whole command.
 */
using System.Linq;
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using MelteLor.Comun;
#nullable disable

namespace MelteLor
{

/// <summary>
/// With manual mode, Revit opens no transaction around this command on its own.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class CreatePipesFromLinesCommand : ComandoSeguro
{
    private const string DialogTitle = "Tuberia desde lineas";

    protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // A denied licence ends the command as Cancelled before the document is read.
        if (!LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true)) return Result.Cancelled;

        var uiApp = commandData.Application;
        var uiDoc = uiApp.ActiveUIDocument;
        // Returning Failed with a message makes Revit show that message to the user.
        if (uiDoc == null)
        {
            message = "No hay un documento activo.";
            return Result.Failed;
        }

        var doc = uiDoc.Document;
        if (doc.IsFamilyDocument)
        {
            message = "Este comando no puede ejecutarse dentro del editor de familias.";
            return Result.Failed;
        }

        // Comprobar los tipos y niveles necesarios *antes* de abrir la ventana, para poder
        // avisar con claridad si falta alguno (por ejemplo, en una plantilla vacía).
        string missing;
        // Runs before any selection prompt, so a project missing a required type is rejected
        // without asking the user to pick anything.
        if (!TryValidateRequiredElementTypes(doc, out missing))
        {
            TaskDialog.Show("Tubería desde líneas", missing);
            return Result.Cancelled;
        }

        // Precargar las líneas seleccionadas; si no hay ninguna válida se pide al usuario que
        // las seleccione, y si cancela esa selección el comando se cancela.
        System.Collections.Generic.List<CurveElement> preloadedLines;
        // With no line instances in the project, there would be nothing to pick, so the selection
        // step is skipped.
        if (!HasAnyLines(doc))
        {
            preloadedLines = new System.Collections.Generic.List<CurveElement>();
        }
        else
        {
            try
            {
                // Throws OperationCanceledException when the user escapes the pick prompt.
                preloadedLines = SelectPreloadedLines(uiDoc);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            // Both selection paths are filtered again through IsUsable, so the window only
            // receives lines it accepts. The list can end up empty.
            preloadedLines = preloadedLines.Where(x => RoutingLineSelectionFilter.IsUsable(x, out _)).ToList();
        }

        // Succeeded is returned right after this call.
        PipeGeneratorWindow.ShowFloating(uiApp, preloadedLines);
        return Result.Succeeded;
    }

    /// <summary>
    /// Checks run in a fixed order, and the first missing kind sets the message and returns false.
    /// On success the message stays empty.
    /// </summary>
    private static bool TryValidateRequiredElementTypes(Document doc, out string message)
    {
        message = string.Empty;

        if (!new FilteredElementCollector(doc)
            .OfClass(typeof(Autodesk.Revit.DB.Plumbing.PipeType))
            .Any())
        {
            message = "No se encontró ningún Tipo de tubería. Impórtalo o cárgalo en el proyecto antes de continuar.";
            return false;
        }

        if (!new FilteredElementCollector(doc)
            .OfClass(typeof(Autodesk.Revit.DB.Plumbing.PipingSystemType))
            .Any())
        {
            message = "No se encontró ningún Sistema de tubería disponible para el proyecto.";
            return false;
        }

        if (!new FilteredElementCollector(doc)
            .OfClass(typeof(Level))
            .Any())
        {
            message = "No se encontró ningún nivel en el proyecto.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Only element instances count here; curve element types are excluded.
    /// </summary>
    private static bool HasAnyLines(Document doc)
    {
        return new FilteredElementCollector(doc)
            .OfClass(typeof(CurveElement))
            .WhereElementIsNotElementType()
            .Any();
    }

    /// <summary>
    /// The current selection is used first: ids become elements, pass filter.AllowElement and must
    /// be CurveElement. If any remain they are returned without prompting; otherwise PickObjects
    /// uses the same filter, and picks are mapped back to CurveElement.
    /// </summary>
    private static System.Collections.Generic.List<CurveElement> SelectPreloadedLines(UIDocument uiDoc)
    {
        var doc = uiDoc.Document;
        var filter = new RoutingLineSelectionFilter(doc, true);
        var selected = uiDoc.Selection.GetElementIds()
            .Select(doc.GetElement)
            .Where(filter.AllowElement)
            .OfType<CurveElement>()
            .ToList();
        if (selected.Count > 0) return selected;

        return uiDoc.Selection.PickObjects(ObjectType.Element, filter, "Seleccione líneas detalladas o líneas de modelo importadas")
            .Select(reference => doc.GetElement(reference.ElementId))
            .OfType<CurveElement>()
            .ToList();
    }
}

}
