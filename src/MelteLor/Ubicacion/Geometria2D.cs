/*
 * Provides plane geometry on Point2D values and Caja boxes for placing elements on a plan: segment
 * and polygon clipping, overlap tests between rotated boxes and polygons, polyline simplification,
 * and the edges of a road network. Segment clipping works in the parameter t along a-b. Dentro and
 * TramosDentroPoligono produce t intervals, Restar subtracts the removed ones from the kept one,
 * and Lerp turns the remaining t values back into points. Interseccion and DentroPoligono are
 * shared by the overlap tests and by the clipping. BordesVias builds offset edges and joint
 * chamfers, then trims them by sampling against a spatial grid and refining each cut with Afinar.
 * Every method is static and keeps no state between calls.
 */
using System.Collections.Generic;
using System.Linq;

namespace MelteLor.Ubicacion
{
    /// <summary>
    /// Recorte de segmentos y poligonos contra la caja del plano: pura geometria 2D.
    /// </summary>
    public static class Geometria2D
    {
        /// <summary>
        /// Recorte de Liang-Barsky: parametros t0&lt;t1 del tramo DENTRO de la caja,
        /// o null si el segmento no la cruza.
        /// </summary>
        public static (double t0, double t1)? Dentro(Point2D a, Point2D b, Caja c)
        {
            // The segment is a + t*(b-a) with t in [0,1]. Each Ret call tightens [t0,t1] against
            // one side of the box. For example, a=(0,0), b=(10,0) and a box spanning x 2..5 and y
            // -1..1 give t0=0.2 from the left side and t1=0.5 from the right side. The two y sides
            // have p=0 and are accepted because a lies between Y0 and Y1.
            double t0 = 0, t1 = 1;
            double dx = b.X - a.X, dy = b.Y - a.Y;
            bool ok =
                Ret(-dx, a.X - c.X0, ref t0, ref t1) &&
                Ret(dx, c.X1 - a.X, ref t0, ref t1) &&
                Ret(-dy, a.Y - c.Y0, ref t0, ref t1) &&
                Ret(dy, c.Y1 - a.Y, ref t0, ref t1);
            // A span of 1e-12 or less, such as a segment that only touches a corner, counts as not
            // crossing.
            return ok && t1 - t0 > 1e-12 ? (t0, t1) : null;
        }

        /// <summary>
        /// ¿Se tocan los dos rectangulos girados? Teorema del eje separador: los ejes
        /// son las normales de los lados de ambos rectangulos.
        /// </summary>
        public static bool Chocan(CajaGirada a, CajaGirada b)
        {
            var A = a.Esquinas;
            var B = b.Esquinas;
            // Both rectangles supply candidate axes, so at most eight projections are tested, and
            // the method returns at the first gap. The corners are read as a closed ring of four
            // points.
            var ejes = new[] { A, B };
            foreach (var ejesDe in ejes)
                for (int i = 0; i < 4; i++)
                {
                    // Normal del lado i de este rectangulo
                    double ex = ejesDe[(i + 1) % 4].X - ejesDe[i].X;
                    double ey = ejesDe[(i + 1) % 4].Y - ejesDe[i].Y;
                    // The normal is left unnormalized because only the order of the projections is
                    // compared, not their size.
                    double nx = -ey, ny = ex;
                    (double lo, double hi) Proyectar(Point2D[] pts)
                    {
                        double lo = double.MaxValue, hi = double.MinValue;
                        foreach (var p in pts)
                        {
                            double d = p.X * nx + p.Y * ny;
                            lo = System.Math.Min(lo, d); hi = System.Math.Max(hi, d);
                        }
                        return (lo, hi);
                    }
                    var (aLo, aHi) = Proyectar(A);
                    var (bLo, bHi) = Proyectar(B);
                    // Intervals that only touch (aHi == bLo) do not separate, so rectangles that
                    // share an edge count as touching.
                    if (aHi < bLo || bHi < aLo) return false; // eje separador
                }
            return true;
        }

        /// <summary>
        /// The box becomes a rotated box with the same centre and size and an angle of 0, so it can
        /// be passed to Chocan.
        /// </summary>
        public static CajaGirada ComoGirada(Caja c) => new CajaGirada(c.Centro, c.Ancho, c.Alto, 0);

