/*
 * Builds a rebar purchase plan for one Revit document and reports it as a drawing table, a
 * spreadsheet and a text report. The public Ejecutar reads options from a form, collects bar
 * positions grouped by host, and turns each bar into RebarPiece objects keyed by bar type. Pieces
 * longer than the stock length are split into full stock lengths plus a remainder. Each type's
 * pieces are then packed into StockBar plans. The same summary tuples drive the drafting table
 * inside one transaction, then ExportarExcel and the final report, in that order.
 */
#region Imports
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Annotations;
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Geometry;
using MelteLor.Comun;
using MelteLor.Metrados;
using Messages = global::Resources.Messages;
#endregion

namespace MelteLor.Acero
{
    /// <summary>
    /// Despiece de compra de armadura por diámetro.
    ///
    /// Recorre las varillas del modelo (o de la selección), parte las barras
    /// más largas que la varilla comercial con su empalme y reparte las piezas
    /// en varillas comerciales con First‑Fit Decreasing, reutilizando el
    /// retazo. Dibuja una tabla resumen en una vista de dibujo, exporta el
    /// detalle a Excel y muestra un informe con el plan por diámetro.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class DespieceVarillasCommand : ComandoSeguro
    {
        private const string Titulo = "Despiece y compra de varillas";
        /// <summary>
        /// Revit stores lengths in feet; dividing by F turns them into metres, the unit of every
        /// length the command compares with the stock length.
        /// </summary>
        private const double F = 3.280839895013123;

        /// <summary>
        /// Revit's entry point only forwards the application, so the same work can run from the
        /// public overload without ExternalCommandData.
        /// </summary>
        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
            => Ejecutar(commandData.Application, ref message);

        public Result Ejecutar(UIApplication app, ref string message)
        {
            // A refused license ends the command as Cancelled before any document access.
            if (!LicenseGate.IsCommandAllowed(app, GetType(), true)) return Result.Cancelled;

            // ModoPrueba supplies the document in test mode; family documents are rejected, since
            // they hold no project rebar to count.
            Document documento = ModoPrueba.Documento(app);
            if (documento is null || documento.IsFamilyDocument)
            {
                message = Messages.ZU();
                return Result.Failed;
            }

            // In test mode the selection comes from ModoPrueba instead of the active UI document;
            // a null in either case becomes an empty list.
            List<ElementId> seleccion = ModoPrueba.Activo
                ? ModoPrueba.Seleccion ?? new List<ElementId>()
                : app.ActiveUIDocument?.Selection.GetElementIds().ToList()
                  ?? new List<ElementId>();

            Formulario formulario = new Formulario(Messages.Du(), Messages.bxa());
            formulario.BotonAceptar = Messages.bxB();
            // Option index 1 means selection and is preselected only when something is selected;
            // the defaults are stock length 9.0, lap factor 0.0 and offcut threshold 1.0.
            formulario.Opcion(Messages.aHY(), Messages.bxb(), new string[] { Messages.ahB(), string.Format(Messages.BLV(), seleccion.Count) },
                              seleccion.Count > 0 ? 1 : 0, true);
            formulario.Numero(Messages.bxC(), Messages.bxc(), 9.0, Messages.aol());
            formulario.Numero(Messages.bxD(), Messages.bxd(), 0.0, Messages.Un());
            formulario.Numero(Messages.bxE(), Messages.bxe(), 1.0, Messages.aol());
            if (!formulario.Mostrar(app)) return Result.Cancelled;

            // The stock length is clamped to 3..24 and negative lap or offcut inputs become zero,
            // so later splitting always starts from a positive stock length.
            double varilla = ValueHelpers.Clamp(formulario.LeerNumero(Messages.bxC()), 3.0, 24.0);
            double empalme = Math.Max(0.0, formulario.LeerNumero(Messages.bxD()));
            double retazo = Math.Max(0.0, formulario.LeerNumero(Messages.bxE()));

            var porHuesped = RebarPositionTools.GroupRebarsByHost(documento);
            IEnumerable<Element> rebars;
            // A selected host contributes all its bars; otherwise only bars whose own id is
            // selected count. Choosing selection with nothing selected falls back to the whole
            // model.
            if (formulario.LeerOpcion(Messages.aHY()) == 1 && seleccion.Count > 0)
            {
                HashSet<ElementId> ids = new HashSet<ElementId>(seleccion);
                // Distinct: si se selecciona el host y su misma barra, cada varilla se cuenta
                // una sola vez.
                rebars = porHuesped.SelectMany(g => ids.Contains(g.Key) ? g.Value : g.Value.Where(e => ids.Contains(e.Id))).Distinct();
            }
            else
            {
                rebars = porHuesped.Values.SelectMany(g => g);
            }

            // tipos and saltados are handed to MetradoServicio.GetBarWeight on every bar position; saltados
            // is shown, without duplicates, at the end of the report.
            Dictionary<ElementId, (string Tipo, double Diametro, double Masa)> tipos
                = new Dictionary<ElementId, (string, double, double)>();
            List<string> saltados = new List<string>();
            Dictionary<string, (double Diametro, double Masa, List<RebarPiece> Piezas)> grupos
                = new Dictionary<string, (double, double, List<RebarPiece>)>();
            int unidades = 0;
            int empalmadas = 0;
            // Holds the longest bar length seen over every bar, spliced or not, and is only
            // printed in the report.
            double maxEmpalme = 0;
            foreach (Element rebar in rebars)
            {
                Element host = documento.GetElement(RebarPositionTools.GetRebarHostId(rebar));
                // The label is the host's category name and type name (or element name), trimmed;
                // bars without a host get one fixed label.
                string elemento = host is null ? Messages.bxF()
                    : ((host.Category?.Name + Messages.bv()
                        + ((host as FamilyInstance)?.Symbol?.Name ?? host.Name)).Trim());
                foreach (RebarPositionTools.BarPosition d in RebarPositionTools.EnumerateBarPositions(rebar))
                {
                    (string tipo, double diametroMM, double masaKg) = MetradoServicio.GetBarWeight(d.Tipo, tipos, saltados);
                    // A group is created only when its first piece arrives, so every group later
                    // has at least one piece and at least one plan.
                    if (!grupos.TryGetValue(tipo, out (double Diametro, double Masa, List<RebarPiece> Piezas) grupo))
                        grupos[tipo] = grupo = (diametroMM, masaKg, new List<RebarPiece>());

                    // Rounds up to whole centimetres; the 1e-6 keeps float noise from adding a
                    // centimetre, e.g. 234.0000001 hundredths gives 2.34, while 234.1 gives 2.35.
                    double lon = Math.Ceiling(d.Largo / F * 100.0 - 1e-6) / 100.0;
                    maxEmpalme = Math.Max(maxEmpalme, lon);
                    unidades++;
                    // Pieces without a host carry -1 as host id in the spreadsheet.
                    long idHost = host?.Id.Value ?? -1L;
                    if (lon <= varilla)
                    {
                        grupo.Piezas.Add(new RebarPiece(lon, elemento, idHost, false));
                        continue;
                    }

                    // Barra más larga que la varilla: se parte en varillas completas
                    // que se solapan empalme·d; el último tramo es el sobrante.
                    double solape = empalme * diametroMM / 1000.0;
                    // A lap of 90% of the stock length or more is dropped; with it kept, each pass
                    // shortens resto by at least a tenth of a stock length, so the loop always
                    // ends.
                    if (solape >= varilla * 0.9) solape = 0.0;
                    empalmadas++;
                    double resto = lon;
                    // Example with stock 9, lap factor 40 and a 16 mm bar: lap 0.64, a 20 m bar
                    // gives 9, 9 and a remainder of 20−9+0.64−9+0.64 = 3.28.
                    while (resto > varilla)
                    {
                        grupo.Piezas.Add(new RebarPiece(varilla, elemento, idHost, true));
                        resto = resto - varilla + solape;
                    }
                    grupo.Piezas.Add(new RebarPiece(Math.Round(resto, 2), elemento, idHost, true));
                }
            }

            // Reached when the chosen scope holds no bar positions; the message varies with
            // whether selection was chosen.
            if (unidades == 0)
            {
                Aviso.Mostrar(Messages.Du(), Messages.bxf()
                    + (formulario.LeerOpcion(Messages.aHY()) == 1 ? Messages.bxg() : Messages.bxG()));
                return Result.Cancelled;
            }

            // First‑Fit Decreasing: cada barra se coloca en el plan con menos retazo
            // que todavía quepa; si no cabe en ninguno se abre un plan nuevo. Los
            // planes no se cierran: el retazo sigue disponible para cortar barras
            // menores mientras alguno quepa.
            Dictionary<string, List<StockBar>> planes = new Dictionary<string, List<StockBar>>();
            foreach (KeyValuePair<string, (double Diametro, double Masa, List<RebarPiece> Piezas)> kv in grupos)
            {
                string tipo = kv.Key;
                (double _, double _, List<RebarPiece> piezas) = kv.Value;
                List<StockBar> lista = new List<StockBar>();
                // Pieces are placed longest first. Example with stock 9 and pieces 6, 5, 3, 3: 6
                // and 5 each open a plan (free 3 and 4), the first 3 goes to the plan with free 3,
                // the second to the other, giving two plans.
                foreach (RebarPiece barra in piezas.OrderByDescending(e => e.Largo))
                {
                    StockBar plan = lista.Where(e => e.Libre >= barra.Largo - 1e-9).OrderBy(e => e.Libre).FirstOrDefault();
                    if (plan is null)
                    {
                        // Every piece is at most one stock length, so a fresh plan always takes it
                        // and Libre stays non-negative within rounding.
                        plan = new StockBar { Libre = varilla };
                        lista.Add(plan);
                    }
                    plan.Piezas.Add(barra);
                    plan.Libre -= barra.Largo;
                }
                planes[tipo] = lista;
            }

            List<(string Tipo, double Diametro, double Masa, int Ud, double Largo, int Planes, double Sobrante, double Desperdicio)> resumen =
                grupos
                    .OrderBy(k => k.Value.Diametro)
                    .Select(k =>
                    {
                        List<StockBar> sk = planes[k.Key];
                        double largo = k.Value.Piezas.Sum(e => e.Largo);
                        // Free length at or above the offcut threshold (and over 5 mm) counts as
                        // reusable offcut; below the threshold it counts as waste.
                        double restoCortable = sk.Where(e => e.Libre >= retazo && e.Libre > 0.005)
                                                 .Sum(e => e.Libre);
                        double restoExceso = sk.Where(e => e.Libre < retazo).Sum(e => e.Libre);
                        return (k.Key, k.Value.Diametro, k.Value.Masa, k.Value.Piezas.Count, largo, sk.Count, restoCortable, restoExceso);
                    })
                    .ToList();

            using (Transaction tr = new Transaction(documento, Messages.bxH()))
            {
                // SinAvisos is set as the failures preprocessor on this transaction before it
                // starts.
                FailureHandlingOptions fallos = tr.GetFailureHandlingOptions();
                fallos.SetFailuresPreprocessor(new SinAvisos());
                tr.SetFailureHandlingOptions(fallos);
                tr.Start();

                ViewDrafting dibujo = TablaDibujo.Vista(documento, Messages.bxh());
                List<(string[] Celdas, bool Destacar)> filasTabla = new List<(string[], bool)>();
                filasTabla.Add((new[] { Messages.bxI(), Messages.bxi(), Messages.bxJ(), Messages.bxj(), Messages.bxK() + varilla.ToString(Messages.pT(), Cultura) + Messages.Rx(), Messages.bxk(), Messages.bxL() }, true));
                foreach ((string tipo, double _, double masaKg, int ud, double largo, int plans, double _, double rest) in resumen)
                {
                    // Weight is length times mass per metre; purchase weight is plans × stock ×
                    // mass; waste % is waste over bought length, e.g. 1 m over 2 plans of 9 m
                    // gives 5.6%. Plans is never zero here.
                    filasTabla.Add((new[] { Messages.bxl() + tipo, ud.ToString(Messages.Xx(), Cultura), largo.ToString(Messages.BMV(), Cultura) + Messages.Rx(), (largo * masaKg).ToString(Messages.BMs(), Cultura) + Messages.bxM(), plans.ToString(Messages.Xx(), Cultura), (plans * varilla * masaKg).ToString(Messages.BMs(), Cultura) + Messages.bxM(), (rest / (plans * varilla) * 100).ToString(Messages.XZ(), Cultura) + Messages.aGM() }, false));
                }
                // The totals row sums units, net weight, plans and purchase weight; the length and
                // waste cells hold Messages.bu() because lengths of different diameters are not
                // added here.
                filasTabla.Add((new[] { Messages.Zr(), resumen.Sum(e => e.Ud).ToString(Messages.Xx(), Cultura), Messages.bu(), resumen.Sum(e => e.Largo * e.Masa).ToString(Messages.BMs(), Cultura) + Messages.bxM(), resumen.Sum(e => e.Planes).ToString(Messages.Xx(), Cultura), resumen.Sum(e => e.Planes * varilla * e.Masa).ToString(Messages.BMs(), Cultura) + Messages.bxM(), Messages.bu() }, true));
                // The returned y is where the table ends and places the notes directly under it.
                double yOrigen = TablaDibujo.Tabla(documento, dibujo, Messages.bxm(), filasTabla,
                    new[] { 26.0, 20, 32, 28, 36, 38, 30 }, 0.0, 0.0, 7.0);

                // Notas de resumen (descarte y empalmadas) bajo la tabla.
                List<string> notas = new List<string> { Messages.bxN(),
                    Messages.bxn() + varilla.ToString(Messages.pT(), Cultura) + Messages.bxO() + retazo.ToString(Messages.pT(), Cultura) + Messages.bxo() };
                if (empalmadas > 0)
                    notas.Add(empalme > 0
                        ? string.Format(Messages.bxp(), empalmadas, empalme)
                        : string.Format(Messages.bxP(), empalmadas));
                TablaDibujo.Notas(documento, dibujo, notas, 0.0, yOrigen);

                tr.Commit();
            }

            // Informe de texto: resumen por diámetro y ruta del Excel exportado.
            string carpeta = RutaInforme(documento);
            List<string> filas = new List<string>();
            // An export failure does not stop the command: the error text goes into the report and
            // the folder line is dropped.
            try
            {
                ExportarExcel(documento, resumen.ToList(), planes, grupos, varilla, retazo, carpeta);
            }
            catch (Exception ex)
            {
                carpeta = Messages.bu();
                filas.Add(Messages.BIn() + ex.Message);
            }
            // Each line repeats the table row and adds the reusable offcut in metres beside the
            // waste percentage.
            foreach ((string Tipo, double Diametro, double Masa, int Ud, double Largo, int Planes, double Sobrante, double Desperdicio) fila in resumen)
            {
                filas.Add(string.Format(Messages.bxQ(), fila.Tipo, fila.Ud, fila.Largo.ToString(Messages.BMs(), Cultura), fila.Planes, varilla, (fila.Planes * varilla * fila.Masa).ToString(Messages.Xx(), Cultura))
                    + Messages.bxq() + fila.Sobrante.ToString(Messages.BMs(), Cultura) + Messages.bxR()
                    + (fila.Desperdicio / (fila.Planes * varilla) * 100).ToString(Messages.XZ(), Cultura) + Messages.bxr());
            }
            if (empalmadas > 0)
            {
                filas.Add(empalme > 0
                    ? string.Format(Messages.bxs(), empalmadas, maxEmpalme.ToString(Messages.JO(), Cultura), empalme)
                    : string.Format(Messages.bxS(), empalmadas, maxEmpalme.ToString(Messages.JO(), Cultura)));
            }
            filas.Add(Messages.bxT());
            // The path line is added only when carpeta is non-empty.
            if (carpeta.Length > 0)
            {
                filas.Add(Messages.bxt() + carpeta);
            }
            filas.AddRange(saltados.Distinct());

            Informe.Mostrar(Messages.Du(),
                string.Format(Messages.bxU(), unidades, resumen.Sum(e => e.Planes),
                              varilla, resumen.Sum(e => e.Planes * varilla * e.Masa).ToString(Messages.Xx(), Cultura)),
                filas);
            return Result.Succeeded;
        }

        private static readonly CultureInfo Cultura = CultureInfo.GetCultureInfo(Messages.aiR());

        /// <summary>
        /// One cut piece in metres; DeEmpalme marks pieces produced by splitting an over-long bar.
        /// </summary>
        private sealed record RebarPiece(double Largo, string Elemento, long IdHuesped, bool DeEmpalme);

        /// <summary>
        /// One purchased stock bar; Libre starts at the stock length and drops by each piece placed
        /// in it.
        /// </summary>
        private sealed class StockBar
        {
            public double Libre;
            public List<RebarPiece> Piezas = new List<RebarPiece>();
        }

        private static string RutaInforme(Document d)
        {
            // The file goes next to the saved model when it exists on disk, else to the user's
            // Personal folder; invalid file-name characters are removed from the title.
            string carpeta = !string.IsNullOrEmpty(d.PathName) && File.Exists(d.PathName)
                             ? Path.GetDirectoryName(d.PathName)
                             : Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            string nombre = string.Concat(d.Title.Split(Path.GetInvalidFileNameChars()));
            return Path.Combine(carpeta, string.Format(Messages.bxu(), nombre, DateTime.Now));
        }

        /// <summary>
        /// Writes three sheets: the per-type summary, the distinct cutting patterns per type, and
        /// the piece detail per host, then saves to ruta.
        /// </summary>
        private static void ExportarExcel(Document d, List<(string Tipo, double Diametro, double Masa, int Ud, double Largo, int Planes, double Sobrante, double Desperdicio)> resumen,
                             Dictionary<string, List<StockBar>> planes,
                             Dictionary<string, (double Diametro, double Masa, List<RebarPiece> Piezas)> porDiametro,
                             double varilla, double retazo, string ruta)
        {
            Xlsx libro = new Xlsx();
            Hoja hoja = libro.Hoja(Messages.bxV());
            hoja.Titulo(Messages.bxv() + d.Title);
            hoja.Fila(Messages.aCw(), DateTime.Now.ToString(Messages.aCX()));
            hoja.Fila(Messages.bxW(), varilla);
            hoja.Vacia();
            hoja.Encabezado(Messages.acg(), Messages.bxw(), Messages.bxX(), Messages.acB(), Messages.bxx(), Messages.bxY(), Messages.bxy(), Messages.bxZ(), Messages.bxz());
            foreach ((string tipo, double _, double masaKg, int ud, double largo, int plans, double sobrante, double rest) in resumen)
            {
                hoja.Fila(tipo, ud, Math.Round(largo, 2), Math.Round(largo * masaKg, 1), plans, Math.Round(plans * varilla * masaKg, 1),
                          Math.Round(sobrante, 2), Math.Round(rest, 2), Math.Round(rest / (plans * varilla) * 100.0, 1));
            }
            hoja.Total(Messages.aoJ(), resumen.Sum(e => e.Ud), Math.Round(resumen.Sum(e => e.Largo), 2), Math.Round(resumen.Sum(e => e.Largo * e.Masa), 1), resumen.Sum(e => e.Planes), Math.Round(resumen.Sum(e => e.Planes * varilla * e.Masa), 1));
            hoja.Ancho(0, 12).Ancho(4, 18).Ancho(5, 20);

            Hoja planesHoja = libro.Hoja(Messages.bYA());
            planesHoja.Encabezado(Messages.acg(), Messages.bYa(), Messages.bYB(), Messages.bYb(), Messages.bYC());
            foreach ((string tipo, double _, double _, int _, double _, int _, double _, double _) in resumen)
            {
                // Plans with the same cut pattern are merged; pieces were added longest first, so
                // equal sets of lengths give the same key string. Most frequent patterns come
                // first.
                foreach (IGrouping<string, StockBar> grp in planes[tipo].GroupBy(s => string.Join(Messages.SY(), s.Piezas.Select(p => p.Largo.ToString(Messages.JO(), CultureInfo.InvariantCulture)))).OrderByDescending(s => s.Count()))
                {
                    double libre = grp.First().Libre; // Mismo plan → mismo retazo.
                    // The status column distinguishes a fully used bar (under 5 mm free), a
                    // reusable offcut and waste, using the same thresholds as the summary.
                    planesHoja.Fila(tipo, grp.Count(), grp.Key, Math.Round(libre, 2),
                                    libre < 0.005 ? Messages.zp()
                                    : libre >= retazo ? Messages.bYD() : Messages.bYc());
                }
            }
            // The pattern column is widened and the header row frozen.
            planesHoja.Ancho(2, 60).Congelar(1, 0);

            Hoja detalle = libro.Hoja(Messages.bYd());
            detalle.Encabezado(Messages.Hz(), Messages.Brf(), Messages.acg(), Messages.bYE(), Messages.acf(), Messages.bYe(), Messages.BrD());
            foreach (KeyValuePair<string, (double Diametro, double Masa, List<RebarPiece> Piezas)> entrada in porDiametro.OrderBy(k => k.Value.Diametro))
            {
                // Identical pieces from the same host, length and splice flag collapse into one
                // row with a count, sorted by label then host id.
                foreach (IGrouping<(string Elemento, long IdHuesped, double Largo, bool DeEmpalme), RebarPiece> barras in entrada.Value.Piezas.GroupBy(p => (p.Elemento, p.IdHuesped, p.Largo, p.DeEmpalme)).OrderBy(b => b.Key.Elemento).ThenBy(b => b.Key.IdHuesped))
                {
                    (string elemento, long huesped, double largo, bool empalme) = barras.Key;
                    detalle.Fila(elemento, huesped, entrada.Key, largo, barras.Count(), Math.Round(largo * barras.Count(), 2),
                                 empalme ? Messages.bYF() : Messages.bu());
                }
            }
            detalle.Ancho(0, 40).Congelar(1, 0);

            libro.Guardar(ruta);
        }
    }
}
