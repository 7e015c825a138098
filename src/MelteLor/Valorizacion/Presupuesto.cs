/*
 * Reads every sheet of a spreadsheet workbook and finds the one whose first 80 rows hold a header
 * with a unit column followed by metrado and precio columns. The rows below that header become a
 * flat list of Partida entries, each with a Padres list pointing back to its enclosing title rows.
 * Sheets are ranked by leaf count plus large bonuses from their normalized names, and the winning
 * sheet is classified and given a default key-to-index assignment. The whole object round-trips as
 * JSON in one field of a DataStorage entity in the Revit document. Norm supplies the accent-free
 * uppercase form used for every text comparison.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using MelteLor.Comun;

namespace MelteLor.Valorizacion
{
    public sealed class Presupuesto
    {
        private const string Campo = "Json";

        public string Archivo { get; set; } = "";
        public string Hoja { get; set; } = "";
        public DateTime Importado { get; set; } = DateTime.Now;
        public List<Partida> Partidas { get; set; } = new List<Partida>();
        /// <summary>Clave de partida → índice asignado.</summary>
        public Dictionary<string, int> Asignacion { get; set; } = new Dictionary<string, int>();

        /// <summary>
        /// Leaf rows only, meaning rows with a unit and a quantity or price; titles are excluded.
        /// </summary>
        public IEnumerable<Partida> Hojas
        {
            get { return Partidas.Where(p => !p.EsTitulo); }
        }

        /// <summary>Índices de las partidas-hoja agrupados por clave.</summary>
        public Dictionary<string, List<int>> Candidatas()
        {
            // Titles and rows with an empty Clave are skipped. Indices are added in list order, so
            // the first entry of each group is the earliest row in the sheet, which
            // AsignarPorDefecto relies on.
            var m = new Dictionary<string, List<int>>();
            for (int i = 0; i < Partidas.Count; i++)
            {
                var p = Partidas[i];
                if (p.EsTitulo || p.Clave.Length == 0) continue;
                List<int> l;
                if (!m.TryGetValue(p.Clave, out l)) m[p.Clave] = l = new List<int>();
                l.Add(i);
            }
            return m;
        }

        /// <summary>
        /// Returns -1 when the key is unassigned, when the stored index falls outside Partidas, or
        /// when it points to a title, so an Asignacion loaded from JSON can only yield a leaf row.
        /// </summary>
        public int IndiceDe(string clave)
        {
            int i;
            if (Asignacion.TryGetValue(clave, out i) && i >= 0 && i < Partidas.Count && !Partidas[i].EsTitulo) return i;
            return -1;
        }

        public Partida PartidaDe(string clave)
        {
            int i = IndiceDe(clave);
            return i < 0 ? null : Partidas[i];
        }

        // ===================== Importación =====================

        public static Presupuesto Importar(string ruta)
        {
            var hojas = XlsxLector.Leer(ruta, 30000);
            // Starts at -1 so any detected sheet, even one with no leaves, beats the initial
            // value.
            Presupuesto mejor = null;
            int mejorScore = -1;
            foreach (var h in hojas)
            {
                var p = DetectarYExtraer(h);
                if (p == null) continue;
                // La hoja "S10" / presupuesto ganan por sobre un glosario o insumos cualquiera.
                string n = Norm(h.Nombre);
                // Name bonuses outweigh the leaf count: a sheet named Presupuesto with 120 leaves
                // scores 100120, while one named Insumos with 400 leaves scores 400. Because the
                // comparison is strict, a tie keeps the earlier sheet.
                int score = p.Hojas.Count() + (n.Contains("PRESUP") ? 100000 : 0) + (n.Contains("S10") || n.Contains("SUBPRES") ? 50000 : 0);
                if (score > mejorScore) { mejor = p; mejorScore = score; }
            }
            if (mejor == null || !mejor.Hojas.Any())
                throw new InvalidOperationException("No se encontró una hoja con cabecera de presupuesto (ITEM / DESCRIPCION / UND / METRADO). " +
                    "Verifique que sea la planilla de metrados y precios.");
            mejor.Archivo = Path.GetFileName(ruta);
            // Classification is applied to the chosen budget before AsignarPorDefecto builds the
            // default key assignment.
            Clasificador.ClasificarPartidas(mejor);
            mejor.AsignarPorDefecto();
            return mejor;
        }

        /// <summary>Detecta si la hoja es un presupuesto y extrae sus partidas.</summary>
        static Presupuesto DetectarYExtraer(XlsxLector.Hoja hoja)
        {
            // Cabecera: fila con la columna de unidad seguida de metrado y precio (parcial opcional).
            int filaCab = 0;
            // These are sheet column numbers, and 0 means not found, which is why every test below
            // checks for a value above 0.
            int cUnd = 0, cMet = 0, cPre = 0, cPar = 0;
            foreach (var fr in hoja.Filas)
            {
                int r = fr.Key; var f = fr.Value;
                // Only rows up to 80 can hold the header; the break assumes Filas yields rows in
                // ascending order.
                if (r > 80) break;
                int und = 0, met = 0, pre = 0, par = 0;
                foreach (var kv in f.OrderBy(k => k.Key))
                {
                    int c = kv.Key; string v = Norm(kv.Value);
                    // und takes the first cell that normalizes to a unit heading, and metrado,
                    // precio and parcial only count when found to its right. Norm strips
                    // punctuation, so a heading such as "Und." normalizes to UND.
                    if (und == 0 && (v == "UND" || v == "UNIDAD")) { und = c; continue; }
                    if (und > 0 && met == 0 && v.StartsWith("METRADO") && c > und) met = c;
                    else if (und > 0 && pre == 0 && v.StartsWith("PRECIO") && c > und) pre = c;
                    else if (und > 0 && par == 0 && v.StartsWith("PARCIAL") && c > und) par = c;
                }
                // A row qualifies only with the marker plus metrado and precio; parcial stays
                // optional and remains 0 when absent.
                if (und > 0 && met > 0 && pre > 0) { filaCab = r; cUnd = und; cMet = met; cPre = pre; cPar = par; break; }
            }
            if (filaCab == 0) return null;

            // Columna de código: la de mayor número de valores con formato "x.xx.xx" tras la cabecera.
            var reCod = new System.Text.RegularExpressions.Regex(@"^\d+(\.\d+)+$");
            int cCod = 0, mejorN = 0;
            // Candidate code columns lie strictly left of cUnd. Each is scored by dotted numeric
            // codes such as 01.02.03 in the 500 rows after the header; ties keep the leftmost
            // column, and fewer than five matches rejects the sheet.
            for (int c = 1; c < cUnd; c++)
            {
                int n = 0;
                foreach (var fr in hoja.Filas)
                {
                    if (fr.Key <= filaCab) continue; if (fr.Key > filaCab + 500) break;
                    string v; if (fr.Value.TryGetValue(c, out v) && reCod.IsMatch(v.Trim())) n++;
                }
                if (n > mejorN) { mejorN = n; cCod = c; }
            }
            if (mejorN < 5) return null;

            // Columna de descripción: entre la de código y la de unidad, la de más textos con letras.
            int cDescReal = ElegirDescripcion(hoja, filaCab, cCod, cUnd);

            // Datos viven de la fila cabecera+1 en adelante.
            var p = new Presupuesto { Hoja = hoja.Nombre };
            // Stack of indices into p.Partidas for the open title chain, innermost last; each row
            // copies it as its Padres.
            var pila = new List<int>(); // índices de partidas-nivel padre no cerradas

            foreach (var fr in hoja.Filas)
            {
                int r = fr.Key;
                if (r <= filaCab) continue;
                string codigo = hoja.Celda(r, cCod).Trim();
                string desc = hoja.Celda(r, cDescReal).Trim();
                string und = hoja.Celda(r, cUnd).Trim();
                if (codigo.Length == 0 && desc.Length == 0) continue;
                // A value that is not a dotted code is blanked, so the row becomes an uncoded
                // level-0 line, or is skipped if it also has no description.
                if (!reCod.IsMatch(codigo))
                {
                    // Líneas de título del presupuesto vienen sin código pero con texto.
                    if (desc.Length == 0) continue;
                    codigo = "";
                }
                string descNorm = Norm(desc);
                // Corte: fin del presupuesto o inicio de otra sección.
                if (codigo.Length == 0 && p.Partidas.Count > 0)
                {
                    // Only uncoded rows that come after at least one stored row can end the scan,
                    // and the prefixes are tested against the normalized description.
                    if (descNorm.StartsWith("SUBTOTAL") || descNorm.StartsWith("COSTODIRECTO")) break;
                    if (descNorm.StartsWith("DATOSDEL")) break;
                }
                double? metrado = hoja.Numero(r, cMet);
                double? precio = hoja.Numero(r, cPre);
                double? parcial = cPar > 0 ? hoja.Numero(r, cPar) : null;
                // A row is a leaf only with a unit and at least one of metrado or precio; every
                // other row becomes a title.
                bool esHoja = und.Length > 0 && (metrado.HasValue || precio.HasValue);
                // Level is the number of dotted parts: 01.02.03 gives 3, and an uncoded row gives
                // 0.
                int nivel = codigo.Length == 0 ? 0 : codigo.Split('.').Length;

                // Parcial prefers the sheet's value. Otherwise a leaf gets metrado times precio,
                // for example 12.5 × 40 = 500, and a title without a value gets 0.
                var partida = new Partida
                {
                    Codigo = codigo, Descripcion = desc, Und = und,
                    EsTitulo = !esHoja, Nivel = nivel,
                    Metrado = metrado ?? 0, Precio = precio ?? 0,
                    Parcial = parcial ?? (esHoja ? (metrado ?? 0) * (precio ?? 0) : 0)
                };
                if (partida.EsTitulo)
                {
                    // Un título cuyo código no desciende del último = hermano/nuevo capítulo.
                    while (pila.Count > 0)
                    {
                        // Pops titles at the same level or deeper, but keeps an uncoded level-0
                        // title under a coded one so coded chapters nest beneath a plain heading.
                        // Example: with stack 01 (level 1), 01.02 (level 2), title 01.03 pops
                        // 01.02 and gets Padres [01].
                        var top = p.Partidas[pila[pila.Count - 1]];
                        if (top.Nivel < nivel || (nivel > 0 && top.Nivel == 0)) break;
                        pila.RemoveAt(pila.Count - 1);
                    }
                    // An uncoded title starts a fresh chain.
                    if (nivel == 0) pila.Clear();
                    partida.Padres = new List<int>(pila);
                    p.Partidas.Add(partida);
                    // Only titles are pushed, so leaves never become parents.
                    pila.Add(p.Partidas.Count - 1);
                }
                else
                {
                    while (pila.Count > 0 && nivel > 0 && p.Partidas[pila[pila.Count - 1]].Nivel >= nivel) pila.RemoveAt(pila.Count - 1);
                    partida.Padres = new List<int>(pila);
                    p.Partidas.Add(partida);
                }
            }
            return p;
        }

        /// <summary>
        /// Elige la columna de descripción: entre la columna de código y la de unidad, la que tiene
        /// más celdas con letras en las 500 filas tras la cabecera; si no hay ninguna, la siguiente
        /// a la de código.
        /// </summary>
        static int ElegirDescripcion(XlsxLector.Hoja hoja, int filaCab, int cCod, int cUnd)
        {
            // mejor starts at -1 so the first column in range wins even with no text, which leaves
            // cBest at 0 only when no column lies between cCod and cUnd.
            int cBest = 0, mejor = -1;
            for (int c = cCod + 1; c < cUnd; c++)
            {
                int texto = 0;
                foreach (var fr in hoja.Filas)
                {
                    if (fr.Key <= filaCab) continue; if (fr.Key > filaCab + 500) break;
                    string v;
                    if (fr.Value.TryGetValue(c, out v) && v.Any(char.IsLetter)) texto++;
                }
                if (texto > mejor)
                {
                    mejor = texto;
                    cBest = c;
                }
            }
            return cBest > 0 ? cBest : cCod + 1;
        }

        /// <summary>Asignación por defecto: la primera candidata de cada clave.</summary>
        public void AsignarPorDefecto()
        {
            // Existing entries are kept, so calling this after a load or a manual choice only
            // fills keys that have no assignment yet.
            foreach (var kv in Candidatas())
            {
                string codigo = kv.Key;
                List<int> idx = kv.Value;
                if (Asignacion.ContainsKey(codigo)) continue;
                // Defaults to the earliest row. For keys ending in .08.04.05, the first candidate
                // whose normalized description contains PROVISION replaces it.
                int mejor = idx[0];
                // En el código duplicado, preferir la partida cuya descripción contenga "PROVISION".
                if (codigo.EndsWith(".08.04.05"))
                    foreach (int i in idx) if (Norm(Partidas[i].Descripcion).Contains("PROVISION")) { mejor = i; break; }
                Asignacion[codigo] = mejor;
            }
        }

        // ===================== Persistencia (DataStorage) =====================

        static readonly Guid IdEsquema = new Guid("c0c2050d-4b1f-4d2e-9b87-5b5a3c4d6e7f");

        /// <summary>
        /// Reuses the schema already registered in the session under IdEsquema and builds it only
        /// the first time; the field name must match the "Json" read in Cargar.
        /// </summary>
        static Schema EsquemaVal()
        {
            Schema s = Schema.Lookup(IdEsquema);
            if (s != null) return s;
            var sb = new SchemaBuilder(IdEsquema);
            sb.SetSchemaName("MelteLor_Presupuesto");
            sb.AddSimpleField("Json", typeof(string));
            return sb.Finish();
        }

        public static Presupuesto Cargar(Document doc)
        {
            // Without a registered schema nothing can have been stored, so it returns null before
            // scanning. Otherwise it uses the first storage element carrying a valid entity, and
            // JSON that fails to deserialize also yields null.
            Schema sc = Schema.Lookup(IdEsquema);
            if (sc == null) return null;
            foreach (DataStorage ds in new FilteredElementCollector(doc).OfClass(typeof(DataStorage)))
            {
                var e = ds.GetEntity(sc);
                if (!e.IsValid()) continue;
                string json = e.Get<string>(sc.GetField("Json"));
                try { return JsonSerializer.Deserialize<Presupuesto>(json); }
                catch { return null; }
            }
            return null;
        }

        public void Guardar(Document doc)
        {
            // Modifies the document, so it must run inside an open Revit transaction. It
            // overwrites the entity on the first storage element that already carries one and
            // creates a new DataStorage only when none exists.
            var s = EsquemaVal();
            DataStorage ds = new FilteredElementCollector(doc).OfClass(typeof(DataStorage)).Cast<DataStorage>()
                .FirstOrDefault(d => d.GetEntity(s).IsValid());
            if (ds == null) ds = DataStorage.Create(doc);
            var e = new Entity(s);
            // Serializes the whole object, so Asignacion indices travel with the Partidas order
            // they refer to.
            e.Set(s.GetField("Json"), JsonSerializer.Serialize(this));
            ds.SetEntity(e);
        }

        public static string Norm(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Superscript ³ and ² become digits first, so units such as m³ normalize to M3.
            s = s.Replace('³', '3').Replace('²', '2');
            // Solo A-Z y 0-9, sin acentos.
            var sb = new StringBuilder(s.Length);
            // FormD splits accented letters into a base letter plus a combining mark, and the mark
            // is then dropped, so Descripción becomes DESCRIPCION. Spaces, dots and other symbols
            // are also discarded, so Precio Unit. becomes PRECIOUNIT.
            string d = s.Normalize(NormalizationForm.FormD);
            foreach (char ch in d)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
                char u = char.ToUpperInvariant(ch);
                if ((u >= 'A' && u <= 'Z') || (u >= '0' && u <= '9')) sb.Append(u);
            }
            return sb.ToString();
        }
    }
}
