/*
 * Turns a center point and a rectangle in meters into a raster map background. ElegirZoom picks a
 * zoom whose frame width in pixels falls inside a target band. Encuadrar converts the rectangle
 * into global pixel coordinates at that zoom and lists the tiles that cover it. Componer asks a
 * caller-supplied function for each tile and copies the overlapping pixels into one BGRA canvas.
 * Url, Atribucion and Nombre map a ProveedorMapa to its tile template, credit line and display
 * name, and EscalaGrafica picks a round scale-bar length. The Encuadre built by Encuadrar is the
 * only state passed between steps, so tiles must be fetched at the zoom it was built with.
 */
using System;

namespace MelteLor.Ubicacion
{
    /// <summary>
    /// Tiles web XYZ (sistema slippy map de EPSG:3857): matemática de zoom,
    /// conversión a metros, encuadre alrededor de un punto y composición de
    /// los tiles necesarios en un lienzo.
    ///
    /// La resolución y la posición en píxeles globales salen de
    /// Topografia.Terrarium (MetrosPorPixel y Pixel); la conversión
    /// metro-a-pixel se hace dentro de Encuadrar.
    /// </summary>
    public static class MapaTiles
    {
        /// <summary>Tamaño de cada tile en píxeles.</summary>
        public const int TamanoTile = 256;

        /// <summary>
        /// Templates de URL de cada proveedor con placeholders {z}/{x}/{y}.
        /// Esri: el orden de los placeholders en la ruta es z/y/x (no z/x/y).
        /// </summary>
        public const string UrlSatelital = "https://server.arcgisonline.com/ArcGIS/rest/services/World_Imagery/MapServer/tile/{z}/{y}/{x}";
        public const string UrlOsm = "https://tile.openstreetmap.org/{z}/{x}/{y}.png";

        /// <summary>Atribuciones literales del proveedor (Esri exige mostrarla).</summary>
        public const string AtribucionSatelital = "Imágenes © Esri, Maxar, Earthstar Geographics y la comunidad de usuarios GIS";
        public const string AtribucionOsm = "© colaboradores de OpenStreetMap";

