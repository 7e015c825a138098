/*
 * Runs the column reinforcement command in the same order as the beam command: license, active
 * project, bar types, selection, per-column filtering, configuration and generation. Each rejected
 * column adds a described line to descartados and its bare reason to razones, so the two lists
 * grow together. When every column is rejected, the most frequent reason is recorded through
 * UsageTracker, a warning lists the rejects, and the run ends as Cancelled rather than Failed. The
 * column geometries go to the provider and to RebarGenerationService as a flat list, with no chain
 * step. A default provider builds the document's default definition and only asks for
 * confirmation.
 */
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Geometry;
using MelteLor.Comun;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelteLor
{
    [Transaction(TransactionMode.Manual)]
    public class GenerateColumnRebarCommand : ComandoSeguro
    {
        private const string DialogTitle = "Generar acero en pilares";
        /// <summary>
        /// Cover value handed to ColumnGeometryReader.TryRead for every column.
        /// </summary>
        private const double FallbackCoverCm = 4.0;

        /// <summary>
        /// Settable static factory shared by every run; it is called only when ModoPrueba.Activo is
        /// false.
        /// </summary>
        public static System.Func<Autodesk.Revit.UI.UIApplication, IRebarConfigurationProvider>
            ResolveProvider { get; set; } =
            app => new RebarWindowConfigurationProvider(app.MainWindowHandle);

        protected override Autodesk.Revit.UI.Result Ejecutar(
            Autodesk.Revit.UI.ExternalCommandData commandData, ref string message,
            Autodesk.Revit.DB.ElementSet elements)
        {
            if (!LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true))
            {
                return Autodesk.Revit.UI.Result.Cancelled;
            }

            var uiApp = commandData.Application;
            var uiDoc = uiApp.ActiveUIDocument;
            // A missing or family document gives the same warning and ends as Cancelled with no
            // message text, unlike the beam command, which fails.
            if (uiDoc == null || uiDoc.Document.IsFamilyDocument)
            {
                Aviso.Mostrar(Resources.Messages.axj(), Resources.Messages.axK());
                return Autodesk.Revit.UI.Result.Cancelled;
            }

            var doc = uiDoc.Document;
            // Stops before selection when the project has no RebarBarType, since no bar could be
            // generated.
            if (!HayTiposDeBarra(doc))
            {
                Aviso.Mostrar(Resources.Messages.axj(), Resources.Messages.axk());
                return Autodesk.Revit.UI.Result.Cancelled;
            }

            List<FamilyInstance> elegidos;
            // Esc while picking throws OperationCanceledException, which is mapped to Cancelled.
            try { elegidos = SeleccionarPilares(uiDoc); }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            { return Autodesk.Revit.UI.Result.Cancelled; }

            if (elegidos.Count == 0)
            {
                Aviso.Mostrar(Resources.Messages.axj(), Resources.Messages.axL());
                return Autodesk.Revit.UI.Result.Cancelled;
            }

            var geometrias = new List<ColumnGeometry>();
            var descartados = new List<string>();
            var razones = new List<string>();
            // The host check runs first, then the geometry read. A failure at either adds to both
            // descartados and razones and skips the column.
            foreach (var inst in elegidos)
            {
                if (!StructuralColumnSelectionFilter.IsUsableRebarHost(inst, out string hostReason))
                {
                    descartados.Add(Describir(inst) + Resources.Messages.gH() + hostReason);
                    razones.Add(hostReason);
                    continue;
                }
                if (!ColumnGeometryReader.TryRead(inst, FallbackCoverCm,
                        out var g, out string motivo))
                {
                    descartados.Add(Describir(inst) + Resources.Messages.gH() + motivo);
                    razones.Add(motivo);
                    continue;
                }
                geometrias.Add(g);
            }

            if (geometrias.Count == 0)
            {
                // razones cannot be empty here: every chosen column gave either a geometry or a
                // reason, and elegidos is not empty. GroupBy keeps first-seen order and
                // OrderByDescending is stable, so on a tie the reason seen first wins; for [A, B,
                // A] the key is A.
                var resumenRazones = razones.GroupBy(r => r)
                    .OrderByDescending(g => g.Count()).First().Key;
                UsageTracker.SetReason(Resources.Messages.axl() + resumenRazones);
                // Uses a single-column text for one column and a count text otherwise. At most 10
                // rejects are listed and the rest are counted, so 13 rejects show 10 lines plus a
                // note of 3 more.
                Aviso.Mostrar(Resources.Messages.axj(),
                    (elegidos.Count == 1
                        ? Resources.Messages.axN()
                        : Resources.Messages.axM() + elegidos.Count + Resources.Messages.axm())
                    + Environment.NewLine + Environment.NewLine
                    + string.Join(Environment.NewLine, descartados.Take(10))
                    + (descartados.Count > 10
                        ? Environment.NewLine + Resources.Messages.axn()
                          + (descartados.Count - 10) + Resources.Messages.axO() : string.Empty));
                return Autodesk.Revit.UI.Result.Cancelled;
            }
            // A partial set goes ahead only when the user confirms.
            if (descartados.Count > 0 && !Confirmar(geometrias.Count, descartados))
            {
                return Autodesk.Revit.UI.Result.Cancelled;
            }

            IRebarConfigurationProvider provider = ModoPrueba.Activo
                ? new ConfigurationProviders.RebarConfigurationProvider()
                : ResolveProvider(uiApp);
            // A refusal or a null definition ends the run as Cancelled before the model is
            // touched.
            if (!provider.TryGetDefinition(doc, geometrias, out var definition)
                || definition == null)
            {
                return Autodesk.Revit.UI.Result.Cancelled;
            }

            // Only these two exception types are caught. Both turn into Failed with message set,
            // and the Revit one is prefixed with a resource text.
            try
            {
                var service = new RebarGenerationService(doc);
                // Null when the active view is not a 3D view; it is passed on unchanged.
                var view3d = uiDoc.ActiveView as View3D;
                var result = service.Generate(geometrias, definition, view3d);
                MostrarResultado(uiDoc, result, descartados);
                return Autodesk.Revit.UI.Result.Succeeded;
            }
            catch (InvalidOperationException ex)
            {
                message = ex.Message;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException ex)
            {
                message = Resources.Messages.avl() + ex.Message;
            }

            return Autodesk.Revit.UI.Result.Failed;
        }

        /// <summary>
        /// Tomar la selección activa; si no la hay, abrir selección manual con filtro.
        /// </summary>
        private static List<FamilyInstance> SeleccionarPilares(Autodesk.Revit.UI.UIDocument uiDoc)
        {
            var doc = uiDoc.Document;
            // The same filter serves both the preselection and interactive picking.
            var filter = new StructuralColumnSelectionFilter(doc, true, false);

            // OfType drops anything that is not a FamilyInstance, so unlike beams no skip line is
            // made for other element kinds. If no preselected element passes, the prompt is shown.
            var preseleccionados = ModoPrueba.SeleccionOActual(uiDoc)
                .Select(doc.GetElement)
                .Where(filter.AllowElement)
                .OfType<FamilyInstance>()
                .ToList();
            if (preseleccionados.Count > 0)
            {
                return preseleccionados;
            }

            return ModoPrueba.Elegir(
                    uiDoc, ObjectType.Element, filter, Resources.Messages.axo())
                .Select(r => doc.GetElement(r.ElementId))
                .OfType<FamilyInstance>().ToList();
        }

        private static bool HayTiposDeBarra(Document doc) =>
            new FilteredElementCollector(doc).OfClass(typeof(RebarBarType)).Any();

        /// <summary>
        /// Skip-line label: the element name, or a resource text when it is null, then the id value
        /// between two resource texts.
        /// </summary>
        private static string Describir(Element e) =>
            (e.Name ?? Resources.Messages.HX()) + Resources.Messages.GC() + e.Id.Value + Resources.Messages.Gc();

        /// <summary>
        /// Lists the first 8 rejects and counts the rest, so 11 rejects give 8 lines plus 3 more.
        /// Returns true only for the first command link, since no common buttons are offered.
        /// </summary>
        private static bool Confirmar(int generables, IReadOnlyList<string> descartados)
        {
            var td = new TaskDialog(Resources.Messages.axj())
            {
                MainInstruction = descartados.Count + Resources.Messages.axP(),
                MainContent = string.Join(Environment.NewLine, descartados.Take(8))
                    + (descartados.Count > 8
                        ? Environment.NewLine + Resources.Messages.axn()
                          + (descartados.Count - 8) + Resources.Messages.axp()
                        : string.Empty),
                CommonButtons = TaskDialogCommonButtons.None,
            };
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1,
                Resources.Messages.axQ() + generables + Resources.Messages.axq());
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, Resources.Messages.aAo());
            return ModoPrueba.Mostrar(td) == TaskDialogResult.CommandLink1;
        }

        private static void MostrarResultado(
            Autodesk.Revit.UI.UIDocument uiDoc, RebarGenerationResult result,
            IReadOnlyList<string> descartados)
        {
            var td = new TaskDialog(Resources.Messages.axj())
            {
                MainInstruction = Resources.Messages.axR(),
                MainContent = result.Summary(),
            };
            // The rejects go only into the expanded area, under a heading, and only when there are
            // any.
            if (descartados.Count > 0)
            {
                td.ExpandedContent = Resources.Messages.axr() + Environment.NewLine
                    + string.Join(Environment.NewLine, descartados);
            }
            ModoPrueba.Mostrar(td);

            // New bars are selected after the dialog closes; with none, the selection stays as it
            // was.
            if (result.CreatedRebarIds.Count > 0)
            {
                uiDoc.Selection.SetElementIds(result.CreatedRebarIds);
            }
        }
    }

    /// <summary>
    /// Provider por defecto: un cuadro de confirmación con los valores
    /// actuales del tipo.
    /// </summary>
    public sealed class DefaultRebarConfigurationProvider : IRebarConfigurationProvider
    {
        /// <summary>
        /// columns must hold at least one item, because columns[0] describes the sample column. The
        /// definition is always the document default and the dialog only confirms it. A missing
        /// corner bar type or stirrup bar type shows a resource text instead of a name.
        /// </summary>
        public bool TryGetDefinition(Document doc, IReadOnlyList<ColumnGeometry> columns,
            out RebarDefinition definition)
        {
            definition = RebarDefinition.CreateDefault(doc);
            var longi = definition.Longitudinal;
            var stirrups = definition.Stirrups;

            var detalle = Resources.Messages.axS()
                + columns.Count + Environment.NewLine
                + Resources.Messages.axs() + columns[0].Describe() + Environment.NewLine
                + Environment.NewLine
                + Resources.Messages.axT() + (longi.CornerBarType?.Name ?? Resources.Messages.WW())
                + Environment.NewLine
                + Resources.Messages.axt() + longi.FrontCount + Resources.Messages.axU() + longi.BackCount + Resources.Messages.axu()
                + Environment.NewLine
                + Resources.Messages.axV() + (stirrups.BarType?.Name ?? Resources.Messages.WW()) + Environment.NewLine
                + Resources.Messages.axv();
            var td = new TaskDialog(Resources.Messages.axW())
            {
                MainInstruction = Resources.Messages.axw(),
                MainContent = Resources.Messages.axX() + Environment.NewLine + Environment.NewLine + detalle,
                CommonButtons = TaskDialogCommonButtons.Ok | TaskDialogCommonButtons.Cancel,
                DefaultButton = TaskDialogResult.Ok,
            };
            // Ok keeps the default definition. Cancel or closing the dialog sets it to null and
            // returns false, which the command treats as a cancel.
            if (ModoPrueba.Mostrar(td) == TaskDialogResult.Ok)
            {
                return true;
            }

            definition = null;
            return false;
        }
    }
}