        /// <summary>
        /// Un rectangulo girado choca un poligono cuando alguna de sus esquinas cae
        /// adentro, hay algun vertice del poligono adentro del rectangulo, o sus
        /// lados se cruzan. Cubre los tres casos: solo esquinas adentro, solo
        /// vertices adentro, y nada adentro con los lados cruzandose.
        /// </summary>
        public static bool TocaPoligono(CajaGirada r, IReadOnlyList<Point2D> poli)
        {
            // The checks run from cheapest to costliest and return at the first hit. The
            // edge-crossing loop only runs when neither shape has a vertex inside the other.
            var corners = r.Esquinas;
            if (corners.Any(p => DentroPoligono(p, poli))) return true;
            if (poli.Any(p => DentroPoligono(p, corners))) return true;
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < poli.Count; j++)
                    if (Interseccion(corners[i], corners[(i + 1) % 4], poli[j], poli[(j + 1) % poli.Count],
                                     out _, out _)) return true;
            return false;
        }

        /// <summary>
        /// This is one Liang-Barsky step for the inequality p*t &lt;= q. When p&lt;0 the boundary
        /// is an entry and can only raise t0. When p&gt;0 it is an exit and can only lower t1. It
        /// returns false once t0 would pass t1.
        /// </summary>
        private static bool Ret(double p, double q, ref double t0, ref double t1)
        {
            // For a segment parallel to this side, the result depends only on whether the segment
            // lies on the inner side (q >= 0). The limits stay unchanged.
            if (System.Math.Abs(p) < 1e-15) return q >= 0;
            double t = q / p;
            if (p < 0)
            {
                if (t > t1) return false;
                if (t > t0) t0 = t;
            }
            else
            {
                if (t < t0) return false;
                if (t < t1) t1 = t;
            }
            return true;
        }

        /// <summary>Punto a lo largo del segmento a-b en el parametro t (0 en a, 1 en b).</summary>
        public static Point2D Lerp(Point2D a, Point2D b, double t) => new Point2D(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);

        /// <summary>
        /// El segmento a-b menos lo que cae dentro de la caja y de cada obstaculo.
        /// Devuelve los pedazos que quedan, como tramos que se pueden usar.
        /// </summary>
        public static List<(Point2D a, Point2D b)> Recortar(Point2D a, Point2D b, Caja marco, IReadOnlyList<Caja>? obstaculos = null,
            IReadOnlyList<Point2D>? evitar = null)
        {
            var res = new List<(Point2D, Point2D)>();
            var entra = Dentro(a, b, marco);
            // A segment that never enters the frame yields an empty list. Obstacles and the
            // polygon are only looked at after this check.
            if (entra == null) return res;

            var quitar = new List<(double, double)>();
            if (obstaculos != null)
                foreach (var o in obstaculos)
                    if (Dentro(a, b, o) is var (t0, t1)) quitar.Add((t0, t1));
            // Fewer than three points cannot enclose an area, so such a polygon is ignored.
            if (evitar != null && evitar.Count >= 3)
                quitar.AddRange(TramosDentroPoligono(a, b, evitar));

            // Box intervals and polygon intervals may overlap each other. Restar sorts them and
            // merges the overlaps.
            var utiles = Restar(entra.Value.t0, entra.Value.t1, quitar);
            double largo = Lindero.Dist(a, b);
            foreach (var (t0, t1) in utiles)
                if ((t1 - t0) * largo > 1e-6) res.Add((Lerp(a, b, t0), Lerp(a, b, t1)));
            return res;
        }

        /// <summary>
        /// El intervalo [desde, hasta] menos los intervalos de quitar: devuelve los
        /// pedazos que quedan libres, en orden.
        /// </summary>
        private static List<(double t0, double t1)> Restar(double desde, double hasta, List<(double t0, double t1)> quitar)
        {
            var libres = new List<(double, double)>();
            double actual = desde;
            // The cuts are sorted by start, and actual marks the end of what has been consumed so
            // far. For [0,1] minus (0.2,0.4) and (0.3,0.6), the gap (0,0.2) is added and actual
            // moves to 0.4, then to 0.6. The tail (0.6,1) is added at the end.
            foreach (var (q0, q1) in quitar.OrderBy(q => q.t0))
            {
                // A cut that ends before the current position, or one fully swallowed by an
                // earlier cut, changes nothing.
                if (q1 <= actual) continue;
                if (q0 >= hasta) break;
                if (q0 > actual) libres.Add((actual, System.Math.Min(q0, hasta)));
                actual = System.Math.Max(actual, q1);
                if (actual >= hasta) break;
            }
            if (actual < hasta) libres.Add((actual, hasta));
            return libres;
        }

