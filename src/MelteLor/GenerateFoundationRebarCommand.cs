/*
 * Adds reinforcing bars to structural foundations chosen in the Revit model. Ejecutar runs a fixed
 * chain: licence and document checks, a test that the model holds at least one RebarBarType,
 * selection, per-element validation into FoundationGeometry, a confirmation when some elements
 * were rejected, configuration through IFoundationConfigurationProvider, and finally
 * FoundationRebarService.Generate. Rejected elements are kept as text lines in descartados. Those
 * lines feed the early failure message, the continue prompt and the closing report.
 * DefaultFoundationConfigurationProvider needs no window: it builds the default definition from
 * the first foundation and asks for confirmation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelteLor.Comun;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace MelteLor
{
    /// <summary>
    /// Generate Foundation Rebar
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public class GenerateFoundationRebarCommand : ComandoSeguro
    {

        private const string DialogTitle = "Armadura de cimentación";

        /// <summary>Entrada de datos — por defecto ventana el WPF; los tests lo sustituyen.</summary>
        public static Func<UIApplication, IFoundationConfigurationProvider> ResolveProvider { get; set; } =
            app => new FoundationWindowConfigurationProvider(app.MainWindowHandle);

        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The licence check runs before the active document is touched, and a refusal ends as
            // Cancelled rather than Failed.
            if (!global::App.Icons.LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true))
                return Result.Cancelled;
            var uiapp = commandData.Application;
            var uidoc = uiapp.ActiveUIDocument;
            // Without an active UI document there is nothing to work on, so the command fails with
            // a message.
            if (uidoc == null) { message = Resources.Messages.axC(); return Result.Failed; }
            var doc = uidoc.Document;
            if (doc.IsFamilyDocument) { message = Resources.Messages.anU(); return Result.Failed; }

            // This check comes before selection, so the user is never asked to pick elements that
            // could not receive bars; an empty bar-type collection ends as Cancelled after a
            // warning.
            if (!new FilteredElementCollector(doc).OfClass(typeof(RebarBarType)).Any())
            {
                Aviso.Mostrar(Resources.Messages.axx(), Resources.Messages.axD());
                return Result.Cancelled;
            }

            List<Element> anfitriones;
            try
            {
                // A pick cancelled by the user surfaces as OperationCanceledException and is
                // turned into Cancelled here, not into a failure.
                anfitriones = SelectionHelper(uidoc);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }

            if (anfitriones.Count == 0)
            {
                Aviso.Mostrar(Resources.Messages.axx(), Resources.Messages.axY());
                return Result.Cancelled;
            }

            var geometries = new List<FoundationGeometry>();
            var descartados = new List<string>();
            foreach (var host in anfitriones)
            {
                // Each host passes two gates in order: the filter's usability test, then the
                // geometry read. A failure at either one records "label + separator + reason" and
                // moves on, so one bad element never stops the others.
                if (!StructuralFoundationSelectionFilter.IsUsableRebarHost(host, out var motivoHost))
                {
                    descartados.Add(F(host) + Resources.Messages.gH() + motivoHost);
                    continue;
                }
                if (!FoundationGeometryReader.TryRead(host, out var geom, out var motivoGeom))
                {
                    descartados.Add(F(host) + Resources.Messages.gH() + motivoGeom);
                    continue;
                }
                geometries.Add(geom);
            }

            if (geometries.Count == 0)
            {
                // Every host was rejected. Only the first ten reasons go into message, so 15
                // rejections produce 10 listed lines.
                message = Resources.Messages.axy()
                          + Environment.NewLine
                          + string.Join(Environment.NewLine, descartados.Take(10));
                return Result.Failed;
            }

            // The prompt appears only when something was rejected; any answer other than the first
            // command link cancels the whole command.
            if (descartados.Count > 0 && !Continuar(geometries.Count, descartados))
                return Result.Cancelled;

            // When ModoPrueba.Activo is set, a fixed FoundationConfigurationProvider replaces the
            // ResolveProvider delegate.
            IFoundationConfigurationProvider provider = ModoPrueba.Activo
                ? (IFoundationConfigurationProvider)new global::Geometry.ConfigurationProviders.FoundationConfigurationProvider()
                : ResolveProvider(uiapp);
            // A provider that returns true with a null definition is still treated as a cancel.
            if (!provider.TryGetDefinition(doc, geometries, out var definition) || definition == null)
                return Result.Cancelled;

            // Only InvalidOperationException and Revit's ApplicationException become Failed with a
            // message; any other exception leaves Ejecutar.
            try
            {
                var service = new FoundationRebarService(doc);
                // This is null when the active view isn't a 3D view, and it is passed to Generate
                // either way.
                var vista = uidoc.ActiveView as View3D;
                var resultado = service.Generate(geometries, definition, vista);
                MostrarResultado(uidoc, resultado, descartados);
                return Result.Succeeded;
            }
            catch (InvalidOperationException ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException ex)
            {
                message = Resources.Messages.avl() + ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// Uses the current selection when at least one element passes the foundation filter,
        /// silently dropping those that don't; only when none pass does it ask for a filtered pick.
        /// </summary>
        private static List<Element> SelectionHelper(UIDocument uidoc)
        {
            var doc = uidoc.Document;
            var preFilter = new StructuralFoundationSelectionFilter(doc);
            var previa = ModoPrueba.SeleccionOActual(uidoc)
                .Select(doc.GetElement)
                .Where(e => preFilter.AllowElement(e))
                .ToList();
            if (previa.Count > 0) return previa;

            var refs = ModoPrueba.Elegir(uidoc, ObjectType.Element, preFilter, Resources.Messages.axZ());
            return refs.Select(r => doc.GetElement(r.ElementId)).ToList();
        }

        /// <summary>
        /// Builds the label used in every rejection line: the element name, or a resource fallback
        /// when the name is null, followed by the element id between two resource strings.
        /// </summary>
        private static string F(Element e) =>
            (e.Name ?? Resources.Messages.HZ()) + Resources.Messages.GC() + e.Id.Value + Resources.Messages.Gc();

        /// <summary>
        /// Shows at most eight rejection reasons and two command links, and returns true only when
        /// the first link, which carries the count of valid hosts, is chosen.
        /// </summary>
        private static bool Continuar(int validos, IReadOnlyList<string> descartados)
        {
            var td = new TaskDialog(Resources.Messages.axx())
            {
                MainInstruction = descartados.Count + Resources.Messages.axG(),
                MainContent = string.Join(Environment.NewLine, descartados.Take(8)),
                CommonButtons = TaskDialogCommonButtons.None
            };
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1,
                Resources.Messages.axg() + validos + Resources.Messages.axH());
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, Resources.Messages.aAo());
            return ModoPrueba.Mostrar(td) == TaskDialogResult.CommandLink1;
        }

        private static void MostrarResultado(UIDocument uidoc, FoundationRebarResult r,
                                             IReadOnlyList<string> descartados)
        {
            var td = new TaskDialog(Resources.Messages.axx())
            {
                MainInstruction = Resources.Messages.axh(),
                MainContent = r.Summary()
            };
            // Unlike the continue prompt, the expanded section lists every rejection, not just the
            // first eight.
            if (descartados.Count > 0)
                td.ExpandedContent = Resources.Messages.axJ() + Environment.NewLine +
                                     string.Join(Environment.NewLine, descartados);
            ModoPrueba.Mostrar(td);
            // The new bars become the selection only when at least one was created; otherwise the
            // user's selection is left as it is.
            if (r.CreatedRebarIds.Count > 0)
                uidoc.Selection.SetElementIds(r.CreatedRebarIds);
        }
    }

    /// <summary>
    /// Reads foundations[0] first, so the list must not be empty. One default definition is built
    /// from that foundation, and the previewed bar sets describe only that one, although the
    /// definition is returned for all of them.
    /// </summary>
    public sealed class DefaultFoundationConfigurationProvider : IFoundationConfigurationProvider
    {
        public bool TryGetDefinition(Document doc, IReadOnlyList<FoundationGeometry> foundations,
                                     out FoundationRebarDefinition definition)
        {
            var basis = foundations[0];
            definition = FoundationRebarDefinition.CreateDefault(doc, basis);
            var sets = FoundationRebarService.SolveAll(basis, definition);
            // Covers are held in feet and shown in centimetres, filling the format string's
            // placeholders in the order bottom, top, sides.
            var resumen = Resources.Messages.axz() + foundations.Count + Environment.NewLine +
                          Resources.Messages.aYA() + basis.Describe() + Environment.NewLine +
                          string.Format(Resources.Messages.aYa(),
                                        Units.FeetToCm(basis.CoverBottom),
                                        Units.FeetToCm(basis.CoverTop),
                                        Units.FeetToCm(basis.CoverSides)) + Environment.NewLine +
                          Environment.NewLine +
                          string.Join(Environment.NewLine, sets.Select(s => Resources.Messages.nx() + s.Describe()));
            var td = new TaskDialog(Resources.Messages.aYB())
            {
                MainInstruction = Resources.Messages.aYb(),
                MainContent = Resources.Messages.aYC() + Environment.NewLine + Environment.NewLine + resumen,
                CommonButtons = TaskDialogCommonButtons.Ok | TaskDialogCommonButtons.Cancel,
                DefaultButton = TaskDialogResult.Ok
            };
            // Cancel or closing the dialog sets the out value to null, so a caller never receives
            // a definition after a refusal.
            if (ModoPrueba.Mostrar(td) == TaskDialogResult.Ok) return true;
            definition = null;
            return false;
        }
    }
}
