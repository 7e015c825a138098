/*
 * Finds the building outlines near a point by turning the corners of a search box into level-9
 * quadkeys, matching them against a cached index of tile files, and downloading any missing tile
 * into a local cache folder. It then streams each gzip file line by line and keeps the rings that
 * fall in the box. LeerAsync drives the work in a fixed order: index, then download, then read for
 * each file in turn. The avisar callback receives every progress message. The one shared
 * HttpClient and the Carpeta folder are the only state shared across calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Annotations;
using App.Icons;
using static Resources;

namespace MelteLor.Ubicacion;

/// Huellas de edificios de Microsoft (Global ML Building Footprints). El catálogo se sirve
/// como archivos por QuadKey de nivel 9 en formato GeoJSON por líneas, comprimido con GZip.
public static class HuellasMicrosoft
{
    public const string Atribucion = "huellas de edificios © Microsoft (Global ML Building Footprints, ODbL)";
    /// <summary>
    /// One shared client serves every download, so connections are reused across calls.
    /// </summary>
    static readonly HttpClient Http = CrearHttp();
    const string UrlIndice = "https://minedbuildings.z5.web.core.windows.net/global-buildings/dataset-links.csv";

    static HttpClient CrearHttp()
    {
        // The timeout is infinite so that large tile files are never cut off mid-stream; only the
        // CancellationToken can stop a request.
        var h = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        h.DefaultRequestHeaders.UserAgent.ParseAdd(Messages.aPh());
        return h;
    }
    static string Carpeta
    {
        get
        {
            // Reading this property creates the folder every time, so callers can write into it
            // without checking first.
            var c = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), Messages.u(), Messages.aqK());
            Directory.CreateDirectory(c);
            return c;
        }
    }

    /// <summary>
    /// Contorno holds (lat, lon) pairs, with latitude first. Altura is null when the source gives
    /// no height above 1.
    /// </summary>
    public sealed record Huella(long Id, List<(double lat, double lon)> Contorno, double? Altura, string Fuente = "Microsoft");

    public static async Task<List<Huella>> LeerAsync(
        double lat, double lon, double radio, Action<string> avisar, CancellationToken ct)
    {
        // The box is padded by 30 beyond radio. Only its four corners are turned into tiles, and
        // Distinct folds shared tiles, so a small box gives one to four keys.
        var caja = Osm.Caja(lat, lon, radio + 30);
        var claves = new[]
            {
                (caja.Item1, caja.Item2), (caja.Item1, caja.Item4), (caja.Item3, caja.Item2), (caja.Item3, caja.Item4)
            }.Select(p => ToQuadKey(p.Item1, p.Item2, 9)).Distinct().ToList();
        avisar(Messages.bst());

        // The index is loaded or refreshed before any tile is fetched, because only the index maps
        // keys to URLs and sizes.
        var archivos = (await ObtenerIndiceAsync(ct).ConfigureAwait(false))
            .Where(a => claves.Contains(a.QuadKey)).ToList();
        List<Huella> todas = new List<Huella>();
        // When no index row matches, the caller gets an empty list after a message, not an
        // exception.
        if (archivos.Count == 0)
        {
            avisar(Messages.bsU());
            return todas;
        }
        foreach (var f in archivos)
        {
            var archivo = await DescargarAsync(f, avisar, ct).ConfigureAwait(false);
            avisar(Messages.bsu());
            // Parsing runs on the thread pool. The token also stops it from inside, and an
            // OperationCanceledException passes straight out to the caller.
            var leidas = await Task.Run(() => LeerArchivo(archivo, caja, ct), ct).ConfigureAwait(false);
            todas.AddRange(leidas);
        }
        avisar(string.Format(Messages.bsV(), todas.Count));
        return todas;
    }

    /// <summary>
    /// Uses the Web Mercator quadkey scheme, one base-4 digit per level. For example, lat 0, lon 0
    /// gives x = y = 0.5, so at level 9 (512 tiles) both tile numbers are 256. The top bit sets
    /// digit 3 and the rest give 0, so the key is "300000000".
    /// </summary>
    internal static string ToQuadKey(double lat, double lon, int nivel)
    {
        // Latitude is clamped to ±85.05 because at ±90 the log term divides by zero.
        var sinLat = Math.Sin(ValueHelpers.Clamp(lat, -85.05, 85.05) * Math.PI / 180.0);
        double x = (lon + 180.0) / 360.0;
        double y = 0.5 - Math.Log((1 + sinLat) / (1 - sinLat)) / (4 * Math.PI);
        int mapSize = 1 << nivel;
        // Longitude 180 gives x = 1 and tile 512, so the clamp keeps it on the last tile, 511.
        int tileX = ValueHelpers.Clamp((int)(x * mapSize), 0, mapSize - 1);
        int tileY = ValueHelpers.Clamp((int)(y * mapSize), 0, mapSize - 1);
        var sb = new System.Text.StringBuilder(nivel);
        for (int i = nivel; i > 0; i--)
        {
            // Walks from the highest bit down. The X bit adds 1 and the Y bit adds 2, so each
            // character is 0 to 3.
            int mask = 1 << (i - 1);
            int digit = 0;
            if ((tileX & mask) != 0) digit += 1;
            if ((tileY & mask) != 0) digit += 2;
            sb.Append((char)('0' + digit));
        }
        return sb.ToString();
    }

    sealed record TileIndexEntry(string QuadKey, string Url, string Tamano);

    private static async Task<List<TileIndexEntry>> ObtenerIndiceAsync(CancellationToken ct)
    {
        var cache = Path.Combine(HuellasMicrosoft.Carpeta, Messages.bss());
        // The index is fetched again when it is missing or at least 60 days old.
        if (!File.Exists(cache) || DateTime.Now - File.GetLastWriteTime(cache) >= TimeSpan.FromDays(60))
        {
            try
            {
                // A failed refresh is ignored only when a cached copy exists and the request was
                // not cancelled, so the stale index is used. With no cache the error passes to the
                // caller.
                await DescargarArchivoAsync(Messages.bsT(), cache, null, ct).ConfigureAwait(false);
            }
            catch (Exception) when (!ct.IsCancellationRequested && File.Exists(cache))
            {
            }
        }
        var lista = new List<TileIndexEntry>();
        // The header row is skipped. Fields are read from the end of the row, so extra commas in
        // the leading fields do not shift QuadKey, Url or Tamano. Rows with fewer than five fields
        // are dropped.
        foreach (var linea in File.ReadLines(cache).Skip(1))
        {
            var p = linea.Split(new char[] { ',' });
            if (p.Length >= 5) lista.Add(new TileIndexEntry(p[p.Length - 4], p[p.Length - 3], p[p.Length - 2]));
        }
        return lista;
    }

    private static async Task<string> DescargarAsync(TileIndexEntry fila, Action<string> avisar, CancellationToken ct)
    {
        // The name joins the QuadKey with the first 10 hex characters of the URL's SHA-1. A
        // changed URL for the same tile therefore gets a new file instead of reusing an old one.
        var nombre = fila.QuadKey + Messages.wg()
            + ValueHelpers.ToHexString(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(fila.Url))).Substring(0, 10) + Messages.bsQ();
        var localPath = Path.Combine(HuellasMicrosoft.Carpeta, nombre);
        // An existing file counts as complete, which holds because DescargarArchivoAsync only
        // moves a finished download into place.
        if (File.Exists(localPath)) return localPath;
        avisar(Messages.bsq() + fila.Tamano + Messages.bsR());
        await DescargarArchivoAsync(fila.Url, localPath,
            (leidos, total) => avisar(total > 0
                ? string.Format(Messages.bsp(), leidos / 1e6, total / 1e6)
                : string.Format(Messages.bsP(), leidos / 1e6)),
            ct).ConfigureAwait(false);
        // Older files for the same QuadKey are removed once the new one is in place. A failed
        // delete is ignored, and the file is tried again on the next download.
        foreach (var antiguo in Directory.GetFiles(HuellasMicrosoft.Carpeta, fila.QuadKey + Messages.bsr())
            .Where(f => !f.EndsWith(nombre, StringComparison.OrdinalIgnoreCase)))
            try { File.Delete(antiguo); } catch { }
        return localPath;
    }

    private static async Task DescargarArchivoAsync(string url, string destino, Action<long, long>? avance, CancellationToken ct)
    {
        // Data goes to a side file first, so an interrupted or cancelled download never leaves a
        // partial file at destino.
        var parcial = destino + Messages.bsS();
        // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
        // rather than held in memory.
        using (var respuesta = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
        {
            respuesta.EnsureSuccessStatusCode();
            long total = respuesta.Content.Headers.ContentLength ?? -1L;
            using (var origen = await SystemHelpers.ReadStreamAsync(respuesta.Content, ct).ConfigureAwait(false))
            using (var salida = new FileStream(parcial, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
            {
                var buffer = new byte[65536];
                long leidos = 0L;
                long ultimoAviso = 0L;
                int n;
                while ((n = await SystemHelpers.ReadChunkAsync(origen, buffer, ct).ConfigureAwait(false)) > 0)
                {
                    await SystemHelpers.WriteMemoryAsync(salida, buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                    leidos += n;
                    // Progress is reported after each step of more than 1,000,000 bytes. With 64
                    // KiB chunks that comes after the 16th chunk, at 1,048,576 bytes.
                    if (avance != null && leidos - ultimoAviso > 1000000L)
                    {
                        ultimoAviso = leidos;
                        avance(leidos, total);
                    }
                }
            }
        }
        // The finished file replaces any earlier file at destino only after the streams above are
        // closed.
        File.Move(parcial, destino, true);
    }

    private static List<HuellasMicrosoft.Huella> LeerArchivo(string archivo, ValueTuple<double, double, double, double> caja, CancellationToken ct)
    {
        var result = new List<HuellasMicrosoft.Huella>();
        using var gz = new System.IO.Compression.GZipStream(File.OpenRead(archivo), System.IO.Compression.CompressionMode.Decompress);
        using var sr = new StreamReader(gz);
        {
            // n numbers the lines of the file and becomes each Huella's Id. Ids restart in every
            // file, and all rings from one line share the same Id.
            long n = 0L;
            String text;
            while ((text = sr.ReadLine()) != null)
            {
                n += 1L;
                // Cancellation is checked once every 16384 lines, so the check stays cheap on
                // large files.
                if ((n & 0x3FFF) == 0L)
                {
                    ct.ThrowIfCancellationRequested();
                }
                var iIdx = text.IndexOf(Messages.aqk(), StringComparison.Ordinal);
                if (iIdx >= 0)
                {
                    // The start index is moved 3 characters past the found marker, and any opening
                    // brackets are skipped. The start index then points at the first number of the
                    // first vertex.
                    iIdx += 3;
                    while (iIdx < text.Length && text[iIdx] == '[')
                    {
                        iIdx += 1;
                    }
                    var cIdx = text.IndexOf(',', iIdx);
                    var bIdx = cIdx < 0 ? -1 : text.IndexOf(']', cIdx);
                    // Only the first vertex is tested against the box, before any JSON parsing. A
                    // line whose first point falls outside is skipped even if other points fall
                    // inside. Text parsing avoids building a full document for every line.
                    if (bIdx >= 0
                        && double.TryParse(text.AsSpan(iIdx, cIdx - iIdx), NumberStyles.Float, CultureInfo.InvariantCulture, out var byl)
                        && double.TryParse(text.AsSpan(cIdx + 1, bIdx - cIdx - 1), NumberStyles.Float, CultureInfo.InvariantCulture, out var bxl)
                        && bxl >= caja.Item1 && bxl <= caja.Item3
                        && byl >= caja.Item2 && byl <= caja.Item4)
                    {
                        try
                        {
                            JsonElement geometry;
                            using JsonDocument json = JsonDocument.Parse(text, default(JsonDocumentOptions));
                            var root = json.RootElement;
                            double? altura;
                            // A height is kept only when it is a number greater than 1. Zero,
                            // negative values and non-numeric heights all become null.
                            if (root.TryGetProperty(Messages.aIb(), out var props) && props.TryGetProperty(Messages.aqL(), out var hE)
                                && hE.ValueKind == JsonValueKind.Number && hE.GetDouble() > 1)
                            {
                                altura = hE.GetDouble();
                            }
                            else
                            {
                                altura = default(double?);
                            }
                            geometry = root.GetProperty(Messages.Tq());
                            var tipoJson = geometry.GetProperty(Messages.wP());
                            var tipo = tipoJson.GetString() ?? Messages.bu();
                            var coordenadas = geometry.GetProperty(Messages.aql());
                            List<JsonElement> anillos;
                            // For the Messages.aqM() type, the first ring of each element is
                            // taken. For Messages.aqm(), only the first ring is taken. Any other
                            // type gives no rings.
                            if (!(tipo == Messages.aqM()))
                            {
                                if (!(tipo == Messages.aqm()))
                                {
                                    anillos = new List<JsonElement>();
                                }
                                else
                                {
                                    anillos = new List<JsonElement>
                                    {
                                        coordenadas[0]
                                    };
                                }
                            }
                            else
                            {
                                anillos = (from p in coordenadas.EnumerateArray()
                                              select p[0]).ToList<JsonElement>();
                            }
                            foreach (var anillo in anillos)
                            {
                                // Each position is swapped into (lat, lon), taking the second
                                // number as latitude to match Contorno.
                                var puntos = anillo.EnumerateArray()
                                    .Select(p => (p[1].GetDouble(), p[0].GetDouble()))
                                    .ToList();
                                // Rings with fewer than four positions are skipped.
                                if (puntos.Count < 4)
                                {
                                    continue;
                                }
                                // Fuente is set from Messages.aqN(), not from the record's default
                                // value.
                                result.Add(new Huella(n, puntos, altura, Messages.aqN()));
                            }
                        }
                        catch (Exception ex) when (ex is JsonException || ex is InvalidOperationException || ex is KeyNotFoundException || ex is IndexOutOfRangeException)
                        {
                        }
                    }
                }
            }
        }
        return result;
    }
}
