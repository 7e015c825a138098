/*
 * Draws one pipe-symbol glyph centred on a projected point, aligned with the pipe direction and
 * scaled by a size unit. Strokes are appended to lineas and filled dots to rellenos. The method
 * returns how far the glyph extends along the pipe on each side of its centre, or 0 for glyphs
 * that are drawn across the pipe or as a dot.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelteLor.Isometrico
{
    public static partial class GlifosIso
    {
        public static double Simbolo(TipoSimbolo tipo, Punto2 c, Punto2 t, double mm, List<(Punto2, Punto2)> lineas, List<RellenoIso> rellenos)
        {
            // Local u runs along t and v along t turned a quarter-turn anticlockwise, both
            // multiplied by mm. The returned extent matches the drawn half-length only when t has
            // length 1.
            var normal = new Punto2(-t.Y, t.X);

            Punto2 ToPlane(double u, double v) => c + t * (u * mm) + normal * (v * mm);

            void Segment(double u0, double v0, double u1, double v1)
            {
                lineas.Add((ToPlane(u0, v0), ToPlane(u1, v1)));
            }

            void Polyline((double, double)[] p)
            {
                for (int k = 0; k + 1 < p.Length; k++)
                {
                    Segment(p[k].Item1, p[k].Item2, p[k + 1].Item1, p[k + 1].Item2);
                }
            }

            void Circle(double cu, double cv, double r, int segmentos = 16)
            {
                for (int k = 0; k < segmentos; k++)
                {
                    double a0 = 2 * Math.PI * k / segmentos, a1 = 2 * Math.PI * (k + 1) / segmentos;
                    Segment(cu + r * Math.Cos(a0), cv + r * Math.Sin(a0), cu + r * Math.Cos(a1), cv + r * Math.Sin(a1));
                }
            }

            // Two triangles meet at the centre, spanning ±1.6 along the pipe and ±1 across it.
            // This is why the valve cases return 1.6 × mm.
            void Bowtie()
            {
                (double, double)[] g = {(-1.6, -1.0), (1.6, 1.0), (1.6, -1.0), (-1.6, 1.0), (-1.6, -1.0)};
                Polyline(g);
            }

            Punto2 AxisPoint(double u, double v) => c + new Punto2(u * mm, v * mm);

            switch (tipo)
            {
                case TipoSimbolo.Compuerta:
                    Bowtie();
                    return 1.6 * mm;
                case TipoSimbolo.Check:
                    Bowtie();
                    Segment(0, -1.5, 0, 1.5);
                    return 1.6 * mm;
                case TipoSimbolo.Esferica:
                    Bowtie();
                    rellenos.Add(new RellenoIso(c, 0.45 * mm));
                    return 1.6 * mm;
                case TipoSimbolo.Flotador:
                    Bowtie();
                    Segment(0, 0, 0, 1.3);
                    // The stem ends at v = 1.3, and the ball is centred at 1.85 with radius 0.55,
                    // so the bottom of the ball (1.85 − 0.55) touches the stem.
                    Circle(0, 1.85, 0.55, 12);
                    return 1.6 * mm;
                case TipoSimbolo.Registro:
                    Circle(0, 0, 1.2, 16);
                    Segment(-0.85, -0.85, 0.85, 0.85);
                    Segment(-0.85, 0.85, 0.85, -0.85);
                    return 1.2 * mm;
                case TipoSimbolo.Trampa:
                {
                    // The trap is a U shape: down the left side, along the lower half-circle of
                    // radius 0.9 centred at (0, -0.6), sweeping from π to 2π, and up the right
                    // side.
                    var curva = new List<(double, double)> { (-0.9, 0.0), (-0.9, -0.6) };
                    for (int k = 0; k <= 12; k++)
                    {
                        double ang = Math.PI + Math.PI * k / 12.0;
                        curva.Add((0.9 * Math.Cos(ang), -0.6 + 0.9 * Math.Sin(ang)));
                    }
                    curva.Add((0.9, 0.0));
                    Polyline(curva.ToArray());
                    return 0.9 * mm;
                }
                case TipoSimbolo.Medidor:
                {
                    Polyline(new[] { (-1.5, -1.0), (1.5, -1.0), (1.5, 1.0), (-1.5, 1.0), (-1.5, -1.0) });
                    // The M-shaped glyph uses AxisPoint, which ignores t, so it stays upright on
                    // the sheet whatever the pipe direction.
                    var letra = new[] { AxisPoint(-0.5, -0.5), AxisPoint(-0.5, 0.5), AxisPoint(0, 0), AxisPoint(0.5, 0.5), AxisPoint(0.5, -0.5) };
                    for (int k = 0; k + 1 < letra.Length; k++)
                    {
                        lineas.Add((letra[k], letra[k + 1]));
                    }
                    return 1.5 * mm;
                }
                case TipoSimbolo.UnionUniversal:
                    Segment(-0.45, -1, -0.45, 1);
                    Segment(0.45, -1, 0.45, 1);
                    return 0;
                case TipoSimbolo.Reduccion:
                    // The outline is wide (±1) at u = -1 and narrow (±0.5) at u = +1, so it tapers
                    // toward +t.
                    Polyline(new[] { (-1.0, -1.0), (1.0, -0.5), (1.0, 0.5), (-1.0, 1.0), (-1.0, -1.0) });
                    return 1.0 * mm;
                case TipoSimbolo.Tapon:
                    Segment(0, -1.2, 0, 1.2);
                    Segment(0.45, -1.2, 0.45, 1.2);
                    return 0;
                case TipoSimbolo.Tee:
                    // A tee is drawn only as a filled dot and returns 0.
                    rellenos.Add(new RellenoIso(c, 0.6 * mm));
                    return 0;
                case TipoSimbolo.Desconocido:
                    Polyline(new[] { (-1.2, -0.7), (1.2, -0.7), (1.2, 0.7), (-1.2, 0.7), (-1.2, -0.7) });
                    return 1.2 * mm;
                default:
                    return 0;
            }
        }
    }
}