        /// <summary>
        /// Interseccion de dos segmentos: devuelve el parametro t (sobre a-b) y el
        /// parametro u (sobre c-d). Si son paralelos devuelve false.
        /// </summary>
        public static bool Interseccion(Point2D a, Point2D b, Point2D c, Point2D d, out double t, out double u)
        {
            double ux = b.X - a.X, uy = b.Y - a.Y;
            double vx = d.X - c.X, vy = d.Y - c.Y;
            // den is the cross product of the two directions. The formulas below solve a + t*(b-a)
            // = c + u*(d-c) by Cramer's rule.
            double den = ux * vy - uy * vx;
            t = u = 0;
            // Parallel and collinear segments both return false here, even when collinear segments
            // overlap. In that case t and u stay at 0.
            if (System.Math.Abs(den) < 1e-15) return false;
            t = ((c.X - a.X) * vy - (c.Y - a.Y) * vx) / den;
            u = ((c.X - a.X) * uy - (c.Y - a.Y) * ux) / den;
            // True only when the crossing lies on both segments, ends included. When false, t and
            // u still hold the parameters of the lines' crossing.
            return t >= 0 && t <= 1 && u >= 0 && u <= 1;
        }

        /// <summary>Test de paridad de rayos: esta el punto p dentro del poligono.</summary>
        public static bool DentroPoligono(Point2D p, IReadOnlyList<Point2D> poli)
        {
            bool dentro = false;
            // j trails i by one, so the pair (poli[j], poli[i]) walks every edge, including the
            // closing edge from the last vertex to the first.
            for (int i = 0, j = poli.Count - 1; i < poli.Count; j = i++)
            {
                var a = poli[i]; var b = poli[j];
                // The first test ensures a.Y differs from b.Y, and && skips the division when it
                // fails, so the division never divides by zero. The second test checks whether the
                // edge crosses the horizontal ray from p towards +x.
                if (((a.Y > p.Y) != (b.Y > p.Y)) &&
                    (p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X))
                    dentro = !dentro;
            }
            return dentro;
        }

        /// <summary>
        /// Tramos del segmento a-b que caen dentro del poligono evitar, en orden a lo
        /// largo de a-b. Recorre los vertices del poligono como pares (vertice,
        /// siguiente).
        /// </summary>
        public static List<(double t0, double t1)> TramosDentroPoligono(Point2D a, Point2D b,
            IReadOnlyList<Point2D> poli)
        {
            // 0 and 1 bound the segment. Each edge crossing adds a cut, so the sorted values split
            // a-b into pieces that each lie wholly inside or wholly outside the polygon.
            var ts = new List<double> { 0, 1 };
            for (int i = 0; i < poli.Count; i++)
            {
                var p = poli[i]; var q = poli[(i + 1) % poli.Count];
                if (Interseccion(a, b, p, q, out double t, out _)) ts.Add(t);
            }
            ts.Sort();
            var tramos = new List<(double, double)>();
            // Punto medio de cada pedazo: queda fijo, no depende del sentido en que
            // siguen los vertices del poligono.
            for (int i = 0; i < ts.Count - 1; i++)
            {
                // Repeated cuts, such as a crossing exactly through a vertex that both adjacent
                // edges report, would make a zero-length piece, so such pieces are skipped.
                if (ts[i + 1] - ts[i] < 1e-12) continue;
                if (DentroPoligono(Lerp(a, b, (ts[i] + ts[i + 1]) / 2), poli))
                    tramos.Add((ts[i], ts[i + 1]));
            }
            return tramos;
        }

