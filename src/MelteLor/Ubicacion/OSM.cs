/*
 * Builds an Overpass query for boxes around a point, parses the JSON reply into classified
 * features with latitude/longitude rings, and projects those rings onto the project plan. Caja
 * turns a radius into a box, and Consulta writes the query from a large and a small box. Leer
 * walks the returned elements through Clasificar and Anillo, and Proyectar passes every vertex
 * through a ProyeccionPlano. Road width and draw rank come from the highway value, and an explicit
 * OSM width takes precedence over the per-type default. Leer's output is Proyectar's input, and no
 * state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace MelteLor.Ubicacion
{
    /// <summary>
    /// Elemento de OpenStreetMap ya clasificado, con sus partes en latitud y
    /// longitud (grados) — la proyección al plano la hace <see cref="Osm.Proyectar"/>.
    ///
    /// Un way trae una sola parte; una relación trae una parte por cada
    /// miembro con geometría.
    /// </summary>
    public sealed class ElementoOsm
    {
        public ClaseOsm Clase { get; set; }
        public string Nombre { get; set; } = "";
        /// <summary>
        /// Holds the tag value that matched during classification, such as a highway or building
        /// value.
        /// </summary>
        public string Tipo { get; set; } = "";
        /// <summary>Ancho indicado por OSM (metros) si lo trae; null si no.</summary>
        public double? Ancho { get; set; }
        /// <summary>Anillos en (latitud, longitud).</summary>
        public List<List<(double Lat, double Lon)>> Partes { get; } = new List<List<(double, double)>>();
    }

    /// <summary>
    /// Elemento ya dentro del sistema de referencia del plano constructivo, en
    /// metros LW (origen y orientación del proyecto). Ancho en vías solamente.
    /// </summary>
    public sealed class ElementoPlano
    {
        public ClaseOsm Clase { get; set; }
        public string Nombre { get; set; } = "";
        public string Tipo { get; set; } = "";
        /// <summary>
        /// Drawing width in meters for Via elements; 0 for every other class.
        /// </summary>
        public double Ancho { get; set; }
        public List<List<Point2D>> Partes { get; } = new List<List<Point2D>>();

        /// <summary>True si el anillo de la parte i se cierra solo (primer y último iguales).</summary>
        public bool Cerrado(int i)
        {
            var p = Partes[i];
            // A part counts as closed only if it has more than three vertices and its ends lie
            // within 1e-6 m; a two- or three-point line is never closed, even if its ends
            // coincide.
            return p.Count > 3 && Lindero.Dist(p[0], p[p.Count - 1]) < 1e-6;
        }
    }

    /// <summary>
    /// OpenStreetMap: consulta Overpass de los rasgos alrededor + clasificación:
    /// colegio (amenity=school|kindergarten|college), parque (leisure=park,
    /// landuse=recreation_ground), vía (highway con rango de dibujo y sin
    /// area=yes), edificio (building distinto de "no").
    /// </summary>
    public static class Osm
    {
        public const string Atribucion = "© colaboradores de OpenStreetMap";
        public const string UrlOverpass = "https://overpass-api.de/api/interpreter";

        // Tipos highway de OSM que van a la consulta.
        private const string ViasDibujadas =
            "^(motorway|trunk|primary|secondary|tertiary|unclassified|residential|living_street|pedestrian|service|motorway_link|trunk_link|primary_link|secondary_link|tertiary_link)$";

        /// <summary>Caja (lat/lon) de un cuadrado de lado 2*radio centrado en el punto.</summary>
        public static (double latMin, double lonMin, double latMax, double lonMax) Caja(double lat, double lon, double radioMetros)
        {
            // Meters become degrees by dividing by a fixed meters-per-degree factor. Longitude
            // degrees shrink with cos(lat), and the 0.05 floor keeps the divisor non-zero near the
            // poles. Example: a radius of 500 m at the equator gives about 0.0045° each way.
            double dlat = radioMetros / 111320.0;
            double dlon = radioMetros / (111320.0 * Math.Max(0.05, Math.Cos(lat * Math.PI / 180)));
            return (lat - dlat, lon - dlon, lat + dlat, lon + dlon);
        }

        /// <summary>
        /// Written in south, west, north, east order with invariant culture, so decimals use a
        /// point and the commas stay separators.
        /// </summary>
        private static string CajaTexto((double latMin, double lonMin, double latMax, double lonMax) c) =>
            string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", c.latMin, c.lonMin, c.latMax, c.lonMax);

        /// <summary>
        /// Consulta Overpass OQL (JSON, out geom).
        /// La caja grande alimenta colegios, parques y vías; la chica, los edificios.
        /// </summary>
        public static string Consulta(
            (double latMin, double lonMin, double latMax, double lonMax) cajaGrande,
            (double latMin, double lonMin, double latMax, double lonMax) cajaChica)
        {
            string b = CajaTexto(cajaGrande);
            string b2 = CajaTexto(cajaChica);
            var sb = new StringBuilder();
            // The union in parentheses returns each matched node, way and relation once. out geom
            // inlines the coordinates of ways and relation members, which Leer reads directly
            // instead of resolving node ids.
            sb.Append("[out:json][timeout:60];(");
            sb.Append("nwr[\"amenity\"~\"^(school|kindergarten|college)$\"](" + b + ");");
            sb.Append("nwr[\"leisure\"~\"^(park|playground)$\"](" + b + ");");
            sb.Append("nwr[\"landuse\"~\"^(recreation_ground|village_green)$\"](" + b + ");");
            sb.Append("way[\"highway\"~\"" + ViasDibujadas + "\"](" + b + ");");
            // Buildings are queried only as ways and only inside the small box.
            sb.Append("way[\"building\"](" + b2 + ");");
            sb.Append(");out geom;");
            return sb.ToString();
        }

        /// <summary>
        /// Lee la respuesta de Overpass (JSON) y devuelve los elementos clasificados
        /// en latitud/longitud. Un way aporta su geometría; una relación aporta la
        /// geometría de cada miembro, salvo los huecos.
        /// </summary>
        public static List<ElementoOsm> Leer(string json)
        {
            var salida = new List<ElementoOsm>();
            // Malformed JSON throws from JsonDocument.Parse; a reply without an elements array
            // yields an empty list.
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("elements", out var elementos) || elementos.ValueKind != JsonValueKind.Array)
                return salida;

            foreach (var el in elementos.EnumerateArray())
            {
                // A missing type reads as "", which matches neither geometry branch below.
                string tipoEl = el.TryGetProperty("type", out var tEl) ? tEl.GetString() ?? "" : "";
                var tags = new Dictionary<string, string>();
                // Tag values that are not strings are ignored.
                if (el.TryGetProperty("tags", out var tgs) && tgs.ValueKind == JsonValueKind.Object)
                    foreach (var p in tgs.EnumerateObject())
                        if (p.Value.ValueKind == JsonValueKind.String)
                            tags[p.Name] = p.Value.GetString() ?? "";

                // Unclassified elements are skipped before any geometry is read.
                var clase = Clasificar(tags, out var tipo);
                if (clase == null) continue;

                string nombre = tags.TryGetValue("name", out string nm) ? nm.Trim() : "";
                // A width that fails to parse or is out of range becomes null, so AnchoVia later
                // falls back to its per-type default.
                double? ancho = tags.TryGetValue("width", out string aw) ? AnchoOsm(aw) : null;

                var e = new ElementoOsm { Clase = clase.Value, Nombre = nombre, Tipo = tipo, Ancho = ancho };

                if (tipoEl == "way" && el.TryGetProperty("geometry", out var g))
                {
                    var anillo = Anillo(g);
                    if (anillo.Count >= 2) e.Partes.Add(anillo);
                }
                else if (tipoEl == "relation" && el.TryGetProperty("members", out var miembros) && miembros.ValueKind == JsonValueKind.Array)
                {
                    foreach (var m in miembros.EnumerateArray())
                    {
                        string role = m.TryGetProperty("role", out var rl) ? rl.GetString() ?? "" : "";
                        // Every other role, empty included, becomes a part of its own.
                        if (role == "inner") continue;   // los huecos no se agregan
                        if (!m.TryGetProperty("geometry", out var g2)) continue;
                        var anillo = Anillo(g2);
                        if (anillo.Count >= 2) e.Partes.Add(anillo);
                    }
                }
                // Elements with no usable ring, including every node, are dropped.
                if (e.Partes.Count > 0) salida.Add(e);
            }
            return salida;
        }

        private static List<(double Lat, double Lon)> Anillo(JsonElement g)
        {
            var anillo = new List<(double, double)>();
            // Vertices that are not objects or lack numeric lat and lon are skipped, so a ring can
            // come back shorter than the geometry array.
            if (g.ValueKind != JsonValueKind.Array) return anillo;
            foreach (var nodo in g.EnumerateArray())
            {
                if (nodo.ValueKind != JsonValueKind.Object) continue;
                if (!nodo.TryGetProperty("lat", out var lat) || !nodo.TryGetProperty("lon", out var lon)) continue;
                if (lat.ValueKind != JsonValueKind.Number || lon.ValueKind != JsonValueKind.Number) continue;
                anillo.Add((lat.GetDouble(), lon.GetDouble()));
            }
            return anillo;
        }

        /// <summary>Clasifica por las etiquetas de OSM. Devuelve null si no es de interés.</summary>
        private static ClaseOsm? Clasificar(Dictionary<string, string> tags, out string tipo)
        {
            // Checks run in a fixed priority: amenity, leisure, landuse, highway, then building,
            // so a school also tagged as a building becomes Colegio. tipo is overwritten at each
            // step, so on a match it holds that step's tag value.
            tipo = T(tags, "amenity");
            if (tipo == "school" || tipo == "kindergarten" || tipo == "college")
                return ClaseOsm.Colegio;

            tipo = T(tags, "leisure");
            if (tipo == "park") return ClaseOsm.Parque;

            tipo = T(tags, "landuse");
            if (tipo == "recreation_ground") return ClaseOsm.Parque;

            tipo = T(tags, "highway");
            // Only highway values with a non-zero rank qualify, so footway falls through to the
            // building check; highways tagged area=yes are excluded.
            if (RangoVia(tipo) > 0 && T(tags, "area") != "yes") return ClaseOsm.Via;

            tipo = T(tags, "building");
            if (tipo.Length > 0 && tipo != "no") return ClaseOsm.Edificio;

            // Reset so that no unmatched tag value leaks out when nothing matches.
            tipo = "";
            return null;
        }

        /// <summary>
        /// Interpreta el valor de la llave width en metros. Acepta coma o punto
        /// decimal y quita sufijos de unidad. Descarta lo que no esté entre
        /// 0,5 y 120 m.
        /// </summary>
        private static double? AnchoOsm(string w)
        {
            // Lowercases, strips the listed unit fragments and turns a comma into a decimal point;
            // for example, "7,5" becomes 7.5.
            string t = w.Trim().ToLowerInvariant().Replace("m/e", "").Replace("mt", "").Replace(',', '.');
            if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) return null;
            // The negated comparisons also reject NaN; the values 0.5 and 120 themselves are
            // rejected as well.
            if (!(v > 0.5) || !(v < 120)) return null;   // fuera de rango: no creíble
            return v;
        }

        /// <summary>
        /// Ancho de dibujo de una vía: el explícito de OSM si lo trae;
        /// si no, uno según el tipo de vía.
        /// </summary>
        public static double AnchoVia(string tipo, double? anchoOsm)
        {
            // An explicit OSM width always wins over the per-type default.
            if (anchoOsm.HasValue) return anchoOsm.Value;
            // _link ramps share their parent road's width, so primary_link gives 20.
            switch (tipo.Replace("_link", ""))
            {
                case "motorway": case "trunk": return 24;
                case "primary": return 20;
                case "secondary": return 16;
                case "tertiary": return 12;
                case "residential": case "unclassified": return 9;
                case "living_street": return 7;
                case "pedestrian": return 6;
                case "service": return 5;
                default: return 8;
            }
        }

        /// <summary>Rango de dibujo de una vía (0 = no se dibuja). Mayor se dibuja encima.</summary>
        public static int RangoVia(string tipo)
        {
            // The rank also serves as Clasificar's filter: a rank of 0 keeps a highway out of the
            // Via class.
            switch (tipo.Replace("_link", ""))
            {
                case "motorway": return 9;
                case "trunk": return 8;
                case "primary": return 7;
                case "secondary": return 6;
                case "tertiary": return 5;
                case "residential": case "unclassified": return 4;
                case "living_street": return 3;
                case "pedestrian": return 2;
                case "service": return 1;
                default: return 0;   // resto: no se dibuja
            }
        }

        /// <summary>Proyecta los elementos al plano (APlano por cada vértice).</summary>
        public static List<ElementoPlano> Proyectar(IEnumerable<ElementoOsm> elementos, ProyeccionPlano proy)
        {
            var salida = new List<ElementoPlano>();
            foreach (var e in elementos)
            {
                // Vertex order and ring structure are kept; only the coordinates change.
                var p = new ElementoPlano { Clase = e.Clase, Nombre = e.Nombre, Tipo = e.Tipo, Ancho = e.Clase == ClaseOsm.Via ? AnchoVia(e.Tipo, e.Ancho) : 0 };
                foreach (var parte in e.Partes)
                    p.Partes.Add(parte.Select(q => proy.APlano(q.Lat, q.Lon)).ToList());
                salida.Add(p);
            }
            return salida;
        }

        /// <summary>
        /// A missing tag reads as an empty string, so callers compare values without null checks.
        /// </summary>
        private static string T(Dictionary<string, string> tags, string clave) =>
            tags.TryGetValue(clave, out string v) ? v : "";
    }
}
