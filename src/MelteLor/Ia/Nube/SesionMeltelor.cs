/*
 * Runs a sign-in by code against the account API, then keeps the saved session in line with the
 * server. IniciarSesion asks for a code, shows it, opens the confirmation page and polls until the
 * server reports a final status or time runs out. Cuenta and CerrarSesion work from the session
 * token stored in ConfigIa, which every method loads fresh. All requests share one HttpClient and
 * pass through EnviarPedido and LeerRespuesta, so network failures and error replies reach callers
 * as ErrorIa.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using App.Icons;
using Geometry;
using Mensajes = Resources.Messages;

namespace MelteLor.Ia.Nube;

// Cliente de la API de cuentas MelteLor: login y ciclo de vida de la sesión.
public static class SesionMeltelor
{
    /// <summary>
    /// One client is shared by every call. When the 20-second timeout fires without the caller
    /// cancelling, EnviarPedido turns it into an ErrorIa.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(20),
    };

    // Hay una sesión guardada. Fácil de leer; no valida con el servidor (para eso
    // está Cuenta(), que además cierra la sesión sola si caduca).
    public static bool Conectado => !string.IsNullOrEmpty(ConfigIa.Cargar().Sesion);

    // Cuenta() recibió el 401 (token caducado o revocado desde la administración)
    // y cerró la sesión: el panel puede explicar que la sesión se cerró afuera,
    // no que nunca se inició.
    public static bool SesionCerradaAfuera { get; private set; }

    // El alta entera: pide el código, avisa y espera la confirmación de la web
    // abierta en el navegador. Revisa cada "expira" segundos y no pasa de
    // "tiempoLimite".
    public static async Task<CuentaMeltelor> IniciarSesion(Action<string> mostrarCodigo, CancellationToken ct)
    {
        var cfg = ConfigIa.Cargar();
        var inicio = await Enviar(cfg, Mensajes.BpY(), new JsonObject { [Mensajes.ajE()] = License.NombreEquipo }, null, ct);
        var codigo = inicio[Mensajes.Bpy()]?.GetValue<string>()
            ?? throw new ErrorIa(Mensajes.BpZ());
        var clave = inicio[Mensajes.Bpz()]?.GetValue<string>() ?? Mensajes.bu();
        var pagina = inicio[Mensajes.aKG()]?.GetValue<string>() ?? Mensajes.bu();
        // The poll interval is never below 2 seconds. A reply of 1 gives 2, and a missing field
        // gives 3.
        var expira = Math.Max(2, inicio[Mensajes.BQA()]?.GetValue<int>() ?? 3);
        var tiempoLimite = inicio[Mensajes.BQa()]?.GetValue<int>() ?? 600;

        // The code is shown before the browser opens, so the user sees it even if no page is
        // opened.
        mostrarCodigo(codigo);
        try
        {
            // Only an absolute http or https address is opened. Any failure to start the browser
            // is ignored and polling goes ahead.
            if (Uri.TryCreate(pagina, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
                Process.Start(new ProcessStartInfo(pagina) { UseShellExecute = true });
        }
        catch { }

        // Each round waits first, so the first poll comes one interval after start. Cancelling the
        // token makes Task.Delay throw, which ends the whole sign-in.
        var limite = DateTime.UtcNow.AddSeconds(tiempoLimite);
        while (DateTime.UtcNow < limite)
        {
            await Task.Delay(TimeSpan.FromSeconds(expira), ct);
            JsonObject estado;
            try
            {
                estado = await Enviar(cfg, Mensajes.BQB(), new JsonObject
                {
                    [Mensajes.Bpy()] = codigo,
                    [Mensajes.Bpz()] = clave,
                }, null, ct);
            }
            catch (ErrorIa)
            {
                continue; // un fallo de la consulta no aborta el alta
            }
            var st = estado[Mensajes.aJG()]?.GetValue<string>() ?? Mensajes.bu();
            // The token, the mode and the cleared flag are saved before the licence refresh.
            // RefreshLicenseAsync and Cuenta both depend on the stored session being in place.
            if (st == Mensajes.BQb())
            {
                cfg.Sesion = estado[Mensajes.BQC()]?.GetValue<string>() ?? Mensajes.bu();
                SesionCerradaAfuera = false;
                cfg.Modo = ModoIa.Servidor; // desde el alta corre por el Servidor
                cfg.Guardar();
                // Alta completa: refrescamos la licencia; un fallo no detiene el alta.
                try { await LicenseGate.RefreshLicenseAsync(ct); }
                catch { }
                try
                {
                    // Cuenta reloads the config it just saved. If it throws or returns null, the
                    // account is built from the poll reply instead.
                    var cuenta = await Cuenta(ct);
                    if (cuenta is not null) return cuenta;
                }
                catch { }
                return LeerCuenta(estado);
            }
            // These two statuses end polling at once. Any other status keeps it going until the
            // deadline.
            if (st == Mensajes.BQc() || st == Mensajes.BQD())
                break;
        }
        // Reached both on a terminal status and on timeout. Both give the same error.
        throw new ErrorIa(Mensajes.BQd());
    }

    // La cuenta actual a partir de la sesión guardada, o null sin sesión.
    public static async Task<CuentaMeltelor?> Cuenta(CancellationToken ct = default)
    {
        var cfg = ConfigIa.Cargar();
        // Without a saved session no request is sent.
        if (string.IsNullOrEmpty(cfg.Sesion)) return null;
        using var pedido = new HttpRequestMessage(HttpMethod.Get, BuildApiBaseUrl(cfg) + Mensajes.Bpw());
        pedido.Headers.Add(Mensajes.Bpn(), Mensajes.BpO() + cfg.Sesion);
        using var resp = await EnviarPedido(pedido, ct);
        // Only a 401 clears the session and Permiso. Other failed replies go through LeerRespuesta
        // and may throw.
        if (resp.StatusCode == HttpStatusCode.Unauthorized)
        {
            // Token caducado o revocado (admin): cerramos la sesión y marcamos que
            // la cerró afuera, para que el panel pueda explicarlo.
            SesionCerradaAfuera = true;
            cfg.Sesion = Mensajes.bu();
            cfg.Permiso = Mensajes.bu();
            cfg.Guardar();
            return null;
        }
        return LeerCuenta(await LeerRespuesta(resp));
    }

    // Cierra la sesión de acá y después avisa al servidor con el token que tenía.
    public static async Task CerrarSesion()
    {
        // The local session is cleared before the server is told, so sign-out holds even when the
        // request fails. The old token is kept only for the request header.
        var cfg = ConfigIa.Cargar();
        var token = cfg.Sesion;
        cfg.Sesion = Mensajes.bu();
        cfg.Permiso = Mensajes.bu();
        cfg.Guardar();
        // With nothing stored, there is no token to revoke and nothing is sent.
        if (string.IsNullOrEmpty(token)) return;
        try
        {
            await Enviar(cfg, Mensajes.BpW(), new JsonObject(), token, CancellationToken.None);
        }
        catch
        {
            // sin red el aviso se pierde
        }
    }

    /// <summary>
    /// A missing field becomes the Mensajes.bu() text or 0, and a null node gives an account with
    /// every field at its default. Two nested objects, d and e, supply most of the values.
    /// </summary>
    private static CuentaMeltelor LeerCuenta(JsonNode? j)
    {
        var d = j?[Mensajes.aJe()];
        var e = j?[Mensajes.aIH()];
        return new CuentaMeltelor(
            j?[Mensajes.aJF()]?.GetValue<string>() ?? Mensajes.bu(),
            j?[Mensajes.iI()]?.GetValue<string>() ?? Mensajes.bu(),
            d?[Mensajes.aJf()]?.GetValue<string>() ?? Mensajes.bu(),
            d?[Mensajes.aJG()]?.GetValue<string>() ?? Mensajes.bu(),
            e?[Mensajes.aiK()]?.GetValue<int>() ?? 0,
            e?[Mensajes.aJg()]?.GetValue<int>() ?? 0,
            e?[Mensajes.aJH()]?.GetValue<int>() ?? 0,
            d?[Mensajes.aJh()]?.GetValue<string>() ?? Mensajes.bu());
    }

    /// <summary>
    /// TrimEnd removes every trailing slash. A server value ending in "//" and one with none
    /// therefore give the same base.
    /// </summary>
    internal static string BuildApiBaseUrl(ConfigIa d) =>
        d.ServidorEfectivo.TrimEnd('/') + Mensajes.nO();

    /// <summary>
    /// Posts the body as UTF-8 JSON. The token header, when present, uses the same name and prefix
    /// as Cuenta.
    /// </summary>
    private static async Task<JsonObject> Enviar(ConfigIa cfg, string ruta, JsonObject cuerpo, string? token, CancellationToken ct)
    {
        using var pedido = new HttpRequestMessage(HttpMethod.Post, BuildApiBaseUrl(cfg) + ruta);
        pedido.Content = new StringContent(cuerpo.ToJsonString(), Encoding.UTF8, Mensajes.BPr());
        if (!string.IsNullOrEmpty(token))
            pedido.Headers.Add(Mensajes.Bpn(), Mensajes.BpO() + token);
        using var resp = await EnviarPedido(pedido, ct);
        return await LeerRespuesta(resp);
    }

    // El envío propiamente: la red caída o el servidor mudo se vuelven un ErrorIa.
    private static async Task<HttpResponseMessage> EnviarPedido(HttpRequestMessage pedido, CancellationToken ct)
    {
        try
        {
            return await Http.SendAsync(pedido, ct);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new ErrorIa(Mensajes.BpX());
        }
        catch (HttpRequestException)
        {
            throw new ErrorIa(Mensajes.Bpx());
        }
    }

    // Una respuesta que no es JSON, o un fallo (salvo 404) sin campo de estado,
    // se vuelve un ErrorIa con el mensaje del servidor.
    private static async Task<JsonObject> LeerRespuesta(HttpResponseMessage resp)
    {
        var texto = await resp.Content.ReadAsStringAsync();
        JsonObject? j = null;
        try { j = JsonNode.Parse(texto) as JsonObject; } catch { }
        if (j is null)
            throw new ErrorIa(Mensajes.BQE());
        // A failed reply that has a status field is still returned, and so is any 404 with a JSON
        // body. This lets the polling loop read statuses that come with error codes.
        if (!resp.IsSuccessStatusCode
            && resp.StatusCode != HttpStatusCode.NotFound
            && j[Mensajes.aJG()] is null)
            throw new ErrorIa(j[Mensajes.BQe()]?.GetValue<string>() ?? Mensajes.BQF());
        return j;
    }
}
