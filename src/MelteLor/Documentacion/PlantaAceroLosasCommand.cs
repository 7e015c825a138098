/*
 * Collects every floor slab that carries area reinforcement or hosted rebar, builds a SlabData
 * layout for each, groups the layouts by level, and after a confirmation form creates one plan
 * view per level inside a single transaction. Inside that transaction it applies visibility,
 * creates views, sets view ranges and crop boxes, picks one shared scale, draws bars, meshes and
 * labels, optionally dimensions grids and builds sheets. The notes list is shared by every step:
 * per-slab failures are appended and skipped rather than aborting the command. After commit it
 * adds ownership and consistency notes, shows a report and activates the first sheet or first
 * level view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using MelteLor.Comun;

namespace MelteLor.Documentacion
{
    /// <summary>
    /// Documentación > Acero de Losas: documenta la armadura de las losas macizas.
    /// Crea una vista de planta por nivel con las losas armadas (AreaReinforcement y Rebar con
    /// host en la losa), dibuja el acero y, si se pide, acota los ejes y monta las láminas.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public partial class PlantaAceroLosasCommand : ComandoSeguro
    {
        /// <summary>
        /// Fixed display texts and the key used for the generated sheets; ClaveLamina is internal
        /// so other classes in the assembly can read it.
        /// </summary>
        private const string Titulo = "Planta de losas con acero";
        private const string Prefijo = "PB Acero de losas ";
        private const string NombreLamina = "ACERO DE LOSAS";
        internal const string ClaveLamina = "PlantaAceroLosas";

        /// <summary>
        /// Estimates the model-space size of a text from its character count. When negrita is true the
        /// per-character factor is 0.66, otherwise 0.62. The height is 1.4 times altura. Both are
        /// multiplied by altura in millimetres, converted to feet, and scaled by escala. Example: "ABC" with
        /// altura=2.5, negrita=false and escala=50 gives 3·0.62·2.5 = 4.65 mm, times 50 = 232.5 mm, about 0.763 ft
        /// wide.
        /// </summary>
        private static (double w, double h) MeasureText(string texto, double altura, bool negrita, int escala)
        {
            return (texto.Length * (negrita ? .66 : .62) * altura * MmToFeet * escala, 1.4 * altura * MmToFeet * escala);
        }

        private const string EstiloInferior = "MelteLor - Acero inferior";
        private const string EstiloSuperior = "MelteLor - Acero superior";
        private const string EstiloTemperatura = "MelteLor - Acero de temperatura";
        private const string EstiloMallaSuperior = "MelteLor - Malla superior";
        private const string PatronTrazos = "MelteLor - Trazos de acero";

        private const string ParticionLosa = "Losa maciza";
        private const string ParticionMuro = "Muro de contención";

        /// <summary>
        /// Revit works in feet, so lengths are converted with these factors. Tolerance is 50 mm
        /// expressed in feet (0.05 / 0.3048).
        /// </summary>
        private const double FeetPerMeter = 3.280839895013123;
        private const double MmToFeet = 0.0032808398950131233;
        private const double Tolerance = 0.16404199475065617;
        /// <summary>
        /// Sheet size, margin and offset, all in millimetres.
        /// </summary>
        private const double SheetWidthMm = 841;
        private const double SheetHeightMm = 594;
        private const double MarginMm = 10;
        private const double OffsetMm = 620;

        /// <summary>
        /// The base-class entry point only forwards to the UIApplication overload, so that overload
        /// can also be called directly.
        /// </summary>
        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            return Ejecutar(commandData.Application, ref message);
        }

        /// <summary>
        /// Returns Cancelled when the license check or any precondition stops the command, and
        /// Failed for a missing or family document or an uncommitted transaction.
        /// </summary>
        public Result Ejecutar(UIApplication app, ref string message)
        {
            if (!global::App.Icons.LicenseGate.IsCommandAllowed(app, GetType(), true))
            {
                return Result.Cancelled;
            }
            // The document comes from ModoPrueba.Documento rather than directly from the active
            // document. Family documents are rejected because they have no levels or slabs to
            // document.
            Document document = ModoPrueba.Documento(app);
            if (document == null || document.IsFamilyDocument)
            {
                message = Resources.Messages.ZU();
                return Result.Failed;
            }
            // Levels are sorted by elevation, so the lowest elevation computed next equals
            // levels[0].ProjectElevation.
            List<Level> levels = new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>().OrderBy((Level x) => x.ProjectElevation)
                .ToList();
            if (levels.Count == 0)
            {
                Aviso.Mostrar(Resources.Messages.bkD(), Resources.Messages.aAn());
                return Result.Cancelled;
            }
            double lowestElevation = levels.OrderBy((Level level) => level.ProjectElevation).First().ProjectElevation;
            // Floor plan types whose DefaultTemplateId is invalid sort first (key 0), so a type
            // without a default template is preferred when one exists.
            ViewFamilyType viewFamilyType = new FilteredElementCollector(document).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .Where((ViewFamilyType x) => x.ViewFamily == ViewFamily.FloorPlan)
                .OrderBy((ViewFamilyType x) => (x.DefaultTemplateId == ElementId.InvalidElementId) ? 0 : 1)
                .FirstOrDefault();
            if (viewFamilyType == null)
            {
                Aviso.Mostrar(Resources.Messages.bkD(), Resources.Messages.bgb());
                return Result.Cancelled;
            }
            List<string> notes = new List<string>();
            // Area reinforcement is indexed by host id so each slab can look up its areas
            // directly. An area whose layout rule string equals the resource value
            // (case-insensitive) is left out. A null parameter or string never matches, so that
            // area is kept.
            Dictionary<ElementId, List<AreaReinforcement>> areasByHost = new Dictionary<ElementId, List<AreaReinforcement>>();
            foreach (AreaReinforcement area in new FilteredElementCollector(document).OfClass(typeof(AreaReinforcement)).Cast<AreaReinforcement>())
            {
                if (!string.Equals(area.get_Parameter(BuiltInParameter.REBAR_SYSTEM_LAYOUT_RULE)?.AsString(), Resources.Messages.Yp(), StringComparison.OrdinalIgnoreCase))
                {
                    ElementId hostId = area.GetHostId();
                    if (!areasByHost.TryGetValue(hostId, out var hostAreas))
                    {
                        areasByHost[hostId] = hostAreas = new List<AreaReinforcement>();
                    }
                    hostAreas.Add(area);
                }
            }
            // The host ids of all Rebar elements act as a cheap filter, so SlabRebarOwnership.Find
            // runs only for slabs that host at least one bar.
            HashSet<ElementId> rebarHosts = new HashSet<ElementId>(from x in new FilteredElementCollector(document).OfClass(typeof(Rebar)).Cast<Rebar>()
                select x.GetHostId());
            List<SlabData> slabs = new List<SlabData>();
            List<(Floor floor, int ajenas)> withoutSteel = new List<(Floor, int)>();
            foreach (Floor slab in from Floor floor in new FilteredElementCollector(document).OfClass(typeof(Floor))
                where floor is Floor
                select floor)
            {
                string typeName = FloorTypeName(slab);
                // Slabs whose type name contains a FormworkTools keyword or the resource text are
                // skipped entirely and appear in no report.
                if (global::Geometry.FormworkTools.ContainsKeyword(typeName) || typeName.IndexOf(Resources.Messages.bkd(), StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    continue;
                }
                List<ElementId> rebarIds = new List<ElementId>();
                int foreign = 0;
                if (rebarHosts.Contains(slab.Id))
                {
                    try
                    {
                        (List<ElementId>, int) owned = SlabRebarOwnership.Find(document, slab);
                        rebarIds = owned.Item1;
                        foreign = owned.Item2;
                    }
                    catch (Exception)
                    {
                    }
                }
                List<AreaReinforcement> slabAreas = areasByHost.TryGetValue(slab.Id, out var found) ? found : new List<AreaReinforcement>();
                // A slab with neither owned bars nor areas is recorded as lacking steel only when
                // IsExcludedSlab returns true. Otherwise it is dropped without any note.
                if (rebarIds.Count == 0 && slabAreas.Count == 0)
                {
                    if (IsExcludedSlab(slab))
                    {
                        withoutSteel.Add((slab, foreign));
                    }
                    continue;
                }
                SlabData data;
                try
                {
                    // A layout failure adds a note with the slab id and the exception message, and
                    // the loop moves on to the next slab.
                    data = BuildSlabLayout(document, slab, rebarIds, slabAreas, notes);
                }
                catch (Exception ex)
                {
                    notes.Add(string.Format(Resources.Messages.bkE(), slab.Id.Value, ex.Message));
                    continue;
                }
                data.Ajenas = foreign;
                // A slab that has steel but produced no series and no meshes is reported in the
                // notes rather than drawn.
                if (data.Series.Count + data.Mallas.Count == 0)
                {
                    notes.Add(string.Format(Resources.Messages.bke(), slab.Id.Value, typeName));
                }
                else
                {
                    slabs.Add(data);
                }
            }
            Dictionary<ElementId, LevelGroup> groupsByLevel = new Dictionary<ElementId, LevelGroup>();
            foreach (SlabData data in slabs)
            {
                // Slabs for which FindSlabLevel returns null are silently left out of every view.
                Level level = FindSlabLevel(data.Losa, levels);
                if (level != null)
                {
                    if (!groupsByLevel.TryGetValue(level.Id, out var levelGroup))
                    {
                        groupsByLevel[level.Id] = levelGroup = new LevelGroup
                        {
                            Nivel = level
                        };
                    }
                    levelGroup.Losas.Add(data);
                }
            }
            // With no level groups there is nothing to draw. The message then reports how many
            // slabs lack steel, when there are any.
            if (groupsByLevel.Count == 0)
            {
                Aviso.Mostrar(Resources.Messages.bkD(), Resources.Messages.bkF() + ((withoutSteel.Count > 0) ? string.Format(Resources.Messages.bkf(), withoutSteel.Count) : Resources.Messages.bu()));
                return Result.Cancelled;
            }
            List<string> unarmed = new List<string>();
            foreach (var (bareSlab, ajenas) in withoutSteel)
            {
                Level level = FindSlabLevel(bareSlab, levels);
                BoundingBoxXYZ boundingBox = bareSlab.get_BoundingBox(null);
                // Raised means the slab top is more than 1.9685 ft (0.6 m) above the lowest level.
                // A bare slab on a level that has a group is drawn as a label and reported. A bare
                // slab without such a group is reported only when raised; otherwise it is skipped.
                bool raised = boundingBox != null && boundingBox.Max.Z > lowestElevation + 1.9685039370078736;
                if (level != null && groupsByLevel.TryGetValue(level.Id, out var levelGroup))
                {
                    levelGroup.SinAcero.Add(bareSlab);
                }
                else if (!raised)
                {
                    continue;
                }
                unarmed.Add(string.Format(Resources.Messages.bkG(), bareSlab.Id.Value, FloorTypeName(bareSlab), level?.Name ?? Resources.Messages.aye()) + ((ajenas > 0) ? string.Format(Resources.Messages.bkg(), ajenas) : Resources.Messages.bu()) + Resources.Messages.ge());
            }
            List<LevelGroup> groups = groupsByLevel.Values.OrderBy((LevelGroup a) => a.Nivel.ProjectElevation).ToList();
            int withSupports = slabs.Count((SlabData x) => x.ConApoyos);
            int withoutSupports = slabs.Count((SlabData x) => !x.ConApoyos);
            Formulario form = new Formulario(Resources.Messages.bkD(), string.Format(Resources.Messages.bkH(), Formulario.Pluralize(slabs.Count, Resources.Messages.Bef(), Resources.Messages.adu()), groups.Count, withSupports, withoutSupports) + Resources.Messages.bkh() + ((unarmed.Count > 0) ? string.Format(Resources.Messages.bkI(), unarmed.Count) : Resources.Messages.bu()));
            form.BotonAceptar = Resources.Messages.bjJ();
            // Four scale choices with index 0 as the default. The index is read back and mapped to
            // a scale value after the form closes.
            form.Opcion(Resources.Messages.aTc(), Resources.Messages.BJG(), new string[4]
            {
                Resources.Messages.ByZ(),
                Resources.Messages.Byz(),
                Resources.Messages.BZA(),
                Resources.Messages.BZa()
            }, 0, true);
            form.SiNo(Resources.Messages.bki(), Resources.Messages.bkJ(), true);
            form.SiNo(Resources.Messages.bkj(), Resources.Messages.bkK(), true);
            form.SiNo(Resources.Messages.bkk(), Resources.Messages.bkL(), true);
            form.SiNo(Resources.Messages.bkl(), Resources.Messages.bkM(), true);
            form.SiNo(Resources.Messages.KE(), Resources.Messages.bkm(), true);
            form.SiNo(Resources.Messages.BZF(), Resources.Messages.bkN(), true);
            // Closing or cancelling the form leaves the model untouched, because no transaction
            // has been started yet.
            if (!form.Mostrar(app))
            {
                return Result.Cancelled;
            }
            // The chosen index is clamped to 0..3 and mapped to 0, 50, 75 or 100. For example,
            // index 2 gives 75. The value 0 is passed unchanged to ChooseViewScale.
            int requestedScale = (new int[4] { 0, 50, 75, 100 })[global::Annotations.ValueHelpers.Clamp(form.LeerOpcion(Resources.Messages.aTc()), 0, 3)];
            bool showBottom = form.LeerSiNo(Resources.Messages.bki());
            bool showTop = form.LeerSiNo(Resources.Messages.bkj());
            bool showTemperature = form.LeerSiNo(Resources.Messages.bkk());
            bool showMeshes = form.LeerSiNo(Resources.Messages.bkl());
            bool dimensionGrids = form.LeerSiNo(Resources.Messages.KE());
            List<ViewSheet> sheets = new List<ViewSheet>();
            int sheetCount = 0;
            int gridDimensions = 0;
            // Keeps 50 unless the transaction block assigns the chosen scale, which the summary
            // later prints.
            int scale = 50;
            using (Transaction transaction = new Transaction(document, Resources.Messages.bkn()))
            {
                FailureHandlingOptions failureHandlingOptions = transaction.GetFailureHandlingOptions();
                // The failures preprocessor is attached before Start so it handles failures raised
                // anywhere in this transaction, including at commit.
                failureHandlingOptions.SetFailuresPreprocessor(new SinAvisos());
                transaction.SetFailureHandlingOptions(failureHandlingOptions);
                transaction.Start();
                ApplyVisibilityToPlanViews(document);
                ElementId solidFillId = ElevacionesCommand.FindSolidFillPatternId(document);
                ElementId linePatternId = GetOrCreateLinePattern(document);
                Autodesk.Revit.DB.Color color = new Autodesk.Revit.DB.Color(0, 0, 0);
                GraphicsStyle bottomStyle = ElevacionesCommand.GetOrCreateLineStyle(document, Resources.Messages.bkO(), 4, color);
                GraphicsStyle topStyle = ElevacionesCommand.GetOrCreateLineStyle(document, Resources.Messages.bko(), 5, color);
                // Temperature and mesh styles get the shared dashed line pattern; bottom and top
                // styles stay continuous with weights 4 and 5.
                GraphicsStyle temperatureStyle = ApplyLinePattern(ElevacionesCommand.GetOrCreateLineStyle(document, Resources.Messages.bkP(), 2, color), linePatternId);
                GraphicsStyle meshStyle = ApplyLinePattern(ElevacionesCommand.GetOrCreateLineStyle(document, Resources.Messages.bkp(), 4, color), linePatternId);
                LineStyleSet lineStyles = new LineStyleSet(bottomStyle, topStyle, temperatureStyle, meshStyle);
                foreach (LevelGroup levelGroup in groups)
                {
                    ViewPlan viewPlan = ViewPlan.Create(document, viewFamilyType.Id, levelGroup.Nivel.Id);
                    // A view template would lock the view range, detail level and display style
                    // set below, so any template inherited from the view type is removed.
                    if (viewPlan.ViewTemplateId != ElementId.InvalidElementId)
                    {
                        viewPlan.ViewTemplateId = ElementId.InvalidElementId;
                    }
                    viewPlan.Name = ElevacionesCommand.UniqueViewName(document, Resources.Messages.ByK() + levelGroup.Nivel.Name);
                    try
                    {
                        viewPlan.get_Parameter(BuiltInParameter.VIEW_DESCRIPTION)?.Set(ElementId.InvalidElementId);
                    }
                    catch (Exception)
                    {
                    }
                    SetPlanViewRange(viewPlan, levelGroup);
                    viewPlan.DetailLevel = ViewDetailLevel.Medium;
                    viewPlan.DisplayStyle = DisplayStyle.HLR;
                    ApplyPlanOverrides(document, viewPlan, levelGroup, solidFillId);
                    levelGroup.Vista = viewPlan;
                }
                // Regeneration is needed so the crop boxes are computed from the newly created
                // views. The scale is then chosen once for all views, so every level and every
                // sheet uses the same scale.
                document.Regenerate();
                foreach (LevelGroup levelGroup in groups)
                {
                    SetCropBoxToSlabs(document, levelGroup);
                }
                document.Regenerate();
                scale = ChooseViewScale(groups.Select((LevelGroup p) => p.Vista).ToList(), requestedScale);
                foreach (LevelGroup levelGroup in groups)
                {
                    levelGroup.Vista.Scale = scale;
                }
                document.Regenerate();
                List<BarShape> framing = CollectFramingMembers(document);
                // Beam spans are cached in this dictionary across all levels and slabs through
                // BuildBeamSpans. Framing members are collected once for the whole run.
                Dictionary<ElementId, double> spans = new Dictionary<ElementId, double>();
                // A dimension type is fetched or created only when grid dimensioning was
                // requested.
                DimensionType dimensionType = dimensionGrids ? PlantasArquitecturaCommand.GetOrCreateDimensionType(document) : null;
                foreach (LevelGroup levelGroup in groups)
                {
                    ViewPlan vista = levelGroup.Vista;
                    MelteLor.Ubicacion.LaminaVolumetria.SheetDrawer sheetDrawer = new MelteLor.Ubicacion.LaminaVolumetria.SheetDrawer(document, vista);
                    // Each view gets its own drawing context with the level elevation, the shared
                    // scale, two text types from the sheet drawer (2.2 plain and 2.4 bold) and the
                    // shared line styles.
                    DrawingContext context = new DrawingContext(document, vista, levelGroup.Nivel.ProjectElevation, scale, sheetDrawer.GetOrCreateTextType(2.2, false), sheetDrawer.GetOrCreateTextType(2.4, true), lineStyles);
                    foreach (SlabData losa in levelGroup.Losas)
                    {
                        try
                        {
                            // Bars are drawn only when the slab has series and at least one of
                            // bottom, top or temperature is enabled. A drawing error on one slab
                            // becomes a note naming the slab and level, and the other slabs are
                            // still drawn.
                            if ((losa.Series.Count > 0) && (showBottom || showTop || showTemperature))
                            {
                                DrawSlabBars(context, levelGroup, losa, showBottom, showTop, showTemperature, BuildBeamSpans(losa, framing, spans));
                            }
                            if (showMeshes && losa.Mallas.Count > 0)
                            {
                                DrawMeshes(context, levelGroup, losa);
                            }
                        }
                        catch (Exception ex2)
                        {
                            notes.Add(string.Format(Resources.Messages.bkQ(), losa.Losa.Id.Value, levelGroup.Nivel.Name, ex2.Message));
                        }
                    }
                    // Slabs without steel on this level are marked only with a label.
                    foreach (Floor bareSlab in levelGroup.SinAcero)
                    {
                        DrawFloorLabel(context, bareSlab);
                    }
                    if (!dimensionGrids)
                    {
                        continue;
                    }
                    List<Grid> grids = (from Grid grid in new FilteredElementCollector(document, vista.Id).OfClass(typeof(Grid))
                        where grid is Grid
                        select grid).ToList();
                    // Grids are dimensioned only when there are at least two and HasAtMostTwoGridDirections
                    // returns true. With two or more grids that fail the test, a note is added.
                    // With fewer than two grids, nothing is reported.
                    if (grids.Count >= 2 && HasAtMostTwoGridDirections(grids))
                    {
                        try
                        {
                            // The offset is 0.03937 ft multiplied by the scale, so it grows with
                            // the view. At 1:50 it is about 1.97 ft. Errors become a note naming
                            // the level.
                            gridDimensions += MelteLor.General.CotasEjesCommand.CreateAxisDimensions(document, vista, grids, true, false, 0.03937007874015748 * (double)scale, dimensionType, notes);
                        }
                        catch (Exception ex3)
                        {
                            notes.Add(string.Concat(Resources.Messages.bkq(), levelGroup.Nivel.Name, Resources.Messages.gH(), ex3.Message));
                        }
                    }
                    else if (grids.Count >= 2)
                    {
                        notes.Add(string.Concat(levelGroup.Nivel.Name, Resources.Messages.bkR()));
                    }
                }
                // The sheet option is read here, inside the transaction. Sheets are created after
                // all views are drawn so they contain the final annotations.
                if (form.LeerSiNo(Resources.Messages.BZF()))
                {
                    sheets = CreateSheets(document, groups, scale, lineStyles, notes, out sheetCount);
                }
                // When the commit fails, the collected notes are shown and Failed is returned.
                // Disposing the transaction discards every view and annotation.
                if (transaction.Commit() != TransactionStatus.Committed)
                {
                    Informe.Mostrar(Resources.Messages.bkD(), Resources.Messages.BzT(), notes);
                    return Result.Failed;
                }
            }
            // These notes are added only after a successful commit: foreign bars, Otras counts,
            // series with Numero 0 in slabs without supports, and meshes not in EnArmonia.
            foreach (SlabData data in slabs)
            {
                if (data.Ajenas > 0)
                {
                    notes.Add(string.Format(Resources.Messages.bkr(), data.Losa.Id.Value, data.Ajenas));
                }
                if (data.Otras > 0)
                {
                    notes.Add(string.Format(Resources.Messages.bkS(), data.Losa.Id.Value, data.Otras));
                }
                if (!data.ConApoyos && data.Series.Any((RebarSeries x) => x.Numero == 0))
                {
                    notes.Add(string.Format(Resources.Messages.bks(), data.Losa.Id.Value));
                }
                int unaligned = data.Mallas.Count((BoundaryRebarSet x) => !x.EnArmonia);
                if (unaligned > 0)
                {
                    notes.Add(string.Format(Resources.Messages.bkT(), data.Losa.Id.Value, unaligned));
                }
            }
            List<string> summary = new List<string>
            {
                string.Format(Resources.Messages.bkt(), groups.Count, scale) + string.Join(Resources.Messages.gX(), from a in groups
                    select $"{a.Nivel.Name} {FeetToMetersText(a.Nivel.ProjectElevation).Replace(Resources.Messages.gM(), Resources.Messages.gX())}, sup. losa +{-a.Delta / FeetPerMeter:N2} m")
            };
            // Adds one detail line per level with elevation, Delta and SobreLosa converted to
            // metres.
            summary.AddRange(from a in groups
                select string.Format(Resources.Messages.bku(), a.Nivel.Name, FeetToMetersText(a.Nivel.ProjectElevation), FeetToMetersText(a.Delta), FeetToMetersText(a.SobreLosa)));
            if (sheets.Count > 0)
            {
                summary.Add(string.Format(Resources.Messages.bkU(), string.Join(Resources.Messages.gX(), from sheet in sheets
                    select sheet.Name), Resources.Messages.bku(), sheetCount));
            }
            if (gridDimensions > 0)
            {
                summary.Add(string.Format(Resources.Messages.bkV(), gridDimensions));
            }
            // At most 40 slabs without steel are listed, followed by a count of the rest. For
            // example, 55 slabs give 40 lines plus one line for the remaining 15. The notes always
            // follow.
            List<string> lines = summary.Concat(unarmed.Take(40)).Concat((unarmed.Count > 40) ? new string[1] { string.Format(Resources.Messages.bkv(), unarmed.Count - 40) } : Array.Empty<string>()).Concat(notes).ToList();
            // In test mode the summary, the count of slabs without steel and the notes are also
            // logged through ModoPrueba.
            if (ModoPrueba.Activo)
            {
                ModoPrueba.Registrar(Resources.Messages.bkW() + string.Join(Resources.Messages.Hm(), summary) + ((unarmed.Count > 0) ? string.Format(Resources.Messages.bkw(), unarmed.Count) : Resources.Messages.bu()) + ((notes.Count > 0) ? (Resources.Messages.Hm() + string.Join(Resources.Messages.bv(), notes)) : Resources.Messages.bu()));
            }
            Informe.Mostrar(Resources.Messages.bkD(), (unarmed.Count > 0) ? string.Format(Resources.Messages.bkx(), unarmed.Count) : Resources.Messages.bkX(), lines);
            // Switching the active view is skipped in test mode. groups[0] always exists here
            // because an empty group set returned earlier. Any failure to switch the view is
            // ignored, so the command still succeeds.
            if (!ModoPrueba.Activo)
            {
                try
                {
                    UIDocument activeUIDocument = app.ActiveUIDocument;
                    View view = sheets.FirstOrDefault();
                    if (view == null)
                    {
                        view = groups[0].Vista;
                    }
                    activeUIDocument.ActiveView = view;
                }
                catch (Exception)
                {
                }
            }
            return Result.Succeeded;
        }
    }
}
