/*
 * Lets the user pick rooms, reads tile options from a form with a live 2D preview, and lays out
 * floor and wall tiling for each room. Floor outlines and wall faces become 2D regions in a local
 * (along, up) frame. AparejoSolver splits those regions into whole and cut pieces, and each result
 * is wrapped in a SurfaceLayout. Inside one transaction, TileWriter first deletes the shapes
 * tagged with each layout's owner key, then writes every piece as a DirectShape sharing one
 * material, and finally the schedule is ensured. Counts and areas accumulate in ApplyResult, which
 * feeds the closing report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Geometry;
using MelteLor.Comun;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using Messages = global::Resources.Messages;

namespace MelteLor.Albanileria;

[Transaction(TransactionMode.Manual)]
public partial class EnchapesCommand : ComandoSeguro
{
    public const string Titulo = "Enchapes";
    public const string ApplicationId = "MelteLor.Enchape";
    public const string NombreMaterial = "Enchape (MelteLor)";
    public const string NombreTabla = "MelteLor - Enchapes";
    public const string Marca = "Enchape";

    /// <summary>
    /// The license gate runs before anything else. A refused command returns Cancelled without
    /// touching the model.
    /// </summary>
    protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        if (!global::App.Icons.LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true)) return Result.Cancelled;
        return Ejecutar(commandData.Application, ref message);
    }

    /// <summary>
    /// Every early exit here returns Cancelled or Failed before the transaction starts, so the
    /// model is left unchanged on those paths.
    /// </summary>
    public Result Ejecutar(UIApplication app, ref string message)
    {
        var uidoc = app.ActiveUIDocument;
        if (uidoc == null) { message = Messages.NoHayDocumento(); return Result.Failed; }
        var doc = uidoc.Document;
        if (doc.IsFamilyDocument) { message = Messages.NoEnFamilia(); return Result.Failed; }

        List<Room> ambientes;
        // Aborting the pick raises the Revit cancel exception, which is mapped to Cancelled rather
        // than reported. Only Room elements are kept from the selection.
        try { ambientes = Seleccion.Rooms(uidoc, Messages.SelPisos()).OfType<Room>().ToList(); }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
        if (ambientes.Count == 0) { Aviso.Mostrar(Messages.Enchapes(), Messages.NoHayAmbientes()); return Result.Cancelled; }

        // The description embeds the room count, with singular or plural wording chosen by
        // Formulario.Pluralize.
        var f = new Formulario(Messages.Enchapes(), Messages.EnchapesDescripcion() + Formulario.Pluralize(ambientes.Count, Messages.AmbienteSingular(), Messages.AmbientePlural()) + Messages.EnchapesDescripcion2());
        f.BotonAceptar = Messages.CrearEnchapes();
        f.Seccion(Messages.Modo());
        f.Opcion(Messages.TipoRevestimiento(), Messages.TantoDescrip(), new[] { Messages.Pisos(), Messages.Paredes(), Messages.TantoTodo() }, 0, true);
        f.Cadena(Messages.NombreTipo(), Messages.NombreTipoDescrip(), Messages.EnchapesName(), true);
        f.Seccion(Messages.Formato());
        // The list is the preset names plus one custom entry, so the custom choice has index
        // Formatos.Length. The length and height fields below are shown only for that index.
        f.Opcion(Messages.FormatoTitulo(), Messages.FormatoDescrip(), Formatos.Select(x => x.Nombre).Concat(new[] { Messages.Personalizado() }).ToList(), 0, true);
        f.Numero(Messages.LargoCm(), Messages.FormatoLargoDescrip(), 60, Messages.MenorA2());
        f.Numero(Messages.AltoCm(), Messages.FormatoAltoDescrip(), 60, Messages.MenorA2());
        f.MostrarSi(Messages.LargoCm(), Messages.FormatoTitulo(), Formatos.Length);
        f.MostrarSi(Messages.AltoCm(), Messages.FormatoTitulo(), Formatos.Length);
        // Thickness, yield per box and joint are read back in LeerOpciones, which validates
        // thickness and joint and converts the sizes with Unidades.Cm.
        f.Numero(Messages.EspesorMm(), Messages.EspesorDescrip(), 1, Messages.MenorA2());
        f.Numero(Messages.Rendimiento(), Messages.RendimientoDescrip(), 1.44, Messages.UnidadRendimiento());
        f.Seccion(Messages.Juntas());
        f.Numero(Messages.JuntaCm(), Messages.JuntaDescrip(), 0.3, Messages.MenorA2());
        f.Opcion(Messages.Asentamiento(), Messages.AsentamientoDescrip(), new[] { Messages.Asentado(), Messages.Anclado() }, 0, true);
        f.Opcion(Messages.DesplazamientoTitulo(), Messages.DesplazamientoDescrip(), new[] { Messages.SinDesplazamiento(), Messages.MediaCanada(), Messages.TercioCanada() }, 0, true);
        f.Opcion(Messages.Sentido(), Messages.SentidoDescrip(), new[] { Messages.Horizontal(), Messages.Vertical() }, 0, true);
        f.Nota(Messages.EnchapesNota());
        f.Seccion(Messages.Paredes());
        f.SiNo(Messages.Altura(), Messages.AlturaDescrip(), false);
        f.Numero(Messages.AlturaValorCm(), Messages.AlturaValorDescrip(), 180, Messages.MenorA2());
        f.Numero(Messages.DesdeMm(), Messages.DesdeDescrip(), 0, Messages.MenorA2());
        // The wall height toggle and the start offset are shown only for mode 1 (walls) or 2
        // (both). The numeric height is shown only while the toggle is off (0).
        f.MostrarSi(Messages.Altura(), Messages.TipoRevestimiento(), 1, 2);
        f.MostrarSi(Messages.AlturaValorCm(), Messages.Altura(), 0);
        f.MostrarSi(Messages.DesdeMm(), Messages.TipoRevestimiento(), 1, 2);
        // The preview callback reads the form's current values each time it runs, so it reflects
        // whatever the user has entered so far.
        f.Vista2D(form => VistaPrevia(doc, ambientes, form), Messages.EnchapesPrevia());
        if (!f.Mostrar(app)) return Result.Cancelled;

        // Options are read again after the form closes. Invalid sizes stop the command with the
        // reason LeerOpciones returned.
        var op = LeerOpciones(f, out var error);
        if (op == null) { Aviso.Mostrar(Messages.Enchapes(), error); return Result.Cancelled; }

        var (ACm, BCm) = (op.WidthCm, op.HeightCm);
        double Jtotal = op.JointCm; string Nombre = op.Nombre;

        // ----- Generar -----
        var log = new List<string>();
        var tiles = new List<SurfaceLayout>();
        // Candidate box elements are collected once and reused for every room's boundary loops.
        var cajas = GeometryHelpers.CollectCandidateElements(doc, true);
        foreach (var amb in ambientes)
        {
            string etq = EtiquetaAmb(amb);
            // Each room runs in its own try block, so a failure in one room is logged under its
            // label and the remaining rooms still get tiles.
            try
            {
                if (op.Pisos) { var t = TilePiso(amb, op, log, cajas); if (t != null) tiles.Add(t); }
                if (op.Paredes) tiles.AddRange(TilesParedes(doc, amb, op, log, cajas));
            }
            catch (Exception ex) { log.Add(etq + Messages.DosPuntos() + ex.Message); }
        }
        // When no layout produced any piece, nothing is written and only the log is shown.
        if (tiles.Count == 0 || tiles.All(x => x.Reparto.Piezas.Count == 0))
        { Informe.Mostrar(Messages.Enchapes(), Messages.SinPiezas(), log); return Result.Cancelled; }

        var contadores = new ApplyResult();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        using (var t = new Transaction(doc, Messages.Enchapes()))
        {
            t.Start();
            var fh = t.GetFailureHandlingOptions();
            // Failures raised while this transaction runs are routed through SinAvisos.
            fh.SetFailuresPreprocessor(new SinAvisos());
            t.SetFailureHandlingOptions(fh);

            // TileWriter must be built inside the open transaction, because its constructor may
            // create the material.
            var gen = new TileWriter(doc, op);
            // Old shapes are deleted once per distinct owner key before any piece is written. All
            // walls of a room share one owner key, so deleting per layout would erase pieces
            // already written for a sibling wall.
            foreach (var dueño in tiles.Select(x => x.Dueño).Distinct()) gen.DeleteOwnedShapes(dueño, contadores);
            foreach (var tile in tiles)
            {
                // A failing layout is logged and skipped. Pieces it wrote before the error stay in
                // the transaction.
                try { gen.WriteLayout(tile, contadores); }
                catch (Exception ex) { log.Add(tile.Ambiente + Messages.ErrorGenerando() + ex.Message + Messages.ErrorGenerandoFin()); }
            }
            // The schedule is ensured in the same transaction. Its result sets the flag shown at
            // the end of the report.
            try { contadores.Tabla = AsegurarPlantilla(doc); }
            catch (Exception ex) { log.Add(Messages.TablaNoCreada() + ex.Message); }

            t.Commit();
        }
        sw.Stop();

        var ci = CultureInfo.GetCultureInfo(Messages.IdiomaCultura());
        // The summary joins a header line, one line each for floors and walls (empty when that
        // kind has no pieces), and the schedule status.
        string resumen = string.Format(Messages.ResumenLinea1(), contadores.Ambientes.Count, Nombre, ACm, BCm, Jtotal.ToString(Messages.FmtDecimal(), ci), sw.Elapsed.TotalSeconds.ToString(Messages.FmtProcSeg(), ci))
                       + Resumen(Messages.Pisos(), contadores.Piso, op, ci) + Resumen(Messages.Paredes(), contadores.Pared, op, ci)
                       + Messages.EnchapesResumen2() + (contadores.Tabla ? Messages.TablaActualizada() : Messages.Sin_()) + Messages.EnchapesFiltro();
        Informe.Mostrar(Messages.Enchapes(), resumen, log);
        return Result.Succeeded;
    }

    // ----- Opciones -----

    private static readonly (string Nombre, double L, double A)[] Formatos =
    {
        (Messages.Formato60x60(), 60, 60), (Messages.Formato120x60(), 120, 60),
        (Messages.Formato60x30(), 60, 30), (Messages.Formato45x45(), 45, 45),
        (Messages.Formato30x30(), 30, 30), (Messages.Formato40x25(), 40, 25),
        (Messages.Formato30x20(), 30, 20)
    };

    /// <summary>
    /// Options produced by LeerOpciones. Width, Height, Thickness, Joint, Altura and Desde are
    /// passed through Unidades.Cm into model units. The Cm fields keep the raw form values for
    /// labels and the box count. Traba is the row offset as a fraction of a piece: 0, 1/2 or 1/3.
    /// </summary>
    private sealed class TileOptions
    {
        public double Width, Height, Thickness, Joint, WidthCm, HeightCm, JointCm, Traba, Altura, Desde, M2Caja;
        /// <summary>
        /// Pisos and Paredes may both be true. HastaTecho makes walls run up to the ceiling instead
        /// of to Altura. Centrado selects centred setting-out.
        /// </summary>
        public bool Centrado, Pisos, Paredes, HastaTecho;
        public string Nombre = Messages.NombreEnchape();
    }

    // ----- Generador -----

    private static readonly Color ColorEntera = Color.FromRgb(216, 207, 192);   // 0xD8CFC0
    /// <summary>
    /// Preview fill for cut pieces. Whole pieces use ColorEntera.
    /// </summary>
    private static readonly Color ColorCortada = Color.FromRgb(242, 166, 94);   // 0xF2A65E
    /// <summary>
    /// Outline colour for every preview polygon, so the gaps between pieces read as joints.
    /// </summary>
    private static readonly Color ColorJunta = Color.FromRgb(42, 47, 54);       // 0x2A2F36

    // ----- Vista previa -----

    // Devuelve null si no se pudieron leer las opciones del formulario; el motivo queda en error.
    private static TileOptions LeerOpciones(Formulario f, out string error)
    {
        error = Messages.Sin_();
        // An index at or past the preset count means the custom format, whose sizes come from the
        // numeric fields.
        int i = f.LeerOpcion(Messages.FormatoTitulo());
        double L = i < Formatos.Length ? Formatos[i].L : f.LeerNumero(Messages.LargoCm());
        double Al = i < Formatos.Length ? Formatos[i].A : f.LeerNumero(Messages.AltoCm());
        // Vertical orientation swaps the two sizes, so the 120x60 preset is laid out 60 wide by
        // 120 high.
        if (f.LeerOpcion(Messages.Sentido()) == 1) (L, Al) = (Al, L);
        double E = f.LeerNumero(Messages.EspesorMm());
        double J = f.LeerNumero(Messages.JuntaCm());
        // Rejects sizes under 2, a thickness of zero or less, and a joint outside 0 to 3. The
        // preview shows this same error text.
        if (L < 2 || Al < 2 || E <= 0 || J < 0 || J > 3)
        {
            error = Messages.EnchapesFormatoInvalido();
            return null;
        }
        // Mode 0 is floors, 1 is walls and 2 is both, as the Pisos and Paredes flags below decode
        // it.
        int modo = f.LeerOpcion(Messages.TipoRevestimiento());
        // A blank type name falls back to the default tile name. Any other name is trimmed.
        return new TileOptions
        {
            Nombre = string.IsNullOrWhiteSpace(f.LeerCadena(Messages.NombreTipo())) ? Messages.NombreEnchape() : f.LeerCadena(Messages.NombreTipo()).Trim(),
            Width = Unidades.Cm(L), Height = Unidades.Cm(Al), Thickness = Unidades.Cm(E), Joint = Unidades.Cm(J),
            WidthCm = L, HeightCm = Al, JointCm = J,
            Centrado = f.LeerOpcion(Messages.Asentamiento()) == 0,
            Traba = f.LeerOpcion(Messages.DesplazamientoTitulo()) switch { 1 => 1.0 / 2, 2 => 1.0 / 3, _ => 0 },
            Pisos = modo != 1,                    // Pisos o ambos
            Paredes = modo != 0,                  // Paredes o ambos
            Altura = Unidades.Cm(f.LeerNumero(Messages.AlturaValorCm())),
            HastaTecho = f.LeerSiNo(Messages.Altura()),    // Hasta el cielo o un tramo
            Desde = Unidades.Cm(f.LeerNumero(Messages.DesdeMm())),
            M2Caja = f.LeerNumero(Messages.Rendimiento())
        };
    }

    // Vista previa del primer ambiente: el piso en el origen; los muros, uno al lado del otro en filas.
    private static (Visor2DEscena Visor, string Resumen) VistaPrevia(Document doc, List<Room> ambientes, Formulario f)
    {
        // Invalid options give an empty scene, with the error as the summary text.
        var op = LeerOpciones(f, out var error);
        if (op == null) return (new Visor2DEscena(), error);
        // Only the first selected room is previewed. The summary mentions the other rooms by
        // count.
        var amb = ambientes[0];
        var avisos = new List<string>();
        var tiles = new List<SurfaceLayout>();
        var cajas = GeometryHelpers.CollectCandidateElements(doc, true);
        if (op.Pisos) { var t = TilePiso(amb, op, avisos, cajas); if (t != null) tiles.Add(t); }
        if (op.Paredes) tiles.AddRange(TilesParedes(doc, amb, op, avisos, cajas));

        string revestir = op.Pisos && op.Paredes ? Messages.PisoYParedes() : op.Pisos ? Messages.Piso() : Messages.ParedesTitulo();
        var escena = new Visor2DEscena { Titulo = string.Format(Messages.EnchapesTitulo(), EtiquetaAmb(amb), revestir, op.WidthCm, op.HeightCm) };

        // For each layout that has pieces, finds the minimum along and up values and the extent of
        // all its pieces, converted from feet to metres with 0.3048.
        var mods = tiles.Where(m => m.Reparto.Piezas.Count > 0).Select(m =>
        {
            var bs = m.Reparto.Piezas.Select(p => p.Poligono).ToList();
            double mnS = bs.Min(p => p.Min(q => q.Along)), mnZ = bs.Min(p => p.Min(q => q.Up));
            double ancho = (bs.Max(p => p.Max(q => q.Along)) - mnS) * 0.3048, alto = (bs.Max(p => p.Max(q => q.Up)) - mnZ) * 0.3048;
            return (tile: m, mnS, mnZ, ancho, alto);
        }).ToList();
        double maxAncho = mods.Where(x => x.tile.EsPiso).Select(x => x.ancho).DefaultIfEmpty(0).Max();
        var paredes = mods.Where(x => !x.tile.EsPiso).ToList();
        // porFila is the wall row width: the largest of the floor width, the widest wall, and half
        // the total wall width with 0.6 m gaps. Example: walls of 3, 4 and 2 m with a 5 m floor
        // give max(5, 4, 10.8/2) = 5.4.
        double porFila = Math.Max(Math.Max(maxAncho, paredes.Select(x => x.ancho).DefaultIfEmpty(0).Max()), paredes.Sum(x => x.ancho + 0.6) / 2);
        double maxAlto = paredes.Select(x => x.alto).DefaultIfEmpty(0).Max();

        int entero = 0, cortada = 0, nPared = 0;
        // The floor sits at the origin and extends upward. When a floor is present, the first wall
        // row starts below it by the tallest wall plus 1.2 m.
        double filaX = 0, filaY = mods.Any(x => x.tile.EsPiso) ? -(maxAlto + 1.2) : 0;
        foreach (var m in mods)
        {
            double ox, oy;
            if (m.tile.EsPiso) { ox = 0; oy = 0; }
            else
            {
                // A wall starts a new row only when the row already holds something and the wall
                // would pass porFila. In the 5.4 m example the walls 3, 4 and 2 land in three
                // rows, because 3.6 + 4 and 4.6 + 2 both exceed 5.4.
                if (filaX > 0 && filaX + m.ancho > porFila + 0.000001) { filaX = 0; filaY -= maxAlto + 1.2; }
                ox = filaX; oy = filaY;
                filaX += m.ancho + 0.6;
            }
            foreach (var p in m.tile.Reparto.Piezas)
            {
                // Points are shifted by the layout's own minimum, scaled to metres and moved to
                // the surface's slot in the scene.
                escena.Poligonos.Add(new Visor2DPoligono
                {
                    Puntos = p.Poligono.Select(q => new Point((q.Along - m.mnS) * 0.3048 + ox, (q.Up - m.mnZ) * 0.3048 + oy)).ToList(),
                    Relleno = p.Entero ? ColorEntera : ColorCortada,
                    Borde = ColorJunta,
                    Grosor = 0.6
                });
                // Counts every previewed piece as whole or cut, across the floor and all walls,
                // for the summary line.
                if (p.Entero) entero++; else cortada++;
            }
            // The label sits 0.25 m below its surface. Walls are numbered from 1 in drawing order.
            escena.Textos.Add(new Visor2DTexto { Posicion = new Point(ox + m.ancho / 2, oy - 0.25), Texto = m.tile.EsPiso ? Messages.EnchapesPiso() : Messages.EnchapesPared() + ++nPared, Color = Color.FromRgb(140, 152, 166) });
        }

        // The summary shows whole and cut counts, the number of rooms when more than one was
        // picked, and only the first warning.
        string res = string.Format(Messages.EnchapesCases(), entero, cortada) + (ambientes.Count > 1 ? string.Format(Messages.EnchapesAmbientesMas(), ambientes.Count) : Messages.Sin_()) + (avisos.Count > 0 ? Messages.Separador() + avisos[0] : Messages.Sin_());
        return (escena, res);
    }

    private static string EtiquetaAmb(Room r)
    {
        // A missing name or number falls back to Messages.Sin_(). The joined label is trimmed.
        string nom = r.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? Messages.Sin_();
        string num = r.Number ?? Messages.Sin_();
        return (Messages.Habitacion() + num + Messages.Col() + nom).Trim();
    }

    private static string Resumen(string titulo, TileTotals t, TileOptions op, CultureInfo ci)
    {
        // Returns Messages.Sin_() when this surface kind has no pieces, which leaves it out of the
        // report.
        if (t.Enteras + t.Cortadas == 0) return Messages.Sin_();
        // Area is accumulated in square feet and converted here to square metres.
        double m2 = t.Area * 0.09290304;
        int total = t.Enteras + t.Cortadas;
        string linea = titulo + Messages.DosPuntos() + m2.ToString(Messages.FmtArea(), ci) + Messages.M2Piezas() + total.ToString(Messages.FmtEntero(), ci)
                     + Messages.PiezasEnteras() + t.Enteras.ToString(Messages.FmtEntero(), ci) + Messages.EnterasCortadas() + t.Cortadas.ToString(Messages.FmtEntero(), ci) + Messages.CortadasFin();
        if (op.M2Caja > 0)
        {
            // Pieces per box equals the box yield divided by one piece's area in m², rounded and
            // at least 1. For example, 1.44 m² with 60x60 cm pieces (0.36 m²) gives 4 per box, so
            // 37 pieces, whole and cut together, need ceil(37/4) = 10 boxes.
            double porCaja = Math.Max(1, Math.Round(op.M2Caja / (op.WidthCm * op.HeightCm / 10000)));
            linea += string.Format(Messages.FmtCajas(), op.M2Caja.ToString(Messages.FmtDecimal(), ci), porCaja, Math.Ceiling(total / porCaja).ToString(Messages.FmtEntero(), ci));
        }
        return linea + Messages.FinLinea();
    }

    // Pisos: se enchapa el área neta (el contorno menos los huecos).
    private static SurfaceLayout TilePiso(Room amb, TileOptions op, List<string> log, List<BoxElement> cajas)
    {
        string etq = EtiquetaAmb(amb);
        // Finish-face boundary loops. An empty result means the room has no usable outline, which
        // is logged, and no floor layout is made.
        var lazos = ContornosPiso(amb, cajas);
        if (lazos.Count == 0)
        {
            log.Add(etq + Messages.SinContorno());
            return null;
        }
        // The loop with the largest absolute area is the outline. Every other loop becomes a hole.
        var exterior = lazos.OrderByDescending(l => Math.Abs(AreaFirmada(l))).First();
        var lado = (A: exterior[0], B: exterior[1]);
        // The longest outline edge, including the closing edge, sets the tiling axis, so rows run
        // parallel to it.
        for (int i = 0; i < exterior.Count; i++)
        {
            var a = exterior[i];
            var b = exterior[(i + 1) % exterior.Count];
            if (a.DistanceTo(b) > lado.A.DistanceTo(lado.B)) lado = (a, b);
        }
        // Local frame: X runs along that edge, Y is its left-hand perpendicular in plan, and the
        // origin is the edge's start point at zero height. Local projects any point onto this
        // frame.
        var ejeX = new XYZ(lado.B.X - lado.A.X, lado.B.Y - lado.A.Y, 0).Normalize();
        var ejeY = XYZ.BasisZ.CrossProduct(ejeX);
        var origen = new XYZ(lado.A.X, lado.A.Y, 0);
        Point2D Local(XYZ p) => new Point2D((p - origen).DotProduct(ejeX), (p - origen).DotProduct(ejeY));

        var region = new RegionMuro();
        region.Contorno.AddRange(exterior.Select(Local));
        foreach (var hueco in lazos.Where(l => l != exterior))
            region.Huecos.Add(hueco.Select(Local).ToList());
        // The outline's bounding box bounds the solver. Both axes are centred when the centred
        // setting is chosen.
        var (minS, minZ, maxS, maxZ) = AparejoSolver.Caja(region.Contorno);
        var reparto = AparejoSolver.Resolver(new[] { region }, OpcionesReparto(op, minS, maxS, minZ, maxZ, op.Centrado));

        // Nominal floor height is the level elevation plus the room's lower offset. Missing values
        // count as 0.
        double cota = (amb.Level?.ProjectElevation ?? 0) + (amb.get_Parameter(BuiltInParameter.ROOM_LOWER_OFFSET)?.AsDouble() ?? 0);
        var piso = CotaPisoTerminado(amb, cota, op.Thickness);
        if (piso.HasValue)
        {
            double tope = piso.Value;
            // If a slab top is more than half a millimetre above the bottom of the tile layer, the
            // layer is raised to sit on it. For example, with cota 0, a 1 cm thickness and a slab
            // top at 0, the log reports 10 mm and cota becomes 1 cm.
            if (tope > cota - op.Thickness + Unidades.Cm(0.05))
            {
                log.Add(etq + Messages.PisoElevado() + string.Format(Messages.PisoElevadoMm(), (tope + op.Thickness - cota) * 304.8));
                cota = tope + op.Thickness;
            }
        }
        return new SurfaceLayout
        {
            Ambiente = etq, Dueño = amb.UniqueId + Messages.SufijoPiso(), EsPiso = true,
            Origin = origen, AxisX = ejeX, AxisY = ejeY, Cota = cota, Reparto = reparto
        };
    }

    // Cara superior de la losa bajo el punto del ambiente, si queda cerca de su cota.
    private static double? CotaPisoTerminado(Room amb, double cota, double espesor)
    {
        // Rooms without a point location get no slab check.
        if (!(amb.Location is LocationPoint lp)) return null;
        var punto = new XYZ(lp.Point.X, lp.Point.Y, cota);
        double tol = Unidades.Cm(2);
        double? tope = null;
        // Keeps floors, including linked ones, whose box grown by 2 cm holds the room point at the
        // floor height, and whose top lies between cota minus thickness minus 2 cm and cota plus 2
        // cm. The highest such top wins. The result is null when none matches.
        foreach (var caja in GeometryHelpers.CollectWithLinkedElements(amb.Document, c => c.OfClass(typeof(Floor)), true))
        {
            var b = caja.Caja;
            if (b == null || punto.X < b.Min.X - tol || punto.X > b.Max.X + tol || punto.Y < b.Min.Y - tol || punto.Y > b.Max.Y + tol || punto.Z < b.Min.Z - tol || punto.Z > b.Max.Z + tol) continue;
            double z = b.Max.Z;
            if (z < cota - espesor - Unidades.Cm(2) || z > cota + Unidades.Cm(2)) continue;
            tope = Math.Max(tope ?? z, z);
        }
        return tope;
    }

    private static List<List<XYZ>> ContornosPiso(Room amb, List<BoxElement> cajas)
    {
        var lazos = new List<List<XYZ>>();
        // Boundaries are taken at the finish face, the same setting used for the walls.
        var opciones = new SpatialElementBoundaryOptions { SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish };
        var segmentos = amb.GetBoundarySegments(opciones);
        if (segmentos == null) return lazos;
        var curvas = GeometryHelpers.BuildBoundaryCurves(amb.Document, segmentos);
        // The raw curves are used when ExtractFaceLoops returns null.
        foreach (var lazo in GeometryHelpers.ExtractFaceLoops(curvas, cajas) ?? curvas)
        {
            var puntos = new List<XYZ>();
            foreach (var tramo in lazo)
            {
                var q = PuntosCurva(tramo.C);
                // The last point of each curve is dropped because it repeats the next curve's
                // start. Loops left with fewer than three points are discarded.
                for (int i = 0; i < q.Count - 1; i++) puntos.Add(q[i]);
            }
            if (puntos.Count >= 3) lazos.Add(puntos);
        }
        return lazos;
    }

    // Los arcos se dividen para que la cuerda no se aparte más de medio milímetro.
    private static IList<XYZ> PuntosCurva(Curve curva)
    {
        // Curves other than arcs use Revit's own tessellation.
        if (!(curva is Arc arco)) return curva.Tessellate();
        // The angular step makes the chord's sagitta r(1 - cos(step/2)) equal 0.5 mm, so step =
        // 2·acos(1 - 0.5 mm / r). The Max(-1, …) keeps acos defined for radii under 0.25 mm. At
        // least 2 segments are used, evaluated on the normalized parameter from 0 to 1.
        double paso = 2 * Math.Acos(Math.Max(-1, 1 - Unidades.Cm(0.05) / arco.Radius));
        int n = Math.Max(2, (int)Math.Ceiling(curva.Length / arco.Radius / paso));
        return Enumerable.Range(0, n + 1).Select(i => curva.Evaluate((double)i / n, true)).ToList();
    }

    /// <summary>
    /// Shoelace formula over the closed loop, with j trailing i and wrapping from the last point.
    /// The result is positive for counterclockwise loops in plan. Only its absolute value is used
    /// to pick the outline.
    /// </summary>
    private static double AreaFirmada(IList<XYZ> puntos)
    {
        double area = 0;
        for (int i = 0, j = puntos.Count - 1; i < puntos.Count; j = i++)
            area += puntos[j].X * puntos[i].Y - puntos[i].X * puntos[j].Y;
        return area / 2;
    }

    // Paredes: una pared por cada muro del ambiente.
    // Tope de los muros: el cielo del ambiente; si no hay, su altura libre o la altura pedida.
    private static IEnumerable<SurfaceLayout> TilesParedes(Document doc, Room amb, TileOptions op, List<string> log, List<BoxElement> cajas)
    {
        string etq = EtiquetaAmb(amb);
        var res = new List<SurfaceLayout>();
        double cota = (amb.Level?.ProjectElevation ?? 0) + (amb.get_Parameter(BuiltInParameter.ROOM_LOWER_OFFSET)?.AsDouble() ?? 0);
        double tope;
        // Fixed height uses the requested height. Full height uses the ceiling clearance, else the
        // room's unbounded height when positive, else the requested height.
        if (!op.HastaTecho) tope = op.Altura;
        else
        {
            var cielo = AlturaCielo(doc, amb, cota);
            tope = cielo.HasValue ? cielo.Value : amb.UnboundedHeight > 0 ? amb.UnboundedHeight : op.Altura;
        }
        double desde = op.Desde, hasta = tope;
        // With less than 5 cm between the start and the top, the room gets no walls and a log
        // line.
        if (hasta - desde < Unidades.Cm(5))
        {
            log.Add(etq + Messages.AlturaInsuficiente());
            return res;
        }
        var opciones = new SpatialElementBoundaryOptions { SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish };
        var segmentos = amb.GetBoundarySegments(opciones);
        if (segmentos == null) return res;

        int n = 0;
        var curvas = GeometryHelpers.BuildBoundaryCurves(doc, segmentos);
        foreach (var lazo in GeometryHelpers.ExtractFaceLoops(curvas, cajas) ?? curvas)
        {
            foreach (var tramo in lazo)
            {
                var caja = tramo.Anf;
                // Only boundary segments backed by a wall that IsWallSkipped does not exclude are
                // tiled. When caja.T is not null, it maps that wall's geometry into this model's
                // coordinates.
                if (!(caja?.E is Wall muro) || GeometryHelpers.IsWallSkipped(muro)) continue;
                var tf = caja.Transform;
                // Arc segments go to TileParedCurva. Only a non-null result counts as a wall.
                if (tramo.C is Arc arco)
                {
                    var curva = TileParedCurva(amb, muro, tf, arco, op, etq, cota, desde, hasta);
                    if (curva != null) { res.Add(curva); n++; }
                    continue;
                }
                // Segments that are neither arcs nor lines are logged with the wall id and
                // skipped.
                if (!(tramo.C is Line linea))
                {
                    log.Add(string.Format(Messages.SegmentoNoSoportado(), etq, muro.Id.Value));
                    continue;
                }
                var p0 = linea.GetEndPoint(0);
                var p1 = linea.GetEndPoint(1);
                double largo = new XYZ(p1.X - p0.X, p1.Y - p0.Y, 0).GetLength();
                // Segments shorter than 5 cm in plan are ignored.
                if (largo < Unidades.Cm(5)) continue;
                // Wall frame: X runs along the segment, normal is its left-hand perpendicular, and
                // the origin is the start point at floor height. All region heights are measured
                // from cota.
                var ejeX = new XYZ(p1.X - p0.X, p1.Y - p0.Y, 0).Normalize();
                var normal = XYZ.BasisZ.CrossProduct(ejeX);
                var origen = new XYZ(p0.X, p0.Y, cota);
                // The face-based region is preferred. When no suitable face is found, the plain
                // rectangle with insert boxes is used.
                var region = RegionDesdeCara(muro, tf, origen, ejeX, normal, largo, desde, hasta) ?? RegionDesdeHuecos(muro, tf, origen, ejeX, largo, desde, hasta);
                // Walls are never centred vertically (centrarZ is false), so rows start at desde.
                // Horizontal centring still follows the option.
                var reparto = AparejoSolver.Resolver(new[] { region }, OpcionesReparto(op, 0, largo, desde, hasta, false));
                if (reparto.Piezas.Count == 0) continue;
                res.Add(new SurfaceLayout
                {
                    Ambiente = etq, Dueño = amb.UniqueId + Messages.SufijoPared(), EsPiso = false,
                    Origin = origen, AxisX = ejeX, AxisY = normal, Cota = cota, Reparto = reparto
                });
                n++;
            }
        }
        // Logs rooms where no wall segment produced a layout.
        if (n == 0) log.Add(etq + Messages.SinParedes());
        return res;
    }

    // Altura libre hasta el cielo (o el límite superior del ambiente), medida desde su cota; null si queda bajo un metro.
    private static double? AlturaCielo(Document doc, Room amb, double cota)
    {
        double? techo = null;
        // The top of the room volume (Item3) is the first upper bound. Any error leaves the bound
        // null.
        try { techo = GeometryHelpers.ComputeRoomVolume(doc, amb, cota, true).Item3; }
        catch (Exception) { }
        var caja = amb.get_BoundingBox(null);
        if (caja != null)
        {
            // A ceiling qualifies when it overlaps the room's plan box, its underside is at least
            // 1 m above cota, and it is below the current bound (or the room box top plus 1 m when
            // there is none). Its plan centre, 1 m above cota, must also lie in the room. A
            // qualifying ceiling lowers the bound to its underside.
            foreach (var cielo in new FilteredElementCollector(doc).OfClass(typeof(Ceiling)).Cast<Ceiling>())
            {
                var b = cielo.get_BoundingBox(null);
                if (b == null || b.Max.X <= caja.Min.X || b.Min.X >= caja.Max.X || b.Max.Y <= caja.Min.Y || b.Min.Y >= caja.Max.Y || b.Min.Z < cota + Unidades.Cm(100)) continue;
                if (b.Min.Z >= (techo ?? caja.Max.Z + Unidades.Cm(100))) continue;
                var centro = new XYZ((b.Min.X + b.Max.X) / 2, (b.Min.Y + b.Max.Y) / 2, cota + Unidades.Cm(100));
                bool dentro;
                try { dentro = amb.IsPointInRoom(centro); }
                catch (Exception) { dentro = false; }
                if (dentro) techo = b.Min.Z;
            }
        }
        // A clearance under 1 m is treated as unknown. For example, cota 0 with a ceiling at 2.6 m
        // returns 2.6 m.
        if (techo.HasValue && techo.Value - cota >= Unidades.Cm(100)) return techo.Value - cota;
        return null;
    }

    // Región de la pared tomada de la cara del muro que mira al ambiente, con sus vanos como huecos.
    private static RegionMuro RegionDesdeCara(Wall muro, Transform tf, XYZ origen, XYZ ejeX, XYZ normal, double largo, double desde, double hasta)
    {
        PlanarFace mejor = null;
        // Searches interior and exterior side faces for a planar face whose normal, after tf, is
        // within acos(0.99), about 8°, of the frame normal. The face whose plane lies closest to
        // the boundary line, within 8 cm, is kept.
        double distancia = Unidades.Cm(8);
        foreach (var capa in new[] { ShellLayerType.Interior, ShellLayerType.Exterior })
        {
            IList<Reference> refs;
            // Shell sides whose faces cannot be listed are skipped.
            try { refs = HostObjectUtils.GetSideFaces(muro, capa); }
            catch { continue; }
            foreach (var r in refs)
            {
                if (!(muro.GetGeometryObjectFromReference(r) is PlanarFace cara)) continue;
                if ((tf?.OfVector(cara.FaceNormal) ?? cara.FaceNormal).DotProduct(normal) < 0.99) continue;
                double d = Math.Abs(((tf?.OfPoint(cara.Origin) ?? cara.Origin) - origen).DotProduct(normal));
                if (d < distancia) { distancia = d; mejor = cara; }
            }
        }
        if (mejor == null) return null;

        var lazos = new List<List<Point2D>>();
        // Each edge loop is flattened to (distance along ejeX, height above the origin), the
        // duplicate end point of each curve is dropped, and the loop is cleaned by
        // AparejoSolver.Limpiar.
        foreach (CurveLoop lazo in mejor.GetEdgesAsCurveLoops())
        {
            var puntos = new List<Point2D>();
            foreach (Curve c in lazo)
            {
                var q = c.Tessellate();
                for (int i = 0; i < q.Count - 1; i++)
                {
                    var p = tf?.OfPoint(q[i]) ?? q[i];
                    puntos.Add(new Point2D((p - origen).DotProduct(ejeX), p.Z - origen.Z));
                }
            }
            puntos = AparejoSolver.Limpiar(puntos);
            if (puntos.Count >= 3) lazos.Add(puntos);
        }
        if (lazos.Count == 0) return null;

        // The largest loop is the face outline. It is clipped to the band 0..largo along the wall
        // and desde..hasta in height, and rejected when left under 25 cm².
        var exterior = lazos.OrderByDescending(l => Math.Abs(AparejoSolver.Area(l))).First();
        var contorno = AparejoSolver.RecortarConRect(exterior, (0, desde, largo, hasta));
        if (contorno.Count < 3 || Math.Abs(AparejoSolver.Area(contorno)) < Unidades.Cm(5) * Unidades.Cm(5)) return null;

        var region = new RegionMuro();
        region.Contorno.AddRange(contorno);
        // Inner loops are openings. Only openings that reach into the band are kept as holes, left
        // unclipped.
        foreach (var hueco in lazos.Where(l => l != exterior))
        {
            var (minS, minZ, maxS, maxZ) = AparejoSolver.Caja(hueco);
            if (maxS <= 0 || minS >= largo || maxZ <= desde || minZ >= hasta) continue;
            region.Huecos.Add(hueco);
        }
        return region;
    }

    // Pared curva: la banda desde..hasta desarrollada a lo largo del arco, con la caja de cada
    // inserto llevada a su longitud sobre el arco como hueco; null si no cabe ninguna pieza.
    private static SurfaceLayout TileParedCurva(Room amb, Wall muro, Transform tf, Arc arco, TileOptions op, string etq, double cota, double desde, double hasta)
    {
        // Centre in plan; Sentido is the winding of the arc as the boundary runs it (+1
        // counter-clockwise), the same test the brick walls use.
        var c = new XYZ(arco.Center.X, arco.Center.Y, 0);
        var inicio = arco.GetEndPoint(0);
        var medio = arco.Evaluate(0.5, true);
        var radio0 = new XYZ(inicio.X - c.X, inicio.Y - c.Y, 0);
        double theta0 = Math.Atan2(radio0.Y, radio0.X);
        double sentido = radio0.CrossProduct(new XYZ(medio.X - c.X, medio.Y - c.Y, 0)).Z >= 0 ? 1 : -1;
        double largo = arco.Length;
        // Longitud sobre el arco de un punto, por su ángulo desde el arranque en el sentido del arco.
        double Largo(XYZ p)
        {
            double o = sentido * (Math.Atan2(p.Y - c.Y, p.X - c.X) - theta0);
            while (o < -1e-6) o += 2 * Math.PI;
            while (o >= 2 * Math.PI - 1e-6) o -= 2 * Math.PI;
            return Math.Max(0, o) * arco.Radius;
        }
        var region = new RegionMuro();
        region.Contorno.AddRange(new[] { new Point2D(0, desde), new Point2D(largo, desde), new Point2D(largo, hasta), new Point2D(0, hasta) });
        foreach (var id in muro.FindInserts(true, false, true, true))
        {
            var inserto = muro.Document.GetElement(id);
            var caja = inserto == null ? null : new BoxElement(inserto, tf).Caja;
            if (caja == null) continue;
            var esquinas = EsquinasCaja(caja).ToList();
            double minS = esquinas.Min(Largo), maxS = esquinas.Max(Largo);
            double minZ = esquinas.Min(p => p.Z) - cota, maxZ = esquinas.Max(p => p.Z) - cota;
            if (maxS <= 0 || minS >= largo || maxZ <= desde || minZ >= hasta || maxS - minS > largo) continue;
            region.Huecos.Add(new List<Point2D> { new Point2D(minS, minZ), new Point2D(maxS, minZ), new Point2D(maxS, maxZ), new Point2D(minS, maxZ) });
        }
        var reparto = AparejoSolver.Resolver(new[] { region }, OpcionesReparto(op, 0, largo, desde, hasta, false));
        if (reparto.Piezas.Count == 0) return null;
        return new SurfaceLayout
        {
            Ambiente = etq, Dueño = amb.UniqueId + Messages.SufijoPared(), EsPiso = false, Cota = cota, Reparto = reparto,
            Centro = c, Radio = arco.Radius, Theta0 = theta0, Sentido = sentido
        };
    }

    // Sin cara utilizable: el rectángulo de la pared, con la caja de cada inserto como hueco.
    private static RegionMuro RegionDesdeHuecos(Wall muro, Transform tf, XYZ origen, XYZ ejeX, double largo, double desde, double hasta)
    {
        // The band is the rectangle 0..largo by desde..hasta. Each insert's transformed bounding
        // box corners give its along and height extent, which becomes a rectangular hole when it
        // overlaps the band.
        var region = new RegionMuro();
        region.Contorno.AddRange(new[] { new Point2D(0, desde), new Point2D(largo, desde), new Point2D(largo, hasta), new Point2D(0, hasta) });
        foreach (var id in muro.FindInserts(true, false, true, true))
        {
            var inserto = muro.Document.GetElement(id);
            if (inserto == null) continue;
            var caja = new BoxElement(inserto, tf).Caja;
            if (caja == null) continue;
            double minS = double.MaxValue, maxS = double.MinValue, minZ = double.MaxValue, maxZ = double.MinValue;
            foreach (var p in EsquinasCaja(caja))
            {
                double s = (p - origen).DotProduct(ejeX);
                double z = p.Z - origen.Z;
                minS = Math.Min(minS, s);
                maxS = Math.Max(maxS, s);
                minZ = Math.Min(minZ, z);
                maxZ = Math.Max(maxZ, z);
            }
            if (maxS <= 0 || minS >= largo || maxZ <= desde || minZ >= hasta) continue;
            region.Huecos.Add(new List<Point2D> { new Point2D(minS, minZ), new Point2D(maxS, minZ), new Point2D(maxS, maxZ), new Point2D(minS, maxZ) });
        }
        return region;
    }

    /// <summary>
    /// Returns the first positive value among the given parameters, reading the type before the
    /// instance, or 0 when none is positive.
    /// </summary>
    private static double LeerDimension(FamilyInstance fi, params BuiltInParameter[] ps)
    {
        foreach (var bip in ps)
        {
            double valor = fi.Symbol.get_Parameter(bip)?.AsDouble() ?? 0;
            if (valor <= 0) valor = fi.get_Parameter(bip)?.AsDouble() ?? 0;
            if (valor > 0) return valor;
        }
        return 0;
    }

    // Marco local de un tramo de pared curva: origen, dirección de la cuerda, normal y escala de la cuerda al arco.
    private static (XYZ Origen, XYZ EjeX, XYZ Normal, double Escala) MarcoCurvo(SurfaceLayout s, double s0, double s1)
    {
        // s0 and s1 are arc lengths from Theta0. For Sentido > 0 the ends lie on the arc.
        // Otherwise the radius grows to r / cos(half angle), so the chord touches the arc at its
        // middle. Escala is chord over arc length: a stretch of 1 on radius 2 gives a chord of
        // 4·sin(0.25) ≈ 0.99.
        double mitad = (s1 - s0) / s.Radio / 2;
        double rc = s.Sentido > 0 ? s.Radio : s.Radio / Math.Cos(mitad);
        XYZ PuntoEnArco(double largo)
        {
            double theta = s.Theta0 + s.Sentido * largo / s.Radio;
            return new XYZ(s.Centro.X + rc * Math.Cos(theta), s.Centro.Y + rc * Math.Sin(theta), s.Cota);
        }
        var a = PuntoEnArco(s0);
        var b = PuntoEnArco(s1);
        var x = (b - a).Normalize();
        return (a, x, XYZ.BasisZ.CrossProduct(x), a.DistanceTo(b) / Math.Max(1e-09, s1 - s0));
    }

    private static IEnumerable<XYZ> EsquinasCaja(BoundingBoxXYZ caja)
    {
        // Yields the eight corners of the box, mapped through its transform (identity when it has
        // none).
        var tf = caja.Transform ?? Transform.Identity;
        foreach (double x in new[] { caja.Min.X, caja.Max.X })
            foreach (double y in new[] { caja.Min.Y, caja.Max.Y })
                foreach (double z in new[] { caja.Min.Z, caja.Max.Z })
                    yield return tf.OfPoint(new XYZ(x, y, z));
    }

    private static OpcionesAparejo OpcionesReparto(TileOptions op, double minS, double maxS, double minZ, double maxZ, bool centrarZ)
    {
        // Along S the origin is centred when Centrado is set. Along Z it is centred only when
        // centrarZ is passed; otherwise rows start at the minimum. Joints are equal both ways, and
        // cut pieces smaller than 2 cm are governed by the solver's minimums.
        double origenS = op.Centrado ? OrigenCentrado(minS, maxS, op.Width, op.Joint) : minS;
        double origenZ = centrarZ ? OrigenCentrado(minZ, maxZ, op.Height, op.Joint) : minZ;
        return new OpcionesAparejo
        {
            LargoCara = op.Width, Alto = op.Height, JuntaHorizontal = op.Joint, JuntaVertical = op.Joint, Traba = op.Traba,
            LargoMinimo = Unidades.Cm(2), AltoMinimo = Unidades.Cm(2), OrigenS = origenS, OrigenZ = origenZ
        };
    }

    // Centra el reparto con una pieza o una junta en el medio, la que deje mayor la pieza del borde.
    private static double OrigenCentrado(double min, double max, double pieza, double junta)
    {
        // Tries a piece centred on the midpoint and a joint centred on it, and keeps the one with
        // the larger edge piece at min; ties go to the centred piece. For a span of 0..100 with 60
        // pieces and no joint, conPieza 20 leaves 20 and conJunta 50 leaves 50, so the joint is
        // centred.
        double medio = (min + max) / 2;
        double modulo = pieza + junta;
        double conPieza = medio - pieza / 2;
        double conJunta = medio + junta / 2;
        return PiezaBorde(min, conPieza, modulo, pieza) >= PiezaBorde(min, conJunta, modulo, pieza) ? conPieza : conJunta;
    }

    private static double PiezaBorde(double min, double origen, double modulo, double pieza)
    {
        // Steps back from origen by whole modules to the first piece start at or before min, then
        // measures how much of that piece lies past min. If the piece ends at or before min,
        // inside a joint, the next module's piece is measured instead. The result is capped at one
        // piece.
        double resto = origen - Math.Ceiling((origen - min) / modulo - 1e-09) * modulo + pieza - min;
        if (resto <= 0) resto += modulo;
        return Math.Min(pieza, resto);
    }

    private static bool AsegurarPlantilla(Document doc)
    {
        // Returns true at once when a schedule with this name already exists.
        if (new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>().Any(x => x.Name == Messages.EnchapesTablaNombre())) return true;
        // Builds a non-itemized Generic Models schedule grouped by family and type, with a count,
        // a hidden comments field used as a begins-with filter, and grand totals. Returns false
        // when either field cannot be scheduled.
        var vs = ViewSchedule.CreateSchedule(doc, new ElementId(BuiltInCategory.OST_GenericModel));
        vs.Name = Messages.EnchapesTablaNombre();
        var def = vs.Definition;
        var texto = SchedulableField(BuiltInParameter.SYMBOL_FAMILY_AND_TYPE_NAMES_PARAM, def) ?? SchedulableField(BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM, def);
        var ancho = SchedulableField(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, def);
        if (texto == null || ancho == null) return false;
        var campoAmbiente = def.AddField(texto);
        def.AddField(ScheduleFieldType.Count);
        var campoMarca = def.AddField(ancho);
        campoMarca.IsHidden = true;
        def.AddFilter(new ScheduleFilter(campoMarca.FieldId, ScheduleFilterType.BeginsWith, Messages.PrefijoMarca()));
        def.AddSortGroupField(new ScheduleSortGroupField(campoAmbiente.FieldId));
        def.IsItemized = false;
        def.ShowGrandTotal = true;
        def.ShowGrandTotalCount = true;
        return true;
    }

    /// <summary>
    /// Returns the schedulable field backed by the given built-in parameter, or null.
    /// </summary>
    private static SchedulableField SchedulableField(BuiltInParameter bip, ScheduleDefinition def) =>
        def.GetSchedulableFields().FirstOrDefault(f => f.ParameterId == new ElementId(bip));

    /// <summary>
    /// One surface to tile. Reparto holds pieces in local (Along, Up) coordinates. Origin, AxisX
    /// and AxisY place them in the model; for walls AxisY is the wall normal and Up maps to world
    /// Z. Cota is the floor height. A non-null Centro marks a curved wall described by Radio,
    /// Theta0 and Sentido. Dueño is the owner key used to tag and later delete shapes.
    /// </summary>
    private sealed class SurfaceLayout
    {
        public bool EsPiso;
        public double Cota;
        public ResultadoAparejo Reparto;
        public XYZ Centro;
        public double Radio;
        public double Theta0;
        public double Sentido;
        public bool Curva => Centro != null;
        public string Ambiente = Messages.Sin_();
        public string Dueño = Messages.Sin_();
        public XYZ Origin = XYZ.Zero;
        public XYZ AxisX = XYZ.BasisX;
        public XYZ AxisY = XYZ.BasisY;
    }

    /// <summary>
    /// Running totals per surface kind. Area sums each layout's net area in square feet.
    /// </summary>
    private sealed class TileTotals
    {
        public int Enteras;
        public int Cortadas;
        public double Area;
    }

    /// <summary>
    /// Reemplazadas counts deleted old shapes. Ambientes is a set of room labels, so a room with
    /// both floor and walls counts once.
    /// </summary>
    private sealed class ApplyResult
    {
        public bool Tabla;
        public int Reemplazadas;
        public HashSet<string> Ambientes { get; } = new HashSet<string>();
        public TileTotals Piso { get; } = new TileTotals();
        public TileTotals Pared { get; } = new TileTotals();
    }

    /// <summary>
    /// Writes layouts into the open transaction. _tipos caches type ids and library definition keys
    /// by type name, so each piece size is looked up or created once per run.
    /// </summary>
    private sealed class TileWriter
    {
        private readonly Document _doc;
        private readonly TileOptions _op;
        private readonly ElementId _mat;
        private readonly DirectShapeLibrary _lib;
        private readonly ElementId _cat = new ElementId(BuiltInCategory.OST_GenericModel);
        private readonly Dictionary<string, (ElementId Id, string Definicion)> _tipos = new Dictionary<string, (ElementId Id, string Definicion)>();

        public TileWriter(Document doc, TileOptions op)
        {
            _doc = doc;
            _op = op;
            _mat = AsegurarMaterial();
            _lib = DirectShapeLibrary.GetDirectShapeLibrary(doc);
        }

        public void DeleteOwnedShapes(string dueño, ApplyResult res)
        {
            // Matches shapes by this command's application id and the given owner key, so shapes
            // from other tools or rooms are left alone.
            var ids = new FilteredElementCollector(_doc).OfClass(typeof(DirectShape)).Cast<DirectShape>()
                .Where(ds => ds.ApplicationId == Messages.IdAplicacion() && ds.ApplicationDataId == dueño)
                .Select(ds => ds.Id).ToList();
            if (ids.Count > 0)
            {
                _doc.Delete(ids);
                res.Reemplazadas += ids.Count;
            }
        }

        public void WriteLayout(SurfaceLayout s, ApplyResult res)
        {
            string superficie = s.EsPiso ? Messages.Piso() : Messages.Pared();
            // The type name carries the tile name and nominal size. The thickness text uses the
            // invariant culture so names stay stable across locales.
            string tipo = string.Format(Messages.FmtTipo(), _op.Nombre, _op.WidthCm, _op.HeightCm);
            string espesor = string.Format(CultureInfo.InvariantCulture, Messages.FmtEspesor(), superficie, Unidades.ACm(_op.Thickness));
            string marca = string.Concat(Messages.PrefijoMarca(), superficie, Messages.Separador(), s.Ambiente);
            var totales = s.EsPiso ? res.Piso : res.Pared;
            var arriba = XYZ.BasisZ;
            foreach (var pieza in s.Reparto.Piezas)
            {
                DirectShape forma;
                // Rectangular pieces become instances of a shared type sized for the piece. Other
                // pieces become one-off extruded solids.
                if (pieza.Rectangular)
                {
                    // Whole pieces use the nominal size. Cut pieces are rounded down to half a
                    // centimetre.
                    double largo = pieza.Entero ? _op.Width : Redondear(pieza.Largo);
                    double alto = pieza.Entero ? _op.Height : Redondear(pieza.Alto);
                    // A cut piece that starts past its cell start is shifted by its rounding loss,
                    // so its far edge stays where the solver put it. For example, a 23.7 cm cut
                    // becomes 23.5 cm and moves 0.2 cm.
                    double corrS = pieza.StartS > pieza.CeldaS0 + 1e-06 ? pieza.Largo - largo : 0;
                    double corrZ = pieza.StartZ > pieza.CeldaZ0 + 1e-06 ? pieza.Alto - alto : 0;
                    string nombre = pieza.Entero
                        ? string.Concat(tipo, Messages.SeparadorTipo(), espesor, Messages.SufijoEntera())
                        : string.Format(CultureInfo.InvariantCulture, Messages.FmtTipoCortada(), tipo, espesor, Unidades.ACm(largo), Unidades.ACm(alto));
                    var (tipoId, definicion) = TipoRectangular(nombre, largo, alto, s.EsPiso);
                    var tf = Transform.Identity;
                    if (s.EsPiso)
                    {
                        // The floor type geometry spans -e..0 in height, so with the origin at
                        // cota the tile top sits at cota.
                        tf.Origin = s.Origin + s.AxisX.Multiply(pieza.StartS + corrS) + s.AxisY.Multiply(pieza.StartZ + corrZ) + arriba.Multiply(s.Cota);
                        tf.BasisX = s.AxisX;
                        tf.BasisY = s.AxisY;
                        tf.BasisZ = arriba;
                    }
                    else if (s.Curva)
                    {
                        // Each curved wall piece gets its own chord frame between its start and
                        // end arc lengths.
                        var (origen, ejeX, normal, _) = MarcoCurvo(s, pieza.StartS + corrS, pieza.StartS + corrS + largo);
                        tf.Origin = origen + arriba.Multiply(pieza.StartZ + corrZ);
                        tf.BasisX = ejeX;
                        tf.BasisY = normal;
                        tf.BasisZ = arriba;
                    }
                    else
                    {
                        // The wall origin is already at cota, so StartZ lifts the piece from floor
                        // height.
                        tf.Origin = s.Origin + s.AxisX.Multiply(pieza.StartS + corrS) + arriba.Multiply(pieza.StartZ + corrZ);
                        tf.BasisX = s.AxisX;
                        tf.BasisY = s.AxisY;
                        tf.BasisZ = arriba;
                    }
                    forma = DirectShape.CreateElementInstance(_doc, tipoId, _cat, definicion, tf);
                    // The type is set again if the created instance does not report it.
                    if (forma.GetTypeId() != tipoId) forma.SetTypeId(tipoId);
                }
                else
                {
                    var normal = s.AxisY;
                    List<XYZ> puntos;
                    // Floor polygons are placed at cota minus thickness and extruded upward,
                    // matching the rectangular type geometry.
                    if (s.EsPiso)
                        puntos = pieza.Poligono.Select(p => s.Origin + s.AxisX.Multiply(p.Along) + s.AxisY.Multiply(p.Up) + arriba.Multiply(s.Cota - _op.Thickness)).ToList();
                    else if (s.Curva)
                    {
                        // One chord frame spans the piece's along range. Along distances are
                        // scaled by chord over arc so the polygon fits that chord.
                        double smin = pieza.Poligono.Min(p => p.Along);
                        double smax = pieza.Poligono.Max(p => p.Along);
                        var (origen, ejeX, normalCurva, escala) = MarcoCurvo(s, smin, smax);
                        normal = normalCurva;
                        puntos = pieza.Poligono.Select(p => origen + ejeX.Multiply((p.Along - smin) * escala) + arriba.Multiply(p.Up)).ToList();
                    }
                    else
                        puntos = pieza.Poligono.Select(p => s.Origin + s.AxisX.Multiply(p.Along) + arriba.Multiply(p.Up)).ToList();

                    var curvas = new List<Curve>();
                    // Edges shorter than the short curve tolerance are dropped. With fewer than
                    // three edges left, or a failing extrusion, the piece is skipped and not
                    // counted.
                    for (int i = 0; i < puntos.Count; i++)
                    {
                        var a = puntos[i];
                        var b = puntos[(i + 1) % puntos.Count];
                        if (a.DistanceTo(b) > _doc.Application.ShortCurveTolerance) curvas.Add(Line.CreateBound(a, b));
                    }
                    if (curvas.Count < 3) continue;
                    Solid solido;
                    try
                    {
                        // Floors extrude upward and walls along the frame normal, each by the tile
                        // thickness, using the shared material.
                        solido = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { CurveLoop.Create(curvas) }, s.EsPiso ? arriba : normal, _op.Thickness, new SolidOptions(_mat, ElementId.InvalidElementId));
                    }
                    catch { continue; }
                    forma = DirectShape.CreateElement(_doc, _cat);
                    forma.SetShape(new List<GeometryObject> { solido });
                    forma.SetTypeId(TipoLibre(string.Concat(tipo, Messages.SeparadorTipo(), superficie, Messages.SufijoIrregular())));
                }
                // These tags tie the shape to this command and its surface owner, so the next run
                // deletes it. The comment carries the surface and room mark when it is writable.
                forma.ApplicationId = Messages.IdAplicacion();
                forma.ApplicationDataId = s.Dueño;
                var comentario = forma.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (comentario != null && !comentario.IsReadOnly) comentario.Set(marca);
                if (pieza.Entero) totales.Enteras++; else totales.Cortadas++;
            }
            // Area comes from the solver's net area for the whole layout.
            totales.Area += s.Reparto.AreaNeta;
            res.Ambientes.Add(s.Ambiente);
        }

        // Las piezas cortadas se redondean hacia abajo al medio centímetro (mínimo medio centímetro).
        private static double Redondear(double largo) =>
            Unidades.Cm(Math.Max(0.5, Math.Floor(Unidades.ACm(largo) * 2 + 1e-06) / 2));

        private (ElementId Id, string Definicion) TipoRectangular(string nombre, double largo, double alto, bool piso)
        {
            // Lookup order is the cache, then an existing type with this name, and only then a new
            // type built with Geometria.
            if (_tipos.TryGetValue(nombre, out var guardado)) return guardado;
            var tipo = new FilteredElementCollector(_doc).OfClass(typeof(DirectShapeType)).Cast<DirectShapeType>().FirstOrDefault(t => t.Name == nombre);
            if (tipo == null)
            {
                tipo = DirectShapeType.Create(_doc, nombre, _cat);
                tipo.SetShape(Geometria(largo, alto, piso));
            }
            string definicion = string.Concat(Messages.PrefijoDefinicion(), tipo.UniqueId);
            // The definition key is derived from the type's UniqueId and registered when the
            // library does not map it to this type.
            if (_lib.FindDefinitionType(definicion) != tipo.Id) _lib.AddDefinitionType(definicion, tipo.Id);
            var resultado = (tipo.Id, definicion);
            _tipos[nombre] = resultado;
            return resultado;
        }

        private ElementId TipoLibre(string nombre)
        {
            // Irregular pieces share a name-only type with no geometry. It is cached without a
            // definition key (Messages.Sin_()).
            if (_tipos.TryGetValue(nombre, out var guardado)) return guardado.Id;
            var tipo = new FilteredElementCollector(_doc).OfClass(typeof(DirectShapeType)).Cast<DirectShapeType>().FirstOrDefault(t => t.Name == nombre)
                       ?? DirectShapeType.Create(_doc, nombre, _cat);
            _tipos[nombre] = (tipo.Id, Messages.Sin_());
            return tipo.Id;
        }

        private IList<GeometryObject> Geometria(double largo, double alto, bool piso)
        {
            // Type geometry in local coordinates. Floors are a largo x alto rectangle at z = -e,
            // extruded up by e. Walls are a rectangle in the XZ plane, extruded along +Y by e,
            // which becomes the wall normal once placed.
            double e = _op.Thickness;
            CurveLoop lazo;
            XYZ direccion;
            if (piso)
            {
                lazo = Rectangulo(new XYZ(0, 0, -e), new XYZ(largo, 0, -e), new XYZ(largo, alto, -e), new XYZ(0, alto, -e));
                direccion = XYZ.BasisZ;
            }
            else
            {
                lazo = Rectangulo(new XYZ(0, 0, 0), new XYZ(largo, 0, 0), new XYZ(largo, 0, alto), new XYZ(0, 0, alto));
                direccion = XYZ.BasisY;
            }
            var solido = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { lazo }, direccion, e, new SolidOptions(_mat, ElementId.InvalidElementId));
            return new List<GeometryObject> { solido };
        }

        private static CurveLoop Rectangulo(XYZ a, XYZ b, XYZ c, XYZ d) =>
            CurveLoop.Create(new List<Curve> { Line.CreateBound(a, b), Line.CreateBound(b, c), Line.CreateBound(c, d), Line.CreateBound(d, a) });

        private ElementId AsegurarMaterial()
        {
            // Reuses the material with the tile material name and reapplies its appearance, or
            // creates it with a colour, class and appearance. Either way, every piece shares the
            // returned id.
            var existente = new FilteredElementCollector(_doc).OfClass(typeof(Material)).Cast<Material>().FirstOrDefault(m => m.Name == Messages.NombreMaterialEnchape());
            if (existente != null)
            {
                MaterialAppearance.ApplyAppearance(_doc, existente, new[] { Messages.EnchapesName(), Messages.ClaveApariencia1(), Messages.ClaveApariencia2(), Messages.ClaveApariencia3(), Messages.ClaveApariencia4() });
                return existente.Id;
            }
            var id = Material.Create(_doc, Messages.NombreMaterialEnchape());
            if (_doc.GetElement(id) is Material nuevo)
            {
                nuevo.Color = new Autodesk.Revit.DB.Color(214, 206, 192);
                nuevo.MaterialClass = Messages.ClaseMaterial();
                MaterialAppearance.ApplyAppearance(_doc, nuevo, new[] { Messages.EnchapesName(), Messages.ClaveApariencia1(), Messages.ClaveApariencia2(), Messages.ClaveApariencia3(), Messages.ClaveApariencia4() });
            }
            return id;
        }
    }
}
