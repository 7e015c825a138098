/*
 * Provides the immutable value types used for the isometric geometry: a 3D point or vector in
 * feet, a 2D point or vector for the projected plane or the screen, and an axis-aligned box. Every
 * operation returns a new value and leaves its operands unchanged. The record structs compare by
 * exact equality of their double components. Caja builds on Punto2 for its centre and offsets.
 * Toca counts only overlap with positive width and height, so boxes sharing just an edge do not
 * touch, and Solape clamps each axis at zero, so separate boxes give an area of 0.
 */
using System.Runtime.CompilerServices;

namespace MelteLor.Isometrico
{
    /// <summary>Punto o vector tridimensional de la escena isométrica.</summary>
    /// <param name="X">Coordenada X en pies, eje planta hacia el este.</param>
    /// <param name="Y">Coordenada Y en pies, eje planta hacia el norte.</param>
    /// <param name="Z">Coordenada Z en pies; es la línea vertical de la proyección.</param>
    public readonly record struct Punto3(double X, double Y, double Z)
    {
        /// <summary>Suma componente a componente.</summary>
        /// <param name="a">Primer operando.</param>
        /// <param name="b">Segundo operando.</param>
        public static Punto3 operator +(Punto3 a, Punto3 b) =>
            new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

        /// <summary>Resta componente a componente.</summary>
        /// <param name="a">Primer operando.</param>
        /// <param name="b">Segundo operando.</param>
        public static Punto3 operator -(Punto3 a, Punto3 b) =>
            new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        /// <summary>Escala el vector por un escalar k.</summary>
        /// <param name="a">Operando.</param>
        /// <param name="k">Factor escalar.</param>
        public static Punto3 operator *(Punto3 a, double k) =>
            new(a.X * k, a.Y * k, a.Z * k);

        /// <summary>Producto interno con b.</summary>
        /// <param name="b">Operando.</param>
        public double Escalar(Punto3 b) => X * b.X + Y * b.Y + Z * b.Z;

        /// <summary>Longitud euclídea del vector.</summary>
        public double Largo => System.Math.Sqrt(X * X + Y * Y + Z * Z);

        /// <summary>Distancia euclídea a otro punto.</summary>
        /// <param name="b">Punto al que se mide la distancia.</param>
        public double Distancia(Punto3 b) => (this - b).Largo;
    }

    /// <summary>Punto o vector bidimensional, en el plano isométrico o en pantalla.</summary>
    /// <param name="X">Coordenada X.</param>
    /// <param name="Y">Coordenada Y.</param>
    public readonly record struct Punto2(double X, double Y)
    {
        /// <summary>Suma componente a componente.</summary>
        /// <param name="a">Primer operando.</param>
        /// <param name="b">Segundo operando.</param>
        public static Punto2 operator +(Punto2 a, Punto2 b) =>
            new(a.X + b.X, a.Y + b.Y);

        /// <summary>Resta componente a componente.</summary>
        /// <param name="a">Primer operando.</param>
        /// <param name="b">Segundo operando.</param>
        public static Punto2 operator -(Punto2 a, Punto2 b) =>
            new(a.X - b.X, a.Y - b.Y);

        /// <summary>Escala el vector por un escalar k.</summary>
        /// <param name="a">Operando.</param>
        /// <param name="k">Factor escalar.</param>
        public static Punto2 operator *(Punto2 a, double k) =>
            new(a.X * k, a.Y * k);

        /// <summary>Longitud euclídea del vector.</summary>
        public double Largo => System.Math.Sqrt(X * X + Y * Y);

        /// <summary>Distancia euclídea a otro punto.</summary>
        /// <param name="b">Punto al que se mide la distancia.</param>
        public double Distancia(Punto2 b) => (this - b).Largo;
    }

