/*
 * Provides tile addressing and Web Mercator pixel mathematics for building an elevation grid from
 * Terrarium tiles. ElegirZoom picks a zoom from the requested spacing and a tile budget, and
 * TilesNecesarios lists the tiles covering the rectangle at that zoom. ConstruirMalla walks a
 * latitude/longitude grid sized by TamanoMalla, maps each node to world pixels with Pixel and
 * interpolates with Bilineal. Pixel heights come from the caller's altPx delegate, which Altura
 * can serve by decoding colours. The class keeps no state between calls.
 */
using System;
using System.Collections.Generic;

namespace MelteLor.Topografia
{
    /// <summary>
    /// Datos del archivo de mosaicos Terrarium de AWS Terrain Tiles.
    /// </summary>
    /// <remarks>
    /// Cada mosaico es un PNG de 256 × 256 píxeles en el que la altura va codificada
    /// en los tres canales de color: <c>altura = R·256 + G + B/256 − 32 768</c>, en
    /// metros sobre el nivel del mar.
    /// </remarks>
    public static class Terrarium
    {
        /// <summary>Plantilla de la dirección de cada mosaico.</summary>
        public const string UrlPlantilla =
            "https://s3.amazonaws.com/elevation-tiles-prod/terrarium/{z}/{x}/{y}.png";

        /// <summary>Lado de cada mosaico, en píxeles.</summary>
        public const int TamanoTile = 256;

        /// <summary>Zoom más bajo que se usa.</summary>
        public const int ZoomMinimo = 8;

        /// <summary>Zoom más alto disponible.</summary>
        public const int ZoomMaximo = 14;

        /// <summary>Texto de atribución que exige el dueño de los datos.</summary>
        public const string Atribucion =
            "Elevación: AWS Terrain Tiles (Mapzen), con datos de SRTM (NASA), "
            + "GMTED2010 (USGS), ETOPO1 (NOAA) y otros.";

        /// <summary>Altura en metros de un píxel Terrarium.</summary>
        public static double Altura(byte r, byte g, byte b)
            => r * 256d + g + b / 256d - 32768;

        /// <summary>URL del mosaico número <paramref name="x"/>, <paramref name="y"/> al zoom <paramref name="z"/>.</summary>
        public static string Url(int z, int x, int y)
            => UrlPlantilla.Replace("{z}", z.ToString()).Replace("{x}", x.ToString()).Replace("{y}", y.ToString());

        /// <summary>
        /// Convierte latitud y longitud en píxeles del mapa mundial al zoom dado.
        /// </summary>
        public static (double X, double Y) Pixel(double latitud, double longitud, int zoom)
        {
            // n is the world width in pixels: 256·2^zoom, so 256 at zoom 0 and 4,194,304 at zoom
            // 14.
            double n = TamanoTile * Math.Pow(2, zoom);
            // Clamping to ±85.05112878° keeps tan and 1/cos finite near the poles, where the
            // Mercator y would diverge.
            double lat = Math.Max(-85.05112878, Math.Min(85.05112878, latitud)) * Math.PI / 180.0;
            // Longitude maps linearly; at zoom 0, longitude 0 gives x = 128, the middle of the
            // single tile.
            double x = (longitud + 180.0) / 360.0 * n;
            // y grows southward: latitude 0 gives y = n/2, and latitudes near the clamp limit give
            // values near 0.
            double y = (1 - Math.Log(Math.Tan(lat) + 1 / Math.Cos(lat)) / Math.PI) / 2.0 * n;
            return (x, y);
        }

        /// <summary>Metros que representa un píxel al zoom y la latitud dados.</summary>
        public static double MetrosPorPixel(double latitud, int zoom)
            => 156543.03392804097 * Math.Cos(latitud * Math.PI / 180.0) / Math.Pow(2, zoom);

        /// <summary>Lista de mosaicos que cubren el rectángulo al zoom indicado.</summary>
        public static List<(int X, int Y)> TilesNecesarios(Rectangulo r, int zoom)
        {
            // The north-west corner yields the smallest pixel x and y and the south-east corner
            // the largest, because y increases toward the south.
            var (x0, y0) = Pixel(r.Norte, r.Oeste, zoom);
            var (x1, y1) = Pixel(r.Sur, r.Este, zoom);

            int maximo = (int)Math.Pow(2, zoom) - 1;
            // A one-pixel margin on each side pulls in the neighbouring tile when an edge lies
            // within a pixel of a tile border, matching Bilineal reading pixels on both sides of a
            // sample; indices are clamped to 0…2^zoom−1.
            int xMin = Math.Max(0, (int)Math.Floor((x0 - 1) / TamanoTile));
            int xMax = Math.Min(maximo, (int)Math.Floor((x1 + 1) / TamanoTile));
            int yMin = Math.Max(0, (int)Math.Floor((y0 - 1) / TamanoTile));
            int yMax = Math.Min(maximo, (int)Math.Floor((y1 + 1) / TamanoTile));

            var resultado = new List<(int X, int Y)>();
            // Tiles are listed row by row from north to south, west to east within a row.
            for (int y = yMin; y <= yMax; y++)
                for (int x = xMin; x <= xMax; x++)
                    resultado.Add((x, y));
            return resultado;
        }

