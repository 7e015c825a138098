using System;

namespace MelteLor.Topografia
{
    /// <summary>
    /// Rectángulo delimitado por meridianos y paralelos, en grados.
    /// </summary>
    /// <remarks>
    /// Es lo que delimita la zona de la que se descarga la altimetría.
    /// </remarks>
    /// <param name="Sur">Borde inferior, en grados.</param>
    /// <param name="Oeste">Borde izquierdo, en grados.</param>
    /// <param name="Norte">Borde superior, en grados.</param>
    /// <param name="Este">Borde derecho, en grados.</param>
    public readonly record struct Rectangulo(double Sur, double Oeste, double Norte, double Este) : IEquatable<Rectangulo>
    {
        /// <summary>Latitud central, en grados.</summary>
        public double LatitudCentro => (Sur + Norte) / 2;

        /// <summary>Longitud central, en grados.</summary>
        public double LongitudCentro => (Oeste + Este) / 2;

        /// <summary>Metros por grado de latitud.</summary>
        private const double MetrosPorGrado = 111_320.0;

        /// <summary>Anchura aproximada, en metros (paralelo central).</summary>
        public double AnchoMetros => (Este - Oeste) * MetrosPorGrado * Math.Cos(LatitudCentro * Math.PI / 180);

        /// <summary>Altura aproximada, en metros.</summary>
        public double AltoMetros => (Norte - Sur) * MetrosPorGrado;

        /// <summary>
        /// Indica si el rectángulo tiene las dos dimensiones positivas y cae dentro
        /// de los límites de la proyección UTM.
        /// </summary>
        public bool EsValido => Norte > Sur && Este > Oeste && Sur >= -80 && Norte <= 84
            && Oeste >= -180 && Este <= 180;

        /// <summary>Construye un rectángulo bordeando dos esquinas cualesquiera.</summary>
        public static Rectangulo Desde(double lat1, double lon1, double lat2, double lon2)
            => new Rectangulo(Math.Min(lat1, lat2), Math.Min(lon1, lon2), Math.Max(lat1, lat2), Math.Max(lon1, lon2));
    }
}
