/*
 * Charges AI tasks against a credit balance. Cobrar reads the saved configuration and then does
 * one of two things: it deducts from the local balance file through CreditosLocales, or it posts
 * the task and cost to the backend, authenticating with the session token or else the licence key.
 * The amount actually charged is taken from the response by ParseCost, with the requested cost as
 * the fallback. Descartar asks the backend to refund a task and swallows every error.
 * CreditosLocales keeps one JSON file in ConfigIa.Carpeta holding the balance and a capped list of
 * movements, and rewrites the whole file on each charge or top-up.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using App.Icons;
using MelteLor.Ia;

namespace MelteLor.Ia.Nube
{
    /// <summary>
    /// Cobro de créditos de IA: en modo Servidor lo descuenta el backend con la licencia o la sesión;
    /// en modo Local se descuenta del saldo local.
    /// </summary>
    public static class Cobro
    {
        /// <summary>Cobra `tarea` (Servidor: al saldo de la licencia/sesión; Local: al saldo local) y devuelve
        /// el valor «credito» de la respuesta, o <paramref name="costo"/> si no llega.</summary>
        public static async Task<int> Cobrar(string tarea, int costo, CancellationToken ct = default)
        {
            var cfg = ConfigIa.Cargar();
            if (cfg.Modo == ModoIa.Local)
            {
                CreditosLocales.Cobrar(tarea, costo);              // cuenta local
                return costo;                                      // no consulta a la nube
            }
            // A non-empty decrypted session takes priority, and the licence key is sent only when
            // the session is empty.
            string clave = !string.IsNullOrEmpty(cfg.Sesion) ? cfg.Sesion : cfg.Licencia;
            // Checked before any network work, so a missing credential fails at once with ErrorIa
            // and no request is made.
            if (string.IsNullOrWhiteSpace(clave)) throw new ErrorIa("El cobro de IA requiere licencia o sesión MelteLor activa.");
            // A new client is created for each charge and disposed at the end. When the 30-second
            // timeout expires it surfaces as a TaskCanceledException, which is handled below.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            using var req = new HttpRequestMessage(HttpMethod.Post, SesionMeltelor.BuildApiBaseUrl(cfg) + MelteLor.ProtectedRuntime.texts[0])
            {
                Content = new StringContent(new JsonObject { ["tarea"] = tarea, ["costo"] = costo }.ToJsonString(), Encoding.UTF8, MelteLor.ProtectedRuntime.texts[1])
            };
            // The credential is appended to a fixed prefix to form the authorization header value.
            req.Headers.Add(MelteLor.ProtectedRuntime.texts[2], MelteLor.ProtectedRuntime.texts[3] + clave);
            HttpResponseMessage r;
            // Only a cancellation the caller did not request becomes a timeout error, so caller
            // cancellation still propagates as TaskCanceledException. Network failures are wrapped
            // in ErrorIa with the original message.
            try { r = await http.SendAsync(req, ct).ConfigureAwait(true); }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested) { throw new ErrorIa("Tiempo de espera agotado al cobrar."); }
            catch (HttpRequestException e) { throw new ErrorIa("Error de red al cobrar: " + e.Message); }
            using (r)
            {
                // Any non-2xx status becomes an ErrorIa that carries the numeric status code, and
                // the body is not read.
                if (!r.IsSuccessStatusCode)
                    throw new ErrorIa(MelteLor.ProtectedRuntime.texts[4] + ((int)r.StatusCode).ToString() + MelteLor.ProtectedRuntime.texts[5]);
                // The exception filter lets a caller-requested cancellation propagate. Malformed
                // JSON never reaches this catch, because ParseCost handles it and returns the
                // requested cost.
                try
                {
                    string cuerpo = await SystemHelpers.ReadStringAsync(r.Content, ct).ConfigureAwait(true);
                    return ParseCost(cuerpo, costo);
                }
                catch (Exception e) when (e is HttpRequestException || e is IOException || (e is TaskCanceledException && !ct.IsCancellationRequested))
                { return costo; }      // un fallo de red al leer la respuesta no invalida el cobro
            }
        }

        /// <summary>Pide al servidor devolver el cobro de `tarea`. Silencioso: cualquier fallo se ignora;
        /// en modo Local o sin licencia/sesión no hace nada.</summary>
        public static async Task Descartar(string tarea)
        {
            try
            {
                var cfg = ConfigIa.Cargar();
                if (cfg.Modo == ModoIa.Local)
                {
                    return;
                }
                string clave = !string.IsNullOrEmpty(cfg.Sesion) ? cfg.Sesion : cfg.Licencia;
                // With no credential there is nothing to refund against, so the method returns
                // quietly instead of throwing like Cobrar.
                if (string.IsNullOrWhiteSpace(clave)) return;
                // The timeout is shorter than the one used for charging, and no cancellation token
                // is passed, so the caller cannot cut a refund short.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
                using var req = new HttpRequestMessage(HttpMethod.Post, SesionMeltelor.BuildApiBaseUrl(cfg) + MelteLor.ProtectedRuntime.texts[6])
                {
                    Content = new StringContent(new JsonObject { ["tarea"] = tarea }.ToJsonString(), Encoding.UTF8, MelteLor.ProtectedRuntime.texts[7])
                };
                req.Headers.Add(MelteLor.ProtectedRuntime.texts[8], MelteLor.ProtectedRuntime.texts[9] + clave);
                // The response is only disposed; its status and body are never inspected, so every
                // outcome looks the same to the caller.
                using var r = await http.SendAsync(req).ConfigureAwait(true);
            }
            catch (Exception) { }
        }

        /// <summary>Lee el valor «credito» de la respuesta del servidor; si falta o no es válido,
        /// devuelve <paramref name="porDefecto"/>.</summary>
        internal static int ParseCost(string cuerpo, int porDefecto)
        {
            try
            {
                // Examples: {"credito": 2.6} gives 3, and {"credito": "5"} fails
                // TryGetValue<double> and gives porDefecto. A missing key, a JSON null body or an
                // object value also gives porDefecto. Math.Round uses banker's rounding, so 2.5
                // gives 2. Empty or malformed text throws JsonException, which is caught below.
                return (System.Text.Json.Nodes.JsonNode.Parse(cuerpo)?["credito"]) is JsonValue v && v.TryGetValue<double>(out var c) ? (int)System.Math.Round(c) : porDefecto;
            }
            catch (JsonException) { return porDefecto; }
        }
    }

    /// <summary>
    /// Créditos de IA locales: saldo y movimientos guardados en la carpeta de datos del usuario.
    /// Solo se descuentan en modo Local.
    /// </summary>
    public static class CreditosLocales
    {
        /// <summary>
        /// Balance reported when no file exists yet or the file cannot be read.
        /// </summary>
        private const int SaldoInicial = 100;

        private static string Archivo => Path.Combine(ConfigIa.Carpeta, ProtectedRuntime.texts[10]);

        /// <summary>Saldo local actual (<see cref="SaldoInicial"/> si no hay archivo o no se puede leer).</summary>
        public static int Saldo
        {
            get
            {
                try
                {
                    if (!File.Exists(Archivo)) return SaldoInicial;
                    // A missing key also falls back to SaldoInicial, and a non-integer value
                    // throws into the catch with the same result.
                    return JsonNode.Parse(File.ReadAllText(Archivo))?[ProtectedRuntime.texts[11]]?.GetValue<int>() ?? SaldoInicial;
                }
                catch { return SaldoInicial; }
            }
        }

        /// <summary>Descuenta <paramref name="costo"/> del saldo local, sin bajar de 0. Solo en modo Local.</summary>
        public static void Cobrar(string tarea, int costo)
        {
            if (ConfigIa.Cargar().Modo != ModoIa.Local) return;
            // The stored balance is clamped at zero while the movement keeps the full amount: with
            // a balance of 3 and a cost of 5, the stored balance is 0 and the movement records -5.
            Registrar(Math.Max(0, Saldo - costo), tarea, -costo);
        }

        /// <summary>Suma <paramref name="cantidad"/> al saldo local y lo anota como movimiento.</summary>
        public static void Recargar(int cantidad)
        {
            // Neither sign nor size is checked, so a negative cantidad lowers the balance and can
            // take it below zero.
            Registrar(Saldo + cantidad, ProtectedRuntime.texts[65], cantidad);
        }

        /// <summary>
        /// higiene is the new balance, stored both at the top level and in the movement; credito is
        /// the signed change.
        /// </summary>
        private static void Registrar(int higiene, string tarea, int credito)
        {
            try
            {
                // This is a read-modify-write of the whole file with no locking. Content that
                // fails to parse throws into the catch and nothing is written. JSON that parses
                // but is not an object is replaced by a fresh object, which discards the earlier
                // history.
                var obj = File.Exists(Archivo) ? JsonNode.Parse(File.ReadAllText(Archivo)) as JsonObject ?? new JsonObject() : new JsonObject();
                obj[ProtectedRuntime.texts[14]] = higiene;
                var movs = obj[ProtectedRuntime.texts[15]] as JsonArray;
                if (movs == null) obj[ProtectedRuntime.texts[16]] = movs = new JsonArray();
                movs.Add(new JsonObject { [ProtectedRuntime.texts[17]] = DateTime.Now.ToString("o"), [ProtectedRuntime.texts[18]] = tarea, [ProtectedRuntime.texts[20]] = credito, [ProtectedRuntime.texts[21]] = higiene });
                while (movs.Count > 200) movs.RemoveAt(0);                 // historial recortado
                Directory.CreateDirectory(ConfigIa.Carpeta);
                // The whole document is rewritten each time.
                File.WriteAllText(Archivo, obj.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }   // registro best-effort
        }
    }
}
