/*
 * Runs the slope command: it collects pipes from the current selection or from an interactive
 * pick, drops the ones PipeNetworkSelectionFilter.IsUsable rejects, and gets a
 * NetworkSlopeDefinition from the provider factory. MepNetworkSlopeService applies that
 * definition, and the rejected pipes are added to the result's Skipped list so ShowResult reports
 * them with everything else. The command returns Succeeded only when the result neither rolled
 * back nor carries errors. Cancelling during selection or in the provider returns Cancelled, and
 * the two caught exception types become Failed with a message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using MelteLor.Comun;

namespace MelteLor
{
    /// <summary>
    /// Applies a slope to the pipes of a selected piping network and reports
    /// what was adjusted.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ApplyNetworkSlopeCommand : ComandoSeguro
    {
        private const string DialogTitle = "Pendiente en red existente";

        /// <summary>
        /// Resolves the configuration provider.
        /// </summary>
        public static Func<UIApplication, INetworkSlopeConfigurationProvider> ResolveProvider { get; set; }
            = app => new NetworkSlopeWindowProvider(app.MainWindowHandle);

        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The license check runs before any document access, and a denial returns Cancelled
            // rather than Failed.
            if (!LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true))
                return Result.Cancelled;

            UIApplication uiApp = commandData.Application;
            UIDocument uiDoc = uiApp.ActiveUIDocument;
            // ActiveUIDocument is null when no model is open, so nothing below could run.
            if (uiDoc == null)
            {
                message = "No hay un documento activo.";
                return Result.Failed;
            }

            Document doc = uiDoc.Document;
            if (doc.IsFamilyDocument)
            {
                message = "Esta herramienta opera sobre el modelo del proyecto, no sobre una familia.";
                return Result.Failed;
            }

            List<Pipe> pipes;
            try
            {
                pipes = SelectPipes(uiDoc);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }

            // An empty pick ends the command quietly, with no dialog.
            if (pipes.Count == 0)
                return Result.Cancelled;

            // Collects one line per rejected pipe, holding its element id and the reason IsUsable
            // gave, so the rejections can be reported later instead of being lost.
            List<string> unusable = new List<string>();
            pipes = pipes.Where(pipe =>
            {
                string reason;
                if (PipeNetworkSelectionFilter.IsUsable(pipe, out reason))
                    return true;

                unusable.Add($"• Tubería #{pipe.Id.Value}: {reason}");
                return false;
            }).ToList();

            // When every picked pipe was rejected, the reasons are shown at once, because the
            // slope dialog would have nothing to work on.
            if (pipes.Count == 0)
            {
                TaskDialog.Show(DialogTitle,
                    "Ninguno de los elementos seleccionados es una tubería utilizable." +
                    Environment.NewLine + string.Join(Environment.NewLine, unusable));
                return Result.Cancelled;
            }

            // The || short-circuits, so a null definition is only checked after a successful
            // TryGetDefinition; either kind of refusal counts as a user cancel.
            if (!ResolveProvider(uiApp).TryGetDefinition(doc, pipes, out NetworkSlopeDefinition definition)
                || definition == null)
                return Result.Cancelled;

            try
            {
                var service = new MepNetworkSlopeService(doc);
                PipeRunResult result = service.Apply(pipes, definition);
                // Merging the earlier rejections here puts them in the Omitidos section of the
                // report.
                foreach (string ignored in unusable)
                    result.Skipped.Add(ignored);

                ShowResult(uiDoc, result);
                // A rollback or any error yields Cancelled even though a dialog was already shown.
                return result.RolledBack || result.Errors.Count > 0 ? Result.Cancelled : Result.Succeeded;
            }
            catch (InvalidOperationException exception)
            {
                message = exception.Message;
                return Result.Failed;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException exception)
            {
                message = "Revit no aceptó la operación:" + exception.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// Uses the current selection first and prompts only when none of the preselected elements
        /// passes the filter, so a partly valid preselection is used as it is, without prompting.
        /// </summary>
        private static List<Pipe> SelectPipes(UIDocument uiDoc)
        {
            Document doc = uiDoc.Document;
            var filter = new PipeNetworkSelectionFilter(doc);

            // Preselected pipes win — no need to interrupt the user.
            List<Pipe> preselected = uiDoc.Selection.GetElementIds()
                .Select(doc.GetElement)
                .Where(filter.AllowElement)
                .OfType<Pipe>()
                .ToList();

            if (preselected.Count > 0)
                return preselected;

            // The same filter limits what can be picked, and OfType<Pipe> keeps only pipe
            // instances from the returned references.
            return uiDoc.Selection.PickObjects(ObjectType.Element, filter,
                    "Seleccione las tuberías cuya pendiente se debe aplicar (Esc para cancelar)")
                .Select(reference => doc.GetElement(reference.ElementId))
                .OfType<Pipe>()
                .ToList();
        }

        private static void ShowResult(UIDocument uiDoc, PipeRunResult result)
        {
            // A clean result is the same condition the command uses for Succeeded, so the dialog
            // heading and the return value agree.
            bool clean = !result.RolledBack && result.Errors.Count == 0;
            var dialog = new TaskDialog(DialogTitle)
            {
                MainInstruction = clean ? "Red de pendiente aplicada" : "La operación se deshizo",
                MainContent = BuildSummary(result, clean)
            };

            var details = new List<string>();
            // Slope can be null, and in that case the slope description and point list are left
            // out.
            if (result.Slope != null)
            {
                details.Add(result.Slope.Describe());
                AppendSection(details, "Puntos método iterativo por distancia constante",
                    result.Slope.Rows.Take(20).Select(row => row.Describe()).ToList());
                // Only the first 20 rows are listed; for example, 35 rows give 20 lines plus "… y
                // 15 punto(s) adicionales."
                if (result.Slope.Rows.Count > 20)
                    details.Add("… y " + (result.Slope.Rows.Count - 20) + " punto(s) adicionales.");
            }
            if (result.UnjoinedPipeIds.Count > 0)
                details.Add(result.UnjoinedPipeIds.Count + " conexión(es) intencionalmente no soldadas.");
            AppendSection(details, "Errores", result.Errors);
            AppendSection(details, "Advertencias", result.Warnings);
            AppendSection(details, "Omitidos", result.Skipped);

            if (details.Count > 0)
                dialog.ExpandedContent = string.Join(Environment.NewLine, details);

            dialog.Show();

            // Leave the affected run picked up so the user can inspect or tune it.
            // If anything remained disconnected, select those pipes and nothing else.
            List<ElementId> selected = result.UnjoinedPipeIds.Count > 0
                ? result.UnjoinedPipeIds
                : result.PipeIds;

            // Selection changes only on a clean result. Pipes left unjoined replace the full
            // adjusted set, so they are easy to find.
            if (clean && selected.Count > 0)
                uiDoc.Selection.SetElementIds(selected);
        }

        private static string BuildSummary(PipeRunResult result, bool clean)
        {
            // The two failure texts depend on RolledBack alone; the fitting counts are left out
            // because they do not describe a kept change.
            if (!clean)
                return result.RolledBack
                    ? "Revit aceptó una parte de los cambios, pero la red no quedó válida. " +
                      "Se reinsertaron los accesorios retirados para restaurar la continuidad del modelo."
                    : "Revit no aceptó los cambios y no se modificó el modelo.";

            return $"{result.PipeIds.Count} tubería(s) ajustada(s); se retiraron {result.RemovedFittings} accesorio(s) " +
                   $"y se restauraron {result.FittingIds.Count} conexión(es).{Environment.NewLine}" +
                   Describe(result);
        }

        /// <summary>
        /// Builds a comma-separated list of fitting kinds with Spanish singular and plural forms,
        /// skipping zero counts; for example, one elbow and three tees give "1 codo, 3 tes". With
        /// all counts at zero it returns "Conexiones lineales".
        /// </summary>
        private static string Describe(PipeRunResult result)
        {
            var parts = new List<string>();
            if (result.Elbows > 0) parts.Add(result.Elbows + (result.Elbows == 1 ? " codo" : " codos"));
            if (result.Tees > 0) parts.Add(result.Tees + (result.Tees == 1 ? " te" : " tes"));
            if (result.Crosses > 0) parts.Add(result.Crosses + (result.Crosses == 1 ? " cruz" : " cruces"));
            if (result.Unions > 0) parts.Add(result.Unions + (result.Unions == 1 ? " unión" : " uniones"));
            if (result.Transitions > 0) parts.Add(result.Transitions + (result.Transitions == 1 ? " reducción" : " reducciones"));
            return parts.Count > 0 ? string.Join(", ", parts) : "Conexiones lineales";
        }

        private static void AppendSection(List<string> target, string heading, List<string> messages)
        {
            // Empty lists add nothing, so the report never shows a heading without entries.
            if (messages.Count == 0) return;

            // The blank line separates this section from the text before it once the lines are
            // joined with newlines.
            target.Add(string.Empty);
            target.Add(heading + ":");
            target.AddRange(messages.Select(message => "• " + message));
        }
    }
}
