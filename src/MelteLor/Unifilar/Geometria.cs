/*
 * Immutable value records describe the drawn geometry: straight segments, arcs given by three
 * points, placed texts and axis-aligned boxes used for overlap tests.
 */
#nullable enable

namespace MelteLor.Unifilar
{
    /// <summary>
    /// Segmento de recta que el dibujo emite.
    /// </summary>
    public readonly record struct Trazo(double X1, double Y1, double X2, double Y2, Grosor Grosor = Grosor.Fino);

    /// <summary>
    /// Arco circular, definido por sus dos extremos y un punto intermedio por el que pasa.
    /// </summary>
    public readonly record struct Arco(double X1, double Y1, double X2, double Y2, double Xm, double Ym);

    /// <summary>
    /// Texto posicionado; <paramref name="Titulo"/> es cierto si es el letrero del tablero.
    /// </summary>
    public readonly record struct Texto(double X, double Y, double Ancho, string Contenido, bool Titulo = false);

    /// <summary>
    /// Rectángulo alineado con los ejes.
    /// </summary>
    public readonly record struct Caja(double X0, double Y0, double X1, double Y1)
    {
        /// <summary>
        /// Cierto si las dos se solapan; bordes tocándose no cuentan.
        /// </summary>
        public bool Cruza(Caja o) => X0 < o.X1 && o.X0 < X1 && Y0 < o.Y1 && o.Y0 < Y1;

        /// <summary>
        /// Like Cruza, this assumes X0 ≤ X1 and Y0 ≤ Y1. A point lying exactly on an edge counts as
        /// outside.
        /// </summary>
        public bool Contiene(double x, double y) => x > X0 && x < X1 && y > Y0 && y < Y1;
    }
}