    /// <summary>Caja rectangular alineada con los ejes, usada para las cotas de aparatos.</summary>
    /// <param name="MinX">Arista X mínima.</param>
    /// <param name="MinY">Arista Y mínima.</param>
    /// <param name="MaxX">Arista X máxima.</param>
    /// <param name="MaxY">Arista Y máxima.</param>
    public readonly record struct Caja(double MinX, double MinY, double MaxX, double MaxY)
    {
        /// <summary>Crea una caja centrada en un punto y con el ancho y alto dados.</summary>
        /// <param name="c">Centro de la caja.</param>
        /// <param name="ancho">Ancho total.</param>
        /// <param name="alto">Alto total.</param>
        public static Caja Centrada(Punto2 c, double ancho, double alto)
        {
            // Half the width and height go on each side of c, so Centrada(new Punto2(2, 3), 4, 2)
            // gives MinX 0, MinY 2, MaxX 4, MaxY 4. A negative width or height gives a box whose
            // Min exceeds its Max, and Ancho or Alto then come out negative.
            return new Caja(c.X - ancho / 2, c.Y - alto / 2, c.X + ancho / 2, c.Y + alto / 2);
        }

        /// <summary>Centro geométrico de la caja.</summary>
        public Punto2 Centro => new((MinX + MaxX) / 2, (MinY + MaxY) / 2);

        /// <summary>Anchura de la caja.</summary>
        public double Ancho => MaxX - MinX;

        /// <summary>Altura de la caja.</summary>
        public double Alto => MaxY - MinY;

        /// <summary>Devuelve la caja ampliada un margen en todas las direcciones.</summary>
        /// <param name="m">Margen de ampliación.</param>
        public Caja Ampliar(double m) => new(MinX - m, MinY - m, MaxX + m, MaxY + m);

        /// <summary>Devuelve la caja desplazada un vector.</summary>
        /// <param name="d">Desplazamiento aplicado.</param>
        public Caja Mover(Punto2 d) => new(MinX + d.X, MinY + d.Y, MaxX + d.X, MaxY + d.Y);

        /// <summary>Indica si esta caja solapa con otra.</summary>
        /// <param name="o">Caja con la que se comprueba el solape.</param>
        public bool Toca(Caja o) => MinX < o.MaxX && o.MinX < MaxX && MinY < o.MaxY && o.MinY < MaxY;

        /// <summary>Superficie del solape con otra caja.</summary>
        /// <param name="o">Caja con la que se mide el solape.</param>
        public double Solape(Caja o) =>
            System.Math.Max(0, System.Math.Min(MaxX, o.MaxX) - System.Math.Max(MinX, o.MinX)) *
            System.Math.Max(0, System.Math.Min(MaxY, o.MaxY) - System.Math.Max(MinY, o.MinY));

        /// <summary>
        /// Indica si algún punto del segmento del a al b cae dentro de la caja.
        /// Método de slabs: segmento parametrizado con sus pendientes clipadas en
        /// la caja; si el rango que queda dentro es no vacío, el segmento la corta.
        /// </summary>
        public bool CortaSegmento(Punto2 a, Punto2 b)
        {
            // The segment is written as a + t(b - a), with t = 0 at a and t = 1 at b, and dx and
            // dy are how fast each coordinate changes with t.
            double dx = b.X - a.X, dy = b.Y - a.Y;
            // t0 and t1 bound the part of the segment that is inside every side checked so far.
            // Starting at 0 and 1 limits the test to the segment itself, not the infinite line
            // through it.
            double t0 = 0, t1 = 1;
            // Each index is one side: 0 is MinX, 1 is MaxX, 2 is MinY and 3 is MaxY. A point is
            // inside side i when p[i]·t ≤ q[i], where q[i] is how far a lies inside that side
            // (negative when a is outside).
            double[] p = [-dx, dx, -dy, dy];
            double[] q = [a.X - MinX, MaxX - a.X, a.Y - MinY, MaxY - a.Y];
            for (int i = 0; i < 4; i++)
            {
                // Below this threshold the segment is treated as parallel to the side, which also
                // avoids the division below. A segment with a equal to b falls here on all four
                // sides, and the method reduces to a point-in-box test that includes the edges.
                if (System.Math.Abs(p[i]) < 1e-15)
                {
                    // Pendiente nula: el segmento va paralelo a este lado. Si cae
                    // fuera de la caja no hay corte posible en este eje.
                    if (q[i] < 0) return false;
                }
                else
                {
                    // r is the t at which the segment crosses the line of this side.
                    double r = q[i] / p[i];
                    // A negative p means the segment enters through this side as t grows, so r can
                    // only raise the lower bound. An entry after the current exit t1 means the
                    // segment misses.
                    if (p[i] < 0)
                    {
                        if (r > t1) return false;
                        if (r > t0) t0 = r;
                    }
                    else
                    {
                        // A positive p means the segment leaves through this side, so r can only
                        // lower the upper bound. An exit before the current entry t0 means no part
                        // lies inside.
                        if (r < t0) return false;
                        if (r < t1) t1 = r;
                    }
                }
            }
            // Example: box 0..1 by 0..1 and segment (-1, 0.5) to (2, 0.5). MinX gives p = -3, q =
            // -1, r = 1/3, so t0 = 1/3. MaxX gives p = 3, q = 2, r = 2/3, so t1 = 2/3. The Y sides
            // have p = 0 and q = 0.5, so the result is true. Because the comparison includes
            // equality, a segment that only grazes an edge or corner counts as crossing, unlike
            // Toca.
            return t0 <= t1;
        }
    }
}
