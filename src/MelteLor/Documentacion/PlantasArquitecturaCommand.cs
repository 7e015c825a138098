/*
 * Builds one plan view per qualifying storey, plus a roof plan when one is found, inside a single
 * transaction. BuildLevelPlans chooses the levels. A form collects the options. The views are
 * created and stripped of templates. Missing rooms are created and numbered. Each view is cropped
 * to its content, then ChooseScale sets one common scale before any annotation is placed, because
 * text sizes and offsets are multiplied by that scale. LabelRooms fills the static RotulosAmb
 * list, which TagOpenings then reads and clears. The static counters SinNombreRotulados and
 * Girados are reset on every run and feed the warnings and the summary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using MelteLor.Comun;
using MelteLor.Acabados;
using MelteLor.General;
using MelteLor.Ubicacion;
using MelteLor.Documentacion;
using Annotations;
using Geometry;
using App.Icons;
using Messages = global::Resources.Messages;

namespace MelteLor.Documentacion
{
    /// <summary>
    /// Genera plantas de arquitectura: una vista por cada nivel con muros, todas
    /// con escala común, encuadres que incluyen los ejes, rótulos de ambientes
    /// (nombre, área y nivel de piso), códigos de puertas y ventanas, cotas de
    /// ejes y exteriores, y láminas con dos plantas cada una. Al rehacer se
    /// borran las vistas de una corrida previa.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class PlantasArquitecturaCommand : ComandoSeguro
    {
        private const string Titulo = "Plantas de arquitectura";
        private const string Prefijo = "PB Arquitectura ";
        private const string NombreLamina = "PLANTAS DE ARQUITECTURA";
        private const string ClaveLamina = "PlantasArquitectura";
        // Unidades en pies decimales, como el resto del código.
        private const double Metro = 3.280839895013123; // 1 m
        /// <summary>
        /// Feet per millimetre (1/304.8). Paper sizes in millimetres multiplied by Mm and by the
        /// view scale give model lengths in feet.
        /// </summary>
        private const double Mm = 1.0 / 304.8;
        /// <summary>
        /// W and H bound the sheet drawing in millimetres. CreateSheets draws the outer frame at Mg
        /// inside these limits.
        /// </summary>
        private const double W = 841.0;
        private const double H = 594.0;
        /// <summary>
        /// Offset of the outer frame from the sheet edge. It is also reused as the width limit of
        /// the legend swatch and as the drop of a plan title below its rectangle.
        /// </summary>
        private const double Mg = 10.0;
        /// <summary>
        /// X in millimetres of the vertical line that separates the plan area from the right-hand
        /// column holding notes, legend, north arrow and title block.
        /// </summary>
        private const double Xc = 620.0;

        /// <summary>
        /// Count of room labels written with the placeholder name. It is static, so Ejecutar zeroes
        /// it before each run.
        /// </summary>
        private static int SinNombreRotulados;
        /// <summary>
        /// Categories that HideAndOverride hides in every plan. Each one is tried separately.
        /// </summary>
        private static readonly BuiltInCategory[] Ocultas;
        /// <summary>
        /// Count of room labels rotated 90°. It is reset per run and only reported in test mode.
        /// </summary>
        internal static int Girados;

        // Rótulos de ambiente ya puestos en el nivel actual (min-x, min-y,
        // max-x, max-y): los códigos de puertas y ventanas los esquivan.
        private static readonly List<(double, double, double, double)> RotulosAmb = new List<(double, double, double, double)>();

        /// <summary>
        /// Candidate plan rectangles on a sheet, in millimetres as (min-x, min-y, max-x, max-y).
        /// Index 0 and index 1 hold the first and second plan of a sheet. ChooseScale picks one of
        /// these two layouts.
        /// </summary>
        private static readonly (double, double, double, double)[] LadoALado;
        private static readonly (double, double, double, double)[] UnaSobreOtra;

        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Forwards to the public overload, which needs only the UIApplication.
            return Ejecutar(commandData.Application, ref message);
        }

        public Result Ejecutar(UIApplication app, ref string message)
        {
            // The license check runs before any model access. A refusal cancels quietly, with no
            // error message.
            if (!LicenseGate.IsCommandAllowed(app, GetType(), true))
            {
                return Result.Cancelled;
            }

            // Family documents are refused because they have no storeys to plan.
            Document doc = ModoPrueba.Documento(app);
            if (doc == null || doc.IsFamilyDocument)
            {
                message = Messages.ZU();
                return Result.Failed;
            }

            // The first floor-plan view family type is used for every new view. Without one, no
            // ViewPlan can be created, so the command stops.
            ViewFamilyType tipoPlanta = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == ViewFamily.FloorPlan);
            if (tipoPlanta == null)
            {
                Aviso.Mostrar(Messages.bMt(), Messages.bjg());
                return Result.Cancelled;
            }

            List<LevelPlan> pisos = BuildLevelPlans(doc);
            if (pisos.Count == 0)
            {
                Aviso.Mostrar(Messages.bMt(), Messages.bMU());
                return Result.Cancelled;
            }

            // Storeys without rooms decide whether the form offers the extra room-creation
            // question. They also decide which note is shown.
            int sinAmbientes = pisos.Count(p => p.Ambientes.Count == 0);
            Formulario form = new Formulario(Messages.bMt(), Messages.bMu()
                + Formulario.Pluralize(pisos.Count, Messages.acw(), Messages.bKZ())
                + Messages.bMV()
                + string.Join(Messages.gX(), pisos.Select(p => p.Nivel.Name))
                + Messages.bMv());
            form.BotonAceptar = Messages.bjJ();
            form.Opcion(Messages.aTc(), Messages.BJG(), new string[] { Messages.ByZ(), Messages.Byz(), Messages.BZA(), Messages.BZa(), Messages.BZB() }, 0, true);
            form.SiNo(Messages.XK(), Messages.bMW(), true);
            form.SiNo(Messages.jK(), Messages.bMw(), true);
            form.SiNo(Messages.KE(), Messages.bMX(), true);
            form.SiNo(Messages.BZF(), Messages.bMx(), true);
            if (sinAmbientes > 0)
            {
                form.SiNo(Messages.bMY(), Messages.bMy() + Formulario.Pluralize(sinAmbientes, Messages.acw(), Messages.bKZ()) + Messages.bMZ(), true);
            }
            form.Nota(sinAmbientes > 0 ? string.Format(Messages.bmA(), sinAmbientes) : Messages.bMz());
            if (!form.Mostrar(app))
            {
                return Result.Cancelled;
            }

            // The option index is clamped to 0..4 and mapped to a scale. Index 0 gives 0, which
            // means automatic; index 2 gives 1:75.
            int escalaElegida = new int[] { 0, 50, 75, 100, 125 }[ValueHelpers.Clamp(form.LeerOpcion(Messages.aTc()), 0, 4)];
            bool rotularAmbientes = form.LeerSiNo(Messages.XK());
            bool rotularVanos = form.LeerSiNo(Messages.jK());
            bool acotar = form.LeerSiNo(Messages.KE());
            // Room creation is only honoured when the question was actually shown, which happens
            // only when some storey lacks rooms.
            bool crearAmbientes = sinAmbientes > 0 && form.LeerSiNo(Messages.bMY());

            Dictionary<string, int> numerados = new Dictionary<string, int>();
            List<ViewSheet> hojas = new List<ViewSheet>();
            List<string> avisos = new List<string>();
            int nRotulos = 0;
            int nEtiquetas = 0;
            int nCotas = 0;
            // The static counters keep their values between runs of the command, so they are
            // zeroed here.
            SinNombreRotulados = 0;
            Girados = 0;

            // When no roof plan was found but some level lies more than 1 ft above the highest
            // plan level, a warning names that top level. This is decided before the transaction
            // opens.
            if (!pisos.Any(p => p.Techos)
                && new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                    .Any(l => l.Elevation > pisos[pisos.Count - 1].Nivel.Elevation + 1.0))
            {
                avisos.Add(Messages.bma() + pisos[pisos.Count - 1].Nivel.Name + Messages.bmB());
            }

            string resumen;
            using (Transaction tx = new Transaction(doc, Messages.bmb()))
            {
                FailureHandlingOptions fho = tx.GetFailureHandlingOptions();
                // SinAvisos is set as the failures preprocessor, so warnings raised while views,
                // rooms and dimensions are created are handled without stopping the transaction.
                fho.SetFailuresPreprocessor(new SinAvisos());
                tx.SetFailureHandlingOptions(fho);
                tx.Start();

                // Plans left by an earlier run are removed first, so new names do not collide with
                // old ones.
                DeletePreviousViews(doc);
                // The solid fill pattern id is used by HideAndOverride for cut fills. An invalid
                // id leaves the fill untouched and only recolours the cut lines.
                ElementId solido = ElevacionesCommand.FindSolidFillPatternId(doc);
                DimensionType tipoCota = GetOrCreateDimensionType(doc);

                foreach (LevelPlan piso in pisos)
                {
                    ViewPlan vp = ViewPlan.Create(doc, tipoPlanta.Id, piso.Nivel.Id);
                    // The template is cleared first. A template could otherwise control the view
                    // range, detail level and visibility that are set just below.
                    if (vp.ViewTemplateId != ElementId.InvalidElementId)
                    {
                        vp.ViewTemplateId = ElementId.InvalidElementId;
                    }
                    // The name starts with the same prefix that DeletePreviousViews searches for,
                    // which lets the next run find and replace these views.
                    vp.Name = ElevacionesCommand.UniqueViewName(doc, Messages.ByO() + piso.Nivel.Name);
                    try
                    {
                        // Clearing the underlay may throw in some view types. The failure is
                        // ignored and the view keeps its underlay.
                        vp.get_Parameter(BuiltInParameter.VIEW_UNDERLAY_BOTTOM_ID)?.Set(ElementId.InvalidElementId);
                    }
                    catch (Exception) { }
                    // A roof plan cuts at 0.8 m and a storey at 1.2 m above the level.
                    SetViewRange(vp, piso.Nivel, piso.Techos ? 0.8 : 1.2);
                    vp.DetailLevel = ViewDetailLevel.Medium;
                    vp.DisplayStyle = DisplayStyle.HLR;
                    HideAndOverride(doc, vp, solido);
                    piso.Vista = vp;
                }
                // This regeneration makes the new views' crop boxes and visibility current before
                // rooms are created and the views are measured.
                doc.Regenerate();

                if (crearAmbientes)
                {
                    // All levels are sorted by elevation, so the first one more than 0.01 ft above
                    // a storey serves as the upper bound for its rooms.
                    List<Level> niveles = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                        .OrderBy(l => l.Elevation).ToList();
                    // Only storeys with no rooms are handled, and never the roof plan. Each gets
                    // its own subtransaction, so a failure on one level rolls back only that
                    // level.
                    foreach (LevelPlan piso in pisos.Where(p => p.Ambientes.Count == 0 && !p.Techos))
                    {
                        using (SubTransaction st = new SubTransaction(doc))
                        {
                            st.Start();
                            try
                            {
                                // The phase is read from the new view. If it is missing or
                                // invalid, null is passed to CreateRooms.
                                ElementId faseId = piso.Vista?.get_Parameter(BuiltInParameter.VIEW_PHASE)?.AsElementId();
                                Phase fase = faseId != null && faseId != ElementId.InvalidElementId ? doc.GetElement(faseId) as Phase : null;
                                Level superior = niveles.FirstOrDefault(l => l.Elevation > piso.Nivel.Elevation + 0.01);
                                CrearRoomsCommand.RoomBuildResult creados = CrearRoomsCommand.CreateRooms(doc, piso.Nivel, superior, fase, false);
                                foreach (KeyValuePair<string, int> kv in CrearRoomsCommand.NumberRooms(doc, creados.Nuevas, fase))
                                {
                                    // Counts are accumulated per key across levels. A key seen for
                                    // the first time starts from 0.
                                    numerados[kv.Key] = CollectionExtensions.GetValueOrDefault<string, int>(numerados, kv.Key) + kv.Value;
                                }
                                st.Commit();
                                // The room list is rebuilt from the model after commit. Only rooms
                                // on this level with positive area and a location are kept, so the
                                // crop and the labels see the new rooms.
                                piso.Ambientes = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).OfType<Room>()
                                    .Where(r => r.LevelId == piso.Nivel.Id && r.Area > 0 && r.Location != null).ToList();
                                if (creados.Vacias > 0)
                                {
                                    avisos.Add(string.Format(Messages.bmC(), piso.Nivel.Name, creados.Vacias));
                                }
                            }
                            catch (Exception ex)
                            {
                                // The rollback happens only if the subtransaction is still open.
                                // An exception thrown after Commit leaves the committed rooms in
                                // place.
                                if (st.GetStatus() == TransactionStatus.Started)
                                {
                                    st.RollBack();
                                }
                                avisos.Add(piso.Nivel.Name + Messages.bmc() + ex.Message + Messages.GS());
                            }
                        }
                    }
                }

                // Rooms on every plan whose name still looks like a default are renumbered
                // together, with no phase filter. This also covers rooms that existed before the
                // run.
                List<ElementId> sinNombre = pisos.SelectMany(p => p.Ambientes)
                    .Where(r => CrearRoomsCommand.IsDefaultRoomName(r.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString()))
                    .Select(r => r.Id).ToList();
                if (sinNombre.Count > 0)
                {
                    foreach (KeyValuePair<string, int> kv in CrearRoomsCommand.NumberRooms(doc, sinNombre, null))
                    {
                        numerados[kv.Key] = CollectionExtensions.GetValueOrDefault<string, int>(numerados, kv.Key) + kv.Value;
                    }
                }
                if (numerados.Count > 0)
                {
                    avisos.Add(string.Format(Messages.bmD(), numerados.Values.Sum()));
                }
                // The new room names and areas must be regenerated before CropToContent and
                // LabelRooms read bounding boxes and parameters.
                doc.Regenerate();

                foreach (LevelPlan piso in pisos)
                {
                    // Cropping comes before scaling because ChooseScale measures the crop boxes.
                    CropToContent(doc, piso);
                }
                doc.Regenerate();

                (int escala, (double, double, double, double)[] recuadros) = ChooseScale(pisos.Select(p => p.Vista).ToList(), escalaElegida);
                foreach (LevelPlan piso in pisos)
                {
                    piso.Vista.Scale = escala;
                }
                doc.Regenerate();

                foreach (LevelPlan piso in pisos)
                {
                    ViewPlan vp = piso.Vista;
                    LaminaVolumetria.SheetDrawer dib = new LaminaVolumetria.SheetDrawer(doc, vp);
                    if (rotularAmbientes)
                    {
                        // Name text and data text types are requested at 2.5 and 2.0. The drawer
                        // receives the view, and the types are built through it.
                        nRotulos += LabelRooms(doc, vp, piso, escala, dib.GetOrCreateTextType(2.5, true), dib.GetOrCreateTextType(2.0, false));
                    }
                    if (rotularVanos)
                    {
                        nEtiquetas += TagOpenings(doc, vp, piso, dib.GetOrCreateTextType(2.0, true), avisos);
                    }
                    if (acotar)
                    {
                        // Only straight grids visible in this view are dimensioned. At least two
                        // are needed to form a chain.
                        List<Grid> ejes = new FilteredElementCollector(doc, vp.Id).OfClass(typeof(Grid)).Cast<Grid>()
                            .Where(g => !g.IsCurved).ToList();
                        if (ejes.Count >= 2)
                        {
                            try
                            {
                                // The offset is 12 mm on paper at the current scale. At 1:100 that
                                // is 1.2 m in the model.
                                nCotas += MelteLor.General.CotasEjesCommand.CreateAxisDimensions(doc, vp, ejes, true, false, 12.0 * Mm * escala, tipoCota, new List<string>());
                            }
                            catch (Exception ex)
                            {
                                avisos.Add(Messages.bmd() + piso.Nivel.Name + Messages.gH() + ex.Message);
                            }
                        }
                        // Outer wall dimensions are attempted even when grid dimensioning failed
                        // or was skipped.
                        nCotas += DimensionExterior(doc, vp, piso, escala, tipoCota, avisos);
                    }
                }

                // The unnamed-label warning is shown only when no numbering happened. Numbering
                // already reports its own count.
                if (SinNombreRotulados > 0 && numerados.Count == 0)
                {
                    avisos.Add(string.Format(Messages.bmE(), SinNombreRotulados));
                }
                if (form.LeerSiNo(Messages.BZF()))
                {
                    hojas = CreateSheets(doc, pisos, escala, recuadros, avisos);
                }
                // A failed commit discards everything. The collected warnings are still shown
                // before returning Failed.
                if (tx.Commit() != TransactionStatus.Committed)
                {
                    Informe.Mostrar(Messages.bMt(), Messages.BzT(), avisos);
                    return Result.Failed;
                }
            }

            // pisos is never empty at this point, so the first view's scale stands for the common
            // scale.
            resumen = string.Format(Messages.bme(), pisos.Count, pisos[0].Vista.Scale)
                + string.Join(Messages.gX(), pisos.Select(p => p.Vista.Name))
                + string.Format(Messages.bmF(), nRotulos, nEtiquetas, nCotas)
                + (hojas.Count > 0 ? Messages.BzU() + string.Join(Messages.gX(), hojas.Select(h => h.SheetNumber)) : Messages.bu());

            if (ModoPrueba.Activo)
            {
                // In test mode the summary, the rotated-label count and the warnings are logged
                // instead of changing the active view or showing dialogs.
                ModoPrueba.Registrar(Messages.bmf() + resumen + string.Format(Messages.bmG(), Girados)
                    + (avisos.Count > 0 ? Messages.Hm() + string.Join(Messages.bv(), avisos) : Messages.bu()));
            }
            else
            {
                try
                {
                    UIDocument uidoc = app.ActiveUIDocument;
                    // The first sheet is opened if sheets were made. Otherwise the first plan is
                    // opened. Errors from switching views are ignored.
                    View activa = hojas.FirstOrDefault();
                    if (activa == null)
                    {
                        activa = pisos[0].Vista;
                    }
                    uidoc.ActiveView = activa;
                }
                catch (Exception) { }
                if (avisos.Count > 0)
                {
                    Informe.Mostrar(Messages.bMt(), resumen, avisos);
                }
            }
            return Result.Succeeded;
        }

        /// <summary>
        /// true si el nombre del tipo empieza con el prefijo de los elementos
        /// que no entran a las plantas.
        /// </summary>
        internal static bool HasExclusionPrefix(string tipo)
        {
            // A null name gives false, so elements whose type name can't be read remain in the
            // plans.
            return tipo != null && tipo.StartsWith(Messages.u(), StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsExcludedWall(Wall mu)
        {
            // The same test both selects plan walls and hides walls in each view, which keeps the
            // two decisions consistent.
            return HasExclusionPrefix(mu.WallType?.Name) || GeometryHelpers.IsSimpleWallType(mu.WallType);
        }

        /// <summary>Niveles con al menos tres muros altos, más la azotea si tiene losas.</summary>
        internal static List<LevelPlan> BuildLevelPlans(Document doc)
        {
            // Levels are sorted by elevation, so the last entry in res is always the highest
            // storey plan.
            List<Level> cotas = new FilteredElementCollector(doc).OfClass(typeof(Level))
                .Cast<Level>().OrderBy(l => l.Elevation).ToList();
            List<Wall> muros = new FilteredElementCollector(doc).OfClass(typeof(Wall))
                .Cast<Wall>().Where(mu =>
                {
                    if (IsExcludedWall(mu))
                    {
                        return false;
                    }
                    BoundingBoxXYZ bb = mu.get_BoundingBox(null);
                    // Walls are kept only if their bounding box is at least 1.8 m tall, so low
                    // walls do not make a level count as a storey.
                    return bb != null && bb.Max.Z - bb.Min.Z >= 1.8 * Metro;
                }).ToList();
            // Rooms with zero area or no location are unplaced or unenclosed and are left out
            // everywhere.
            List<Room> ambientes = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Rooms).OfType<Room>()
                .Where(r2 => r2.Area > 0 && r2.Location != null)
                .ToList();

            List<LevelPlan> res = new List<LevelPlan>();
            foreach (Level cota in cotas)
            {
                LevelPlan p = new LevelPlan
                {
                    Nivel = cota,
                    Muros = muros.Where(mu => mu.LevelId == cota.Id).ToList(),
                    Ambientes = ambientes.Where(r => r.LevelId == cota.Id).ToList(),
                };
                // A level needs at least three qualifying walls to become a plan. Levels with
                // fewer are skipped.
                if (p.Muros.Count >= 3)
                {
                    res.Add(p);
                }
            }

            // Techos: nivel de azotea por nombre; si no sirve, el primero sobre
            // el último piso con más de 4 m² de losas.
            Level azotea = cotas.FirstOrDefault(l => l.Name.IndexOf(Messages.bTV(), StringComparison.OrdinalIgnoreCase) >= 0)
                ?? LaminaUbicacionCommand.NivelAzotea(doc, cotas, new List<string>());
            // Floors whose type name carries the exclusion prefix are ignored in roof detection.
            List<Floor> todasLosas = new FilteredElementCollector(doc)
                .OfClass(typeof(Floor)).Cast<Floor>()
                .Where(s => !HasExclusionPrefix(doc.GetElement(s.GetTypeId())?.Name)).ToList();

            // Losas del nivel o con su cara superior a menos de 15 cm de su cota.
            List<Element> FloorsAtLevel(Level lv)
            {
                return todasLosas.Where(s =>
                {
                    if (s.LevelId == lv.Id)
                    {
                        return true;
                    }
                    BoundingBoxXYZ bb = s.get_BoundingBox(null);
                    // A floor also belongs to a level when the top of its bounding box is within
                    // 0.15 m of the level's ProjectElevation. This catches slabs hosted on another
                    // level.
                    return bb != null && Math.Abs(bb.Max.Z - lv.ProjectElevation) < 0.15 * Metro;
                }).Cast<Element>().ToList();
            }

            if (res.Count > 0)
            {
                // The roof level must not already be a storey plan, must lie above the highest
                // plan, and must carry at least one slab.
                bool azoteaValida = azotea != null
                    && !res.Any(r => r.Nivel.Id == azotea.Id)
                    && azotea.Elevation > res[res.Count - 1].Nivel.Elevation
                    && FloorsAtLevel(azotea).Count != 0;
                if (!azoteaValida)
                {
                    // The fallback is the lowest level more than 0.5 m above the top storey with
                    // over 4 m² of slabs. If none qualifies, the earlier candidate is kept and
                    // rechecked below.
                    azotea = cotas.Where(l => l.Elevation > res[res.Count - 1].Nivel.Elevation + 0.5 * Metro)
                        .FirstOrDefault(l => TotalAreaM2(FloorsAtLevel(l)) > 4.0) ?? azotea;
                }
            }
            // The final check repeats the position tests, so a fallback candidate that is not
            // above the top storey is dropped.
            if (azotea != null && res.All(r => r.Nivel.Id != azotea.Id) && res.Count > 0 && azotea.Elevation > res[res.Count - 1].Nivel.Elevation)
            {
                List<Element> extra = FloorsAtLevel(azotea);
                if (extra.Count > 0)
                {
                    res.Add(new LevelPlan
                    {
                        Nivel = azotea, Techos = true, Extra = extra,
                        Muros = new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>().Where(mu => mu.LevelId == azotea.Id && !IsExcludedWall(mu)).ToList(),
                        Ambientes = ambientes.Where(r => r.LevelId == azotea.Id).ToList(),
                    });
                }
            }
            return res;
        }

        private static void DeletePreviousViews(Document doc)
        {
            // Non-template plans whose name starts, case-sensitively, with the prefix given to new
            // plans are matched, including any plans users named that way.
            List<ElementId> viejas = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                .Where(v => !v.IsTemplate && v.Name.StartsWith(Messages.ByO(), StringComparison.Ordinal))
                .Select(v => v.Id).ToList();
            ViewPruner.PruneCopies(doc, viejas, null);
        }

        private static void SetViewRange(ViewPlan vp, Level nivel, double corte)
        {
            PlanViewRange rango = vp.GetViewRange();
            // All four planes are tied to the plan's own level. The top sits at 2.3 m, and the
            // bottom and depth sit 0.3 m below the level so slabs just under the floor line still
            // show.
            foreach ((PlanViewPlane plano, double metros) in new[]
            {
                (PlanViewPlane.TopClipPlane, 2.3),
                (PlanViewPlane.CutPlane, corte),
                (PlanViewPlane.BottomClipPlane, -0.3),
                (PlanViewPlane.ViewDepthPlane, -0.3),
            })
            {
                rango.SetLevelId(plano, nivel.Id);
                rango.SetOffset(plano, metros * Metro);
            }
            try
            {
                // If Revit rejects the range, the view keeps its current range instead of aborting
                // the run.
                vp.SetViewRange(rango);
            }
            catch (Exception) { }
        }

        private static void HideAndOverride(Document doc, ViewPlan vp, ElementId solido)
        {
            // Categorías que no van en la planta.
            foreach (BuiltInCategory bic in Ocultas)
            {
                // Each category is tried on its own, so one that can't be hidden does not stop the
                // rest.
                try
                {
                    Category c = doc.Settings.Categories[bic];
                    if (c != null && vp.CanCategoryBeHidden(c.Id))
                    {
                        vp.SetCategoryHidden(c.Id, true);
                    }
                }
                catch (Exception) { }
            }

            // Muros excluidos y losas excluidas o de encofrado: ocultos.
            List<ElementId> hide = new List<ElementId>();
            // Excluded walls are hidden in every plan, whatever their level.
            foreach (Wall mu in new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>())
            {
                if (IsExcludedWall(mu) && mu.CanBeHidden(vp))
                {
                    hide.Add(mu.Id);
                }
            }
            foreach (Floor s in new FilteredElementCollector(doc).OfClass(typeof(Floor)).Cast<Floor>())
            {
                // A floor is skipped unless its type name has the exclusion prefix or a formwork
                // keyword. A null name is tested as the fallback message string.
                if (!HasExclusionPrefix(doc.GetElement(s.GetTypeId())?.Name)
                    && !FormworkTools.ContainsKeyword(doc.GetElement(s.GetTypeId())?.Name ?? Messages.bu()))
                {
                    continue;
                }
                if (s.CanBeHidden(vp))
                {
                    hide.Add(s.Id);
                }
            }
            if (hide.Count > 0)
            {
                try
                {
                    vp.HideElements(hide);
                }
                catch (Exception) { }
            }

            // Only the cut pattern is replaced, and only when a solid pattern exists. Cut lines
            // are always set to black.
            void Sobrescribir(BuiltInCategory cat, Color fill)
            {
                OverrideGraphicSettings ogs = new OverrideGraphicSettings();
                if (solido != ElementId.InvalidElementId)
                {
                    ogs.SetCutForegroundPatternId(solido);
                    ogs.SetCutForegroundPatternColor(fill);
                    ogs.SetCutForegroundPatternVisible(true);
                }
                ogs.SetCutLineColor(new Color(0, 0, 0));
                try
                {
                    Category categoria = doc.Settings.Categories[cat];
                    if (categoria != null)
                    {
                        vp.SetCategoryOverrides(categoria.Id, ogs);
                    }
                }
                catch (Exception) { }
            }

            // Cut walls get a grey solid fill, and both column categories get a near-black fill.
            Sobrescribir(BuiltInCategory.OST_Walls, new Color(150, 150, 150));   // relleno muro
            Sobrescribir(BuiltInCategory.OST_StructuralColumns, new Color(30, 30, 30));
            Sobrescribir(BuiltInCategory.OST_Columns, new Color(30, 30, 30));
        }

        /// <summary>Encuadre: muros, ambientes y losas del nivel, más los ejes cercanos, con 2 m de margen.</summary>
        internal static void CropToContent(Document doc, LevelPlan piso)
        {
            // Vista must already be set. Walls, rooms and the roof slabs in Extra define the
            // content box.
            ViewPlan vp = piso.Vista;
            List<BoundingBoxXYZ> cajas = piso.Muros.Cast<Element>().Concat(piso.Ambientes).Concat(piso.Extra)
                .Select(e => e.get_BoundingBox(null)).Where(b => b != null).ToList();
            // With nothing to measure, the crop box is left as created.
            if (cajas.Count == 0)
            {
                return;
            }

            double minX = cajas.Min(b => b.Min.X);
            double minY = cajas.Min(b => b.Min.Y);
            double maxX = cajas.Max(b => b.Max.X);
            double maxY = cajas.Max(b => b.Max.Y);
            double cx = (minX + maxX) / 2.0;
            double cy = (minY + maxY) / 2.0;
            // The square's side is the larger content extent plus 15 m. For 20 m × 10 m content
            // the side is 35 m, so grid ends may widen the crop by up to 7.5 m in X and 12.5 m in
            // Y.
            double lado = Math.Max(maxX - minX, maxY - minY) + 15.0 * Metro;

            // Extremos de los ejes, limitados a un cuadrado alrededor del contenido.
            foreach (Grid eje in new FilteredElementCollector(doc, vp.Id).OfClass(typeof(Grid)).Cast<Grid>())
            {
                // Only straight grids are considered, and both endpoints are clamped into the
                // square before they extend the box. Very long grids therefore cannot blow up the
                // crop.
                if (eje.Curve is Line ln)
                {
                    foreach (XYZ q in new XYZ[] { ln.GetEndPoint(0), ln.GetEndPoint(1) })
                    {
                        double x = ValueHelpers.Clamp(q.X, cx - lado / 2.0, cx + lado / 2.0);
                        double y = ValueHelpers.Clamp(q.Y, cy - lado / 2.0, cy + lado / 2.0);
                        minX = Math.Min(minX, x);
                        maxX = Math.Max(maxX, x);
                        minY = Math.Min(minY, y);
                        maxY = Math.Max(maxY, y);
                    }
                }
            }

            double margen = 2.0 * Metro;
            BoundingBoxXYZ crop = vp.CropBox;
            // The four corners are mapped into the crop box's own coordinates. Taking min and max
            // over all four keeps the region covered even when the view's crop transform is
            // rotated.
            Transform inv = crop.Transform.Inverse;
            List<XYZ> esquinas = new XYZ[]
            {
                new XYZ(minX - margen, minY - margen, 0.0),
                new XYZ(maxX + margen, maxY + margen, 0.0),
                new XYZ(minX - margen, maxY + margen, 0.0),
                new XYZ(maxX + margen, minY - margen, 0.0),
            }.Select(inv.OfPoint).ToList();
            // The Z limits of the existing crop box are kept. Only the XY extent changes.
            crop.Min = new XYZ(esquinas.Min(pt => pt.X), esquinas.Min(pt => pt.Y), crop.Min.Z);
            crop.Max = new XYZ(esquinas.Max(pt => pt.X), esquinas.Max(pt => pt.Y), crop.Max.Z);
            vp.CropBoxActive = true;
            vp.CropBox = crop;
            // The crop is active but its frame is hidden, so the crop border does not print.
            vp.CropBoxVisible = false;
        }

        /// <summary>
        /// Escala común para que todas las vistas quepan en los recuadros de la
        /// lámina; elige la disposición (lado a lado o una sobre otra) que permite
        /// la escala menor. Una escala elegida mayor que cero se respeta.
        /// </summary>
        internal static (int, (double, double, double, double)[]) ChooseScale(List<ViewPlan> vistas, int elegida)
        {
            // Scales are tried from largest drawing to smallest. The first scale at which every
            // crop box fits wins.
            int[] escalas = new int[] { 50, 75, 100, 125, 150, 200, 250 };

            int EscalaPara((double, double, double, double)[] rs)
            {
                // The narrowest and lowest rectangle in the layout governs. For example, a 300 ×
                // 250 mm rectangle and a 40 × 30 m view fail at 1:100 (1.31 ft > 0.98 ft wide) and
                // fit at 1:150.
                double anchoMm = rs.Min(r => r.Item3 - r.Item1);
                double altoMm = rs.Min(r => r.Item4 - r.Item2);
                foreach (int esc in escalas)
                {
                    if (vistas.All(vp => (vp.CropBox.Max.X - vp.CropBox.Min.X) / esc <= anchoMm * Mm
                        && (vp.CropBox.Max.Y - vp.CropBox.Min.Y) / esc <= altoMm * Mm))
                    {
                        return esc;
                    }
                }
                // When nothing fits, ten times the last scale is returned, so this layout loses
                // against any layout that fits.
                return escalas[escalas.Length - 1] * 10;
            }

            int lado = EscalaPara(LadoALado);
            int sobre = EscalaPara(UnaSobreOtra);
            (double, double, double, double)[] recuadros = sobre < lado ? UnaSobreOtra : LadoALado;
            // An automatic choice never exceeds 1:250. A positive choice from the form is used as
            // given, while the rectangles still come from the automatic comparison.
            int escala = elegida <= 0 ? Math.Min(Math.Min(lado, sobre), escalas[escalas.Length - 1]) : elegida;
            return (escala, recuadros);
        }

        internal static double TotalAreaM2(List<Element> ex)
        {
            // The computed host areas in square feet are summed and divided by feet-per-metre
            // squared. For example, 43.06 ft² gives 4 m². Elements without the parameter count as
            // 0.
            return ex.Sum(e => e.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED)?.AsDouble() ?? 0) / (Metro * Metro);
        }

        /// <summary>Coordenada dentro del recuadro, con márgenes a cada lado; si no caben, queda igual.</summary>
        internal static double ClampWithinMargins(double a, double d, double hi, double m, double m2)
        {
            // When the two margins need more room than the range has, the value is returned
            // unchanged.
            if (hi - d < m + m2)
            {
                return a;
            }
            // The value is kept between d + m and hi − m2. With d = 0, hi = 10, m = 2, m2 = 3, a
            // value of 1 becomes 2 and a value of 9 becomes 7.
            return Math.Max(d + m, Math.Min(a, hi - m2));
        }

        private static int LabelRooms(Document doc, ViewPlan vp, LevelPlan piso, int esc, ElementId tipoNombre, ElementId tipoTexto)
        {
            CultureInfo ci = CultureInfo.GetCultureInfo(Messages.aiR());
            // Every floor in the model is gathered once with its bounding box, so the floor level
            // can be looked up per room.
            List<(Floor planta, BoundingBoxXYZ bb)> losas = new FilteredElementCollector(doc)
                .OfClass(typeof(Floor)).Cast<Floor>()
                .Select(l => (planta: l, bb: l.get_BoundingBox(null)))
                .Where(x => x.bb != null).ToList();

            int n = 0;
            // The label boxes are rebuilt for each level, so TagOpenings sees only this storey's
            // labels.
            RotulosAmb.Clear();
            foreach (Room r in piso.Ambientes)
            {
                if (!(r.Location is LocationPoint lp))
                {
                    continue;
                }

                XYZ pt = lp.Point;
                // The room name falls back to the element name when the parameter is missing. It
                // is trimmed and upper-cased with the message culture before the default-name
                // test.
                string nom = (r.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? r.Name).Trim().ToUpper(ci);
                if (CrearRoomsCommand.IsDefaultRoomName(nom))
                {
                    nom = Messages.bmg();
                    SinNombreRotulados = SinNombreRotulados + 1;
                }
                double area = r.Area / (Metro * Metro);

                // Piso: la losa bajo el ambiente, cerca de la cota del nivel.
                double nivel = piso.Nivel.ProjectElevation;
                double? top = null;
                foreach ((Floor planta, BoundingBoxXYZ bb) in losas)
                {
                    // A floor counts when the room point lies inside its XY box, its top is
                    // between 0.3 m below and 0.6 m above the level, and the point projects onto a
                    // real top face. The highest such top is used.
                    if (pt.X >= bb.Min.X && pt.X <= bb.Max.X && pt.Y >= bb.Min.Y && pt.Y <= bb.Max.Y
                        && bb.Max.Z >= nivel - 0.3 * Metro && bb.Max.Z <= nivel + 0.6 * Metro
                        && PointOnTopFace(planta, pt, bb.Max.Z))
                    {
                        top = Math.Max(top ?? double.MinValue, bb.Max.Z);
                    }
                }

                string txt = Messages.aGH() + area.ToString(Messages.BMV(), ci) + Messages.apL();
                if (top != null)
                {
                    // The top is shifted by the difference between the project and level elevation
                    // bases, then converted to metres, so the printed floor level uses the level's
                    // own elevation reference.
                    double h = (top.GetValueOrDefault() - (piso.Nivel.ProjectElevation - piso.Nivel.Elevation)) / Metro;
                    txt += Messages.bmH() + h.ToString(Messages.BKp(), CultureInfo.InvariantCulture);
                }

                try
                {
                    // Sizes are paper millimetres or text heights multiplied by the scale. At
                    // 1:100 the 0.8 mm gap between name and data becomes 80 mm in the model.
                    double ofs = 0.8 * Mm * esc;
                    double hm = TextHeight(doc, tipoNombre) * esc;
                    double hv = TextHeight(doc, tipoTexto) * esc;
                    string[] lineas = txt.Split('\n');
                    // Ancho estimado del rótulo y alto de nombre y texto.
                    double al = Math.Max(nom.Length * 0.75 * hm, lineas.Max(t => t.Length) * 0.62 * hv) + 2.0 * Mm * esc;
                    double aa = hm * 1.3;
                    double an = ofs + lineas.Length * hv * 1.5;
                    bool vertical = false;
                    double cx = pt.X, cy = pt.Y;
                    BoundingBoxXYZ recuadro = r.get_BoundingBox(null);
                    if (recuadro != null)
                    {
                        double w = recuadro.Max.X - recuadro.Min.X, ho = recuadro.Max.Y - recuadro.Min.Y;
                        // The label is rotated only when it is wider than 90% of the room, the
                        // room is taller than wide, the label fits in 90% of the height, and the
                        // stacked height fits in 95% of the width.
                        vertical = al > w * 0.9 && ho > w && al <= ho * 0.9 && aa + an <= w * 0.95;
                        if (!vertical && lineas.Length > 1 && aa + an > ho * 0.8)
                        {
                            // Sin cabida en alto: el texto en una sola línea si entra a lo ancho.
                            string junto = string.Join(Messages.Hm(), lineas);
                            // The joined single line is kept only if it fits within 95% of the
                            // room width. The data block then takes a single line of height.
                            double juntoAncho = Math.Max(nom.Length * 0.75 * hm, junto.Length * 0.62 * hv) + 2.0 * Mm * esc;
                            if (juntoAncho <= w * 0.95)
                            {
                                txt = junto;
                                lineas = new string[] { junto };
                                al = juntoAncho;
                                an = ofs + hv * 1.5;
                            }
                        }
                        if (!vertical)
                        {
                            // Horizontally the label is centred on the point, with half its width
                            // as the margin on each side. The data below needs an, and the name
                            // above needs aa.
                            cx = ClampWithinMargins(cx, recuadro.Min.X, recuadro.Max.X, al / 2, al / 2);
                            cy = ClampWithinMargins(cy, recuadro.Min.Y, recuadro.Max.Y, an, aa);
                        }
                        else
                        {
                            // When rotated, width and height swap axes. The name lies toward −X
                            // and the data toward +X.
                            cy = ClampWithinMargins(cy, recuadro.Min.Y, recuadro.Max.Y, al / 2, al / 2);
                            cx = ClampWithinMargins(cx, recuadro.Min.X, recuadro.Max.X, aa, an);
                        }
                    }
                    double angle = vertical ? Math.PI / 2.0 : 0.0;
                    TextNoteOptions htn = new TextNoteOptions(tipoNombre)
                    {
                        HorizontalAlignment = HorizontalTextAlignment.Center,
                        VerticalAlignment = VerticalTextAlignment.Bottom,
                        Rotation = angle,
                    };
                    // The name is bottom-aligned at the anchor and the data is top-aligned one gap
                    // below it. Both share the same rotation.
                    TextNote.Create(doc, vp.Id, new XYZ(cx, cy, nivel), nom, htn);

                    TextNoteOptions top2 = new TextNoteOptions(tipoTexto)
                    {
                        HorizontalAlignment = HorizontalTextAlignment.Center,
                        VerticalAlignment = VerticalTextAlignment.Top,
                        Rotation = angle,
                    };
                    TextNote.Create(doc, vp.Id, vertical ? new XYZ(cx + ofs, cy, nivel) : new XYZ(cx, cy - ofs, nivel), txt, top2);
                    if (vertical)
                    {
                        Girados = Girados + 1;
                    }
                    // The stored box matches how the label extends around the anchor in each
                    // orientation, so TagOpenings can test codes against it.
                    RotulosAmb.Add(vertical ? (cx - aa, cy - al / 2, cx + an, cy + al / 2) : (cx - al / 2, cy - an, cx + al / 2, cy + aa));

                    n = n + 1;
                }
                catch (Exception ex) { ModoPrueba.Registrar(Messages.bmh() + ex.Message); }
            }

            return n;
        }

        /// <summary>Alto del texto del tipo dado; 2.5 mm si no se conoce.</summary>
        private static double TextHeight(Document doc, ElementId tipoId)
        {
            // The TEXT_SIZE value is a paper height. Callers multiply it by the scale. A missing
            // type or a non-positive size gives 2.5 mm.
            return (doc.GetElement(tipoId) as TextNoteType)?.get_Parameter(BuiltInParameter.TEXT_SIZE)?.AsDouble() is double h && h > 0 ? h : 2.5 * Mm;
        }

        /// <summary>true si el punto cae sobre una cara superior de la losa.</summary>
        private static bool PointOnTopFace(Floor planta, XYZ pt, double z)
        {
            try
            {
                foreach (Reference rf in HostObjectUtils.GetTopFaces(planta))
                {
                    if (planta.GetGeometryObjectFromReference(rf) is Face f)
                    {
                        // The point is projected onto the face at the slab's top height. A hit
                        // counts only when the projection lands within 0.01 ft of the point
                        // horizontally, which means the face actually covers it.
                        IntersectionResult ir = f.Project(new XYZ(pt.X, pt.Y, z));
                        if (ir != null && ir.XYZPoint.DistanceTo(new XYZ(pt.X, pt.Y, ir.XYZPoint.Z)) < 0.01)
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception) { }

            return false;
        }

        private static int TagOpenings(Document doc, ViewPlan vp, LevelPlan piso, ElementId tipoCodigo, List<string> avisos)
        {
            // Código de puertas y ventanas: nota de texto con la marca de tipo;
            // sin marca, etiqueta de la categoría.
            int n = 0;
            bool aviso = false;
            foreach (BuiltInCategory bc in new[] { BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows })
            {
                // The collector is limited to elements visible in this view, and the loop also
                // requires the opening to be on the plan's level.
                foreach (FamilyInstance fi in new FilteredElementCollector(doc, vp.Id)
                    .OfCategory(bc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
                {
                    if (fi.LevelId != piso.Nivel.Id)
                    {
                        continue;
                    }

                    if (!(fi.Location is LocationPoint lp))
                    {
                        continue;
                    }

                    XYZ p = lp.Point;
                    // The code is the type mark trimmed, or the fallback string when any step
                    // returns null.
                    string cod = fi.Symbol?.get_Parameter(BuiltInParameter.WINDOW_TYPE_ID)?.AsString()?.Trim() ?? Messages.bu();

                    if (fi.Host is Wall mu && mu.Location is LocationCurve lc && lc.Curve is Line)
                    {
                        XYZ d = fi.FacingOrientation;
                        XYZ centro = new XYZ(p.X, p.Y, piso.Nivel.ProjectElevation);
                        // The code is placed on the side opposite the facing direction, half the
                        // wall width plus 0.45 m from the insertion point, at the level's
                        // elevation.
                        XYZ off = new XYZ(d.X, d.Y, 0) * (mu.Width / 2 + 0.45 * Metro);
                        p = centro - off;

                        // Si el código choca con un rótulo de ambiente, va al otro lado del muro.
                        double esc = Math.Max(1, vp.Scale);
                        // The half-width counts at least 4 characters at 1.5 mm each, plus 4 mm,
                        // halved. At 1:100 a two-letter code gives (6 + 4) / 2 = 5 mm, which is
                        // 0.5 m. The half-height is 3.1 mm on paper.
                        double mw = (Math.Max(cod.Length, 4) * 0.75 * 2.0 + 4.0) * Mm * esc / 2.0;
                        double mh = 3.1 * Mm * esc;
                        bool Choca(XYZ q)
                        {
                            return RotulosAmb.Any(r => q.X + mw > r.Item1 && q.X - mw < r.Item3 && q.Y + mh > r.Item2 && q.Y - mh < r.Item4);
                        }
                        // The code moves to the facing side only when its default spot overlaps a
                        // room label and the other side is free.
                        if (Choca(p) && !Choca(centro + off))
                        {
                            p = centro + off;
                        }
                    }

                    try
                    {
                        // A type mark gives a centred text note. An empty mark or a missing text
                        // type falls back to a category tag at the same point.
                        if (cod.Length > 0 && tipoCodigo != null)
                        {
                            TextNoteOptions to = new TextNoteOptions(tipoCodigo)
                            {
                                HorizontalAlignment = HorizontalTextAlignment.Center,
                                VerticalAlignment = VerticalTextAlignment.Middle,
                            };
                            TextNote.Create(doc, vp.Id, p, cod, to);
                        }
                        else
                        {
                            IndependentTag.Create(doc, vp.Id,
                                new Reference(fi), false,
                                TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, p);
                        }
                        n = n + 1;
                    }
                    catch (Exception ex) when (!aviso)
                    {
                        avisos.Add(Messages.bmI() + ex.Message + Messages.bmi());
                        aviso = true;
                    }
                    catch (Exception) { }
                }
            }
            // The label boxes are cleared after use, so a level processed without room labels
            // finds none left over.
            RotulosAmb.Clear();

            return n;
        }

        private static int DimensionExterior(Document doc, ViewPlan vp, LevelPlan piso, int esc, DimensionType tipo, List<string> avisos)
        {
            // Caras planas verticales de los muros.
            List<(PlanarFace f, Reference r)> caras = new List<(PlanarFace, Reference)>();
            foreach (Wall mu in piso.Muros)
            {
                // Both exterior and interior side faces are collected. A wall whose faces can't be
                // read is skipped.
                foreach (ShellLayerType t in new[] { ShellLayerType.Exterior, ShellLayerType.Interior })
                {
                    IList<Reference> refs;
                    try { refs = HostObjectUtils.GetSideFaces(mu, t); }
                    catch (Exception) { continue; }
                    foreach (Reference rf in refs)
                    {
                        // Only planar faces with a horizontal normal are kept, which means
                        // vertical faces.
                        if (mu.GetGeometryObjectFromReference(rf) is PlanarFace f && Math.Abs(f.FaceNormal.Z) < 0.01)
                        {
                            caras.Add((f, rf));
                        }
                    }
                }
            }

            if (caras.Count == 0)
            {
                return 0;
            }

            // Cotas a 9 mm (en papel) bajo y a la izquierda de los muros del nivel.
            List<BoundingBoxXYZ> bbs = piso.Muros.Select(mu => mu.get_BoundingBox(null)).Where(b => b != null).ToList();
            double minX = bbs.Min(b => b.Min.X), minY = bbs.Min(b => b.Min.Y);
            // The dimension line sits 9 mm on paper outside the walls' minimum X or Y. At 1:100
            // that is 0.9 m.
            double off = 9.0 * Mm * esc;
            double zn = piso.Nivel.ProjectElevation;

            int n = 0;
            foreach ((int eje, XYZ normal) in new[] { (0, XYZ.BasisX), (1, XYZ.BasisY) })
            {
                double NormalOffset((PlanarFace f, Reference r) x)
                {
                    // For faces whose normal lies along the axis, the origin projected on that
                    // axis gives the face's position along it.
                    return x.f.Origin.DotProduct(normal);
                }

                // For each axis, only faces whose normal is parallel to it (|cos| > 0.9999999)
                // take part. At most two dimensions are made per plan.
                List<(PlanarFace f, Reference r)> linea = caras.Where(x => Math.Abs(x.f.FaceNormal.DotProduct(normal)) > 0.9999999).ToList();
                if (linea.Count < 2)
                {
                    continue;
                }

                // Caras extremas: la más baja que mira en contra de la normal y
                // la más alta que mira a favor.
                (PlanarFace f, Reference r) fa = linea.Where(x => x.f.FaceNormal.DotProduct(normal) < 0).OrderBy(NormalOffset).FirstOrDefault();
                (PlanarFace f, Reference r) fb = linea.Where(x => x.f.FaceNormal.DotProduct(normal) > 0).OrderByDescending(NormalOffset).FirstOrDefault();
                // The overall dimension is skipped when either extreme face is missing or the two
                // are less than 1 m apart.
                if (fa.r == null || fb.r == null || NormalOffset(fb) - NormalOffset(fa) < Metro)
                {
                    continue;
                }

                ReferenceArray arr = new ReferenceArray();
                arr.Append(fa.r);
                arr.Append(fb.r);
                // Along X the line runs below the walls; along Y it runs to their left. Both lie
                // at the level's elevation.
                Line l = eje == 0
                    ? Line.CreateBound(new XYZ(NormalOffset(fa), minY - off, zn), new XYZ(NormalOffset(fb), minY - off, zn))
                    : Line.CreateBound(new XYZ(minX - off, NormalOffset(fa), zn), new XYZ(minX - off, NormalOffset(fb), zn));
                try
                {
                    // Without the custom dimension type, Revit's default type is used.
                    if (tipo != null)
                    {
                        doc.Create.NewDimension(vp, l, arr, tipo);
                    }
                    else
                    {
                        doc.Create.NewDimension(vp, l, arr);
                    }
                    n = n + 1;
                }
                catch (Exception ex)
                {
                    avisos.Add(Messages.bmJ() + piso.Nivel.Name + Messages.gH() + ex.Message);
                }
            }
            return n;
        }

        /// <summary>Tipo de cota propio en metros con dos decimales: se reutiliza si existe, si no se duplica del tipo lineal por defecto.</summary>
        internal static DimensionType GetOrCreateDimensionType(Document doc)
        {
            List<DimensionType> lin = new FilteredElementCollector(doc).OfClass(typeof(DimensionType)).Cast<DimensionType>()
                .Where(t => t.StyleType == DimensionStyleType.Linear).ToList();
            // An existing linear type with the custom name is reused, so repeated runs do not
            // create duplicates.
            DimensionType sis = lin.FirstOrDefault(t => t.Name == Messages.bmj());
            if (sis != null)
            {
                return sis;
            }
            // The copy starts from the document's default linear dimension type, or from any
            // linear type. If there is none, null is returned.
            DimensionType cual = doc.GetElement(doc.GetDefaultElementTypeId(ElementTypeGroup.LinearDimensionType)) as DimensionType
                ?? lin.FirstOrDefault();
            if (cual == null)
            {
                return null;
            }

            try
            {
                DimensionType mio = (DimensionType)cual.Duplicate(Messages.bmj());
                // The units are metres with 0.01 accuracy. Any failure in duplicating or
                // formatting returns null.
                FormatOptions fo = new FormatOptions(UnitTypeId.Meters) { Accuracy = 0.01 };
                mio.SetUnitsFormatOptions(fo);
                return mio;
            }
            catch (Exception) { return null; }
        }

        /// <summary>Láminas con dos plantas cada una, leyenda, norte y cuadro de rótulos.</summary>
        private static List<ViewSheet> CreateSheets(Document doc, List<LevelPlan> pisos, int escala, (double, double, double, double)[] recuadros, List<string> avisos)
        {
            List<ViewSheet> reales = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .Where(h => !h.IsPlaceholder).ToList();
            // Sheets tagged by an earlier run are reused in sheet-number order. Placeholder sheets
            // are ignored.
            List<ViewSheet> propias = reales
                .Where(h => LaminaVolumetria.IsMatchingSheet(h, Messages.ByF(), Messages.bda(), true))
                .OrderBy(h => h.SheetNumber, StringComparer.Ordinal).ToList();
            // Sheets that carry the name but not the tag are counted and reported. They are never
            // touched.
            int ajenas = reales.Count(h => h.Name == Messages.bda()) - propias.Count(h => h.Name == Messages.bda());
            if (ajenas > 0)
            {
                avisos.Add(string.Format(Messages.bmK(), ajenas, Messages.bda()));
            }

            // Two plans go on each sheet, rounded up, so 5 plans need 3 sheets. Surplus tagged
            // sheets are deleted.
            int nHojas = (pisos.Count + 1) / 2;
            if (propias.Count > nHojas)
            {
                doc.Delete(propias.Skip(nHojas).Select(h => h.Id).ToList());
            }

            CultureInfo ci = CultureInfo.GetCultureInfo(Messages.aiR());
            string escTexto = Messages.aqW() + escala.ToString(Messages.Xx(), ci);
            string proyecto = ElevacionesCommand.CleanProjectInfo(doc.ProjectInformation?.Name);
            string direccion = ElevacionesCommand.CleanProjectInfo(doc.ProjectInformation?.Address);
            // The north vector (sin a, cos a) is built from the project position angle at the
            // origin. An angle of 0 gives +Y.
            double ang = doc.ActiveProjectLocation.GetProjectPosition(XYZ.Zero).Angle;
            XYZ norte = new XYZ(Math.Sin(ang), Math.Cos(ang), 0.0);

            List<ViewSheet> hojas = new List<ViewSheet>();
            for (int v = 0; v < nHojas; v++)
            {
                ViewSheet hoja;
                if (v < propias.Count)
                {
                    hoja = propias[v];
                }
                else
                {
                    // New sheets take the next free number starting from 1 with the message
                    // prefix. They are tagged and emptied like reused sheets, so reruns redraw
                    // them from scratch.
                    hoja = LaminaVolumetria.CreateSheet(doc, Tablas.NumeroLibre(doc, Messages.BZo(), 1));
                    hoja.Name = Messages.bda();
                }
                LaminaVolumetria.StoreSheetTag(hoja, Messages.ByF());
                LaminaVolumetria.ClearSheetContents(doc, hoja);

                LaminaVolumetria.SheetDrawer dib = new LaminaVolumetria.SheetDrawer(doc, hoja);
                // Outer frame at Mg, inner frame at 12 mm. The vertical line at Xc starts the
                // right column. The horizontal line at 120 mm closes off the title block area
                // below it.
                dib.DrawRectangle(Mg, Mg, W - Mg, H - Mg);
                dib.DrawRectangle(12.0, 12.0, W - 12.0, H - 12.0);
                dib.DrawLine(Xc, 12.0, Xc, H - 12.0);
                dib.DrawLine(Xc, 120.0, W - 12.0, 120.0);

                // Sheet v holds plans 2v and 2v + 1. The last sheet can hold a single plan, which
                // goes into rectangle 0.
                for (int k = 0; k < 2 && 2 * v + k < pisos.Count; k++)
                {
                    LevelPlan piso = pisos[2 * v + k];
                    (double, double, double, double) rc = recuadros[k];
                    // The viewport is centred in its rectangle. The centre in millimetres is
                    // converted to feet with Mm.
                    Viewport vpt = LaminaVolumetria.PlaceViewport(doc, hoja, piso.Vista,
                        new XYZ((rc.Item1 + rc.Item3) / 2.0 * Mm, (rc.Item2 + rc.Item4) / 2.0 * Mm, 0.0));

                    // Título bajo la vista, a la izquierda.
                    double tx = rc.Item1 + 4.0;
                    double ty = rc.Item2 - Mg;
                    Outline caja = vpt?.GetBoxOutline();
                    if (caja != null)
                    {
                        // When the viewport outline is known, the title moves to 12 mm below the
                        // viewport. It never goes further left than the rectangle or lower than Mg
                        // under the rectangle.
                        tx = Math.Max(rc.Item1, caja.MinimumPoint.X / Mm) + 4.0;
                        ty = Math.Max(rc.Item2 - Mg, caja.MinimumPoint.Y / Mm - 12.0);
                    }
                    dib.DrawCircle(tx + 5.0, ty, 5.0);
                    dib.DrawText(tx + 3.2, ty + 2.4, (2 * v + k + 1).ToString(CultureInfo.InvariantCulture), 4.0, true);
                    dib.DrawText(tx + 13.0, ty + 5.5, piso.Techos
                        ? Messages.bmL() + piso.Nivel.Name.ToUpper(ci) + Messages.Sc()
                        : Messages.bmk() + piso.Nivel.Name.ToUpper(ci), 4.5, true);
                    dib.DrawLine(tx + 13.0, ty - 1.0, tx + 140.0, ty - 1.0);
                    // The total room area is converted to m² and printed after the scale only when
                    // it is positive.
                    double area = piso.Ambientes.Sum(r => r.Area) / (Metro * Metro);
                    dib.DrawText(tx + 13.0, ty - 2.5, escTexto
                        + (area > 0 ? Messages.bml() + area.ToString(Messages.BMV(), ci) + Messages.apL() : Messages.bu()), 2.6, false);
                }

                // Notas y leyenda en la columna derecha.
                double x = 628.0;
                double y = 570.0;
                dib.DrawText(x, y, Messages.BZP(), 3.5, true);
                y -= 9.0;
                foreach (string nota in new string[] { Messages.bmM(), Messages.bmm(), Messages.bmN(), Messages.bmn(), Messages.bmO(), Messages.Bzz() })
                {
                    dib.DrawText(x, y, nota, 2.5, false);
                    y -= 5.0;
                }
                y -= 8.0;
                dib.DrawText(x, y, Messages.agn(), 3.5, true);
                y -= 16.0;
                for (double yy = y; yy <= y + 6.0; yy += 0.3)
                {
                    dib.DrawLine(x + 4.0, yy, x + Mg, yy);
                }
                dib.DrawRectangle(x + 4.0, y, x + Mg, y + 6.0);
                dib.DrawText(x + 18.0, y + 5.0, Messages.bmo(), 2.5, false);
                y -= 11.0;
                dib.DrawRectangle(x, y + 1.5, x + 14.0, y + 4.5);
                dib.DrawText(x + 18.0, y + 5.0, Messages.bmP(), 2.5, false);

                dib.DrawNorthArrow(801.0, 160.0, 9.0, norte);
                LaminaVolumetria.DrawTitleBlock(dib, Xc, W - 12.0, 12.0, 120.0, proyecto, Messages.bda(), direccion,
                    Messages.BZT() + escala.ToString(CultureInfo.InvariantCulture), hoja.SheetNumber);
                hojas.Add(hoja);
            }
            return hojas;
        }

        /// <summary>
        /// Per-level state shared between BuildLevelPlans, Ejecutar and the annotation steps. Vista
        /// is null until Ejecutar creates the view.
        /// </summary>
        internal sealed class LevelPlan
        {
            public Level Nivel;
            /// <summary>
            /// Marks the roof plan. It gets the lower cut plane, no room creation and a different
            /// sheet title.
            /// </summary>
            public bool Techos;
            public ViewPlan Vista;
            public List<Room> Ambientes = new List<Room>();
            public List<Wall> Muros = new List<Wall>();
            /// <summary>
            /// The roof slabs found for the roof plan. Only CropToContent reads them, to widen the
            /// crop.
            /// </summary>
            public List<Element> Extra = new List<Element>();
        }
    }
}
