/*
 * Lays brick cells over each wall region and trims them to the region's outline and openings. The
 * result records the cut pieces, the undersized leftovers, the net area and the course count.
 * Resolver feeds every region into one shared ResultadoAparejo, and Asentar does the work for each
 * region. The other methods are the geometry helpers it depends on: cleaning the polygon, taking
 * the signed area and bounding box, clipping to a rectangle and subtracting one rectangle from
 * another. Boxes are (minS, minZ, maxS, maxZ) tuples, where S is Point2D.Along and Z is
 * Point2D.Up.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelteLor.Albanileria
{
    /// <summary>
    /// Distribución de ladrillos en la hoja de un muro.
    /// </summary>
    public static class AparejoSolver
    {
        /// <summary>
        /// Absolute tolerance in wall units, shared by every comparison below, so that edges that
        /// touch or nearly meet count as equal.
        /// </summary>
        private const double Tol = 1e-6;

        public static ResultadoAparejo Resolver(IEnumerable<RegionMuro> regiones, OpcionesAparejo op)
        {
            // Only the face length and the height are checked here. Joints, bond, origins and
            // minimum sizes are used exactly as passed.
            if (op.LargoCara <= 0 || op.Alto <= 0) throw new ArgumentException(Resources.Messages.MedidaLadrilloInvalida());
            var res = new ResultadoAparejo();
            // Every region adds to the same result, so AreaNeta, Piezas and Omitidas build up
            // across regions.
            foreach (var reg in regiones) Asentar(reg, op, res);
            return res;
        }

        // ----------------------------------------------------------------
        private static void Asentar(RegionMuro region, OpcionesAparejo op, ResultadoAparejo res)
        {
            // A region is skipped without any output when its cleaned outline has fewer than three
            // vertices or almost no area.
            var cont = Limpiar(region.Contorno);
            if (cont.Count < 3) return;
            double area = Math.Abs(Area(cont));
            if (area < Tol) return;

            // Huecos del muro; se descartan los que no forman polígono.
            var huecos = region.Huecos.Select(Limpiar)
                                      .Where(h => h.Count >= 3)
                                      .Select(Caja)
                                      .ToList();
            // Holes have already been reduced to their bounding boxes. Each box's overlap is its
            // box clipped to the outline. Overlapping boxes are added up separately, and the
            // result is floored at zero below.
            double solapado = 0;
            foreach (var ho in huecos)
            {
                var hr = RecortarConRect(cont, ho);
                if (hr.Count >= 3) solapado += Math.Abs(Area(hr));
            }
            res.AreaNeta += Math.Max(0, area - solapado);

            var box = Caja(cont);
            double s0 = box.Item1, z0 = box.Item2, s1 = box.Item3, z1 = box.Item4;

            double PasoS = op.LargoCara + op.JuntaVertical;
            double PasoZ = op.Alto + op.JuntaHorizontal;

            // Arranque de la primera hilada y su paridad respecto al origen.
            int hilada = 0;
            // With no OrigenZ, the first course sits one bed joint above the bottom of the
            // outline.
            double zIni = z0 + op.JuntaHorizontal;
            int desfase = 0;
            if (op.OrigenZ.HasValue)
            {
                // n is the smallest whole step count that puts zIni at or below z0. For example,
                // OrigenZ 1.0, z0 0.2 and PasoZ 0.075 give 10.67, so n is 11 and zIni is 0.175.
                // The 1e-9 keeps an exact multiple from rounding up one step too far.
                int n = (int)Math.Ceiling((op.OrigenZ.Value - z0) / PasoZ - 1e-9);
                zIni = op.OrigenZ.Value - n * PasoZ;
                // Storing -n makes the course that passes through OrigenZ an even course, so the
                // bond pattern stays locked to the origin and not to each region's bottom edge.
                desfase = -n;
            }
            // The same step-back is applied along S, so that sIni lands at or before s0 on the
            // grid that passes through OrigenS.
            double sIni = op.OrigenS.HasValue
                ? op.OrigenS.Value - Math.Ceiling((op.OrigenS.Value - s0) / PasoS - 1e-9) * PasoS
                : s0;

            // Courses stop once the height left above zc is less than AltoMinimo. The course
            // counter also advances on iterations that are skipped with continue.
            for (double zc = zIni; zc < z1 - op.AltoMinimo; zc += PasoZ, hilada++)
            {
                double zt = Math.Min(zc + op.Alto, z1);
                double zb = Math.Max(zc, z0);
                if (zt - zb < Tol) continue;

                // Las hiladas impares se desplazan según la traba.
                double traba = ((hilada + desfase) % 2 + 2) % 2 == 1 ? -PasoS * op.Traba : 0;
                double sFila = sIni + traba;
                // Moves the row start back one step if it lands right of s0, so the first cell
                // covers the left edge of the box.
                if (sFila > s0 + Tol) sFila -= PasoS;

                for (double sc = sFila; sc < s1 - Tol; sc += PasoS)
                {
                    double sa = Math.Max(sc, s0);
                    double sb = Math.Min(sc + op.LargoCara, s1);
                    if (sb - sa < Tol) continue;

                    // The cell is the unclipped brick rectangle cut down to the box. Clipping it
                    // against the outline trims it to non-rectangular shapes along sloped edges.
                    var celda = RecortarConRect(cont, (sa, zb, sb, zt));
                    celda = Limpiar(celda);
                    if (celda.Count < 3 || Math.Abs(Area(celda)) < Tol) continue;

                    // Se restan los huecos de la celda.
                    var trozos = new List<List<Point2D>> { celda };
                    foreach (var hueco in huecos)
                    {
                        var quedan = new List<List<Point2D>>();
                        foreach (var trozo in trozos)
                        {
                            var caja = Caja(trozo);
                            // Pieces whose bounding box only touches the hole, within Tol, are
                            // kept unchanged.
                            if (!Solapan(caja, hueco))
                            {
                                quedan.Add(trozo);
                            }
                            else if (EsRectangulo(trozo))
                            {
                                // A rectangular piece is split exactly into the parts of it that
                                // lie outside the hole box.
                                foreach (var resto in RestarRect(caja, hueco))
                                    quedan.Add(Rectangulo(resto));
                            }
                            else
                            {
                                // A non-rectangular piece is never split. It is dropped whole if
                                // the centre of its bounding box lies strictly inside the hole,
                                // and kept whole otherwise.
                                var centro = Centro(trozo);
                                if (!(centro.Along > hueco.Item1) || !(centro.Along < hueco.Item3)
                                    || !(centro.Up > hueco.Item2) || !(centro.Up < hueco.Item4))
                                    quedan.Add(trozo);
                            }
                        }
                        trozos = quedan;
                    }

                    foreach (var trozo in trozos)
                    {
                        var bt = Caja(trozo);
                        double ps0 = bt.Item1, pz0 = bt.Item2, ps1 = bt.Item3, pz1 = bt.Item4;
                        double largo = ps1 - ps0;
                        double alto = pz1 - pz0;
                        // Size is tested on the bounding box, so a thin sliver still counts if its
                        // box is large enough.
                        if (largo < op.LargoMinimo - Tol || alto < op.AltoMinimo - Tol)
                        {
                            res.Omitidas++;
                            continue;
                        }
                        bool rect = EsRectangulo(trozo);
                        // A full brick is a rectangle within 0.003 of the face length and the
                        // height in both directions.
                        bool entero = rect && Math.Abs(largo - op.LargoCara) < 0.003 && Math.Abs(alto - op.Alto) < 0.003;
                        res.Piezas.Add(new PiezaLadrillo
                        {
                            Poligono = rect ? Rectangulo((ps0, pz0, ps1, pz1)) : trozo,
                            Entero = entero,
                            Rectangular = rect,
                            StartS = ps0,
                            StartZ = pz0,
                            Largo = largo,
                            Alto = alto,
                            Area = Math.Abs(Area(trozo)),
                            Hilada = hilada,
                            CeldaS0 = sc,
                            CeldaZ0 = zc
                        });
                    }
                }
            }
            // This is the number of course iterations for this region. Across several regions the
            // largest one is kept, not the sum.
            res.Hiladas = Math.Max(res.Hiladas, hilada);
        }

        /// <summary>
        /// Shoelace formula, positive when the vertices run counter-clockwise with Along as x and
        /// Up as y. The unit square listed counter-clockwise gives 1, and listed clockwise gives
        /// -1.
        /// </summary>
        public static double Area(IList<Point2D> p)
        {
            double a = 0;
            for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
                a += p[j].Along * p[i].Up - p[i].Along * p[j].Up;
            return a / 2;
        }

        public static (double, double, double, double) Caja(IList<Point2D> p)
        {
            // LINQ Min and Max throw on an empty list, so callers pass polygons with at least
            // three vertices.
            return (p.Min(q => q.Along), p.Min(q => q.Up), p.Max(q => q.Along), p.Max(q => q.Up));
        }

        private static Point2D Centro(IList<Point2D> p)
        {
            var c = Caja(p);
            return new Point2D((c.Item1 + c.Item3) / 2, (c.Item2 + c.Item4) / 2);
        }

        private static bool Solapan((double, double, double, double) a, (double, double, double, double) b)
        {
            // Strict overlap with Tol on each side, so boxes that share an edge do not overlap.
            return a.Item1 < b.Item3 - Tol && a.Item3 > b.Item1 + Tol
                && a.Item2 < b.Item4 - Tol && a.Item4 > b.Item2 + Tol;
        }

        private static List<Point2D> Rectangulo((double, double, double, double) r)
        {
            return new List<Point2D>
            {
                new Point2D(r.Item1, r.Item2),
                new Point2D(r.Item3, r.Item2),
                new Point2D(r.Item3, r.Item4),
                new Point2D(r.Item1, r.Item4)
            };
        }

        public static bool EsRectangulo(IList<Point2D> p)
        {
            var c = Caja(p);
            double areaCaja = (c.Item3 - c.Item1) * (c.Item4 - c.Item2);
            if (areaCaja < Tol) return false;
            // The polygon must fill its bounding box to within 0.01 percent of the box area, and
            // every vertex must lie on one of the box's edges.
            if (Math.Abs(Math.Abs(Area(p)) - areaCaja) > areaCaja * 0.0001 + 1e-9) return false;
            foreach (var v in p)
            {
                if (Math.Abs(v.Along - c.Item1) > Tol && Math.Abs(v.Along - c.Item3) > Tol
                    && Math.Abs(v.Up - c.Item2) > Tol && Math.Abs(v.Up - c.Item4) > Tol)
                    return false;
            }
            return true;
        }

        // Partes de la caja a que quedan fuera de la caja b (abajo, arriba, izquierda, derecha).
        private static IEnumerable<(double, double, double, double)> RestarRect(
            (double, double, double, double) a, (double, double, double, double) b)
        {
            double sa = Math.Max(a.Item1, b.Item1);
            double sb = Math.Min(a.Item3, b.Item3);
            double za = Math.Max(a.Item2, b.Item2);
            double zb = Math.Min(a.Item4, b.Item4);
            // The bottom and top strips take the full width of a. The side strips cover only the z
            // band the boxes share, so the parts never overlap. For a=(0,0,10,10) and
            // b=(4,4,6,12), the result is (0,0,10,4), (0,4,4,10) and (6,4,10,10).
            if (za > a.Item2 + Tol) yield return (a.Item1, a.Item2, a.Item3, za);
            if (zb < a.Item4 - Tol) yield return (a.Item1, zb, a.Item3, a.Item4);
            if (sa > a.Item1 + Tol) yield return (a.Item1, za, sa, zb);
            if (sb < a.Item3 - Tol) yield return (sb, za, a.Item3, zb);
        }

        public static List<Point2D> RecortarConRect(IList<Point2D> poligono, (double, double, double, double) r)
        {
            // Sutherland–Hodgman clipping against the four sides in turn. Points within Tol
            // outside a side still count as inside. The result can be empty or degenerate, so
            // callers clean it and check it.
            var p = RecortarLado(poligono.ToList(), q => q.Along >= r.Item1 - Tol, (a, b) => Interseccion(a, b, r.Item1, true));
            p = RecortarLado(p, q => q.Along <= r.Item3 + Tol, (a, b) => Interseccion(a, b, r.Item3, true));
            p = RecortarLado(p, q => q.Up >= r.Item2 - Tol, (a, b) => Interseccion(a, b, r.Item2, false));
            p = RecortarLado(p, q => q.Up <= r.Item4 + Tol, (a, b) => Interseccion(a, b, r.Item4, false));
            return p;
        }

        private static List<Point2D> RecortarLado(List<Point2D> poligono, Func<Point2D, bool> dentro, Func<Point2D, Point2D, Point2D> cortar)
        {
            var salida = new List<Point2D>();
            if (poligono.Count == 0) return salida;
            var previo = poligono[poligono.Count - 1];
            foreach (var actual in poligono)
            {
                bool actDentro = dentro(actual);
                bool prevDentro = dentro(previo);
                if (actDentro)
                {
                    // When an edge enters the half-plane, the crossing point is emitted before the
                    // inside vertex.
                    if (!prevDentro) salida.Add(cortar(previo, actual));
                    salida.Add(actual);
                }
                else if (prevDentro)
                {
                    // When an edge leaves the half-plane, only the crossing point is kept.
                    salida.Add(cortar(previo, actual));
                }
                previo = actual;
            }
            return salida;
        }

        private static Point2D Interseccion(Point2D a, Point2D b, double valor, bool enS)
        {
            if (enS)
            {
                double ds = b.Along - a.Along;
                // If the edge is parallel to the clip line, t falls back to 0, and the crossing
                // keeps a's other coordinate.
                double ts = Math.Abs(ds) < 1e-12 ? 0 : (valor - a.Along) / ds;
                return new Point2D(valor, a.Up + ts * (b.Up - a.Up));
            }
            double dz = b.Up - a.Up;
            double tz = Math.Abs(dz) < 1e-12 ? 0 : (valor - a.Up) / dz;
            return new Point2D(a.Along + tz * (b.Along - a.Along), valor);
        }

        public static List<Point2D> Limpiar(IList<Point2D> p)
        {
            var c = new List<Point2D>();
            foreach (var v in p)
            {
                // Removes consecutive points within Tol of each other, and then a closing point
                // that repeats the first one.
                if (c.Count == 0 || Distancia(c[c.Count - 1], v) > Tol) c.Add(v);
            }
            if (c.Count > 1 && Distancia(c[0], c[c.Count - 1]) <= Tol) c.RemoveAt(c.Count - 1);

            // Se quitan los vértices colineales.
            bool cambio = true;
            while (cambio && c.Count >= 3)
            {
                cambio = false;
                for (int i = 0; i < c.Count; i++)
                {
                    var ant = c[(i - 1 + c.Count) % c.Count];
                    var act = c[i];
                    var sig = c[(i + 1) % c.Count];
                    // cruz is twice the area of the triangle formed by the vertex and its two
                    // neighbours. A vertex that lies on a straight run, or on a spike that doubles
                    // back, comes out near zero.
                    double cruz = (act.Along - ant.Along) * (sig.Up - ant.Up) - (act.Up - ant.Up) * (sig.Along - ant.Along);
                    double d = Distancia(ant, sig);
                    if (Math.Abs(cruz) <= 1e-9 * Math.Max(1, d))
                    {
                        // Only one vertex is removed before the scan starts again, because the
                        // removal changes the neighbours of the vertices next to it.
                        c.RemoveAt(i);
                        cambio = true;
                        break;
                    }
                }
            }
            return c;
        }

        private static double Distancia(Point2D a, Point2D b)
        {
            return Math.Sqrt((a.Along - b.Along) * (a.Along - b.Along) + (a.Up - b.Up) * (a.Up - b.Up));
        }
    }
}