        /// <summary>
        /// Recorta un poligono contra un rectangulo. Algoritmo de Sutherland-Hodgman:
        /// recorre cada lado del rectangulo y corta el poligono por la linea que forma.
        /// </summary>
        public static List<Point2D> RecortarPoligono(IReadOnlyList<Point2D> poli, Caja c)
        {
            // Each of the four passes reads the previous pass's output. Once a pass leaves
            // nothing, the polygon is fully outside the box and the loop stops.
            var salida = poli.ToList();
            foreach (int lado in new[] { 0, 1, 2, 3 })
            {
                var entrada = salida; salida = new List<Point2D>();
                if (entrada.Count == 0) break;
                for (int i = 0; i < entrada.Count; i++)
                {
                    var actual = entrada[i];
                    var anterior = entrada[(i - 1 + entrada.Count) % entrada.Count];
                    bool adentroA = Adentro(actual);
                    bool adentroB = Adentro(anterior);
                    if (adentroA)
                    {
                        // An edge that enters the half-plane contributes its crossing point and
                        // then its end vertex. An edge that leaves contributes only the crossing
                        // point. An edge lying wholly outside contributes nothing.
                        if (!adentroB) salida.Add(Cortar(anterior, actual));
                        salida.Add(actual);
                    }
                    else if (adentroB)
                        salida.Add(Cortar(anterior, actual));
                }

                // Adentro para el lado de la caja: 0 izq, 1 der, 2 abajo, 3 arriba.
                bool Adentro(Point2D p) => lado switch
                {
                    0 => p.X >= c.X0,
                    1 => p.X <= c.X1,
                    2 => p.Y >= c.Y0,
                    _ => p.Y <= c.Y1,
                };
                // Cortar is only called when exactly one end is inside, so the two ends lie on
                // opposite sides of the line and the divisor cannot be zero.
                Point2D Cortar(Point2D a2, Point2D b2)
                {
                    double t = lado switch
                    {
                        0 => (c.X0 - a2.X) / (b2.X - a2.X),
                        1 => (c.X1 - a2.X) / (b2.X - a2.X),
                        2 => (c.Y0 - a2.Y) / (b2.Y - a2.Y),
                        _ => (c.Y1 - a2.Y) / (b2.Y - a2.Y),
                    };
                    return Lerp(a2, b2, t);
                }
            }
            return salida;
        }

        /// <summary>
        /// Simplifica una polilinea con Ramer-Douglas-Peucker: borra todo punto
        /// cuya distancia al segmento del medio sea menor que tol.
        /// </summary>
        public static List<Point2D> Simplificar(IReadOnlyList<Point2D> pts, double tol)
        {
            // Two or fewer points have nothing to drop, so a copy is returned.
            if (pts.Count <= 2) return pts.ToList();
            var marcar = new bool[pts.Count];
            marcar[0] = marcar[^1] = true;
            // An explicit stack replaces recursion. Each popped range keeps its farthest interior
            // point only if that point lies more than tol from the chord i0-i1, and then both
            // halves are pushed.
            var pila = new Stack<(int, int)>();
            pila.Push((0, pts.Count - 1));
            while (pila.Count > 0)
            {
                var (i0, i1) = pila.Pop();
                double mayor = -1; int en = -1;
                for (int i = i0 + 1; i < i1; i++)
                {
                    double d = DistanciaSegmento(pts[i], pts[i0], pts[i1]);
                    if (d > mayor) { mayor = d; en = i; }
                }
                if (en >= 0 && mayor > tol)
                {
                    marcar[en] = true;
                    pila.Push((i0, en)); pila.Push((en, i1));
                }
            }
            // The marked points are returned in their original order. The first and last points
            // are always kept.
            return pts.Where((_, i) => marcar[i]).ToList();
        }

        public static double DistanciaSegmento(Point2D p, Point2D a, Point2D b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double len2 = dx * dx + dy * dy;
            // The projection of p onto the line is clamped to [0,1], so the nearest point is an
            // endpoint when p lies beyond the segment. A degenerate segment measures the distance
            // to a.
            double t = len2 < 1e-18 ? 0 : System.Math.Max(0, System.Math.Min(1,
                ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2));
            return Lindero.Dist(p, new Point2D(a.X + t * dx, a.Y + t * dy));
        }

