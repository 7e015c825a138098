// Stand-in for the file hosts of the web data (building-footprint tiles and indexes, height GeoTIFFs):
// a small loopback server started by a test that serves the files of a folder a test supplies,
// honouring single HTTP Range requests (206 Partial Content) as the height reader needs.
using System.Net;

namespace Stubs.Archivos;

public sealed class ServidorArchivos : IDisposable
{
    private readonly HttpListener _http = new();
    private readonly string _carpeta;

    /// <summary>Base address, e.g. http://127.0.0.1:PORT/ ; a file is at Url + its relative path.</summary>
    public string Url { get; }
    /// <summary>Range headers received, in order (null when a request had none).</summary>
    public List<string> Rangos { get; } = new();

    public ServidorArchivos(string carpeta)
    {
        _carpeta = Path.GetFullPath(carpeta);
        var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        l.Start(); int puerto = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        Url = $"http://127.0.0.1:{puerto}/";
        _http.Prefixes.Add(Url);
        _http.Start();
        _ = Task.Run(Atender);
    }

    private async Task Atender()
    {
        while (true)
        {
            HttpListenerContext c;
            try { c = await _http.GetContextAsync(); } catch { return; }
            try
            {
                string ruta = Path.GetFullPath(Path.Combine(_carpeta, Uri.UnescapeDataString(c.Request.Url!.AbsolutePath.TrimStart('/'))));
                if (!ruta.StartsWith(_carpeta) || !File.Exists(ruta)) { c.Response.StatusCode = 404; c.Response.Close(); continue; }
                byte[] datos = File.ReadAllBytes(ruta);
                string rango = c.Request.Headers["Range"];
                lock (Rangos) Rangos.Add(rango);
                long ini = 0, fin = datos.Length - 1;
                if (rango != null && rango.StartsWith("bytes="))
                {
                    var p = rango[6..].Split('-');
                    ini = long.Parse(p[0]);
                    if (p[1].Length > 0) fin = Math.Min(fin, long.Parse(p[1]));
                    if (ini >= datos.Length) { c.Response.StatusCode = 416; c.Response.Close(); continue; }
                    c.Response.StatusCode = 206;
                    c.Response.Headers["Content-Range"] = $"bytes {ini}-{fin}/{datos.Length}";
                }
                c.Response.ContentLength64 = fin - ini + 1;
                await c.Response.OutputStream.WriteAsync(datos.AsMemory((int)ini, (int)(fin - ini + 1)));
            }
            catch { c.Response.StatusCode = 500; }
            c.Response.Close();
        }
    }

    public void Dispose() { _http.Stop(); _http.Close(); }
}
