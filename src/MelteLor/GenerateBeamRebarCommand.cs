/*
 * Runs the beam reinforcement command. It checks the license, the active project and that bar
 * types exist, then takes the user's beams and drops each one that is not a family instance, is
 * not a usable host or has geometry that cannot be read, keeping a described reason for each. The
 * readable geometries are grouped into chains of spans, a configuration provider turns the chains
 * into a definition, and BeamRebarService generates the bars. The skipped list is carried through
 * the whole run: the user confirms it before generation and sees it again in the result dialog,
 * which then selects the new bars.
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
    /// <summary>
    /// Comando "Armadura de vigas": selecciona vigas, diseña longitudinales
    /// (con continuidad entre vanos) y estribos, y genera las barras reales.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class GenerateBeamRebarCommand : ComandoSeguro
    {
        private const string DialogTitle = "Armadura de vigas";

        /// <summary>
        /// Cover value handed to BeamGeometryReader.TryRead; every beam in the run gets the same
        /// constant.
        /// </summary>
        private const double FallbackCoverCm = 4.0;

        /// <summary>
        /// Static and settable, so a replacement factory applies to every later run of the command.
        /// It is called only when ModoPrueba.Activo is false, and the default passes the main
        /// window handle to BeamWindowConfigurationProvider.
        /// </summary>
        public static System.Func<Autodesk.Revit.UI.UIApplication, IBeamConfigurationProvider>
            ResolveProvider { get; set; } =
            app => new BeamWindowConfigurationProvider(app.MainWindowHandle);

        protected override Autodesk.Revit.UI.Result Ejecutar(
            Autodesk.Revit.UI.ExternalCommandData commandData, ref string message,
            Autodesk.Revit.DB.ElementSet elements)
        {
            // Checks run from cheapest to most interactive, so the user is never asked to pick
            // beams when the command could not finish anyway.
            if (!LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true))
            {
                return Autodesk.Revit.UI.Result.Cancelled;
            }

            var uiApp = commandData.Application;
            var uiDoc = uiApp.ActiveUIDocument;
            if (uiDoc == null)
            {
                message = Resources.Messages.axC();
                return Autodesk.Revit.UI.Result.Failed;
            }

            var doc = uiDoc.Document;
            if (doc.IsFamilyDocument)
            {
                message = Resources.Messages.anU();
                return Autodesk.Revit.UI.Result.Failed;
            }

            // With no RebarBarType in the project no bar could be generated, so the command stops
            // before any selection.
            if (!new FilteredElementCollector(doc)
                    .OfClass(typeof(RebarBarType)).Any())
            {
                Aviso.Mostrar(Resources.Messages.axc(), Resources.Messages.axD());
                return Autodesk.Revit.UI.Result.Cancelled;
            }

            List<Element> selected;
            // Pressing Esc while picking throws OperationCanceledException, and this maps it to
            // Cancelled rather than Failed.
            try { selected = SeleccionarVigas(uiDoc); }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            { return Autodesk.Revit.UI.Result.Cancelled; }

            if (selected.Count == 0)
            {
                Aviso.Mostrar(Resources.Messages.axc(), Resources.Messages.axd());
                return Autodesk.Revit.UI.Result.Cancelled;
            }

            var geometries = new List<BeamGeometry>();
            var skipped = new List<string>();
            // Each element passes three gates in order and stops at the first one it fails, adding
            // its description and reason to skipped. Geometry is read only for elements that are
            // usable hosts.
            foreach (var element in selected)
            {
                if (!(element is FamilyInstance beam))
                {
                    skipped.Add(Describe(element) + Resources.Messages.axE());
                    continue;
                }
                if (!BeamGeometryReader.IsUsableRebarHost(
                        beam, out string hostedReason))
                {
                    skipped.Add(Describe(element) + Resources.Messages.gH() + hostedReason);
                    continue;
                }
                if (!BeamGeometryReader.TryRead(beam, FallbackCoverCm,
                        out var geometry, out string problem))
                {
                    skipped.Add(Describe(element) + Resources.Messages.gH() + problem);
                    continue;
                }
                geometries.Add(geometry);
            }

            // When nothing is usable the result is Failed, with the first 10 reasons in message.
            // For example, 14 skipped beams show 10 lines.
            if (geometries.Count == 0)
            {
                message = Resources.Messages.axe() + Environment.NewLine
                    + string.Join(Environment.NewLine, skipped.Take(10));
                return Autodesk.Revit.UI.Result.Failed;
            }
            // With a partial set the user must choose to go on, and dismissing the dialog counts
            // as a refusal.
            if (skipped.Count > 0
                && !ConfirmarParciales(geometries.Count, skipped))
            {
                return Autodesk.Revit.UI.Result.Cancelled;
            }

            var options = new BeamRebarOptions();
            // Chains with no spans are dropped; if none remains, nothing can be reinforced.
            var chains = BeamChainAnalyzer.BuildChains(doc, geometries, options)
                .Where(c => c.Spans.Count > 0).ToList();
            if (chains.Count == 0)
            {
                message = Resources.Messages.axF();
                return Autodesk.Revit.UI.Result.Failed;
            }

            IBeamConfigurationProvider provider = ModoPrueba.Activo
                ? new ConfigurationProviders.BeamConfigurationProvider()
                : ResolveProvider(uiApp);
            // A refusal or a null definition ends the run as Cancelled before any model change.
            if (!provider.TryGetDefinition(doc, chains, out var definition)
                || definition == null)
            {
                return Autodesk.Revit.UI.Result.Cancelled;
            }

            // Only two exception types are caught here. InvalidOperationException becomes message
            // as is, and Revit's ApplicationException is prefixed with a resource text. Any other
            // exception leaves this method.
            try
            {
                var service = new BeamRebarService(doc);
                // The cast gives null when the active view is not 3D, and that null is passed on
                // to Generate unchanged.
                var view3d = uiDoc.ActiveView as View3D;
                var result = service.Generate(chains, definition, view3d);
                MostrarResultado(uiDoc, result, skipped);
                return Autodesk.Revit.UI.Result.Succeeded;
            }
            catch (InvalidOperationException ex) { message = ex.Message; }
            catch (Autodesk.Revit.Exceptions.ApplicationException ex)
            { message = Resources.Messages.avl() + ex.Message; }

            return Autodesk.Revit.UI.Result.Failed;
        }

        private static List<Element> SeleccionarVigas(Autodesk.Revit.UI.UIDocument uiDoc)
        {
            var doc = uiDoc.Document;
            var filter = new BeamSelectionFilter(doc);

            // An existing selection is used when at least one element passes the filter, and then
            // no prompt appears. Otherwise the user picks with the same filter.
            var preselected = ModoPrueba.SeleccionOActual(uiDoc)
                .Select(doc.GetElement)
                .Where(filter.AllowElement)
                .ToList();
            if (preselected.Count > 0)
            {
                return preselected;
            }

            return ModoPrueba.Elegir(
                    uiDoc, ObjectType.Element, filter, Resources.Messages.axf())
                .Select(r => doc.GetElement(r.ElementId))
                .ToList();
        }

        /// <summary>
        /// Label for skip lines: the element name, or a resource text when the name is null,
        /// followed by the id value between two resource texts.
        /// </summary>
        private static string Describe(Element e) =>
            (e.Name ?? Resources.Messages.Gk()) + Resources.Messages.GC() + e.Id.Value + Resources.Messages.Gc();

        /// <summary>
        /// Returns true only if the first command link, the one quoting ok, is chosen; with
        /// CommonButtons set to None there is no other way to go on. Only the first 8 skipped lines
        /// are listed.
        /// </summary>
        private static bool ConfirmarParciales(int ok, IReadOnlyList<string> skipped)
        {
            var td = new TaskDialog(Resources.Messages.axc())
            {
                MainInstruction = skipped.Count + Resources.Messages.axG(),
                MainContent = string.Join(Environment.NewLine, skipped.Take(8)),
                CommonButtons = TaskDialogCommonButtons.None,
            };
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1,
                Resources.Messages.axg() + ok + Resources.Messages.axH());
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, Resources.Messages.aAo());
            return ModoPrueba.Mostrar(td)
                == TaskDialogResult.CommandLink1;
        }

        private static void MostrarResultado(
            Autodesk.Revit.UI.UIDocument uiDoc, BeamRebarResult result,
            IReadOnlyList<string> skipped)
        {
            var td = new TaskDialog(Resources.Messages.axc())
            {
                MainInstruction = Resources.Messages.axh(),
                MainContent = result.Describe(),
            };
            var extras = new List<string>();
            // The expanded content collects failed checks, warnings and skipped elements, each
            // group under its own heading. It is set only when at least one group is non-empty.
            var incumplimientos = result.Checks.Where(c => !c.Passes).ToList();
            if (incumplimientos.Any())
            {
                extras.Add(Resources.Messages.axI());
                extras.AddRange(incumplimientos.Select(c => Resources.Messages.nx() + c.Describe()));
            }
            if (result.Warnings.Count > 0)
            {
                extras.Add(Resources.Messages.axi());
                extras.AddRange(result.Warnings);
            }
            if (skipped.Count > 0)
            {
                extras.Add(Resources.Messages.axJ());
                extras.AddRange(skipped);
            }
            if (extras.Count > 0)
            {
                td.ExpandedContent = string.Join(Environment.NewLine, extras);
            }
            ModoPrueba.Mostrar(td);

            // The new bars are selected after the dialog closes; an empty list leaves the current
            // selection unchanged.
            if (result.CreatedRebarIds.Count > 0)
            {
                uiDoc.Selection.SetElementIds(result.CreatedRebarIds);
            }
        }
    }
}
