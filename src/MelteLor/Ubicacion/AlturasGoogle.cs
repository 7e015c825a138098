/*
 * Builds a half-metre height and building-presence grid for a UTM window and reports the median
 * height inside a footprint. LeerAsync runs the steps in order. It lists the zone's tile manifests
 * and keeps only the latest date. It reads each manifest's tile boxes and keeps the tiles that
 * overlap the window. It then samples each tile's GeoTIFF blocks into two shared float arrays.
 * Every download is cached under the local application-data folder. The resulting Mapa answers
 * AlturaDe queries with no further network access.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Annotations;
using App.Icons;
using Messages = Resources.Messages;

namespace MelteLor.Ubicacion;

/// <summary>
/// Alturas de edificación desde Google Open Buildings 2.5D Temporal (CC BY 4.0):
/// capas por píxel de altura y presencia (GeoTIFF, float32) del bucket público
/// open-buildings-temporal-data, leídas por HTTPS.
/// </summary>
public static partial class AlturasGoogle
{
  /// <summary>
  /// One client is shared by every request in the class, including the concurrent block downloads,
  /// so it is built once with a fixed timeout and user agent.
  /// </summary>
  private static readonly HttpClient Http = CrearHttp();
  public const string Atribucion =
      "alturas estimadas por satélite: Google Open Buildings 2.5D Temporal (CC BY 4.0)";
  private const string Gcs = "https://storage.googleapis.com/";
  private const string Cubo = "open-buildings-temporal-data";

  private static HttpClient CrearHttp()
  {
    var cliente = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
    cliente.DefaultRequestHeaders.UserAgent.ParseAdd(Messages.aPh());
    return cliente;
  }

  /// <summary>
  /// Builds the cache path from the local application-data folder, two fixed segments and any
  /// subfolders, and creates the directory on every call so callers can write straight into it.
  /// </summary>
  private static string Cache(params string[] sub)
  {
    var k = Path.Combine([Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Messages.u(), Messages.aPI(), .. sub]);
    Directory.CreateDirectory(k);
    return k;
  }

  /// <summary>Capas de altura (la fecha más reciente) para la ventana UTM de la
  /// obra, remuestreadas a 0,5 m.</summary>
  public static async Task<Mapa?> LeerAsync(int zona, bool sur,
      (double x0, double y0, double x1, double y1) ventana,
      Action<string> avisar, CancellationToken ct)
  {
    // This is the standard WGS 84 / UTM EPSG code, so zone 30 north gives 32630 and zone 30 south
    // gives 32730.
    var epsg = (sur ? 32700 : 32600) + zona;
    avisar.Invoke(Messages.bPe());
    // The index holds only the manifests of the most recent date, so every entry shares the same
    // date and the year can come from the first one.
    var tops = await LeerIndiceAsync(epsg, ct).ConfigureAwait(false);
    if (tops.Count == 0) { avisar.Invoke(Messages.bPF()); return null; }
    var anio = tops[0].Fecha.Substring(0, 4);
    var teselas = new List<TileInfo>();
    // Keeps tiles whose box overlaps the window on both axes, reading a tile's Y0 as its top edge
    // and Y1 as its bottom edge.
    foreach (var t in tops) teselas.AddRange((await LeerTeselasAsync(t.Nombre, ct).ConfigureAwait(false)).Where(
        s => s.X0 < ventana.x1 && s.X1 > ventana.x0
          && s.Y1 < ventana.y1 && s.Y0 > ventana.y0));
    if (teselas.Count == 0) { avisar.Invoke(Messages.bPf()); return null; }
    // The origin snaps outward to the grid: x down and the top y up. A window from x 100.3 to
    // 110.1 gives X0 = 100.0 and ancho = ceil(10.1/0.5) = 21; a top of 200.2 gives Y0 = 200.5.
    double X0 = Math.Floor(ventana.x0 / 0.5) * 0.5, Y0 = Math.Ceiling(ventana.y1 / 0.5) * 0.5;
    int ancho = (int)Math.Ceiling((ventana.x1 - X0) / 0.5), alto = (int)Math.Ceiling((Y0 - ventana.y0) / 0.5);
    // Both arrays start at zero and are filled in place by every tile, so where tiles overlap, the
    // tile sampled later overwrites the earlier value.
    var altura = new float[ancho * alto]; var presencia = new float[ancho * alto];
    long bytes = 0;
    foreach (var t in teselas)
    {
      avisar.Invoke(Messages.bPG());
      // Tiles are sampled one after another; only the blocks inside a single tile are fetched in
      // parallel.
      bytes += await MuestrearAsync(t, X0, Y0, 0.5, ancho, alto, altura, presencia, ct).ConfigureAwait(false);
    }
    avisar.Invoke(Messages.bPg() + anio + Messages.GS());
    return new Mapa { X0 = X0, Y0 = Y0, Px = 0.5, Ancho = ancho, Alto = alto,
      Altura = altura, Presencia = presencia, Anio = anio,
      Megas = bytes / 1e6 };
  }

  /// <summary>Manifiestos de teselas de la zona en su última fecha. La lista
  /// se guarda en caché y caduca a los 90 días para no perder capas nuevas.</summary>
  private static async Task<List<DatedFile>> LeerIndiceAsync(int epsg, CancellationToken ct)
  {
    // The file name depends on the EPSG code, so each UTM zone keeps its own cached listing, and
    // the file's age is measured from its last write time.
    var g = Path.Combine(Cache(), string.Format(Messages.bPi(), epsg));
    List<string>? lineas = File.Exists(g) && DateTime.Now - File.GetLastWriteTime(g)
        < TimeSpan.FromDays(90) ? File.ReadAllLines(g).Where(n => n.Length > 0).ToList() : null;
    if (lineas == null)
    {
      lineas = [];
      string? pos = null;
      // Pages through the object listing. Each response may carry a continuation token, which is
      // escaped into the next URL, and the loop ends on the first page without one.
      do
      {
        var url = Messages.bPJ() + Uri.EscapeDataString(string.Format(Messages.bPj(), epsg))
            + Messages.bPK() + (pos != null ? Messages.bPk() + Uri.EscapeDataString(pos) : Messages.bu());
        using var doc = JsonDocument.Parse(await SystemHelpers.FetchStringAsync(Http, url, ct).ConfigureAwait(false));
        if (doc.RootElement.TryGetProperty(Messages.bPL(), out var objetos))
          lineas.AddRange(objetos.EnumerateArray().Select(e => e.GetProperty(Messages.wi()).GetString() ?? Messages.bu()).Where(n => n.Length > 0));
        pos = doc.RootElement.TryGetProperty(Messages.bPl(), out var p) ? p.GetString() : null;
      } while (pos != null);
      // The cache is written only after every page has been read, so a cancelled or failed listing
      // leaves the previous file in place.
      File.WriteAllLines(g, lineas);
    }
    // Keeps names with the expected suffix and takes as the date the ten characters starting
    // fifteen from the end; the length check keeps Substring in range.
    var todas = lineas.Where(n => n.EndsWith(Messages.aQg(), StringComparison.Ordinal) && n.Length > 15)
        .Select(n => new DatedFile(n, n.Substring(n.Length - 15, 10))).ToList();
    if (todas.Count == 0) return todas;
    // Max compares the dates as strings, which finds the latest only because every date has the
    // same fixed-width format.
    var ultima = todas.Max(m => m.Fecha);
    return todas.Where(m => m.Fecha == ultima).ToList();
  }

  /// <summary>Teselas de un manifiesto con su caja y tamaño de píxel; el
  /// manifiesto se guarda en caché la primera vez que se pide.</summary>
  private static async Task<List<TileInfo>> LeerTeselasAsync(string manifiesto, CancellationToken ct)
  {
    // The cache key is just the file name, and a cached manifest never expires.
    var local = Path.Combine(Cache(), Path.GetFileName(manifiesto));
    if (!File.Exists(local))
    {
      var q = await SystemHelpers.FetchStringAsync(Http, Messages.bPM() + manifiesto, ct).ConfigureAwait(false);
      File.WriteAllText(local, q);
    }
    using var doc = JsonDocument.Parse(File.ReadAllText(local));
    var raiz = (doc.RootElement.GetProperty(Messages.bPm()).GetString() ?? Messages.bu()).Replace(
        Messages.bPN(), Messages.bPn(), StringComparison.Ordinal);
    var o = new List<TileInfo>();
    foreach (var mosaico in doc.RootElement.GetProperty(Messages.bPO()).EnumerateArray())
      foreach (var t in mosaico.GetProperty(Messages.bPo()).EnumerateArray())
      {
        var aabb = t.GetProperty(Messages.bPP()); var filas = t.GetProperty(Messages.bPr());
        // A tile's extent is its origin plus columns or rows times the pixel step; only the x step
        // is kept as Px and is then used for both axes.
        double sx = aabb.GetProperty(Messages.bPp()).GetDouble(), sy = aabb.GetProperty(Messages.bPQ()).GetDouble();
        double ox = aabb.GetProperty(Messages.bPq()).GetDouble(), oy = aabb.GetProperty(Messages.bPR()).GetDouble();
        int cols = filas.GetProperty(Messages.ard()).GetInt32(), rows = filas.GetProperty(Messages.aqL()).GetInt32();
        // The URL is the adjusted root plus the first entry of the tile's path array.
        o.Add(new TileInfo(raiz + t.GetProperty(Messages.bPS())[0].GetString(),
            ox, oy, ox + cols * sx, oy + rows * sy, sx));
      }
    return o;
  }

  /// <summary>Lee la cabecera del GeoTIFF de la tesela y baja por rangos, con
  /// un máximo de 6 a la vez, los bloques de los planos 1 (altura) y 2
  /// (presencia) que tocan la ventana; devuelve los bytes descargados.</summary>
  private static async Task<long> MuestrearAsync(
      TileInfo t, double x0, double y0, double px, int ancho, int alto,
      float[] altura, float[] presencia, CancellationToken ct)
  {
    // Sixteen hex characters of the URL's SHA-1 name the header file and the block files, so every
    // tile gets its own set of cache files.
    var id = ValueHelpers.ToHexString(System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(t.Url))).Substring(0, 16);
    long bytes = 0;
    byte[] tif;
    // Fetches the first 128 KiB in one request, expecting the header, the directory and the offset
    // arrays to fit there; Leer throws if any entry points beyond these bytes.
    tif = await DescargarAsync(t.Url, Path.Combine(Cache(Messages.bPH()), id + Messages.bPh()), 0,
               131072, v => bytes += v, ct).ConfigureAwait(false);
    var tifB = TiffReader.Leer(tif);
    // Sampling requires at least three bands stored as separate planes (planar 2) of 32-bit IEEE
    // floats (sample format 3).
    if (tifB.Bandas < 3 || tifB.Planar != 2 || tifB.Bits != 32 || tifB.Formato != 3)
      throw new InvalidDataException(Messages.bPI());
    // Gives the number of block columns and rows, rounded up so partial edge blocks count.
    int ta = (tifB.Ancho + tifB.BloqueAncho - 1) / tifB.BloqueAncho;
    int tb = (tifB.Alto + tifB.BloqueAlto - 1) / tifB.BloqueAlto;
    // Converts the grid window into source pixel columns i0..i1 and rows j0..j1 (end exclusive),
    // clamped to the image.
    int i0 = Math.Max(0, (int)Math.Floor((x0 - t.X0) / t.Px));
    int i1 = Math.Min(tifB.Ancho, (int)Math.Ceiling(
        (x0 + ancho * px - t.X0) / t.Px));
    int j0 = Math.Max(0, (int)Math.Floor((t.Y0 - y0) / t.Px));
    int j1 = Math.Min(tifB.Alto, (int)Math.Ceiling(
        (t.Y0 - (y0 - alto * px)) / t.Px));
    // An empty range means the tile lies outside the grid, so only the header bytes are reported.
    if (i1 <= i0 || j1 <= j0) return bytes;
    var tareas = new List<(int pl, int k, int j)>();
    // Queues every block that touches the pixel range, once for plane 1 (height) and once for
    // plane 2 (presence); plane 0 is never read.
    for (int j = j0 / tifB.BloqueAlto; j <= (j1 - 1) / tifB.BloqueAlto; j++)
      for (int k = i0 / tifB.BloqueAncho; k <= (i1 - 1) / tifB.BloqueAncho; k++)
        foreach (int pl in new[] { 1, 2 }) tareas.Add((pl, k, j));
    using var limite = new SemaphoreSlim(6);
    await Task.WhenAll(tareas.Select(async tarea =>
    {
      var (pl, k, j) = tarea;
      // With separate planes, blocks are stored plane by plane and then row by row, so plane 1,
      // row 0, column 0 is at index ta*tb.
      int ix = pl * ta * tb + j * ta + k;
      long ini = tifB.Offsets[ix], cuenta = tifB.Cuentas[ix];
      // A byte count of zero means the block was never written, so the grid keeps its zeros there.
      if (cuenta == 0) return;                   // tile disperso: sin dato
      // The semaphore bounds only the downloads; decoding and writing into the grid happen after
      // it is released.
      byte[] tileB; await limite.WaitAsync(ct).ConfigureAwait(false);
      try
      {
        tileB = await DescargarAsync(t.Url, Path.Combine(Cache(Messages.bPH()),
            string.Format(Messages.CfX(), id, ix)), ini, (int)cuenta,
            v => Interlocked.Add(ref bytes, v), ct).ConfigureAwait(false);
      }
      finally { limite.Release(); }
      // Each task writes into the shared arrays without a lock. Source pixels of one tile map to
      // different cells, so the blocks do not overlap.
      var px32 = tifB.Decodificar(tileB);
      var donde = pl == 1 ? altura : presencia;
      int tw = tifB.BloqueAncho, th = tifB.BloqueAlto;
      for (int v = 0; v < th; v++)
      {
        // Each source pixel centre is assigned to the grid cell that contains it. Cells that
        // contain no source centre keep their previous value.
        double sy = t.Y0 - (j * th + v + 0.5) * t.Px;
        int fila = (int)Math.Floor((y0 - sy) / px);
        if (fila < 0 || fila >= alto || j * th + v >= tifB.Alto) continue;
        for (int h = 0; h < tw; h++)
        {
          int col = k * tw + h;
          double sx = t.X0 + (col + 0.5) * t.Px;
          int i = (int)Math.Floor((sx - x0) / px);
          if (i >= 0 && i < ancho && col < tifB.Ancho) donde[fila * ancho + i] = px32[v * tw + h];
        }
      }
    })).ConfigureAwait(false);
    return bytes;
  }

  /// <summary>Tesela del mosaico: URL del GeoTIFF, caja y tamaño de píxel.</summary>
  private sealed record TileInfo(string Url, double X0, double Y0, double X1, double Y1,
      double Px);

  /// <summary>Lector mínimo de TIFF clásico little-endian con raster por bloques.</summary>
  private sealed class TiffReader
  {
    public int Ancho, Alto, BloqueAncho, BloqueAlto, Bits;
    public int Bandas = 1, Planar = 1, Formato = 1, Compresion = 1, Predictor = 1;
    public long[] Offsets = [], Cuentas = [];

    public static TiffReader Leer(byte[] datos)
    {
      // Accepts only classic little-endian TIFF: the "II" byte order and the magic number 42.
      // BigTIFF and big-endian files throw.
      if (datos[0] != 0x49 || datos[1] != 0x49 || BinaryPrimitives.ReadUInt16LittleEndian(datos.AsSpan(2)) != 42)
        throw new InvalidDataException(Messages.bPC());
      var R = new TiffReader();
      // Reads only the first image directory; any later directories are ignored.
      int ifd = (int)BinaryPrimitives.ReadUInt32LittleEndian(datos.AsSpan(4));
      int n = BinaryPrimitives.ReadUInt16LittleEndian(datos.AsSpan(ifd));
      for (int i = 0; i < n; i++)
      {
        int e = ifd + 2 + i * 12;
        int tag = BinaryPrimitives.ReadUInt16LittleEndian(datos.AsSpan(e));
        int tipo = BinaryPrimitives.ReadUInt16LittleEndian(datos.AsSpan(e + 2));
        int cuenta = (int)BinaryPrimitives.ReadUInt32LittleEndian(datos.AsSpan(e + 4));
        // Value sizes by TIFF type: SHORT is 2 bytes, LONG is 4, LONG8 is 8, and any other type is
        // treated as 1 byte.
        int tam = (tipo switch { 3 => 2, 4 => 4, 16 => 8, _ => 1 }) * cuenta;
        // Values of four bytes or less sit inline in the entry; larger ones are at the offset
        // stored there.
        int pos = tam <= 4 ? e + 8 : (int)BinaryPrimitives.ReadUInt32LittleEndian(datos.AsSpan(e + 8));
        if (pos + tam > datos.Length) throw new InvalidDataException(Messages.bPc());
        long Ent(int j) => tipo switch
        {
          3 => BinaryPrimitives.ReadUInt16LittleEndian(datos.AsSpan(pos + 2 * j)),
          4 => BinaryPrimitives.ReadUInt32LittleEndian(datos.AsSpan(pos + 4 * j)),
          16 => (long)BinaryPrimitives.ReadUInt64LittleEndian(datos.AsSpan(pos + 8 * j)),
          _ => datos[pos + j],
        };
        switch (tag)
        {
          case 256: R.Ancho = (int)Ent(0); break;
          case 257: R.Alto = (int)Ent(0); break;
          case 258: R.Bits = (int)Ent(0); break;
          case 259: R.Compresion = (int)Ent(0); break;
          case 277: R.Bandas = (int)Ent(0); break;
          case 284: R.Planar = (int)Ent(0); break;
          case 317: R.Predictor = (int)Ent(0); break;
          case 322: R.BloqueAncho = (int)Ent(0); break;
          case 323: R.BloqueAlto = (int)Ent(0); break;
          case 324: R.Offsets = [.. Enumerable.Range(0, cuenta).Select(j => Ent(j))]; break;
          case 325: R.Cuentas = [.. Enumerable.Range(0, cuenta).Select(j => Ent(j))]; break;
          case 339: R.Formato = (int)Ent(0); break;
        }
      }
      // Requires a tiled layout with matching offset and byte-count arrays; strip images have no
      // tile width and fail here.
      if (R.BloqueAncho == 0 || R.Offsets.Length == 0 || R.Offsets.Length != R.Cuentas.Length)
        throw new InvalidDataException(Messages.bPD());
      return R;
    }

    /// <summary>Píxeles del bloque en float32, por filas. Admite DEFLATE o
    /// sin comprimir y el predictor de coma flotante.</summary>
    public float[] Decodificar(byte[] datos)
    {
      int w = BloqueAncho, h = BloqueAlto, n = w * h * 4;
      var d = new byte[n];
      // Both codes are handled as DEFLATE. Reading repeats until the block's n bytes are filled or
      // the stream ends, and a short stream leaves the rest zero.
      if (Compresion == 8 || Compresion == 32946)
      {
        using var z = new ZLibStream(new MemoryStream(datos), CompressionMode.Decompress, false);
        for (int leidos = 0, q; leidos < n && (q = z.Read(d, leidos, n - leidos)) > 0; )
          leidos += q;
      }
      else if (Compresion == 1) Buffer.BlockCopy(datos, 0, d, 0, Math.Min(n, datos.Length));
      else throw new InvalidDataException(Messages.bPd() + Compresion);
      var salida = new float[w * h];
      if (Predictor == 3)    // predictor de coma flotante: diferencias por fila y bytes por planos
      {
        var fila = new byte[w * 4];
        for (int v = 0; v < h; v++)
        {
          int o = v * w * 4;
          // Undoes the byte-wise horizontal differencing across the whole row by adding each byte
          // to its predecessor, letting overflow wrap modulo 256.
          for (int j = 1; j < w * 4; j++) d[o + j] += d[o + j - 1];
          for (int k = 0; k < w; k++)
          {
            // The row stores byte planes with the most significant byte first, so the four bytes
            // are reassembled in little-endian order for BitConverter.
            fila[0] = d[o + 3 * w + k]; fila[1] = d[o + 2 * w + k];
            fila[2] = d[o + w + k]; fila[3] = d[o + k];
            salida[v * w + k] = BitConverter.ToSingle(fila, 0);
          }
        }
      }
      else
      {
        for (int j = 0; j < w * h; j++) salida[j] = BitConverter.ToSingle(d, 4 * j);
        if (Predictor == 2) throw new InvalidDataException(Messages.bPE());
      }
      return salida;
    }
  }

  private sealed record DatedFile(string Nombre, string Fecha);

  /// <summary>Rejilla de altura y presencia de edificación a paso Px, con la
  /// esquina superior izquierda en (X0, Y0) y las filas de arriba abajo.</summary>
  public sealed class Mapa
  {
    public required double X0 { get; init; }

    public required double Y0 { get; init; }

    public required double Px { get; init; }

    public required int Ancho { get; init; }

    public required int Alto { get; init; }

    public required float[] Altura { get; init; }

    public required float[] Presencia { get; init; }

    public required string Anio { get; init; }

    public double Megas { get; init; }

    /// <summary>Altura mediana de la capa 2,5D dentro de una planta dada en
    /// coordenadas UTM; null si la planta mide menos de 20 m² o caen dentro
    /// menos de 4 píxeles con edificio.</summary>
    public double? AlturaDe(IReadOnlyList<(double x, double y)> planta)
    {
      // Works in square metres because the coordinates are UTM. Fewer than three vertices, or a
      // footprint under 20 m², gives null.
      if (planta.Count < 3 || Math.Abs(Area(planta)) < 20) return null;
      double xMin = planta.Min(p => p.x), xMax = planta.Max(p => p.x);
      double yMin = planta.Min(p => p.y), yMax = planta.Max(p => p.y);
      // The footprint's bounding box becomes a cell range clamped to the grid; row indices grow
      // downward from Y0.
      int i0 = Math.Max(0, (int)Math.Floor((xMin - X0) / Px)),
          i1 = Math.Min(Ancho - 1, (int)Math.Ceiling((xMax - X0) / Px));
      int j0 = Math.Max(0, (int)Math.Floor((Y0 - yMax) / Px)),
          j1 = Math.Min(Alto - 1, (int)Math.Ceiling((Y0 - yMin) / Px));
      var cotas = new List<float>();
      for (int j = j0; j <= j1; j++)
      {
        double sy = Y0 - (j + 0.5) * Px;
        for (int i = i0; i <= i1; i++)
        {
          int k = j * Ancho + i;
          // A cell counts only if its presence is at least 0.5 and its height is a number not
          // below -50, so unfilled zero-presence cells drop out here.
          if (Presencia[k] < 0.5f) continue;
          if (Altura[k] is < -50f or float.NaN) continue;
          if (!Dentro(planta, X0 + (i + 0.5) * Px, sy)) continue;
          cotas.Add(Altura[k]);
        }
      }
      // Con poca huella la mediana es ruido.
      if (cotas.Count < 4) return null;
      cotas.Sort();
      // For an even count, the median is the mean of the two middle values: heights 3, 4, 5 and 9
      // give 4.5.
      return cotas.Count % 2 == 1 ? cotas[cotas.Count / 2]
          : (cotas[cotas.Count / 2 - 1] + cotas[cotas.Count / 2]) / 2.0;
    }

    /// <summary>
    /// Uses the trapezoid form of the shoelace formula. The sign follows the vertex order, so
    /// callers take the absolute value; the square (0,0), (5,0), (5,5), (0,5) gives 25.
    /// </summary>
    private static double Area(IReadOnlyList<(double x, double y)> p)
    {
      double s = 0; for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
        s += (p[j].x + p[i].x) * (p[j].y - p[i].y);
      return s / 2.0;
    }

    /// <summary>
    /// Casts a ray toward +x and flips the flag at each edge it crosses, an even-odd test, so
    /// points exactly on an edge may fall either way.
    /// </summary>
    private static bool Dentro(IReadOnlyList<(double x, double y)> p, double x, double y)
    {
      bool d = false;
      // The half-open test on y counts a vertex at the ray's height once, and it excludes
      // horizontal edges, so the division never sees a zero difference.
      for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
        if ((p[i].y > y) != (p[j].y > y)
            && x < (p[j].x - p[i].x) * (y - p[i].y) / (p[j].y - p[i].y) + p[i].x)
          d = !d;
      return d;
    }
  }
}
