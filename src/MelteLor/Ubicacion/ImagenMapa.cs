/*
 * Turns a batch of map requests (paper size in mm, scale, centre coordinates, optional boundary
 * polygon) into PNG files in a temp folder. Generar first works out each request's ground extent,
 * zoom and framing. It then collects the distinct tiles across all framings and downloads each
 * once, in parallel, under one shared time limit; tiles that fail or arrive late stay absent. Each
 * framing is composed from whatever tiles arrived and passed to GenerarPng, which draws the
 * canvas, the boundary or a pin, the scale bar and the attribution with WPF and encodes the
 * result. The returned list is aligned with the requests by index, and each entry carries either a
 * path or an error message.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MelteLor.Ubicacion
{
    /// <summary>
    /// Genera imágenes raster (PNG) de ubicación para planos: teselas del proveedor de mapas
    /// compuestas en un dibujo WPF que añade el lindero del proyecto (o un pin), la escala gráfica
    /// y la atribución.
    /// </summary>
    public static class ImagenMapa
    {
        /// <summary>Píxeles de imagen por mm de papel (resolución de impresión a escala).</summary>
        public const double PixelesPorMm = 6.0;

        /// <summary>Lado máximo de la imagen compuesta, para no generar asentos desmesurados.</summary>
        public const int LadoMaximoPx = 2400;

        /// <summary>Máximo de teselas por mapa.</summary>
        public const int TilesMaximo = 64;

        /// <summary>
        /// A single HttpClient is shared by all downloads and created once by CrearHttp when the
        /// class is first used.
        /// </summary>
        private static readonly HttpClient Http = CrearHttp();
        /// <summary>
        /// The output folder sits under the temp path; Generar creates it before writing any file.
        /// </summary>
        public static string Carpeta => Path.Combine(Path.GetTempPath(), "MelteLor-mapas");

        private static HttpClient CrearHttp()
        {
            // Each request gets a 15-second timeout. A timeout shows up as TaskCanceledException
            // while the batch token is still live, and DescargarAsync records that tile as
            // missing.
            var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("MelteLor/0.2");
            return http;
        }

        /// <summary>Genera una lote de mapas; devuelve un resultado (ruta o error) por pedido.</summary>
        public static List<ResultadoMapa> Generar(IReadOnlyList<PedidoMapa> pedidos, ProveedorMapa proveedor, TimeSpan limite)
        {
            // resultados and encuadres grow in step, one entry per request, so index i in both
            // refers to pedidos[i]. A request that fails adds null to encuadres to keep that
            // alignment.
            var resultados = new List<ResultadoMapa>();
            var encuadres = new List<Encuadre>();
            foreach (var pedido in pedidos)
            {
                var resultado = new ResultadoMapa();
                resultados.Add(resultado);
                try
                {
                    // Ground extent in metres is paper mm times the scale denominator over 1000.
                    // For example, 180 mm at 1:5000 gives 900 m.
                    double anchoM = pedido.AnchoMm * pedido.Escala / 1000.0;
                    double altoM = pedido.AltoMm * pedido.Escala / 1000.0;
                    // The zoom is chosen from the larger ground side at the request's latitude. It
                    // is capped by both the request's maximum and the provider's maximum; 512 and
                    // 2048 are passed as fixed arguments.
                    int zoom = MapaTiles.ElegirZoom(pedido.Latitud, Math.Max(anchoM, altoM), pedido.ZoomPreferido,
                        pedido.ZoomMinimo, Math.Min(pedido.ZoomMaximo, MapaTiles.ZoomMaximo(proveedor)), 512, 2048);
                    var encuadre = MapaTiles.Encuadrar(pedido.Latitud, pedido.Longitud, zoom, anchoM, altoM);
                    // While there are too many tiles, zoom steps down one level and the map is
                    // reframed. This stops at TilesMaximo or at the request's minimum zoom, so the
                    // final count can still exceed 64.
                    while (encuadre.Tiles.Count > TilesMaximo && zoom > pedido.ZoomMinimo)
                    {
                        encuadre = MapaTiles.Encuadrar(pedido.Latitud, pedido.Longitud, --zoom, anchoM, altoM);
                    }
                    resultado.Zoom = zoom;
                    resultado.Tiles = encuadre.Tiles.Count;
                    encuadres.Add(encuadre);
                }
                catch (Exception ex)
                {
                    resultado.Error = ex.Message;
                    encuadres.Add(null);
                }
            }

            // Descargar solo las teselas que hacen falta, con límite de tiempo; lo que no llegue se deja en blanco.
            var tiles = new ConcurrentDictionary<(int Zoom, int TileX, int TileY), byte[]>();
            // All framings are flattened into unique (zoom, x, y) keys, so a tile shared by two
            // maps is fetched once. x is passed through MapaTiles.TileReal for that zoom.
            var pendientes = encuadres.Where(e => e != null).SelectMany(e => e.Tiles.Select(t => (e.Zoom, TileX: MapaTiles.TileReal(t.Item1, e.Zoom), TileY: t.Item2))).Distinct().ToList();
            string avisoRed = null;
            try
            {
                // The token cancels after limite. Task.Run with a blocking GetResult makes the
                // async download synchronous for the caller. Tiles stored before a cancellation or
                // error stay in the dictionary.
                using (var cts = new CancellationTokenSource(limite))
                {
                    Task.Run(() => DescargarAsync(proveedor, pendientes, tiles, cts.Token)).GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                // This note is only appended to the error of maps with no tiles at all; maps with
                // partial coverage still render.
                avisoRed = ex is OperationCanceledException ? "tiempo de descarga agotado" : ex.Message;
            }

            Directory.CreateDirectory(Carpeta);
            // One invariant-format timestamp is used for the whole batch, so every file from a
            // call shares the same suffix.
            var sello = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            for (int i = 0; i < pedidos.Count; i++)
            {
                var encuadre = encuadres[i];
                var resultado = resultados[i];
                // Requests that failed while framing already carry their error and produce no
                // image.
                if (encuadre == null) { continue; }
                // Tiles that were never fetched, failed, or could not be decoded make the callback
                // return null. Componer reports how many were missing through faltantes.
                byte[] lienzo = MapaTiles.Componer(encuadre, (x, y) => { tiles.TryGetValue((encuadre.Zoom, x, y), out var data); return data; }, out int faltantes);
                resultado.Faltantes = faltantes;
                // A map counts as uncovered only when every tile is missing. For example, 12
                // missing of 12 gives an error, while 11 of 12 still renders with blank gaps.
                if (faltantes >= encuadre.Tiles.Count)
                {
                    resultado.Error = "sin cobertura de mapa (sin conexión o el proveedor no respondió)" + (avisoRed != null ? " (" + avisoRed + ")" : "");
                    continue;
                }
                try
                {
                    var clave = "no renderizar-" + pedidos[i].Nombre + "-" + sello + "-" + i.ToString(CultureInfo.InvariantCulture) + ".png";
                    var salida = Path.Combine(Carpeta, clave);
                    // Exceptions from drawing or writing the file become the error of this request
                    // only, and the loop moves on to the next request.
                    GenerarPng(encuadre, lienzo, pedidos[i], proveedor, salida);
                    resultado.Ruta = salida;
                }
                catch (Exception ex)
                {
                    resultado.Error = "no se pudo generar la imagen del mapa (" + ex.Message + ")";
                }
            }
            return resultados;
        }

        /// <summary>
        /// Every tile key ends up with either decoded pixels or null when the fetch or decode fails
        /// in one of the caught ways. Any other exception, including cancellation of ct, propagates
        /// through WhenAll to Generar.
        /// </summary>
        private static async Task DescargarAsync(ProveedorMapa proveedor, List<(int Zoom, int TileX, int TileY)> pendientes, ConcurrentDictionary<(int Zoom, int TileX, int TileY), byte[]> tiles, CancellationToken ct)
        {
            // Descargas en paralelo acotado, respetando el uso justo del proveedor.
            using (var semaforo = new SemaphoreSlim(2))
            {
                await Task.WhenAll(pendientes.Select(async t =>
                {
                    // Only two fetches run at once. The wait observes ct, so once the limit
                    // expires, queued tasks stop before fetching.
                    await semaforo.WaitAsync(ct).ConfigureAwait(false);
                    try
                    {
                        byte[] datos = await global::App.Icons.SystemHelpers.FetchBytesAsync(Http, MapaTiles.Url(proveedor, t.Zoom, t.TileX, t.TileY), ct).ConfigureAwait(false);
                        // Decoded BGRA pixels are stored, not the PNG bytes. A null from
                        // DecodificarBgra counts as a missing tile.
                        tiles[(t.Zoom, t.TileX, t.TileY)] = DecodificarBgra(datos);
                    }
                    catch (HttpRequestException) { tiles[(t.Zoom, t.TileX, t.TileY)] = null; }
                    catch (TaskCanceledException) when (!ct.IsCancellationRequested) { tiles[(t.Zoom, t.TileX, t.TileY)] = null; }
                    catch (NotSupportedException) { tiles[(t.Zoom, t.TileX, t.TileY)] = null; }
                    catch (FileFormatException) { tiles[(t.Zoom, t.TileX, t.TileY)] = null; }
                    finally { semaforo.Release(); }
                })).ConfigureAwait(false);
            }
        }

        /// <summary>Decodifica un PNG de tesela (256 px) a su array de píxeles BGRA de 32 bits, o null si no es uno válido.</summary>
        public static byte[] DecodificarBgra(byte[] datos)
        {
            using (MemoryStream ms = new MemoryStream(datos))
            {
                // OnLoad copies the pixels into memory while the stream is still open, before the
                // using block disposes it.
                var frame = BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
                // Only 256×256 tiles are accepted; a tile of any other size, such as 512 px,
                // returns null.
                if (frame.PixelWidth != 256 || frame.PixelHeight != 256) { return null; }
                BitmapSource fuente = frame;
                // Any other pixel format is converted to Bgra32, so every tile buffer shares one
                // layout.
                if (fuente.Format != PixelFormats.Bgra32) { fuente = new FormatConvertedBitmap(fuente, PixelFormats.Bgra32, null, 0); }
                byte[] px = new byte[256 * 256 * 4];
                // The stride is 256 × 4 = 1024 bytes per row, giving a 262144-byte buffer.
                fuente.CopyPixels(px, 256 * 4, 0);
                return px;
            }
        }

        private static void GenerarPng(Encuadre encuadre, byte[] lienzo, PedidoMapa pedido, ProveedorMapa proveedor, string salida)
        {
            // Escala de salida (píxeles por mm de papel), acotada para no generar asentos desmesurados.
            double factor = PixelesPorMm;
            // The factor is reduced so the longest side equals LadoMaximoPx. For example, 420 mm ×
            // 6 = 2520 exceeds 2400, so the factor becomes 2400/420 ≈ 5.71.
            if (Math.Max(pedido.AnchoMm, pedido.AltoMm) * factor > LadoMaximoPx) { factor = LadoMaximoPx / Math.Max(pedido.AnchoMm, pedido.AltoMm); }
            // Each side is at least 16 px.
            int anchoImg = Math.Max(16, (int)Math.Round(pedido.AnchoMm * factor));
            int altoImg = Math.Max(16, (int)Math.Round(pedido.AltoMm * factor));
            // sk maps framing pixels to image pixels and is used for both axes. For example, a
            // framing 1200 px wide drawn into a 1080 px image gives 0.9.
            double sk = anchoImg / encuadre.AnchoPx;
            // geo is pixels per paper mm, so overlay sizes written as multiples of geo are
            // millimetres on paper.
            double geo = factor;

            var fuente = BitmapSource.Create(encuadre.LienzoAncho, encuadre.LienzoAlto, 96, 96, PixelFormats.Bgra32, null, lienzo, encuadre.LienzoAncho * 4);
            fuente.Freeze();

            // aV converts a point through the framing's PixelVisible and then scales it by sk into
            // image pixels.
            Func<Point2D, Point> aV = p => { var (x, y) = encuadre.PixelVisible(p.X, p.Y); return new Point(x * sk, y * sk); };
            var dv = new DrawingVisual();
            RenderOptions.SetBitmapScalingMode(dv, BitmapScalingMode.HighQuality);
            using (var dc = dv.RenderOpen())
            {
                var marco = new Rect(0, 0, anchoImg, altoImg);
                dc.DrawRectangle(Brushes.White, null, marco);
                dc.PushClip(new RectangleGeometry(marco));
                // The canvas is shifted by the gap between the visible origin (X0, Y0) and the
                // canvas origin, so the visible window starts at 0,0. The clip pushed above trims
                // whatever overflows.
                dc.DrawImage(fuente, new Rect(-(encuadre.X0 - encuadre.OrigenX) * sk, -(encuadre.Y0 - encuadre.OrigenY) * sk, encuadre.LienzoAncho * sk, encuadre.LienzoAlto * sk));
                var rojo = new SolidColorBrush(Color.FromRgb(0xD3, 0x2F, 0x2F));
                bool dibujadoLindero = false;
                // Lindero con relleno rojo semitransparente, solo si mide algo en la imagen.
                if (pedido.Lindero.Count >= 3)
                {
                    var pts = pedido.Lindero.Select(aV).ToList();
                    double rw = pts.Max(p => p.X) - pts.Min(p => p.X), rh = pts.Max(p => p.Y) - pts.Min(p => p.Y);
                    // The boundary is drawn only when its projected bounding box is at least 3 mm
                    // on paper along its longer side, which is 18 px at geo 6. Smaller boundaries
                    // fall back to the pin.
                    if (Math.Max(rw, rh) >= 3 * geo)
                    {
                        var cerrado = new StreamGeometry();
                        using (var ctx = cerrado.Open()) { ctx.BeginFigure(pts[0], true, true); ctx.PolyLineTo(pts.Skip(1).ToList(), true, true); }
                        cerrado.Freeze();
                        // A 0.9 mm white pen goes under a 0.5 mm red outline so the edge stays
                        // visible over dark tiles. The fill alpha is 0x46.
                        dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(0x46, 0xD3, 0x2F, 0x2F)), new Pen(Brushes.White, 0.9 * geo), cerrado);
                        dc.DrawGeometry(null, new Pen(rojo, 0.5 * geo), cerrado);
                        dibujadoLindero = true;
                    }
                }
                // Sin lindero, pin en el centro del encuadre.
                if (!dibujadoLindero) { DibujarPin(dc, aV(new Point2D(0, 0)), geo, rojo); }
                // Escala gráfica y atribución, en las esquinas inferiores.
                DibujarEscala(dc, encuadre, sk, geo, anchoImg, altoImg);
                DibujarAtribucion(dc, MapaTiles.Atribucion(proveedor), geo, anchoImg, altoImg);
                // Pop removes the clip before the outer frame is drawn.
                dc.Pop();
                // Marco fino.
                dc.DrawRectangle(null, new Pen(Brushes.Black, Math.Max(1, 0.25 * geo)), marco);
            }
            // The image is rendered at 96 DPI, so one drawing unit equals one output pixel.
            var rtb = new RenderTargetBitmap(anchoImg, altoImg, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(dv);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(rtb));
            using (var fs = File.Create(salida)) { enc.Save(fs); }
        }

        /// <summary>
        /// Pin en forma de gota con la punta en el punto, al estilo del marcador de ubicación.
        /// </summary>
        private static void DibujarPin(DrawingContext dc, Point punta, double geo, Brush color)
        {
            double r = 2.6 * geo;
            // The head circle's centre sits 2.4 radii above the tip.
            Point centro = new Point(punta.X, punta.Y - 2.4 * r);
            Point PolarPt(double ang) => new Point(centro.X + r * Math.Cos(ang), centro.Y + r * Math.Sin(ang));
            var gota = new StreamGeometry();
            using (var ctx = gota.Open())
            {
                // gamma = acos(1/2.4) ≈ 65.4°. The points at π/2 ± gamma are where lines from the
                // tip touch the circle, so both sides run tangent into the large clockwise arc
                // over the top.
                double gamma = Math.Acos(r / (2.4 * r));
                ctx.BeginFigure(punta, true, true);
                ctx.LineTo(PolarPt(Math.PI / 2 + gamma), true, true);
                ctx.ArcTo(PolarPt(Math.PI / 2 - gamma), new Size(r, r), 0, true, SweepDirection.Clockwise, true, true);
            }
            gota.Freeze();
            dc.DrawGeometry(color, new Pen(Brushes.White, 0.5 * geo), gota);
            dc.DrawEllipse(Brushes.White, null, centro, r * 0.38, r * 0.38);
        }

        /// <summary>Escala gráfica de cuatro tramos sobre fondo blanco semitransparente, en la esquina inferior izquierda.</summary>
        private static void DibujarEscala(DrawingContext dc, Encuadre encuadre, double sk, double geo, int anchoImg, int altoImg)
        {
            // The bar length comes from MapaTiles.EscalaGrafica, given the visible ground width
            // and 0.25, and is then converted to image pixels. For example, 200 m at 0.5 m/px is
            // 400 framing px, which becomes 360 px with sk 0.9.
            var (metros, etiqueta) = MapaTiles.EscalaGrafica(encuadre.AnchoPx * encuadre.MetrosPorPixel, 0.25);
            double pxEscala = metros / encuadre.MetrosPorPixel * sk;
            double x0 = 4 * geo, yBase = altoImg - 4 * geo, alto = 1.2 * geo;
            var fondo = new SolidColorBrush(Color.FromArgb(0xD7, 0xFF, 0xFF, 0xFF));
            var textoEscala = TextoFormateado(etiqueta, 2.6 * geo, true);
            var textoVo = TextoFormateado("Madrid ETRS89", 2.6 * geo, true);
            // The background box covers the bar plus half the width of the right-hand label, which
            // is centred on the bar's right end.
            dc.DrawRoundedRectangle(fondo, null, new Rect(x0 - 1.5 * geo, yBase - alto - textoEscala.Height - 2.5 * geo, pxEscala + textoEscala.Width / 2 + 3.5 * geo, alto + textoEscala.Height + 4 * geo), 0.8 * geo, 0.8 * geo);
            var borde = new Pen(Brushes.Black, Math.Max(1, 0.2 * geo));
            // Tramos alternos negro y blanco.
            for (int k = 0; k < 4; k++)
            {
                // Four segments, each a quarter of the bar, start with black at the left end.
                dc.DrawRectangle(k % 2 == 0 ? Brushes.Black : Brushes.White, borde, new Rect(x0 + pxEscala * k / 4, yBase - alto, pxEscala / 4, alto));
            }
            // This label starts at the bar's left end, and the distance label is centred on its
            // right end, both just above the bar.
            dc.DrawText(textoVo, new Point(x0, yBase - alto - textoEscala.Height - 0.5 * geo));
            dc.DrawText(textoEscala, new Point(x0 + pxEscala - textoEscala.Width / 2, yBase - alto - textoEscala.Height - 0.5 * geo));
        }

        private static void DibujarAtribucion(DrawingContext dc, string texto, double geo, int anchoImg, int altoImg)
        {
            // The font size is at least 9 px, and the text wraps at the image width minus 6 mm,
            // with a minimum of 40 px.
            double tam = Math.Max(9, 2.2 * geo);
            FormattedText ft = TextoFormateado(texto, tam, false);
            ft.MaxTextWidth = Math.Max(40, anchoImg - 6 * geo);
            var unPx = 0.8 * geo;
            // The box is anchored to the bottom-right corner with 0.8 mm of padding on each side.
            var caja = new Rect(anchoImg - ft.Width - 2 * unPx, altoImg - ft.Height - 2 * unPx, ft.Width + 2 * unPx, ft.Height + 2 * unPx);
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(0xE1, 0xFF, 0xFF, 0xFF)), null, caja);
            dc.DrawText(ft, new Point(caja.X + unPx, caja.Y + unPx));
        }

        private static FormattedText TextoFormateado(string texto, double tam, bool negrita)
        {
            // Text uses es-ES culture and Arial Black, bold or normal. A pixels-per-DIP value of
            // 1.0 matches the 96 DPI render.
            return new FormattedText(texto, CultureInfo.GetCultureInfo("es-ES"), FlowDirection.LeftToRight, new Typeface(new FontFamily("Arial Black"), FontStyles.Normal, negrita ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal), tam, Brushes.Black, 1.0);
        }
    }
}
