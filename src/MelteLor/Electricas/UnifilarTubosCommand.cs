/*
 * Builds a single-line diagram for each distribution board from the circuit names written on
 * conduits. First, every conduit gets a circuit: its own, or the only one in its connected group.
 * Then each lighting fixture and socket takes the circuit of the nearest labelled conduit end and
 * a wattage from its type name, its parameters or a fixed value. The items are grouped by board
 * and circuit into DatosTablero and DatosCircuito records. Those records feed, in order, an
 * optional spreadsheet saved before the model is touched, then one drafting view per board drawn
 * inside a single transaction, and finally a report of the log lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using App.Icons;
using MelteLor.Comun;
using MelteLor.Unifilar;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

namespace MelteLor.Electricas
{
    /// <summary>
    /// Diagrama unifilar por tablero a partir de los tubos con circuito: cada luminaria o toma
    /// recibe el circuito del extremo de tubo más cercano, se suman las potencias por circuito
    /// y se crean vistas de diseño con el diagrama y, si se pide, un Excel resumen.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class UnifilarTubosCommand : ComandoSeguro
    {
        /// <summary>
        /// Used as the caption of the dialogs shown by this command.
        /// </summary>
        private const string Titulo = "Unifilar desde tubos";

        // 1 m en pies (unidades internas de Revit).
        private const double F = 3.280839895013123;

        /// <summary>
        /// Used to parse wattages from type names after any decimal comma has been turned into a
        /// dot.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Patron does two jobs: it decides whether a normalised conduit comment counts as a
        /// circuit, and its first group supplies the integer used to number and sort circuits.
        /// </summary>
        private static readonly Regex Patron = new Regex(Resources.Messages.BwP());
        /// <summary>
        /// Vatios is case-insensitive. Its optional first group is a count and its second group is
        /// the wattage per unit, so a count of 24 with 1 W gives 24 W.
        /// </summary>
        private static readonly Regex Vatios = new Regex(Resources.Messages.Bwp(), RegexOptions.IgnoreCase);

        protected override Result Ejecutar(ExternalCommandData commandData, ref string message,
            ElementSet elements)
        {
            UIApplication uiapp = commandData.Application;
            // The license check runs before the document is touched, so a refused command changes
            // nothing.
            if (!LicenseGate.IsCommandAllowed(uiapp, GetType(), true)) return Result.Cancelled;

            // Family documents have no building circuits, so they are rejected along with a
            // missing document.
            Document doc = ModoPrueba.Documento(uiapp);
            if (doc == null || doc.IsFamilyDocument)
            {
                message = Resources.Messages.ZU();
                return Result.Failed;
            }

            var tubos = new FilteredElementCollector(doc)
                .OfClass(typeof(Conduit)).Cast<Conduit>().ToList();
            // The existing board names are passed on to normalise the text written on each
            // conduit.
            HashSet<string> tableros = CircuitosTubosCommand.CollectExistingNames(doc);
            Dictionary<ElementId, string> ruta = AsignarCircuitos(tubos, tableros);
            // With no labelled conduit no fixture could get a circuit, so the command stops before
            // the form is shown.
            if (ruta.Count == 0)
            {
                Aviso.Mostrar(Resources.Messages.BWq(), Resources.Messages.BWR());
                return Result.Cancelled;
            }

            // ---- Formulario
            var f = new Formulario(Resources.Messages.BWq(),
                string.Format(Resources.Messages.BWr(), ruta.Count) + Resources.Messages.BWS());
            // The two fixed-watt fields appear only when option index 2 of the mode choice is
            // selected, matching the branch that reads them. The two demand factors default to 1.
            f.BotonAceptar = Resources.Messages.BGo();
            f.Opcion(Resources.Messages.BWs(), Resources.Messages.BWT(), new[] {
                    Resources.Messages.BWt(),
                    Resources.Messages.BWU(),
                    Resources.Messages.BWu() }, 0, true);
            f.Numero(Resources.Messages.BWV(), Resources.Messages.BWv(), 0, Resources.Messages.aRq());
            f.Numero(Resources.Messages.BWW(), Resources.Messages.BWw(), 0, Resources.Messages.aRq());
            f.MostrarSi(Resources.Messages.BWV(), Resources.Messages.BWs(), 2);
            f.MostrarSi(Resources.Messages.BWW(), Resources.Messages.BWs(), 2);
            f.Numero(Resources.Messages.BWX(), Resources.Messages.BWx(), 1, Resources.Messages.bu());
            f.Numero(Resources.Messages.BWY(), Resources.Messages.BWy(), 1, Resources.Messages.bu());
            f.SiNo(Resources.Messages.BNA(), Resources.Messages.BWZ(), true);
            f.SiNo(Resources.Messages.BWz(), Resources.Messages.BwA(), true);
            if (!f.Mostrar(uiapp)) return Result.Cancelled;

            // Mode 0 reads the wattage from the type name and falls back to parameters, mode 1
            // uses parameters only, and mode 2 uses the fixed values.
            int modo = f.LeerOpcion(Resources.Messages.BWs());
            double fdLuz = f.LeerNumero(Resources.Messages.BWX());
            double fdTomas = f.LeerNumero(Resources.Messages.BWY());

            // ---- Geometría
            // Extremos de los tubos con circuito conocido.
            var extremos = new List<(XYZ p, string Circuito)>();
            // Each labelled conduit adds both of its endpoints with the same circuit. Conduits
            // without a curve location are skipped.
            foreach (Conduit c in tubos)
            {
                if (!ruta.TryGetValue(c.Id, out string ref1)) continue;
                var lc = c.Location as LocationCurve;
                if (lc == null) continue;
                extremos.Add((lc.Curve.GetEndPoint(0), ref1));
                extremos.Add((lc.Curve.GetEndPoint(1), ref1));
            }

            // ---- Luminarias y tomas: circuito del extremo de tubo más cercano (±3,5 m en Z, 0,6 m en planta)
            var lineas = new List<LoadItem>();
            // There are two passes, one over lighting fixtures (flagged true) and one over
            // electrical fixtures (sockets). The flag later picks the demand factor and the
            // plausibility limit.
            foreach ((BuiltInCategory cat, bool esLuz) in new[] {
                (BuiltInCategory.OST_LightingFixtures, true), (BuiltInCategory.OST_ElectricalFixtures, false) })
            {
                foreach (FamilyInstance fx in new FilteredElementCollector(doc)
                    .OfCategory(cat).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
                {
                    // Instances without a point location are left out completely, not even counted
                    // as missing a circuit.
                    if (!(fx.Location is LocationPoint lp)) continue;
                    var item = new LoadItem { Instance = fx, IsLighting = esLuz };
                    // An end is a candidate only if it lies within 3.5 m vertically and within 0.6
                    // m in plan. Plan distance is compared in 0.05 m steps and ties are broken by
                    // vertical gap. For example, ends at 0.11 m and 0.12 m both round to step 2,
                    // so the lower vertical gap wins, while an end at 0.14 m rounds to step 3 and
                    // loses.
                    XYZ p = lp.Point;
                    (double Radio, double Z, string Circuito) mejor = extremos
                        .Where(ex => Math.Abs(ex.p.Z - p.Z) < 3.5 * F)
                        .Select(ex => (Radio: Math.Sqrt((ex.p.X - p.X) * (ex.p.X - p.X) +
                                                        (ex.p.Y - p.Y) * (ex.p.Y - p.Y)),
                                       ex.p.Z, ex.Circuito))
                        .Where(t => t.Radio < 0.6 * F)
                        .OrderBy(t => Math.Round(t.Radio / (0.05 * F)))
                        .ThenBy(t => Math.Abs(t.Z - p.Z)).FirstOrDefault();
                    // When no end qualifies, FirstOrDefault gives a default tuple whose circuit is
                    // null, and the item counts as without circuit.
                    item.Circuito = mejor.Circuito;

                    // In mode 2, a fixed value of zero or less leaves the wattage null, so the
                    // circuit totals become unknown rather than zero.
                    if (modo != 2) item.Watts = PotenciaDe(fx, modo == 0);
                    else
                    {
                        double fija = esLuz ? f.LeerNumero(Resources.Messages.BWV())
                                            : f.LeerNumero(Resources.Messages.BWW());
                        item.Watts = fija > 0 ? fija : (double?)null;
                    }
                    // Reading the room can throw; the error is ignored and the item keeps its
                    // default Ambiente.
                    try { item.Ambiente = fx.Room?.Name ?? Resources.Messages.bu(); } catch { }
                    lineas.Add(item);
                }
            }

            // ---- Potencia por circuito (W) y aviso de dudosas
            var porTablero = lineas.Where(g => g.Circuito != null)
                .GroupBy(g => g.Circuito.Substring(g.Circuito.IndexOf('/') + 1))
                .OrderBy(gt => gt.Key, StringComparer.Ordinal).ToList();

            // Resumen por circuito para el Excel
            var nombres = new List<DatosTablero>();
            var resumenFilas = new List<(string Tablero, object[] Fila)>();
            // A wattage above 2000 W for lighting or 5000 W for sockets is flagged for the report
            // but still counted.
            var dudosas = lineas.Where(g => g.Watts.HasValue &&
                g.Watts.Value > (g.IsLighting ? 2000 : 5000)).ToList(); // potencia fuera de un valor plausible

            // porTablero groups items by the text after the first '/' of the circuit name, or by
            // the whole name when there is none, since IndexOf gives -1. Boards are sorted
            // ordinally.
            foreach (var gt in porTablero)
            {
                var circuitos = new List<DatosCircuito>();
                // Inside a board, circuits are sorted by the integer taken from Patron's first
                // group, so circuit 2 comes before circuit 10.
                foreach (var gc in gt.GroupBy(g => g.Circuito)
                    .OrderBy(k => int.Parse(Patron.Match(k.Key).Groups[1].Value)))
                {
                    var grupo = gc.ToList();
                    // A circuit that mixes lighting and sockets gets the mixed load-type text.
                    bool todasLuz = grupo.All(g => g.IsLighting), todasTomas = grupo.All(g => !g.IsLighting);
                    string tipoCarga = todasLuz ? Resources.Messages.aOK()
                                     : todasTomas ? Resources.Messages.aOk()
                                     : Resources.Messages.Bwa();
                    // At most three distinct room names go into the description, and items still
                    // holding the default are excluded.
                    var ambientes = grupo.Select(g => g.Ambiente).Where(a => a != Resources.Messages.bu())
                        .Distinct().Take(3).ToList();
                    string descripcion = tipoCarga + (ambientes.Count > 0
                        ? Resources.Messages.Bql() + string.Join(Resources.Messages.gX(), ambientes)
                        : Resources.Messages.bu());
                    // Missing wattages count as zero in the sum, but the total is reported only
                    // when every item has one. Otherwise Potencia is null.
                    bool conTotal = grupo.All(g => g.Watts.HasValue);
                    double potencia = grupo.Sum(g => g.Watts.GetValueOrDefault());
                    // The per-unit column shows a number only when every item in the circuit has
                    // the same known wattage.
                    var wsDistintos = grupo.Select(g => g.Watts).Distinct().ToList();
                    // Mixed circuits take the larger factor; for example, light 0.8 and sockets
                    // 1.0 give 1.0.
                    double fd = todasLuz ? fdLuz : (todasTomas ? fdTomas : Math.Max(fdLuz, fdTomas));
                    string numero = Resources.Messages.zT() + Patron.Match(gc.Key).Groups[1].Value;
                    circuitos.Add(new DatosCircuito { Numero = numero, Descripcion = descripcion,
                        Potencia = conTotal ? (double?)potencia : null, Salidas = grupo.Count });
                    // Row columns are: number, description, outlet count, unit watts, installed
                    // watts, factor, demand watts. The totals row below relies on indices 2, 4 and
                    // 6.
                    resumenFilas.Add((gt.Key, new object[] { numero, descripcion, grupo.Count,
                        wsDistintos.Count == 1 && wsDistintos[0].HasValue
                            ? (object)Math.Round(wsDistintos[0].Value, 1) : Resources.Messages.BwB(),
                        conTotal ? (object)Math.Round(potencia, 1) : Resources.Messages.Bwb(), fd,
                        conTotal ? (object)Math.Round(potencia * fd, 1) : Resources.Messages.Bwb() }));
                }
                nombres.Add(new DatosTablero { Nombre = gt.Key, Circuitos = circuitos });
            }

            // ============== Excel resumen (antes de tocar el modelo) ==============
            int sinCircuito = lineas.Count(g => g.Circuito == null);
            // The first log line gives total, assigned and unassigned items. The second lists each
            // board with its circuit and outlet counts, adding the board load only when every
            // circuit has a known power.
            var log = new List<string> {
                string.Format(Resources.Messages.BwC(), lineas.Count, lineas.Count - sinCircuito, sinCircuito),
                string.Format(Resources.Messages.Bwc(), nombres.Count) +
                string.Join(Resources.Messages.gX(), nombres.Select(n =>
                    string.Format(Resources.Messages.CeQ(), n.Nombre, n.Circuitos.Count, n.SalidasTotal) +
                    (n.Circuitos.All(c => c.Potencia.HasValue)
                        ? string.Format(Resources.Messages.Ceq(), n.CargaTotal) : Resources.Messages.bu()) +
                    Resources.Messages.Sc())) };
            if (dudosas.Count > 0)
                log.Add(string.Format(Resources.Messages.BwD(), dudosas.Count, string.Join(Resources.Messages.gX(),
                    dudosas.Select(d => d.Instance.Symbol.FamilyName).Distinct().Take(3))));
            // A note is added when both factors were left at 1, meaning no demand reduction was
            // applied.
            if (fdLuz == 1 && fdTomas == 1) log.Add(Resources.Messages.Bwd());
            log.Add(Resources.Messages.BwE());

            string rutaXlsx = null;
            // The spreadsheet is written before any transaction, so a later failure in the drawing
            // step does not lose it.
            if (f.LeerSiNo(Resources.Messages.BWz()))
            {
                rutaXlsx = RutaExcel(doc);
                var xlsx = new Xlsx();
                Hoja h = xlsx.Hoja(Resources.Messages.Bwe());
                h.Titulo(Resources.Messages.BwF());
                // GroupBy keeps the order of first appearance, so boards come out in the same
                // order as porTablero.
                foreach (IGrouping<string, (string Tablero, object[] Fila)> gt in resumenFilas.GroupBy(r => r.Tablero))
                {
                    h.Vacia();
                    h.Grupo(Resources.Messages.Bwf() + gt.Key);
                    h.Encabezado(Resources.Messages.BwG(), Resources.Messages.ym(), Resources.Messages.Bwg(),
                        Resources.Messages.BwH(), Resources.Messages.Bwh(), Resources.Messages.BwI(),
                        Resources.Messages.Bwi());
                    foreach (var r in gt.ToList()) h.Fila(r.Fila);
                    var lista = gt.Select(r => r.Fila).ToList();
                    // Columns 4 and 6 are doubles under the same condition, so checking column 4
                    // is enough to sum both.
                    bool conTotales = lista.All(r => r[4] is double);
                    h.Total(Resources.Messages.Zr(), Resources.Messages.bu(), lista.Sum(r => (int)r[2]),
                        Resources.Messages.bu(),
                        conTotales ? (object)lista.Sum(r => (double)r[4]) : Resources.Messages.Bwb(),
                        Resources.Messages.bu(),
                        conTotales ? (object)lista.Sum(r => (double)r[6]) : Resources.Messages.Bwb());
                }
                // Column widths for the seven summary columns.
                h.Ancho(0, 14).Ancho(1, 46).Ancho(2, 9).Ancho(3, 16).Ancho(4, 16).Ancho(5, 12).Ancho(6, 16);

                // Hoja de salidas sin circuito (para revisarlas en vez de perderlas en el log)
                Hoja ws = xlsx.Hoja(Resources.Messages.BwJ());
                // The second sheet lists every item without a circuit by element id, kind, family,
                // type, level and comment.
                ws.Encabezado(Resources.Messages.Brf(), Resources.Messages.Bqt(), Resources.Messages.aoL(),
                    Resources.Messages.yw(), Resources.Messages.yx(), Resources.Messages.Bjm());
                foreach (LoadItem s in lineas.Where(g => g.Circuito == null))
                    ws.Fila(s.Instance.Id.ToString(),
                        s.IsLighting ? Resources.Messages.akO() : Resources.Messages.Bwj(),
                        s.Instance.Symbol.FamilyName, s.Instance.Symbol.Name,
                        doc.GetElement(s.Instance.LevelId)?.Name ?? Resources.Messages.bu(),
                        s.Instance.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString()
                            ?? Resources.Messages.bu());
                ws.Ancho(0, 10).Ancho(2, 40).Ancho(3, 50);

                // A failed save is logged and rutaXlsx is reset to null instead of stopping the
                // command.
                try
                {
                    xlsx.Guardar(rutaXlsx);
                    log.Add(Resources.Messages.Bld() + rutaXlsx);
                }
                catch (Exception ex)
                {
                    log.Add(Resources.Messages.BIn() + ex.Message);
                    rutaXlsx = null;
                }
            }

            // ---- Un diagrama por tablero, en una vista de diseño
            if (f.LeerSiNo(Resources.Messages.BNA()) && nombres.Count > 0)
            {
                // The first drafting view family type is used. Without one, no diagrams are drawn
                // and only a log line is added.
                ViewFamilyType tipo = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                    .FirstOrDefault(v => v.ViewFamily == ViewFamily.Drafting);
                if (tipo == null)
                    log.Add(Resources.Messages.BwK());
                else
                {
                    var avisos = new List<string>();
                    // The failures preprocessor has to be set on the options before Start for it
                    // to apply to this transaction.
                    using (var tx = new Transaction(doc, Resources.Messages.Bwk()))
                    {
                        var op = tx.GetFailureHandlingOptions();
                        op.SetFailuresPreprocessor(new SinAvisos());
                        tx.SetFailureHandlingOptions(op);
                        tx.Start();
                        // A single writer with text height 2.5 serves all boards, and its warnings
                        // gather in avisos.
                        var escritor = new DiagramaUnifilarCommand.DiagramWriter(doc, 2.5, avisos);
                        var vistas = new List<string>();
                        foreach (DatosTablero t in nombres)
                        {
                            // The diagram text height matches the writer's 2.5, and the diagram
                            // includes a load table.
                            DibujoUnifilar dib = Diagramador.Dibujar(t, new OpcionesDiagrama
                            {
                                AltoTexto = 2.5,
                                UnidadPotencia = Resources.Messages.aRq(),
                                CuadroDeCargas = true,
                                Origen = Resources.Messages.BwL()
                            });
                            ViewDrafting vista = DiagramaUnifilarCommand.GetOrCreateDraftingView(doc,
                                DiagramaUnifilarCommand.ValidViewName(t.Nombre) + Resources.Messages.Bwl(),
                                tipo.Id, 50);
                            // Existing contents of the view are deleted before drawing, so the
                            // view holds only this run's diagram.
                            DiagramaUnifilarCommand.DeleteViewContents(doc, vista);
                            escritor.DrawDiagram(vista, dib, 50);
                            vistas.Add(vista.Name);
                        }
                        // The count of views is logged only on a successful commit, listing at
                        // most six names plus a continuation marker.
                        if (tx.Commit() == TransactionStatus.Committed)
                            log.Add(string.Format(Resources.Messages.BwM(), vistas.Count,
                                string.Join(Resources.Messages.gX(), vistas.Take(6)),
                                vistas.Count > 6 ? Resources.Messages.Hl() : Resources.Messages.bu()));
                        // Writer warnings are logged whether or not the commit succeeded.
                        log.AddRange(avisos);
                    }
                }
            }

            if (ModoPrueba.Activo)
                ModoPrueba.Registrar(Resources.Messages.Bwm() + string.Join(Resources.Messages.aTX(), log));
            Informe.Mostrar(Resources.Messages.BWq(), Resources.Messages.BwN(), log);
            // Once the form is accepted the command reports success, even if nothing was saved or
            // drawn.
            return Result.Succeeded;
        }

        // ================= tubo → circuito =================
        /// <summary>Circuito de cada tubo; los tubos sin circuito heredan el de su grupo conectado si es único.</summary>
        private static Dictionary<ElementId, string> AsignarCircuitos(List<Conduit> tubos, HashSet<string> tableros)
        {
            var ruta = new Dictionary<ElementId, string>();
            // Each connected group is handled on its own, so a circuit never spreads across
            // unconnected conduits.
            foreach (List<Conduit> grupo in CircuitosTubosCommand.GroupConnectedConduits(tubos))
            {
                // Each conduit is paired with its own circuit, or null.
                var lados = grupo.Select(c => (Id: c.Id, C: CircuitoDeTubo(c, tableros))).ToList();
                var nombres = lados.Where(x => x.C != null).Select(x => x.C).Distinct().ToList();
                foreach ((ElementId Id, string c) in lados)
                {
                    // Unlabelled conduits inherit only when their group has exactly one distinct
                    // circuit. With none, or with two or more such as A/1 and B/2, they stay out
                    // of the map.
                    if (c != null) ruta[Id] = c;
                    else if (nombres.Count == 1) ruta[Id] = nombres[0]; // tramo sin circuito del mismo grupo
                }
            }
            return ruta;
        }

        /// <summary>
        /// Reads the conduit's instance Comments parameter and normalises it against the known
        /// board names. It returns the result only if Patron matches, otherwise null, so the
        /// conduit counts as unlabelled.
        /// </summary>
        private static string CircuitoDeTubo(Conduit c, HashSet<string> tableros)
        {
            string mark = c.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString()
                ?? Resources.Messages.bu();
            if (mark.Trim() == Resources.Messages.bu()) return null;
            string nombre = CircuitosTubosCommand.NormalizeCircuitName(mark, tableros);
            return Patron.IsMatch(nombre) ? nombre : null;
        }

        // ================= potencia de cada luminaria/toma =================
        private static double? PotenciaDe(FamilyInstance fx, bool leerNombre)
        {
            // "24x1W", "4x1W" del nombre del tipo (lo más fiable)
            if (leerNombre)
            {
                // Type name and family name are joined, so a wattage pattern in either one is
                // found. The type name is searched first.
                Match m = Vatios.Match(fx.Symbol.Name + Resources.Messages.bv() + fx.Symbol.FamilyName);
                // The count defaults to 1 when the first group is absent or not a positive
                // integer. A wattage of zero or less falls through to the parameters.
                if (m.Success && double.TryParse(m.Groups[2].Value.Replace(',', '.'),
                        NumberStyles.Float, Inv, out double w) && w > 0)
                    return (m.Groups[1].Success && int.TryParse(m.Groups[1].Value, out int n) && n > 0 ? n : 1) * w;
            }
            // Si no, parámetros de carga de la instancia o del tipo
            foreach (Parameter p in new[] { fx.get_Parameter(BuiltInParameter.FBX_LIGHT_WATTAGE),
                                            fx.LookupParameter(Resources.Messages.Bwn()),
                                            fx.LookupParameter(Resources.Messages.BwO()),
                                            fx.Symbol.LookupParameter(Resources.Messages.Bwn()),
                                            fx.Symbol.LookupParameter(Resources.Messages.BwO()),
                                            fx.LookupParameter(Resources.Messages.BGt()),
                                            fx.Symbol.LookupParameter(Resources.Messages.BGt()) })
            {
                // Only numeric parameters with a value are used. Instance parameters are tried
                // before the same names on the type, so the instance wins.
                if (p == null || !p.HasValue || p.StorageType != StorageType.Double) continue;
                double v = p.AsDouble();
                try
                {
                    // Values are stored in internal units. When the spec accepts volt-amperes or
                    // watts, the value is converted to that unit; any error leaves the raw value.
                    ForgeTypeId tipo = p.Definition.GetDataType();
                    if (UnitUtils.IsMeasurableSpec(tipo))
                    {
                        if (UnitUtils.IsValidUnit(tipo, UnitTypeId.VoltAmperes))
                            v = UnitUtils.ConvertFromInternalUnits(v, UnitTypeId.VoltAmperes);
                        else if (UnitUtils.IsValidUnit(tipo, UnitTypeId.Watts))
                            v = UnitUtils.ConvertFromInternalUnits(v, UnitTypeId.Watts);
                    }
                }
                catch { }
                // The first positive value wins, so later parameters are not read.
                if (v > 0) return v;
            }
            // Null marks the item as having unknown power, which makes its circuit total unknown.
            return null; // sin valor
        }

        /// <summary>
        /// The file goes next to the model when the model is saved on disk, otherwise to the user's
        /// Personal folder.
        /// </summary>
        private static string RutaExcel(Document doc)
        {
            string dir = !string.IsNullOrEmpty(doc.PathName) && File.Exists(doc.PathName)
                ? Path.GetDirectoryName(doc.PathName) : Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // Nombre del fichero sin caracteres no válidos
            string nombre = string.Concat((doc.Title).Split(Path.GetInvalidFileNameChars()));
            // The file name combines the title, with invalid file-name characters removed, and the
            // current time, so repeated runs write separate files.
            return Path.Combine(dir, string.Format(Resources.Messages.Bwo(), nombre, DateTime.Now));
        }

        /// <summary>
        /// LoadItem holds one fixture or socket as it passes through circuit assignment, power
        /// lookup and the summaries.
        /// </summary>
        private sealed class LoadItem
        {
            public FamilyInstance Instance;
            public bool IsLighting;
            /// <summary>
            /// Null when no labelled conduit end lies within range.
            /// </summary>
            public string Circuito;
            /// <summary>
            /// Null when no wattage was found, or when the fixed value was zero or less.
            /// </summary>
            public double? Watts;
            /// <summary>
            /// Stays at the default when the room is missing or reading it fails.
            /// </summary>
            public string Ambiente = Resources.Messages.bu();
        }
    }
}
