/*
 * Fetches the relief tiles that cover a rectangle, at most four at a time, and decodes each PNG
 * into a 256×256 array of heights. The heights are cached on the instance by (zoom, x, y), so
 * later calls on the same instance reuse tiles already fetched. MallaAsync picks the zoom and
 * waits until every tile has arrived. It then hands Terrarium.ConstruirMalla a lookup that turns
 * global pixel coordinates into a cached height. DescargarAsync only fills the cache, and
 * Decodificar can also be called on its own.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App.Icons;

namespace MelteLor.Topografia;

/// <summary>
/// Descarga de la malla de relieve <b>Terrarium</b>: teselas PNG (256×256) que codifican la
/// elevación en canales R, G, B propios del formato.
/// <para>
/// El pixel se lee con <see cref="PixelFormats.Bgra32"/> y se aplica la fórmula del formato.
/// </para>
/// </summary>
public sealed class DescargaTerrarium
{
    /// <summary>
    /// HttpClient compartido. Las teselas son pequeñas y si no llegan en 40 s no van a llegar.
    /// </summary>
    private static readonly HttpClient Http = CrearHttp();

    private static HttpClient CrearHttp()
    {
        // The timeout applies to every request on this shared client, so one slow tile ends that
        // download with an exception.
        HttpClient http = new() { Timeout = TimeSpan.FromSeconds(40) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(Redes.UserAgent);
        return http;
    }

    /// <summary>
    /// Cada tesela descargada y decodificada, reutilizable entre pintados.
    /// </summary>
    private readonly ConcurrentDictionary<(int Z, int X, int Y), double[]> _tiles = new();

    /// <summary>
    /// Descarga las teselas que cubren el rectángulo y devuelve la malla.
    /// </summary>
    /// <param name="progreso">«tesela a/total» — va a la barra de estado del panel.</param>
    public async Task<MallaElevacion> MallaAsync(
        Rectangulo r, double pasoMetros,
        IProgress<string>? progreso = null,
        CancellationToken cancelar = default)
    {
        if (!r.EsValido)
        {
            throw new ArgumentException("El rectángulo a cubrir está vacío.");
        }

        // Terrarium chooses the zoom from the rectangle and grid step, and returns the (x, y)
        // indices of the tiles at that zoom.
        int zoom = Terrarium.ElegirZoom(r, pasoMetros, 64);
        List<(int, int)> tiles = Terrarium.TilesNecesarios(r, zoom);
        int hechos = 0;
        progreso?.Report($"{tiles.Count} teselas de relieve…");

        // En paralelo, pero sin saturar el servicio: 4 por vez basta con creces.
        using SemaphoreSlim semaforo = new(4);
        // If any tile fails, Task.WhenAll rethrows the failure and no grid is built.
        await Task.WhenAll(tiles.Select(async t =>
        {
            // The wait sits outside the try so a cancelled wait never releases a slot it did not
            // take.
            await semaforo.WaitAsync(cancelar).ConfigureAwait(false);
            try
            {
                await DescargarAsync(zoom, t.Item1, t.Item2, cancelar).ConfigureAwait(false);
                // Interlocked is needed because several tasks can finish and report at the same
                // time.
                progreso?.Report($"tesela {Interlocked.Increment(ref hechos)}/{tiles.Count}");
            }
            finally
            {
                semaforo.Release();
            }
        })).ConfigureAwait(false);

        progreso?.Report("Construyendo la malla…");
        // Highest global pixel index at this zoom; for example, zoom 3 gives 8 tiles × 256 = 2048
        // pixels across, so the maximum is 2047.
        int maximo = (int)Math.Pow(2, zoom) * 256 - 1;
        double Cota(int c, int d)
        {
            // Clamping keeps samples at the world edge inside the valid range instead of producing
            // negative or overflowing tile indices.
            c = Math.Max(0, Math.Min(maximo, c));
            d = Math.Max(0, Math.Min(maximo, d));
            int tx = c / 256;
            int ty = d / 256;
            // A missing tile means the sample fell outside the tiles listed for this rectangle.
            if (!_tiles.TryGetValue((zoom, tx, ty), out double[] tesela))
            {
                throw new InvalidOperationException(
                    string.Format(Resources.Messages.BgH(), zoom, tx, ty));
            }
            // Tiles are row-major; c=600, d=300 reads tile (2,1) at offset 44*256+88 = 11352.
            return tesela[d % 256 * 256 + c % 256];
        }
        return Terrarium.ConstruirMalla(r, pasoMetros, zoom, Cota);
    }

    /// <summary>
    /// Baja una tesela al <see cref="_tiles"/> si no está ya.
    /// </summary>
    private async Task DescargarAsync(
        int z, int x, int y, CancellationToken cancelar)
    {
        // A cached tile skips the network entirely.
        if (_tiles.ContainsKey((z, x, y)))
        {
            return;
        }
        byte[] png;
        try
        {
            png = await SystemHelpers.FetchBytesAsync(Http, Terrarium.Url(z, x, y), cancelar)
                .ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            // Only HttpRequestException is rewrapped; other exceptions, including cancellation,
            // pass through unchanged.
            throw new InvalidOperationException(
                "No se pudo descargar el relieve (" + ex.Message +
                "). Revise la conexión a internet.", ex);
        }
        // The entry is stored only after decoding succeeds, so a bad image leaves no entry and a
        // later call tries again.
        _tiles[(z, x, y)] = Decodificar(png);
    }

    /// <summary>
    /// Decodificador PNG→elevaciones con la fórmula de <see cref="Terrarium.Altura"/>.
    /// </summary>
    public static double[] Decodificar(byte[] png)
    {
        using MemoryStream ms = new MemoryStream(png);
        // OnLoad reads all pixel data before the stream is disposed at the end of the method.
        BitmapSource marco = BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat,
            BitmapCacheOption.OnLoad).Frames[0];

        // Se convierte a BGRA32 SOLO si el formato no es ya el esperado.
        if (marco.Format != PixelFormats.Bgra32)
        {
            marco = new FormatConvertedBitmap(marco, PixelFormats.Bgra32, null, 0);
        }

        // Una tesela Terrarium mide SIEMPRE 256×256: en cualquier otra medida no es una
        // tesela del relieve. Se rechaza antes de tocar los píxeles.
        if (marco.PixelWidth != 256 || marco.PixelHeight != 256)
        {
            throw new InvalidOperationException(
                $"Una tesela Terrarium mide 256×256 y ésta {marco.PixelWidth}×{marco.PixelHeight}. " +
                "Revise el origen (capaAjena).");
        }

        // Four bytes per pixel, with a stride of width × 4.
        byte[] px = new byte[marco.PixelWidth * marco.PixelHeight * 4];
        marco.CopyPixels(px, marco.PixelWidth * 4, 0);

        double[] o = new double[marco.PixelWidth * marco.PixelHeight];
        for (int i = 0; i < o.Length; i++)
        {
            // Bgra32 stores blue, green, red, alpha, so offsets 2, 1, 0 pass red, green and blue
            // in that order, and alpha is ignored.
            o[i] = Terrarium.Altura(px[i * 4 + 2], px[i * 4 + 1], px[i * 4]);
        }
        return o;
    }
}
