/*
 * Routes the add-in's AI tasks in one of two ways, chosen per call from the loaded configuration's
 * mode: straight to Claude and Gemini with keys stored on the machine, or through the MelteLor
 * server. Each task first checks that enough credits remain and then builds a request body. In
 * server mode that body is wrapped with the task name and credit cost and posted to the server; in
 * local mode it is sent directly, and credits are deducted from the local balance only after a
 * usable result arrives. All HTTP traffic goes through SendRequest, which retries network failures
 * and turns HTTP errors into readable ErrorIa messages. Local Claude calls also add their USD cost
 * to a per-flow meter opened by Medir, which CobrarUso later converts into a single usage-based
 * charge.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using App.Icons;

namespace MelteLor.Ia.Nube;

/// <summary>
/// Los dos caminos por los que los comandos de IA hablan con los modelos.
///
/// En modo LOCAL la clave y el modelo viven en el equipo y la llamada sale de MelteLor directo a
/// Anthropic o Google. En modo SERVIDOR la llamada sale de MelteLor hacia el servidor, que la
/// reenvía: el plugin nunca llega a tocar la clave de ninguno de los dos.
/// </summary>
public static class ClienteIa
{
    /// <summary>
    /// Endpoint used only by the local-mode branch of LeerConClaude.
    /// </summary>
    private const string UrlClaude = "https://api.anthropic.com/v1/messages";
    private const string UrlGemini = "https://generativelanguage.googleapis.com/v1beta/";

    /// <summary>Quien atiende las llamadas en modo SERVIDOR.</summary>
    private const string NombreServidor = "el servidor de MelteLor";

    // Un solo HttpClient para todas las llamadas.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(7) };

    /// <summary>
    /// Abre un medidor nuevo para el flujo actual (en un AsyncLocal): cada llamada local a Claude
    /// le suma su costo en USD y una llamada.
    /// </summary>
    public static MedidorIa Medir()
    {
        // Each call replaces whatever meter this flow held, so calls made after it count only
        // toward the returned instance.
        var medidor = new MedidorIa();
        _medidor.Value = medidor;
        return medidor;
    }

    /// <summary>
    /// Because the meter lives in an AsyncLocal, a value set by Medir is seen by later awaited
    /// calls in the same flow, while concurrent flows keep separate meters. It stays null until
    /// Medir runs, and until then LeerConClaude records nothing.
    /// </summary>
    private static readonly AsyncLocal<MedidorIa?> _medidor = new();

    /// <summary>
    /// Tarifa por millón de tokens de entrada y de salida, según el modelo: $0.1/$0.5 si su
    /// nombre contiene «opus»; cualquier otro $2/$10.
    /// </summary>
    public static (double, double) Tarifa(string modelo) =>
        modelo.AsSpan().Contains("opus".AsSpan(), StringComparison.OrdinalIgnoreCase) ? (0.1, 0.5) : (2.0, 10.0);

    /// <summary>
    /// Créditos del último cobro hecho aquí (llamada local a Claude o cobro por uso); 0 hasta el
    /// primero.
    /// </summary>
    public static int UltimoCobro { get; private set; }

    /// <summary>
    /// Créditos por uso sobre un costo en USD: un crédito cada 1¢, con 1e-09 de tolerancia de
    /// redondeo flotante, mínimo 2 y como mucho <paramref name="maximo"/>.
    /// </summary>
    public static int CreditosPorUso(double usd, int maximo) =>
        Math.Min(maximo, Math.Max(2, (int)Math.Ceiling(usd / 0.01 - 1e-09)));

    /// <summary>
    /// Cobro único de una tarea cuyas llamadas ya se midieron: sin llamadas cuesta 2; si no, los
    /// créditos por uso de lo medido, hasta el máximo de la tarea. MelteLor.Ia.Nube.ClienteIa.UltimoCobro
    /// queda con lo que devuelve el cobro.
    /// </summary>
    public static async Task<int> CobrarUso(string tarea, MedidorIa m, int maximo,
        CancellationToken ct = default)
    {
        // A measured task with no recorded calls still costs 2. Otherwise the USD total becomes
        // credits: Usd 0.127 with maximo 10 gives ceil(12.7) = 13, capped to 10, and Usd 0.004 is
        // raised to the minimum 2. A quotient that comes out as 7.000000000000001 drops below 7
        // after subtracting 1e-09, so it rounds up to 7, not 8. A maximo below 2 wins over the
        // minimum.
        var costo = m.Llamadas == 0 ? 2 : CreditosPorUso(m.Usd, maximo);
        // The value returned by Cobro.Cobrar, not the computed costo, is what this method stores
        // in UltimoCobro and returns.
        var sello = await Cobro.Cobrar(tarea, costo, ct).ConfigureAwait(true);
        return UltimoCobro = sello;
    }

    /// <summary>
    /// Costo en USD de una respuesta API según el modelo y su bloque de uso.
    /// </summary>
    public static double CostoUsd(string modelo, JsonNode? uso)
    {
        // A response with no usage block costs nothing.
        if (uso is null) return 0;
        var (entradaM, salidaM) = Tarifa(modelo);
        // U reads one token count and falls back to 0 when the key is missing or its value cannot
        // be read as a number, so a partial usage block still yields a cost.
        double U(string k)
        {
            try { return uso[k]?.GetValue<double>() ?? 0; } catch { return 0; }
        }
        // Cache writes cost 1.25 times the input rate and cache reads 0.10 times it. For example,
        // a model without opus in its name at 10,000 input and 2,000 output tokens gives (10,000·2
        // + 2,000·10) / 1,000,000 = 0.04 USD.
        return (U("input_tokens") * entradaM +
                U("cache_creation_input_tokens") * entradaM * 1.25 +
                U("cache_read_input_tokens") * entradaM * 0.10 +
                U("output_tokens") * salidaM) / 1_000_000.0;
    }

    /// <summary>
    /// Créditos que le quedan a este PC. En modo SERVIDOR los da el servidor; en LOCAL, el saldo
    /// local.
    /// </summary>
    public static async Task<int> CreditosDisponibles(CancellationToken ct = default)
    {
        // Local mode answers from the local balance without any network call.
        if (ConfigIa.Cargar().Modo == ModoIa.Local) return CreditosLocales.Saldo;
        // In server mode a missing account is treated as a missing licence and stops the task with
        // that message, rather than returning zero.
        var cuenta = await SesionMeltelor.Cuenta(ct).ConfigureAwait(true)
            ?? throw new ErrorIa("No hay licencia de MelteLor. Vaya a Configurar MelteLor e ingrese su clave de licencia.");
        return cuenta.Disponibles;
    }

    /// <summary>
    /// Corta una tarea antes de llamar si los créditos disponibles no alcanzan su costo.
    /// </summary>
    public static async Task ExigirCreditos(int costo, CancellationToken ct = default)
    {
        // The check passes when the balance equals the cost: 5 available against a cost of 5
        // continues, while 4 throws before any request is made.
        var disponibles = await CreditosDisponibles(ct).ConfigureAwait(true);
        if (disponibles < costo)
            throw new ErrorIa($"Se necesitan {costo} créditos para esta tarea; quedan {disponibles}");
    }

    /// <summary>
    /// Una llamada a Claude con salida estructurada según <paramref name="esquema"/>. En modo
    /// LOCAL sale de MelteLor directo y se cobra aquí (<paramref name="porUso"/> cobra por lo
    /// medido, hasta <paramref name="costo"/>); en modo SERVIDOR el servidor recibe la tarea, el
    /// costo y el cuerpo. <paramref name="adjuntos"/> va en orden antes de la instrucción.
    /// <paramref name="saldoNecesario"/> es el saldo que se exige antes de llamar; -1 exige el costo.
    /// </summary>
    public static async Task<JsonObject> LeerConClaude(string tarea, int costo, string sistema,
        string instruccion, IReadOnlyList<Adjunto> adjuntos, string herramienta,
        string descripcionHerramienta, JsonObject esquema, CancellationToken ct = default,
        int maxTokens = 16000, string? modelo = null, string? esfuerzo = null,
        bool porUso = false, int saldoNecesario = -1)
    {
        // Configuration is read once here, and this same snapshot decides the mode, model and key
        // for the rest of the call.
        var cfg = ConfigIa.Cargar();
        // The credit check runs before anything is built or sent. saldoNecesario lets a caller
        // demand a different balance from the amount charged, and any negative value, not just -1,
        // falls back to costo.
        await ExigirCreditos(saldoNecesario >= 0 ? saldoNecesario : costo, ct).ConfigureAwait(true);

        // Attachments become content blocks in the order given: PDFs as document blocks and
        // everything else as image blocks, both carrying base64 data with their MIME type.
        var mensajes = new JsonArray();
        foreach (var a in adjuntos)
        {
            mensajes.Add(a.EsPdf
                ? new JsonObject { ["type"] = "document", ["source"] = new JsonObject
                    { ["type"] = "base64", ["media_type"] = a.Mime, ["data"] = a.Base64 } }
                : new JsonObject { ["type"] = "image", ["source"] = new JsonObject
                    { ["type"] = "base64", ["media_type"] = a.Mime, ["data"] = a.Base64 } });
        }
        // The instruction is always the last block, and the fixed suffix asks the model to answer
        // through the tool and leave fields empty rather than invent them.
        mensajes.Add(new JsonObject { ["type"] = "text", ["text"] = instruccion +
            " Responde invocando la herramienta; si falta contexto, déjalo vacío." });

        // The schema is deep-cloned before SanitizeJson edits it in place, so the caller's esquema
        // object is left unchanged and can be reused for later calls.
        var body = new JsonObject
        {
            ["model"] = modelo ?? cfg.ModeloClaude,
            ["max_tokens"] = maxTokens,
            ["system"] = sistema,
            ["output_config"] = new JsonObject
            {
                [Resources.Messages.BpD()] = new JsonObject
                {
                    ["type"] = Resources.Messages.Bpd(),
                    [Resources.Messages.BpE()] = SanitizeJson(esquema.DeepClone()),
                },
            },
            ["messages"] = new JsonArray { new JsonObject { ["role"] = "user", ["content"] = mensajes } },
        };
        // effort is added to output_config only when a value is given, so omitting it leaves the
        // request without that field.
        if (esfuerzo is not null)
            ((JsonObject)body["output_config"]!)["effort"] = esfuerzo;

        // In server mode the complete Claude body is nested inside the server request. No local
        // key is needed, and the local meter, UltimoCobro and the local balance are not touched on
        // this path.
        if (cfg.Modo == ModoIa.Servidor)
        {
            // La tarea y el costo llegan en el cuerpo de la llamada y el servidor cobra solo.
            var enServidor = await PostToServer(cfg, Resources.Messages.Bpg(), new JsonObject
            {
                ["tarea"] = tarea,
                ["creditos"] = costo,
                [Resources.Messages.azb()] = body,
            }, ct).ConfigureAwait(true);
            // Only an object under the expected key counts as a result; anything else, including a
            // missing key, becomes an ErrorIa.
            return enServidor[Resources.Messages.ate()] as JsonObject
                ?? throw new ErrorIa(Resources.Messages.BpH());
        }

        // The key check comes after the server branch, so a machine in server mode can run without
        // a Claude key.
        var claveClaude = cfg.ClaveClaude;
        if (string.IsNullOrWhiteSpace(claveClaude))
            throw new ErrorIa("Falta la clave de Claude (Configurar MelteLor)");

        using var pedido = new HttpRequestMessage(HttpMethod.Post, UrlClaude);
        pedido.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        pedido.Headers.Add(Resources.Messages.Bpi(), claveClaude);
        pedido.Headers.Add(Resources.Messages.BpJ(), Resources.Messages.Bpj());
        // SendRequest either returns the parsed JSON of a successful response or throws ErrorIa,
        // so everything below works on a usable reply.
        var respuesta = await SendRequest(pedido, Resources.Messages.BnQ(), ct).ConfigureAwait(true);

        // The model name that is recorded and priced is the one actually placed in the body: the
        // override if one was given, otherwise the configured default.
        var modeloUsado = body["model"]?.ToString() ?? Resources.Messages.bu();
        RegistroUso.Anotar(tarea, modeloUsado, respuesta[Resources.Messages.BpK()]);
        var usd = CostoUsd(modeloUsado, respuesta[Resources.Messages.BpK()]);
        // Usage is logged and priced before the result is checked. A truncated or unparsable reply
        // therefore still counts toward an open meter, even though it is not charged locally
        // below.
        var medidor = _medidor.Value;
        if (medidor is not null)
        {
            medidor.Usd += usd;
            medidor.Llamadas++;
        }

        // All text blocks of the reply are joined in order. A reply with no content array yields
        // an empty string, which then fails to parse below.
        var texto = string.Concat((respuesta["content"] as JsonArray)?.OfType<JsonObject>()
            .Where(b => b["type"]?.GetValue<string>() == "text")
            .Select(b => b["text"]?.GetValue<string>() ?? Resources.Messages.bu())
            ?? Enumerable.Empty<string>());

        // A stop reason of max_tokens marks a reply cut off by the token limit.
        var cortada = respuesta[Resources.Messages.BpL()]?.GetValue<string>() == "max_tokens";
        // The reply text is saved to a per-task file under the user's application data folder, and
        // a truncated reply also gets a timestamped copy of the full response. Any failure while
        // writing is swallowed, so saving these copies cannot stop the task.
        try
        {
            var carpeta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                Resources.Messages.u());
            Directory.CreateDirectory(carpeta);
            File.WriteAllText(Path.Combine(carpeta, Resources.Messages.Bpk() + tarea + Resources.Messages.aML()), texto);
            if (cortada)
                File.WriteAllText(Path.Combine(carpeta, string.Format(Resources.Messages.Bpl(), tarea, DateTime.Now)),
                    respuesta.ToJsonString());
        }
        catch { }
        // Truncation is reported only after the copies are written but before any charge, so a
        // cut-off reply costs no local credits.
        if (cortada)
            throw new ErrorIa(Resources.Messages.BpM());

        JsonObject resultado;
        try
        {
            // Text that parses to something other than a JSON object gets its own message, while
            // malformed JSON is mapped to a separate message in the catch.
            resultado = JsonNode.Parse(texto) as JsonObject ?? throw new ErrorIa(Resources.Messages.Bpm());
        }
        catch (System.Text.Json.JsonException)
        {
            throw new ErrorIa(Resources.Messages.BpN());
        }

        // With porUso the charge follows the measured cost, capped at costo: 0.034 USD with costo
        // 10 gives ceil(3.4) = 4 credits. Otherwise the fixed costo is charged. A charge of 0
        // skips the local deduction but still sets UltimoCobro to 0.
        var cobro = porUso ? CreditosPorUso(usd, costo) : costo;
        UltimoCobro = cobro;
        if (cobro > 0)
            CreditosLocales.Cobrar(tarea, cobro);
        return (JsonObject)resultado.DeepClone();
    }

    /// <summary>
    /// Ajusta en su lugar un esquema JSON antes de mandarlo al modelo: quita las claves que no
    /// admite, limita un valor entero a 1 y cierra los objetos a sus propiedades.
    /// </summary>
    internal static JsonNode? SanitizeJson(JsonNode? nodo)
    {
        // Only objects are edited. Arrays are walked so that schemas nested inside them are
        // sanitized too, and scalar nodes are returned untouched.
        if (nodo is JsonObject o)
        {
            // This fixed set of keys is removed at every object level of the schema, not just the
            // root.
            foreach (var clave in new[]
            {
                Resources.Messages.ahV(), Resources.Messages.ahv(), Resources.Messages.ahW(),
                Resources.Messages.ahw(), Resources.Messages.ahX(), Resources.Messages.ahx(),
                Resources.Messages.ahY(), Resources.Messages.ahy(), Resources.Messages.ahZ(),
                Resources.Messages.ahz(),
            })
                o.Remove(clave);
            // An integer value above 1 under this key is lowered to 1; non-integer values and
            // values of 1 or less are kept.
            if (o[Resources.Messages.aIA()] is JsonValue valor && valor.TryGetValue<int>(out var numero) && numero > 1)
                o[Resources.Messages.aIA()] = 1;
            // Objects whose type matches get a false flag under one key, and an empty object under
            // a second key when that key is absent; an existing value there is kept.
            if (o["type"]?.ToString() == Resources.Messages.aIa())
            {
                o[Resources.Messages.aIB()] = false;
                if (o[Resources.Messages.aIb()] is null)
                    o[Resources.Messages.aIb()] = new JsonObject();
            }
            // The recursion walks a snapshot list of this object's entries, which includes any
            // values just set above.
            foreach (var kv in o.ToList())
                SanitizeJson(kv.Value);
        }
        else if (nodo is JsonArray array)
        {
            foreach (var elemento in array)
                SanitizeJson(elemento);
        }
        // The same node is returned after the in-place edits, which lets callers sanitize and
        // embed the schema in one expression.
        return nodo;
    }

    /// <summary>
    /// La forma compartida de todas las llamadas: pedido HTTP, lectura, parseo y el error legible
    /// cuando la respuesta no es útil o viene vacía. Un tropezón de red común se reintenta hasta
    /// dos veces; una respuesta HTTP con error pasa al mensaje claro de abajo sin reintentar.
    /// </summary>
    private static async Task<JsonNode> SendRequest(HttpRequestMessage pedido, string quien, CancellationToken ct)
    {
        // Lo que reusa el reintento no es el HttpRequestMessage que recibe: al leer
        // pedido.Content el propio HttpClient libera el contenido y el segundo SendAsync
        // con el mismo pedido mandaría la llamada sin cuerpo. De ese pedido solo se guardan
        // método, URL, cabeceras y bytes, y el reintento se arma fresco con la misma forma
        // que el original.
        byte[]? cuerpo = pedido.Content is null
            ? null
            : await SystemHelpers.ReadBytesAsync(pedido.Content, ct).ConfigureAwait(true);
        HttpResponseMessage respuesta;
        // The loop allows three attempts: a network failure on the first waits 1.5 s, on the
        // second waits 3 s, and on the third is reported as a connection error.
        for (var intento = 0; ; intento++)
        {
            try
            {
                respuesta = await Http.SendAsync(pedido, ct).ConfigureAwait(true);
                break;
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                // A cancellation that did not come from ct is taken as the shared client's
                // seven-minute timeout. A cancellation requested through ct is not caught here and
                // propagates to the caller.
                throw new ErrorIa($"{quien} no respondió a tiempo");
            }
            catch (HttpRequestException e)
            {
                // Only HttpRequestException is retried; HTTP error statuses come back as normal
                // responses and never reach this catch.
                if (intento >= 2)
                    throw new ErrorIa("No se pudo conectar con " + quien + ": " + e.Message);
                await Task.Delay(1500 * (intento + 1), ct).ConfigureAwait(true);
                // Each retry sends a fresh copy built from the bytes read before the first
                // attempt.
                pedido = CopyRequest(pedido, cuerpo);
            }
        }
        // The body is read as text for both outcomes, so an error response can supply its own
        // message.
        var texto = await SystemHelpers.ReadStringAsync(respuesta.Content, ct).ConfigureAwait(true);
        if (!respuesta.IsSuccessStatusCode)
        {
            var detalle = texto;
            string? msg = null;
            try
            {
                // If the error body is JSON with error.message, that message replaces the raw
                // text. Otherwise the raw body is kept, and parse failures are ignored.
                msg = JsonNode.Parse(texto)?["error"]?["message"]?.GetValue<string>();
                detalle = msg ?? texto;
            }
            catch (Exception e) when (e is System.Text.Json.JsonException or InvalidOperationException or FormatException) { }
            // Long details are cut to 400 characters plus an ellipsis so that messages stay
            // readable.
            if (detalle.Length > 400) detalle = detalle.Substring(0, 400) + "…";

            // The checks below run in order and the first match wins: the server's own message,
            // then a usage-limit phrase in the detail, then 401/403, 429, the 5xx group, and
            // finally a generic message carrying the detail. The server rule compares quien with
            // the literal passed by PostToServer, so the two strings must stay identical.
            var hub = (int)respuesta.StatusCode;
            // El servidor da su propio mensaje: ese es el que dice qué hacer, no el título
            // genérico de abajo.
            if (quien == "el servidor de MelteLor" && !string.IsNullOrWhiteSpace(msg))
                throw new ErrorIa(detalle);
            // Any failed response whose detail mentions usage limits gets this message, whatever
            // its status code.
            if (detalle.AsSpan().Contains("usage limits".AsSpan(), StringComparison.OrdinalIgnoreCase))
                throw new ErrorIa("La tarea perdió generación al llegar al límite de 128K tokens de "
                    + quien + "; pida un trozo menor de lo que falta");
            // Authentication failures report only the status code, without the detail text.
            if (hub is 401 or 403)
                throw new ErrorIa(
                    $@"{quien}: HTTP {hub}");
            if (hub == 429)
                throw new ErrorIa(Resources.Messages.BPh() + quien + " está saturado por una ráfaga de pedidos mientras haya IA en la cuota; intente en 30 segundos, sin volver a pedir lo mismo");
            // These statuses, including 529, are reported as coming from the service rather than
            // from MelteLor.
            if (hub is 529 or 500 or 502 or 503)
                throw new ErrorIa($@"{quien}: HTTP {hub} (no es MelteLor; intente en unos segundos, sin volver a pedir lo mismo)");
            throw new ErrorIa($@"{quien}: HTTP {hub} · {detalle}");
        }
        // A successful response must parse to non-null JSON; a literal null body and unparsable
        // text each get their own message.
        try { return JsonNode.Parse(texto) ?? throw new ErrorIa(quien + " regresó una respuesta vacía"); }
        catch (System.Text.Json.JsonException) { throw new ErrorIa(quien + " regresó una respuesta ilegible"); }
    }

    /// <summary>
    /// Copia de <paramref name="origen"/> con sus cabeceras y el cuerpo ya leído, para volver a
    /// mandar la misma llamada al reintentar.
    /// </summary>
    private static HttpRequestMessage CopyRequest(HttpRequestMessage origen, byte[]? cuerpo)
    {
        // The copy takes the method and URI from the original. Request headers are added without
        // validation, so values already accepted on the original are not rejected or reformatted.
        var copia = new HttpRequestMessage(origen.Method, origen.RequestUri);
        foreach (var cabecera in origen.Headers)
            copia.Headers.TryAddWithoutValidation(cabecera.Key, cabecera.Value);
        // A null cuerpo means the original had no content, and the copy is then sent without one.
        // Otherwise the saved bytes are wrapped in new content and the original's content headers,
        // such as Content-Type, are carried over.
        if (cuerpo is not null)
        {
            copia.Content = new ByteArrayContent(cuerpo);
            if (origen.Content is not null)
                foreach (var cabecera in origen.Content.Headers)
                    copia.Content.Headers.TryAddWithoutValidation(cabecera.Key, cabecera.Value);
        }
        return copia;
    }

    private static async Task<JsonObject> PostToServer(ConfigIa cfg, string ruta, JsonObject cuerpo, CancellationToken ct)
    {
        // A non-empty session token takes precedence over the licence key; if the chosen value is
        // blank, the call stops before any request is made.
        var token = !string.IsNullOrEmpty(cfg.Sesion) ? cfg.Sesion : cfg.Licencia;
        if (string.IsNullOrWhiteSpace(token))
            throw new ErrorIa("No hay licencia de MelteLor. Vaya a Configurar MelteLor e ingrese su clave de licencia.");

        // The request URL is the API base from SesionMeltelor plus the route, and the token
        // travels in the X-Licencia header with a Bearer prefix.
        using var pedido = new HttpRequestMessage(HttpMethod.Post, SesionMeltelor.BuildApiBaseUrl(cfg) + ruta);
        pedido.Content = new StringContent(cuerpo.ToJsonString(), Encoding.UTF8, "application/json");
        pedido.Headers.Add("X-Licencia", "Bearer " + token);
        // Server replies must be JSON objects; an array or scalar becomes an ErrorIa.
        return await SendRequest(pedido, "el servidor de MelteLor", ct).ConfigureAwait(true)
            as JsonObject ?? throw new ErrorIa("Respuesta inesperada del servidor");
    }

    /// <summary>
    /// Genera una imagen con Gemini a partir de <paramref name="imagen"/>. En modo SERVIDOR va por
    /// /ia/cuadro; en LOCAL sale directa a Google con la clave del equipo, prueba dos formas de
    /// pedido y cobra el costo en créditos locales.
    /// </summary>
    public static async Task<Adjunto> ImagenConGemini(string tarea, int costo, string prompt,
        Adjunto imagen, string tamano, CancellationToken ct = default)
    {
        // As in LeerConClaude, credits are checked before any request, and the server path returns
        // without touching the local balance.
        var cfg = ConfigIa.Cargar();
        await ExigirCreditos(costo, ct).ConfigureAwait(true);
        if (cfg.Modo == ModoIa.Servidor)
        {
            var enServidor = await PostToServer(cfg, "/ia/cuadro", new JsonObject
            {
                ["tarea"] = tarea,
                ["creditos"] = costo,
                ["prompt"] = prompt,
                ["imagen"] = new JsonObject { ["mime"] = imagen.Mime, ["data"] = imagen.Base64 },
                ["tamano"] = tamano,
            }, ct).ConfigureAwait(true);
            // The image is found by searching the whole server reply, so its exact position in the
            // response does not matter.
            return FindAttachment(enServidor)
                ?? throw new ErrorIa("El servidor no devolvió ninguna imagen");
        }

        // The Gemini key is required only on the local path.
        var clave = cfg.ClaveGemini;
        if (string.IsNullOrWhiteSpace(clave))
            throw new ErrorIa("Falta la clave de Gemini (Configurar MelteLor)");

        // The first local attempt sends a flat body with the model name and a text part followed
        // by the image part.
        var body = new JsonObject
        {
            ["model"] = cfg.ModeloGemini,
            [Resources.Messages.BPQ()] = new JsonArray
            {
                new JsonObject { ["type"] = "text", ["text"] = prompt },
                new JsonObject { ["type"] = "image", [Resources.Messages.aIc()] = imagen.Mime, ["data"] = imagen.Base64 },
            },
        };

        // Errors from the first attempt are kept in motivo instead of thrown, so a failure there
        // still lets the second form run.
        Adjunto? resultado = null;
        string? motivo = null;
        try
        {
            using var pedido = new HttpRequestMessage(HttpMethod.Post, Resources.Messages.BPR());
            pedido.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            pedido.Headers.Add(Resources.Messages.BPS(), clave);
            resultado = FindAttachment(await SendRequest(pedido, Resources.Messages.BPs(), ct).ConfigureAwait(true));
        }
        catch (ErrorIa e) { motivo = e.Message; }

        // The second form runs whenever the first gave no image, whether it failed or simply
        // returned none. It nests the prompt and image in a layered contents structure, passes
        // tamano in a separate object, and puts the model name into the URL, escaped with
        // Uri.EscapeDataString.
        if (resultado is null)
        {
            var nativo = new JsonObject
            {
                [Resources.Messages.BPT()] = new JsonArray
                {
                    new JsonObject
                    {
                        [Resources.Messages.BPt()] = new JsonArray
                        {
                            new JsonObject { ["text"] = prompt },
                            new JsonObject { [Resources.Messages.BPU()] = new JsonObject
                                { [Resources.Messages.aIc()] = imagen.Mime, ["data"] = imagen.Base64 } },
                        },
                    },
                },
                [Resources.Messages.BPu()] = new JsonObject
                {
                    [Resources.Messages.BPV()] = new JsonArray { Resources.Messages.BPv(), Resources.Messages.BPW() },
                    [Resources.Messages.BPw()] = new JsonObject { [Resources.Messages.BPX()] = tamano },
                },
            };
            using var pedido = new HttpRequestMessage(HttpMethod.Post,
                Resources.Messages.BPx() + Uri.EscapeDataString(cfg.ModeloGemini) + Resources.Messages.BPY());
            pedido.Content = new StringContent(nativo.ToJsonString(), Encoding.UTF8, "application/json");
            pedido.Headers.Add(Resources.Messages.BPS(), clave);
            try
            {
                resultado = FindAttachment(await SendRequest(pedido, Resources.Messages.BPs(), ct).ConfigureAwait(true));
            }
            catch (ErrorIa e)
            {
                // If the second form also fails, its message is combined with the first failure's
                // reason when there was one, so the user sees both.
                throw new ErrorIa(e.Message + (motivo != null
                    ? Resources.Messages.BPy() + motivo + Resources.Messages.Sc()
                    : Resources.Messages.bu()));
            }
        }

        // Both forms can succeed at the HTTP level yet return no image; that case ends here
        // without charging.
        if (resultado is null)
            throw new ErrorIa("No se pudo generar la imagen");
        // Local credits are charged only once an image is in hand.
        CreditosLocales.Cobrar(tarea, costo);
        return resultado;
    }

    /// <summary>
    /// Busca en toda la respuesta el primer bloque con una imagen en base64 y la devuelve como adjunto.
    /// </summary>
    internal static Adjunto? FindAttachment(JsonNode? n)
    {
        // The search is depth-first: an object is tested itself before its children, and children
        // are visited in their stored order, so the first qualifying block in document order wins.
        if (n is JsonObject o)
        {
            // The MIME type may appear under either of two keys. When neither is present the block
            // is still accepted and a default MIME type is used.
            var mimeNode = o[Resources.Messages.aIC()] ?? o[Resources.Messages.aIc()];
            var mime = mimeNode?.GetValue<string>();
            // A candidate needs a string data value longer than 200 characters and, if a MIME type
            // is given, one starting with image/. This skips short fields and non-image data.
            if (o["data"] is JsonValue dataVal &&
                dataVal.TryGetValue<string>(out var data) &&
                (mime == null || mime.StartsWith("image/")) &&
                data.Length > 200)
            {
                // Data that is not valid base64 is skipped, and the search continues into this
                // object's children instead of failing.
                try { return new Adjunto(Convert.FromBase64String(data), mime ?? Resources.Messages.aIE(), Resources.Messages.aIe()); }
                catch (FormatException) { }
            }
            foreach (var kv in o)
            {
                if (FindAttachment(kv.Value) is { } encontrado) return encontrado;
            }
        }
        else if (n is JsonArray array)
        {
            foreach (var elemento in array)
            {
                if (FindAttachment(elemento) is { } encontrado) return encontrado;
            }
        }
        // null means no qualifying block exists anywhere in the tree, and each caller turns that
        // into its own error.
        return null;
    }
}
