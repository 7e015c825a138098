/*
 * Holds a regular grid of heights plus the latitude and longitude of each node, in three parallel
 * arrays indexed by row and column. The constructor allocates them, Fijar fills one node at a time
 * (ConstruirMalla fills every node from south to north), and the accessors, statistics and
 * PuntosUtm read them afterwards. PuntosUtm and CentroUtm both project through Utm with the zone
 * and hemisphere of the rectangle's centre, so their results share one coordinate system.
 */
using System.Collections.Generic;
using System.Linq;

namespace MelteLor.Topografia
{
    /// <summary>
    /// Malla regular de alturas sobre un rectángulo, ya interpolada.
    /// </summary>
    /// <remarks>
    /// Los puntos se guardan en grados; <c>PuntosUtm</c> los convierte al UTM del
    /// huso del centro cuando hacen falta.
    /// </remarks>
    public sealed class MallaElevacion
    {
        /// <summary>
        /// All three arrays have the same [filas, columnas] shape, and one node's values sit at the
        /// same indices in each.
        /// </summary>
        private readonly double[,] _alturas;
        private readonly double[,] _lat;
        private readonly double[,] _lon;

        /// <summary>Reserva las tres matrices de la malla.</summary>
        public MallaElevacion(Rectangulo rectangulo, int filas, int columnas,
            double pasoMetros, int zoom)
        {
            Rectangulo = rectangulo;
            Filas = filas;
            Columnas = columnas;
            PasoMetros = pasoMetros;
            Zoom = zoom;

            // Nodes hold zero until Fijar sets them, so reading before filling gives zero heights
            // and coordinates.
            _alturas = new double[filas, columnas];
            _lat = new double[filas, columnas];
            _lon = new double[filas, columnas];
        }

        /// <summary>Rectángulo cubierto por la malla.</summary>
        public Rectangulo Rectangulo { get; }

        /// <summary>Filas en Norte (eje Y).</summary>
        public int Filas { get; }

        /// <summary>Columnas en Este (eje X).</summary>
        public int Columnas { get; }
        /// <summary>Separación pedida entre puntos, en metros.</summary>
        public double PasoMetros { get; }
        /// <summary>Zoom de los mosaicos usados.</summary>
        public int Zoom { get; }

        /// <summary>Número total de puntos.</summary>
        public int Cantidad => Filas * Columnas;

        /// <summary>Altura del punto solicitado, en metros.</summary>
        public double Altura(int fila, int columna) => _alturas[fila, columna];
        /// <summary>Latitud del punto solicitado, en grados.</summary>
        public double Latitud(int fila, int columna) => _lat[fila, columna];
        /// <summary>Longitud del punto solicitado, en grados.</summary>
        public double Longitud(int fila, int columna) => _lon[fila, columna];

        /// <summary>Fija las tres coordenadas conocidas.</summary>
        public void Fijar(int fila, int columna, double latitud, double longitud, double altura)
        {
            _lat[fila, columna] = latitud;
            _lon[fila, columna] = longitud;
            _alturas[fila, columna] = altura;
        }

        /// <summary>Cota mínima encontrada.</summary>
        public double AlturaMinima => Todas().Min();
        /// <summary>Cota máxima encontrada.</summary>
        public double AlturaMaxima => Todas().Max();
        /// <summary>Cota en el centro de la malla.</summary>
        public double AlturaCentro => _alturas[Filas / 2, Columnas / 2];

        /// <summary>Recorre todos los valores de altura.</summary>
        public IEnumerable<double> Todas()
        {
            // Yields heights row by row; with zero rows or columns it yields nothing, and Min and
            // Max in AlturaMinima and AlturaMaxima then throw InvalidOperationException.
            for (int f = 0; f < Filas; f++)
                for (int c = 0; c < Columnas; c++)
                    yield return _alturas[f, c];
        }

        /// <summary>
        /// Convierte la malla en puntos UTM, en el huso del centro del rectángulo.
        /// </summary>
        /// <remarks>
        /// Los códigos de los puntos son correlativos, fila a fila.
        /// </remarks>
        public List<PuntoTopo> PuntosUtm()
        {
            // The zone comes from the centre longitude and the hemisphere from the centre
            // latitude; every node, however far from the centre, is projected with this single
            // pair.
            int huso = Utm.ZonaDe(Rectangulo.LongitudCentro);
            bool sur = Rectangulo.LatitudCentro < 0;

            // Todos los puntos se proyectan en el huso del centro.
            var puntos = new List<PuntoTopo>(Cantidad);
            for (int f = 0; f < Filas; f++)
            {
                for (int c = 0; c < Columnas; c++)
                {
                    // The code is the 1-based row-major index, so with 3 columns row 1, column 0
                    // gets code 4. On a grid filled by ConstruirMalla this numbers west to east,
                    // then row by row northward.
                    var utm = Utm.DesdeLatLon(_lat[f, c], _lon[f, c], huso, sur);
                    puntos.Add(new PuntoTopo(
                        (f * Columnas + c + 1).ToString(),
                        utm.Norte,
                        utm.Este,
                        _alturas[f, c],
                        ""));
                }
            }
            return puntos;
        }

        /// <summary>Centro del rectángulo en UTM, en su propio huso.</summary>
        public PuntoUtm CentroUtm()
            => Utm.DesdeLatLon(Rectangulo.LatitudCentro, Rectangulo.LongitudCentro,
                Utm.ZonaDe(Rectangulo.LongitudCentro),
                Rectangulo.LatitudCentro < 0);
    }
}
