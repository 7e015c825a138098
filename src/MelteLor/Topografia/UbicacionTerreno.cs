/*
 * Maps terrain points given as east and north metres plus a height into Revit's internal feet,
 * using the active project location as the link between internal and shared coordinates.
 * InternoACompartido builds that link and the other methods depend on it. AInterno places points
 * through its inverse, TieneCoordenadasCompartidas detects whether the model is offset, and
 * PuntoBaseReal passes the project base point through it to read a UTM position. Centro supplies a
 * reference point for a set of terrain points, and no method here changes the document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace MelteLor.Topografia
{
    /// <summary>
    /// Conversión entre las coordenadas UTM del terreno y las coordenadas internas de Revit.
    /// </summary>
    public static class UbicacionTerreno
    {
        private const double PiesPorMetro = 3.280839895013123;

        /// <summary>
        /// Transformación interno → Shared Coordinates: traslación al origen de levantamiento
        /// y giro de norte verdadero.
        /// </summary>
        public static Transform InternoACompartido(Document doc)
        {
            // Without an active location, the internal and shared systems are treated as
            // identical.
            var loc = doc.ActiveProjectLocation;
            if (loc == null) return Transform.Identity;
            // The position of the internal origin gives the east/west and north/south offsets, the
            // elevation and the true-north angle.
            var pos = loc.GetProjectPosition(XYZ.Zero);
            var traslado = Transform.CreateTranslation(new XYZ(pos.EastWest, pos.NorthSouth, pos.Elevation));
            var giro = Transform.CreateRotation(XYZ.BasisZ, pos.Angle);
            // Multiply applies the rotation first and the translation second: an internal point is
            // turned by the angle about Z, then shifted.
            return traslado.Multiply(giro);
        }

        /// <summary>
        /// True si la ubicación activa desplaza o gira el modelo respecto de su origen interno.
        /// </summary>
        public static bool TieneCoordenadasCompartidas(Document doc)
        {
            var t = InternoACompartido(doc);
            // An elevation-only offset also counts, because it moves the origin's Z.
            return !t.Origin.IsAlmostEqualTo(XYZ.Zero) || !t.BasisX.IsAlmostEqualTo(XYZ.BasisX);
        }

        /// <returns>
        /// True si el PlaceName tiene letras y ninguna minúscula, como los nombres de ciudad
        /// del catálogo de Revit.
        /// </returns>
        public static bool EsCiudadDeRevit(SiteLocation sitio)
        {
            var nombre = sitio.PlaceName?.Trim() ?? "";
            bool tieneLetras = nombre.Any(char.IsLetter);
            bool tieneMinusculas = nombre.Any(char.IsLower);
            // Examples: "PARIS" returns true, "Paris" returns false, and an empty or digits-only
            // name returns false.
            return tieneLetras && !tieneMinusculas;
        }

        /// <summary>
        /// Latitud y longitud del Project Base Point, obtenidas de su posición compartida leída
        /// como UTM en la zona del Site Location o en una vecina cuyo punto del sitio quede a
        /// menos de 5 km. null si falta la geolocalización, la latitud está fuera del rango UTM,
        /// no hay Project Base Point o ninguna zona concuerda.
        /// </summary>
        public static (double lat, double lon, int zona, bool sur)? PuntoBaseReal(Document doc)
        {
            var site = doc.SiteLocation;
            // Revit stores latitude and longitude in radians; they are converted to degrees here.
            double lat = site.Latitude * 180.0 / Math.PI;
            double lon = site.Longitude * 180.0 / Math.PI;
            // Coordinates within 0.01° of 0,0 are treated as unset, and latitudes outside −80 to
            // 84 fall outside UTM.
            if ((Math.Abs(lat) < 0.01 && Math.Abs(lon) < 0.01) || lat < -80 || lat > 84) return null;
            var bp = BasePoint.GetProjectBasePoint(doc);
            if (bp == null) return null;
            // The base point's internal position is carried into shared coordinates, where its X
            // and Y are read as UTM metres.
            XYZ p = InternoACompartido(doc).OfPoint(bp.Position);
            double e = p.X / PiesPorMetro, n = p.Y / PiesPorMetro;
            // The hemisphere is taken from the site latitude.
            bool sur = lat < 0;
            int zonaBase = Utm.ZonaDe(lon);
            // La propia zona del Site Location primero, después sus vecinas.
            var zonas = new[] { zonaBase, zonaBase == 1 ? 60 : zonaBase - 1, zonaBase == 60 ? 1 : zonaBase + 1 };
            // Zones wrap around: the neighbours of zone 60 are 59 and 1, and the neighbours of
            // zone 1 are 60 and 2.
            foreach (int zona in zonas)
            {
                var referencia = Utm.DesdeLatLon(lat, lon, zona, sur);
                // A zone is accepted only if the site's own latitude and longitude, projected into
                // it, land within 5000 m of the base point's shared position.
                if (Math.Sqrt(Math.Pow(referencia.Este - e, 2) + Math.Pow(referencia.Norte - n, 2)) >= 5000) continue;
                // The first accepted zone wins; the base point's latitude and longitude come from
                // ALatLon, followed by the zone and hemisphere.
                var (la, lo) = Utm.ALatLon(e, n, zona, sur);
                return (la, lo, zona, sur);
            }
            return null;
        }

        /// <summary>
        /// Transforma puntos del terreno (UTM real, referencia y altura cota 0) a coordenadas
        /// internas de Revit en el modo indicado, y fija su elevación.
        /// </summary>
        public static System.Collections.Generic.List<XYZ> AInterno(
            Document doc, IEnumerable<PuntoTopo> puntos, (double este, double norte, double cota0) referencia,
            ModoUbicacion ubicacion, ModoCota cota, Level nivel)
        {
            // Computed once per call and reused for every point.
            Transform compartidoAInterno = InternoACompartido(doc).Inverse;
            // Only the project mode anchors at the project base point. Other modes use the
            // internal origin, and so does a project with no base point.
            XYZ origenProyecto = ubicacion == ModoUbicacion.CentroEnPuntoBase
                ? (BasePoint.GetProjectBasePoint(doc)?.Position ?? XYZ.Zero) : XYZ.Zero;
            var resultado = new System.Collections.Generic.List<XYZ>();
            foreach (var p in puntos)
            {
                // Absolute example: a height of 100 m becomes shared Z in feet and is moved to
                // internal Z; a rotation about Z never changes height. Relative example: with the
                // level at 10 ft and a point 2 m above the reference, Z = 10 + 6.56 ft, and only
                // this branch reads the level.
                double elevacion = cota == ModoCota.Absoluta
                    // La cota del punto es msnm: se convierte al sistema de elevaciones que usa el proyecto.
                    ? compartidoAInterno.OfPoint(new XYZ(0, 0, p.Cota * PiesPorMetro)).Z
                    // Se fija la elevación preservando el desnivel respecto de la cota de referencia.
                    : nivel.ProjectElevation + (p.Cota - referencia.cota0) * PiesPorMetro;
                XYZ plano;
                if (ubicacion == ModoUbicacion.CoordenadasCompartidas)
                {
                    // Coordenada que coincidirá con la del proyecto destino.
                    plano = compartidoAInterno.OfPoint(new XYZ(p.Este * PiesPorMetro, p.Norte * PiesPorMetro, 0));
                }
                else
                {
                    // Desplazamiento relativo al punto de referencia dentro del plano del proyecto.
                    var desplazamiento = new XYZ((p.Este - referencia.este) * PiesPorMetro,
                        (p.Norte - referencia.norte) * PiesPorMetro, 0);
                    // The offset from the reference is rotated by the inverse transform but not
                    // shifted, then added to the anchor, so the reference point lands exactly on
                    // the anchor.
                    plano = new XYZ(origenProyecto.X, origenProyecto.Y, 0)
                        + compartidoAInterno.OfVector(desplazamiento);
                }
                // Plan position and elevation are worked out separately, so the plan mode never
                // affects Z.
                resultado.Add(new XYZ(plano.X, plano.Y, elevacion));
            }
            return resultado;
        }

        /// <summary>Centro de la malla (media de extremos) y altura media de sus puntos.</summary>
        public static (double este, double norte, double cota0) Centro(IReadOnlyCollection<PuntoTopo> puntos)
        {
            // An empty collection throws from Min. Example: east values 0, 10 and 100 give a
            // centre of 50, while heights 1, 2 and 9 give 4.
            return (
                (puntos.Min(p => p.Este) + puntos.Max(p => p.Este)) / 2.0,
                (puntos.Min(p => p.Norte) + puntos.Max(p => p.Norte)) / 2.0,
                puntos.Average(p => p.Cota));
        }
    }
}
