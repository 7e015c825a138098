/*
 * Checks the license, requires an active 3D view that is not a template, and counts that view's
 * non-type elements, asking for a Yes before going on when the count passes the warning limit. It
 * then exports the view's geometry and hands the result and the view id to the single viewer
 * window. A second command runs the same license check and only shows an informational dialog. The
 * updater repeats the export later, inside the Revit API context that the viewer's ExternalEvent
 * provides. It falls back to the stored view id when the active view is not usable and reports
 * through one callback.
 */
using System;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Icons;
using static Resources;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using MelteLor.Comun;

namespace MelteLor.Visor
{
    /// <summary>
    /// Extrae la geometria de la vista 3D activa y la muestra al usuario dentro del propio
    /// Revit, en una ventana no modal con un visor web. Las vistas con muchos elementos
    /// piden confirmacion antes de extraer.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class RecorridoCommand : ComandoSeguro
    {
        /// <summary>Vistas con mas elementos que esto avisan antes de extraer (no bloquean).</summary>
        private const int AvisoElementos = 25000;

        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The license gate runs before the document is read, so a refused command returns
            // Cancelled without touching the model.
            if (!LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true))
                return Result.Cancelled;

            UIDocument? uidoc = commandData.Application.ActiveUIDocument;
            // ActiveUIDocument is null when no document is open, so the command reports this and
            // cancels instead of failing further down.
            if (uidoc == null)
            {
                TaskDialog.Show(Messages.BFx(), Messages.BFY());
                return Result.Cancelled;
            }

            Document doc = uidoc.Document;

            // Only a View3D that is not a template can be exported; any other active view gets an
            // explanatory dialog and a Cancelled result.
            if (!(doc.ActiveView is View3D vista) || vista.IsTemplate)
            {
                new TaskDialog(Messages.BFx())
                {
                    MainInstruction = Messages.BFy(),
                    MainContent = Messages.BFZ(),
                    FooterText = Messages.Xm()
                }.Show();
                return Result.Cancelled;
            }

            int totalElementos = 0;
            try
            {
                // Counts only instances owned by this view's visibility, with element types
                // excluded. If the collector throws, the count stays 0 and the size warning below
                // is skipped.
                totalElementos = new FilteredElementCollector(doc, vista.Id).WhereElementIsNotElementType().GetElementCount();
            }
            catch { }

            // The test is strictly greater, so a view with exactly 25000 elements goes straight to
            // export. With 30000, the user sees the formatted count and must press Yes, because No
            // is the default button.
            if (totalElementos > AvisoElementos)
            {
                var dlg = new TaskDialog(Messages.BFx())
                {
                    MainInstruction = Messages.BFz() + totalElementos.ToString(Messages.Xx()) + Messages.Sc(),
                    MainContent = Messages.BfA(),
                    CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                    DefaultButton = TaskDialogResult.No
                };
                if (dlg.Show() != TaskDialogResult.Yes)
                    return Result.Cancelled;
            }

            ExportResult res;
            try
            {
                // The export runs synchronously inside the command, so Revit waits until it
                // returns. Any exception becomes a Failed result with its message shown.
                res = GeometryExporter.Export(doc, vista, null);
            }
            catch (Exception ex)
            {
                TaskDialog.Show(Messages.BFx(), Messages.Bfa() + ex.Message);
                return Result.Failed;
            }

            // The view id travels with the scene so a later refresh can fall back to this view if
            // the user switches to a non-3D view.
            RecorridoWindow.ShowWindow(commandData.Application.MainWindowHandle, res, vista.Id);
            return Result.Succeeded;
        }
    }

    /// <summary>Boton del recorrido que por ahora solo informa que la funcion llegara pronto.</summary>
    [Transaction(TransactionMode.Manual)]
    public class RecorridoProximamenteCommand : ComandoSeguro
    {
        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true))
                return Result.Cancelled;

            new TaskDialog(Messages.BFx())
            {
                MainInstruction = Messages.BfB(),
                MainContent = Messages.Bfb(),
                FooterText = Messages.BfC()
            }.Show();
            return Result.Succeeded;
        }
    }
}

namespace App.Icons
{
    /// <summary>
    /// Vuelve a extraer la escena para el visor que esta abierto. Corre como External
    /// Event, en el contexto de la API de Revit, donde se puede leer el documento.
    /// </summary>
    internal sealed class RecorridoUpdater : IExternalEventHandler
    {
        /// <summary>Vista de respaldo si la activa no es una 3D.</summary>
        public ElementId VistaId { get; set; } = ElementId.InvalidElementId;

        /// <summary>Se dispara al terminar (exito o fallo): una u otro, nunca ambos.</summary>
        public Action<ExportResult?, string?>? AlTerminar { get; set; }

        /// <summary>
        /// Revit calls this when the viewer raises its ExternalEvent, which is why the document can
        /// be read here. Every outcome ends up in either res or err, and the callback is invoked
        /// once per run when it is set.
        /// </summary>
        public void Execute(UIApplication app)
        {
            ExportResult? res = null;
            string? err = null;
            try
            {
                Document? doc = app.ActiveUIDocument?.Document;
                if (doc == null) throw new InvalidOperationException(Messages.Xl());

                View3D? vista = doc.ActiveView as View3D;
                // If the user has moved to a plan or a sheet since the window opened, the last
                // exported 3D view is looked up by id. A deleted view makes this null and produces
                // an error.
                if (vista == null || vista.IsTemplate)
                    vista = VistaId != ElementId.InvalidElementId ? doc.GetElement(VistaId) as View3D : null;
                if (vista == null || vista.IsTemplate) throw new InvalidOperationException(Messages.XM());

                // Storing the view actually used makes the next refresh follow it, even if the
                // active view changes again.
                VistaId = vista.Id;
                res = GeometryExporter.Export(doc, vista, null);
            }
            catch (Exception ex) { err = ex.Message; }

            // This still runs on Revit's API thread; the handler installed by the window is what
            // moves the result onto its dispatcher.
            AlTerminar?.Invoke(res, err);
        }

        public string GetName() => Messages.Xm();
    }
}