        /// <summary>
        /// Zoom más bajo cuya resolución ya alcanza el paso pedido, limitado por el
        /// número de mosaicos.
        /// </summary>
        /// <remarks>
        /// Si ningún zoom alcanza el paso se usa el máximo. Después se baja de zoom
        /// mientras el número de mosaicos supere el límite.
        /// </remarks>
        public static int ElegirZoom(Rectangulo r, double pasoMetros, int maximoTiles = 64)
        {
            // Resolution is judged at the middle latitude only.
            double lat = (r.Sur + r.Norte) / 2;
            int zoom = ZoomMaximo;
            // The upward scan keeps the lowest zoom whose metres per pixel do not exceed the step.
            // For 30 m at latitude 40°, zoom 11 gives about 58.5 m and zoom 12 about 29.3 m, so 12
            // is chosen.
            for (int z = ZoomMinimo; z <= ZoomMaximo; z++)
            {
                if (MetrosPorPixel(lat, z) <= pasoMetros) { zoom = z; break; }
            }

            // The tile budget can lower the zoom again, but never below ZoomMinimo, so a very
            // large rectangle can still need more than maximoTiles.
            while (zoom > ZoomMinimo && TilesNecesarios(r, zoom).Count > maximoTiles)
                zoom--;

            return zoom;
        }

        /// <summary>Interpolación bilineal de la altura sobre píxeles enteros.</summary>
        public static double Bilineal(Func<int, int, double> altPx, double px, double py)
        {
            // Subtracting 0.5 puts pixel values at pixel centres: px = 10.5 gives fx = 10 and dx =
            // 0, so the result is exactly altPx(10, y).
            double fx = px - 0.5;
            double fy = py - 0.5;
            int x = (int)Math.Floor(fx);
            int y = (int)Math.Floor(fy);
            double dx = fx - x;
            double dy = fy - y;

            // The four weights sum to 1, so four equal neighbours return that same height.
            double a = altPx(x, y);
            double b = altPx(x + 1, y);
            double c = altPx(x, y + 1);
            double d = altPx(x + 1, y + 1);

            return a * (1 - dx) * (1 - dy) + b * dx * (1 - dy) + c * (1 - dx) * dy + d * dx * dy;
        }

        /// <summary>
        /// Reconstruye la malla del terreno a partir de las alturas descargadas.
        /// </summary>
        /// <param name="r">Rectángulo a cubrir.</param>
        /// <param name="pasoMetros">Separación deseada entre puntos, en metros.</param>
        /// <param name="zoom">Zoom de los mosaicos.</param>
        /// <param name="altPx">Devuelve la altura de un píxel mundial, en metros.</param>
        public static MallaElevacion ConstruirMalla(
            Rectangulo r, double pasoMetros, int zoom, Func<int, int, double> altPx)
        {
            // The check has to come before TamanoMalla, which divides by the step.
            if (pasoMetros <= 0)
                throw new ArgumentOutOfRangeException(nameof(pasoMetros));

            var (columnas, filas) = TamanoMalla(r, pasoMetros);
            // TamanoMalla never returns fewer than two rows or columns, so these divisors are at
            // least one, and the last row and column land exactly on Norte and Este.
            double latPaso = (r.Norte - r.Sur) / (filas - 1);
            double lonPaso = (r.Este - r.Oeste) / (columnas - 1);

            var malla = new MallaElevacion(r, filas, columnas, pasoMetros, zoom);

            for (int f = 0; f < filas; f++)
            {
                // Row 0 is the southern edge and column 0 the western edge.
                double lat = r.Sur + f * latPaso;
                for (int c = 0; c < columnas; c++)
                {
                    double lon = r.Oeste + c * lonPaso;
                    // altPx is called four times per node, with indices in world pixels at this
                    // zoom.
                    var (px, py) = Pixel(lat, lon, zoom);
                    malla.Fijar(f, c, lat, lon, Bilineal(altPx, px, py));
                }
            }

            return malla;
        }

        /// <summary>Tamaño de la malla: columnas (Este) y filas (Norte).</summary>
        public static (int Columnas, int Filas) TamanoMalla(Rectangulo r, double pasoMetros)
        {
            // Como mínimo dos puntos por sentido.
            int columnas = Math.Max(2, (int)Math.Round(r.AnchoMetros / pasoMetros) + 1);
            // Counts are nodes, hence the +1: a 1,000 m extent at a 30 m step gives round(33.3)+1
            // = 34, and the actual spacing becomes 1,000/33 ≈ 30.3 m instead of exactly the step.
            int filas = Math.Max(2, (int)Math.Round(r.AltoMetros / pasoMetros) + 1);
            return (columnas, filas);
        }

        /// <summary>Número de puntos de la malla que produciría el rectángulo.</summary>
        public static int PuntosEstimados(Rectangulo r, double pasoMetros)
        {
            var (columnas, filas) = TamanoMalla(r, pasoMetros);
            // This is the same count ConstruirMalla allocates, available without building the
            // grid.
            return columnas * filas;
        }
    }
}
