/*
 * Runs a Revit external command that reinforces the selected floors with bars and infill blocks.
 * It checks the project has at least one rebar bar type, then takes floors from the pre-selection
 * or a picker. A single floor goes through these steps in order: host check, design dialog,
 * steel-host check, geometry read, generation, then a result dialog. Several floors share one
 * dialog, and GenerateMany builds all of them inside a single TransactionGroup, summing their
 * outcomes into a ManyResult for ShowManyResult. InvalidOperationException and Revit
 * ApplicationException become Result.Failed with a message, and a cancelled picker becomes
 * Result.Cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Geometry;
using MelteLor.Comun;

namespace MelteLor
{
    /// <summary>
    /// Generate slab-with-brick-ribs reinforcement for the selected floors.
    ///
    ///   1. validate the host;
    ///   2. ask for the missing design inputs;
    ///   3. generate every Rebar and brick;
    ///   4. report the result and select what was created.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class GenerateSlabRebarCommand : ComandoSeguro
    {
        /// <summary>
        /// Title shared by every dialog this command shows, on both the single-floor and
        /// multi-floor paths.
        /// </summary>
        private const string DialogTitle = "Armadura de losa aligerada";

        /// <summary>
        /// Injection point so tests can supply their own source of the
        /// design inputs.
        /// </summary>
        public static Func<UIApplication, ISlabConfigurationProvider> ResolveProvider { get; set; }
            = app => new SlabWindowConfigurationProvider(app.MainWindowHandle);

        protected override Result Ejecutar(ExternalCommandData commandData,
                                             ref string message, ElementSet elements)
        {
            // The licence check comes first, so a denied run shows nothing else and returns
            // Cancelled.
            if (!LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true)) return Result.Cancelled;
            UIApplication uiapp = commandData.Application;
            UIDocument uidoc = uiapp.ActiveUIDocument;
            // With no active document, or with a family document open, there are no project floors
            // to reinforce.
            if (uidoc == null || uidoc.Document.IsFamilyDocument)
            {
                Aviso.Mostrar(DialogTitle, "Abre un proyecto para usar esta herramienta.");
                return Result.Cancelled;
            }

            Document doc = uidoc.Document;
            // Any RebarBarType counts; the command stops before selection when the project has
            // none.
            bool heUsadoRebarEnElProyecto = new FilteredElementCollector(doc)
                .OfClass(typeof(RebarBarType)).Any();
            if (!heUsadoRebarEnElProyecto)
            {
                Aviso.Mostrar(DialogTitle,
                    "No se encontró ningún tipo de armadura en este proyecto.\n" +
                    "Carga al menos un «Tipo de armadura» en el proyecto antes de " +
                    "generar la losa (BaseRebar no aporta ninguno).");
                return Result.Cancelled;
            }
            List<Floor> floors;
            try
            {
                // Pressing Esc in the picker throws OperationCanceledException, which is reported
                // as Cancelled rather than Failed.
                floors = SelectHosts(uidoc);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }

            // An empty selection cancels quietly, and more than one floor hands over to the
            // multi-floor path, which returns its own result.
            if (floors.Count == 0) return Result.Cancelled;
            if (floors.Count > 1)
                return GenerateManyFromSelection(uiapp, uidoc, floors, ref message);

            Floor floor = floors[0];

            // Host preflight must happen before asking the user for design
            // inputs.
            if (!SlabSelectionFilter.IsUsableBrickHost(floor, out string hostReason))
            {
                Aviso.Mostrar(DialogTitle, hostReason);
                return Result.Cancelled;
            }

            SlabRebarDefinition definition;
            string rebarInstanceReason;
            // The WPF window is not shown in test mode.
            ISlabConfigurationProvider provider = ModoPrueba.Activo
                ? (ISlabConfigurationProvider)new ConfigurationProviders.SlabConfigurationProvider()
                : ResolveProvider(uiapp);
            // A false return and a null definition are both treated as the user cancelling.
            if (!provider.TryGetDefinition(doc, floor, out definition) || definition == null)
                return Result.Cancelled;

            // Bars need a stricter host than blocks, so this check runs only when the definition
            // asks for steel; a blocks-only definition skips it.
            if (definition.AnySteel &&
                !SlabSelectionFilter.IsUsableRebarHost(floor, out rebarInstanceReason))
            {
                UsageTracker.SetReason(
                    "Validation failed because the Floor could not host steel instances: " +
                    rebarInstanceReason);
                Aviso.Mostrar(DialogTitle, rebarInstanceReason);
                return Result.Cancelled;
            }

            try
            {
                // The geometry read takes the definition, so it must come after the dialog.
                SlabGeometry geometry = new SlabGeometryReader(doc).Read(floor, definition);
                SlabRebarGenerationService service = new SlabRebarGenerationService(doc);
                // This is null when the active view is not 3D, and it is passed on unchanged.
                View3D view = uidoc.ActiveView as View3D;
                SlabRebarResult result = service.Generate(geometry, definition, view);

                ShowResult(uidoc, result);
                return Result.Succeeded;
            }
            catch (InvalidOperationException ex)
            {
                // The exception text is handed back to Revit unchanged as the command's failure
                // message.
                message = ex.Message;
                return Result.Failed;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException ex)
            {
                message = "Revit no completó la generación: " + ex.Message;
                return Result.Failed;
            }
        }
        /// <summary>
        /// Pre-selected floors win; the native picker is the fallback. The
        /// custom filter's rejection message is kept for native-picker users.
        /// </summary>
        private static List<Floor> SelectHosts(UIDocument uidoc)
        {
            Document doc = uidoc.Document;
            // The same filter screens both the pre-selection and the picker, so both paths accept
            // the same elements.
            ISelectionFilter filter = new SlabSelectionFilter(doc);

            // Pre-selection if it holds floors, the picker otherwise.
            List<Floor> selected = MelteLor.Comun.ModoPrueba.SeleccionOActual(uidoc)
                .Select(doc.GetElement)
                .Where(filter.AllowElement)
                .OfType<Floor>()
                .ToList();
            // If the pre-selection held only elements the filter rejects, the list is empty and
            // the picker opens instead.
            if (selected.Count > 0) return selected;

            // Picked references are turned back into elements, and OfType drops anything that is
            // not a Floor.
            return MelteLor.Comun.ModoPrueba.Elegir(uidoc, ObjectType.Element, filter,
                    "Selecciona una o varias losas: nervios ranurados longitudinales " +
                    "y, si el usuario lo indica, una sola junta transversal " +
                    "obligatoria capaz de soportar la armadura y, si se pregunta, " +
                    "un traslapo transversal insertado")
                .Select(r => doc.GetElement(r.ElementId))
                .OfType<Floor>()
                .ToList();
        }

        /// <summary>
        /// Multi-select path: every floor is generated inside ONE
        /// TransactionGroup so the run is a single undo step. A failure in
        /// one floor never blocks the others.
        /// </summary>
        private static Result GenerateManyFromSelection(UIApplication app, UIDocument uidoc,
                                                        List<Floor> floors, ref string message)
        {
            Document doc = uidoc.Document;
            // Floors are split here, so one bad floor in a selection does not stop the others.
            List<Floor> usable = new List<Floor>();
            List<string> unusableMessages = new List<string>();

            foreach (Floor candidate in floors)
            {
                // A rejected floor yields a line such as "Floor 123: reason" that is later put at
                // the top of the failure list.
                if (SlabSelectionFilter.IsUsableBrickHost(candidate, out string reason))
                    usable.Add(candidate);
                else
                    unusableMessages.Add("Floor " + candidate.Id.Value + ": " + reason);
            }

            // When no floor is usable, every reason appears in one dialog and the design dialog is
            // never opened.
            if (usable.Count == 0)
            {
                Aviso.Mostrar(DialogTitle, string.Join(Environment.NewLine, unusableMessages));
                return Result.Cancelled;
            }

            // One dialog serves the whole selection.
            SlabRebarDefinition definition;
            ISlabConfigurationProvider provider = ModoPrueba.Activo
                ? (ISlabConfigurationProvider)new ConfigurationProviders.SlabConfigurationProvider()
                : ResolveProvider(app);
            // The list overload lets one definition serve all usable floors.
            if (!provider.TryGetDefinition(doc, usable, out definition) || definition == null)
                return Result.Cancelled;

            // With steel in the definition, the run stops only when no floor
            // can host bars; one dialog then lists every distinct reason.
            if (definition.AnySteel)
            {
                List<string> allRejections = new List<string>();
                foreach (Floor candidate in usable)
                {
                    if (!SlabSelectionFilter.IsUsableRebarHost(candidate, out string reason))
                        allRejections.Add(reason);
                }

                // The run stops only when every usable floor fails the check. For example, with 3
                // usable floors and 2 rejections the run goes on, and all 3 floors are still
                // passed to generation.
                if (allRejections.Count == usable.Count)
                {
                    List<string> distinctRejections = allRejections.Distinct().ToList();
                    // The tracker records the most frequent reason; among equal counts, the one
                    // seen first wins.
                    UsageTracker.SetReason(
                        "Validation failed because rebar generation requires normal converted " +
                        "floors: " + allRejections
                            .GroupBy(r => r)
                            .OrderByDescending(g => g.Count())
                            .First().Key);
                    // The heading switches between singular and plural wording from the
                    // usable-floor count, and each distinct reason is listed once.
                    Aviso.Mostrar(
                        DialogTitle,
                        (usable.Count == 1
                            ? "La losa seleccionada quedó fuera de las plantas de armadura:"
                            : "Las " + usable.Count + " losas quedaron fuera de las plantas de armadura:") +
                        Environment.NewLine + Environment.NewLine +
                        string.Join(Environment.NewLine, distinctRejections));
                    return Result.Cancelled;
                }
            }

            // Notes collected before the run.
            List<string> upFrontNotes = new List<string>();
            // The count includes repeated joints, while the labels in brackets are de-duplicated.
            if (definition.Joints.Count > 0)
            {
                upFrontNotes.Add("Condiciones especiales seleccionadas: " +
                    definition.Joints.Count + " (" +
                    string.Join(", ", definition.Joints.Select(j => j.Label).Distinct()) + ").");
            }

            // Negative steel requested without supports or span fraction is
            // reported instead of being silently left out.
            if (definition.Negative.Enabled &&
                definition.Negative.PerSupport.Count == 0 &&
                !definition.Negative.UseSpanFraction)
            {
                upFrontNotes.Add("Armadura negativa activada sin selección/fracción de apoyos: " +
                    "no se generaron barras con longitud asumida.");
            }

            // A non-3D active view is passed on as null, as on the single-floor path.
            ManyResult many = GenerateMany(doc, usable, definition, uidoc.ActiveView as View3D);
            // A tracker reason is set only when no floor succeeded at all.
            if (many.Done == 0 && many.Failures.Count > 0)
                UsageTracker.SetReason("No se generó la armadura: " + many.Failures[0]);
            many.Notes.AddRange(upFrontNotes);
            // Host-level rejections are inserted at index 0, so they come before per-floor
            // generation failures.
            many.Failures.InsertRange(0, unusableMessages); // the host-level rejections lead

            ShowManyResult(uidoc, many);

            // One finished floor is enough for Succeeded, even when others failed.
            return many.Done > 0 ? Result.Succeeded : Result.Failed;
        }

        /// <summary>
        /// Per-floor generation inside one TransactionGroup.
        /// </summary>
        public static ManyResult GenerateMany(Document doc, IList<Floor> floors,
                                              SlabRebarDefinition definition, View3D view)
        {
            // The reader and service are created once and reused for every floor.
            ManyResult many = new ManyResult();
            SlabGeometryReader reader = new SlabGeometryReader(doc);
            SlabRebarGenerationService service = new SlabRebarGenerationService(doc);
            using (TransactionGroup group = new TransactionGroup(doc,
                       "Armadura losa: " + floors.Count + " forjado(s)"))
            {
                // The group wraps whatever the service commits for each floor, so the whole run
                // becomes one undo step.
                group.Start();
                foreach (Floor floor in floors)
                {
                    try
                    {
                        SlabGeometry geometry = reader.Read(floor, definition);
                        SlabRebarResult result = service.Generate(geometry, definition, view);
                        // Done and the totals change only after Generate returns, so a floor that
                        // throws adds nothing but a failure line.
                        many.Done++;
                        many.Ribs += result.RibCount;
                        many.PositiveBars += result.PositiveBars;
                        many.NegativeBars += result.NegativeBars;
                        many.TemperatureBars += result.TemperatureBars;
                        many.Sets += result.Sets;
                        many.WholeBricks += result.WholeBricks;
                        many.CutBricks += result.CutBricks;
                        many.SlabArea += result.SlabArea;
                        many.SlabVolume += result.SlabVolume;
                        many.BrickVolume += result.BrickVolume;
                        many.Created.AddRange(result.CreatedRebarIds);
                        many.Created.AddRange(result.BrickIds);
                        many.FailedChecks.AddRange(result.Checks.Where(c => !c.Passes));
                        foreach (string warning in result.Warnings)
                        {
                            // Warnings are de-duplicated by exact text and keep the order they
                            // first appeared in; failed checks are kept in full and de-duplicated
                            // only when shown.
                            if (!many.Warnings.Contains(warning)) many.Warnings.Add(warning);
                        }
                    }
                    catch (Exception ex) when (
                        ex is InvalidOperationException || ex is Autodesk.Revit.Exceptions.ApplicationException)
                    {
                        // Failed floors are skipped and reported; successful
                        // floors in the same group are unaffected.
                        many.Failures.Add("Floor " + floor.Id.Value + ": " + ex.Message);
                    }
                }

                // Assimilate merges the floors' transactions into a single undo entry, and when
                // nothing succeeded the group is rolled back.
                if (many.Done > 0) group.Assimilate();
                else group.RollBack();
            }

            return many;
        }

        private static void ShowManyResult(UIDocument uidoc, ManyResult many)
        {
            // The heading depends only on Done, and the totals come from Describe.
            TaskDialog dialog = new TaskDialog(DialogTitle)
            {
                MainInstruction = many.Done > 0
                    ? "Armadura generada en " + many.Done + " forjado(s)"
                    : "No se generó armadura en ninguno de los forjados",
                MainContent = many.Describe()
            };

            // Failures, checks, warnings and notes go to the expanded section
            // only when at least one of those lists is non-empty.
            List<string> expanded = new List<string>();
            if (many.Failures.Count > 0)
            {
                expanded.Add("Fallos:");
                expanded.AddRange(many.Failures.Select(m => "  - " + m));
            }
            if (many.FailedChecks.Count > 0)
            {
                expanded.Add("Checks incumplidos:");
                // De-duplication happens after formatting, so the same check failing on several
                // floors is listed once.
                expanded.AddRange(many.FailedChecks.Select(c => "  - " + c.Describe()).Distinct());
            }
            if (many.Warnings.Count > 0)
            {
                expanded.Add("Avisos:");
                expanded.AddRange(many.Warnings);
            }
            // Notes are appended without a heading, after the other sections.
            expanded.AddRange(many.Notes);
            if (expanded.Count > 0)
                dialog.ExpandedContent = string.Join(Environment.NewLine, expanded);
            ModoPrueba.Mostrar(dialog);
            // Created bars and blocks are selected so the user sees what was made.
            if (many.Created.Count > 0) uidoc.Selection.SetElementIds(many.Created);
        }

        /// <summary>Accumulated outcome of a multi-floor generation run.</summary>
        public sealed class ManyResult
        {
            public int Done { get; set; }
            public int Ribs { get; set; }
            public int PositiveBars { get; set; }
            public int NegativeBars { get; set; }
            public int TemperatureBars { get; set; }
            public int Sets { get; set; }
            public int WholeBricks { get; set; }
            public int CutBricks { get; set; }
            /// <summary>
            /// Area and volumes are summed in the document's internal units, square and cubic feet,
            /// as the conversions in Describe show.
            /// </summary>
            public double SlabArea { get; set; }
            public double SlabVolume { get; set; }
            public double BrickVolume { get; set; }
            public List<ElementId> Created { get; } = new List<ElementId>();
            public List<string> Failures { get; } = new List<string>();
            public List<string> Warnings { get; } = new List<string>();
            public List<string> Notes { get; } = new List<string>();
            public List<CodeCheck> FailedChecks { get; } = new List<CodeCheck>();

            public string Describe()
            {
                // The first line always gives the finished-floor count.
                List<string> lines = new List<string> { "Forjados con armadura: " + Done };
                // The rib and bar line appears only when at least one rebar set was made.
                if (Sets > 0)
                {
                    lines.Add("Nervios: " + Ribs + " · barras por nervio: " + PositiveBars +
                              " + " + NegativeBars + " negativas" +
                              " + " + TemperatureBars + " temperatura" +
                              " · conjuntos: " + Sets);
                }

                int bricks = WholeBricks + CutBricks;
                // Converts square feet to square metres.
                double areaM2 = SlabArea * 0.09290304;
                if (bricks > 0)
                {
                    lines.Add("Bovedillas colocadas: " + bricks + " (" + WholeBricks + " enteras, " +
                              CutBricks + " recortadas)" +
                              (areaM2 > 0 ? " · " + (bricks / areaM2).ToString("F1") + "/m²" : ""));
                    // Concrete is the slab volume minus the block volume, shown only when both are
                    // positive and the slab volume is larger. For example, 100 ft³ slab and 40 ft³
                    // blocks give 60 × 0.0283 ≈ 1.70 m³; over 1000 ft² ≈ 93 m² that is about 0.018
                    // m³/m².
                    if (SlabVolume > BrickVolume && BrickVolume > 0)
                    {
                        lines.Add("Hormigón: " + ((SlabVolume - BrickVolume) * 0.028316846592)
                            .ToString("F2") + " m³ estimados (" + areaM2.ToString("F0") + " m² × " +
                            (areaM2 > 0 ? (SlabVolume - BrickVolume) * 0.028316846592 / areaM2 : 0)
                            .ToString("F3") + " m³/m²)");
                    }
                }
                // The summary lines are joined with newlines into the dialog's main content.
                return string.Join(Environment.NewLine, lines);
            }
        }

        /// <summary>
        /// Summarises a single-floor run and selects what was created.
        /// </summary>
        private static void ShowResult(UIDocument uidoc, SlabRebarResult result)
        {
            // The heading is chosen by which kinds of element were created, with a neutral wording
            // when neither was.
            bool hasSteel = result.CreatedRebarIds.Count > 0;
            bool hasBricks = result.BrickIds.Count > 0;

            TaskDialog dialog = new TaskDialog(DialogTitle)
            {
                MainInstruction = hasSteel && hasBricks
                    ? "Armadura y bovedillas generadas"
                    : hasSteel ? "Armadura generada"
                    : hasBricks ? "Bovedillas generadas"
                    : "Pasada de armadura y bovedillas completada",
                MainContent = result.Describe()
            };
            // The footer is added only when blocks were placed.
            if (hasBricks)
            {
                dialog.FooterText =
                    "Las bovedillas han pasado por 2D → filtrado fisico → 3D. Los huecos " +
                    "son corredores de hormigón continuos entre nervios y por encima de las bovedillas.";
            }

            // Failed checks and warnings stay in the expanded section.
            List<string> expanded = new List<string>();
            // On the single-floor path, failed checks are listed without de-duplication.
            List<CodeCheck> failedChecks = result.Checks.Where(c => !c.Passes).ToList();
            if (failedChecks.Count > 0)
            {
                expanded.Add("Checks incumplidos:");
                expanded.AddRange(failedChecks.Select(c => "  - " + c.Describe()));
            }
            if (result.Warnings.Count > 0)
            {
                expanded.Add("Avisos:");
                expanded.AddRange(result.Warnings);
            }
            if (expanded.Count > 0) dialog.ExpandedContent = string.Join(Environment.NewLine, expanded);
            ModoPrueba.Mostrar(dialog);

            // The selection lists bars first, then blocks.
            List<ElementId> created = result.CreatedRebarIds.Concat(result.BrickIds).ToList();
            if (created.Count > 0) uidoc.Selection.SetElementIds(created);
        }
    }
}
