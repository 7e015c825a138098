/*
 * Reads the text model that ETABS exports (.e2k): stories, grids, points, frame sections, area
 * properties, line and area connectivities and their assignments. Each record is one line, a
 * keyword followed by quoted names and KEY value pairs. Lengths are turned into metres from the
 * file's UNITS and angles stay in degrees. Records the importer cannot use are counted in
 * Omitidos; a line that cannot be read is reported in Avisos and the rest of the file still loads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace MelteLor.Etabs
{
    /// <summary>
    /// Lector del archivo de texto de ETABS (.e2k): devuelve el modelo en metros y grados.
    /// </summary>
    public static class LectorE2k
    {
        /// <summary>
        /// Steel shapes must stay after AceroI in this list, because EsAcero treats every value
        /// from AceroI onward as steel; inserting a non-steel member later would misclassify it.
        /// </summary>
        public enum Forma { Contorno, Rectangular, Circular, AceroI, AceroCanal, AceroAngulo, AceroTubo, AceroTuboRedondo, AceroCatalogo, AceroInvertido, AceroCruzado }

        public enum TipoArea { Losa, Aligerada, Deck, Muro }

        public sealed class Piso { public string Nombre = ""; public double Cota; }

        public sealed class Eje { public string Nombre = ""; public double X1, Y1, X2, Y2; }

        /// <summary>
        /// Built only by LeerSeccion or PlacasComoColumnas; Catalogo is filled only for
        /// AceroCatalogo, and Circular is true only for Circular and AceroTuboRedondo.
        /// </summary>
        public sealed class SeccionPortico
        {
            public string Nombre = "", FormaEtabs = "", Catalogo = "";
            public Forma Forma;
            public bool Circular;
            /// <summary>Peralte (o diámetro), ancho y espesores de ala y alma, en metros.</summary>
            public double D, B, TF, TW;
            /// <summary>Contornos de una sección dibujada; <c>null</c> si la sección no los trae.</summary>
            public List<List<(double, double)>>? Contornos;
        }

        public sealed class PropArea { public string Nombre = ""; public double Espesor; public TipoArea Tipo; }

        /// <summary>
        /// X, Y is the plan position of the base and XT, YT that of the top; Inclinada is set when
        /// the two differ by more than 1 mm along either axis.
        /// </summary>
        public sealed class Columna
        {
            public string Id = "", Piso = "", PisoBase = "";
            public SeccionPortico Seccion = new();
            public double X, Y, XT, YT, ZBase, ZTope, Angulo;
            public bool Inclinada;
        }

        /// <summary>
        /// Used for both beams (Modelo.Vigas) and braces (Modelo.Diagonales); end 1 is the LINE's
        /// first point and end 2 its second.
        /// </summary>
        public sealed class Viga
        {
            public string Id = "", Piso = "";
            public SeccionPortico Seccion = new();
            public double X1, Y1, Z1, X2, Y2, Z2, Angulo;
            /// <summary>Punto cardinal de ETABS (1 a 9); 8 es el centro superior.</summary>
            public int Cardinal = 8;
        }

        /// <summary>
        /// X1, Y1 and X2, Y2 are the two distinct plan ends of a vertical panel; Pier is empty when
        /// the assignment has no PIER, and GruposDePlacas then groups by Id instead.
        /// </summary>
        public sealed class Placa
        {
            public string Id = "", Piso = "", PisoBase = "", Pier = "";
            public PropArea Prop = new();
            /// <summary>La misma propiedad que <see cref="Prop"/>.</summary>
            public PropArea TipoPropiedad => Prop;
            public double X1, Y1, X2, Y2, ZBase, ZTope;
            public int Paneles = 1;
        }

        /// <summary>
        /// Z is the highest vertex elevation, whether or not the slab is flat.
        /// </summary>
        public sealed class Losa
        {
            public string Id = "", Piso = "";
            public PropArea Prop = new();
            /// <summary>La misma propiedad que <see cref="Prop"/>.</summary>
            public PropArea TipoPropiedad => Prop;
            public List<(double X, double Y)> Contorno = new();
            /// <summary>Vértices con su cota cuando la losa no es horizontal; si no, <c>null</c>.</summary>
            public List<(double X, double Y, double Z)>? Puntos3D;
            public double Z;
        }

        public sealed class Abertura { public string Id = "", Piso = ""; public List<(double X, double Y)> Contorno = new(); }

        public sealed class Modelo
        {
            public string Archivo = "", Programa = "";
            public List<Piso> Pisos = new();
            public List<Eje> Ejes = new();
            public List<Columna> Columnas = new();
            public List<Viga> Vigas = new();
            public List<Viga> Diagonales = new();
            public List<Placa> Placas = new();
            public List<Placa> Muros = new();
            public List<Losa> Losas = new();
            public List<Abertura> Aberturas = new();
            /// <summary>
            /// Keys are record labels such as "GRID", "FRAMESECTION", "LINE BRACE" or "AREA PANEL",
            /// each mapped to how many records were dropped for that reason.
            /// </summary>
            public Dictionary<string, int> Omitidos = new();
            public List<string> Avisos = new();

            public string Resumen() => string.Format(CultureInfo.InvariantCulture,
                "{0} pisos, {1} ejes, {2} columnas, {3} vigas, {4} diagonales, {5} placas, {6} muros, {7} losas, {8} aberturas",
                Pisos.Count, Ejes.Count, Columnas.Count, Vigas.Count, Diagonales.Count, Placas.Count, Muros.Count, Losas.Count, Aberturas.Count);

            /// <summary>
            /// The first omission of a key stores 1 and each later one adds 1.
            /// </summary>
            internal void Omitir(string clave) => Omitidos[clave] = Omitidos.TryGetValue(clave, out int n) ? n + 1 : 1;
        }

        /// <summary>Lee el archivo completo.</summary>
        public static Modelo Leer(string ruta)
        {
            var m = new Modelo { Archivo = ruta };
            // Scale factor to metres; it starts at 1, so lengths read before any UNITS line are
            // taken as metres, and a UNITS line affects only the lines after it.
            double u = 1;
            // Stories come from the top down: each HEIGHT is kept until the bottom ELEV is known.
            var pisos = new List<(string nombre, double? altura, double? cota)>();
            // dz is the optional third value of a POINT line, in metres, used to lower the point
            // below its story.
            var puntos = new Dictionary<string, (double x, double y, double dz)>(StringComparer.OrdinalIgnoreCase);
            var ejes = new List<(string nombre, bool enX, double coord)>();
            var secciones = new Dictionary<string, SeccionPortico>(StringComparer.OrdinalIgnoreCase);
            var props = new Dictionary<string, PropArea>(StringComparer.OrdinalIgnoreCase);
            var materiales = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Holds the PropArea objects themselves; since PropArea does not override equality,
            // membership is by reference, matching the object stored in props.
            var albanileria = new HashSet<PropArea>();
            // n is how many stories below the assigned story the i end sits; it is 0 when the LINE
            // record gives no fifth word.
            var lineas = new Dictionary<string, (string tipo, string i, string j, int n)>(StringComparer.OrdinalIgnoreCase);
            // n holds one story offset per vertex, in the same order as pts.
            var areas = new Dictionary<string, (string tipo, List<string> pts, List<int> n)>(StringComparer.OrdinalIgnoreCase);
            // Assignments are buffered because story elevations and the story index only exist
            // after every STORY line has been read; they are resolved after the loop.
            var asignLineas = new List<(string id, string piso, Dictionary<string, string> v)>();
            var asignAreas = new List<(string id, string piso, Dictionary<string, string> v)>();

            int nLinea = 0;
            foreach (string linea in File.ReadLines(ruta))
            {
                nLinea++;
                string t = linea.Trim();
                // Blank lines and lines starting with $ are skipped without being counted.
                if (t.Length == 0 || t.StartsWith("$")) continue;
                try
                {
                    // Partir throws FormatException on an unclosed quote, and a missing word makes
                    // k[...] throw ArgumentOutOfRangeException, an ArgumentException; both land in
                    // the catch below.
                    List<string> k = Partir(t);
                    // Keywords not listed here fall through silently: they are neither warned
                    // about nor counted in Omitidos.
                    switch (k[0].ToUpperInvariant())
                    {
                        case "PROGRAM":
                            m.Programa = (k[1] + " " + Valor(k, "VERSION", "")).Trim();
                            break;
                        case "UNITS":
                            // The third word is the length unit; an unknown one throws
                            // FormatException, so the line is reported and the previous factor
                            // stays in force.
                            u = FactorLongitud(k[2]);
                            break;
                        case "STORY":
                            // HEIGHT and ELEV are both optional and stay null when absent; the
                            // elevation pass after the loop decides which one to use.
                            pisos.Add((k[1], Num(k, "HEIGHT", u), Num(k, "ELEV", u)));
                            break;
                        case "GRID":
                            if (Valor(k, "COORD", null) == null) { m.Omitir("GRID"); break; }
                            // Any DIR other than X, in any case, is taken as a Y-direction grid;
                            // LABEL defaults to an empty name.
                            ejes.Add((Valor(k, "LABEL", "")!, Valor(k, "DIR", "X")!.Equals("X", StringComparison.OrdinalIgnoreCase), Num(k, "COORD", u)!.Value));
                            break;
                        case "POINT":
                            // Words two and three are X and Y; the optional fourth is dz, 0 when
                            // absent.
                            puntos[k[1]] = (D(k[2]) * u, D(k[3]) * u, k.Count > 4 ? D(k[4]) * u : 0);
                            break;
                        case "FRAMESECTION":
                            // Only a MATERIAL record read earlier can mark a section as steel; a
                            // section whose material is not yet known is read as non-steel.
                            secciones[k[1]] = LeerSeccion(k, u, materiales.TryGetValue(Valor(k, "MATERIAL", "")!, out string? tipoSec) && tipoSec.Equals("Steel", StringComparison.OrdinalIgnoreCase));
                            break;
                        case "SDSECTION":
                            // A drawn section's POLYGON shapes give one corner a line; corner 1 starts another outline.
                            if (Valor(k, "POLYCORNER", null) is not string esquina || !secciones.TryGetValue(k[1], out var dibujada)) break;
                            // A fresh outline is started at corner "1", and also when the section
                            // has none yet, so a first corner numbered otherwise still has a list
                            // to join.
                            if (esquina == "1" || dibujada.Contornos == null) (dibujada.Contornos ??= new()).Add(new());
                            // A missing X or Y makes D receive null, which throws an
                            // ArgumentException and reports the line.
                            dibujada.Contornos[^1].Add((D(Valor(k, "X", null)!) * u, D(Valor(k, "Y", null)!) * u));
                            break;
                        case "MATERIAL":
                            materiales[k[1]] = Valor(k, "TYPE", "")!;
                            break;
                        case "SHELLPROP":
                        case "WALLPROP":
                        case "SLABPROP":
                        case "DECKPROP":
                            props[k[1]] = LeerPropArea(k, u);
                            // As with sections, the MATERIAL must precede the property for it to
                            // be flagged as masonry.
                            if (materiales.TryGetValue(Valor(k, "MATERIAL", "")!, out string? tipoMat) && tipoMat.Equals("Masonry", StringComparison.OrdinalIgnoreCase))
                                albanileria.Add(props[k[1]]);
                            break;
                        case "LINE":
                            // Format: LINE id type i j [n]; the type is upper-cased so later
                            // comparisons are exact.
                            lineas[k[1]] = (k[2].ToUpperInvariant(), k[3], k[4], k.Count > 5 ? int.Parse(k[5], CultureInfo.InvariantCulture) : 0);
                            break;
                        case "AREA":
                        {
                            // Format: AREA id type n, then n point names, then up to n story
                            // offsets; with n = 3 and only three point names the offsets become
                            // [0, 0, 0], while fewer than n names throw and report the line.
                            int n = int.Parse(k[3], CultureInfo.InvariantCulture);
                            var pts = k.Skip(4).Take(n).ToList();
                            if (pts.Count < n) throw new FormatException();
                            var pisosPt = k.Skip(4 + n).Take(n).Select(s => int.Parse(s, CultureInfo.InvariantCulture)).ToList();
                            while (pisosPt.Count < n) pisosPt.Add(0);
                            areas[k[1]] = (k[2].ToUpperInvariant(), pts, pisosPt);
                            break;
                        }
                        case "LINEASSIGN":
                            // Words from the fourth on are read as KEY value pairs.
                            asignLineas.Add((k[1], k[2], Pares(k, 3)));
                            break;
                        case "AREAASSIGN":
                            asignAreas.Add((k[1], k[2], Pares(k, 3)));
                            break;
                    }
                }
                catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException)
                {
                    // nLinea counts every physical line, including skipped ones, so the number
                    // matches the file.
                    m.Avisos.Add(string.Format("Línea {0} sin leer: {1}", nLinea, t));
                }
            }

            // Stories: from the bottom (ELEV) upwards adding each HEIGHT; the model keeps them
            // from the bottom up.
            double cota = 0;
            // Walks the stories bottom first. The lowest story takes its ELEV (0 if none); a
            // higher one resets to its ELEV only when it has ELEV without HEIGHT, otherwise it
            // adds HEIGHT. Base ELEV 0, Story1 HEIGHT 3, Story2 HEIGHT 3 give 0, 3, 6.
            for (int i = pisos.Count - 1; i >= 0; i--)
            {
                if (i == pisos.Count - 1 || pisos[i].cota != null && pisos[i].altura == null) cota = pisos[i].cota ?? 0;
                else cota += pisos[i].altura ?? 0;
                m.Pisos.Add(new Piso { Nombre = pisos[i].nombre, Cota = cota });
            }
            // Maps story name to its index in m.Pisos, bottom = 0; ToDictionary throws if two
            // story names match ignoring case, and this line is outside the per-line catch.
            var indice = m.Pisos.Select((p, i) => (p.Nombre, i)).ToDictionary(q => q.Nombre, q => q.i, StringComparer.OrdinalIgnoreCase);

            // Grids run across the span of the grids of the other direction, one metre beyond.
            foreach (var e in ejes)
            {
                // With no grids in the other direction the span defaults to 0, giving an axis from
                // -1 to 1. With X grids at 0 and 6 and Y grids at 0 and 5, the X grid at 0 runs
                // from Y = -1 to Y = 6.
                var otros = ejes.Where(o => o.enX != e.enX).Select(o => o.coord).DefaultIfEmpty(0).ToList();
                double a = otros.Min() - 1, b = otros.Max() + 1;
                m.Ejes.Add(e.enX ? new Eje { Nombre = e.nombre, X1 = e.coord, Y1 = a, X2 = e.coord, Y2 = b }
                                 : new Eje { Nombre = e.nombre, X1 = a, Y1 = e.coord, X2 = b, Y2 = e.coord });
            }

            // A point n stories below the assigned story, at its plan position; a third value on
            // the POINT line lowers it below that story.
            (double x, double y, double z, string piso)? Punto(string id, string piso, int n)
            {
                // Returns null when the point or story is unknown, or when going n stories down
                // would pass below the lowest story. For story index 2 and n = 1, the elevation is
                // that of index 1 minus dz.
                if (!puntos.TryGetValue(id, out var p) || !indice.TryGetValue(piso, out int i) || i - n < 0) return null;
                return (p.x, p.y, m.Pisos[i - n].Cota - p.dz, m.Pisos[i - n].Nombre);
            }

            foreach (var (id, piso, v) in asignLineas)
            {
                if (!lineas.TryGetValue(id, out var l)) { m.Omitir("LINEASSIGN"); continue; }
                // Only COLUMN, BEAM and BRACE lines become elements; other types are counted under
                // "LINE " plus the type.
                if (l.tipo != "COLUMN" && l.tipo != "BEAM" && l.tipo != "BRACE") { m.Omitir("LINE " + l.tipo); continue; }
                if (!v.TryGetValue("SECTION", out string? nombreSec) || !secciones.TryGetValue(nombreSec, out var sec)) { m.Omitir("FRAMESECTION"); continue; }
                // ANG is an angle, so it is not scaled by the unit factor.
                double ang = v.TryGetValue("ANG", out string? a) ? D(a) : 0;
                // A beam ignores the story offset and puts both ends at the assigned story;
                // columns and braces drop the i end n stories down, while the j end always stays
                // on the assigned story.
                var pi = Punto(l.i, piso, l.tipo == "BEAM" ? 0 : l.n);
                var pj = Punto(l.j, piso, 0);
                if (pi == null || pj == null) { m.Omitir("LINE " + l.tipo); continue; }
                // pisoI is the story the i end landed on, which becomes the column's base story.
                var (xi, yi, zi, pisoI) = pi.Value;
                var (xj, yj, zj, _) = pj.Value;
                if (l.tipo == "COLUMN")
                {
                    m.Columnas.Add(new Columna
                    {
                        Id = id, Piso = piso, PisoBase = pisoI, Seccion = sec, X = xi, Y = yi, XT = xj, YT = yj,
                        ZBase = zi, ZTope = zj, Angulo = ang, Inclinada = Math.Abs(xi - xj) > 0.001 || Math.Abs(yi - yj) > 0.001
                    });
                }
                else
                {
                    var viga = new Viga { Id = id, Piso = piso, Seccion = sec, X1 = xi, Y1 = yi, Z1 = zi, X2 = xj, Y2 = yj, Z2 = zj, Angulo = ang };
                    // Without CARDINALPT the beam keeps the default cardinal point 8.
                    if (v.TryGetValue("CARDINALPT", out string? cp)) viga.Cardinal = int.Parse(cp, CultureInfo.InvariantCulture);
                    (l.tipo == "BEAM" ? m.Vigas : m.Diagonales).Add(viga);
                }
            }

            foreach (var (id, piso, v) in asignAreas)
            {
                if (!areas.TryGetValue(id, out var ar)) { m.Omitir("AREAASSIGN"); continue; }
                // Only PANEL and FLOOR areas are used; each vertex is resolved with its own story
                // offset, and one unresolved vertex drops the whole area.
                if (ar.tipo != "PANEL" && ar.tipo != "FLOOR") { m.Omitir("AREA " + ar.tipo); continue; }
                var pts = ar.pts.Select((p, i) => Punto(p, piso, ar.n[i])).ToList();
                if (pts.Any(p => p == null)) { m.Omitir("AREA " + ar.tipo); continue; }
                var ps = pts.Select(p => p!.Value).ToList();
                var contorno = ps.Select(p => (p.x, p.y)).ToList();
                bool abertura = v.TryGetValue("OPENING", out string? op) && op.Equals("Yes", StringComparison.OrdinalIgnoreCase);
                // Only floors become openings; a PANEL marked as an opening goes on through the
                // normal wall path below.
                if (ar.tipo == "FLOOR" && abertura)
                {
                    m.Aberturas.Add(new Abertura { Id = id, Piso = piso, Contorno = contorno });
                    continue;
                }
                // Openings need no property, but slabs and panels are dropped without a known
                // SECTION.
                if (!v.TryGetValue("SECTION", out string? nombreProp) || !props.TryGetValue(nombreProp, out var prop)) { m.Omitir("AREA " + ar.tipo); continue; }
                if (ar.tipo == "FLOOR")
                {
                    // Flat means every vertex is within 1 mm of the first; only sloped slabs keep
                    // their 3-D vertices.
                    bool plana = ps.All(p => Math.Abs(p.z - ps[0].z) < 0.001);
                    m.Losas.Add(new Losa
                    {
                        Id = id, Piso = piso, Prop = prop, Contorno = contorno, Z = ps.Max(p => p.z),
                        Puntos3D = plana ? null : ps.Select(p => (p.x, p.y, p.z)).ToList()
                    });
                    continue;
                }
                // A panel is a vertical wall: its plan trace has exactly two distinct ends.
                var planta = new List<(double x, double y)>();
                // Duplicates within 1 mm are merged. A wall with vertices (0,0,3), (5,0,3),
                // (5,0,0), (0,0,0) leaves the plan points (0,0) and (5,0).
                foreach (var p in contorno)
                    if (!planta.Any(q => Math.Abs(q.x - p.x) < 0.001 && Math.Abs(q.y - p.y) < 0.001)) planta.Add(p);
                if (planta.Count != 2) { m.Omitir("AREA PANEL"); continue; }
                // The lowest vertex gives both the base elevation and the base story; when several
                // share that elevation, OrderBy keeps the first of them in vertex order.
                var baja = ps.OrderBy(p => p.z).First();
                var placa = new Placa
                {
                    Id = id, Piso = piso, PisoBase = baja.piso, Prop = prop, X1 = planta[0].x, Y1 = planta[0].y, X2 = planta[1].x, Y2 = planta[1].y,
                    ZBase = baja.z, ZTope = ps.Max(p => p.z), Pier = v.TryGetValue("PIER", out string? pier) ? pier : ""
                };
                // Masonry panels are the walls; the others are the concrete plates (shear walls).
                (albanileria.Contains(prop) ? m.Muros : m.Placas).Add(placa);
            }
            return m;
        }

        /// <summary>Parte una línea en palabras; el texto entre comillas es una sola palabra.</summary>
        private static List<string> Partir(string t)
        {
            // Example: POINT "A 1" 2.5 0 splits into POINT, A 1, 2.5 and 0. A quote inside an
            // unquoted word is kept as part of that word, and "" yields an empty word.
            var k = new List<string>();
            int i = 0;
            while (i < t.Length)
            {
                if (char.IsWhiteSpace(t[i])) { i++; continue; }
                if (t[i] == '"')
                {
                    int f = t.IndexOf('"', i + 1);
                    if (f < 0) throw new FormatException();
                    k.Add(t.Substring(i + 1, f - i - 1));
                    i = f + 1;
                    continue;
                }
                int e = i;
                while (e < t.Length && !char.IsWhiteSpace(t[e])) e++;
                k.Add(t.Substring(i, e - i));
                i = e;
            }
            return k;
        }

        /// <summary>
        /// Invariant culture with Float style accepts a decimal point and an exponent, but not
        /// thousands separators; null input throws ArgumentNullException.
        /// </summary>
        private static double D(string s) => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

        /// <summary>Pares CLAVE valor desde la posición dada.</summary>
        private static Dictionary<string, string> Pares(List<string> k, int desde)
        {
            var v = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A trailing key without a value is dropped, and a repeated key keeps its last value.
            for (int i = desde; i + 1 < k.Count; i += 2) v[k[i]] = k[i + 1];
            return v;
        }

        private static string? Valor(List<string> k, string clave, string? otro)
        {
            // Scans every word from index 1, names included, and returns the word after the first
            // match ignoring case; a matching last word has no value and is passed over.
            for (int i = 1; i + 1 < k.Count; i++)
                if (k[i].Equals(clave, StringComparison.OrdinalIgnoreCase)) return k[i + 1];
            return otro;
        }

        /// <summary>
        /// Returns null when the key is absent, otherwise the number times u, so a caller can chain
        /// alternatives with ??.
        /// </summary>
        private static double? Num(List<string> k, string clave, double u) => Valor(k, clave, null) is string s ? D(s) * u : null;

        /// <summary>Metros por unidad de longitud del archivo.</summary>
        private static double FactorLongitud(string unidad) => unidad.ToUpperInvariant() switch
        {
            "M" => 1,
            "CM" => 0.01,
            "MM" => 0.001,
            "IN" or "INCH" => 0.0254,
            "FT" or "FEET" => 0.3048,
            _ => throw new FormatException()
        };

        /// <summary>
        /// TW falls back to T when absent; missing dimensions become 0.
        /// </summary>
        private static SeccionPortico LeerSeccion(List<string> k, double u, bool acero)
        {
            string shape = Valor(k, "SHAPE", "")!;
            var s = new SeccionPortico
            {
                Nombre = k[1], FormaEtabs = shape,
                D = Num(k, "D", u) ?? 0, B = Num(k, "B", u) ?? 0,
                TF = Num(k, "TF", u) ?? 0, TW = Num(k, "TW", u) ?? Num(k, "T", u) ?? 0
            };
            // Checks run in order: a FILE entry wins, then rectangular and circular shapes for any
            // material; only steel reaches the steel forms. DOUBLE ANGLE is tested before ANGLE so
            // that "STEEL DOUBLE ANGLE" becomes AceroCruzado, and " TEE" must end the name.
            string f = shape.ToUpperInvariant();
            // A section taken from a catalog file names its profile in SHAPE; only a steel material gives a steel form.
            s.Forma = Valor(k, "FILE", null) != null ? Forma.AceroCatalogo
                : f.Contains("RECTANGULAR") ? Forma.Rectangular
                : f.Contains("CIRCLE") || f.Contains("CIRCULAR") ? Forma.Circular
                : !acero ? Forma.Contorno
                : f.Contains("DOUBLE ANGLE") ? Forma.AceroCruzado
                : f.Contains("I/WIDE FLANGE") || f == "STEEL I" ? Forma.AceroI
                : f.Contains("CHANNEL") ? Forma.AceroCanal
                : f.Contains("ANGLE") ? Forma.AceroAngulo
                : f.EndsWith(" TEE") ? Forma.AceroInvertido
                : f.Contains("PIPE") ? Forma.AceroTuboRedondo
                : f.Contains("TUBE") || f.Contains("BOX") ? Forma.AceroTubo
                : Forma.Contorno;
            if (s.Forma == Forma.AceroCatalogo) s.Catalogo = shape;
            // A circle given only its diameter D gets B = D, so both plan dimensions are filled.
            if (s.Forma == Forma.Circular && s.B == 0) s.B = s.D;
            s.Circular = s.Forma is Forma.Circular or Forma.AceroTuboRedondo;
            return s;
        }

        private static PropArea LeerPropArea(List<string> k, double u)
        {
            // Without PROPTYPE the type is the keyword minus its last four letters: WALLPROP gives
            // WALL, DECKPROP gives DECK, and SHELLPROP or SLABPROP give names that fall through to
            // Losa unless SLABTYPE is RIBBED or WAFFLE.
            string tipo = (Valor(k, "PROPTYPE", k[0].Substring(0, k[0].Length - 4)) ?? "").ToUpperInvariant();
            string losa = (Valor(k, "SLABTYPE", "") ?? "").ToUpperInvariant();
            var p = new PropArea
            {
                Nombre = k[1],
                Tipo = tipo == "WALL" ? TipoArea.Muro : tipo == "DECK" ? TipoArea.Deck
                    : losa is "RIBBED" or "WAFFLE" ? TipoArea.Aligerada : TipoArea.Losa
            };
            // A deck's thickness is the slab depth plus the rib depth; other types take the first
            // thickness key present in the order listed, else 0.
            p.Espesor = p.Tipo == TipoArea.Deck
                ? (Num(k, "DECKSLABDEPTH", u) ?? 0) + (Num(k, "DECKRIBDEPTH", u) ?? 0)
                : Num(k, "SLABTHICKNESS", u) ?? Num(k, "WALLTHICKNESS", u) ?? Num(k, "OVERALLDEPTH", u)
                  ?? Num(k, "THICKNESS", u) ?? Num(k, "BENDINGTHICKNESS", u) ?? 0;
            return p;
        }

        /// <summary>Perfil de acero, de cualquier forma.</summary>
        public static bool EsAcero(Forma f) => f >= Forma.AceroI;

        /// <summary>
        /// Keeps letters and digits only, then upper-cases: "W14x30 (acero)" becomes "W14X30ACERO".
        /// </summary>
        private static string Normalizar(string s) => new string(s.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

        /// <summary>Mismo nombre sin contar mayúsculas, espacios ni signos.</summary>
        public static bool Comparar(string a, string b) => Normalizar(a) == Normalizar(b);

        /// <summary>El nombre <paramref name="a"/> contiene al <paramref name="b"/>, con la misma regla.</summary>
        public static bool Contiene(string a, string b) => Normalizar(b).Length > 0 && Normalizar(a).Contains(Normalizar(b));

        /// <summary>
        /// El tipo lleva la etiqueta del perfil entera: W14X30 vale en "W14X30 (acero)" pero no en
        /// "W14X300".
        /// </summary>
        public static bool EsPerfilEtiquetado(string nombreTipo, string perfil)
        {
            // Only the first occurrence is checked. For W14X30 inside "W14X300" the next character
            // is 0, a digit, so the result is false; inside "W14X30 (acero)" it is A, so true; an
            // empty profile gives false.
            string a = Normalizar(nombreTipo), b = Normalizar(perfil);
            int i = b.Length == 0 ? -1 : a.IndexOf(b, StringComparison.Ordinal);
            return i >= 0 && (i + b.Length == a.Length || !char.IsDigit(a[i + b.Length]));
        }

        /// <summary>Letra que marca un ángulo en la etiqueta de un perfil de catálogo.</summary>
        public static bool EsAnguloEtiquetado(char c) => c is 'L' or 'l';

        /// <summary>Placas de un mismo pier y piso, juntas.</summary>
        public static List<List<Placa>> GruposDePlacas(List<Placa> placas) =>
            placas.GroupBy(p => (p.Piso.ToUpperInvariant(), p.Pier.Length > 0 ? p.Pier : p.Id)).Select(g => g.ToList()).ToList();

        /// <summary>Varias placas que se tocan y forman una sola pieza en planta.</summary>
        public static bool EsUnaPlaca(List<Placa> grupo)
        {
            // A single panel or an empty group returns false. Otherwise panels are joined to the
            // first one pass after pass until none is added, and the group is one piece only when
            // every panel was reached.
            if (grupo.Count < 2) return false;
            var unidas = new List<Placa> { grupo[0] };
            bool crece = true;
            while (crece)
            {
                crece = false;
                foreach (var p in grupo.Except(unidas).ToList())
                    if (unidas.Any(q => SeTocan(p, q))) { unidas.Add(p); crece = true; }
            }
            return unidas.Count == grupo.Count;
        }

        private static bool SeTocan(Placa a, Placa b)
        {
            // Two panels touch when an end of either lies within the larger thickness plus 1 mm of
            // the other's axis, which covers T and L joints where the axes stop short of each
            // other.
            double tol = Math.Max(a.Prop.Espesor, b.Prop.Espesor) + 0.001;
            return Distancia(a.X1, a.Y1, b) <= tol || Distancia(a.X2, a.Y2, b) <= tol
                || Distancia(b.X1, b.Y1, a) <= tol || Distancia(b.X2, b.Y2, a) <= tol;
        }

        /// <summary>Distancia en planta de un punto al eje de una placa.</summary>
        private static double Distancia(double x, double y, Placa p)
        {
            double dx = p.X2 - p.X1, dy = p.Y2 - p.Y1, l2 = dx * dx + dy * dy;
            // The point is projected onto the axis and clamped to the segment, so beyond an end
            // the distance is to that end; a zero-length axis measures to X1, Y1.
            double t = l2 == 0 ? 0 : Math.Clamp(((x - p.X1) * dx + (y - p.Y1) * dy) / l2, 0, 1);
            return Math.Sqrt(Math.Pow(x - p.X1 - t * dx, 2) + Math.Pow(y - p.Y1 - t * dy, 2));
        }

        /// <summary>Cada placa como una columna rectangular de su largo por su espesor, girada según su eje.</summary>
        public static List<Columna> PlacasComoColumnas(List<Placa> grupo) => grupo.Select(p =>
        {
            // Base and top sit at the panel's midpoint. The section name gives length and
            // thickness in centimetres with up to two decimals, so a 2.5 m by 0.25 m panel is
            // named after its property plus "250x25"; the angle is the axis direction in degrees.
            double largo = Math.Sqrt(Math.Pow(p.X2 - p.X1, 2) + Math.Pow(p.Y2 - p.Y1, 2));
            var s = new SeccionPortico
            {
                Nombre = string.Format(CultureInfo.InvariantCulture, "{0} {1:0.##}x{2:0.##}", p.Prop.Nombre, largo * 100, p.Prop.Espesor * 100),
                Forma = Forma.Rectangular, FormaEtabs = p.Prop.Nombre, D = largo, B = p.Prop.Espesor
            };
            return new Columna
            {
                Id = p.Id, Piso = p.Piso, PisoBase = p.PisoBase, Seccion = s, X = (p.X1 + p.X2) / 2, Y = (p.Y1 + p.Y2) / 2,
                XT = (p.X1 + p.X2) / 2, YT = (p.Y1 + p.Y2) / 2, ZBase = p.ZBase, ZTope = p.ZTope,
                Angulo = Math.Atan2(p.Y2 - p.Y1, p.X2 - p.X1) * 180 / Math.PI
            };
        }).ToList();

        /// <summary>
        /// Rectángulo en planta de una placa: su eje con medio espesor a cada lado, alargado en cada
        /// extremo por medio espesor de la placa del grupo que llega allí, para que las esquinas cierren.
        /// </summary>
        public static List<(double, double)> Rectangulo(Placa p, List<Placa> grupo)
        {
            double largo = Math.Sqrt(Math.Pow(p.X2 - p.X1, 2) + Math.Pow(p.Y2 - p.Y1, 2));
            // e is half the panel's thickness; ux, uy is the unit vector along the axis.
            double ux = (p.X2 - p.X1) / largo, uy = (p.Y2 - p.Y1) / largo, e = p.Prop.Espesor / 2;
            // Another panel counts at an end when its axis passes within half its own thickness
            // plus 1 mm of that end; the end is then extended by the largest such half thickness,
            // or 0 if there is none.
            double Extra(double x, double y) => grupo.Where(q => q != p && Distancia(x, y, q) <= q.Prop.Espesor / 2 + 0.001)
                .Select(q => q.Prop.Espesor / 2).DefaultIfEmpty(0).Max();
            double e1 = Extra(p.X1, p.Y1), e2 = Extra(p.X2, p.Y2);
            // For two 0.2 m panels meeting at an L corner, each end extends by 0.1 m, so the outer
            // faces meet and the corner closes.
            double ax = p.X1 - ux * e1, ay = p.Y1 - uy * e1, bx = p.X2 + ux * e2, by = p.Y2 + uy * e2;
            // Corners run start right, end right, end left, start left relative to the axis
            // direction; for an axis along +X that goes counter-clockwise.
            return new List<(double, double)>
            {
                (ax + uy * e, ay - ux * e), (bx + uy * e, by - ux * e), (bx - uy * e, by + ux * e), (ax - uy * e, ay + ux * e)
            };
        }
    }
}
