/*
 * Maps latitude/longitude to plan coordinates by converting to UTM in the origin's zone,
 * subtracting the origin and rotating by the north angle. The constructor computes the cosine and
 * sine once, and APlano and Norte both go through DesdeUtm, so points and the drawn north arrow
 * share the same rotation.
 */
using System;
using MelteLor.Topografia;

namespace MelteLor.Ubicacion
{
    /// <summary>
    /// Transformación "mundo (Este,Norte) a plano 2D en metros LW" para dibujar
    /// geometría proveniente de OSM (lat/lon → UTM) sobre los ejes del plano
    /// del proyecto: traslada al origen de referencia y gira según el Norte.
    /// </summary>
    public sealed class ProyeccionPlano
    {
        private readonly PuntoUtm _ref;      // origen del plano en UTM
        private readonly double _cos, _sin;  // giro para llevar UTM a LW

        /// <param name="referencia">UTM del origen del plano.</param>
        /// <param name="anguloNorte">Ángulo del Norte dibujado respecto al eje LW, en radianes.</param>
        public ProyeccionPlano(PuntoUtm referencia, double anguloNorte)
        {
            _ref = referencia;
            // Keeping the trigonometric values means each vertex costs only two subtractions and
            // four products after the UTM step.
            _cos = Math.Cos(anguloNorte);
            _sin = Math.Sin(anguloNorte);
        }

        /// <summary>
        /// Convierte un vértice de OSM (lat/lon) a coordenada en el plano del
        /// proyecto (metros LW). La conversión a UTM usa siempre la zona y el
        /// hemisferio del origen, para que el plano sea consistente.
        /// </summary>
        public Point2D APlano(double lat, double lon)
        {
            var u = Utm.DesdeLatLon(lat, lon, _ref.Zona, _ref.Sur);
            // Translating before rotating makes the origin map to (0, 0).
            double de = u.Este - _ref.Este;
            double dn = u.Norte - _ref.Norte;
            // Example: with anguloNorte π/2, cos is 0 and sin is 1, so a point 1 m north of the
            // origin lands at (1, 0).
            return DesdeUtm(de, dn);
        }

        /// <summary>Dirección del Norte dibujado en el plano.</summary>
        public Point2D Norte => DesdeUtm(0, 1);

        /// <summary>
        /// Gira un desplazamiento UTM (sin la traslación del origen) a LW:
        /// le = dE·cos + dN·sin ; ln = −dE·sin + dN·cos.
        /// </summary>
        public Point2D DesdeUtm(double dE, double dN) => new Point2D(dE * _cos + dN * _sin, -dE * _sin + dN * _cos);
    }
}
