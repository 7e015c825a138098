/*
 * Decides whether a newer add-in release exists, fetches and verifies its installer, and launches
 * it on request, keeping all progress in one JSON state file in the roaming data folder.
 * CheckForUpdateAsync is the entry point: it first settles the outcome of any installer launched
 * in an earlier session, refreshes the manifest at most every 20 hours through ParseManifest, and
 * then either downloads the signed package for the caller's year or returns a manual notice.
 * InstallPendingPackage later rechecks the prepared file's signature and hash before running it
 * silently and recording the attempt. RecordNotice and SetAutomaticUpdates adjust the same state,
 * and every step reloads it from disk, changes it and saves it, so no in-memory copy outlives a
 * call.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Geometry
{
    // Comprueba si hay una versión más reciente, descarga y verifica el paquete en segundo plano
    // y lo instala cuando se pide. Solo acepta https://, salvo http a la máquina local en modo de prueba.
    internal static class Updater
    {
        /// <summary>
        /// Fallback returned by ReadSavedPackagePath whenever the config file is missing,
        /// unreadable or holds a rejected URL.
        /// </summary>
        internal const string UrlOficial = "https://meltelor.example/descargas/version.json";
        internal const string Pagina = "https://meltelor.example/empezar/";
        /// <summary>
        /// Launches of one version allowed before CheckForUpdateAsync marks it Fallida; each launch
        /// adds one to Intentos, and a successful install or marking a version Fallida resets it to zero.
        /// </summary>
        internal const int MaxIntentos = 3;
        /// <summary>
        /// 300 MiB (314,572,800 bytes), checked against both the declared Content-Length and the
        /// length actually written.
        /// </summary>
        private const long MaxBytes = 300L * 1024 * 1024;

        // Clave pública (ECDSA P-256) con la que se verifica la firma del paquete de actualización.
        internal static string ClaveX { get; set; } = "ySJzzwY5fJkK3LxXfaFHAPdEBYQM36nM/oPbHw3AKQg=";
        /// <summary>
        /// Paired with ClaveX as the public point of the P-256 key used by VerifySignature; a value
        /// that fails to decode or forms no valid point makes verification return false through its
        /// catch.
        /// </summary>
        internal static string ClaveY { get; set; } = "M2d4YdNvrdf49eE/GouyiEIFFoBvY4snKXQOTks5sSk=";
        /// <summary>
        /// Minimum gap between manifest fetches; CheckForUpdateAsync fetches sooner only in test
        /// mode, on first run, or when the manifest URL changed.
        /// </summary>
        internal static readonly TimeSpan CadaCuanto = TimeSpan.FromHours(20);

        /// <summary>
        /// Holds actualizacion.json (state) and actualizacion.cfg (custom manifest URL), so moving
        /// this folder moves both files.
        /// </summary>
        internal static string CarpetaDatos { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MelteLor");
        /// <summary>
        /// CleanDownloads and DownloadPackageAsync treat every file here as theirs and delete
        /// anything that is not the prepared installer or a recent .tmp file.
        /// </summary>
        internal static string CarpetaDescargas { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MelteLor", "actualizaciones");

        // URL de donde el complemento lee la actualización: la oficial o la del archivo de configuración.
        internal static string ReadSavedPackagePath(out bool personalizada)
        {
            personalizada = false;
            try
            {
                var archivo = Path.Combine(CarpetaDatos, "actualizacion.cfg");
                if (File.Exists(archivo))
                {
                    // Only the first line counts; an empty file yields an empty string, which
                    // fails IsAllowedUrl and falls back to the official URL.
                    var url = File.ReadAllLines(archivo) is { Length: > 0 } lineas ? lineas[0] : "";
                    url = (url ?? "").Trim();
                    if (IsAllowedUrl(url, true)) { personalizada = true; return url; }
                }
            }
            catch { }
            // Read errors swallowed by the empty catch end here too.
            return UrlOficial;
        }

        internal static bool IsAllowedUrl(string url, bool prueba)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return false;
            if (uri.Scheme == Uri.UriSchemeHttps) return true;
            return prueba && uri.Scheme == Uri.UriSchemeHttp &&
                (uri.Host == "127.0.0.1" || uri.Host == "localhost");
        }

        /// <summary>
        /// What CheckForUpdateAsync reports to the caller; a null result instead means nothing
        /// should be shown.
        /// </summary>
        internal sealed class UpdateResult
        {
            public UpdateKind Tipo { get; set; }
            public string Version { get; set; } = "";
            public string Notas { get; set; } = "";
            public string Descarga { get; set; } = "https://meltelor.example/empezar/";
            /// <summary>
            /// True only on Manual results where a signed package exists but automatic updates are
            /// off, since with them on that case becomes Lista.
            /// </summary>
            public bool PuedeAutomatica { get; set; }
        }

        /// <summary>
        /// Manual: a newer version is announced and the user must act; Lista: an installer is
        /// downloaded, verified and waiting; Actualizada: this session already runs the version
        /// last installed.
        /// </summary>
        internal enum UpdateKind { Manual, Lista, Actualizada }

        // Revisa desde el propio complemento. Si hay una versión nueva guarda la instalación.
        internal static async Task<UpdateResult> CheckForUpdateAsync(string url, bool prueba, string anio, Version actual, CancellationToken ct)
        {
            // State is loaded fresh on every call; anio selects the per-year entries of the
            // manifest.
            var estado = UpdaterState.Load();
            // A non-empty Instalando means InstallPendingPackage launched an installer earlier;
            // its outcome is judged by the version now running.
            if (estado.Instalando != "")
            {
                // Resultado del instalador lanzado en la sesión anterior.
                if (CompareVersions(estado.Instalando, actual) <= 0)
                {
                    // Running version is at least the one launched, so the install worked:
                    // remember it for a one-time notice, reset the attempt counter and delete the
                    // installer.
                    estado.Actualizada = estado.Instalando; estado.Intentos = 0; DiscardPendingPackage(estado);
                }
                else if (estado.Intentos >= MaxIntentos)
                {
                    // After MaxIntentos launches the running version is still older: mark that
                    // version failed so it is no longer installed automatically, and clear Avisada
                    // if it matches so the manual notice can reappear.
                    estado.Fallida = estado.Instalando; estado.Intentos = 0;
                    if (estado.Avisada == estado.Fallida) estado.Avisada = "";
                    DiscardPendingPackage(estado);
                }
                // With fewer attempts neither branch runs, so the prepared package stays and
                // InstallPendingPackage can launch it again; Instalando is cleared in every case.
                estado.Instalando = ""; estado.Save();
            }
            CleanDownloads(estado); // borra las descargas viejas, salvo el paquete preparado

            // Example: a last check 21 hours ago exceeds 20 and triggers a fetch, while 19 hours
            // ago reuses the saved manifest fields; request or JSON errors propagate to the
            // caller.
            if (prueba || estado.Revisado == null ||
                DateTime.UtcNow - estado.Revisado.Value > CadaCuanto || estado.Url != url)
            {
                using (var cliente = CreateHttpClient(TimeSpan.FromSeconds(15), actual))
                {
                    var json = await cliente.GetStringAsync(url).ConfigureAwait(false);
                    ParseManifest(estado, json, anio);
                    // Revisado is stamped only after a successful parse, so a failed fetch is
                    // retried on the next call instead of waiting 20 hours.
                    estado.Revisado = DateTime.UtcNow; estado.Url = url; estado.Save();
                }
            }

            // Un equipo recién actualizado ya no se ofrece: solo avisa una vez.
            if (estado.Actualizada != "" && CompareVersions(estado.Actualizada, actual) == 0 && estado.ActualizadaAvisada != estado.Actualizada)
                return new UpdateResult { Tipo = UpdateKind.Actualizada, Version = estado.Actualizada,
                    Notas = estado.Actualizada == estado.Ultima ? estado.Notas : "" };

            // Reached once the update notice has been recorded or when no update just happened;
            // FindPackage returns null unless the saved automatic entry belongs to this anio.
            var paquete = estado.FindPackage(anio);
            // A package qualifies only if it is newer than the running version, not the failed
            // one, from an allowed URL and correctly signed; e.g. 2.4.0 against running 2.3.9
            // passes the first test.
            var disponible = paquete != null && CompareVersions(paquete.Version, actual) > 0 && paquete.Version != estado.Fallida
                && IsAllowedUrl(paquete.Url, prueba) && VerifySignature(paquete);
            if (disponible && estado.Automatica)
            {
                string ruta;
                // Any download, size or hash failure silently returns null, and the next check
                // tries again.
                try { ruta = await DownloadPackageAsync(paquete, actual, ct).ConfigureAwait(false); }
                catch { return null; }
                // Reloaded after the download, which may take minutes, so changes saved by other
                // calls in the meantime are kept and only the Lista fields are overwritten.
                estado = UpdaterState.Load();
                estado.ListaAnio = paquete.Anio; estado.ListaVersion = paquete.Version; estado.ListaRuta = ruta;
                estado.ListaSha256 = paquete.Sha256; estado.ListaFirma = paquete.Firma; estado.Save();
                // Later checks keep refreshing the Lista fields but return null once RecordNotice
                // has stored this version in Avisada.
                return estado.Avisada == paquete.Version ? null : new UpdateResult { Tipo = UpdateKind.Lista, Version = paquete.Version,
                    Notas = paquete.Version == estado.Ultima ? estado.Notas : "" };
            }
            // Manual path: nothing to report if the announced version is not newer (an empty or
            // unparseable Ultima compares as -1) or was already noticed.
            if (CompareVersions(estado.Ultima, actual) <= 0 || estado.Avisada == estado.Ultima) return null;
            // The manifest's download link is kept only if it starts with Pagina, ignoring case;
            // any other link is replaced by Pagina.
            return new UpdateResult { Tipo = UpdateKind.Manual, Version = estado.Ultima, Notas = estado.Notas,
                PuedeAutomatica = disponible, Descarga = estado.Descarga.StartsWith(Pagina, StringComparison.OrdinalIgnoreCase)
                    ? estado.Descarga : Pagina };
        }

        /// <summary>
        /// Marks a result as shown so CheckForUpdateAsync stops returning it: Actualizada sets
        /// ActualizadaAvisada, while Manual and Lista both set Avisada.
        /// </summary>
        internal static void RecordNotice(UpdateResult resultado)
        {
            UpdaterState estado = UpdaterState.Load();
            if (resultado.Tipo == UpdateKind.Actualizada) estado.ActualizadaAvisada = resultado.Version;
            else estado.Avisada = resultado.Version;
            estado.Save();
        }

        internal static void SetAutomaticUpdates(bool automatica)
        {
            UpdaterState estado = UpdaterState.Load();
            estado.Automatica = automatica;
            // Turning automatic updates off deletes the prepared installer at once; turning them
            // on takes effect only at the next check that finds a package.
            if (!automatica) DiscardPendingPackage(estado);
            estado.Save();
        }

        /// <summary>
        /// Copies the manifest fields for anio into the state without saving, leaving that to the
        /// caller; missing or non-string fields become empty, and invalid JSON throws.
        /// </summary>
        internal static void ParseManifest(UpdaterState estado, string json, string anio)
        {
            using var documento = JsonDocument.Parse(json);
            var raiz = documento.RootElement;
            estado.Ultima = ReadString(raiz, "version"); estado.Notas = ReadString(raiz, "notas");
            // A per-year link under descarga wins, otherwise the top-level url; e.g. with anio
            // "2024" and descarga holding only "2023", url is used.
            estado.Descarga = raiz.TryGetProperty("descarga", out var descargas) && descargas.ValueKind == JsonValueKind.Object
                && descargas.TryGetProperty(anio, out var descarga) && descarga.ValueKind == JsonValueKind.String
                    ? descarga.GetString() ?? ""
                    : ReadString(raiz, "url");

            // Package fields are cleared first, so a manifest without an automatic entry for this
            // year drops any package remembered from an earlier fetch.
            estado.PaqueteAnio = estado.PaqueteVersion = estado.PaqueteUrl = estado.PaqueteSha256 = estado.PaqueteFirma = "";
            if (raiz.TryGetProperty("automatica", out var instaladores) && instaladores.ValueKind == JsonValueKind.Object
                && instaladores.TryGetProperty(anio, out var instalador) && instalador.ValueKind == JsonValueKind.Object)
            {
                estado.PaqueteAnio = anio; estado.PaqueteVersion = ReadString(instalador, "version"); estado.PaqueteUrl = ReadString(instalador, "url");
                estado.PaqueteSha256 = ReadString(instalador, "sha256"); estado.PaqueteFirma = ReadString(instalador, "firma");
            }
        }

        /// <summary>
        /// One installer as described by the manifest: year, version, download location, hex
        /// SHA-256 and Base64 signature.
        /// </summary>
        internal sealed class PackageInfo
        {
            public string Anio { get; set; } = "";
            public string Version { get; set; } = "";
            public string Url { get; set; } = "";
            public string Sha256 { get; set; } = "";
            public string Firma { get; set; } = "";
        }

        /// <summary>
        /// Checks an ECDSA P-256/SHA-256 signature over a fixed prefix joined by vertical bars with
        /// year, version and lower-case hash; the URL is not part of the signed text.
        /// </summary>
        internal static bool VerifySignature(PackageInfo paquete)
        {
            try
            {
                // Rejects an empty year or version and any hash whose length is not 64, the hex
                // length of a 32-byte SHA-256.
                if (paquete.Anio == "" || paquete.Version == "" || paquete.Sha256.Length != 64) return false;
                var firma = Convert.FromBase64String(paquete.Firma);
                // The signature must be 64 bytes, r and s of 32 bytes each side by side, the
                // fixed-size format VerifyData expects rather than DER.
                if (firma.Length != 64) return false;
                var datos = Encoding.UTF8.GetBytes("meltelor-actualizacion|" + paquete.Anio + "|" + paquete.Version + "|" +
                    paquete.Sha256.ToLowerInvariant());
                using var ecdsa = ECDsa.Create(new ECParameters {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint { X = Convert.FromBase64String(ClaveX), Y = Convert.FromBase64String(ClaveY) } });
                // Bad Base64, an invalid key point or any other exception ends in the catch and
                // counts as an invalid signature.
                return ecdsa.VerifyData(datos, firma, HashAlgorithmName.SHA256);
            }
            catch { return false; }
        }

        /// <summary>
        /// Writes to a temporary file and moves it to the final versioned name only after its hash
        /// matches; returns the final path and throws on HTTP, size or hash failure.
        /// </summary>
        internal static async Task<string> DownloadPackageAsync(PackageInfo p, Version actual, CancellationToken ct)
        {
            Directory.CreateDirectory(CarpetaDescargas);
            var ruta = Path.Combine(CarpetaDescargas, "MelteLor-Actualizacion-" + p.Anio + "-" + p.Version + ".exe");
            // An existing file that already matches the expected hash is reused without
            // downloading again.
            if (File.Exists(ruta) && ComputeFileSha256(ruta).Equals(p.Sha256, StringComparison.OrdinalIgnoreCase)) return ruta;

            // The process id keeps two processes from writing the same temp file; CleanDownloads
            // spares .tmp files younger than one hour.
            var temporal = ruta + ".descarga-" + Process.GetCurrentProcess().Id + ".tmp";
            try
            {
                using (var cliente = CreateHttpClient(TimeSpan.FromMinutes(15), actual))
                using (var respuesta = await cliente.GetAsync(p.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                {
                    respuesta.EnsureSuccessStatusCode();
                    // A declared length above MaxBytes is rejected before reading; a missing
                    // length compares as false and passes on to the check after copying.
                    if (respuesta.Content.Headers.ContentLength > MaxBytes) throw new InvalidDataException("El archivo descargado es demasiado grande.");
                    using (var origen = await respuesta.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var destino = File.Create(temporal)) {
                        await origen.CopyToAsync(destino, 81920, ct).ConfigureAwait(false);
                        // Catches oversized bodies that declared no length or a false one.
                        if (destino.Length > MaxBytes) throw new InvalidDataException("El archivo descargado es demasiado grande.");
                    }
                }
                if (!ComputeFileSha256(temporal).Equals(p.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("La suma del paquete no coincide: no se instala nada.");
                // The existing target is deleted first because File.Move on .NET Framework fails
                // when the destination exists.
                if (File.Exists(ruta)) File.Delete(ruta);
                File.Move(temporal, ruta);
            }
            finally
            {
                // Runs on every outcome; after a successful move the temp file is gone, so this
                // only removes what a failure left behind.
                try { if (File.Exists(temporal)) File.Delete(temporal); } catch { }
            }
            // Every other installer in the folder is deleted, keeping only this version's file.
            foreach (var viejo in Directory.GetFiles(CarpetaDescargas, "MelteLor-Actualizacion-*.exe"))
                if (!string.Equals(viejo, ruta, StringComparison.OrdinalIgnoreCase))
                    try { File.Delete(viejo); } catch { }
            return ruta;
        }

        // Lanza el instalador preparado si sigue siendo válido.
        internal static bool InstallPendingPackage(Version actual)
        {
            var estado = UpdaterState.Load();
            // Nothing to run when automatic updates are off, no package is prepared, or the
            // prepared version is not newer than the running one.
            if (!estado.Automatica || estado.ListaVersion == "" || CompareVersions(estado.ListaVersion, actual) <= 0) return false;
            var paquete = new PackageInfo { Anio = estado.ListaAnio, Version = estado.ListaVersion, Sha256 = estado.ListaSha256, Firma = estado.ListaFirma };
            // Signature and hash are checked again because the file has sat on disk since the
            // download; a missing or mismatching file is discarded.
            if (!File.Exists(estado.ListaRuta) || !VerifySignature(paquete) || !ComputeFileSha256(estado.ListaRuta).Equals(paquete.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // El paquete preparado ya no es válido: se descarta.
                DiscardPendingPackage(estado); estado.Save(); return false;
            }
            // Starts the installer through the shell in a hidden window with silent, no-restart
            // arguments and returns without waiting for it.
            Process.Start(new ProcessStartInfo(estado.ListaRuta, "/IMPLAUTO /NORESTART") {
                UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = Path.GetDirectoryName(estado.ListaRuta) ?? "" });
            // Recorded after launch: the next CheckForUpdateAsync compares Instalando with the
            // running version to decide between success, retry and failure.
            estado.Instalando = estado.ListaVersion; estado.Intentos++; estado.Save();
            return true;
        }

        /// <summary>
        /// All persisted state in one object mirrored to actualizacion.json: Paquete fields hold
        /// the last manifest's automatic entry, Lista fields the downloaded installer, and the rest
        /// track launches and notices shown.
        /// </summary>
        internal sealed class UpdaterState
        {
            public DateTime? Revisado { get; set; }
            public string Url { get; set; } = "";
            public string Ultima { get; set; } = "";
            public string Notas { get; set; } = "";
            public string Descarga { get; set; } = "";
            public string Avisada { get; set; } = "";
            /// <summary>
            /// Defaults to true, and Load keeps it true unless the file stores false explicitly.
            /// </summary>
            public bool Automatica { get; set; } = true;
            public string PaqueteAnio { get; set; } = "";
            public string PaqueteVersion { get; set; } = "";
            public string PaqueteUrl { get; set; } = "";
            public string PaqueteSha256 { get; set; } = "";
            public string PaqueteFirma { get; set; } = "";
            public string ListaAnio { get; set; } = "";
            public string ListaVersion { get; set; } = "";
            public string ListaRuta { get; set; } = "";
            public string ListaSha256 { get; set; } = "";
            public string ListaFirma { get; set; } = "";
            public string Instalando { get; set; } = "";
            public int Intentos { get; set; }
            public string Fallida { get; set; } = "";
            public string Actualizada { get; set; } = "";
            public string ActualizadaAvisada { get; set; } = "";
            private static string Archivo { get { return Path.Combine(Updater.CarpetaDatos, "actualizacion.json"); } }

            /// <summary>
            /// Null when the saved entry belongs to another year or has no version.
            /// </summary>
            public PackageInfo FindPackage(string anio)
            {
                return PaqueteAnio == anio && PaqueteVersion != "" ? new PackageInfo {
                    Anio = PaqueteAnio, Version = PaqueteVersion, Url = PaqueteUrl,
                    Sha256 = PaqueteSha256, Firma = PaqueteFirma } : null;
            }

            /// <summary>
            /// A missing file or any read or parse error yields fresh defaults, which turns
            /// automatic updates back on and forgets all progress.
            /// </summary>
            public static UpdaterState Load()
            {
                try
                {
                    if (!File.Exists(Archivo)) return new UpdaterState();
                    using var documento = JsonDocument.Parse(File.ReadAllText(Archivo));
                    var raiz = documento.RootElement;
                    var estado = new UpdaterState {
                        Url = ReadString(raiz, "url"), Ultima = ReadString(raiz, "ultima"), Notas = ReadString(raiz, "notas"),
                        Descarga = ReadString(raiz, "descarga"), Avisada = ReadString(raiz, "avisada"),
                        Automatica = !raiz.TryGetProperty("automatica", out var automatica) || automatica.ValueKind != JsonValueKind.False,
                        PaqueteAnio = ReadString(raiz, "paquete_anio"), PaqueteVersion = ReadString(raiz, "paquete_version"),
                        PaqueteUrl = ReadString(raiz, "paquete_url"), PaqueteSha256 = ReadString(raiz, "paquete_sha256"),
                        PaqueteFirma = ReadString(raiz, "paquete_firma"), ListaAnio = ReadString(raiz, "lista_anio"),
                        ListaVersion = ReadString(raiz, "lista_version"), ListaRuta = ReadString(raiz, "lista_ruta"),
                        ListaSha256 = ReadString(raiz, "lista_sha256"), ListaFirma = ReadString(raiz, "lista_firma"),
                        Instalando = ReadString(raiz, "instalando"),
                        Intentos = raiz.TryGetProperty("intentos", out var intentos) && intentos.ValueKind == JsonValueKind.Number ? intentos.GetInt32() : 0,
                        Fallida = ReadString(raiz, "fallida"), Actualizada = ReadString(raiz, "actualizada"), ActualizadaAvisada = ReadString(raiz, "actualizada_avisada")
                    };
                    // Revisado is stored as round-trip text; empty or unparseable text leaves it
                    // null, which forces a fetch.
                    if (DateTime.TryParse(ReadString(raiz, "revisado"), null, System.Globalization.DateTimeStyles.RoundtripKind, out var revisado))
                        estado.Revisado = revisado.ToUniversalTime();
                    return estado;
                }
                catch { return new UpdaterState(); }
            }

            /// <summary>
            /// Writes the full state to a .tmp sibling and then swaps it in; errors are swallowed,
            /// so a failed save leaves the previous file untouched.
            /// </summary>
            public void Save()
            {
                try
                {
                    Directory.CreateDirectory(Updater.CarpetaDatos);
                    using (var memoria = new MemoryStream())
                    {
                        using (var escritor = new Utf8JsonWriter(memoria, new JsonWriterOptions { Indented = true }))
                        {
                            escritor.WriteStartObject();
                            // A null Revisado is written as an empty string, which Load reads back
                            // as null.
                            escritor.WriteString("revisado", Revisado?.ToString("O") ?? "");
                            escritor.WriteString("url", Url); escritor.WriteString("ultima", Ultima); escritor.WriteString("notas", Notas);
                            escritor.WriteString("descarga", Descarga); escritor.WriteString("avisada", Avisada);
                            escritor.WriteBoolean("automatica", Automatica);
                            escritor.WriteString("paquete_anio", PaqueteAnio); escritor.WriteString("paquete_version", PaqueteVersion);
                            escritor.WriteString("paquete_url", PaqueteUrl); escritor.WriteString("paquete_sha256", PaqueteSha256);
                            escritor.WriteString("paquete_firma", PaqueteFirma); escritor.WriteString("lista_anio", ListaAnio);
                            escritor.WriteString("lista_version", ListaVersion); escritor.WriteString("lista_ruta", ListaRuta);
                            escritor.WriteString("lista_sha256", ListaSha256); escritor.WriteString("lista_firma", ListaFirma);
                            escritor.WriteString("instalando", Instalando); escritor.WriteNumber("intentos", Intentos);
                            escritor.WriteString("fallida", Fallida); escritor.WriteString("actualizada", Actualizada);
                            escritor.WriteString("actualizada_avisada", ActualizadaAvisada); escritor.WriteEndObject();
                        }
                        var temporal = Archivo + ".tmp";
                        File.WriteAllBytes(temporal, memoria.ToArray());
                        if (File.Exists(Archivo)) File.Delete(Archivo);
                        File.Move(temporal, Archivo);
                    }
                }
                catch { }
            }
        }

        // Normaliza el patch de Windows (4 cifras) a los 3 componentes de siempre (M.m.p).
        private static Version NormalizeVersion(Version version) { return new Version(version.Major, version.Minor, Math.Max(0, version.Build)); }
        /// <summary>
        /// The User-Agent carries the running version with three components, e.g. 2.3.9 for
        /// 2.3.9.1.
        /// </summary>
        private static HttpClient CreateHttpClient(TimeSpan espera, Version actual)
        {
            var cliente = new HttpClient { Timeout = espera };
            cliente.DefaultRequestHeaders.UserAgent.ParseAdd("MelteLor-Add-in/" + actual.ToString(3));
            return cliente;
        }
        /// <summary>
        /// Deletes everything in the download folder except the prepared installer and .tmp files
        /// written in the last hour, which may belong to a download still running.
        /// </summary>
        private static void CleanDownloads(UpdaterState estado)
        {
            try
            {
                if (!Directory.Exists(CarpetaDescargas)) return;
                foreach (var archivo in Directory.GetFiles(CarpetaDescargas))
                {
                    var esLista = estado.ListaRuta != "" && string.Equals(archivo, estado.ListaRuta, StringComparison.OrdinalIgnoreCase);
                    var enCurso = archivo.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
                        && DateTime.UtcNow - File.GetLastWriteTimeUtc(archivo) < TimeSpan.FromHours(1);
                    if (!esLista && !enCurso) try { File.Delete(archivo); } catch { }
                }
            }
            catch { }
        }
        /// <summary>
        /// Deletes the prepared file and clears the Lista fields in memory only; callers must save.
        /// </summary>
        private static void DiscardPendingPackage(UpdaterState estado)
        {
            try { if (estado.ListaRuta != "" && File.Exists(estado.ListaRuta)) File.Delete(estado.ListaRuta); } catch { }
            estado.ListaAnio = estado.ListaVersion = estado.ListaRuta = estado.ListaSha256 = estado.ListaFirma = "";
        }

        // Compara versiones ignorando la cuarta cifra, propia de Windows.
        internal static int CompareVersions(string texto, Version actual) {
            Version version;
            return Version.TryParse(texto, out version) ? NormalizeVersion(version).CompareTo(NormalizeVersion(actual)) : -1;
        }

        /// <summary>
        /// Returns an empty string for a missing property or any non-string value such as a number
        /// or null.
        /// </summary>
        private static string ReadString(JsonElement elemento, string nombre)
        {
            return elemento.TryGetProperty(nombre, out var valor) && valor.ValueKind == JsonValueKind.String ? valor.GetString() ?? "" : "";
        }

        // Hash SHA256 de un archivo, en minúsculas y sin guiones.
        internal static string ComputeFileSha256(string ruta) {
            // Streams the file rather than loading it whole; the result is 64 lower-case hex
            // characters, compared with manifest hashes ignoring case.
            using (var sha = SHA256.Create())
            using (var flujo = File.OpenRead(ruta))
                return BitConverter.ToString(sha.ComputeHash(flujo)).Replace("-", "").ToLowerInvariant();
        }
    }
}
