/*
 * Builds the site location sheet: one dialog collects plot, zoning and project data, the plot
 * position is read from the Revit site or typed in, converted to UTM, and matched with lot
 * vertices taken from the largest property line or, failing that, from the first-floor slab
 * footprint. Floor slabs (and roofs on request) are grouped per level into unioned footprint
 * solids, which feed the area tables, the coloured plan regions and their legend. Inside one
 * transaction group the sheet and drafting view are created or reused, street data and a map image
 * are fetched if asked for, and the diagram is laid out, drawn and placed through a viewport. Any
 * exception inside the group rolls everything back. Warnings gather in one list passed to every
 * helper and are shown with the summary at the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Annotations;
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Geometry;
using MelteLor.Comun;
using MelteLor.Topografia;
using Messages = global::Resources.Messages;

namespace MelteLor.Ubicacion
{
    /// <summary>
    /// U-01 Ubicación y localización: datos del predio y de la obra, vértices del lindero en UTM,
    /// cuadros de áreas, normativo y de coordenadas, y el diagrama de localización con la vialidad
    /// descargada y, si se pide, una imagen del terreno, todo colocado en su hoja.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public partial class LaminaUbicacionCommand : ComandoSeguro
    {
        public const string Titulo = "Lámina de ubicación";
        public const string NumeroLamina = "U-01";
        internal const string ClaveLamina = "Ubicacion";
        public const string NombreLamina = "Ubicación y localización";
        public const string NombreVista = "MelteLor - Ubicación";
        public const string PrefijoImagen = "MelteLor_U01_";
        public const string TipoViewportSinTitulo = "MelteLor - Sin título";

        /// <summary>
        /// Square metres per square foot; Revit reports areas in square feet, and every area shown
        /// on the sheet is converted with this factor.
        /// </summary>
        private const double M2PorPie2 = 0.09290304;
        /// <summary>
        /// Metres per foot, for elevations, lengths and the feet-to-metre plan coordinates.
        /// </summary>
        private const double MPorPie = 0.3048;
        /// <summary>
        /// Millimetres per foot; paper layout works in millimetres and sheet or view coordinates in
        /// feet, so values cross between them through this factor.
        /// </summary>
        private const double MmPorPie = 304.8;
        private const string PrimerPisoAuto = "Automático (el nivel más bajo con pisos, sin sótanos)";

        /// <summary>
        /// Index 1 of this option means the plot coordinates are typed by hand (read back on the
        /// porManual line); index 0 uses the project site.
        /// </summary>
        private static readonly string[] OpcionesOrigen = { Messages.buJ(), Messages.buj() };
        /// <summary>
        /// Index 1 means the lot vertices are taken directly as shared coordinates; index 0 places
        /// the lot shape around the site's UTM point.
        /// </summary>
        private static readonly string[] OpcionesVertices = { Messages.buK(), Messages.buk() };
        /// <summary>
        /// The chosen index is clamped to 0..2 and cast to TipoObra, so the order here must match
        /// that enum.
        /// </summary>
        private static readonly string[] OpcionesObra = { Messages.apW(), Messages.apw(), Messages.apX() };
        /// <summary>
        /// Indexes 0 to 2 pick one of three paper sizes drawn by the add-in itself; index 3 means a
        /// title block family from the project.
        /// </summary>
        private static readonly string[] OpcionesFormato = { Messages.buL(), Messages.bul(), Messages.buM(), Messages.bum() };

        /// <summary>
        /// The dialog defaults to index 2 here, the scale value 500; any index read back is clamped
        /// into this array.
        /// </summary>
        private static readonly int[] EscalasUbicacion = { 200, 250, 500, 750, 1000 };
        /// <summary>
        /// Scales for the location scheme; the default is index 0.
        /// </summary>
        private static readonly int[] EscalasLocalizacion = { 5000, 10000 };

        /// <summary>
        /// Index 0 draws the location scheme as vectors; 1 requests a street map image and 2 a
        /// satellite image.
        /// </summary>
        private static readonly string[] OpcionesEsquema = { Messages.buN(), Messages.bun(), Messages.buO() };

        /// <summary>Patrones de relleno de las regiones de la planta, por índice de leyenda.</summary>
        private static readonly (double Angulo, double Espacio, bool Cruzado, byte R, byte G, byte B)[] Patrones =
        {
            (45, 2.0, false, 120, 120, 120), (-45, 1.2, false, 200, 0, 160), (0, 1.2, false, 0, 90, 200),
            (90, 1.2, false, 0, 150, 60), (0, 1.5, true, 220, 120, 0), (45, 1.5, true, 0, 150, 170),
            (30, 1.2, false, 120, 60, 200), (-30, 1.2, false, 160, 90, 40)
        };

        /// <summary>
        /// Checks the license first and cancels without a message when the command is not allowed;
        /// the public overload does the work and has no check of its own.
        /// </summary>
        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true))
                return Result.Cancelled;
            return Ejecutar(commandData.Application, ref message);
        }

        /// <summary>
        /// Runs the whole command: dialog, calculations, one transaction group for all model
        /// changes, then the summary report.
        /// </summary>
        public Result Ejecutar(UIApplication app, ref string message)
        {
            UIDocument uiDoc = app.ActiveUIDocument;
            // With no open document there is nothing to read or draw, so the command fails with a
            // message.
            if (uiDoc == null)
            {
                message = Messages.axC();
                return Result.Failed;
            }
            Document doc = uiDoc.Document;
            // Family documents are rejected before any dialog is shown.
            if (doc.IsFamilyDocument)
            {
                message = Messages.BGM();
                return Result.Failed;
            }

            SiteLocation sitio = doc.SiteLocation;
            // Revit keeps latitude and longitude in radians; they are turned into degrees for
            // display and for the coordinate helpers.
            double latProyecto = sitio.Latitude * 180.0 / Math.PI;
            double lonProyecto = sitio.Longitude * 180.0 / Math.PI;
            string lugarProyecto = string.IsNullOrWhiteSpace(sitio.PlaceName)
                ? Messages.bsv() : sitio.PlaceName;
            // Only changes the wording of the note shown in the location section.
            bool sitioDeRevit = UbicacionTerreno.EsCiudadDeRevit(sitio);
            // Decides the default origin option (0 inside the region, 1 otherwise) and, when the
            // site is used, whether to ask for confirmation.
            bool enLatam = LatLon.EnLatinoamerica(latProyecto, lonProyecto);
            string textoProyecto = lugarProyecto +
                Messages.IJ() + latProyecto.ToString(Messages.apl(), Formato.Cultura) + Messages.gX() +
                lonProyecto.ToString(Messages.apl(), Formato.Cultura) + Messages.Sc();

            // Levels are sorted by elevation, and this order is reused for the first-floor options
            // and for the roof-level search.
            List<Level> niveles = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(n => n.ProjectElevation).ToList();
            List<PropertyLine> tramos = new FilteredElementCollector(doc).OfClass(typeof(PropertyLine))
                .Cast<PropertyLine>().ToList();
            // Only title block types are checked; without any, the title block picker is never
            // added and format 3 later falls back to an own frame.
            bool hayCajetin = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsElementType().Any();
            string proyectoNombre = doc.ProjectInformation?.Name ?? Messages.bu();

            // Each field's first argument is also the key passed later to LeerCadena, LeerOpcion,
            // LeerSiNo, LeerNumero or LeerTipo, so the keys used in both places must stay
            // identical.
            Formulario dlg = new Formulario(Messages.bsW(), Messages.bsw())
            {
                Ancho = 640,
                BotonAceptar = Messages.bsX()
            };
            dlg.Seccion(Messages.bsx());
            dlg.Nota(enLatam
                ? Messages.bsZ() + textoProyecto + Messages.ge() +
                  (sitioDeRevit
                      ? Messages.bsz()
                      : Messages.bu())
                : Messages.bsY() + textoProyecto + Messages.bsy());
            // The default selects the project site when it lies in the region and manual entry
            // otherwise.
            dlg.Opcion(Messages.bTA(), Messages.bTa(), OpcionesOrigen, enLatam ? 0 : 1, true);
            dlg.Cadena(Messages.bpt(), Messages.bTB(), Messages.bu(), true);
            dlg.SiNo(Messages.bTb(), Messages.bTC(), true);
            // The typed coordinates and the option to write them to the site are shown only while
            // the origin option is at index 1.
            dlg.MostrarSi(Messages.bpt(), Messages.bTA(), new[] { 1 });
            dlg.MostrarSi(Messages.bTb(), Messages.bTA(), new[] { 1 });

            dlg.Seccion(Messages.bTc());
            dlg.Cadena(Messages.bTD(), Messages.bTd(), Messages.bu(), true);
            dlg.Cadena(Messages.bTE(), Messages.bTe(), Messages.bu(), true);
            dlg.Cadena(Messages.bTF(), Messages.bTf(), Messages.bu(), true);
            dlg.Cadena(Messages.bTG(), Messages.bTg(), Messages.bu(), true);
            dlg.Cadena(Messages.bTH(), Messages.bTh(), Messages.bu(), true);
            dlg.Cadena(Messages.bTI(), Messages.bTi(), Messages.bu(), true);
            dlg.Cadena(Messages.bTJ(), Messages.bTj(), Messages.bu(), true);
            dlg.Cadena(Messages.BkB(), Messages.aQQ(), Messages.bu(), true);
            dlg.Cadena(Messages.bTK(), Messages.bTk(), Messages.bu(), true);
            dlg.Cadena(Messages.bgy(), Messages.bHD(), Messages.bu(), true);

            dlg.Seccion(Messages.Br());
            // Tells the user how many property lines were found, or that none exist and the area
            // will come from elsewhere.
            dlg.Nota(tramos.Count > 0
                ? string.Format(Messages.bTl(), tramos.Count)
                : Messages.bTL());
            // A value of 0 here means no area was typed; the area is then taken from the property
            // line or from the first-floor footprint.
            dlg.Numero(Messages.bTM(), Messages.bTm(), 0, Messages.asj());
            dlg.Opcion(Messages.bTN(), Messages.bTn(), OpcionesVertices, 0, true);

            dlg.Seccion(Messages.bPT());
            // Index 0 stands for the automatic first floor; the level names follow in elevation
            // order, so option i is level i-1.
            List<string> opcionesPrimero = new List<string>
            {
                Messages.bTO()
            };
            opcionesPrimero.AddRange(niveles.Select(n => n.Name));
            dlg.Opcion(Messages.bTo(), Messages.bTP(), opcionesPrimero, 0, true);
            dlg.Opcion(Messages.bTp(), Messages.bTQ(), OpcionesObra, 0, true);
            dlg.Cadena(Messages.bIH(), Messages.bTq(), Messages.bu(), true);
            dlg.Cadena(Messages.bTR(), Messages.bTr(), Messages.bu(), true);
            dlg.MasOpciones(Messages.bTS());
            // A comma or semicolon separated list of type-name fragments; slabs and roofs whose
            // type name contains any of them are left out.
            dlg.Cadena(Messages.bTs(), Messages.bTT(), Messages.bTt(), true);
            // Level-name fragments to exclude; the same default key Messages.bTV() is reused later
            // to look for the roof level by name.
            dlg.Cadena(Messages.bTU(), Messages.bTu(), Messages.bTV(), true);
            // Roofs are added to the per-level footprints only when this is set; it defaults to
            // off.
            dlg.SiNo(Messages.bPV(), Messages.bTv(), false);

            dlg.Nota(Messages.bTW());
            dlg.Seccion(Messages.bTw());
            dlg.Nota(Messages.bTX());
            dlg.Cadena(Messages.bTx(), Messages.bTd(), Messages.bu(), true);
            dlg.Cadena(Messages.bTY(), Messages.bTy(), Messages.bu(), true);
            dlg.Cadena(Messages.bTZ(), Messages.bTz(), Messages.bu(), true);
            dlg.Cadena(Messages.btA(), Messages.bta(), Messages.bu(), true);
            dlg.Cadena(Messages.btB(), Messages.bHn(), Messages.bu(), true);
            dlg.Cadena(Messages.btb(), Messages.btC(), Messages.bu(), true);
            dlg.Cadena(Messages.btc(), Messages.btD(), Messages.bu(), true);
            dlg.Cadena(Messages.btd(), Messages.btE(), Messages.bu(), true);
            dlg.Cadena(Messages.bte(), Messages.btF(), Messages.bu(), true);
            dlg.Cadena(Messages.btf(), Messages.btG(), Messages.bu(), true);

            dlg.Seccion(Messages.btg());
            dlg.Nota(Messages.btH());
            dlg.Cadena(Messages.bth(), Messages.bTd(), Messages.bu(), true);
            dlg.Cadena(Messages.btI(), Messages.bTy(), Messages.bu(), true);
            dlg.Cadena(Messages.bti(), Messages.bTz(), Messages.bu(), true);
            dlg.Cadena(Messages.btJ(), Messages.bta(), Messages.bu(), true);
            dlg.Cadena(Messages.btj(), Messages.btK(), Messages.bu(), true);
            dlg.Cadena(Messages.btk(), Messages.btF(), Messages.bu(), true);
            dlg.Cadena(Messages.btL(), Messages.btG(), Messages.bu(), true);
            dlg.Cadena(Messages.btl(), Messages.btM(), Messages.bu(), true);

            dlg.Seccion(Messages.btm());
            dlg.Opcion(Messages.bcX(), Messages.bcx(), OpcionesFormato, 0, true);
            // The picker lists only types in the title block category and is shown only when the
            // format option is at index 3.
            if (hayCajetin)
                dlg.Tipo<FamilySymbol>(Messages.baQ(), Messages.btN(), doc,
                    s => s.Category != null && s.Category.Id.Value == (long)BuiltInCategory.OST_TitleBlocks, null);
            if (hayCajetin)
                dlg.MostrarSi(Messages.baQ(), Messages.bcX(), new[] { 3 });
            dlg.Cadena(Messages.BHk(), Messages.yF(), proyectoNombre, true);
            dlg.Cadena(Messages.btn(), Messages.btO(), Messages.bu(), true);
            // The date defaults to today, formatted with the invariant culture so the text does
            // not depend on the machine's locale.
            dlg.Cadena(Messages.Xg(), Messages.aCw(),
                DateTime.Today.ToString(Messages.aRd(), CultureInfo.InvariantCulture), true);

            // Scale options are built from the integer arrays, so the option index read back maps
            // straight into EscalasUbicacion or EscalasLocalizacion.
            dlg.Opcion(Messages.bto(), Messages.btP(), EscalasUbicacion.Select(e => Messages.BZT() + e).ToList(), 2, true);
            dlg.Opcion(Messages.btp(), Messages.btQ(), EscalasLocalizacion.Select(e => Messages.BZT() + e).ToList(), 0, true);
            dlg.MasOpciones(Messages.bAE());
            dlg.Opcion(Messages.btq(), Messages.btR(), OpcionesEsquema, 0, true);
            // Controls whether street data is downloaded; when off, only a warning is recorded.
            dlg.SiNo(Messages.aQG(), Messages.btr(), true);
            // Controls whether a coordinates table is built at all.
            dlg.SiNo(Messages.btS(), Messages.bts(), true);

            // A cancelled dialog returns before any transaction, leaving the model untouched.
            if (!dlg.Mostrar(app))
                return Result.Cancelled;

            // ---- Lectura del diálogo y coordenadas del predio ----
            var avisos = new List<string>();
            // Manual entry is option index 1; the same flag later decides whether the site itself
            // may be rewritten.
            bool porManual = dlg.LeerOpcion(Messages.bTA()) == 1;
            double lat, lon;
            if (porManual)
            {
                // Text that cannot be parsed stops the command with the parser's own error text.
                if (!LatLon.TryLeer(dlg.LeerCadena(Messages.bpt()), out lat, out lon, out string errorCoord))
                {
                    Aviso.Mostrar(Messages.bsW(), errorCoord);
                    return Result.Cancelled;
                }
                // Manual coordinates outside the region are accepted; they only add a warning.
                if (!LatLon.EnLatinoamerica(lat, lon))
                    avisos.Add(Messages.btT());
            }
            else
            {
                lat = latProyecto;
                lon = lonProyecto;
                // Using a site outside the region needs confirmation, because the rest of the
                // command assumes a plot in the region.
                if (!enLatam)
                {
                    // Un sitio fuera de Latinoamérica se advierte y se ofrece abandonar; si se sigue,
                    // queda anotado en los avisos.
                    bool seSigue;
                    // In test mode no dialog appears; the answer is taken as no, so the run is
                    // logged and then cancelled.
                    if (ModoPrueba.Activo)
                    {
                        seSigue = false;
                        ModoPrueba.Registrar(Messages.btt() + textoProyecto + Messages.btU());
                    }
                    else
                    {
                        seSigue = new TaskDialog(Messages.bsW())
                        {
                            MainInstruction = Messages.btu(),
                            MainContent = Messages.btV() + textoProyecto + Messages.btv(),
                            CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                            DefaultButton = TaskDialogResult.No
                        }.Show() == TaskDialogResult.Yes;
                    }
                    if (!seSigue)
                        return Result.Cancelled;
                    avisos.Add(Messages.btW() + textoProyecto + Messages.GS());
                }
            }

            PuntoUtm utmPredio;
            try
            {
                // The UTM conversion signals an unusable position with
                // ArgumentOutOfRangeException; its message is shown and the command cancels.
                utmPredio = Utm.DesdeLatLon(lat, lon);
            }
            catch (ArgumentOutOfRangeException ex)
            {
                Aviso.Mostrar(Messages.bsW(), ex.Message);
                return Result.Cancelled;
            }
            // The option index is clamped into the table, so -1 gives 200 and an index of 7 gives
            // 1000.
            int escalaU = EscalasUbicacion[Math.Max(0, Math.Min(EscalasUbicacion.Length - 1, dlg.LeerOpcion(Messages.bto())))];
            int escalaL = EscalasLocalizacion[Math.Max(0, Math.Min(EscalasLocalizacion.Length - 1, dlg.LeerOpcion(Messages.btp())))];
            // Only the lower bound is clamped; values 0 to 2 index the three own paper names and 3
            // means a project title block.
            int formato = Math.Max(0, dlg.LeerOpcion(Messages.bcX()));
            // Formats 0 to 2 mean the add-in draws its own frame; only format 3 uses a title block
            // family.
            bool cajetinPropio = formato < 3;
            FamilySymbol cajetinElegido =
                !cajetinPropio && hayCajetin ? dlg.LeerTipo<FamilySymbol>(Messages.baQ()) : null;
            // Format 3 with no title block available falls back to own frame and format 0, so the
            // paper lookup later always gets a valid index.
            if (!cajetinPropio && cajetinElegido == null)
            {
                cajetinPropio = true;
                formato = 0;
                avisos.Add(Messages.btw());
            }
            int esquema = Math.Max(0, dlg.LeerOpcion(Messages.btq()));
            // For example "Tipo A; Tipo B,," becomes ["Tipo A", "Tipo B"]; an empty field gives an
            // empty array, which excludes nothing.
            string[] tiposExcluidos = Partir(dlg.LeerCadena(Messages.bTs()));
            string[] nivelesExcluidos = Partir(dlg.LeerCadena(Messages.bTU()));
            // Per-level footprints of slabs (and roofs if asked); a model with no usable level
            // still continues, only with a warning.
            LayoutData envolvente = CalcularEnvolvente(doc, dlg.LeerSiNo(Messages.bPV()), tiposExcluidos, nivelesExcluidos, avisos);
            if (envolvente.Niveles.Count == 0)
                avisos.Add(Messages.btX());

            // Index 0 (automatic) or an out-of-range index gives an empty name, which means the
            // first floor is chosen automatically.
            int iPrimero = dlg.LeerOpcion(Messages.bTo());
            string primerElegido = iPrimero > 0 && iPrimero < opcionesPrimero.Count
                ? opcionesPrimero[iPrimero] : Messages.bu();
            // A level whose name contains the default excluded-level text wins, the lowest one if
            // several match; only otherwise is the heuristic NivelAzotea consulted.
            Level nivelAzotea = niveles.Where(n => Coincide(n.Name, new[] { Messages.bTV() }))
                .OrderBy(n => n.ProjectElevation).FirstOrDefault()
                ?? NivelAzotea(doc, niveles, avisos);
            // Roof elevation in metres, or null when no roof level was found.
            double? elevAzotea = nivelAzotea == null ? (double?)null : nivelAzotea.ProjectElevation * MPorPie;

            // The transform takes internal coordinates to shared ones; its X basis shows how far
            // internal X is turned, so BasisX = (0, 1, 0) gives π/2.
            Transform compartido = UbicacionTerreno.InternoACompartido(doc);
            double rotPlanta = Math.Atan2(compartido.BasisX.Y, compartido.BasisX.X);

            // Picks the property line with the largest area, or null when the project has none.
            PropertyLine tramo = ElegirTramo(tramos, avisos);
            List<XYZ> verticesIn = new List<XYZ>(), mallaIn = new List<XYZ>();
            List<double> longitudesTramo = new List<double>();
            bool loteVerificado = false;
            double areaDialogo = dlg.LeerNumero(Messages.bTM());
            double areaCuadro;
            string origenArea;
            double? perimetro = null;
            // A readable property line with a positive area makes the lot verified; its side
            // lengths give the perimeter in metres.
            if (tramo != null && LeerTramo(tramo, verticesIn, longitudesTramo, mallaIn, out double areaCara))
            {
                loteVerificado = true;
                perimetro = longitudesTramo.Sum();
                // A typed area takes precedence over the measured one, but is compared to it
                // first.
                if (areaDialogo > 0)
                {
                    areaCuadro = areaDialogo;
                    origenArea = Messages.btx();
                    // The tolerance is the larger of 0.5 m² and 1 % of the measured area: with 300
                    // m² measured the limit is 3 m², so 305 warns and 302 does not.
                    if (Math.Abs(areaDialogo - areaCara) > Math.Max(0.5, areaCara * 0.01))
                        avisos.Add(Messages.btY() + Formato.Area(areaDialogo) +
                                   Messages.bty() + Formato.Area(areaCara) + Messages.btZ());
                }
                else
                {
                    areaCuadro = areaCara;
                    origenArea = Messages.btz();
                }
            }
            else
            {
                // A property line existed but could not be read; this is noted before falling back
                // to the floor footprint.
                if (tramo != null)
                    avisos.Add(Messages.bUA());
                // Without a usable property line the lot outline becomes the largest outline of
                // the first floor's footprint, in internal feet.
                List<XYZ> huellaPlanta = HuellaPrimero(envolvente, primerElegido);
                verticesIn = huellaPlanta;
                if (areaDialogo > 0)
                {
                    areaCuadro = areaDialogo;
                    origenArea = Messages.bUa();
                }
                else
                {
                    // Points are scaled to metres before Lindero.Area, so the result is in m²;
                    // fewer than three points leave the area at 0.
                    areaCuadro = huellaPlanta.Count >= 3
                        ? Lindero.Area(huellaPlanta.Select(v => new Point2D(v.X * MPorPie, v.Y * MPorPie)).ToList())
                        : 0;
                    origenArea = Messages.bUB();
                    avisos.Add(Messages.bUb());
                }
                avisos.Add(Messages.bUC());
            }

            // The tessellated mesh follows arcs more closely than the corner list, so it is
            // preferred for the centre when it has at least three points.
            List<XYZ> verticesProyecto = mallaIn.Count >= 3 ? mallaIn : verticesIn;
            XYZ centroInterno = XYZ.Zero;
            if (verticesProyecto.Count >= 3)
            {
                // The centre stays in internal feet and is the origin of the plan drawing and of
                // the region coordinates.
                Point2D c = Lindero.Centroide(verticesProyecto.Select(v => new Point2D(v.X, v.Y)).ToList());
                centroInterno = new XYZ(c.X, c.Y, 0);
            }
            else
                avisos.Add(Messages.bUc());

            // Lot vertices in shared coordinates, converted from feet to metres.
            List<Point2D> loteProyecto = verticesIn.Select(v => compartido.OfPoint(v))
                .Select(v => new Point2D(v.X * MPorPie, v.Y * MPorPie)).ToList();

            bool porCoordenadas = dlg.LeerOpcion(Messages.bTN()) == 1;
            PuntoUtm refUtm = utmPredio;
            List<Point2D> vertices = new List<Point2D>();
            if (loteProyecto.Count >= 3)
            {
                // In this mode shared coordinates are taken as UTM metres; the reference point is
                // the lot centre, with zone and hemisphere taken from the site.
                if (porCoordenadas)
                {
                    vertices = loteProyecto;
                    XYZ refCompartido = compartido.OfPoint(centroInterno);
                    refUtm = new PuntoUtm(refCompartido.X * MPorPie, refCompartido.Y * MPorPie,
                        utmPredio.Zona, utmPredio.Sur);
                    // Distance from the centre to the site point: a centre at E 500150, N 8600100
                    // against a site at E 500000, N 8600000 is about 180 m, below the 200 m limit,
                    // so no warning.
                    double distancia = Math.Sqrt(Math.Pow(refUtm.Este - utmPredio.Este, 2) +
                                                 Math.Pow(refUtm.Norte - utmPredio.Norte, 2));
                    // Without shared coordinates set up the shared values are not meaningful, so
                    // that warning replaces the distance check.
                    if (!UbicacionTerreno.TieneCoordenadasCompartidas(doc))
                        avisos.Add(Messages.bUD());
                    else if (distancia > 200)
                        avisos.Add(Messages.bUd() + distancia.ToString(Messages.Xx(), Formato.Cultura) +
                                   Messages.bUE());
                }
                else
                {
                    // Otherwise the lot shape, in shared metres, is handed to
                    // Lindero.UtmDesdeCentro with the site's UTM point to obtain the vertices.
                    vertices = Lindero.UtmDesdeCentro(utmPredio, loteProyecto);
                }
            }

            double latPredio, lonPredio;
            // The map and street data are centred on the site coordinates, or in coordinate mode
            // on the inverse projection of the reference UTM point.
            if (!porCoordenadas)
            {
                latPredio = lat;
                lonPredio = lon;
            }
            else
            {
                (latPredio, lonPredio) = UtmInversa.ALatLon(refUtm);
            }
            // The lot relative to the reference point, in metres east and north, as the map image
            // expects.
            List<Point2D> loteParaMapa = vertices.Select(v => new Point2D(v.X - refUtm.Este, v.Y - refUtm.Norte)).ToList();

            var norm = new Normativa
            {
                Zonificacion = dlg.LeerCadena(Messages.bTx()),
                Estructuracion = dlg.LeerCadena(Messages.bTY()),
                Usos = dlg.LeerCadena(Messages.bTZ()),
                Densidad = dlg.LeerCadena(Messages.btA()),
                Coeficiente = dlg.LeerCadena(Messages.btB()),
                AreaLibre = dlg.LeerCadena(Messages.btb()),
                Altura = dlg.LeerCadena(Messages.btc()),
                Retiro = dlg.LeerCadena(Messages.btd()),
                Alineamiento = dlg.LeerCadena(Messages.bte()),
                Estacionamiento = dlg.LeerCadena(Messages.btf()),
                ZonificacionProyecto = dlg.LeerCadena(Messages.bth()),
                EstructuracionProyecto = dlg.LeerCadena(Messages.btI()),
                UsosProyecto = dlg.LeerCadena(Messages.bti()),
                DensidadProyecto = dlg.LeerCadena(Messages.btJ()),
                RetiroProyecto = dlg.LeerCadena(Messages.btj()),
                AlineamientoProyecto = dlg.LeerCadena(Messages.btk()),
                EstacionamientoProyecto = dlg.LeerCadena(Messages.btL())
            };
            // When a number can be read from the maximum height field it overrides the height
            // estimated from the model.
            double? altMax = ValorNormativo.Numero0(dlg.LeerCadena(Messages.btl()));

            // Per-level rows in metres and m², as the area table expects.
            List<NivelArea> nivelesArea = envolvente.Niveles.Select(fila => new NivelArea(fila.Nivel.Name,
                fila.Nivel.ProjectElevation * MPorPie, fila.Area * M2PorPie2)).ToList();

            // A chosen first floor that no longer has an area row falls back to the automatic
            // choice.
            NivelArea primero = !string.IsNullOrEmpty(primerElegido)
                ? nivelesArea.FirstOrDefault(n => n.Nombre == primerElegido) ?? CuadroAreas.PrimerPisoAutomatico(nivelesArea)
                : CuadroAreas.PrimerPisoAutomatico(nivelesArea);
            // The estimated height runs from the first floor to the highest top of any counted
            // slab or roof: a top at 40 ft over a first floor at 0 gives 12.192 m.
            double? alturaEstimada = null;
            if (primero != null && envolvente.CotaMaxima.HasValue)
            {
                Level nivelPrimero = envolvente.Niveles.FirstOrDefault(f => f.Nivel.Name == primero.Nombre)?.Nivel;
                if (nivelPrimero != null)
                    alturaEstimada = (envolvente.CotaMaxima.Value - nivelPrimero.ProjectElevation) * MPorPie;
            }
            var datos = new DatosProyecto
            {
                Altura = altMax ?? alturaEstimada,
                AlturaEstimada = !altMax.HasValue && alturaEstimada.HasValue,
                RetiroFrontal = ValorNormativo.Numero0(norm.RetiroProyecto)
            };
            ResultadoAreas areas = CuadroAreas.Calcular(nivelesArea, areaCuadro, primerElegido, norm.Parametros(), datos, elevAzotea);
            // Warnings from the area calculation join the shared list in the order they were
            // produced.
            avisos.AddRange(areas.Avisos);
            if (areas.AlturaEstimada)
                avisos.Add(Messages.bUe());

            // The index is clamped to 0..2 before the cast so it always names a TipoObra value.
            TipoObra tipoObra = (TipoObra)Math.Max(0, Math.Min(2, dlg.LeerOpcion(Messages.bTp())));
            CuadroDeclarado declarativo = CuadrosU01.Areas(areas, tipoObra,
                ValorNormativo.Numero0(dlg.LeerCadena(Messages.bIH())),
                ValorNormativo.Numero0(dlg.LeerCadena(Messages.bTR())),
                perimetro);
            (List<RegionPlano> regiones, List<(int Nivel, string Piso)> leyenda) =
                RegionesPlanta(envolvente, areas, mallaIn,
                    g => new Point2D((g.X - centroInterno.X) * MPorPie, (g.Y - centroInterno.Y) * MPorPie), avisos);
            // The lot outline is drawn only when it came from a verified property line; a
            // footprint fallback is not shown as a lot.
            List<Point2D> lotePlano = loteVerificado
                ? mallaIn.Select(g => new Point2D((g.X - centroInterno.X) * MPorPie, (g.Y - centroInterno.Y) * MPorPie)).ToList()
                : new List<Point2D>();
            Tabla cuadroCoord = null;
            if (dlg.LeerSiNo(Messages.btS()))
            {
                string texto = porCoordenadas
                    ? Messages.bUf()
                    : Messages.bUF();
                // A verified lot with at least three vertices gets a per-vertex table with side
                // lengths; otherwise a single-point table of the reference position is built.
                cuadroCoord = loteVerificado && vertices.Count >= 3
                    ? CuadrosLamina.CoordenadasVertices(Lindero.Cuadro(vertices, longitudesTramo),
                        refUtm.ZonaTexto, areaCuadro, texto)
                    : CuadrosLamina.CoordenadasPunto(refUtm, latPredio, lonPredio,
                        porManual ? Messages.bUg() : Messages.bUG());
            }

            bool osmLeido = false;
            int elementosOsm = 0;
            ResultadoMapa imagen = null;
            ViewSheet hoja;
            bool hojaExistente;
            Diagrama diagrama;
            // Every model change below belongs to this group; Assimilate turns it into one undo
            // step, and the catch rolls all of it back.
            using (var tg = new TransactionGroup(doc, Messages.bUH()))
            {
                tg.Start();
                try
                {
                    ViewDrafting vista;
                    double ancho, alto;
                    (double, double, double, double)? papel;
                    XYZ origenHoja;
                    // The first transaction writes the site, sheet and view and is committed
                    // before the layout, so the title block placed by Hoja is in the model when
                    // AreaUtil reads its bounding box.
                    using (var tx = new Transaction(doc, Messages.bsW()))
                    {
                        tx.Start();
                        // Installs SinAvisos as the failure preprocessor for this transaction.
                        ConfigurarAvisos(tx);
                        // The project site is rewritten only for manual coordinates and only when
                        // the user asked for it; degrees go back to radians.
                        if (porManual && dlg.LeerSiNo(Messages.bTb()))
                        {
                            sitio.Latitude = lat * Math.PI / 180.0;
                            sitio.Longitude = lon * Math.PI / 180.0;
                            try
                            {
                                // A time zone that cannot be calculated leaves the site's current
                                // one in place.
                                sitio.TimeZone = SunAndShadowSettings.CalculateTimeZone(
                                    sitio.Latitude, sitio.Longitude);
                            }
                            catch
                            {
                                // Si no se puede calcular el huso horario, el sitio conserva el suyo.
                            }
                        }
                        hoja = Hoja(doc, cajetinPropio ? null : cajetinElegido, cajetinPropio, out hojaExistente, avisos);
                        vista = Vista(doc, escalaU);
                        tx.Commit();
                    }

                    papel = null;
                    // With an own frame the drawable area is the paper minus the left margin, the
                    // right margin and two margins vertically; for paper 600×400 with left 30 and
                    // margin 10 this gives 560×380 and an origin at (30, 390) mm, the top-left
                    // corner in sheet feet.
                    if (cajetinPropio)
                    {
                        (double largo, double corto, double margenIzquierdo, double margen) =
                            FormatoU01.Papel(new[] { Messages.aQS(), Messages.aQs(), Messages.bfv() }[formato]);
                        ancho = largo - margenIzquierdo - margen;
                        alto = corto - 2 * margen;
                        papel = (margenIzquierdo, margen, margen, margen);
                        origenHoja = new XYZ(margenIzquierdo / MmPorPie, (corto - margen) / MmPorPie, 0);
                    }
                    else
                    {
                        (double minX, double minY, double maxX, double maxY) = AreaUtil(doc, hoja);
                        ancho = (maxX - minX) * MmPorPie;
                        alto = (maxY - minY) * MmPorPie;
                        origenHoja = new XYZ(minX, maxY, 0);
                    }
                    // The available width and height in millimetres are passed to
                    // FormatoU01.Distribuir, whose result gives the plan and scheme boxes used
                    // below.
                    Distribucion d = FormatoU01.Distribuir(ancho, alto);

                    List<ElementoPlano> elementosPlano = null;
                    if (dlg.LeerSiNo(Messages.aQG()))
                    {
                        // Ground radius in metres: half the diagonal of the plan box in paper mm,
                        // times the scale over 1000, plus 15 %; a 300×200 mm plan at 1:500 gives
                        // 180.3 × 0.5 × 1.15 ≈ 103.7 m.
                        double radioPlano = Math.Sqrt(Math.Pow(d.Plano.Ancho, 2) + Math.Pow(d.Plano.Alto, 2)) / 2 * escalaU / 1000.0 * 1.15;
                        // A vector scheme needs data for its own wider area at the location scale
                        // with a 10 % margin; with an image scheme the plan radius suffices.
                        double radioEsquema = esquema == 0
                            ? Math.Sqrt(Math.Pow(d.Esquema.Ancho, 2) + Math.Pow(d.Esquema.Alto, 2)) / 2 * escalaL / 1000.0 * 1.1
                            : radioPlano;
                        // The query receives a box for the larger radius and one for the plan
                        // radius.
                        string consulta = Osm.Consulta(Osm.Caja(latPredio, lonPredio, Math.Max(radioPlano, radioEsquema)),
                            Osm.Caja(latPredio, lonPredio, radioPlano));
                        try
                        {
                            // A 45 second download; only InvalidOperationException and
                            // JsonException are caught here, so any other error reaches the outer
                            // catch and rolls the group back.
                            List<ElementoOsm> elementos = Osm.Leer(DescargaOsm.Descargar(consulta, TimeSpan.FromSeconds(45)));
                            elementosOsm = elementos.Count;
                            elementosPlano = Osm.Proyectar(elementos, new ProyeccionPlano(refUtm, rotPlanta));
                            osmLeido = true;
                        }
                        catch (Exception ex) when (ex is InvalidOperationException || ex is System.Text.Json.JsonException)
                        {
                            avisos.Add(Messages.bUh() + ex.Message + Messages.bUI());
                        }
                    }
                    else
                        avisos.Add(Messages.bUi());

                    if (esquema > 0)
                    {
                        // The box is inflated by -2.5 mm before its size is used for the image
                        // request.
                        Caja marco = d.Esquema.Inflar(-2.5);
                        try
                        {
                            // Any failure is stored as a ResultadoMapa with only Error set, so the
                            // checks below run the same way for thrown and returned errors.
                            imagen = ImagenMapa.Generar(new[]
                            {
                                new PedidoMapa
                                {
                                    Nombre = Messages.bUJ(),
                                    Latitud = latPredio,
                                    Longitud = lonPredio,
                                    AnchoMm = marco.Ancho,
                                    AltoMm = marco.Alto,
                                    Escala = escalaL,
                                    ZoomPreferido = 15,
                                    ZoomMinimo = 10,
                                    ZoomMaximo = 17,
                                    Lindero = loteParaMapa
                                }
                            }, esquema == 1 ? ProveedorMapa.OpenStreetMap : ProveedorMapa.Satelital, TimeSpan.FromSeconds(40))[0];
                        }
                        catch (Exception ex)
                        {
                            imagen = new ResultadoMapa { Error = ex.Message };
                        }
                        // No file path means no image; a path with missing tiles still gives an
                        // image, with a warning counting the tiles that failed.
                        if (imagen.Ruta == null)
                            avisos.Add(Messages.bUj() + (imagen.Error ?? Messages.bUK()) + Messages.GS());
                        else if (imagen.Faltantes > 0)
                            avisos.Add(string.Format(Messages.bUk(), imagen.Faltantes, imagen.Tiles));
                    }

                    // All tables, plan data, street elements and the title block data are passed
                    // in one EntradaU01; the resulting diagram carries its primitives, map holes,
                    // outline and warnings.
                    diagrama = FormatoU01.Armar(new EntradaU01
                    {
                        Ancho = ancho,
                        Alto = alto,
                        Papel = papel,
                        CajetinPropio = cajetinPropio,
                        EscalaUbicacion = escalaU,
                        EscalaLocalizacion = escalaL,
                        Lote = lotePlano,
                        Regiones = regiones,
                        Leyenda = leyenda,
                        Norte = new ProyeccionPlano(refUtm, rotPlanta).Norte,
                        Osm = elementosPlano,
                        Esquema = esquema == 0 ? ModoEsquema.Lineas : ModoEsquema.Imagen,
                        Datos = new DatosPredio
                        {
                            Zonificacion = dlg.LeerCadena(Messages.bTD()),
                            Sector = dlg.LeerCadena(Messages.bTE()),
                            Departamento = dlg.LeerCadena(Messages.bTF()),
                            Provincia = dlg.LeerCadena(Messages.bTG()),
                            Distrito = dlg.LeerCadena(Messages.bTH()),
                            Urbanizacion = dlg.LeerCadena(Messages.bTI()),
                            Manzana = dlg.LeerCadena(Messages.bTJ()),
                            Lote = dlg.LeerCadena(Messages.BkB()),
                            SubLote = dlg.LeerCadena(Messages.bTK()),
                            Propietario = dlg.LeerCadena(Messages.bgy())
                        },
                        Normativo = CuadrosU01.Normativo(norm, areas),
                        Areas = declarativo,
                        Cajetin = new DatosCajetin
                        {
                            Proyecto = dlg.LeerCadena(Messages.BHk()),
                            Fecha = dlg.LeerCadena(Messages.Xg()),
                            Propietario = dlg.LeerCadena(Messages.bgy()),
                            Proyectista = dlg.LeerCadena(Messages.btn())
                        },
                        Coordenadas = cuadroCoord
                    });
                    avisos.AddRange(diagrama.Avisos);

                    // The second transaction clears and redraws the view, fills the map holes and
                    // places the viewport.
                    using (var tx = new Transaction(doc, Messages.bUL()))
                    {
                        tx.Start();
                        ConfigurarAvisos(tx);
                        // ViewPruner.BackupIfChanged is called with the view and the warning list before the
                        // view is cleared.
                        ViewPruner.BackupIfChanged(doc, vista, avisos);
                        // Elements from an earlier run are removed first, so running the command
                        // again does not stack drawings.
                        LimpiarVista(doc, vista);
                        var dibujante = new Dibujante(doc, vista, escalaU);
                        dibujante.Dibujar(diagrama, avisos);
                        foreach (HuecoMapa hueco in diagrama.Mapas)
                        {
                            string textoHueco = Messages.bUl();
                            // A hole gets the image when one exists and imports; otherwise a text
                            // placeholder is drawn.
                            if (imagen?.Ruta == null || !dibujante.Imagen(hueco, imagen.Ruta, avisos))
                                dibujante.Marcador(hueco, textoHueco);
                        }
                        // The outline is in paper millimetres with Y growing downward; with origin
                        // (0.1, 1.9) ft and an outline 0..300 × 0..200 mm the centre is at (0.1 +
                        // 150/304.8, 1.9 - 100/304.8) ft.
                        Caja contorno = diagrama.Contorno;
                        XYZ centroVista = new XYZ(origenHoja.X + (contorno.X0 + contorno.X1) / 2 / MmPorPie,
                            origenHoja.Y - (contorno.Y0 + contorno.Y1) / 2 / MmPorPie, 0);
                        ColocarVista(doc, hoja, vista, centroVista, avisos);
                        tx.Commit();
                    }
                    // Merges both transactions into one undo entry.
                    tg.Assimilate();
                }
                catch (Exception ex)
                {
                    // Rolling back undoes both transactions, including a site that was rewritten.
                    if (tg.HasStarted())
                        tg.RollBack();
                    ModoPrueba.Registrar(Messages.bUM() + ex);
                    message = Messages.bUm() + ex.Message;
                    return Result.Failed;
                }
            }

            // The sheet is activated only outside test mode, and a refusal to switch views does
            // not fail the command.
            if (!ModoPrueba.Activo)
            {
                try
                {
                    uiDoc.ActiveView = hoja;
                }
                catch
                {
                }
            }
            Informe.Mostrar(Messages.bsW(), Resumen(areas, lat, lon, porManual,
                refUtm, loteVerificado, porCoordenadas, vertices.Count, origenArea,
                hojaExistente, escalaU, escalaL, cajetinPropio
                    ? new[] { Messages.aQS(), Messages.aQs(), Messages.bfv() }[formato]
                    : Messages.bUN(), envolvente,
                osmLeido, elementosOsm, diagrama, esquema, imagen,
                tipoObra), avisos);
            return Result.Succeeded;
        }

        /// <summary>
        /// Regiones de la planta: el exterior del lote sin lo construido y, por cada fila de piso
        /// que no es sótano, la huella que no tapan las filas siguientes, con su índice de leyenda.
        /// </summary>
        private static (List<RegionPlano> Regiones, List<(int Nivel, string Piso)> Leyenda) RegionesPlanta(LayoutData envolvente, ResultadoAreas areas, List<XYZ> malla,
            Func<XYZ, Point2D> aPlano, List<string> avisos)
        {
            var regiones = new List<RegionPlano>();
            var leyenda = new List<(int Nivel, string Piso)>();

            var pisos = new List<(FilaPiso Fila, Solid Huella, int Columna)>();
            int columna = 0;
            // Basement rows are not drawn; each other row may span several levels, whose unions
            // are merged into one solid per row.
            foreach (FilaPiso f in areas.Filas.Where(p => !p.EsSotano))
            {
                Solid huella = null;
                foreach (string n in f.Niveles)
                {
                    // Levels are matched by name; levels with no union, or dropped for having no
                    // area, add nothing.
                    Solid sol = envolvente.Niveles.FirstOrDefault(x => x.Nivel.Name == n)?.Union;
                    if (sol == null)
                        continue;
                    try
                    {
                        // The first solid is cloned, so the row's solid is a separate object from
                        // the union kept in the envelope.
                        huella = huella == null ? SolidUtils.Clone(sol) : BooleanOperationsUtils.ExecuteBooleanOperation(huella, sol, BooleanOperationsType.Union);
                    }
                    catch (Exception)
                    {
                        // Sólidos que no se funden: la fila conserva lo ya unido.
                    }
                }
                // Colour columns cycle 1 to 7: the ninth row gets 1 + 8 % 7 = 2; column 0 is kept
                // for the ground outside the building.
                pisos.Add((f, huella, 1 + columna++ % 7));
            }

            // Shared with Restar; any failed subtraction sets it, and one warning is added after
            // all regions are built.
            bool fallo = false;

            // Subtracts each other solid from a clone of the given one; nulls are skipped, failed
            // differences keep the previous result, and an empty remainder gives null.
            Solid Restar(Solid solido, IEnumerable<Solid> otros)
            {
                Solid resta = SolidUtils.Clone(solido);
                foreach (Solid otro in otros)
                {
                    // Once less than 1e-6 cubic feet is left nothing more is subtracted; with 1 ft
                    // tall extrusions that is also an area in square feet.
                    if (otro == null || resta.Volume < 1e-6)
                        continue;
                    try
                    {
                        resta = BooleanOperationsUtils.ExecuteBooleanOperation(resta, otro, BooleanOperationsType.Difference);
                    }
                    catch (Exception)
                    {
                        fallo = true;
                    }
                }
                return resta.Volume < 1e-6 ? null : resta;
            }

            // The ground region is the cleaned lot outline extruded 1 ft minus every floor
            // footprint; it takes column 0 and one legend entry.
            if (malla.Count >= 3)
            {
                try
                {
                    List<Point2D> contorno = Lindero.Limpiar(malla.Select(v => new Point2D(v.X, v.Y)), 0.003);
                    Solid exterior = GeometryCreationUtilities.CreateExtrusionGeometry(
                        new List<CurveLoop> { Lazo(contorno, true) }, XYZ.BasisZ, 1);
                    Solid exteriorVisible = Restar(exterior, pisos.Select(x => x.Huella));
                    if (exteriorVisible != null)
                    {
                        foreach (IReadOnlyList<IReadOnlyList<Point2D>> poligono in ExtraerPoligonos(exteriorVisible, aPlano))
                            regiones.Add(new RegionPlano(poligono, 0));
                        leyenda.Add((0, Messages.bUn()));
                    }
                }
                catch (Exception)
                {
                    // A failure here loses only the ground region; the floor regions are still
                    // built.
                    avisos.Add(Messages.bUO());
                }
            }
            // Each row shows only what the rows after it leave uncovered: with rows A, B and C, A
            // is reduced by B and C, B by C, and C is drawn whole.
            for (int i = 0; i < pisos.Count; i++)
            {
                if (pisos[i].Huella == null)
                    continue;
                Solid restante = Restar(pisos[i].Huella, pisos.Skip(i + 1).Select(x => x.Huella));
                if (restante == null)
                    continue;
                List<IReadOnlyList<IReadOnlyList<Point2D>>> poligonos = ExtraerPoligonos(restante, aPlano);
                // Rows with no polygon left get no legend entry, so the legend lists only colours
                // that appear.
                if (poligonos.Count == 0)
                    continue;
                foreach (IReadOnlyList<IReadOnlyList<Point2D>> poligono in poligonos)
                    regiones.Add(new RegionPlano(poligono, pisos[i].Columna));
                leyenda.Add((pisos[i].Columna, pisos[i].Fila.Nombre));
            }
            if (fallo)
                avisos.Add(Messages.bUo());
            return (regiones, leyenda);
        }

        /// <summary>
        /// Caras inferiores de un sólido proyectadas a planta: cada cara da un polígono cuyo
        /// primer lazo es el de mayor área y el resto sus huecos.
        /// </summary>
        private static List<IReadOnlyList<IReadOnlyList<Point2D>>> ExtraerPoligonos(Solid solido, Func<XYZ, Point2D> aPlano)
        {
            var poligonos = new List<IReadOnlyList<IReadOnlyList<Point2D>>>();
            // Only planar faces facing down (normal Z at most -0.99) are used, so each extruded
            // footprint is taken once, through its bottom face.
            foreach (Face cara in solido.Faces)
            {
                if (!(cara is PlanarFace plana) || plana.FaceNormal.Z > -0.99)
                    continue;
                var lazos = new List<List<Point2D>>();
                foreach (CurveLoop curvas in plana.GetEdgesAsCurveLoops())
                {
                    // Tessellation end points are dropped because each curve starts where the
                    // previous one ended; loops below 0.0001 in area after mapping are discarded.
                    List<Point2D> lazo = Lindero.Limpiar(curvas.SelectMany(SinUltimo).Select(aPlano), 0.001);
                    if (lazo.Count >= 3 && Lindero.Area(lazo) > 0.0001)
                        lazos.Add(lazo);
                }
                if (lazos.Count == 0)
                    continue;
                // The largest loop is taken as the boundary and any other loop of the face as a
                // hole.
                List<Point2D> exterior = lazos.OrderByDescending(l => Lindero.Area(l)).First();
                var poligono = new List<IReadOnlyList<Point2D>> { exterior };
                poligono.AddRange(lazos.Where(l => !ReferenceEquals(l, exterior)));
                poligonos.Add(poligono);
            }
            return poligonos;
        }

        /// <summary>
        /// Returns a curve's tessellated points without the last, which is the start of the next
        /// curve in the loop.
        /// </summary>
        private static IEnumerable<XYZ> SinUltimo(Curve curva)
        {
            IList<XYZ> puntos = curva.Tessellate();
            return puntos.Take(puntos.Count - 1);
        }

        /// <summary>
        /// Huellas por nivel de losas (y de techos si se pide): suma de las áreas del parámetro y
        /// unión de las caras superiores; se excluyen los tipos y niveles cuyo nombre coincide.
        /// </summary>
        internal static LayoutData CalcularEnvolvente(Document doc, bool conTechos, string[] tiposExcluidos, string[] nivelesExcluidos, List<string> avisos)
        {
            var resultado = new LayoutData();
            var porNivel = new Dictionary<long, LevelArea>();
            var hospedantes = new List<HostObject>();
            // Floors are always read; roofs only when requested.
            hospedantes.AddRange(new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Floors)
                .WhereElementIsNotElementType().OfType<Floor>());
            if (conTechos)
                hospedantes.AddRange(new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Roofs)
                    .WhereElementIsNotElementType().OfType<RoofBase>());

            foreach (HostObject host in hospedantes)
            {
                // Hosts for which NivelDe returns no level are skipped entirely.
                Level nivel = NivelDe(doc, host);
                if (nivel == null)
                    continue;
                // The type exclusion is checked before the bounding box, so excluded types do not
                // raise CotaMaxima, while hosts on excluded levels still do.
                if (Coincide(doc.GetElement(host.GetTypeId())?.Name ?? Messages.bu(), tiposExcluidos))
                {
                    resultado.ExcluidosTipo++;
                    continue;
                }
                BoundingBoxXYZ caja = host.get_BoundingBox(null);
                // CotaMaxima keeps the highest bounding box top in internal feet; the first host
                // starts from double.MinValue so any value replaces it.
                if (caja != null)
                    resultado.CotaMaxima = Math.Max(resultado.CotaMaxima.GetValueOrDefault(double.MinValue), caja.Max.Z);
                if (Coincide(nivel.Name, nivelesExcluidos))
                {
                    resultado.ExcluidosNivel++;
                    continue;
                }
                // Rows are keyed by level id, so all hosts on one level share one row.
                if (!porNivel.TryGetValue(nivel.Id.Value, out LevelArea fila))
                {
                    fila = new LevelArea { Nivel = nivel };
                    porNivel[nivel.Id.Value] = fila;
                }
                bool esTecho = host is RoofBase;
                if (esTecho)
                    fila.Techos++;
                else
                    fila.Pisos++;
                double huellas = 0;
                // Each top face becomes a 1 ft extrusion, so its volume in cubic feet equals its
                // area in square feet.
                foreach (Solid huella in HuellasDe(host, avisos))
                {
                    huellas += huella.Volume;
                    // After one failed union the level's union stays null for all later hosts,
                    // while the footprint sum keeps growing.
                    if (fila.UnionFallida)
                        continue;
                    try
                    {
                        fila.Union = fila.Union == null
                            ? SolidUtils.Clone(huella)
                            : BooleanOperationsUtils.ExecuteBooleanOperation(fila.Union, huella, BooleanOperationsType.Union);
                    }
                    catch (Exception)
                    {
                        fila.Union = null;
                        fila.UnionFallida = true;
                    }
                }
                fila.SumaHuellas += huellas;
                double areaParametro = host.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED)?.AsDouble() ?? 0;
                // Floors use their computed area parameter when it is positive; roofs and floors
                // without it use the footprint sum.
                fila.SumaParametro += esTecho || areaParametro <= 0 ? huellas : areaParametro;
            }

            foreach (LevelArea fila in porNivel.Values.OrderBy(f => f.Nivel.ProjectElevation))
            {
                // The area defaults to the parameter sum and is replaced by the union only when
                // the footprints overlap by more than the fixed threshold in square feet.
                fila.Area = fila.SumaParametro;
                if (fila.Union != null && !fila.UnionFallida)
                {
                    // Las huellas son extrusiones de 1 pie: el volumen equivale al área en pies².
                    double unida = fila.Union.Volume;
                    // Two 100 ft² floors overlapping by 20 ft² give a footprint sum of 200 and a
                    // union of 180; the difference of 20 exceeds the threshold, so the level area
                    // becomes 180 with a warning.
                    if (fila.SumaHuellas - unida > 5.381955208354861)
                    {
                        fila.Area = unida;
                        avisos.Add(Messages.aAc() + fila.Nivel.Name + Messages.bUP() + Formato.Area(unida * M2PorPie2) +
                                   Messages.bUp() + Formato.Area(fila.SumaParametro * M2PorPie2) + Messages.GS());
                    }
                }
                else if (fila.Pisos + fila.Techos > 1)
                {
                    avisos.Add(Messages.aAc() + fila.Nivel.Name + Messages.bUQ());
                }
                // Levels whose area is practically zero are not returned, so they never appear in
                // the tables.
                if (fila.Area > 1e-6)
                    resultado.Niveles.Add(fila);
            }
            if (resultado.ExcluidosTipo > 0)
                avisos.Add(string.Format(Messages.bUq(), resultado.ExcluidosTipo, string.Join(Messages.gX(), tiposExcluidos)));
            if (resultado.ExcluidosNivel > 0)
                avisos.Add(string.Format(Messages.bUR(), resultado.ExcluidosNivel, string.Join(Messages.gX(), nivelesExcluidos)));
            return resultado;
        }

        /// <summary>Sólidos de 1 pie de alto extruidos desde las caras superiores de un elemento.</summary>
        private static List<Solid> HuellasDe(HostObject host, List<string> avisos)
        {
            var solidos = new List<Solid>();
            IList<Reference> caras;
            try
            {
                // A host whose top faces cannot be read contributes no footprint and no warning.
                caras = HostObjectUtils.GetTopFaces(host);
            }
            catch (Exception)
            {
                return solidos;
            }
            foreach (Reference referencia in caras)
            {
                if (!(host.GetGeometryObjectFromReference(referencia) is Face cara))
                    continue;
                var lazos = new List<List<Point2D>>();
                foreach (CurveLoop borde in cara.GetEdgesAsCurveLoops())
                {
                    var puntos = new List<Point2D>();
                    foreach (Curve curva in borde)
                    {
                        IList<XYZ> teselado = curva.Tessellate();
                        // The last tessellated point of each curve is skipped, as it repeats the
                        // next curve's start.
                        for (int i = 0; i < teselado.Count - 1; i++)
                            puntos.Add(new Point2D(teselado[i].X, teselado[i].Y));
                    }
                    // Points closer than 0.003 ft are merged by Lindero.Limpiar; loops with fewer
                    // than three points or almost no area are dropped.
                    puntos = Lindero.Limpiar(puntos, 0.003);
                    if (puntos.Count >= 3 && Lindero.Area(puntos) > 0.0001)
                        lazos.Add(puntos);
                }
                if (lazos.Count == 0)
                    continue;
                try
                {
                    // The largest loop is the outer boundary, oriented counter-clockwise, and the
                    // rest become clockwise holes, so the extrusion leaves them open.
                    List<Point2D> exterior = lazos.OrderByDescending(l => Lindero.Area(l)).First();
                    var curvas = new List<CurveLoop> { Lazo(exterior, true) };
                    foreach (List<Point2D> hueco in lazos.Where(l => !ReferenceEquals(l, exterior)))
                        curvas.Add(Lazo(hueco, false));
                    solidos.Add(GeometryCreationUtilities.CreateExtrusionGeometry(curvas, XYZ.BasisZ, 1));
                }
                catch (Exception)
                {
                    // A face that cannot be extruded is skipped with a warning carrying the
                    // element id; the host's other faces still count.
                    avisos.Add(string.Format(Messages.bUr(), host.Id.Value));
                }
            }
            return solidos;
        }

        /// <summary>
        /// Builds a closed loop of straight lines at z = 0; the list is reversed when the sign of
        /// Lindero.AreaConSigno disagrees with the requested direction, and the modulo adds the
        /// closing side.
        /// </summary>
        private static CurveLoop Lazo(List<Point2D> puntos, bool antihorario)
        {
            List<Point2D> pts = puntos.ToList();
            if (Lindero.AreaConSigno(pts) > 0 != antihorario)
                pts.Reverse();
            var curvas = new List<Curve>();
            for (int i = 0; i < pts.Count; i++)
            {
                Point2D a = pts[i], b = pts[(i + 1) % pts.Count];
                curvas.Add(Line.CreateBound(new XYZ(a.X, a.Y, 0), new XYZ(b.X, b.Y, 0)));
            }
            return CurveLoop.Create(curvas);
        }

        /// <summary>
        /// Contorno mayor de la cara inferior de la huella del primer piso (el elegido o, si no,
        /// el automático), en coordenadas internas.
        /// </summary>
        private static List<XYZ> HuellaPrimero(LayoutData envolvente, string primerElegido)
        {
            // Areas stay in square feet here; they are only used to pick the first floor the same
            // way the command does.
            List<NivelArea> niveles = envolvente.Niveles.Select(f => new NivelArea(f.Nivel.Name,
                f.Nivel.ProjectElevation * MPorPie, f.Area)).ToList();
            NivelArea primero = !string.IsNullOrEmpty(primerElegido)
                ? niveles.FirstOrDefault(n => n.Nombre == primerElegido) ?? CuadroAreas.PrimerPisoAutomatico(niveles)
                : CuadroAreas.PrimerPisoAutomatico(niveles);
            // First() cannot fail, because the chosen row came from the same list of levels.
            Solid solido = primero == null
                ? null
                : envolvente.Niveles.First(f => f.Nivel.Name == primero.Nombre).Union;
            if (solido == null)
                return new List<XYZ>();

            List<Point2D> mayor = null;
            foreach (Face cara in solido.Faces)
            {
                if (!(cara is PlanarFace plana) || plana.FaceNormal.Z > -0.99)
                    continue;
                foreach (CurveLoop curvas in plana.GetEdgesAsCurveLoops())
                {
                    List<Point2D> lazo = Lindero.Limpiar(curvas.SelectMany(SinUltimo).Select(v => new Point2D(v.X, v.Y)), 0.003);
                    // Among all bottom-face loops the one with the largest area wins, so holes and
                    // smaller separate parts are ignored.
                    if (lazo.Count >= 3 && (mayor == null || Lindero.Area(lazo) > Lindero.Area(mayor)))
                        mayor = lazo;
                }
            }
            return mayor?.Select(p => new XYZ(p.X, p.Y, 0)).ToList() ?? new List<XYZ>();
        }

        /// <summary>Línea de propiedad del lote: la de mayor área entre las que tienen contorno.</summary>
        /// <summary>Nivel de la losa o techo (null si no lo tiene).</summary>
        private static Level NivelDe(Document doc, HostObject host) => doc.GetElement(host.LevelId) as Level;

        internal static PropertyLine ElegirTramo(List<PropertyLine> tramos, List<string> avisos)
        {
            if (tramos.Count == 0)
                return null;
            // Lines whose loops cannot be read count as unusable; if none is usable, all lines are
            // still ranked.
            List<PropertyLine> validos = tramos.Where(t =>
            {
                try
                {
                    return RevitExtensions.HasCurveLoops(t);
                }
                catch
                {
                    return false;
                }
            }).ToList();
            // Ranked by area with errors counting as 0, so a line that cannot report its area only
            // wins when no other can.
            PropertyLine tramo = (validos.Count > 0 ? validos : tramos)
                .OrderByDescending(t =>
                {
                    try
                    {
                        return RevitExtensions.GetArea(t);
                    }
                    catch
                    {
                        return 0.0;
                    }
                }).First();
            // With several property lines the choice is reported with the count and the chosen
            // line's id.
            if (tramos.Count > 1)
                avisos.Add(string.Format(Messages.bUS(), tramos.Count, tramo.Id.Value));
            return tramo;
        }

        /// <summary>
        /// Lee el lazo mayor de una línea de propiedad: vértices y longitudes de sus lados, la malla
        /// teselada y limpia, y el área en m².
        /// </summary>
        internal static bool LeerTramo(PropertyLine tramo, List<XYZ> verticesIn,
            List<double> longitudesTramo, List<XYZ> mallaIn, out double areaCara)
        {
            areaCara = 0;
            IList<CurveLoop> lazos;
            try
            {
                // Any error while reading the loops means the line is not used; the caller then
                // falls back to the floor footprint.
                if (!RevitExtensions.HasCurveLoops(tramo))
                    return false;
                lazos = RevitExtensions.GetCurveLoops(tramo);
            }
            catch (Exception)
            {
                return false;
            }
            if (lazos == null || lazos.Count == 0)
                return false;
            // Loops are ranked by the area of their tessellated points, so the outer lot boundary
            // is used.
            CurveLoop lazoUtil = lazos
                .OrderByDescending(l => Lindero.Area(l.SelectMany(c => c.Tessellate()).Select(v => new Point2D(v.X, v.Y)).ToList()))
                .First();
            foreach (Curve lado in lazoUtil)
            {
                // Each side's start point is one vertex and its length in metres is stored at the
                // same index, so the vertex and length lists stay aligned.
                verticesIn.Add(lado.GetEndPoint(0));
                longitudesTramo.Add(lado.Length * MPorPie);
            }
            if (verticesIn.Count < 3)
                return false;

            // The mesh keeps the arcs' intermediate points, cleaned at 0.003 ft, for the drawn
            // outline and the centre.
            mallaIn.AddRange(Lindero.Limpiar(lazoUtil
                .SelectMany(SinUltimo)
                .Select(v => new Point2D(v.X, v.Y)), 0.003)
                .Select(v => new XYZ(v.X, v.Y, 0)));
            double area = 0;
            try
            {
                area = RevitExtensions.GetArea(tramo);
            }
            catch (Exception)
            {
                // Sin área de la línea de propiedad: se calcula del contorno.
            }
            // When the line reports no area, the area comes from the tessellated boundary in
            // square feet.
            if (area <= 1e-9)
                area = Lindero.Area(lazoUtil
                    .SelectMany(SinUltimo).Select(v => new Point2D(v.X, v.Y)).ToList());
            areaCara = area * M2PorPie2;
            // True only for an area above 1e-6 m²; the lists may already be filled when false is
            // returned.
            return areaCara > 1e-6;
        }

        /// <summary>
        /// Hoja U-01: la ya marcada o la que tiene su número; si no hay, se crea. Con cajetín
        /// propio se retira la familia colocada; con cajetín elegido se coloca o se cambia su tipo.
        /// </summary>
        private static ViewSheet Hoja(Document doc, FamilySymbol cajetin, bool sinCajetin, out bool existente,
            List<string> avisos)
        {
            // A sheet carrying this command's tag is found first; otherwise an untagged
            // non-placeholder sheet with the U-01 number is adopted.
            ViewSheet hoja = LaminaVolumetria.FindSheetByKey(doc, Messages.adi())
                ?? new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                    .FirstOrDefault(s => !s.IsPlaceholder && s.SheetNumber == Messages.apT() && LaminaVolumetria.IsUntagged(s));
            existente = hoja != null;
            // A family symbol must be active before instances of it are created.
            if (cajetin != null && !cajetin.IsActive)
                cajetin.Activate();
            if (hoja == null)
            {
                // The free number is looked up before the sheet is created, and applied only when
                // it differs from the number Revit assigned.
                string libre = Tablas.NumeroLibre(doc, Messages.apT());
                hoja = ViewSheet.Create(doc, sinCajetin || cajetin == null
                    ? ElementId.InvalidElementId
                    : cajetin.Id);
                if (libre != null && hoja.SheetNumber != libre)
                    hoja.SheetNumber = libre;
            }
            else
            {
                List<ElementId> colocados = new FilteredElementCollector(doc, hoja.Id)
                    .OfCategory(BuiltInCategory.OST_TitleBlocks)
                    .WhereElementIsNotElementType().Select(e => e.Id).ToList();
                // With an own frame any placed title block is deleted, so the drawn frame is not
                // doubled.
                if (sinCajetin)
                {
                    if (colocados.Count > 0)
                    {
                        doc.Delete(colocados);
                        avisos.Add(Messages.bUs());
                    }
                }
                else if (cajetin != null)
                {
                    // Only the first placed title block is retyped; further ones stay as they are.
                    if (colocados.Count == 0)
                        doc.Create.NewFamilyInstance(XYZ.Zero, cajetin, hoja);
                    else
                    {
                        Element ya = doc.GetElement(colocados[0]);
                        if (ya != null && ya.GetTypeId() != cajetin.Id)
                            ya.ChangeTypeId(cajetin.Id);
                    }
                }
            }
            if (hoja.Name != Messages.bUT())
                hoja.Name = Messages.bUT();
            // The tag is written on every run, so the next run finds this sheet by tag even if it
            // was renumbered.
            LaminaVolumetria.StoreSheetTag(hoja, Messages.adi());
            return hoja;
        }

        private static ViewDrafting Vista(Document doc, int escala)
        {
            // The view is reused by name; templates are ignored.
            ViewDrafting vista = new FilteredElementCollector(doc).OfClass(typeof(ViewDrafting)).Cast<ViewDrafting>()
                .FirstOrDefault(v => !v.IsTemplate && v.Name == Messages.bUt());
            if (vista == null)
            {
                // First() throws when the project has no drafting view type, and the outer catch
                // then rolls back the group.
                ViewFamilyType tipo = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                    .First(t => t.ViewFamily == ViewFamily.Drafting);
                vista = ViewDrafting.Create(doc, tipo.Id);
                vista.Name = Messages.bUt();
            }
            // A view template would control the scale, so it is removed before the scale is set.
            if (vista.ViewTemplateId != ElementId.InvalidElementId)
                vista.ViewTemplateId = ElementId.InvalidElementId;
            vista.Scale = escala;
            Parameter titulo = vista.get_Parameter(BuiltInParameter.VIEW_DESCRIPTION);
            if (titulo != null && !titulo.IsReadOnly)
                titulo.Set(Messages.apS());
            return vista;
        }

        /// <summary>
        /// The element kinds LimpiarVista deletes from the view.
        /// </summary>
        private static bool EsDibujo(Element elemento)
        {
            return elemento is CurveElement || elemento is TextElement || elemento is FilledRegion || elemento is ImageInstance
                   || elemento is FamilyInstance || elemento is Dimension || elemento is Group;
        }

        /// <summary>Borra lo dibujado en la vista y los tipos de imagen que dejó una ejecución anterior.</summary>
        private static void LimpiarVista(Document doc, View vista)
        {
            // Only elements owned by the view itself are deleted, never the view.
            List<ElementId> propios = new FilteredElementCollector(doc, vista.Id).WhereElementIsNotElementType()
                .Where(e => e.OwnerViewId == vista.Id && e.Id != vista.Id && EsDibujo(e))
                .Select(e => e.Id).ToList();
            if (propios.Count > 0)
                doc.Delete(propios);
            // Image types are matched by a name starting with, or a path containing, the same
            // prefix text.
            List<ElementId> imagenes = new FilteredElementCollector(doc).OfClass(typeof(ImageType)).Cast<ImageType>()
                .Where(t => t.Name.StartsWith(Messages.aqo(), StringComparison.OrdinalIgnoreCase)
                            || (t.Path ?? Messages.bu()).IndexOf(Messages.aqo(), StringComparison.OrdinalIgnoreCase) >= 0)
                .Select(t => t.Id).ToList();
            if (imagenes.Count > 0)
                doc.Delete(imagenes);
        }

        /// <summary>
        /// Área útil de la hoja (en pies) dentro del cajetín colocado, o de una hoja A1 si no lo hay:
        /// margen del 4 % y reserva para el rótulo a la derecha o abajo.
        /// </summary>
        private static (double, double, double, double) AreaUtil(Document doc, ViewSheet hoja)
        {
            double minX, minY, maxX, maxY;
            // The bounding box of the first placed title block is read in sheet coordinates.
            BoundingBoxXYZ caja = new FilteredElementCollector(doc, hoja.Id).OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsNotElementType().FirstElement()?.get_BoundingBox(hoja);
            // A missing or very narrow box (0.1 ft or less) falls back to fixed extents in feet
            // starting at the origin.
            if (caja != null && caja.Max.X - caja.Min.X > 0.1)
            {
                minX = caja.Min.X;
                minY = caja.Min.Y;
                maxX = caja.Max.X;
                maxY = caja.Max.Y;
            }
            else
            {
                minX = 0;
                minY = 0;
                maxX = 2.7591863517060364;
                maxY = 1.9488188976377951;
            }
            double ancho = maxX - minX;
            double alto = maxY - minY;
            // The margin is 4 % of the shorter side; landscape sheets also reserve 16 % of the
            // width on the right, portrait ones 12 % of the height at the bottom.
            double margen = Math.Min(ancho, alto) * 0.04;
            bool apaisada = ancho >= alto;
            // For a 2.0 × 1.5 ft title block the margin is 0.06 and the result is (0.06, 0.06,
            // 1.62, 1.44).
            return (minX + margen, minY + margen + (apaisada ? 0 : alto * 0.12),
                maxX - margen - (apaisada ? ancho * 0.16 : 0), maxY - margen);
        }

        private static void ColocarVista(Document doc, ViewSheet hoja, View vista, XYZ centro, List<string> avisos)
        {
            // A view can sit on only one sheet, so a viewport of this view on another sheet is
            // deleted before placing it here.
            Viewport viewport = new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>()
                .FirstOrDefault(v => v.ViewId == vista.Id);
            if (viewport != null && viewport.SheetId != hoja.Id)
            {
                doc.Delete(viewport.Id);
                viewport = null;
            }
            // Regenerating first lets CanAddViewToSheet see the deletion just made.
            doc.Regenerate();
            if (viewport == null)
            {
                if (!Viewport.CanAddViewToSheet(doc, hoja.Id, vista.Id))
                {
                    avisos.Add(Messages.bUU());
                    return;
                }
                viewport = Viewport.Create(doc, hoja.Id, vista.Id, centro);
                try
                {
                    // Assigning the untitled viewport type is optional; a failure leaves the
                    // default type.
                    AsignarTipoViewport(doc, viewport);
                }
                catch (Exception)
                {
                }
            }
            // The centre is set again after regeneration, for new and reused viewports alike, so a
            // reused viewport also moves to the new layout.
            doc.Regenerate();
            viewport.SetBoxCenter(centro);
        }

        /// <summary>
        /// Uses the viewport type with the configured name or creates it by duplicating the current
        /// type with the title label turned off.
        /// </summary>
        private static void AsignarTipoViewport(Document doc, Viewport viewport)
        {
            ElementId tipoId = viewport.GetValidTypes().FirstOrDefault(id => doc.GetElement(id)?.Name == Messages.aRH());
            if (tipoId == null)
            {
                if (!(doc.GetElement(viewport.GetTypeId()) is ElementType actual))
                    return;
                ElementType nuevo = actual.Duplicate(Messages.aRH());
                Parameter titulo = nuevo.get_Parameter(BuiltInParameter.VIEWPORT_ATTR_SHOW_LABEL);
                if (titulo != null && !titulo.IsReadOnly)
                    titulo.Set(0);
                tipoId = nuevo.Id;
            }
            if (viewport.GetTypeId() != tipoId)
                viewport.ChangeTypeId(tipoId);
        }

        /// <summary>
        /// Installs SinAvisos as failure preprocessor on the given transaction; it must be called
        /// after Start.
        /// </summary>
        private static void ConfigurarAvisos(Transaction tx)
        {
            FailureHandlingOptions opciones = tx.GetFailureHandlingOptions();
            opciones.SetFailuresPreprocessor(new SinAvisos());
            tx.SetFailureHandlingOptions(opciones);
        }

        /// <summary>
        /// El nivel más alto con losas, si sobre él no hay muros altos (de más de 1,5 m) que no
        /// sean simples ni del tipo excluido por nombre.
        /// </summary>
        internal static Level NivelAzotea(Document doc, IList<Level> niveles, List<string> avisos)
        {
            // Every level that hosts any floor counts, without the type or level exclusions
            // applied to the areas.
            var conLosa = new HashSet<ElementId>(new FilteredElementCollector(doc).OfClass(typeof(Floor))
                .Cast<Floor>().Select(f => f.LevelId));
            Level alto = niveles.Where(n => conLosa.Contains(n.Id)).OrderByDescending(n => n.ProjectElevation).FirstOrDefault();
            if (alto == null)
                return null;
            // Walls whose type name contains the fixed text, or whose type is simple, never block;
            // a 1.2 m wall does not block either, while a 2.4 m one does.
            bool conMurosAltos = new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>().Any(w =>
                w.LevelId == alto.Id
                && (w.WallType?.Name ?? Messages.bu()).IndexOf(Messages.jC(), StringComparison.OrdinalIgnoreCase) < 0
                && !GeometryHelpers.IsSimpleWallType(w.WallType)
                && (w.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble() ?? 0) * MPorPie > 1.5);
            if (conMurosAltos)
                return null;
            // An inferred roof level is always reported as a warning so it can be checked.
            avisos.Add(Messages.aAc() + alto.Name + Messages.bUu());
            return alto;
        }

        private static string[] Partir(string texto)
        {
            // Splits on commas and semicolons and drops blank entries, so an empty string never
            // becomes a pattern that would match every name.
            return texto.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
        }

        /// <summary>
        /// Matching is a substring test that ignores case and accents: the pattern "azotea" matches
        /// "AZOTÉA 2"; an empty pattern list matches nothing.
        /// </summary>
        private static bool Coincide(string texto, string[] patrones)
        {
            CompareInfo ci = CultureInfo.InvariantCulture.CompareInfo;
            return patrones.Any(p => ci.IndexOf(texto, p, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0);
        }

        /// <summary>
        /// Builds the report text from the values the command already computed; nothing here
        /// changes the model.
        /// </summary>
        private static string Resumen(ResultadoAreas areas, double lat, double lon, bool manual, PuntoUtm utm,
            bool loteVerificado, bool porCoordenadas, int vertices, string origenArea, bool hojaExistente,
            int escalaU, int escalaL, string formato, LayoutData envolvente, bool osmLeido, int elementosOsm,
            Diagrama diagrama, int esquema, ResultadoMapa imagen, TipoObra tipoObra)
        {
            CultureInfo cultura = Formato.Cultura;
            var sb = new StringBuilder();
            sb.AppendLine(string.Format(Messages.bUV(), Messages.apT(), Messages.bUT(),
                hojaExistente ? Messages.bUW() : Messages.bUv(), formato, Messages.bUt(), escalaU, escalaL));
            sb.AppendLine();
            sb.AppendLine(string.Concat(Messages.bUw(), lat.ToString(Messages.apl(), cultura), Messages.gX(),
                lon.ToString(Messages.apl(), cultura), Messages.IJ(), manual ? Messages.bUx() : Messages.bUX(),
                Messages.bUY(), utm.ZonaTexto, Messages.bUy(), utm.Este.ToString(Messages.JO(), cultura),
                Messages.bUZ(), utm.Norte.ToString(Messages.JO(), cultura), Messages.ge()));
            sb.AppendLine(loteVerificado
                ? string.Format(Messages.buA(), vertices, porCoordenadas ? Messages.buB() : Messages.bua())
                : Messages.bUz());
            sb.AppendLine(origenArea);
            sb.AppendLine();
            foreach (FilaPiso fila in areas.Filas)
            {
                // Floor and roof counts are summed over the levels named in the row.
                int pisos = envolvente.Niveles.Where(n => fila.Niveles.Contains(n.Nivel.Name)).Sum(n => n.Pisos);
                int techos = envolvente.Niveles.Where(n => fila.Niveles.Contains(n.Nivel.Name)).Sum(n => n.Techos);
                sb.AppendLine(string.Format(Messages.bub(), fila.Nombre, string.Join(Messages.gX(), fila.Niveles),
                    Formato.Area(fila.Area), pisos, techos > 0 ? string.Format(Messages.buC(), techos) : Messages.bu()));
            }
            string obra;
            // Maps the work type back to the same texts used for OpcionesObra, with the first one
            // as default.
            switch (tipoObra)
            {
                case TipoObra.Ampliacion:
                    obra = Messages.apw();
                    break;
                case TipoObra.Remodelacion:
                    obra = Messages.apX();
                    break;
                default:
                    obra = Messages.apW();
                    break;
            }
            sb.AppendLine(string.Format(Messages.buc(), Formato.Area(areas.AreaTechadaTotal), obra, areas.NumeroPisos)
                + (areas.NumeroSotanos > 0 ? string.Format(Messages.buD(), areas.NumeroSotanos) : Messages.bu())
                + (areas.AreaAzotea > 0 ? Messages.apY() : Messages.bu()));
            if (areas.AreaTerreno > 0)
                sb.AppendLine(Messages.bud() + Formato.Area(areas.AreaTerreno) + Messages.buE() + Formato.Area(areas.AreaLibre) +
                              Messages.IJ() + Formato.Porcentaje(areas.PorcentajeLibre) + Messages.bue() + Formato.Decimal(areas.Coeficiente));
            sb.AppendLine(Messages.buF());
            if (areas.Verificaciones.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine(Messages.buf());
                foreach (Verificacion v in areas.Verificaciones)
                    sb.AppendLine(Messages.aBw() + v.Concepto + Messages.gH() + v.Norma + Messages.buG() + v.Proyecto +
                                  Messages.adN() + v.EstadoTexto);
            }
            else
                sb.AppendLine(Messages.bug());
            sb.AppendLine();
            // Reports the number of street elements read and the street labels placed, or that no
            // data was loaded.
            sb.AppendLine(osmLeido ? string.Format(Messages.buh(), elementosOsm, diagrama.RotulosCalles) : Messages.buH());
            if (esquema > 0)
                sb.AppendLine(imagen?.Ruta != null
                    ? string.Format(Messages.bui(), imagen.Zoom, imagen.Tiles, ImagenMapa.Carpeta)
                    : Messages.buI());
            sb.Append(Messages.BiV());
            return sb.ToString();
        }

        /// <summary>
        /// Per-level accumulator: Area ends in square feet, taken from SumaParametro unless the
        /// union shows a larger overlap.
        /// </summary>
        internal sealed class LevelArea
        {
            public Level Nivel;
            public double Area;
            public double SumaParametro;
            public double SumaHuellas;
            public int Pisos;
            public int Techos;
            /// <summary>
            /// Union of all footprint extrusions on the level; null once any union fails.
            /// </summary>
            public Solid Union;
            /// <summary>
            /// Once set, later footprints on the level are no longer unioned.
            /// </summary>
            public bool UnionFallida;
        }

        internal sealed class LayoutData
        {
            /// <summary>
            /// Null when no counted host had a bounding box; otherwise the highest top in internal
            /// feet.
            /// </summary>
            public double? CotaMaxima;
            public int ExcluidosTipo;
            public int ExcluidosNivel;
            public List<LevelArea> Niveles { get; } = new List<LevelArea>();
        }

        /// <summary>Dibuja las primitivas del diagrama en la vista de dibujo, en milímetros de papel.</summary>
        private sealed class Dibujante
        {
            /// <summary>
            /// Holds the document and view being drawn into plus caches of text, fill and line
            /// style types, so each type is looked up or created only once per run.
            /// </summary>
            private readonly Document _doc;
            private readonly View _vista;
            /// <summary>
            /// Paper millimetres to view feet at the view scale: at 1:500 one millimetre is
            /// 500/304.8 ≈ 1.64 ft.
            /// </summary>
            private readonly double _k;
            /// <summary>
            /// Null means not looked up yet; InvalidElementId means looked up and no solid fill was
            /// available.
            /// </summary>
            private ElementId _relleno;
            private readonly Dictionary<string, ElementId> _textos = new Dictionary<string, ElementId>();
            private readonly Dictionary<Grosor, GraphicsStyle> _estilos = new Dictionary<Grosor, GraphicsStyle>();
            private readonly Dictionary<int, ElementId> _regiones = new Dictionary<int, ElementId>();

            public Dibujante(Document doc, View vista, int escala)
            {
                _doc = doc;
                _vista = vista;
                // Lines drawn with a missing style keep the default line style.
                _k = escala / MmPorPie;
                _estilos[Grosor.Fina] = Estilo(BuiltInCategory.OST_CurvesThinLines);
                _estilos[Grosor.Media] = Estilo(BuiltInCategory.OST_CurvesMediumLines);
                _estilos[Grosor.Gruesa] = Estilo(BuiltInCategory.OST_CurvesWideLines);
            }

            /// <summary>
            /// Y is negated because the diagram measures Y downward from the top while the view's Y
            /// grows upward.
            /// </summary>
            private XYZ Punto(double x, double y)
            {
                return new XYZ(x * _k, -y * _k, 0);
            }

            private GraphicsStyle Estilo(BuiltInCategory categoria)
            {
                try
                {
                    // Any failure leaves the style null, which DibujarLinea treats as keep the
                    // default.
                    return Category.GetCategory(_doc, categoria)?.GetGraphicsStyle(GraphicsStyleType.Projection);
                }
                catch (Exception)
                {
                    return null;
                }
            }

            /// <summary>
            /// Regions are created in a first pass before any line or text; text failures are
            /// counted and reported once, while a failing line propagates out of the method.
            /// </summary>
            public void Dibujar(Diagrama diagrama, List<string> avisos)
            {
                int textosFallidos = 0;
                int regionesFallidas = 0;
                foreach (Region region in diagrama.Primitivas.OfType<Region>())
                {
                    if (!DibujarRegion(region))
                        regionesFallidas++;
                }
                foreach (Primitiva p in diagrama.Primitivas)
                {
                    if (p is Linea linea)
                    {
                        DibujarLinea(linea.X1, linea.Y1, linea.X2, linea.Y2, linea.Grosor);
                    }
                    else if (p is Texto texto)
                    {
                        try
                        {
                            DibujarTexto(texto.X, texto.Y, texto.Contenido, texto.Altura, texto.Negrita);
                        }
                        catch (Exception)
                        {
                            textosFallidos++;
                        }
                    }
                    else if (p is TextoGirado girado)
                    {
                        try
                        {
                            DibujarTextoGirado(girado);
                        }
                        catch (Exception)
                        {
                            textosFallidos++;
                        }
                    }
                    else if (p is Relleno relleno)
                    {
                        DibujarRelleno(relleno);
                    }
                }
                if (textosFallidos > 0)
                    avisos.Add(string.Format(Messages.CGk(), textosFallidos));
                if (regionesFallidas > 0)
                    avisos.Add(string.Format(Messages.CGL(), regionesFallidas));
            }

            public void DibujarLinea(double x1, double y1, double x2, double y2, Grosor grosor)
            {
                XYZ a = Punto(x1, y1);
                XYZ b = Punto(x2, y2);
                // Segments shorter than Revit's short curve tolerance are skipped, since
                // Line.CreateBound rejects them.
                if (a.DistanceTo(b) < _doc.Application.ShortCurveTolerance)
                    return;
                DetailCurve curva = _doc.Create.NewDetailCurve(_vista, Line.CreateBound(a, b));
                GraphicsStyle estilo = _estilos[grosor];
                if (estilo != null)
                    curva.LineStyle = estilo;
            }

            public void DibujarTexto(double x, double y, string contenido, double altura, bool negrita)
            {
                var opciones = new TextNoteOptions(TipoTexto(altura, negrita))
                {
                    HorizontalAlignment = HorizontalTextAlignment.Left,
                    VerticalAlignment = VerticalTextAlignment.Top
                };
                // The point is the top-left corner of the note, matching the Left and Top
                // alignment set above.
                TextNote.Create(_doc, _vista.Id, Punto(x, y), contenido.Replace(Messages.bV(), Messages.PG()), opciones);
            }

            /// <summary>
            /// Converts a centred rotated label into the top-left insertion point TextNote.Create
            /// expects.
            /// </summary>
            private void DibujarTextoGirado(TextoGirado texto)
            {
                double angulo = texto.AnguloGrados * Math.PI / 180.0;
                double largo = DiagramaLamina.AnchoLinea(texto.Contenido, texto.Altura, texto.Negrita);
                double alto = texto.Altura * 1.5;
                double ux = Math.Cos(angulo);
                double uy = Math.Sin(angulo);
                double vx = -Math.Sin(angulo);
                double vy = Math.Cos(angulo);
                double cx = texto.CX;
                // Y is negated here by hand because the point is built without Punto.
                double cy = -texto.CY;
                // Moves half the length back along the text direction and half the height up
                // across it; at 90° with centre (100, -50), length 40 and height 3 this gives
                // (97.75, -70).
                double x = cx - ux * largo / 2 + vx * alto / 2;
                double y = cy - uy * largo / 2 + vy * alto / 2;
                var opciones = new TextNoteOptions(TipoTexto(texto.Altura, texto.Negrita))
                {
                    HorizontalAlignment = HorizontalTextAlignment.Left,
                    VerticalAlignment = VerticalTextAlignment.Top,
                    Rotation = angulo
                };
                TextNote.Create(_doc, _vista.Id, new XYZ(x * _k, y * _k, 0), texto.Contenido, opciones);
            }

            private void DibujarRelleno(Relleno relleno)
            {
                ElementId tipo = RellenoSolido();
                // Without a solid fill type or with fewer than three points nothing is drawn;
                // creation errors are also silent.
                if (tipo == null || relleno.Puntos.Count < 3)
                    return;
                try
                {
                    FilledRegion.Create(_doc, tipo, _vista.Id, new List<CurveLoop> { Lazo(relleno.Puntos) });
                }
                catch (Exception)
                {
                }
            }

            private bool DibujarRegion(Region region)
            {
                ElementId tipo = TipoRegion(region.Patron);
                if (tipo == null)
                    return false;
                try
                {
                    // Each loop is cleaned at 0.02 mm of paper; loops left with fewer than three
                    // points are dropped.
                    List<CurveLoop> lazos = region.Lazos
                        .Select(l => Lindero.Limpiar(l, 0.02))
                        .Where(l => l.Count >= 3)
                        .Select(l => Lazo(l))
                        .ToList();
                    // A region whose loops all vanished in cleaning counts as drawn, so it is not
                    // reported as a failure.
                    if (lazos.Count == 0)
                        return true;
                    FilledRegion.Create(_doc, tipo, _vista.Id, lazos);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            /// <summary>
            /// Paper-millimetre points to a closed loop in view feet; the modulo adds the closing
            /// side.
            /// </summary>
            private CurveLoop Lazo(IReadOnlyList<Point2D> puntos)
            {
                var curvas = new List<Curve>();
                for (int i = 0; i < puntos.Count; i++)
                {
                    Point2D a = puntos[i];
                    Point2D b = puntos[(i + 1) % puntos.Count];
                    curvas.Add(Line.CreateBound(Punto(a.X, a.Y), Punto(b.X, b.Y)));
                }
                return CurveLoop.Create(curvas);
            }

            /// <summary>
            /// Imports the image file as a new image type and places it with its top-left at the
            /// hole's corner; false, with a warning, on any error.
            /// </summary>
            public bool Imagen(HuecoMapa hueco, string ruta, List<string> avisos)
            {
                try
                {
                    ImageType tipo;
                    using (var opciones = new ImageTypeOptions(ruta, false, ImageTypeSource.Import))
                    {
                        tipo = ImageType.Create(_doc, opciones);
                    }
                    XYZ esquina = Punto(hueco.X, hueco.Y);
                    ImageInstance imagen;
                    using (var colocacion = new ImagePlacementOptions(esquina, BoxPlacement.TopLeft))
                    {
                        imagen = ImageInstance.Create(_doc, _vista, tipo.Id, colocacion);
                    }
                    // With proportions locked, setting the width to the hole's width also sets the
                    // height from the image's aspect.
                    imagen.LockProportions = true;
                    imagen.Width = hueco.Ancho * _k;
                    // The location is applied again after resizing, so the top-left corner stays
                    // on the hole's corner.
                    imagen.SetLocation(esquina, BoxPlacement.TopLeft);
                    imagen.DrawLayer = DrawLayer.Foreground;
                    return true;
                }
                catch (Exception ex)
                {
                    avisos.Add(Messages.CGl() + ex.Message + Messages.GS());
                    return false;
                }
            }

            /// <summary>
            /// Two centred lines, a 3 mm bold title and a 2 mm text, placed around the vertical
            /// middle of the hole.
            /// </summary>
            public void Marcador(HuecoMapa hueco, string texto)
            {
                string titulo = Messages.CGM();
                double anchoTitulo = DiagramaLamina.MedirTexto(titulo, 3, true).Item1;
                double anchoTexto = DiagramaLamina.MedirTexto(texto, 2, false).Item1;
                double medio = hueco.Y + hueco.Alto / 2;
                DibujarTexto(hueco.X + (hueco.Ancho - anchoTitulo) / 2, medio - 3, titulo, 3, true);
                DibujarTexto(hueco.X + (hueco.Ancho - anchoTexto) / 2, medio + 1.5, texto, 2, false);
            }

            private ElementId TipoTexto(double altura, bool negrita)
            {
                // Heights are rounded to 0.1 mm, so 2.54 and 2.46 share the 2.5 type and type
                // names stay few.
                altura = Math.Round(altura * 10) / 10;
                string nombre = Messages.CGm() + altura.ToString(Messages.XZ(), CultureInfo.InvariantCulture) +
                                Messages.acP() + (negrita ? Messages.aUd() : Messages.bu());
                if (_textos.TryGetValue(nombre, out ElementId existente))
                    return existente;
                TextNoteType tipo = new FilteredElementCollector(_doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>()
                    .FirstOrDefault(t => t.Name == nombre);
                // A missing type is duplicated from the default text type, or from the first text
                // type if the default is not a TextNoteType.
                if (tipo == null)
                {
                    ElementId porDefecto = _doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
                    TextNoteType origen = _doc.GetElement(porDefecto) as TextNoteType
                        ?? new FilteredElementCollector(_doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().First();
                    tipo = (TextNoteType)origen.Duplicate(nombre);
                }
                // Parameters are set on every first use per run, so hand edits to a same-named
                // type are overwritten; the text size is stored in feet.
                Asignar(tipo, BuiltInParameter.TEXT_SIZE, altura / MmPorPie);
                Asignar(tipo, BuiltInParameter.TEXT_FONT, Messages.aqp());
                Asignar(tipo, BuiltInParameter.TEXT_STYLE_BOLD, negrita ? 1 : 0);
                Asignar(tipo, BuiltInParameter.TEXT_BACKGROUND, 1);
                Asignar(tipo, BuiltInParameter.TEXT_WIDTH_SCALE, 1.0);
                Asignar(tipo, BuiltInParameter.LEADER_OFFSET_SHEET, 0.000984251968503937);
                _textos[nombre] = tipo.Id;
                return tipo.Id;
            }

            /// <summary>
            /// Picks the Set overload from the value's runtime type; other types are ignored, as
            /// are read-only parameters and rejected values.
            /// </summary>
            private static void Asignar(Element elemento, BuiltInParameter parametro, object valor)
            {
                Parameter p = elemento.get_Parameter(parametro);
                if (p == null || p.IsReadOnly)
                    return;
                try
                {
                    if (valor is string texto)
                        p.Set(texto);
                    else if (valor is int entero)
                        p.Set(entero);
                    else if (valor is double real)
                        p.Set(real);
                }
                catch (Exception)
                {
                }
            }

            /// <summary>
            /// The lookup runs once per instance; the first solid fill pattern found is used in
            /// black.
            /// </summary>
            private ElementId RellenoSolido()
            {
                if (_relleno != null)
                    return _relleno == ElementId.InvalidElementId ? null : _relleno;
                FillPatternElement solido = new FilteredElementCollector(_doc).OfClass(typeof(FillPatternElement))
                    .Cast<FillPatternElement>().FirstOrDefault(f => f.GetFillPattern().IsSolidFill);
                _relleno = solido == null
                    ? ElementId.InvalidElementId
                    : TipoRelleno(Messages.CdA(), solido.Id, new Color(0, 0, 0));
                return _relleno == ElementId.InvalidElementId ? null : _relleno;
            }

            /// <summary>
            /// Index 0 has its own pattern; other indexes cycle over 1 to 7, so index 9 uses the
            /// entry 1 + 8 % 7 = 2.
            /// </summary>
            private ElementId TipoRegion(int indice)
            {
                if (_regiones.TryGetValue(indice, out ElementId existente))
                    return existente;
                var patron = Patrones[indice == 0 ? 0 : 1 + (indice - 1) % 7];
                // The pattern name is formatted with the invariant culture, so the same pattern is
                // found again on later runs whatever the locale.
                string nombrePatron = string.Format(CultureInfo.InvariantCulture, Messages.CGN(),
                    patron.Angulo, patron.Espacio, patron.Cruzado ? Messages.CGn() : Messages.bu());
                ElementId resultado = null;
                try
                {
                    FillPatternElement elemento = FillPatternElement.GetFillPatternElementByName(_doc, FillPatternTarget.Drafting, nombrePatron);
                    if (elemento == null)
                    {
                        // Angle in degrees becomes radians and spacing in paper millimetres
                        // becomes feet; a cross pattern uses the same spacing for both line sets.
                        double angulo = patron.Angulo * Math.PI / 180.0;
                        double espacio = patron.Espacio / MmPorPie;
                        using (FillPattern fp = patron.Cruzado
                                   ? new FillPattern(nombrePatron, FillPatternTarget.Drafting, FillPatternHostOrientation.ToView, angulo, espacio, espacio)
                                   : new FillPattern(nombrePatron, FillPatternTarget.Drafting, FillPatternHostOrientation.ToView, angulo, espacio))
                        {
                            elemento = FillPatternElement.Create(_doc, fp);
                        }
                    }
                    string nombreTipo = indice == 0
                        ? Messages.CGo()
                        : Messages.CGO() + (1 + (indice - 1) % 7).ToString();
                    resultado = TipoRelleno(nombreTipo, elemento.Id, new Color(patron.R, patron.G, patron.B));
                    // An invalid id from TipoRelleno becomes null, the value DibujarRegion reads
                    // as failed.
                    if (resultado == ElementId.InvalidElementId)
                        resultado = null;
                }
                catch (Exception)
                {
                    resultado = null;
                }
                // Failures are cached as null too, so a failing index is not retried for every
                // region.
                _regiones[indice] = resultado;
                return resultado;
            }

            /// <summary>
            /// Finds the fill type by name or duplicates the first existing one, then sets its
            /// foreground pattern and colour, clears the background pattern and turns masking off.
            /// </summary>
            private ElementId TipoRelleno(string nombre, ElementId patron, Color color)
            {
                try
                {
                    List<FilledRegionType> tipos = new FilteredElementCollector(_doc).OfClass(typeof(FilledRegionType))
                        .Cast<FilledRegionType>().ToList();
                    FilledRegionType tipo = tipos.FirstOrDefault(t => t.Name == nombre);
                    if (tipo == null)
                    {
                        // With no fill type to copy from, the invalid id is returned.
                        if (tipos.Count == 0)
                            return ElementId.InvalidElementId;
                        tipo = (FilledRegionType)tipos[0].Duplicate(nombre);
                    }
                    tipo.ForegroundPatternId = patron;
                    tipo.ForegroundPatternColor = color;
                    tipo.BackgroundPatternId = ElementId.InvalidElementId;
                    tipo.IsMasking = false;
                    return tipo.Id;
                }
                catch (Exception)
                {
                    // Any error returns the invalid id, which both callers treat as no type
                    // available.
                    return ElementId.InvalidElementId;
                }
            }
        }
    }
}