        /// <summary>Reemplaza los placeholders {z}/{x}/{y} de un proveedor en su URL.</summary>
        public static string Url(ProveedorMapa p, int z, int x, int y) =>
            (p == ProveedorMapa.Satelital ? UrlSatelital : UrlOsm)
                .Replace("{z}", z.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Replace("{x}", x.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Replace("{y}", y.ToString(System.Globalization.CultureInfo.InvariantCulture));

        /// <summary>Leyenda de atribución del proveedor.</summary>
        public static string Atribucion(ProveedorMapa p) =>
            p == ProveedorMapa.Satelital ? AtribucionSatelital : AtribucionOsm;

        /// <summary>Nombre corto del proveedor para mostrar en la UI.</summary>
        public static string Nombre(ProveedorMapa p) =>
            p == ProveedorMapa.Satelital ? "Esri World Imagery" : "OpenStreetMap";

        /// <summary>
        /// Zoom máximo del proveedor. Esri World Imagery alcanza z19 en casi
        /// todas partes; OSM llega a z19 en sus tiles estándar.
        /// </summary>
        public static int ZoomMaximo(ProveedorMapa p) => 19;

        /// <summary>
        /// Elige el zoom que mejor cumple: ancho del encuadre en píxeles cae en
        /// [pxMinimo, pxMaximo] partiendo del `preferido`. Recorta [minimo,
        /// maximo]. Si ninguno calza, queda en el límite del rango.
        /// </summary>
        public static int ElegirZoom(double latitud, double anchoMetros,
            int preferido, int minimo, int maximo,
            int pxMinimo = 512, int pxMaximo = 2048)
        {
            // Frame width in pixels at zoom z: the width in meters divided by the meters per pixel
            // of that zoom at this latitude.
            double Ancho(int z) => anchoMetros / Topografia.Terrarium.MetrosPorPixel(latitud, z);

            // The preferred zoom is clamped into [minimo, maximo] first, so a preferido of 25 with
            // maximo 19 starts at 19.
            int z0 = Math.Max(minimo, Math.Min(maximo, preferido));
            // Climbs while the frame is narrower than pxMinimo, then descends while it is wider
            // than pxMaximo. Each loop stops at its range limit, so when no zoom fits the result
            // sits on minimo or maximo.
            while (z0 < maximo && Ancho(z0) < pxMinimo)
                z0++;
            while (z0 > minimo && Ancho(z0) > pxMaximo)
                z0--;
            return z0;
        }

        /// <summary>
        /// Encuadre del área centrada en <paramref name="latitud"/> y
        /// <paramref name="longitud"/>, con zoom dado.
        /// <para>
        /// <paramref name="anchoMetros"/> y <paramref name="altoMetros"/> son
        /// las dimensiones del rectángulo en metros; se pasan a píxeles con la
        /// resolución del zoom en esa latitud.
        /// </para>
        /// </summary>
        public static Encuadre Encuadrar(double latitud, double longitud, int zoom,
            double anchoMetros, double altoMetros)
        {
            // Zero or negative sizes throw before any division, so the pixel sizes below are
            // always positive.
            if (anchoMetros <= 0 || altoMetros <= 0)
                throw new ArgumentOutOfRangeException("Las dimensiones del encuadre deben ser positivas.");

            // mpp and the center pixel (cx, cy) come from the same latitude and zoom, so the frame
            // in meters maps consistently onto global pixels.
            double mpp = Topografia.Terrarium.MetrosPorPixel(latitud, zoom);
            var (cx, cy) = Topografia.Terrarium.Pixel(latitud, longitud, zoom);

            double anchoPx = anchoMetros / mpp;
            double altoPx = altoMetros / mpp;
            // x0, y0 is the fractional top-left corner of the frame in global pixels, and the
            // canvas is widened to whole pixels around it. Example: cx 1000.3 and anchoPx 10 give
            // x0 995.3, origenX 995 and lienzoAncho ceil(1005.3) − 995 = 11.
            double x0 = cx - anchoPx / 2;
            double y0 = cy - altoPx / 2;

            int origenX = (int)Math.Floor(x0);
            int origenY = (int)Math.Floor(y0);
            int lienzoAncho = (int)Math.Ceiling(x0 + anchoPx) - origenX;
            int lienzoAlto = (int)Math.Ceiling(y0 + altoPx) - origenY;

            var enc = new Encuadre
            {
                Zoom = zoom, Latitud = latitud, Longitud = longitud,
                X0 = x0, Y0 = y0, AnchoPx = anchoPx, AltoPx = altoPx,
                MetrosPorPixel = mpp, OrigenX = origenX, OrigenY = origenY,
                LienzoAncho = lienzoAncho, LienzoAlto = lienzoAlto,
            };

            // Rango en tiles: en X puede quedar fuera de 0..n-1 (Componer lo
            // envuelve); en Y se recorta al rango del mercator.
            int n = 1 << zoom;
            // Piso floors instead of truncating, so a canvas starting at pixel −10 begins in tile
            // −1, not tile 0. The last tile is the one holding the last canvas pixel, origen +
            // size − 1.
            int txMin = Piso(origenX, TamanoTile), txMax = Piso(origenX + lienzoAncho - 1, TamanoTile);
            // Rows outside 0..n−1 have no tiles, so they are dropped and those canvas rows keep
            // the fill color.
            int tyMin = Math.Max(0, Piso(origenY, TamanoTile)), tyMax = Math.Min(n - 1, Piso(origenY + lienzoAlto - 1, TamanoTile));
            for (int ty = tyMin; ty <= tyMax; ty++)
                for (int tx = txMin; tx <= txMax; tx++)
                    enc.Tiles.Add((tx, ty));
            return enc;
        }

        /// <summary>
        /// Resuelve el índice real de un tile X envolviéndolo en el rango
        /// horizontal del mercator (0..2^z-1). Los tiles X pueden ser negativos
        /// o exceder 2^z por el cálculo original; el mercator es horizontal
        /// cíclico, así que el tile real es x mod 2^z.
        /// </summary>
        public static int TileReal(int tx, int zoom)
        {
            int n = 1 << zoom;
            // C#'s % keeps the sign of the dividend, so adding n and taking the remainder again
            // maps negatives into range. At zoom 2 (n 4), tx −1 gives (−1 + 4) % 4 = 3 and tx 5
            // gives (1 + 4) % 4 = 1.
            return (tx % n + n) % n;
        }

        /// <summary>
        /// Compone un lienzo BGRA32 con los tiles indicados. Cada tile se
        /// recorta al área del lienzo y se copia donde corresponde.
        /// <para>
        /// <paramref name="tileBgra"/> recibe (x,y) del tile en índices 0..n-1,
        /// ya envueltos por <see cref="TileReal"/> para horizontal cíclico
        /// (Esri, OSM); si retorna null o array menor a tamaño, el área
        /// correspondiente queda gris claro 0xDDDDDD.
        /// </para>
        /// </summary>
        public static byte[] Componer(Encuadre e, Func<int, int, byte[]> tileBgra, out int faltantes)
        {
            int ancho = e.LienzoAncho, alto = e.LienzoAlto, T = TamanoTile;
            // Four bytes per pixel in row-major order, with rows of exactly ancho pixels and no
            // padding.
            var lienzo = new byte[ancho * alto * 4];
            // Relleno gris claro como base: cualquier hueco (tile ausente)
            // queda identificable y no negro puro.
            for (int k = 0; k < lienzo.Length; k += 4)
            {
                // Byte order is B, G, R, A: light gray, fully opaque.
                lienzo[k] = 0xDD; lienzo[k + 1] = 0xDD; lienzo[k + 2] = 0xDD; lienzo[k + 3] = 0xFF;
            }

            faltantes = 0;
            foreach (var (tx, ty) in e.Tiles)
            {
                // Only the fetch index is wrapped; placement below uses the unwrapped tx, so a
                // frame crossing the antimeridian draws the wrapped tile on the correct side of
                // the canvas.
                byte[] td = tileBgra(TileReal(tx, e.Zoom), ty);
                // A missing or short tile is counted in faltantes and its area keeps the gray
                // fill. A longer array is accepted, and only its first T·T·4 bytes are read.
                if (td == null || td.Length < T * T * 4)
                {
                    faltantes++;
                    continue;
                }

                int tileX0 = tx * T, tileY0 = ty * T;        // esquina del tile en px globales
                // Clips the tile's pixel square to the canvas; both ranges are half-open in global
                // pixels.
                int cx0 = Math.Max(tileX0, e.OrigenX), cx1 = Math.Min(tileX0 + T, e.OrigenX + ancho);
                int cy0 = Math.Max(tileY0, e.OrigenY), cy1 = Math.Min(tileY0 + T, e.OrigenY + alto);
                if (cx1 <= cx0 || cy1 <= cy0) continue;      // tile totalmente fuera del lienzo

                int copiar = (cx1 - cx0) * 4;
                for (int y = cy0; y < cy1; y++)
                {
                    // so is the offset inside the tile and dd the offset inside the canvas, both
                    // row-major at four bytes per pixel, and one BlockCopy moves the whole clipped
                    // row. Example: tileX0 256 and canvas origin 300 give source column 44 and
                    // destination column 0.
                    int so = ((y - tileY0) * T + (cx0 - tileX0)) * 4;
                    int dd = ((y - e.OrigenY) * ancho + (cx0 - e.OrigenX)) * 4;
                    Buffer.BlockCopy(td, so, lienzo, dd, copiar);
                }
            }
            return lienzo;
        }

        /// <summary>
        /// Escala gráfica: devuelve (metros, etiqueta) con un valor “redondo”
        /// que cabe en la fracción del ancho visible indicada. Etiquetas: "10 m",
        /// "50 m", "1 km", "5 km", etc.
        /// </summary>
        /// <param name="anchoMetrosImagen">Ancho visible en metros.</param>
        /// <param name="fraccion">Fracción del ancho de la imagen que la barra puede ocupar (default 1/4).</param>
        public static (double metros, string etiqueta) EscalaGrafica(double anchoMetrosImagen, double fraccion = 0.25)
        {
            // The 1e-6 floor keeps Log10 finite when the visible width is zero or negative.
            double objetivo = Math.Max(1e-6, anchoMetrosImagen * fraccion);
            // potencia is the largest power of ten not above objetivo.
            double potencia = Math.Pow(10, Math.Floor(Math.Log10(objetivo)));

            double[] escalas = { 1.0, 2.0, 5.0, 10.0 };
            double mejor = potencia;
            // Keeps the largest of 1, 2, 5 or 10 times potencia that fits, and the tiny tolerance
            // lets an exact fit such as 1000 survive rounding. Example: a width of 340 m gives
            // objetivo 85 and potencia 10; 10, 20 and 50 fit but 100 does not, so the bar is 50 m.
            foreach (double k in escalas)
                if (k * potencia <= objetivo * 1.0000001) mejor = k * potencia;

            // From 1000 m upward the label switches to kilometers, with up to three decimals and
            // invariant formatting.
            string etiqueta = mejor >= 1000
                ? (mejor / 1000.0).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " km"
                : mejor.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " m";
            return (mejor, etiqueta);
        }

        // Piso entero de la división (Piso(x, TamanoTile) es el tile del píxel x).
        private static int Piso(int c, int d) => (int)Math.Floor((double)c / d);
    }
}
