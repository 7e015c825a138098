// Stand-in for the account service (sign-in, account, licence, credits, usage log, AI relay): a plain local
// replacement on loopback that tests start, so that MelteLor's account client runs off the network.
// It answers every path alike (the client's paths are hidden texts): a GET gets the account answer,
// which never holds a permit (the licence always refuses) and is unpaid unless the test sets it;
// a POST is answered as the AI relay answers: the request's own object, under the key the client
// reads the result from (taken from the same hidden-text table), and the stand-in keeps the
// usage-log lines it carried. A body that is no JSON object gets an empty answer.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Stubs.CuentaServidor;

public sealed class CuentaServidor : IDisposable
{
    private readonly HttpListener _oyente = new();

    public int Puerto { get; }
    /// <summary>What ConfigIa.Servidor is set to; the client appends its paths to it.</summary>
    public string Direccion => $"http://127.0.0.1:{Puerto}/cuenta";
    /// <summary>Every request seen: method and path.</summary>
    public ConcurrentQueue<string> Pedidos { get; } = new();
    /// <summary>Usage-log lines received (each element of an array in a POST body).</summary>
    public ConcurrentQueue<string> LineasUso { get; } = new();
    /// <summary>The account answer; empty (unpaid) until a test sets it.</summary>
    public JsonObject Cuenta { get; set; } = new();

    public CuentaServidor()
    {
        var libre = new TcpListener(IPAddress.Loopback, 0);
        libre.Start();
        Puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
        libre.Stop();
        _oyente.Prefixes.Add($"http://127.0.0.1:{Puerto}/");
        _oyente.Start();
        _ = Task.Run(Atender);
    }

    private async Task Atender()
    {
        while (_oyente.IsListening)
        {
            HttpListenerContext c;
            try { c = await _oyente.GetContextAsync(); } catch { return; }
            Pedidos.Enqueue(c.Request.HttpMethod + " " + c.Request.Url?.AbsolutePath);
            string cuerpo = new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd();
            string respuesta = "{}";
            if (c.Request.HttpMethod == "GET")
                respuesta = Cuenta.ToJsonString();
            else if (cuerpo.Length > 0)
            {
                try
                {
                    if (JsonNode.Parse(cuerpo) is JsonObject o)
                    {
                        foreach (var par in o)
                            if (par.Value is JsonArray lineas)
                                foreach (var l in lineas) LineasUso.Enqueue(l?.ToJsonString() ?? "null");
                        // The AI relay's answer: the request itself, under the key ClienteIa reads the result from.
                        respuesta = new JsonObject { [global::Resources.Messages.ate()] = o.DeepClone() }.ToJsonString();
                    }
                }
                catch { }
            }
            byte[] datos = Encoding.UTF8.GetBytes(respuesta);
            c.Response.StatusCode = 200;
            c.Response.ContentType = "application/json";
            c.Response.OutputStream.Write(datos);
            c.Response.Close();
        }
    }

    public void Dispose() { try { _oyente.Stop(); _oyente.Close(); } catch { } }
}
