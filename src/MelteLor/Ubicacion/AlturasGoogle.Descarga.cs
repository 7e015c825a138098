/*
 * Ranged reads for the height layers: a block of a GeoTIFF is fetched with an HTTP Range request
 * and kept in the cache file given, so a second read of the same block costs no download.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace MelteLor.Ubicacion;

public static partial class AlturasGoogle
{
  /// <summary>Bytes <paramref name="inicio"/> .. inicio+cuenta-1 del archivo remoto (menos si el
  /// archivo acaba antes). Usa la caché si ya está; si no, la descarga, informa los bytes bajados a
  /// <paramref name="bajados"/> y la guarda.</summary>
  internal static async Task<byte[]> DescargarAsync(string url, string cache, long inicio, int cuenta,
      Action<long> bajados, CancellationToken ct)
  {
    if (File.Exists(cache)) return await File.ReadAllBytesAsync(cache, ct).ConfigureAwait(false);
    using var pedido = new HttpRequestMessage(HttpMethod.Get, url);
    pedido.Headers.Range = new RangeHeaderValue(inicio, inicio + cuenta - 1);
    using var respuesta = await Http.SendAsync(pedido, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
    respuesta.EnsureSuccessStatusCode();
    var datos = await respuesta.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    // A server that ignores Range answers 200 with the whole file: the range is cut out here.
    if (respuesta.StatusCode != System.Net.HttpStatusCode.PartialContent)
      datos = datos.AsSpan((int)Math.Min(inicio, datos.Length), (int)Math.Min(cuenta, Math.Max(0, datos.Length - inicio))).ToArray();
    bajados(datos.Length);
    await File.WriteAllBytesAsync(cache, datos, ct).ConfigureAwait(false);
    return datos;
  }
}
