/*
 * Creates one formwork plan view for each level that has beams or slabs, and can also lay those
 * views out on sheets. Levels are read in ascending elevation. Beams and slabs are grouped under
 * the level their top face sits near, and each one is then kept only on its closest level. A form
 * collects the scale and the annotation switches before anything is written to the model. A single
 * transaction then runs in a fixed order: it creates the views and copies text notes, fills the
 * column regions, fits the crop boxes, picks and applies one scale to every view, and only after
 * that adds labels, slab notes, grid dimensions and sheets, because their sizes and offsets depend
 * on the final scale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelteLor.Comun;

namespace MelteLor.Documentacion
{
    /// <summary>
    /// Plantas de encofrado: una planta por cada nivel con las vigas, losas y columnas
    /// que le corresponden, con rótulos, anotaciones de losa, cotas de ejes y láminas.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public partial class PlantasEncofradoCommand : ComandoSeguro
    {
        #region Configuraciones del formulario
        private const string Titulo = "Plantas de encofrado";
        /// <summary>Prefijo de las vistas creadas por el comando.</summary>
        private const string Prefijo = "PB Encofrado ";
        private const string NombreLamina = "PLANTAS DE ENCOFRADO";
        private const string EstiloSimbolo = "MelteLor - Símbolo de losa";
        private const string EstiloInclinado = "MelteLor - Contorno inclinado";
        #endregion

        #region Configuraciones fijas
        /// <summary>
        /// Both factors convert to feet, Revit's internal length unit. The second equals the first
        /// divided by 1000, so it converts sheet millimetres.
        /// </summary>
        private const double MetersToFeet = 3.280839895013123d;
        private const double FeetPerMillimeter = 0.0032808398950131233d;
        /// <summary>Anchura de la lámina en milímetros.</summary>
        private const double SheetWidthMm = 841d;
        /// <summary>Altura de la lámina en milímetros.</summary>
        private const double SheetHeightMm = 594d;
        /// <summary>Margen en milímetros de lámina.</summary>
        private const double Margin = 10d;
        /// <summary>X de división en milímetros de lámina.</summary>
        private const double SplitX = 620d;
        #endregion

        #region Estimación del tamaño del texto
        /// <summary>Devuelve (anchura, altura) en el modelo de un texto de tamaño dado a una escala.</summary>
        private static (double Ancho, double Alto) CreateSheets(string texto, double tamano, bool negrita, int escala)
        {
            // Gives an approximate model-space box for a text, not an exact measurement. Width is
            // character count × 0.66 (bold) or 0.62 (regular) × paper size in mm, and height is
            // 1.4 × size; both are converted to feet and multiplied by the scale. For example, 12
            // regular characters at 2.2 mm and 1:100 give 12×0.62×2.2 = 16.37 mm, which is about
            // 5.37 ft wide and 3.08 mm, about 1.01 ft, tall.
            return (texto.Length * (negrita ? 0.66 : 0.62) * tamano * FeetPerMillimeter * escala, 1.4 * tamano * FeetPerMillimeter * escala);
        }
        #endregion

        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Passes control to the public overload, so both entry points run the same code.
            return Ejecutar(commandData.Application, ref message);
        }

        /// <summary>Entrada real del comando.</summary>
        public Result Ejecutar(UIApplication app, ref string message)
        {
            // When the licence check refuses the command, it ends as Cancelled and nothing is
            // touched.
            if (!global::App.Icons.LicenseGate.IsCommandAllowed(app, GetType(), true)) return Result.Cancelled;

            // The document comes from ModoPrueba.Documento rather than straight from the active UI
            // document. A missing document or a family document ends as Failed, with the message
            // set.
            Document doc = ModoPrueba.Documento(app);
            if (doc == null || doc.IsFamilyDocument)
            {
                message = Resources.Messages.ZU();
                return Result.Failed;
            }

            // The levels are sorted ascending by ProjectElevation. Later steps depend on this
            // order: plan numbering and tie-breaking both favour lower levels.
            List<Level> niveles = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(nivel => nivel.ProjectElevation).ToList();
            if (niveles.Count == 0)
            {
                Aviso.Mostrar(Resources.Messages.bmp(), Resources.Messages.aAn());
                return Result.Cancelled;
            }
            // cotaBase is the lowest level elevation, the floor used to filter levels in
            // ApplyOutlineStyle.
            double cotaBase = niveles.OrderBy(nivel => nivel.ProjectElevation).First().ProjectElevation;

            // Floor plan types whose name contains "hormig" or "encofr" get sort key 0 and come
            // first. The match is case-sensitive. Because OrderBy is stable, collector order
            // decides between types with the same key.
            ViewFamilyType tipoPlanta = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .Where(tipo => tipo.ViewFamily == ViewFamily.FloorPlan)
                .OrderBy(tipo => tipo.Name.Contains("hormig") || tipo.Name.Contains("encofr") ? 0 : 1).FirstOrDefault();
            if (tipoPlanta == null)
            {
                Aviso.Mostrar(Resources.Messages.bmp(), Resources.Messages.bgb());
                return Result.Cancelled;
            }

            // Grouping by elevation, then de-duplication across levels, then BuildFormworkPlans,
            // which also receives the levels and the base elevation.
            List<ColumnContext> plantas = AssignBestLevels(ApplyOutlineStyle(doc, niveles, cotaBase));
            plantas = BuildFormworkPlans(doc, niveles, cotaBase, plantas);
            // Collects the ids of all slabs, across every plan, that carry a parameter looked up
            // by name. The set later decides whether the second line style is created and is
            // passed to the overrides and edge drawing.
            HashSet<ElementId> inclinados = plantas.SelectMany(planta => (IEnumerable<Element>) planta.Losas).Where(elemento => elemento.LookupParameter(Resources.Messages.bnu()) != null).Select(elemento => elemento.Id).ToHashSet();

            if (plantas.Count == 0)
            {
                Aviso.Mostrar(Resources.Messages.bmp(), Resources.Messages.bmQ());
                return Result.Cancelled;
            }

            Formulario formulario = new Formulario(Resources.Messages.bmp(), Resources.Messages.bmq());
            formulario.BotonAceptar = Resources.Messages.bjJ();
            // The option list has five entries, with index 0 preselected. The four yes/no
            // questions below all default to true.
            formulario.Opcion(Resources.Messages.aTc(), Resources.Messages.BJG(), new string[] { Resources.Messages.ByZ(), Resources.Messages.Byz(), Resources.Messages.BZA(), Resources.Messages.BZa(), Resources.Messages.BZB() }, 0, true);
            formulario.SiNo(Resources.Messages.BVY(), Resources.Messages.bmR(), true);
            formulario.SiNo(Resources.Messages.bmr(), Resources.Messages.bmS(), true);
            formulario.SiNo(Resources.Messages.KE(), Resources.Messages.BrG(), true);
            formulario.SiNo(Resources.Messages.BZF(), Resources.Messages.bMx(), true);
            if (!formulario.Mostrar(app)) return Result.Cancelled;
            // The chosen index is clamped to 0..4 and mapped to a scale. Index 3 gives 100 and
            // index 0 gives 0. The value is handed unchanged to SelectScaleAndLayout.
            int escalaElegida = new int[] { 0, 50, 75, 100, 125 }[global::Annotations.ValueHelpers.Clamp(formulario.LeerOpcion(Resources.Messages.aTc()), 0, 4)];
            bool conRotulos = formulario.LeerSiNo(Resources.Messages.BVY());
            bool conLosas = formulario.LeerSiNo(Resources.Messages.bmr());
            bool conCotasEjes = formulario.LeerSiNo(Resources.Messages.KE());

            // Column labels are built once for the whole document, before the transaction, and are
            // shared by every plan.
            Dictionary<ElementId, string> rotulosColumnas = BuildColumnLabels(doc);
            List<ViewSheet> laminas = new List<ViewSheet>();
            List<string> errores = new List<string>();
            int nVigas = 0, nColumnas = 0, nLosas = 0, nCotas = 0;

            using (Transaction tx = new Transaction(doc, Resources.Messages.bms()))
            {
                FailureHandlingOptions opciones = tx.GetFailureHandlingOptions();
                // Failures raised by this transaction are routed through SinAvisos.
                opciones.SetFailuresPreprocessor(new SinAvisos());
                tx.SetFailureHandlingOptions(opciones);
                tx.Start();

                // Existing text notes are read into tuples before any view is created. Each tuple
                // keeps its level so it can be recreated in the matching new plan.
                List<(ElementId Nivel, XYZ Punto, string Texto, ElementId Tipo, double Rotacion, HorizontalTextAlignment Horizontal, VerticalTextAlignment Vertical)> notas = GetTextNotes(doc);
                ProcessPlanViews(doc);
                ElementId relleno = ElevacionesCommand.FindSolidFillPatternId(doc);
                GraphicsStyle estiloSimbolo = ElevacionesCommand.GetOrCreateLineStyle(doc, Resources.Messages.bmT(), 2, new Color(0, 0, 0));
                // The sloped-outline style is created only when at least one slab is in the set.
                // Otherwise null is passed to DrawVisibleEdges.
                GraphicsStyle estiloInclinado = inclinados.Count > 0 ? ElevacionesCommand.GetOrCreateLineStyle(doc, Resources.Messages.bmt(), 3, new Color(0, 0, 0)) : null;

                foreach (ColumnContext planta in plantas)
                {
                    ViewPlan vista = ViewPlan.Create(doc, tipoPlanta.Id, planta.Nivel.Id);
                    // The view template is detached so the view range, detail level, display style
                    // and overrides set below are not controlled by a template.
                    if (vista.ViewTemplateId != ElementId.InvalidElementId) vista.ViewTemplateId = ElementId.InvalidElementId;
                    vista.Name = ElevacionesCommand.UniqueViewName(doc, Resources.Messages.Byj() + planta.Nivel.Name);
                    // Clears the underlay. A failure here is ignored so that view creation
                    // continues.
                    try { vista.get_Parameter(BuiltInParameter.VIEW_UNDERLAY_BOTTOM_ID)?.Set(ElementId.InvalidElementId); }
                    catch (Exception) { }
                    SetPlanViewRange(vista, planta.Nivel);
                    vista.DetailLevel = ViewDetailLevel.Medium;
                    vista.DisplayStyle = DisplayStyle.HLR;

                    // Overrides are applied before the view is stored on the plan, and they use
                    // the solid fill and the sloped-slab ids.
                    ApplyGraphicOverrides(doc, vista, planta, relleno, inclinados);
                    planta.Vista = vista;

                    foreach ((ElementId Nivel, XYZ Punto, string Texto, ElementId Tipo, double Rotacion, HorizontalTextAlignment Horizontal, VerticalTextAlignment Vertical) nota in notas.Where(n => n.Nivel == planta.Nivel.Id))
                    {
                        // Each note is created separately, so one note that fails is skipped
                        // without stopping the others.
                        try
                        {
                            TextNote.Create(doc, vista.Id, nota.Punto, nota.Texto, new TextNoteOptions(nota.Tipo)
                            {
                                HorizontalAlignment = nota.Horizontal,
                                VerticalAlignment = nota.Vertical,
                                Rotation = nota.Rotacion
                            });
                        }
                        catch (Exception) { }
                    }
                }
                ElementId tipoRegion = ElevacionesCommand.GetOrCreateFilledRegionType(doc, Resources.Messages.bmU(), relleno, new Color(40, 40, 40), false);
                // When no filled region type can be obtained, column regions are skipped on every
                // plan.
                if (tipoRegion != null)
                {
                    foreach (ColumnContext planta in plantas) FillColumnRegions(doc, planta, tipoRegion);
                }

                // Regenerates so the new views and regions are current before the crop boxes are
                // fitted. The second regeneration makes the fitted crops current before the scale
                // is chosen.
                doc.Regenerate();
                foreach (ColumnContext planta in plantas) FitCropBoxToElements(doc, planta);
                doc.Regenerate();

                (int, (double, double, double, double)[]) eleccion = SelectScaleAndLayout(plantas.Select(planta => planta.Vista).ToList(), escalaElegida);
                // One scale is applied to all views so they match. The layout tuples are kept for
                // the sheets.
                int escala = eleccion.Item1;
                (double, double, double, double)[] disposicion = eleccion.Item2;
                foreach (ColumnContext planta in plantas) planta.Vista.Scale = escala;
                // Regenerates at the final scale before the annotations, which are sized from
                // escala.
                doc.Regenerate();

                foreach (ColumnContext planta in plantas)
                {
                    ViewPlan vista = planta.Vista;
                    // The SheetDrawer supplies the text types for this view: 2.2 regular for beams
                    // and slabs, and 2.4 bold for columns.
                    MelteLor.Ubicacion.LaminaVolumetria.SheetDrawer dibujo = new MelteLor.Ubicacion.LaminaVolumetria.SheetDrawer(doc, vista);
                    // The returned count is stored on the plan and summed only in the test
                    // summary.
                    planta.Inclinados = DrawVisibleEdges(doc, vista, planta, inclinados, estiloInclinado);
                    if (conRotulos)
                    {
                        // Beam labels are placed first. Both calls receive the same ocupados list.
                        List<BoundingBox> ocupados = new List<BoundingBox>();
                        nVigas += PlaceBeamLabels(doc, vista, planta, escala, dibujo.GetOrCreateTextType(2.2, false), rotulosColumnas, ocupados);
                        nColumnas += PlaceColumnLabels(doc, vista, planta, rotulosColumnas, escala, dibujo.GetOrCreateTextType(2.4, true), ocupados);
                    }
                    if (conLosas) nLosas += DrawSlabAnnotations(doc, vista, planta, escala, estiloSimbolo, dibujo.GetOrCreateTextType(2.2, false));
                    if (conCotasEjes)
                    {
                        // Only grids with a straight curve that are visible in this view are used,
                        // and dimensions need at least two of them.
                        List<Grid> ejes = new FilteredElementCollector(doc, vista.Id).OfClass(typeof(Grid)).Cast<Grid>().Where(eje => eje.Curve is Line).ToList();
                        if (ejes.Count >= 2)
                        {
                            // The offset passed in grows in proportion to the scale. Failures are
                            // recorded per level with the exception message rather than aborting
                            // the transaction.
                            try { nCotas += MelteLor.General.CotasEjesCommand.CreateAxisDimensions(doc, vista, ejes, true, false, 0.03937007874015748 * escala, null, new List<string>()); }
                            catch (Exception ex) { errores.Add(Resources.Messages.bkq() + planta.Nivel.Name + Resources.Messages.gH() + ex.Message); }
                        }
                    }
                }

                // Sheets are built only when the last yes/no answer is yes, using the scale and
                // layout computed above.
                if (formulario.LeerSiNo(Resources.Messages.BZF()))
                    laminas = BuildPlanSheets(doc, plantas, escala, disposicion);

                tx.Commit();
            }

            if (ModoPrueba.Activo)
            {
                // plantas[0] exists because an empty list returned earlier. This builds the
                // summary of counts, view names, sheet numbers and errors that ModoPrueba records.
                ModoPrueba.Registrar(string.Format(Resources.Messages.bmu(), plantas.Count, plantas[0].Vista.Scale)
                    + string.Join(Resources.Messages.gX(), plantas.Select(planta => planta.Vista.Name))
                    + string.Format(Resources.Messages.bmV(), nVigas, nColumnas, nLosas, nCotas)
                    + string.Format(Resources.Messages.bmv(), plantas.Sum(planta => planta.Inclinados), plantas.Sum(planta => planta.Sugeridos))
                    + (laminas.Count > 0 ? Resources.Messages.BzU() + string.Join(Resources.Messages.gX(), laminas.Select(lamina => lamina.SheetNumber)) : Resources.Messages.bu())
                    + (errores.Count > 0 ? Resources.Messages.Hm() + string.Join(Resources.Messages.bv(), errores) : Resources.Messages.bu()));
            }
            else
            {
                // Opens the first new sheet, or the first plan if there are none. The cast lets ??
                // combine the two types, and any failure to switch views is ignored.
                try { app.ActiveUIDocument.ActiveView = (View) laminas.FirstOrDefault() ?? plantas[0].Vista; }
                catch (Exception) { }
            }
            return Result.Succeeded;
        }

        #region Estructura por niveles
        /// <summary>
        /// Por cada nivel a partir del más bajo, las vigas y losas cuya cara superior
        /// está junto a la cota del nivel y las columnas que llegan a ella.
        /// </summary>
        private static List<ColumnContext> ApplyOutlineStyle(Document doc, List<Level> niveles, double cotaBase)
        {
            // Tolerance in feet, used both to choose levels and to match element tops to a level
            // elevation.
            double tolerancia = 1.148293963254593;
            List<FamilyInstance> vigas = GetBeams(doc);
            List<Floor> losas = GetFloors(doc);
            List<FamilyInstance> columnas = GetColumns(doc);

            List<ColumnContext> plantas = new List<ColumnContext>();
            foreach (Level nivel in niveles.Where(lv => lv.ProjectElevation >= cotaBase - tolerancia))
            {
                double cota = nivel.ProjectElevation;
                ColumnContext planta = new ColumnContext
                {
                    Nivel = nivel,
                    Vigas = vigas.Where(viga => viga.get_BoundingBox(null) is BoundingBoxXYZ caja && Math.Abs(caja.Max.Z - cota) <= tolerancia).ToList(),
                    Losas = losas.Where(losa => losa.get_BoundingBox(null) is BoundingBoxXYZ caja && Math.Abs(caja.Max.Z - cota) <= tolerancia).ToList(),
                    Columnas = columnas.Where(columna => columna.get_BoundingBox(null) is BoundingBoxXYZ caja && caja.Min.Z < cota && caja.Max.Z >= cota - tolerancia).ToList()
                };
                // Levels with only columns produce no plan. Elements with no bounding box never
                // enter any list.
                if (planta.Vigas.Count + planta.Losas.Count > 0) plantas.Add(planta);
            }
            // Plans are numbered from 1 in ascending elevation order. AssignBestLevels renumbers
            // them after removals.
            for (int k = 0; k < plantas.Count; k++) plantas[k].Piso = k + 1;
            return plantas;
        }

        /// <summary>
        /// Cada viga y losa se atribuye a la planta donde su parte superior está más
        /// próxima a la cota del nivel; las plantas vacías desaparecen y se renumeran.
        /// </summary>
        private static List<ColumnContext> AssignBestLevels(List<ColumnContext> plantas)
        {
            // Maps each beam or slab id to the plan whose elevation is closest to the element's
            // top. A plan replaces the current choice only when it is closer by more than 1e-9, so
            // a tie stays with the lower plan. For example, a top at 10.5 ft between levels at 10
            // and 11 stays on 10.
            Dictionary<ElementId, ColumnContext> mejor = new Dictionary<ElementId, ColumnContext>();
            foreach (ColumnContext planta in plantas)
            {
                foreach (Element elemento in planta.Vigas.Cast<Element>().Concat(planta.Losas))
                {
                    BoundingBoxXYZ caja = elemento.get_BoundingBox(null);
                    // Elements without a box get no entry and so remain in every plan that lists
                    // them.
                    if (caja == null) continue;
                    double distancia = Math.Abs(caja.Max.Z - planta.Nivel.ProjectElevation);
                    if (!mejor.TryGetValue(elemento.Id, out ColumnContext actual) || distancia < Math.Abs(caja.Max.Z - actual.Nivel.ProjectElevation) - 1e-9)
                        mejor[elemento.Id] = planta;
                }
            }
            foreach (ColumnContext planta in plantas)
            {
                // Each beam and slab stays only in its chosen plan. Columns are not filtered, so
                // one column can appear on several plans.
                planta.Vigas = planta.Vigas.Where(viga => !mejor.TryGetValue(viga.Id, out ColumnContext elegida) || elegida == planta).ToList();
                planta.Losas = planta.Losas.Where(losa => !mejor.TryGetValue(losa.Id, out ColumnContext elegida) || elegida == planta).ToList();
            }
            // Plans left with no beams or slabs are dropped, and the rest are numbered again from
            // 1.
            List<ColumnContext> resultado = plantas.Where(planta => planta.Vigas.Count + planta.Losas.Count > 0).ToList();
            for (int i = 0; i < resultado.Count; i++) resultado[i].Piso = i + 1;
            return resultado;
        }
        #endregion

        #region Elementos del modelo
        /// <summary>Vigas con categoría OST_StructuralFraming en el documento activo.</summary>
        private static List<FamilyInstance> GetBeams(Document doc)
        {
            // Keeps only curve-located members whose direction has an absolute Z component below
            // 0.5, meaning they slope less than 30° from horizontal. Point-located framing is
            // excluded.
            return new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralFraming).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                .Where(viga => viga.Location is LocationCurve lc && Math.Abs((lc.Curve.GetEndPoint(1) - lc.Curve.GetEndPoint(0)).Normalize().Z) < 0.5).ToList();
        }

        private static List<Floor> GetFloors(Document doc)
        {
            // Only floors that pass IsThickFloor are considered as slabs.
            return new FilteredElementCollector(doc).OfClass(typeof(Floor)).Cast<Floor>().Where(IsThickFloor).ToList();
        }

        private static List<FamilyInstance> GetColumns(Document doc)
        {
            // Every structural column instance is returned. Level matching happens in
            // ApplyOutlineStyle.
            return new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralColumns).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().ToList();
        }
        #endregion
    }
}
