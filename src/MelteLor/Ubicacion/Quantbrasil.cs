/*
 * Fetches map data for a query, first from a disk cache kept for 30 days and otherwise from a
 * staggered race between several Overpass servers. DescargarAsync reads the cache, then calls
 * PrimerServidorAsync under one overall time limit, and writes the winning answer back to the
 * cache. PrimerServidorAsync starts ConsultarServidorAsync for one server after another and keeps
 * the first valid answer. Busy-server failures move the race on to the next server. A
 * ServerException stops the whole race. Every failure ends up as an InvalidOperationException with
 * a message for the user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MelteLor.Ubicacion
{
    /// <summary>
    /// Descarga y cacheo de datos de OpenStreetMap a través de la Overpass API. Probamos varios
    /// servidores: un fallo transitorio en uno no debe tirar toda la generación.
    ///
    /// Los datos se cachean por consulta durante 30 días.
    /// </summary>
    public static class DescargaOsm
    {
        // Un HttpClient por proceso, reutilizado entre descargas, con un timeout de base de
        // ciento cincuenta segundos en lugar del default de cien.
        private static HttpClient CrearCliente()
        {
            var cliente = new HttpClient { Timeout = TimeSpan.FromSeconds(150) };
            cliente.DefaultRequestHeaders.UserAgent.ParseAdd("MelteLor-Ubicacion/0.2");
            return cliente;
        }

        /// <summary>
        /// Built once when the class is first used and shared by every download, so every request
        /// sends the same user agent.
        /// </summary>
        private static readonly HttpClient Http = CrearCliente();
        // Un servidor Overpass propio (ajuste MELTELOR_OVERPASS, p. ej. uno en esta máquina) reemplaza a los públicos.
        private static string[] Servidores => Environment.GetEnvironmentVariable("MELTELOR_OVERPASS") is { Length: > 0 } propio ? new[] { propio } : Publicos;
        private static readonly string[] Publicos =
        {
            "https://overpass-api.de/api/interpreter",
            "https://overpass.kumi.systems/api/interpreter",
            "https://overpass.private.coffee/api/interpreter",
            "https://overpass.openstreetmap.fr/api/interpreter",
        };

        // Overpass a veces corta la respuesta a la mitad; se trata como falla de ese servidor.
        private static readonly System.Text.RegularExpressions.Regex Cortada = new(
            @"This data request is too large",
            System.Text.RegularExpressions.RegexOptions.Compiled);

        // Un error que no es de saturación (consulta mal formada, etc.) se repetiría en todos
        // los servidores: corta la descarga entera en vez de seguir probando.
        private sealed class ServerException : Exception
        {
            public ServerException(string mensaje) : base(mensaje) { }
        }

        /// <summary>
        /// Task.Run runs the async work away from the caller's synchronization context, so blocking
        /// with GetResult does not wait on a continuation that needs the calling thread.
        /// </summary>
        public static string Descargar(string consulta, TimeSpan limite)
            => Task.Run(() => DescargarAsync(consulta, limite, CancellationToken.None)).GetAwaiter().GetResult();

        /// <summary>
        /// Parada global de todos nuestros reintentos, no por intento individual: la generación
        /// no puede sentarse horas esperando a un Overpass saturado. <paramref name="limite"/>
        /// le pone un reloj encima a todas las rondas juntas.
        /// </summary>
        public static async Task<string> DescargarAsync(string consulta, TimeSpan limite, CancellationToken ct)
        {
            // Caché en disco: misma consulta, misma respuesta, sin volver a golpear un Overpass
            // saturado. Si el archivo existe y es de los últimos 30 días se usa directamente.
            string rutaCache = string.Empty;
            try
            {
                rutaCache = RutaCache(consulta);
                // Both timestamps are local time, so a file written 29 days ago is used and one
                // written 31 days ago is downloaded again.
                if (File.Exists(rutaCache) && DateTime.Now - File.GetLastWriteTime(rutaCache) < TimeSpan.FromDays(30))
                {
                    string guardada = File.ReadAllText(rutaCache);
                    // A cached file that does not start like JSON is ignored, and the download
                    // below overwrites it.
                    if (PareceJson(guardada)) return guardada;
                }
            }
            catch { rutaCache = string.Empty; /* caché roto: se descarga limpio */ }

            var fallas = new List<string>();
            using var cancelacion = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The limit starts only after the cache check and covers every server in the race,
            // while each server still has its own 90 s cap.
            cancelacion.CancelAfter(limite);
            try
            {
                string resultado = await PrimerServidorAsync(consulta, fallas, cancelacion.Token).ConfigureAwait(false);
                // An empty path means the cache could not be used, so the answer is returned
                // without being saved.
                if (rutaCache.Length > 0) try { File.WriteAllText(rutaCache, resultado); } catch { /* sin caché no falla la operación */ }
                return resultado;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new InvalidOperationException($"OpenStreetMap está saturado y no respondió en {limite.TotalSeconds:0} s."
                    + Detalles(fallas)
                    + "\n\nVolvé a probar en 10-30 minutos.");
            }
            catch (HttpRequestException ex)
            {
                throw new InvalidOperationException("No se pudo descargar datos de OpenStreetMap.\n" + ex.Message + ".", ex);
            }
        }

        /// <summary>Nombre de archivo a partir del SHA-1 de la consulta: evita casar la consulta entera en el nombre.</summary>
        private static string RutaCache(string consulta)
        {
            byte[] hash = System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(consulta));
            string carpeta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Rentedor", "cache-osm");
            Directory.CreateDirectory(carpeta);
            return Path.Combine(carpeta, global::Annotations.ValueHelpers.ToHexString(hash) + ".json");
        }

        /// <summary>
        /// Skips leading whitespace and a BOM, then accepts the text only if the first remaining
        /// character is '{'. Empty or all-blank text gives false.
        /// </summary>
        private static bool PareceJson(string contenido)
        {
            foreach (char c in contenido)
            {
                if (c == '\uFEFF' || char.IsWhiteSpace(c)) continue;
                return c == '{'; // las respuestas de Overpass empiezan con { o espacios/BOM
            }
            return false;
        }

        private static string Detalles(List<string> fallas)
        {
            lock (fallas) return fallas.Count == 0 ? "" : "\nDetalle: " + string.Join("; ", fallas) + ".";
        }

        // Los servidores entran de a uno: cada doce segundos, o apenas falla uno, se suma el
        // siguiente. Nos quedamos con el primero que entrega datos y los demás se cancelan.
        private static async Task<string> PrimerServidorAsync(string consulta, List<string> fallas, CancellationToken ct)
        {
            using var cancelacion = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var intentos = new List<Task<string>>();
            int siguiente = 0;
            while (true)
            {
                // A new server joins at the top of every round. Example: if the first server
                // hangs, the second joins at 12 s, the third at 24 s and the fourth at 36 s. A
                // failure that finishes early lets the next server start at once, without waiting
                // for the 12 s delay.
                if (siguiente < Servidores.Length)
                    intentos.Add(ConsultarServidorAsync(Servidores[siguiente++], consulta, cancelacion.Token));
                // This is reached only after every server has started and every attempt has been
                // removed.
                if (intentos.Count == 0)
                    break;

                var esperas = new List<Task>(intentos);
                // Once all servers have started there is no delay task, so the wait ends only when
                // some attempt finishes.
                if (siguiente < Servidores.Length)
                    esperas.Add(Task.Delay(TimeSpan.FromSeconds(12), cancelacion.Token));
                await Task.WhenAny(esperas).ConfigureAwait(false);
                // Checks the outer token rather than the local one, so the overall limit or the
                // caller's cancellation ends the race here.
                ct.ThrowIfCancellationRequested();

                foreach (var listo in intentos.Where(t => t.IsCompleted).ToList())
                {
                    intentos.Remove(listo);
                    if (listo.Status == TaskStatus.RanToCompletion)
                    { cancelacion.Cancel(); return listo.Result; }
                    // A cancelled attempt has no exception, which is why its failure is recorded
                    // with the fallback text.
                    var ex = listo.Exception?.GetBaseException();
                    if (ex is ServerException)
                    { cancelacion.Cancel(); throw new HttpRequestException(ex.Message); }
                    lock (fallas) fallas.Add(ex?.Message ?? "falló sin detalle");
                }
            }
            // Example: if all four servers answer 503, the four host-prefixed messages are joined
            // with "; ".
            throw new HttpRequestException(fallas.Count > 0 ? string.Join("; ", fallas) : "No hubo servidores disponibles.");
        }

        private static async Task<string> ConsultarServidorAsync(string url, string consulta, CancellationToken ct)
        {
            string host = new Uri(url).Host;
            using var cancelacion = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // This 90 s cap fires before the client's 150 s timeout, so the per-server message
            // below is the one the user sees.
            cancelacion.CancelAfter(TimeSpan.FromSeconds(90));
            try
            {
                using var body = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("data", consulta)
                });
                using var respuesta = await Http.PostAsync(url, body, cancelacion.Token).ConfigureAwait(false);

                // Status 429, 502, 503 and 504 count as a busy server and let the race go on. Any
                // other error status becomes a ServerException, which ends the whole download.
                if (!respuesta.IsSuccessStatusCode)
                {
                    // Saturación: el siguiente servidor de la carrera lo atiende.
                    if ((int)respuesta.StatusCode is 429 or 502 or 503 or 504)
                        throw new HttpRequestException($"{host} no está disponible ahora: {(int)respuesta.StatusCode}.");

                    throw new ServerException($"El servidor rechazó la consulta: {(int)respuesta.StatusCode} {respuesta.ReasonPhrase}");
                }

                var contenido = await global::App.Icons.SystemHelpers.ReadStringAsync(respuesta.Content, cancelacion.Token).ConfigureAwait(false);
                if (Cortada.IsMatch(contenido))
                    throw new HttpRequestException($"{host} tiró la consulta a la mitad (respuesta demasiado larga).");
                // Un mirror caído puede devolver su página de error en HTML aunque la respuesta
                // marque como válida, en vez del JSON que pedimos.
                if (!PareceJson(contenido))
                    throw new HttpRequestException($"{host} no entregó JSON válido (probablemente un mirror caído que respondió con un error en vez de datos).");
                return contenido;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            { throw new HttpRequestException($"{host} no respondió en 90 s."); }
            catch (HttpRequestException ex) when (!ex.Message.StartsWith(host, StringComparison.Ordinal))
            { throw new HttpRequestException($"{host}: {ex.Message}", ex); }
        }
    }

    // Linea below is one of the drawing primitives; their base record Primitiva is in Primitivas.cs.
    public sealed record Linea(double X1, double Y1, double X2, double Y2, Grosor Grosor) : Primitiva;
}
