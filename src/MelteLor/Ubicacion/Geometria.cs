/*
 * Caja is an axis-aligned box stored as minimum and maximum coordinates, and everything else about
 * it (size, centre, corners, containment, overlap, inflation, bounds) is derived from those.
 * CajaGirada instead keeps a centre, size and angle, and computes its corners by rotating
 * half-size offsets.
 */
using System;
using System.Collections.Generic;

namespace MelteLor.Ubicacion
{
    // ---------------------------------------------------------------------
    // Estructuras de geometria 2D independientes de Revit.
    // ---------------------------------------------------------------------

    /// <summary>Caja axial-alineada.</summary>
    public readonly record struct Caja(double X0, double Y0, double X1, double Y1)
    {
        /// <summary>
        /// Width and height are non-negative only while X0 &lt;= X1 and Y0 &lt;= Y1, which De
        /// keeps.
        /// </summary>
        public double Ancho => X1 - X0;
        public double Alto => Y1 - Y0;
        public Point2D Centro => new Point2D((X0 + X1) / 2, (Y0 + Y1) / 2);

        /// <summary>True si el punto cae dentro de la caja, con
        /// margen de cortesia `tol`.</summary>
        public bool Contiene(Point2D p, double tol = 0) =>
            p.X >= X0 - tol && p.X <= X1 + tol &&
            p.Y >= Y0 - tol && p.Y <= Y1 + tol;

        /// <summary>True si dos cajas se solapan (tocarse solo en un
        /// borde no cuenta).</summary>
        public bool Toca(Caja o) => X0 < o.X1 && o.X0 < X1 && Y0 < o.Y1 && o.Y0 < Y1;

        /// <summary>Expande la caja `d` en cada direccion.</summary>
        public Caja Inflar(double d) => new Caja(X0 - d, Y0 - d, X1 + d, Y1 + d);

        public static Caja De(IEnumerable<Point2D> pts)
        {
            // The starting values are inverted extremes, so the first point replaces all four.
            double x0 = double.MaxValue, y0 = double.MaxValue,
                x1 = double.MinValue, y1 = double.MinValue;
            foreach (var p in pts)
            {
                x0 = Math.Min(x0, p.X);
                y0 = Math.Min(y0, p.Y);
                x1 = Math.Max(x1, p.X);
                y1 = Math.Max(y1, p.Y);
            }
            // With no points x0 stays at MaxValue above x1, so the result is a zero box at the
            // origin. A single point gives a zero-size box at that point.
            return x0 > x1 ? new Caja(0, 0, 0, 0) : new Caja(x0, y0, x1, y1);
        }

        /// <summary>
        /// The order is counterclockwise when y points up, starting at the minimum corner.
        /// </summary>
        public Point2D[] Esquinas => new[]
        {
            new Point2D(X0, Y0), new Point2D(X1, Y0),
            new Point2D(X1, Y1), new Point2D(X0, Y1)
        };
    }

    /// <summary>Caja girada `Angulo` radianes alrededor de su centro.</summary>
    public readonly record struct CajaGirada(Point2D Centro, double Ancho, double Alto, double Angulo)
    {
        public Point2D[] Esquinas
        {
            get
            {
                double c = Math.Cos(Angulo), s = Math.Sin(Angulo);
                // The half sizes are the corner offsets from the centre before rotation.
                double hx = Ancho / 2, hy = Alto / 2;
                Point2D o = Centro;
                Point2D[] pts = new[]
                {
                    R(-hx, -hy, c, s, o), R(hx, -hy, c, s, o),
                    R(hx, hy, c, s, o), R(-hx, hy, c, s, o)
                };
                return pts;
            }
        }

        /// <summary>
        /// Rotates the offset (x, y) by the angle, then moves it to o. With angle π/2 (c=0, s=1),
        /// the offset (hx, -hy) becomes (o.X+hy, o.Y+hx).
        /// </summary>
        private static Point2D R(double x, double y, double c, double s, Point2D o) =>
            new Point2D(o.X + x * c - y * s, o.Y + x * s + y * c);
    }
}