        /// <summary>
        /// Bordes de las vias: cada tramo aporta sus dos bordes paralelos, los nodos
        /// donde se juntan dos tramos se cierran con un codo, y de todo eso se quita
        /// lo que cae dentro de otra via.
        /// </summary>
        public static List<(Point2D h1, Point2D h2)> BordesVias(
            IReadOnlyList<(IReadOnlyList<Point2D> pts, double ancho)> vias, double paso = 0.5)
        {
            var tramos = new List<RoadSegment>();
            foreach (var (pts, ancho) in vias)
                for (int i = 0; i < pts.Count - 1; i++)
                {
                    double l = Lindero.Dist(pts[i], pts[i + 1]);
                    // Zero-length pieces are skipped so the unit direction never divides by zero.
                    if (l < 1e-6) continue;
                    tramos.Add(new RoadSegment(pts[i], pts[i + 1], ancho / 2,
                        new Point2D((pts[i + 1].X - pts[i].X) / l, (pts[i + 1].Y - pts[i].Y) / l), l));
                }
            if (tramos.Count == 0) return new List<(Point2D, Point2D)>();

            // Grilla con el ancho maximo de mitad de via, para que un punto consultar
            // solo mire los tramos que hay cerca y no todos. Sin esto el codo toca cada
            // punto del segmento contra cada tramo y se vuelve cuadratico.
            double celda = System.Math.Max(5.0, tramos.Max(t => t.Medio) * 2 + 2);
            var grilla = new Dictionary<(int, int), List<int>>();
            for (int i = 0; i < tramos.Count; i++)
            {
                var t = tramos[i];
                // Each segment is registered in every cell its box spans, after Inflar(t.Medio).
                // IsNearRoad therefore only reads the single cell that holds the point.
                var c = Caja.De(new[] { t.Start, t.End }).Inflar(t.Medio);
                for (int x = (int)System.Math.Floor(c.X0 / celda); x <= (int)System.Math.Floor(c.X1 / celda); x++)
                    for (int y = (int)System.Math.Floor(c.Y0 / celda); y <= (int)System.Math.Floor(c.Y1 / celda); y++)
                    {
                        if (!grilla.TryGetValue((x, y), out var lst)) grilla[(x, y)] = lst = new List<int>();
                        lst.Add(i);
                    }
            }
            // A point counts as inside a segment when its projection lies strictly between the two
            // ends and its perpendicular distance is below Medio. The ends are excluded, so the
            // test covers a strip with no end caps.
            bool IsNearRoad(Point2D p)
            {
                var clave = ((int)System.Math.Floor(p.X / celda), (int)System.Math.Floor(p.Y / celda));
                if (!grilla.TryGetValue(clave, out var idx)) return false;
                foreach (int i in idx)
                {
                    var t = tramos[i];
                    double ux = p.X - t.Start.X, uy = p.Y - t.Start.Y;
                    double largo = ux * t.Direction.X + uy * t.Direction.Y;
                    if (largo < 1e-9 || largo > t.Largo - 1e-9) continue;
                    // Salvo una tolerancia muy chica: un punto justo en el borde de la
                    // via no cuenta como dentro.
                    if (System.Math.Abs(ux * t.Direction.Y - uy * t.Direction.X) < t.Medio - 1e-4) return true;
                }
                return false;
            }

            // Every segment contributes a left edge and a right edge, each offset by Medio along
            // the unit normal.
            var segs = new List<(Point2D a, Point2D b)>();
            foreach (var t in tramos)
            {
                var perp = new Point2D(-t.Direction.Y, t.Direction.X);
                foreach (int lado in new[] { 1, -1 })
                {
                    segs.Add((
                        new Point2D(t.Start.X + lado * perp.X * t.Medio, t.Start.Y + lado * perp.Y * t.Medio),
                        new Point2D(t.End.X + lado * perp.X * t.Medio, t.End.Y + lado * perp.Y * t.Medio)));
                }
            }

            // Los tramos que comparten un nodo se conectan en su codo.
            var inicios = new Dictionary<(long, long), List<(RoadSegment t, bool comoA)>>();
            foreach (var t in tramos)
            {
                foreach (var (p, comoA) in new[] { (t.Start, true), (t.End, false) })
                {
                    // Ends are grouped by their rounded coordinates. Only groups with exactly two
                    // ends get a joint. Free ends and nodes shared by three or more segments get
                    // none.
                    if (!inicios.TryGetValue(CellKey(p), out var l)) inicios[CellKey(p)] = l = new List<(RoadSegment, bool)>();
                    l.Add((t, comoA));
                }
            }

            // The returned direction always points away from the shared node: an end stored as A
            // already does, and an end stored as B is reversed.
            Point2D Dir((RoadSegment t, bool comoA) x) => x.comoA ? x.t.Direction : new Point2D(-x.t.Direction.X, -x.t.Direction.Y);

            foreach (var grupo in inicios.Values.Where(l => l.Count == 2))
            {
                Point2D d1 = Dir(grupo[0]), d2 = Dir(grupo[1]);
                var nodo = grupo[0].comoA ? grupo[0].t.Start : grupo[0].t.End;
                (Point2D puntoIzq, Point2D puntoDer) Corte(Point2D dir, double medio) =>
                    // Normal a la izquierda y a la derecha de la direccion: cada borde
                    // recibe el corte en su lado.
                    (new Point2D(nodo.X - dir.Y * medio, nodo.Y + dir.X * medio),
                     new Point2D(nodo.X + dir.Y * medio, nodo.Y - dir.X * medio));
                var (i1, d1p) = Corte(d1, grupo[0].t.Medio);
                var (i2, d2p) = Corte(d2, grupo[1].t.Medio);
                // Each chamfer joins the left offset of one segment to the right offset of the
                // other. For d1=(1,0) and d2=(0,1) at the origin, one chamfer runs (0,m)-(m,0) and
                // the other runs (0,-m)-(-m,0). Any part inside a road is removed by the sampling
                // below.
                segs.Add((i1, d2p)); segs.Add((d1p, i2));
            }

            var piezas = new List<(Point2D a, Point2D b)>();
            foreach (var (a, b) in segs)
            {
                double largo = Lindero.Dist(a, b);
                if (largo < 1e-4) continue;
                // Muestreo a lo largo del borde: true donde el punto cae dentro de una via.
                int n = System.Math.Max(2, (int)System.Math.Ceiling(largo / paso));
                // The number of samples is n = max(2, ceil(largo/paso)). For largo 3 and paso 0.5,
                // n=6 and seven points are tested at t = 0, 1/6, …, 1.
                var tapado = new bool[n + 1];
                for (int k = 0; k <= n; k++) tapado[k] = IsNearRoad(Lerp(a, b, (double)k / n));
                int desde = -1;
                for (int k = 0; k <= n; k++)
                {
                    if (!tapado[k] && desde < 0) desde = k;
                    // desde marks the first free sample of a run. The run closes at the last
                    // sample or when the next one is covered. The && only evaluates tapado[k+1]
                    // when k < n.
                    if (desde >= 0 && (k == n || tapado[k + 1]))
                    {
                        // Las puntas de cada pedazo libre se afinan por biseccion.
                        double t0 = desde == 0 ? 0 : Afinar(a, b, (double)(desde - 1) / n, (double)desde / n, IsNearRoad);
                        // Each end is refined between a covered sample and the adjacent free one.
                        // A run that touches t=0 or t=1 keeps that end as it is.
                        double t1 = k == n ? 1 : Afinar(a, b, (double)(k + 1) / n, (double)k / n, IsNearRoad);
                        // Free pieces of 0.05 or less are dropped.
                        if ((t1 - t0) * largo > 0.05) piezas.Add((Lerp(a, b, t0), Lerp(a, b, t1)));
                        desde = -1;
                    }
                }
            }
            return piezas;

            // Llave de redondeo para agrupar puntos que coinciden en la punta del
            // borde, a milimetros de distancia.
            static (long, long) CellKey(Point2D p) => ((long)System.Math.Round(p.X * 1000), (long)System.Math.Round(p.Y * 1000));
        }

        /// <summary>
        /// Biseccion sobre a-b entre tDentro (punto tapado) y tFuera (punto libre):
        /// devuelve el parametro libre mas cercano al limite.
        /// </summary>
        private static double Afinar(Point2D a, Point2D b, double tDentro, double tFuera, System.Func<Point2D, bool> tapado)
        {
            // Fourteen halvings shrink the bracket to 1/16384 of its width. Returning tFuera keeps
            // the endpoint on the free side of the boundary.
            for (int i = 0; i < 14; i++)
            {
                double m = (tDentro + tFuera) / 2;
                if (tapado(Lerp(a, b, m))) tDentro = m;
                else tFuera = m;
            }
            return tFuera;
        }

        /// <summary>Un tramo de via: segmento, mitad del ancho, direccion unitaria y largo.</summary>
        private readonly record struct RoadSegment(Point2D Start, Point2D End, double Medio, Point2D Direction, double Largo);
    }
}
