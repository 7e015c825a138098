/*
 * Adds reinforcing bars to structural plates chosen in the Revit model, following the same chain
 * of checks, selection, per-element validation, confirmation, configuration and
 * PlacaRebarService.Generate as the foundation command. Validation sorts each element three ways:
 * a readable PlacaGeometry, a compact column, or a rejection reason kept in descartados. When only
 * compact columns remain, the command sets them as the selection and hands the whole run to
 * GenerateColumnRebarCommand. When columns sit alongside plates, they are skipped with a warning.
 * The closing report puts the result's failed design checks ahead of the rejection list.
 * DefaultPlacaConfigurationProvider confirms a default definition solved on the first plate.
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
    /// Generate Placa Rebar
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public class GeneratePlacaRebarCommand : ComandoSeguro
    {
        private const string DialogTitle = "Armadura de placas";
        /// <summary>
        /// Passed unchanged to PlacaSectionReader.TryRead for every host.
        /// </summary>
        private const double FallbackCoverCm = 4;

        /// <summary>Entrada de datos — por defecto ventana el WPF; los tests la sustituyen.</summary>
        public static Func<UIApplication, IPlacaConfigurationProvider> ResolveProvider { get; set; } =
            app => new PlacaWindowConfigurationProvider(app.MainWindowHandle);

        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!global::App.Icons.LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true))
                return Result.Cancelled;
            var uiapp = commandData.Application;
            var uidoc = uiapp.ActiveUIDocument;
            if (uidoc == null) { message = Resources.Messages.ant(); return Result.Failed; }
            var doc = uidoc.Document;
            if (doc.IsFamilyDocument) { message = Resources.Messages.anU(); return Result.Failed; }

            // This runs before any selection, so a model without bar types never reaches the pick
            // step.
            if (!new FilteredElementCollector(doc).OfClass(typeof(RebarBarType)).Any())
            {
                Aviso.Mostrar(Resources.Messages.aYc(), Resources.Messages.aYD());
                return Result.Cancelled;
            }

            List<Element> anfitriones;
            try
            {
                anfitriones = SelectionHelper(uidoc);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }

            if (anfitriones.Count == 0)
            {
                Aviso.Mostrar(Resources.Messages.aYc(), Resources.Messages.aYd());
                return Result.Cancelled;
            }

            var geometries = new List<PlacaGeometry>();
            var descartados = new List<string>();
            var columnas = new List<ElementId>();   // columnas compactas: van por armado de columna
            foreach (var host in anfitriones)
            {
                // Only family instances can be plate hosts here. Walls get their own reason text,
                // and every other class gets a general one.
                if (!(host is FamilyInstance))
                {
                    descartados.Add(F(host) + Resources.Messages.gH() + (host is Wall ? Resources.Messages.Rf() : Resources.Messages.aYE()));
                    continue;
                }
                // The column filter doubles as the host test here, because plates are also picked
                // through StructuralColumnSelectionFilter.
                if (!StructuralColumnSelectionFilter.IsUsableRebarHost(host, out var motivoHost))
                {
                    descartados.Add(F(host) + Resources.Messages.gH() + motivoHost);
                    continue;
                }
                // A failed section read is not always a rejection: compact columns are set aside
                // for the column command and leave no reason in descartados.
                if (!PlacaSectionReader.TryRead(host, FallbackCoverCm, out var geom, out var motivoGeom))
                {
                    // The FamilyInstance pattern always matches here, because non-instances were
                    // skipped above; it only supplies fi.
                    if (host is FamilyInstance fi && PlacaSectionReader.IsCompactColumn(fi))
                        columnas.Add(fi.Id);
                    else
                        descartados.Add(F(host) + Resources.Messages.gH() + motivoGeom);
                    continue;
                }
                geometries.Add(geom);
            }

            // Columnas solas: mismo gesto — siguen el armado de pilar.
            if (geometries.Count == 0 && columnas.Count > 0)
            {
                // Columns only: the selection is replaced by the columns before the call, so the
                // column command runs with them selected, and its result becomes this command's
                // result. Reasons gathered in descartados are not shown on this path.
                uidoc.Selection.SetElementIds(columnas);
                return new GenerateColumnRebarCommand().Execute(commandData, ref message, elements);
            }

            // With mixed input the columns are left out, and a warning gives both counts; for
            // example, 2 columns and 3 plates produce a message built from 2 and 3.
            if (columnas.Count > 0)
                Aviso.Mostrar(Resources.Messages.aYc(), columnas.Count + Resources.Messages.aYe() + geometries.Count + Resources.Messages.aYF());

            // Reached with no plates and no columns, so every host was rejected; the message lists
            // at most ten reasons.
            if (geometries.Count == 0)
            {
                message = Resources.Messages.aYf()
                          + Environment.NewLine
                          + string.Join(Environment.NewLine, descartados.Take(10));
                return Result.Failed;
            }

            // Asked only when some hosts were rejected; any answer other than the first link
            // cancels.
            if (descartados.Count > 0 && !Continuar(geometries.Count, descartados))
                return Result.Cancelled;

            IPlacaConfigurationProvider provider = ModoPrueba.Activo
                ? (IPlacaConfigurationProvider)new global::Geometry.ConfigurationProviders.PlateConfigurationProvider()
                : ResolveProvider(uiapp);
            // A true result with a null definition is still treated as a cancel.
            if (!provider.TryGetDefinition(doc, geometries, out var definition) || definition == null)
                return Result.Cancelled;

            try
            {
                var service = new PlacaRebarService(doc);
                // This is null when the active view isn't 3D, and it is passed to Generate in
                // either case.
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
        /// Unlike the foundation command, null elements are removed from the pre-selection before
        /// filtering, and walls in it trigger a warning before the pick.
        /// </summary>
        private static List<Element> SelectionHelper(UIDocument uidoc)
        {
            var doc = uidoc.Document;
            var preFilter = new StructuralColumnSelectionFilter(doc);
            // Pre-selección: una o varias válidas; las no estructurales (ni muros) se excluyen.
            var preSeleccion = ModoPrueba.SeleccionOActual(uidoc)
                .Select(doc.GetElement)
                .Where(e => e != null)
                .ToList();
            // One passing element is enough: the passing ones are used and the rest are dropped
            // without a note.
            var previa = preSeleccion
                .Where(e => preFilter.AllowElement(e))
                .ToList();
            if (previa.Count > 0) return previa;

            // The wall warning shows only when nothing in the pre-selection passed, just before
            // the interactive pick.
            if (preSeleccion.Any(e => e is Wall))
                Aviso.Mostrar(Resources.Messages.aYc(), Resources.Messages.Rf());

            var refs = ModoPrueba.Elegir(uidoc, ObjectType.Element, preFilter, Resources.Messages.aYG());
            return refs.Select(r => doc.GetElement(r.ElementId)).ToList();
        }

        /// <summary>
        /// Rejection label: the element name, or a resource fallback when it is null, then the id
        /// between two resource strings.
        /// </summary>
        private static string F(Element e) =>
            (e.Name ?? Resources.Messages.Rk()) + Resources.Messages.GC() + e.Id.Value + Resources.Messages.Gc();

        /// <summary>
        /// Shows at most eight reasons and returns true only for the first command link, which
        /// carries the count of valid plates.
        /// </summary>
        private static bool Continuar(int validos, IReadOnlyList<string> descartados)
        {
            var td = new TaskDialog(Resources.Messages.aYc())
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

        private static void MostrarResultado(UIDocument uidoc, PlacaRebarResult r,
                                             IReadOnlyList<string> descartados)
        {
            var td = new TaskDialog(Resources.Messages.aYc())
            {
                MainInstruction = Resources.Messages.axh(),
                MainContent = r.Describe()
            };
            var lineas = new List<string>();
            // Checks that did not pass come first in the expanded section, each with a prefix,
            // followed by every rejection reason. The section is set only when at least one of the
            // two lists is non-empty.
            var fallos = r.Checks.Where(c => !c.Passes).ToList();
            if (fallos.Count > 0)
            {
                lineas.Add(Resources.Messages.axI());
                lineas.AddRange(fallos.Select(c => Resources.Messages.nx() + c.Describe()));
            }
            if (descartados.Count > 0)
            {
                lineas.Add(Resources.Messages.axJ());
                lineas.AddRange(descartados);
            }
            if (lineas.Count > 0)
                td.ExpandedContent = string.Join(Environment.NewLine, lineas);
            ModoPrueba.Mostrar(td);
            // The created bars become the selection only when at least one exists.
            if (r.CreatedRebarIds.Count > 0)
                uidoc.Selection.SetElementIds(r.CreatedRebarIds);
        }
    }

    /// <summary>
    /// Needs no window: it builds the default definition from placas[0] and solves its layout once,
    /// so the list must not be empty and the preview reflects only the first plate.
    /// </summary>
    public sealed class DefaultPlacaConfigurationProvider : IPlacaConfigurationProvider
    {
        public bool TryGetDefinition(Document doc, IReadOnlyList<PlacaGeometry> placas,
                                     out PlacaRebarDefinition definition)
        {
            var basis = placas[0];
            definition = PlacaRebarDefinition.CreateDefault(doc, basis);
            var layout = PlacaRebarSolver.Solve(basis, definition);

            // Spacings are held in feet and shown in centimetres. The vertical line reports the
            // distributed vertical count, and the horizontal line reports the number of horizontal
            // elevations, not a bar count.
            var lineas = new List<string>
            {
                Resources.Messages.aYg() + placas.Count,
                Resources.Messages.aYA() + basis.Describe(),
                string.Empty,
                string.Format(Resources.Messages.aYH(), layout.DistributedVerticalCount,
                    Units.FeetToCm(definition.Vertical.Spacing)),
                string.Format(Resources.Messages.aYh(), layout.HorizontalElevations.Count,
                    Units.FeetToCm(definition.Horizontal.Spacing)),
                string.Format(Resources.Messages.aYI(), layout.BoundaryElements.Count,
                    layout.BoundaryBarCount, layout.TotalTieCount),
                string.Empty
            };
            // Every check is listed, passing or failing, and each is marked by one of two resource
            // prefixes.
            lineas.AddRange(layout.Checks.Select(c =>
                (c.Passes ? Resources.Messages.CDb() : Resources.Messages.CDB()) + c.Describe()));

            var td = new TaskDialog(Resources.Messages.axW())
            {
                MainInstruction = Resources.Messages.axw(),
                MainContent = Resources.Messages.aYi() + Environment.NewLine + Environment.NewLine +
                              string.Join(Environment.NewLine, lineas),
                CommonButtons = TaskDialogCommonButtons.Ok | TaskDialogCommonButtons.Cancel,
                DefaultButton = TaskDialogResult.Ok
            };
            // Any answer other than OK sets the definition to null and returns false.
            if (ModoPrueba.Mostrar(td) == TaskDialogResult.Ok) return true;
            definition = null;
            return false;
        }
    }
}
