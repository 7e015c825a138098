// Stand-in for the Overpass API (OpenStreetMap map data): a small loopback server started by a test.
// It answers Overpass QL queries from a local OSM JSON file (the "elements" of an Overpass answer
// with "out geom"): each statement `node|way|relation|nwr[filters](s,w,n,e);` selects the elements
// of that kind whose tags match every filter and whose geometry touches the box; the answer is their union.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Stubs.Overpass;

public sealed class ServidorOverpass : IDisposable
{
    private readonly HttpListener _http = new();
    private readonly JsonArray _elementos;
    private readonly CancellationTokenSource _fin = new();

    /// <summary>Address of the interpreter, e.g. http://127.0.0.1:PORT/api/interpreter.</summary>
    public string Url { get; }
    /// <summary>Queries received, in order.</summary>
    public List<string> Consultas { get; } = new();

    public ServidorOverpass(string archivoOsm)
    {
        _elementos = JsonNode.Parse(File.ReadAllText(archivoOsm))!["elements"]!.AsArray();
        int puerto = PuertoLibre();
        Url = $"http://127.0.0.1:{puerto}/api/interpreter";
        _http.Prefixes.Add($"http://127.0.0.1:{puerto}/");
        _http.Start();
        _ = Task.Run(Atender);
    }

    private static int PuertoLibre()
    {
        var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        return p;
    }

    private async Task Atender()
    {
        while (!_fin.IsCancellationRequested)
        {
            HttpListenerContext c;
            try { c = await _http.GetContextAsync(); } catch { return; }
            try
            {
                string cuerpo = new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd();
                string consulta = c.Request.HttpMethod == "POST"
                    ? WebUtility.UrlDecode(cuerpo.StartsWith("data=") ? cuerpo[5..] : cuerpo)
                    : WebUtility.UrlDecode(c.Request.QueryString["data"] ?? "");
                lock (Consultas) Consultas.Add(consulta);
                var salida = new JsonObject { ["version"] = 0.6, ["elements"] = Responder(consulta) };
                var bytes = Encoding.UTF8.GetBytes(salida.ToJsonString());
                c.Response.ContentType = "application/json";
                await c.Response.OutputStream.WriteAsync(bytes);
            }
            catch (Exception ex)
            {
                c.Response.StatusCode = 400;
                var bytes = Encoding.UTF8.GetBytes(ex.Message);
                await c.Response.OutputStream.WriteAsync(bytes);
            }
            c.Response.Close();
        }
    }

    /// <summary>
    /// Statements this pattern does not match, such as set operations, recursion or out options,
    /// are skipped silently, where Overpass would run them or reject the query. The out statement
    /// never shapes the answer.
    /// </summary>
    private static readonly Regex Sentencia = new(@"\b(node|way|relation|nwr)((?:\[[^\]]*\])*)(?:\(([-\d.eE]+),([-\d.eE]+),([-\d.eE]+),([-\d.eE]+)\))?\s*;");
    private static readonly Regex Filtro = new(@"\[""?([^""=~\]!]+)""?(?:(=|~|!=)""([^""]*)"")?\]");

    /// <summary>The union of the elements every statement of the query selects.</summary>
    public JsonArray Responder(string consulta)
    {
        var elegidos = new List<JsonNode>();
        // The answer keeps statement order and then file order, not the type-and-id order that
        // Overpass sorts its output by.
        foreach (Match m in Sentencia.Matches(consulta))
        {
            string tipo = m.Groups[1].Value;
            var filtros = Filtro.Matches(m.Groups[2].Value).Select(f => (Clave: f.Groups[1].Value, Op: f.Groups[2].Value, Valor: f.Groups[3].Value)).ToList();
            double[] caja = m.Groups[3].Success
                ? new[] { 3, 4, 5, 6 }.Select(i => double.Parse(m.Groups[i].Value, System.Globalization.CultureInfo.InvariantCulture)).ToArray() : null;
            foreach (var e in _elementos)
            {
                if (elegidos.Contains(e)) continue;
                if (tipo != "nwr" && (string)e!["type"] != tipo) continue;
                var tags = e!["tags"] as JsonObject;
                if (!filtros.All(f => Cumple(tags, f.Clave, f.Op, f.Valor))) continue;
                if (caja != null && !Toca(e, caja)) continue;
                elegidos.Add(e);
            }
        }
        return new JsonArray(elegidos.Select(e => e.DeepClone()).ToArray());
    }

    private static bool Cumple(JsonObject tags, string clave, string op, string valor)
    {
        string v = tags?[clave]?.GetValue<string>();
        return op switch
        {
            "" => v != null,
            "=" => v == valor,
            "!=" => v != valor,
            _ => v != null && Regex.IsMatch(v, valor),
        };
    }

    /// <summary>
    /// A way or relation is taken when the extent of its points overlaps the box, even if its path
    /// never crosses it, whereas Overpass tests the geometry itself.
    /// </summary>
    private static bool Toca(JsonNode e, double[] caja)
    {
        var puntos = new List<(double lat, double lon)>();
        void Agregar(JsonNode p) { if (p?["lat"] != null) puntos.Add(((double)p["lat"], (double)p["lon"])); }
        Agregar(e);
        foreach (var p in e["geometry"]?.AsArray() ?? new JsonArray()) Agregar(p);
        foreach (var mi in e["members"]?.AsArray() ?? new JsonArray())
            foreach (var p in mi?["geometry"]?.AsArray() ?? new JsonArray()) Agregar(p);
        if (puntos.Count == 0) return false;
        // The element's own extent must overlap the box (s, w, n, e).
        return puntos.Min(p => p.lat) <= caja[2] && puntos.Max(p => p.lat) >= caja[0]
            && puntos.Min(p => p.lon) <= caja[3] && puntos.Max(p => p.lon) >= caja[1];
    }

    public void Dispose() { _fin.Cancel(); _http.Stop(); _http.Close(); }
}
