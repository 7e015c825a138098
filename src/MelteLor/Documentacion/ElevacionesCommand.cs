/*
 * Builds four elevation views around the building in the open Revit project, one per side. Each
 * view is aimed along the main wall direction and then dressed with a graphic style, optional
 * hatched shadows, a ground band and ground line, trees and people, grid and level tweaks, and a
 * level dimension. Ejecutar does all model work inside one transaction. It removes elevations left
 * by an earlier run, picks or creates the styles and region types, builds each view through the
 * helper methods, and then picks a shared scale. Last, it can place all the views on a reused or
 * new sheet.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelteLor.Comun;
using MelteLor.Ubicacion;

namespace MelteLor.Documentacion
{
    /// <summary>
    /// Genera una elevación por cada lado del edificio, orientada según la dirección dominante
    /// de los muros, con franja y línea de terreno, entorno opcional (árboles y personas), cotas
    /// de niveles y, si se pide, una lámina con todas las elevaciones.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public partial class ElevacionesCommand : ComandoSeguro
    {
        private const string Titulo = "Elevaciones";
        private const string Prefijo = "PB Elevación ";
        private const string NombreLamina = "ELEVACIONES";
        internal const string ClaveLamina = "Elevaciones";
        private const string EstiloTerreno = "MelteLor - Línea de terreno";
        private const string EstiloArboles = "MelteLor - Árboles en elevación";
        private const string EstiloSilueta = "MelteLor - Silueta en elevación";

        // Todas las coordenadas del dibujo se toman y se dan en pies (como la API de Revit), con
        // las constantes de unidad por aquí para que el código lleve las cantidades a la vista.
        private const double Pies = 1 / 0.3048;
        /// <summary>
        /// Feet per millimetre, so 1000 * Mm is 3.28 ft. Pies is feet per metre, so a length in
        /// metres times Pies is in the feet the API uses.
        /// </summary>
        private const double Mm = 1 / 304.8;
        private const double DinA1Largo = 841;
        private const double DinA1Corto = 594;
        /// <summary>
        /// Sheet measures are in millimetres and are turned into feet with Mm where the API needs
        /// it.
        /// </summary>
        private const double MargenLamina = 10;
        /// <summary>
        /// X in sheet millimetres of the vertical line that splits the drawing area from the
        /// right-hand strip with the notes and title block.
        /// </summary>
        private const double XCartela = 620;
        /// <summary>
        /// Three style choices; the chosen index also selects the matching entry in Plantillas and
        /// drives the hidden-line and sketchy flags in Ejecutar.
        /// </summary>
        private static readonly Formulario.Cuadro[] Estilos =
        {
            new Formulario.Cuadro(Resources.Messages.ByY(), Resources.Messages.baD(), Resources.Messages.bad()),
            new Formulario.Cuadro(Resources.Messages.Byy(), Resources.Messages.baE(), Resources.Messages.bae()),
            new Formulario.Cuadro(Resources.Messages.baF(), Resources.Messages.baf(), Resources.Messages.baG()),
        };
        /// <summary>
        /// One template name per style index, used only when the shadow option is 0.
        /// </summary>
        private static readonly string[] Plantillas =
        {
            Resources.Messages.bag(), Resources.Messages.baH(), Resources.Messages.bah(),
        };
        /// <summary>
        /// Three shadow options: 0 uses a view template, 1 draws hatched shadows, and 2 does
        /// neither.
        /// </summary>
        private static readonly string[] OpcionesSombras =
        {
            Resources.Messages.baI(), Resources.Messages.bai(), Resources.Messages.baJ(),
        };

        // Recuadros de la lámina en milímetros (x0, y0, x1, y1).
        private static readonly (double, double, double, double)[] Reja2x2 =
        {
            (18, 322, 314, 566), (324, 322, 612, 566), (18, 44, 314, 288), (324, 44, 612, 288),
        };
        /// <summary>
        /// Four full-width rows, each 594 mm wide and 114 mm high. This layout suits long, low
        /// views better than the grid.
        /// </summary>
        private static readonly (double, double, double, double)[] Columna =
        {
            (18, 452, 612, 566), (18, 316, 612, 430), (18, 180, 612, 294), (18, 44, 612, 158),
        };

        /// <summary>
        /// Entry point from the Revit ribbon; hands only the application to the public overload, so
        /// both entry points share one path.
        /// </summary>
        protected override Autodesk.Revit.UI.Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            return Ejecutar(commandData.Application, ref message);
        }

        /// <summary>
        /// Returns Cancelled when a prerequisite is missing or the dialog is dismissed. It returns
        /// Failed for a family document or when no view could be made, and Succeeded after commit,
        /// even with notes to report.
        /// </summary>
        public Result Ejecutar(UIApplication app, ref string message)
        {
            // Stops before touching the document when the gate call returns false.
            if (!global::App.Icons.LicenseGate.IsCommandAllowed(app, GetType(), true)) return Result.Cancelled;

            Document doc = ModoPrueba.Documento(app);
            if (doc == null || doc.IsFamilyDocument)
            {
                message = Resources.Messages.ZU();
                return Result.Failed;
            }

            // Levels are sorted by elevation; both the bubble spacing and the level dimension
            // depend on this bottom-to-top order.
            List<Level> niveles = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
            if (niveles.Count == 0) { Aviso.Mostrar(Resources.Messages.aL(), Resources.Messages.aAn()); return Result.Cancelled; }
            // The ground level is the one whose elevation is nearest zero. With levels at -3.0,
            // 0.1 and 3.2, the one at 0.1 is chosen, and its project elevation becomes zSuelo for
            // every later step.
            Level suelo = niveles.OrderBy(l => Math.Abs(l.Elevation)).First();
            double zSuelo = suelo.ProjectElevation;

            // The first elevation view family type is used for every marker; without one, nothing
            // can be created.
            ViewFamilyType tipo = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(t => t.ViewFamily == ViewFamily.Elevation);
            if (tipo == null) { Aviso.Mostrar(Resources.Messages.aL(), Resources.Messages.bAa()); return Result.Cancelled; }

            // All later extents are derived from the corners of these boxes, so an empty list ends
            // the command before the dialog.
            List<BoundingBoxXYZ> cajas = CajasDelEdificio(doc, zSuelo);
            if (cajas.Count == 0) { Aviso.Mostrar(Resources.Messages.aL(), Resources.Messages.bAB()); return Result.Cancelled; }

            double angulo = DominantWallAngle(doc);
            // Direct shapes whose ApplicationId equals the resource value are the ones the dialog
            // offers to show halftoned or hide.
            List<ElementId> formas = new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Cast<DirectShape>()
                .Where(d => d.ApplicationId == Resources.Messages.bAO())
                .Select(d => d.Id)
                .ToList();

            Formulario formulario = new Formulario(Resources.Messages.aL(), Resources.Messages.bAb()) { Ancho = 700, BotonAceptar = Resources.Messages.Bzp() };
            formulario.Cuadros(Resources.Messages.aHS(), Resources.Messages.bAC(), Estilos, 0, true);
            formulario.Opcion(Resources.Messages.ju(), Resources.Messages.bAc(), OpcionesSombras, 0, true);
            formulario.Nota(Resources.Messages.bAD());
            formulario.Opcion(Resources.Messages.aTc(), Resources.Messages.BJG(), new[]
            {
                Resources.Messages.ByZ(), Resources.Messages.Byz(), Resources.Messages.BZA(),
                Resources.Messages.BZa(), Resources.Messages.BZB(), Resources.Messages.BZb(),
            }, 0, true);
            formulario.SiNo(Resources.Messages.BZF(), Resources.Messages.bAd(), true);
            formulario.SiNo(Resources.Messages.BVY(), Resources.Messages.BZG(), true);
            formulario.MasOpciones(Resources.Messages.bAE());
            formulario.SiNo(Resources.Messages.KE(), Resources.Messages.BZe(), true);
            formulario.SiNo(Resources.Messages.bAe(), Resources.Messages.bAF(), true);
            formulario.SiNo(Resources.Messages.bAf(), formas.Count > 0 ? Resources.Messages.bAg() : Resources.Messages.bAG(), formas.Count > 0);
            if (!formulario.Mostrar(app)) return Result.Cancelled;

            // The option index is passed through Clamp with the bounds of Estilos, so it can index
            // Estilos and Plantillas safely.
            int estilo = global::Annotations.ValueHelpers.Clamp(formulario.LeerOpcion(Resources.Messages.aHS()), 0, Estilos.Length - 1);
            int sombras = global::Annotations.ValueHelpers.Clamp(formulario.LeerOpcion(Resources.Messages.ju()), 0, 2);
            // Style 1 turns off hidden lines, which gives Realistic display; style 2 adds sketchy
            // lines on top of hidden-line display.
            bool lineasOcultas = estilo != 1;
            bool boceto = estilo == 2;
            bool sombrasDibujadas = sombras == 1;
            // A template is used only for shadow option 0. Option 1 draws shadows and option 2
            // uses neither, so the view settings are applied directly.
            string plantilla = sombras == 0 ? Plantillas[estilo] : null;
            bool cotas = formulario.LeerSiNo(Resources.Messages.KE());
            bool formasAtenuadas = formulario.LeerSiNo(Resources.Messages.bAf()) && formas.Count > 0;
            bool entorno = formulario.LeerSiNo(Resources.Messages.bAe());
            // Maps the six scale choices to fixed scales. Index 3 gives 100, and index 0 gives 0,
            // which later tells Maquetar to pick the scale itself.
            int escalaFija = new[] { 0, 50, 75, 100, 125, 200 }[global::Annotations.ValueHelpers.Clamp(formulario.LeerOpcion(Resources.Messages.aTc()), 0, 5)];

            Document origen = null;
            // The template document is opened only when the wanted template is not already in the
            // model. Its templates are copied later, inside the transaction.
            if (plantilla != null && BuscarPlantilla(doc, plantilla) == null)
            {
                string ruta = Path.Combine(Path.GetDirectoryName(typeof(ElevacionesCommand).Assembly.Location) ?? Resources.Messages.bu(), Resources.Messages.aEq(), Resources.Messages.bAH());
                try { origen = app.Application.OpenDocumentFile(ruta); }
                catch (Exception)
                {
                    // If the file cannot be opened, the command keeps going without a template and
                    // switches to drawn shadows instead.
                    Aviso.Mostrar(Resources.Messages.aL(), Resources.Messages.bAh());
                    plantilla = null;
                    sombrasDibujadas = true;
                }
            }

            // uX follows the dominant wall angle and vY is perpendicular to it in plan; the four
            // view directions are built from them.
            XYZ uX = new XYZ(Math.Cos(angulo), Math.Sin(angulo), 0);
            XYZ vY = new XYZ(-Math.Sin(angulo), Math.Cos(angulo), 0);

            List<XYZ> vertices = cajas.SelectMany(BoxCorners).ToList();

            // Projects every box corner onto the two axes to get the building extent in the
            // rotated frame. The centre is rebuilt from those extents at z = 0.
            double minU = vertices.Min(p => p.DotProduct(uX));
            double maxU = vertices.Max(p => p.DotProduct(uX));
            double minV = vertices.Min(p => p.DotProduct(vY));
            double maxV = vertices.Max(p => p.DotProduct(vY));
            double topeMax = vertices.Max(p => p.Z);

            XYZ centro = uX * ((minU + maxU) / 2) + vY * ((minV + maxV) / 2);
            // The project's angle to true north at the origin turns the north and east vectors,
            // which are used only to name each side by compass bearing.
            double angleNorte = doc.ActiveProjectLocation.GetProjectPosition(XYZ.Zero).Angle;
            XYZ norte = new XYZ(Math.Sin(angleNorte), Math.Cos(angleNorte), 0);
            XYZ este = new XYZ(Math.Cos(angleNorte), -Math.Sin(angleNorte), 0);

            // State filled inside the transaction and read after it: the views made with their
            // headings, the sheet, the report notes, and the levels whose extents were changed.
            List<(ViewSection Vista, string Rumbo)> lados = new List<(ViewSection Vista, string Rumbo)>();
            ViewSheet laminaHecha = null;
            bool laminaReutilizada = false;
            List<string> apuntes = new List<string>();
            HashSet<ElementId> nivelesAjustados = new HashSet<ElementId>();

            // The failure preprocessor is set in the options before Start so it covers every
            // failure raised while the views are built.
            using (Transaction t = new Transaction(doc, Resources.Messages.bAI()))
            {
                FailureHandlingOptions failOpts = t.GetFailureHandlingOptions();
                failOpts.SetFailuresPreprocessor(new SinAvisos());
                t.SetFailureHandlingOptions(failOpts);
                t.Start();

                LimpiarElevacionesAnteriores(doc);

                // Elevation markers need a host floor plan; this one is on the ground level when
                // possible.
                ViewPlan vista = PrimeraVistaEnPlanta(doc, suelo);
                // Each of these may return null, or no valid id, on failure. The drawing helpers
                // then skip the item or keep the default style.
                GraphicsStyle estiloTerreno = GetOrCreateLineStyle(doc, Resources.Messages.BZJ(), 7, new Color(0, 0, 0));
                GraphicsStyle estiloArboles = GetOrCreateLineStyle(doc, Resources.Messages.bAi(), 1, new Color(150, 154, 160));
                ElementId regionTerreno = GetOrCreateFilledRegionType(doc, Resources.Messages.BZj(), GetDiagonalHatchId(doc), new Color(110, 104, 96), true);
                ElementId regionPersona = GetOrCreateFilledRegionType(doc, Resources.Messages.bAJ(), FindSolidFillPatternId(doc), new Color(217, 98, 43), false);
                ElementId regionSombra = !sombrasDibujadas
                    ? null
                    : GetOrCreateFilledRegionType(doc, Resources.Messages.bAj(), GetOrCreateFillPattern(doc, Resources.Messages.bAK(), -Math.PI / 4, 0.55), new Color(95, 100, 110), false);
                ElementId lineaInvisible = GetDefaultStyleId(doc);
                GraphicsStyle estiloSilueta = GetOrCreateLineStyle(doc, Resources.Messages.bAk(), 5, new Color(0, 0, 0));
                // A temporary 3D view is made only for drawn shadows and is deleted after the
                // loop.
                View3D tresD = sombrasDibujadas ? TresD(doc) : null;
                int sombrasHechas = 0;

                if (origen != null)
                {
                    CopiarPlantillas(origen, doc);
                }
                // Looked up again after the copy. If the template is still missing, the views get
                // direct settings and a note is added.
                ElementId plantillaId = plantilla != null ? BuscarPlantilla(doc, plantilla)?.Id : null;
                if (plantilla != null && plantillaId == null) apuntes.Add(Resources.Messages.bAL());

                // The four sides in turn: -vY, then uX, vY and -uX. Their order is the order of
                // the boxes on the sheet.
                foreach (XYZ dir in new[] { -vY, uX, vY, -uX })
                {
                    // Directions mostly along uX use half the U extent, and the others use half
                    // the V extent. With a 20 m length along U and dir = uX, the marker sits 10 +
                    // 4 = 14 m from the centre.
                    double anchuraEnPlanta = Math.Abs(dir.DotProduct(uX)) > 0.5 ? (maxU - minU) / 2 : (maxV - minV) / 2;
                    XYZ posicion = new XYZ(centro.X, centro.Y, zSuelo) + dir * (anchuraEnPlanta + 4 * Pies);

                    // A side whose view cannot be aimed within tolerance is skipped with a note,
                    // so fewer than four views can result.
                    ViewSection lado = CrearElevacion(doc, tipo, vista, posicion, dir, angulo);
                    if (lado == null)
                    {
                        apuntes.Add(Resources.Messages.bAl());
                        continue;
                    }

                    // Azimuth in degrees from north, turning toward east, kept in [0, 360). With
                    // zero north angle, dir = (1, 0) gives atan2(1, 0) = 90.
                    double acimut = (Math.Atan2(dir.DotProduct(este), dir.DotProduct(norte)) * 180.0 / Math.PI + 360) % 360;
                    string rumbo = Resources.Messages.Bzw() + RumboCardinal(acimut).ToUpper(CultureInfo.GetCultureInfo(Resources.Messages.aiR()));
                    lado.Name = UniqueViewName(doc, Resources.Messages.ByP() + RumboCardinal(acimut));

                    // The side margin is 7 m with halftoned shapes, 6 m with trees and people, and
                    // 1.5 m otherwise; below ground it is 1.25 m.
                    AjustarCorte(lado, vertices, zSuelo, topeMax, formasAtenuadas ? 7 * Pies : entorno ? 6 * Pies : 1.5 * Pies, 1.25 * Pies);
                    HideLowElements(doc, lado, zSuelo);
                    lado.DetailLevel = ViewDetailLevel.Medium;
                    // A template sets the display itself, so the direct display style, silhouettes
                    // and sketchy lines are applied only when there is no template.
                    if (plantillaId != null)
                    {
                        lado.ViewTemplateId = plantillaId;
                    }
                    else
                    {
                        lado.DisplayStyle = lineasOcultas ? DisplayStyle.HLR : DisplayStyle.Realistic;
                        ActivarSiluetas(lado, estiloSilueta);
                        if (boceto)
                        {
                            ViewDisplaySketchyLines trazos = lado.GetSketchyLines();
                            trazos.EnableSketchyLines = true;
                            // Jitter 4 and extension 5 are the sketchy-line settings used for
                            // style 2.
                            trazos.Jitter = 4;
                            trazos.Extension = 5;
                            lado.SetSketchyLines(trazos);
                        }
                    }
                    TratarFormas(lado, formas, formasAtenuadas);
                    // Regenerates so that the crop, hidden elements and overrides are in place
                    // before the shadows and annotations are drawn against the view.
                    doc.Regenerate();

                    // Shadows are drawn only when both the shadow region type and the 3D view
                    // exist; the count feeds the test log.
                    if (regionSombra != null && tresD != null)
                    {
                        sombrasHechas += DibujarSombras(doc, lado, tresD, regionSombra, vertices, zSuelo, formas, lineaInvisible);
                    }
                    // The band and the ground line both use a 0.3 m inset from the crop edges, so
                    // their ends line up.
                    DrawFilledBand(doc, lado, zSuelo, regionTerreno, lineaInvisible, 0.3);
                    DrawGroundLine(doc, lado, zSuelo, estiloTerreno);
                    // The shared set gathers level ids from all four views, so each level is
                    // counted once in the report.
                    HideLevelsOutsideRange(doc, lado, niveles, zSuelo, topeMax, nivelesAjustados);
                    ArrangeGridBubbles(doc, lado, zSuelo, topeMax);
                    if (entorno)
                    {
                        DibujarEntorno(doc, lado, vertices, zSuelo, estiloArboles, regionPersona, lineaInvisible);
                    }
                    if (cotas)
                    {
                        AddLevelDimension(doc, lado, niveles, zSuelo, topeMax, vertices);
                    }
                    RematarVista(doc, lado);
                    lados.Add((lado, rumbo));
                }

                if (tresD != null)
                {
                    // The temporary 3D view is removed while still in the transaction; a failure
                    // here is ignored so the finished views are kept.
                    try { doc.Delete(tresD.Id); }
                    catch (Exception) { }
                }

                // Without any view the whole transaction is rolled back, so the cleanup and new
                // styles are undone too.
                if (lados.Count == 0) { t.RollBack(); Aviso.Mostrar(Resources.Messages.aL(), Resources.Messages.Bzs()); return Result.Failed; }

                if (nivelesAjustados.Count > 0)
                {
                    apuntes.Add(string.Format(Resources.Messages.bAM(), nivelesAjustados.Count,
                        string.Join(Resources.Messages.gX(), nivelesAjustados.Select(id => doc.GetElement(id)?.Name))));
                }

                (int escala, (double, double, double, double)[] recuadros) = Maquetar(lados.Select(l => l.Vista).ToList(), escalaFija);
                // One scale is set on every view. Bubble spacing is normalized only afterwards,
                // because its gap threshold depends on the view scale.
                foreach (var hecho in lados)
                {
                    hecho.Vista.Scale = escala;
                    NormalizeLevelBubbles(doc, hecho.Vista);
                }

                string rotulos = Resources.Messages.bu();
                // Labelling runs on all views that were made, and its short warnings join the
                // report.
                if (formulario.LeerSiNo(Resources.Messages.BVY()))
                {
                    RotulosCortesCommand.Resultado resultado = RotulosCortesCommand.Rotular(doc, lados.Select(l => (View)l.Vista).ToList(), null);
                    rotulos = resultado.Linea();
                    apuntes.AddRange(resultado.AvisosCortos());
                }
                if (formulario.LeerSiNo(Resources.Messages.BZF()))
                {
                    // The sheet is built inside the same transaction with the chosen scale and
                    // boxes, so a failure there rolls back everything.
                    laminaHecha = CrearLamina(doc, lados, escala, recuadros, apuntes, out laminaReutilizada);
                }

                t.Commit();

                if (ModoPrueba.Activo)
                {
                    ModoPrueba.Registrar(
                        string.Format(Resources.Messages.bAm(), Estilos[estilo].Texto, OpcionesSombras[sombras],
                            plantillaId != null ? Resources.Messages.bAN() : Resources.Messages.bu(), lados.Count, escala, sombrasHechas)
                        + string.Join(Resources.Messages.gX(), lados.Select(l => l.Vista.Name))
                        + (laminaHecha != null ? string.Format(Resources.Messages.BZN(), laminaHecha.SheetNumber, laminaReutilizada ? 1 : 0) : Resources.Messages.bu())
                        + (rotulos.Length > 0 ? Resources.Messages.Hm() + rotulos : Resources.Messages.bu())
                        + (apuntes.Count > 0 ? Resources.Messages.Hm() + string.Join(Resources.Messages.bv(), apuntes) : Resources.Messages.bu()));
                }
            }

            // The template source document is closed without saving after the commit, whether or
            // not the copy succeeded.
            try { origen?.Close(false); }
            catch (Exception) { }

            // Outside test mode, the sheet becomes the active view if one was made; otherwise the
            // first elevation does. lados is never empty here.
            if (!ModoPrueba.Activo)
            {
                try { app.ActiveUIDocument.ActiveView = (View)laminaHecha ?? lados[0].Vista; }
                catch (Exception) { }

                if (apuntes.Count > 0)
                {
                    // The report appears only when there are notes. It repeats the sheet number
                    // only if the sheet element is still valid.
                    Informe.Mostrar(Resources.Messages.aL(),
                        string.Format(Resources.Messages.bAn(), lados.Count)
                        + (laminaHecha != null && laminaHecha.IsValidObject
                            ? string.Format(Resources.Messages.BZN(), laminaHecha.SheetNumber, laminaReutilizada ? 1 : 0)
                            : Resources.Messages.bu()),
                        apuntes);
                }
            }

            return Result.Succeeded;
        }

        /// <summary>
        /// Matches view templates by exact, case-sensitive name and returns the first one found, or
        /// null.
        /// </summary>
        private static View BuscarPlantilla(Document doc, string nombre)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .FirstOrDefault(v => v.IsTemplate && v.Name == nombre);
        }

        /// <summary>
        /// Copies only prefixed templates that the target lacks, so running it again adds nothing.
        /// The destination types win on name clashes.
        /// </summary>
        private static void CopiarPlantillas(Document origen, Document destino)
        {
            List<ElementId> ids = new FilteredElementCollector(origen).OfClass(typeof(View)).Cast<View>()
                .Where(v => v.IsTemplate && v.Name.StartsWith(Resources.Messages.CeX(), StringComparison.Ordinal) && BuscarPlantilla(destino, v.Name) == null)
                .Select(v => v.Id)
                .ToList();
            if (ids.Count == 0) return;

            CopyPasteOptions opciones = new CopyPasteOptions();
            opciones.SetDuplicateTypeNamesHandler(new DuplicateTypeHandler());
            ElementTransformUtils.CopyElements(origen, ids, destino, Transform.Identity, opciones);
        }

        /// <summary>
        /// Returns the upper middle value for even counts and 0 for an empty input. For example,
        /// [4, 1, 3, 2] sorts to [1, 2, 3, 4] and gives index 2, that is 3.
        /// </summary>
        internal static double Median(IEnumerable<double> valores)
        {
            List<double> ordenados = valores.OrderBy(v => v).ToList();
            if (ordenados.Count != 0) return ordenados[ordenados.Count / 2];
            return 0;
        }

        /// <summary>
        /// Yields the eight combinations of the Min and Max coordinates, with x outermost and z
        /// innermost.
        /// </summary>
        internal static IEnumerable<XYZ> BoxCorners(BoundingBoxXYZ caja)
        {
            foreach (double x in new[] { caja.Min.X, caja.Max.X })
            {
                foreach (double y in new[] { caja.Min.Y, caja.Max.Y })
                {
                    foreach (double z in new[] { caja.Min.Z, caja.Max.Z })
                    {
                        yield return new XYZ(x, y, z);
                    }
                }
            }
        }

        /// <summary>
        /// Ángulo dominante de los muros rectos (en radianes, módulo 90°): histograma por grados
        /// suavizado y media ponderada por longitud de los muros a menos de 3° del máximo.
        /// </summary>
        internal static double DominantWallAngle(Document doc)
        {
            // 90 one-degree bins, because directions that differ by 90° describe the same
            // rectangular grid. Straight walls shorter than 1 ft are ignored.
            double[] pesos = new double[90];
            foreach (Wall muro in new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>())
            {
                Line linea = (muro.Location as LocationCurve)?.Curve as Line;
                if (linea == null || linea.Length < 1) continue;
                // C# % keeps the sign, so the extra +90 and % 90 fold any angle into [0, 90). A
                // direction at -135° gives -45, then 45, which is bin 45.
                int grado = (int)Math.Floor((Math.Atan2(linea.Direction.Y, linea.Direction.X) * 180 / Math.PI % 90 + 90) % 90);
                for (int d = -2; d <= 2; d++)
                {
                    // Spreads each wall's length over five bins with weights 3, 2, 1, wrapping
                    // across 0/89, so walls at 0.5° and 89.5° add to the same peak.
                    pesos[(grado + d + 90) % 90] += linea.Length * (3 - Math.Abs(d));
                }
            }

            // With no qualifying walls all bins are zero and index 0 wins, so the method returns
            // 0.
            int dominante = Array.IndexOf(pesos, pesos.Max());
            double suma = 0;
            double longitud = 0;
            foreach (Wall muro in new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>())
            {
                Line linea = (muro.Location as LocationCurve)?.Curve as Line;
                if (linea == null || linea.Length < 1) continue;
                double desvio = (Math.Atan2(linea.Direction.Y, linea.Direction.X) * 180 / Math.PI % 90 + 90) % 90 - dominante;
                // Folds the deviation into [-45, 45]. A wall at 89.6° against a peak at 0 gives
                // -0.4, so the mean can fall slightly below zero.
                if (desvio > 45) desvio -= 90;
                if (desvio < -45) desvio += 90;
                if (Math.Abs(desvio) <= 3)
                {
                    suma += (dominante + desvio) * linea.Length;
                    longitud += linea.Length;
                }
            }
            // Length-weighted mean of the walls within 3° of the peak, in radians, or the peak bin
            // itself when none qualify.
            return (longitud > 0 ? suma / longitud : dominante) * Math.PI / 180;
        }

        private static string RumboCardinal(double acimut)
        {
            // Eight bearings 45° apart starting at azimuth 0. The % 8 sends 350°, which rounds to
            // 8, back to index 0.
            return new[]
            {
                Resources.Messages.bAo(), Resources.Messages.bAP(), Resources.Messages.bAp(), Resources.Messages.bAQ(),
                Resources.Messages.bAq(), Resources.Messages.bAR(), Resources.Messages.bAr(), Resources.Messages.bAS(),
            }[(int)Math.Round(acimut / 45) % 8];
        }

        private static void LimpiarElevacionesAnteriores(Document doc)
        {
            // Only non-template section views with the generated prefix count as old output.
            HashSet<ElementId> viejas = new FilteredElementCollector(doc).OfClass(typeof(ViewSection)).Cast<ViewSection>()
                .Where(v => !v.IsTemplate && v.Name.StartsWith(Resources.Messages.ByP(), StringComparison.Ordinal))
                .Select(v => v.Id)
                .ToHashSet();
            if (viejas.Count == 0) return;

            List<ElementId> marcas = new FilteredElementCollector(doc).OfClass(typeof(ElevationMarker)).Cast<ElevationMarker>()
                .Where(m => Enumerable.Range(0, m.MaximumViewCount).Any(i => viejas.Contains(m.GetViewId(i))))
                .Select(m => m.Id)
                .ToList();

            global::Geometry.ViewPruner.PruneCopies(doc, viejas, null);

            foreach (ElementId id in marcas)
            {
                // Only markers left with no views are deleted. A marker that also carries an
                // unrelated elevation is kept.
                if (doc.GetElement(id) is ElevationMarker marca && marca.CurrentViewCount == 0)
                {
                    doc.Delete(id);
                }
            }
        }

        private static ViewPlan PrimeraVistaEnPlanta(Document doc, Level suelo)
        {
            List<ViewPlan> plantas = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                .Where(v => !v.IsTemplate && v.ViewType == ViewType.FloorPlan)
                .ToList();
            // Prefers a floor plan on the ground level, then any floor plan. It creates one only
            // when the model has none, and that needs a floor plan type to exist.
            ViewPlan planta = plantas.FirstOrDefault(v => v.GenLevel?.Id == suelo.Id) ?? plantas.FirstOrDefault();
            if (planta != null) return planta;

            ViewFamilyType tipoPlanta = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .First(t => t.ViewFamily == ViewFamily.FloorPlan);
            return ViewPlan.Create(doc, tipoPlanta.Id, suelo.Id);
        }

        private static ViewSection CrearElevacion(Document doc, ViewFamilyType tipo, ViewPlan planta, XYZ posicion, XYZ direccion, double angulo)
        {
            // Up to four tries, each with a fresh marker at the same spot, turned by the wall
            // angle about a vertical axis through the point.
            for (int i = 0; i < 4; i++)
            {
                ElevationMarker marca = ElevationMarker.CreateElevationMarker(doc, tipo.Id, posicion, 100);
                if (Math.Abs(angulo) > 1e-6)
                {
                    ElementTransformUtils.RotateElement(doc, marca.Id, Line.CreateBound(posicion, posicion + XYZ.BasisZ), angulo);
                }

                // Markers with fewer than four slots get their single view, and then the whole
                // marker is turned by the signed plan angle from its direction to the target. A
                // view facing (1, 0) with target (0, 1) gives atan2(1, 0), which is 90°.
                if (marca.MaximumViewCount < 4)
                {
                    ViewSection unica = marca.CreateElevation(doc, planta.Id, 0);
                    doc.Regenerate();
                    XYZ mira = unica.ViewDirection;
                    double giro = Math.Atan2(mira.X * direccion.Y - mira.Y * direccion.X, mira.X * direccion.X + mira.Y * direccion.Y);
                    if (Math.Abs(giro) > 1e-6)
                    {
                        ElementTransformUtils.RotateElement(doc, marca.Id, Line.CreateBound(posicion, posicion + XYZ.BasisZ), giro);
                    }
                    doc.Regenerate();
                    // The view is accepted only when its direction is within about 8° of the
                    // target (cosine above 0.99). Otherwise both the view and the marker are
                    // deleted.
                    if (unica.ViewDirection.DotProduct(direccion) > 0.99) return unica;
                    doc.Delete(new List<ElementId> { unica.Id, marca.Id });
                    return null;
                }

                // Slot i is tried on the i-th marker, so the four tries cover all four slot
                // directions. Failed views and markers are deleted before the next try.
                ViewSection elevacion = marca.CreateElevation(doc, planta.Id, i);
                doc.Regenerate();
                if (elevacion.ViewDirection.DotProduct(direccion) > 0.99) return elevacion;
                doc.Delete(new List<ElementId> { elevacion.Id, marca.Id });
            }
            return null;
        }

        /// <summary>
        /// Returns the name unchanged if no view uses it. Otherwise it counts up from 2 until the
        /// formatted name is free; the set is built once, so names created later in the loop are
        /// seen on the next call.
        /// </summary>
        internal static string UniqueViewName(Document doc, string nombre)
        {
            HashSet<string> usados = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .Select(v => v.Name)
                .ToHashSet();
            if (!usados.Contains(nombre)) return nombre;

            int n = 2;
            while (true)
            {
                if (!usados.Contains(string.Format(Resources.Messages.aMr(), nombre, n)))
                {
                    return string.Format(Resources.Messages.aMr(), nombre, n);
                }
                n++;
            }
        }

        private static void AjustarCorte(ViewSection seccion, List<XYZ> vertices, double zSuelo, double zTope, double margenLateral, double margenInferior)
        {
            BoundingBoxXYZ recorte = seccion.CropBox;
            Transform inversa = recorte.Transform.Inverse;
            // Vertices are moved into the crop box's frame, where X runs across the view, Y runs
            // up, and Z runs along the view direction.
            List<XYZ> locales = vertices.Select(inversa.OfPoint).ToList();

            double minX = locales.Min(p => p.X) - margenLateral;
            double maxX = locales.Max(p => p.X) + margenLateral;
            // Using the crop origin's X and Y with only Z changed gives the local height of a
            // world elevation: from 1.25 m below ground to 2 m above the top.
            double minY = inversa.OfPoint(new XYZ(recorte.Transform.Origin.X, recorte.Transform.Origin.Y, zSuelo - margenInferior)).Y;
            double maxY = inversa.OfPoint(new XYZ(recorte.Transform.Origin.X, recorte.Transform.Origin.Y, zTope + 2 * Pies)).Y;
            // The far clip reaches the deepest vertex plus 3 m, and never less than 5 m. A vertex
            // at local Z -30 ft gives 30 + 9.84 = 39.84 ft.
            double profundidad = Math.Max(5 * Pies, -locales.Min(p => p.Z) + 3 * Pies);

            // Only X and Y of the crop change; its Z range is kept.
            recorte.Min = new XYZ(minX, minY, recorte.Min.Z);
            recorte.Max = new XYZ(maxX, maxY, recorte.Max.Z);
            seccion.CropBoxActive = true;
            seccion.CropBox = recorte;
            seccion.CropBoxVisible = false;
            seccion.get_Parameter(BuiltInParameter.VIEWER_BOUND_FAR_CLIPPING)?.Set(2);
            seccion.get_Parameter(BuiltInParameter.VIEWER_BOUND_OFFSET_FAR)?.Set(profundidad);
        }

        private static void TratarFormas(View vista, List<ElementId> formas, bool atenuar)
        {
            if (formas.Count == 0) return;

            // When not halftoning, the shapes that can be hidden are hidden in one call and the
            // others are left as they are.
            if (!atenuar)
            {
                List<ElementId> ocultables = formas.Where(id => vista.Document.GetElement(id)?.CanBeHidden(vista) ?? false).ToList();
                if (ocultables.Count > 0) vista.HideElements(ocultables);
                return;
            }

            OverrideGraphicSettings ajustes = new OverrideGraphicSettings();
            ajustes.SetHalftone(true);
            foreach (ElementId id in formas)
            {
                // Each shape gets halftone on its own, so one failing id does not stop the rest.
                try { vista.SetElementOverrides(id, ajustes); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Finds or creates a Lines subcategory by name and rewrites its weight and colour on every
        /// call, so the given values always win. Returns null on any failure.
        /// </summary>
        internal static GraphicsStyle GetOrCreateLineStyle(Document doc, string nombre, int grosor, Color color)
        {
            try
            {
                Category lineas = doc.Settings.Categories[BuiltInCategory.OST_Lines];
                Category sub = lineas.SubCategories.Cast<Category>().FirstOrDefault(c => c.Name == nombre)
                    ?? doc.Settings.Categories.NewSubcategory(lineas, nombre);
                sub.SetLineWeight(grosor, GraphicsStyleType.Projection);
                sub.LineColor = color;
                return sub.GetGraphicsStyle(GraphicsStyleType.Projection);
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal static void HideLowElements(Document doc, View vista, double zSuelo)
        {
            try
            {
                // Model elements whose bounding box tops out no more than 2 cm above ground are
                // hidden. A failure anywhere hides nothing.
                List<ElementId> bajos = new FilteredElementCollector(doc, vista.Id).WhereElementIsNotElementType()
                    .Where(e =>
                    {
                        Category categoria = e.Category;
                        if (categoria == null || categoria.CategoryType != CategoryType.Model) return false;
                        BoundingBoxXYZ caja = e.get_BoundingBox(null);
                        return caja != null && caja.Max.Z <= zSuelo + 0.02 * Pies && e.CanBeHidden(vista);
                    })
                    .Select(e => e.Id)
                    .ToList();
                if (bajos.Count > 0) vista.HideElements(bajos);
            }
            catch (Exception) { }
        }

        internal static ElementId GetDefaultStyleId(Document doc)
        {
            try
            {
                // Returns the invisible-lines projection style, or the invalid id that
                // SetRegionLineStyle treats as "leave the default border".
                return doc.Settings.Categories[BuiltInCategory.OST_InvisibleLines]?.GetGraphicsStyle(GraphicsStyleType.Projection)?.Id
                    ?? ElementId.InvalidElementId;
            }
            catch (Exception)
            {
                return ElementId.InvalidElementId;
            }
        }

        internal static void SetRegionLineStyle(FilledRegion region, ElementId estilo)
        {
            if (estilo == ElementId.InvalidElementId) return;
            try { region.SetLineStyleId(estilo); }
            catch (Exception) { }
        }

        private static void ActivarSiluetas(View vista, GraphicsStyle estilo)
        {
            if (estilo == null) return;
            try
            {
                // Silhouette edges take the given style through the display model. Any failure
                // leaves the view as it was.
                ViewDisplayModel modelo = vista.GetViewDisplayModel();
                modelo.EnableSilhouettes = true;
                modelo.SilhouetteEdgesGStyleId = estilo.Id;
                vista.SetViewDisplayModel(modelo);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Isometric view with any template removed and the section box off, so its settings belong
        /// to this view alone. Throws when no 3D view type exists.
        /// </summary>
        private static View3D TresD(Document doc)
        {
            ViewFamilyType tipo3D = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .First(t => t.ViewFamily == ViewFamily.ThreeDimensional);
            View3D vista = View3D.CreateIsometric(doc, tipo3D.Id);
            if (vista.ViewTemplateId != ElementId.InvalidElementId)
            {
                vista.ViewTemplateId = ElementId.InvalidElementId;
            }
            vista.IsSectionBoxActive = false;
            return vista;
        }

        internal static ElementId FindSolidFillPatternId(Document doc)
        {
            // Solid fills only; the drafting one is preferred over the model one. Returns the
            // invalid id when the model has none.
            return new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
                .Where(p => p.GetFillPattern().IsSolidFill)
                .OrderBy(p => p.GetFillPattern().Target == FillPatternTarget.Drafting ? 0 : 1)
                .Select(p => p.Id)
                .FirstOrDefault() ?? ElementId.InvalidElementId;
        }

        internal static ElementId GetDiagonalHatchId(Document doc)
        {
            return GetOrCreateFillPattern(doc, Resources.Messages.aaz(), Math.PI / 4, 1.4);
        }

        internal static ElementId GetOrCreateFillPattern(Document doc, string nombre, double angulo, double separacionMm)
        {
            // An existing drafting pattern with this name is returned as it is, without applying
            // the new angle or spacing.
            FillPatternElement existente = FillPatternElement.GetFillPatternElementByName(doc, FillPatternTarget.Drafting, nombre);
            if (existente != null) return existente.Id;

            // The spacing is turned from millimetres into feet. For example, 1.4 mm is about
            // 0.0046 ft.
            using (FillPattern patron = new FillPattern(nombre, FillPatternTarget.Drafting, FillPatternHostOrientation.ToView, angulo, separacionMm * Mm))
            {
                return FillPatternElement.Create(doc, patron).Id;
            }
        }

        internal static ElementId GetOrCreateFilledRegionType(Document doc, string nombre, ElementId patron, Color color, bool opaco)
        {
            try
            {
                // Returns null when the pattern is invalid, when the model has no filled-region
                // type to copy from, or on any failure. Callers then skip drawing that item.
                if (patron == ElementId.InvalidElementId) return null;

                List<FilledRegionType> tipos = new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().ToList();
                FilledRegionType tipo = tipos.FirstOrDefault(r => r.Name == nombre)
                    ?? (tipos.Count > 0 ? (FilledRegionType)tipos[0].Duplicate(nombre) : null);
                if (tipo == null) return null;

                // An existing type is overwritten with these settings each time. An opaque type
                // gets a solid white background and masking, and a non-opaque one gets neither.
                tipo.ForegroundPatternId = patron;
                tipo.ForegroundPatternColor = color;
                tipo.BackgroundPatternId = opaco ? FindSolidFillPatternId(doc) : ElementId.InvalidElementId;
                if (opaco)
                {
                    tipo.BackgroundPatternColor = new Color(255, 255, 255);
                }
                tipo.IsMasking = opaco;
                return tipo.Id;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Franja de 1,2 m por debajo del terreno a lo ancho del recorte, con un margen en metros
        /// a cada lado.
        /// </summary>
        internal static void DrawFilledBand(Document doc, ViewSection seccion, double zSuelo, ElementId tipo, ElementId estiloBorde, double margen = 0.3)
        {
            // A null type from GetOrCreateFilledRegionType skips the band.
            if (tipo == null) return;
            try
            {
                BoundingBoxXYZ recorte = seccion.CropBox;
                Transform tr = recorte.Transform;
                // Local height of the ground. The band runs 1.2 m below it and from margen metres
                // inside each side of the crop.
                double arriba = tr.Inverse.OfPoint(new XYZ(tr.Origin.X, tr.Origin.Y, zSuelo)).Y;
                double abajo = arriba - 1.2 * Pies;
                double izquierda = recorte.Min.X + margen * Pies;
                double derecha = recorte.Max.X - margen * Pies;
                List<XYZ> puntos = new[]
                {
                    new XYZ(izquierda, abajo, 0), new XYZ(derecha, abajo, 0), new XYZ(derecha, arriba, 0), new XYZ(izquierda, arriba, 0),
                }.Select(tr.OfPoint).ToList();

                CurveLoop lazo = new CurveLoop();
                for (int i = 0; i < 4; i++)
                {
                    lazo.Append(Line.CreateBound(puntos[i], puntos[(i + 1) % 4]));
                }
                SetRegionLineStyle(FilledRegion.Create(doc, tipo, seccion.Id, new List<CurveLoop> { lazo }), estiloBorde);
            }
            catch (Exception) { }
        }

        private static void DibujarEntorno(Document doc, ViewSection seccion, List<XYZ> vertices, double zSuelo, GraphicsStyle estilo, ElementId persona, ElementId estiloBorde)
        {
            try
            {
                Transform tr = seccion.CropBox.Transform;
                List<XYZ> locales = vertices.Select(tr.Inverse.OfPoint).ToList();
                // Building extent across the view; the trees stand outside it and the people just
                // inside it.
                double minX = locales.Min(p => p.X);
                double maxX = locales.Max(p => p.X);
                double y0 = tr.Inverse.OfPoint(new XYZ(tr.Origin.X, tr.Origin.Y, zSuelo)).Y;

                // The right tree stands 3 m beyond the building with a 2.4 m half-width, and its
                // arc midpoints reach 1.18 × 2.4 ≈ 2.8 m. That places its edge about 5.8 m out,
                // inside the 6 m side margin used when the environment is on.
                DibujarArbol(doc, seccion, tr, minX - 3.2 * Pies, y0, 6.5 * Pies, 4.2 * Pies, estilo, 0);
                DibujarArbol(doc, seccion, tr, maxX + 3 * Pies, y0, 7.5 * Pies, 4.8 * Pies, estilo, 1);
                if (persona != null)
                {
                    // People are drawn only when their region type exists. The right one is
                    // mirrored so the two face each other.
                    DibujarPersona(doc, seccion, tr, minX + 1.2 * Pies, y0, persona, false, estiloBorde);
                    DibujarPersona(doc, seccion, tr, maxX - 1.6 * Pies, y0, persona, true, estiloBorde);
                }
            }
            catch (Exception) { }
        }

        private static void DibujarArbol(Document doc, ViewSection seccion, Transform tr, double x, double y, double alto, double ancho, GraphicsStyle estilo, int semilla)
        {
            // Each curve is made on its own and its error is swallowed, so a single bad curve
            // never stops the tree.
            void Trazo(Curve curva)
            {
                try
                {
                    DetailCurve detalle = doc.Create.NewDetailCurve(seccion, curva);
                    if (estilo != null) detalle.LineStyle = estilo;
                }
                catch (Exception) { }
            }

            XYZ Punto(double px, double py) => tr.OfPoint(new XYZ(px, py, 0));

            // The trunk is two lines narrowing from 0.13 m to 0.091 m half-width, up to 42% of the
            // height. For 6.5 m that is 2.73 m.
            double tronco = alto * 0.42;
            double medio = 0.13 * Pies;
            Trazo(Line.CreateBound(Punto(x - medio, y), Punto(x - medio * 0.7, y + tronco)));
            Trazo(Line.CreateBound(Punto(x + medio, y), Punto(x + medio * 0.7, y + tronco)));

            double cx = x;
            // Crown centre at 66% of the height with a vertical radius of 34%, so the crown's
            // nominal top is at the full height.
            double cy = y + alto * 0.66;
            double rx = ancho / 2;
            double ry = alto * 0.34;
            int lados = 9;
            // The seed turns the crown and changes each radius by up to ±8%, so the two trees look
            // different.
            double giro = semilla * 0.35;
            List<(double, double)> copa = Enumerable.Range(0, lados).Select(i =>
            {
                double a = giro + i * 2 * Math.PI / lados;
                double factor = 1 + 0.08 * Math.Sin(i * 2.3 + semilla);
                return (cx + rx * factor * Math.Cos(a), cy + ry * factor * Math.Sin(a));
            }).ToList();

            for (int k = 0; k < lados; k++)
            {
                (double x1, double y1) = copa[k];
                (double x2, double y2) = copa[(k + 1) % lados];
                // Each arc passes through a point at 1.18 times the radius at the mid-angle, so
                // the crown bulges outward between its nine points.
                double medioArco = giro + (k + 0.5) * 2 * Math.PI / lados;
                double xm = cx + rx * 1.18 * Math.Cos(medioArco);
                double ym = cy + ry * 1.18 * Math.Sin(medioArco);
                try
                {
                    Trazo(Arc.Create(Punto(x1, y1), Punto(x2, y2), Punto(xm, ym)));
                }
                catch (Exception) { }
            }

            // Two branch lines run from near the top of the trunk into the crown.
            Trazo(Line.CreateBound(Punto(x, y + tronco * 0.95), Punto(x - rx * 0.45, cy + ry * 0.1)));
            Trazo(Line.CreateBound(Punto(x, y + tronco * 0.95), Punto(x + rx * 0.4, cy + ry * 0.25)));
        }

        private static void DibujarPersona(Document doc, ViewSection seccion, Transform tr, double x, double y0, ElementId tipo, bool espejo, ElementId estiloBorde)
        {
            try
            {
                double sentido = espejo ? -1 : 1;
                // Body outline in metres from the base point: 0.27 m half-width at the arms and
                // shoulders at 1.47 m. The sign of sentido mirrors X.
                List<XYZ> contorno = new (double, double)[]
                {
                    (-0.15, 0), (-0.03, 0), (0, 0.75), (0.03, 0), (0.15, 0), (0.17, 0.8), (0.2, 0.82), (0.27, 0.82),
                    (0.25, 1.38), (0.1, 1.47), (-0.1, 1.47), (-0.25, 1.38), (-0.27, 0.82), (-0.2, 0.82), (-0.17, 0.8),
                }.Select(p => tr.OfPoint(new XYZ(x + sentido * p.Item1 * Pies, y0 + p.Item2 * Pies, 0))).ToList();

                CurveLoop cuerpo = new CurveLoop();
                for (int i = 0; i < contorno.Count; i++)
                {
                    cuerpo.Append(Line.CreateBound(contorno[i], contorno[(i + 1) % contorno.Count]));
                }

                // The head is a 0.11 m circle centred at 1.61 m, so the figure is 1.72 m tall. It
                // is made of two semicircles as one loop.
                XYZ centroCabeza = tr.OfPoint(new XYZ(x, y0 + 1.61 * Pies, 0));
                CurveLoop cabeza = new CurveLoop();
                cabeza.Append(Arc.Create(centroCabeza, 0.11 * Pies, 0, Math.PI, tr.BasisX, tr.BasisY));
                cabeza.Append(Arc.Create(centroCabeza, 0.11 * Pies, Math.PI, 2 * Math.PI, tr.BasisX, tr.BasisY));

                // Body and head are separate regions, and each gets the border style given.
                SetRegionLineStyle(FilledRegion.Create(doc, tipo, seccion.Id, new List<CurveLoop> { cuerpo }), estiloBorde);
                SetRegionLineStyle(FilledRegion.Create(doc, tipo, seccion.Id, new List<CurveLoop> { cabeza }), estiloBorde);
            }
            catch (Exception) { }
        }

        internal static void DrawGroundLine(Document doc, ViewSection seccion, double zSuelo, GraphicsStyle estilo)
        {
            try
            {
                BoundingBoxXYZ recorte = seccion.CropBox;
                Transform tr = recorte.Transform;
                // The line sits at ground height and uses the same 0.3 m inset from the crop edges
                // as the band.
                double y = tr.Inverse.OfPoint(new XYZ(tr.Origin.X, tr.Origin.Y, zSuelo)).Y;
                double margen = 0.3 * Pies;
                DetailCurve linea = doc.Create.NewDetailCurve(seccion, Line.CreateBound(
                    tr.OfPoint(new XYZ(recorte.Min.X + margen, y, 0)),
                    tr.OfPoint(new XYZ(recorte.Max.X - margen, y, 0))));
                if (estilo != null) linea.LineStyle = estilo;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Rejillas con extensión propia de la vista, desde 1,6 m bajo el terreno hasta 0,3 m
        /// sobre el tope, con la burbuja en un solo extremo.
        /// </summary>
        internal static void ArrangeGridBubbles(Document doc, ViewSection seccion, double zSuelo, double zTope)
        {
            foreach (Grid eje in new FilteredElementCollector(doc, seccion.Id).OfClass(typeof(Grid)).Cast<Grid>())
            {
                try
                {
                    // Both ends are switched to view-specific extents, so the new length changes
                    // this view only and not the grid's 3D extent.
                    eje.SetDatumExtentType(DatumEnds.End0, seccion, DatumExtentType.ViewSpecific);
                    eje.SetDatumExtentType(DatumEnds.End1, seccion, DatumExtentType.ViewSpecific);
                    Line linea = eje.GetCurvesInView(DatumExtentType.ViewSpecific, seccion).FirstOrDefault() as Line;
                    if (linea == null) continue;

                    XYZ p0 = linea.GetEndPoint(0);
                    XYZ p1 = linea.GetEndPoint(1);
                    // Only vertical grid lines are stretched; a line whose ends have the same Z is
                    // left alone.
                    if (Math.Abs(p0.Z - p1.Z) < 1e-6) continue;

                    bool primeroArriba = p0.Z > p1.Z;
                    double zArriba = zTope + 0.3 * Pies;
                    double zAbajo = zSuelo - 1.6 * Pies;
                    // Plan X and Y are kept, and the end that was upper stays upper. The grid runs
                    // from 1.6 m below ground to 0.3 m above the top.
                    eje.SetCurveInView(DatumExtentType.ViewSpecific, seccion, Line.CreateBound(
                        new XYZ(p0.X, p0.Y, primeroArriba ? zArriba : zAbajo),
                        new XYZ(p1.X, p1.Y, primeroArriba ? zAbajo : zArriba)));

                    // The bubble goes on the lower end. If End0 was upper, End1 gets the bubble
                    // and End0 loses it.
                    DatumEnds conBurbuja = primeroArriba ? DatumEnds.End1 : DatumEnds.End0;
                    eje.ShowBubbleInView(conBurbuja, seccion);
                    eje.HideBubbleInView(primeroArriba ? DatumEnds.End0 : DatumEnds.End1, seccion);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Los niveles dentro del rango del edificio que no se ven en la vista pierden su caja de
        /// referencia y recuperan su extensión completa.
        /// </summary>
        internal static void HideLevelsOutsideRange(Document doc, View vista, List<Level> niveles, double zSuelo, double zTope, HashSet<ElementId> ajustados)
        {
            foreach (Level nivel in niveles)
            {
                // Only levels from 0.3 m below ground to 0.5 m above the top are considered, the
                // same range as the level dimension.
                if (nivel.ProjectElevation < zSuelo - 0.3 * Pies || nivel.ProjectElevation > zTope + 0.5 * Pies) continue;
                try
                {
                    // Levels that can already show are skipped. The others lose their scope box
                    // and get full extents, so they can show in this view.
                    if (nivel.CanBeVisibleInView(vista)) continue;

                    Parameter caja = nivel.get_Parameter(BuiltInParameter.DATUM_VOLUME_OF_INTEREST);
                    if (caja != null && !caja.IsReadOnly && caja.AsElementId() != ElementId.InvalidElementId)
                    {
                        caja.Set(ElementId.InvalidElementId);
                    }
                    nivel.Maximize3DExtents();
                    ajustados.Add(nivel.Id);
                }
                catch (Exception) { }
            }
            // One regeneration per call, and only when the shared set is not empty. The set may
            // have been filled by an earlier view.
            if (ajustados.Count > 0) doc.Regenerate();
        }

        /// <summary>
        /// Cuando dos niveles quedan a menos de 12 mm de papel, la burbuja del superior pasa al
        /// otro extremo para que no se solapen.
        /// </summary>
        internal static void NormalizeLevelBubbles(Document doc, View vista)
        {
            try
            {
                // Minimum gap in model feet: 12 mm of paper times the scale. At 1:100 that is 1.2
                // m, about 3.94 ft, so this must run after the scale is set.
                double minima = 12 * Mm * vista.Scale;
                List<Level> niveles = new FilteredElementCollector(doc, vista.Id).OfClass(typeof(Level)).Cast<Level>()
                    .OrderBy(l => l.Elevation)
                    .ToList();
                Level anterior = null;
                bool anteriorCambiado = false;
                foreach (Level nivel in niveles)
                {
                    // A level within the gap of the one below has its bubble flipped, unless the
                    // one below was itself flipped. With three close levels, the middle one flips
                    // and the top one keeps its side.
                    bool cambiar = anterior != null && !anteriorCambiado && nivel.Elevation - anterior.Elevation < minima;
                    if (cambiar)
                    {
                        try
                        {
                            DatumEnds? visible = nivel.IsBubbleVisibleInView(DatumEnds.End1, vista)
                                ? (DatumEnds?)DatumEnds.End1
                                : nivel.IsBubbleVisibleInView(DatumEnds.End0, vista) ? (DatumEnds?)DatumEnds.End0 : null;
                            // A level with no visible bubble, or with an error, is not counted as
                            // flipped, so the next close level may flip instead.
                            if (visible.HasValue)
                            {
                                nivel.ShowBubbleInView(visible.Value == DatumEnds.End1 ? DatumEnds.End0 : DatumEnds.End1, vista);
                                nivel.HideBubbleInView(visible.Value, vista);
                            }
                            else
                            {
                                cambiar = false;
                            }
                        }
                        catch (Exception)
                        {
                            cambiar = false;
                        }
                    }
                    anteriorCambiado = cambiar;
                    anterior = nivel;
                }
            }
            catch (Exception) { }
        }

        internal static void AddLevelDimension(Document doc, ViewSection seccion, List<Level> niveles, double zSuelo, double zTope, List<XYZ> vertices)
        {
            try
            {
                // Same height range as HideLevelsOutsideRange; at least two levels are needed to
                // dimension anything.
                List<Level> visibles = niveles
                    .Where(l => l.ProjectElevation >= zSuelo - 0.3 * Pies && l.ProjectElevation <= zTope + 0.5 * Pies)
                    .ToList();
                if (visibles.Count < 2) return;

                ReferenceArray referencias = new ReferenceArray();
                foreach (Level nivel in visibles)
                {
                    referencias.Append(nivel.GetPlaneReference());
                }

                Transform tr = seccion.CropBox.Transform;
                // The dimension line is vertical, 1.5 m left of the building's leftmost point in
                // the view, and runs from the lowest to the highest level in range.
                double x = vertices.Select(tr.Inverse.OfPoint).Min(p => p.X) - 1.5 * Pies;
                double yInicio = tr.Inverse.OfPoint(new XYZ(tr.Origin.X, tr.Origin.Y, visibles[0].ProjectElevation)).Y;
                double yFin = tr.Inverse.OfPoint(new XYZ(tr.Origin.X, tr.Origin.Y, visibles[visibles.Count - 1].ProjectElevation)).Y;
                Line linea = Line.CreateBound(tr.OfPoint(new XYZ(x, yInicio, 0)), tr.OfPoint(new XYZ(x, yFin, 0)));

                // Uses the dimension type from PlantasArquitecturaCommand when one comes back, and
                // the default type otherwise.
                DimensionType tipoCota = PlantasArquitecturaCommand.GetOrCreateDimensionType(doc);
                if (tipoCota != null)
                {
                    doc.Create.NewDimension(seccion, linea, referencias, tipoCota);
                }
                else
                {
                    doc.Create.NewDimension(seccion, linea, referencias);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Escala y disposición de las vistas en la lámina: la menor escala de la lista con la que
        /// todos los recortes caben en los recuadros.
        /// </summary>
        private static (int, (double, double, double, double)[]) Maquetar(List<ViewSection> vistas, int escalaFija)
        {
            int[] escalas = { 25, 50, 75, 100, 125, 150, 200, 250, 300, 400, 500 };

            // Uses the narrowest and lowest box of the layout, and returns the first scale in the
            // list at which every crop fits. If none fits, it returns 5000.
            int EscalaQueCabe((double X0, double Y0, double X1, double Y1)[] recuadros)
            {
                double anchoMm = recuadros.Min(r => r.X1 - r.X0);
                double altoMm = recuadros.Min(r => r.Y1 - r.Y0);
                foreach (int candidata in escalas)
                {
                    // Crop sizes in feet divided by the scale give paper feet, which are compared
                    // with box millimetres in feet. A 30 m (98.4 ft) crop at 1:100 needs 300 mm,
                    // more than the grid's 288 mm; at 1:125 it needs 240 mm and fits.
                    if (vistas.All(v => (v.CropBox.Max.X - v.CropBox.Min.X) / candidata <= anchoMm * Mm
                                        && (v.CropBox.Max.Y - v.CropBox.Min.Y) / candidata <= altoMm * Mm))
                    {
                        return candidata;
                    }
                }
                return escalas[escalas.Length - 1] * 10;
            }

            int enReja = EscalaQueCabe(Reja2x2);
            int enColumna = EscalaQueCabe(Columna);
            (double, double, double, double)[] elegidos = enColumna < enReja ? Columna : Reja2x2;
            // Automatic scale is the smaller of the two results, capped at 500. A fixed scale is
            // used as given.
            int escala = escalaFija <= 0 ? Math.Min(Math.Min(enReja, enColumna), escalas[escalas.Length - 1]) : escalaFija;
            if (escalaFija > 0)
            {
                elegidos = EscalaQueCabe(Columna) < EscalaQueCabe(Reja2x2) ? Columna : Reja2x2;
            }
            return (escala, elegidos);
        }

        private static ViewSheet CrearLamina(Document doc, List<(ViewSection Vista, string Rumbo)> vistas, int escala, (double, double, double, double)[] recuadros, List<string> apuntes, out bool reutilizada)
        {
            // The sheet is found or created with number 4, and its old contents are cleared before
            // drawing, so a reused sheet is redrawn from scratch.
            ViewSheet lamina = GetOrCreateSheet(doc, Resources.Messages.aL(), Resources.Messages.bAs(), Resources.Messages.BZo(), 4, apuntes, out reutilizada);
            LaminaVolumetria.ClearSheetContents(doc, lamina);

            LaminaVolumetria.SheetDrawer dibujo = new LaminaVolumetria.SheetDrawer(doc, lamina);
            // Frames and divider lines in sheet millimetres. The line at y 120 closes the
            // title-block cell at the bottom of the right strip.
            dibujo.DrawRectangle(MargenLamina, MargenLamina, 831, 584);
            dibujo.DrawRectangle(12, 12, 829, 582);
            dibujo.DrawLine(XCartela, 12, XCartela, 582);
            dibujo.DrawLine(XCartela, 120, 829, 120);

            string textoEscala = string.Concat(Resources.Messages.aqW(), escala.ToString(Resources.Messages.Xx(), CultureInfo.GetCultureInfo(Resources.Messages.aiR())));
            // One view per box, at most four. Each viewport is centred in its box, with
            // millimetres turned into feet.
            for (int i = 0; i < vistas.Count && i < recuadros.Length; i++)
            {
                (double, double, double, double) recuadro = recuadros[i];
                Viewport ventana = LaminaVolumetria.PlaceViewport(doc, lamina, vistas[i].Vista,
                    new XYZ((recuadro.Item1 + recuadro.Item3) / 2 * Mm, (recuadro.Item2 + recuadro.Item4) / 2 * Mm, 0));

                double x = recuadro.Item1 + 4;
                double y = recuadro.Item2 - MargenLamina;
                Outline contorno = ventana?.GetBoxOutline();
                if (contorno != null)
                {
                    // The label sits below the viewport's outline. It is kept no further left than
                    // the box edge and no lower than 10 mm under the box bottom.
                    x = Math.Max(recuadro.Item1, contorno.MinimumPoint.X / Mm) + 4;
                    y = Math.Max(recuadro.Item2 - MargenLamina, contorno.MinimumPoint.Y / Mm - 12);
                }

                // The label is a circled number, the heading on a rule, and the scale text under
                // the rule.
                dibujo.DrawCircle(x + 5, y, 5);
                dibujo.DrawText(x + 3.2, y + 2.4, (i + 1).ToString(CultureInfo.InvariantCulture), 4, true);
                dibujo.DrawText(x + 13, y + 5.5, vistas[i].Rumbo, 4.5, true);
                dibujo.DrawLine(x + 13, y - 1, x + 120, y - 1);
                dibujo.DrawText(x + 13, y - 2.5, textoEscala, 2.6, false);
            }

            // The notes column begins near the top of the right strip. The heading is followed by
            // five notes, each 5 mm lower than the one above.
            double xNotas = 628;
            double yNotas = 570;
            dibujo.DrawText(xNotas, yNotas, Resources.Messages.BZP(), 3.5, true);
            yNotas -= 9;
            foreach (string nota in new[] { Resources.Messages.bAT(), Resources.Messages.bAt(), Resources.Messages.bAU(), Resources.Messages.BZr(), Resources.Messages.bAu() })
            {
                dibujo.DrawText(xNotas, yNotas, nota, 2.5, false);
                yNotas -= 5;
            }

            // A note is added when fewer than four views reached the sheet.
            if (vistas.Count < 4) apuntes.Add(Resources.Messages.bAV());
            // Project name and address are passed through CleanProjectInfo, so a default value is
            // replaced before it reaches the title block.
            string titular = CleanProjectInfo(doc.ProjectInformation?.Name);
            string direccion = CleanProjectInfo(doc.ProjectInformation?.Address);
            LaminaVolumetria.DrawTitleBlock(dibujo, XCartela, 829, 12, 120, titular, Resources.Messages.bAs(), direccion,
                string.Concat(Resources.Messages.BZT(), escala.ToString(CultureInfo.InvariantCulture)), lamina.SheetNumber);
            return lamina;
        }

        internal static ViewSheet GetOrCreateSheet(Document doc, string clave, string nombre, string prefijo, int numero, List<string> apuntes, out bool existia)
        {
            // The preferred number is the prefix plus the number formatted with the resource
            // format.
            string primero = prefijo + numero.ToString(Resources.Messages.abl(), CultureInfo.InvariantCulture);
            List<ViewSheet> todas = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .Where(s => !s.IsPlaceholder)
                .ToList();
            // Sheets tagged with this key come first, with the one holding the preferred number
            // ahead and the rest sorted ordinally. The first one in this order is reused.
            List<ViewSheet> propias = todas
                .Where(s => LaminaVolumetria.IsMatchingSheet(s, clave, nombre, true))
                .OrderBy(s => s.SheetNumber == primero ? 0 : 1)
                .ThenBy(s => s.SheetNumber, StringComparer.Ordinal)
                .ToList();

            // Sheets with the same name but no matching tag are counted and reported, but never
            // reused or changed.
            int ajenas = todas.Count(s => s.Name == nombre) - propias.Count(s => s.Name == nombre);
            if (ajenas > 0)
            {
                apuntes.Add(string.Format(Resources.Messages.bAv(), ajenas, nombre));
            }
            // Extra matching sheets are reported by number and left in place.
            if (propias.Count > 1)
            {
                apuntes.Add(string.Format(Resources.Messages.bAW(), propias.Count - 1,
                    string.Join(Resources.Messages.gX(), propias.Skip(1).Select(s => s.SheetNumber))));
            }

            ViewSheet lamina = propias.FirstOrDefault();
            existia = lamina != null;
            if (lamina == null)
            {
                // A new sheet takes a free number starting from the preferred one. A note is added
                // if no free number was found, if the sheet got a different number, or if the free
                // number is not the preferred one.
                string libre = Tablas.NumeroLibre(doc, prefijo, numero);
                lamina = LaminaVolumetria.CreateSheet(doc, libre);
                lamina.Name = nombre;
                if (libre == null || lamina.SheetNumber != libre)
                {
                    apuntes.Add(Resources.Messages.bAw() + primero + Resources.Messages.iD() + prefijo + Resources.Messages.bAX() + nombre
                        + Resources.Messages.bAx() + lamina.SheetNumber + Resources.Messages.bAY());
                }
                else if (libre != primero)
                {
                    apuntes.Add(Resources.Messages.bAy() + primero + Resources.Messages.bAZ() + nombre + Resources.Messages.bAz() + libre + Resources.Messages.ge());
                }
            }
            // The tag is written on reused sheets too, so the next run finds this sheet again.
            LaminaVolumetria.StoreSheetTag(lamina, clave);
            return lamina;
        }

        /// <summary>
        /// Texto limpio del proyecto; vacío si es uno de los valores por defecto.
        /// </summary>
        internal static string CleanProjectInfo(string s)
        {
            // Null becomes the fallback text and is trimmed. Text matching one of six values,
            // ignoring case, is replaced with that fallback. Any other value comes back trimmed.
            s = (s ?? Resources.Messages.bu()).Trim();
            if (!new[]
                {
                    Resources.Messages.baA(), Resources.Messages.baa(), Resources.Messages.baB(),
                    Resources.Messages.bab(), Resources.Messages.baC(), Resources.Messages.bac(),
                }.Any(m => string.Equals(m, s, StringComparison.OrdinalIgnoreCase)))
            {
                return s;
            }
            return Resources.Messages.bu();
        }

        /// <summary>
        /// When copied templates bring type names the model already has, the model's own types are
        /// kept and no renamed duplicates are created.
        /// </summary>
        private sealed class DuplicateTypeHandler : IDuplicateTypeNamesHandler
        {
            public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args)
            {
                return DuplicateTypeAction.UseDestinationTypes;
            }
        }
    }
}
