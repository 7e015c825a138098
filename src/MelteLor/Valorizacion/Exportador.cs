/*
 * Builds the valuation workbook for cut number actual from a measurement result and its budget. A
 * first pass groups measurements by budget item index into previous, current and total quantities,
 * or by clave when no item exists. A second pass prices those quantities, rolls item amounts up
 * into every index in Padres, and fills the Resumen totals. Five sheets are then written in a
 * fixed order: the valuation grid, per-element detail, measurements without an item, clave
 * assignments, and notes with warnings. The returned Resumen also carries overrun warnings raised
 * while the grid is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Icons;
using Autodesk.Revit.DB;
using MelteLor.Comun;

namespace MelteLor.Valorizacion
{
    /// <summary>
    /// Volcado de una medición y su presupuesto a un libro Excel.
    /// </summary>
    public static class Exportador
    {
        /// <summary>
        /// Holds the results of one Exportar call: current and accumulated money, the budget of
        /// measured items, the whole budget, the count of measured items, the output path and all
        /// warnings.
        /// </summary>
        public sealed class Resumen
        {
            public List<string> Avisos { get; } = [];
            public double Actual, Acumulado, PresupuestoModelado, PresupuestoTotal;
            public int PartidasMedidas;
            public string Ruta = Resources.Messages.bu();
        }

        /// <summary>
        /// Uses the saved model's folder when that file exists on disk and the user's Personal
        /// folder otherwise; the name comes from the yd() format with n, the cleaned title and the
        /// current time.
        /// </summary>
        public static string RutaPorDefecto(Document doc, int n)
        {
            string dir = !string.IsNullOrEmpty(doc.PathName) && File.Exists(doc.PathName)
                ? Path.GetDirectoryName(doc.PathName)! : Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // Splitting on invalid file name characters and concatenating the pieces drops them,
            // so "A/B" becomes "AB".
            string nombre = string.Concat(doc.Title.Split(Path.GetInvalidFileNameChars()));
            return Path.Combine(dir, string.Format(Resources.Messages.yd(), n, nombre, DateTime.Now));
        }

        public static Resumen Exportar(Document doc, Presupuesto pres, ResultadoMedicion med,
            int actual, string ruta)
        {
            var r = new Resumen { Ruta = ruta };
            r.Avisos.AddRange(med.Avisos);

            // Por partida: lo medido en cortes previos, en el corte actual y en total.
            // Lo que no tiene partida en el presupuesto se agrupa por su clave.
            var porPartida = new Dictionary<int, (double prev, double cur, double acum)>();
            // Every measurement passes through the loop below, so partidaDeClave holds each clave
            // that the detail sheet later looks up by indexer.
            var sinPartida = new Dictionary<string, (int elementos, double cantidad)>();
            var partidaDeClave = new Dictionary<string, Partida?>();
            foreach (Medicion m in med.Mediciones)
            {
                int i = pres.IndiceDe(m.Clave);
                partidaDeClave[m.Clave] = i >= 0 ? pres.Partidas[i] : null;
                if (i < 0)
                {
                    // A missing key leaves the default tuple (0, 0), so the first measurement of a
                    // clave stores (1, Valor).
                    sinPartida.TryGetValue(m.Clave, out var sp);
                    sinPartida[m.Clave] = (sp.elementos + 1, sp.cantidad + m.Valor);
                    continue;
                }
                porPartida.TryGetValue(i, out var acc);
                // prev only takes cuts 1 to actual-1 and cur only cut actual, while acum adds
                // every measurement whatever its Number. Example with actual 3: cuts 1, 3 and 4
                // carrying 2, 5 and 7 give prev 2, cur 5 and acum 14.
                porPartida[i] = (
                    acc.prev + (m.Number > 0 && m.Number < actual ? m.Valor : 0),
                    acc.cur + (m.Number == actual ? m.Valor : 0),
                    acc.acum + m.Valor);
            }

            // Totales de cada título: suma de los parciales, de lo previo y de lo actual de sus hijas.
            int total = pres.Partidas.Count;
            var suma = new double[total];
            var previo = new double[total];
            var enCurso = new double[total];
            for (int i = 0; i < total; i++)
            {
                Partida n = pres.Partidas[i];
                if (n.EsTitulo)
                    continue;
                // Every non-title item adds its Parcial to the whole budget, measured or not.
                r.PresupuestoTotal += n.Parcial;
                double prev = 0, cur = 0;
                if (porPartida.TryGetValue(i, out var v))
                {
                    // Quantities become money only here; an item counts as measured if it has any
                    // measurement, even one outside cuts 1..actual.
                    prev = v.prev * n.Precio;
                    cur = v.cur * n.Precio;
                    r.PresupuestoModelado += n.Parcial;
                    r.PartidasMedidas++;
                }
                // Amounts go to every index in Padres, not just the nearest title, so titles at
                // any depth get the totals of all their items.
                foreach (int pd in n.Padres)
                {
                    suma[pd] += n.Parcial;
                    previo[pd] += prev;
                    enCurso[pd] += cur;
                }
                r.Actual += cur;
                r.Acumulado += prev + cur;
            }

            var libro = new Xlsx();

            var v0 = libro.Hoja(string.Format(Resources.Messages.yE(), actual));
            v0.Titulo(string.Format(Resources.Messages.ye(), actual));
            v0.Fila(Resources.Messages.yF(), doc.Title);
            v0.Fila(Resources.Messages.yf(), pres.Archivo + Resources.Messages.yG() + pres.Hoja + Resources.Messages.yg());
            v0.Fila(Resources.Messages.yH(), string.Format(Resources.Messages.yh(), DateTime.Now));
            v0.Fila(Resources.Messages.yI(), Resources.Messages.yi());
            v0.Vacia();
            v0.Encabezado(
                Resources.Messages.bu(), Resources.Messages.bu(), Resources.Messages.yJ(), Resources.Messages.bu(), Resources.Messages.bu(), Resources.Messages.bu(),
                Resources.Messages.yj(), Resources.Messages.bu(), Resources.Messages.bu(), Resources.Messages.yK(), Resources.Messages.bu(), Resources.Messages.bu(),
                Resources.Messages.yk(), Resources.Messages.bu(), Resources.Messages.bu(), Resources.Messages.yL(), Resources.Messages.bu(), Resources.Messages.bu(),
                Resources.Messages.yl(), Resources.Messages.bu(), Resources.Messages.bu());
            v0.Encabezado(
                Resources.Messages.yM(), Resources.Messages.ym(), Resources.Messages.yN(), Resources.Messages.Bv(), Resources.Messages.yn(), Resources.Messages.yO(),
                Resources.Messages.yo(), Resources.Messages.Bv(), Resources.Messages.yP(), Resources.Messages.yo(), Resources.Messages.Bv(), Resources.Messages.yP(),
                Resources.Messages.yo(), Resources.Messages.Bv(), Resources.Messages.yP(), Resources.Messages.yo(), Resources.Messages.Bv(), Resources.Messages.yP(),
                Resources.Messages.yp(), Resources.Messages.yQ(), Resources.Messages.yq());

            for (int i = 0; i < total; i++)
            {
                Partida n = pres.Partidas[i];
                string sangria = new string(' ', System.Math.Max(0, n.Nivel - 1) * 2);
                if (n.EsTitulo)
                {
                    // A title shows its own Parcial when positive and the sum of its items
                    // otherwise; RNoCero leaves near-zero money cells blank.
                    double tot = n.Parcial > 0 ? n.Parcial : suma[i];
                    double acumTitulo = previo[i] + enCurso[i];
                    v0.Grupo(n.Codigo, sangria + n.Descripcion, null, null, null,
                        R(tot), null, null, RNoCero(previo[i]), null, null, RNoCero(enCurso[i]), null, null, RNoCero(acumTitulo), null, null,
                        null, null, null, null);
                    continue;
                }
                if (porPartida.TryGetValue(i, out var tb))
                {
                    // Accumulated and remaining cover only cuts 1..actual, while tb.acum is shown
                    // apart with its difference to Metrado. Example: Metrado 100, prev 30 and cur
                    // 20 give acum 50 and saldo 50, both at 50 %.
                    double acum = tb.prev + tb.cur;
                    double sal = n.Metrado - acum;
                    v0.Fila(
                        n.Codigo, sangria + n.Descripcion, n.Und, R(n.Metrado), R(n.Precio), R(n.Parcial),
                        R(tb.prev, n.Metrado), R(tb.prev), R(tb.prev * n.Precio),
                        R(tb.cur, n.Metrado), R(tb.cur), R(tb.cur * n.Precio),
                        R(acum, n.Metrado), R(acum), R(acum * n.Precio),
                        R(sal, n.Metrado), R(sal), R(sal * n.Precio),
                        R(tb.acum), R(tb.acum - n.Metrado), Resources.Messages.yR() + Clasificador.NombreClase(n.Clave.Split('|')[0]) + Resources.Messages.Hm() + Clasificador.NombreMedida(n.Clave.Split('|')[1]));
                    // Warns when the total measured exceeds Metrado by more than 5 %; items with
                    // Metrado 0 are never checked. Example: Metrado 100 and 106 measured passes
                    // 105 and reports 6 %.
                    if (n.Metrado > 0 && tb.acum > n.Metrado * 1.05)
                        r.Avisos.Add(string.Format(
                            Resources.Messages.yr(),
                            n.Codigo, Recortar(n.Descripcion, 50), tb.acum, n.Und, n.Metrado, (tb.acum / n.Metrado - 1) * 100));
                }
                else
                {
                    // Unmeasured items get one of two notes, chosen by whether the clave ends with
                    // yS(); all measurement cells stay blank.
                    string nota = n.Clave.EndsWith(Resources.Messages.yS()) ? Resources.Messages.yT() : Resources.Messages.ys();
                    v0.Fila(n.Codigo, sangria + n.Descripcion, n.Und, R(n.Metrado), R(n.Precio), R(n.Parcial),
                        null, null, null, null, null, null, null, null, null, null, null, null, null, null, nota);
                }
            }
            v0.Vacia();
            // Previous is derived as Acumulado minus Actual, and remaining as PresupuestoModelado
            // minus Acumulado, so this row covers measured items only.
            v0.Total(
                Resources.Messages.bu(), Resources.Messages.yt(), null, null, null, R(r.PresupuestoModelado),
                null, null, R(r.Acumulado - r.Actual), null, null, R(r.Actual), null, null, R(r.Acumulado),
                null, null, R(r.PresupuestoModelado - r.Acumulado), null, null, null);
            // These indices follow the 21-column header order above, with index 20 as the note
            // column; reordering columns means updating them.
            v0.Ancho(0, 13).Ancho(1, 58).Ancho(2, 6).Ancho(20, 34).Congelar(8, 2);

            var v1 = libro.Hoja(Resources.Messages.yU());
            v1.Titulo(string.Format(Resources.Messages.yu(), actual));
            v1.Fila(Resources.Messages.yV());
            v1.Vacia();
            v1.Encabezado(Resources.Messages.Bw(), Resources.Messages.yv(), Resources.Messages.yM(), Resources.Messages.yW(), Resources.Messages.Hz(), Resources.Messages.yw(),
                Resources.Messages.yX(), Resources.Messages.yx(), Resources.Messages.yY(), Resources.Messages.yN(), Resources.Messages.Bv());
            // Only cuts 1..actual are listed: the current cut first, since true sorts before false
            // when descending, then by item code with BfI() for measurements without an item, then
            // Cota and Axis.
            foreach (Medicion m in med.Mediciones
                .Where(m => m.Number > 0 && m.Number <= actual)
                .OrderByDescending(m => m.Number == actual)
                .ThenBy(m => partidaDeClave[m.Clave]?.Codigo ?? Resources.Messages.BfI())
                .ThenBy(m => m.Cota).ThenBy(m => m.Axis))
            {
                Partida? pn = partidaDeClave[m.Clave];
                string tipo = doc.GetElement(m.Element.GetTypeId())?.Name ?? Resources.Messages.bu();
                v1.Fila(
                    m.Number, m.Number == actual ? Resources.Messages.yZ() : Resources.Messages.yy(), pn?.Codigo ?? Resources.Messages.yz(), pn == null ? Resources.Messages.bu() : Recortar(pn.Descripcion, 70),
                    Clasificador.NombreClase(m.Clase) + Resources.Messages.Hm() + Clasificador.NombreMedida(m.Medida), tipo, m.Element.Id.Value, m.Nivel, m.Axis,
                    Clasificador.Unidad(m.Medida), R(m.Valor));
            }
            v1.Ancho(3, 50).Ancho(4, 34).Ancho(5, 34).Congelar(4, 0);

            var v2 = libro.Hoja(Resources.Messages.ZA());
            v2.Titulo(Resources.Messages.Za());
            v2.Fila(Resources.Messages.ZB());
            v2.Vacia();
            v2.Encabezado(Resources.Messages.Hz(), Resources.Messages.Zb(), Resources.Messages.yN(), Resources.Messages.ZC(), Resources.Messages.yp());
            foreach (var (k, v) in sinPartida.OrderBy(kv => kv.Key))
            {
                // Each clave is split at '|' into the class id and the medida.
                string[] bi = k.Split('|');
                v2.Fila(Clasificador.NombreClase(bi[0]), Clasificador.NombreMedida(bi[1]),
                    Clasificador.Unidad(bi[1]), v.elementos, R(v.cantidad));
            }

            var v3 = libro.Hoja(Resources.Messages.Zc());
            v3.Titulo(Resources.Messages.ZD());
            v3.Vacia();
            v3.Encabezado(Resources.Messages.Hz(), Resources.Messages.Zb(), Resources.Messages.yM(), Resources.Messages.ym());
            // A clave that PartidaDe cannot resolve shows Zd() in the code column.
            foreach (string clave in pres.Asignacion.Keys.OrderBy(c => c))
            {
                string[] bi = clave.Split('|');
                Partida? pn = pres.PartidaDe(clave);
                v3.Fila(Clasificador.NombreClase(bi[0]), Clasificador.NombreMedida(bi[1]),
                    pn == null ? Resources.Messages.Zd() : pn.Codigo, pn?.Descripcion ?? Resources.Messages.bu());
            }
            v3.Ancho(3, 70).Congelar(3, 0);

            var v4 = libro.Hoja(Resources.Messages.ZE());
            v4.Titulo(Resources.Messages.Ze());
            foreach (string linea in new[]
                {
                    Resources.Messages.ZF(), Resources.Messages.Zf(), Resources.Messages.ZG(), Resources.Messages.Zg(),
                    Resources.Messages.ZH(), Resources.Messages.Zh(), Resources.Messages.ZI()
                })
                v4.Fila(Resources.Messages.Zi() + linea);
            // This must come after the grid loop, which appends overrun warnings; the header line
            // is written only when there is at least one warning.
            if (r.Avisos.Count > 0)
            {
                v4.Vacia();
                v4.Fila(Resources.Messages.ZJ());
                foreach (string aviso in r.Avisos)
                    v4.Fila(Resources.Messages.Zi() + aviso);
            }
            v4.Ancho(0, 140);

            // The file is written only here; if Guardar throws, no Resumen is returned.
            libro.Guardar(ruta);
            return r;
        }

        private static object R(double v) => Math.Round(v, 2);
        /// <summary>
        /// Values that would round to zero become blank: 0.004 gives null and 0.006 gives 0.01.
        /// </summary>
        private static object? RNoCero(double v) => Math.Abs(v) < 0.005 ? null : Math.Round(v, 2);
        /// <summary>
        /// Gives the percentage of total, blank when total is 0 or less: 25 of 200 gives 12.5.
        /// </summary>
        private static object? R(double v, double total) => total > 0 ? Math.Round(v / total * 100.0, 2) : null;
        /// <summary>
        /// Longer texts keep max-1 characters plus Hl(), so a 60-character description with max 50
        /// keeps 49.
        /// </summary>
        private static string Recortar(string texto, int max) => texto.Length > max ? texto.Substring(0, max - 1) + Resources.Messages.Hl() : texto;
    }
}
