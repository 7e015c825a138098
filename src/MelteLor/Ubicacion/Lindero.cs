/*
 * Computes lot-boundary geometry from UTM points in metres and builds the vertex table shown to
 * the user. Limpiar drops repeated and nearly collinear vertices. Ordenar turns the polygon
 * clockwise and starts it at the northernmost vertex, keeping each supplied side length attached
 * to its own side. Cuadro pairs that order with AngulosInternos and NombreVertice to emit one row
 * per vertex. AreaConSigno drives orientation, the centroid and the angle sign, and UtmDesdeCentro
 * uses Centroide to place local metre offsets around a UTM centre; all methods are static and keep
 * no state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MelteLor.Topografia;

namespace MelteLor.Ubicacion;

/// <summary>Punto 2D (UTM, en metros).</summary>
public readonly record struct Point2D(double X, double Y);

/// <summary>Fila del cuadro de vértices: lado, longitud, ángulo interno y coordenadas.</summary>
public sealed record FilaVertice(
    string Vertice, string Lado, double Distancia, double AnguloInterno,
    double Este, double Norte);

/// <summary>
/// ═══════════════════════════════════════════════════════════════════════════
///  LINDERO — Polígono del lote.
/// ═══════════════════════════════════════════════════════════════════════════
///
///  Área, centroide, ángulos internos y cuadro de vértices del perímetro del
///  lote (UTM). Todo funciones puras.
///
///  CONVENCIÓN. Coordenadas planas UTM en METROS, Este (X) y Norte (Y). Los
///  nombres (A, B, …, Z, AA…) son derivados, calculados a demanda.
/// </summary>
public static class Lindero
{
    /// <summary>Área con signo por la fórmula de Gauss.</summary>
    public static double AreaConSigno(IReadOnlyList<Point2D> p)
    {
        // Fewer than three points enclose nothing, so the area is zero; a zero area also sends
        // Centroide to its averaging fallback.
        if (p.Count < 3)
            return 0;

        // Se resta el primer vértice: más estable numéricamente para
        // polígonos lejos del origen (coordenadas grandes).
        var xr = p[0].X;
        var yr = p[0].Y;
        double suma = 0;
        for (int i = 0; i < p.Count; i++)
        {
            Point2D a = p[i];
            Point2D b = p[(i + 1) % p.Count];
            // Each edge adds its cross term, and the modulo wraps the last vertex back to the
            // first; a positive total means counterclockwise. Example: the square
            // (0,0),(2,0),(2,2),(0,2) sums to 8, giving an area of 4.
            suma += (a.X - xr) * (b.Y - yr) - (b.X - xr) * (a.Y - yr);
        }

        return suma / 2.0;
    }

    public static double Area(IReadOnlyList<Point2D> p) => Math.Abs(AreaConSigno(p));

    public static Point2D Centroide(IReadOnlyList<Point2D> p)
    {
        double a = AreaConSigno(p);
        // Input with fewer than three points or zero area has no polygon centroid, so the vertex
        // mean is returned instead; an empty list makes Average throw.
        if (p.Count < 3 || Math.Abs(a) < 1e-9)
            return new Point2D(p.Average(v => v.X), p.Average(v => v.Y));

        // Se calcula referido al primer vértice por estabilidad.
        var xr = p[0].X;
        var yr = p[0].Y;
        double cx = 0, cy = 0;
        for (int i = 0; i < p.Count; i++)
        {
            double xa = p[i].X - xr, ya = p[i].Y - yr;
            double xb = p[(i + 1) % p.Count].X - xr, yb = p[(i + 1) % p.Count].Y - yr;
            double cruz = xa * yb - xb * ya;
            cx += (xa + xb) * cruz;
            cy += (ya + yb) * cruz;
        }
        // The sums are divided by six times the signed area, so orientation cancels out. For the
        // square above, cx = cy = 24 and a = 4, giving (1,1).
        return new Point2D(xr + cx / (6 * a), yr + cy / (6 * a));
    }

    /// <summary>Quita vértices duplicados (exportaciones suelen repetir el primero al cerrar).</summary>
    public static List<Point2D> Limpiar(IEnumerable<Point2D> puntos, double tolerancia = 1e-4)
    {
        List<Point2D> q = new();
        // A point is kept only if it lies farther than the tolerance from the last kept one, so a
        // run of repeats collapses to its first point.
        foreach (Point2D p in puntos)
            if (q.Count == 0 || Dist(q[^1], p) > tolerancia)
                q.Add(p);

        // A last point matching the first is the closing repeat and is dropped.
        if (q.Count > 1 && Dist(q[0], q[^1]) <= tolerancia)
            q.RemoveAt(q.Count - 1);

        // Vértices casi colineales no aportan nada al cuadro: se filtran.
        bool tocado = true;
        // Each pass removes at most one vertex and then restarts the scan; it stops when a pass
        // changes nothing or only three vertices remain.
        while (tocado && q.Count > 3)
        {
            tocado = false;
            for (int i = 0; i < q.Count; i++)
            {
                Point2D ant = q[(i - 1 + q.Count) % q.Count];
                Point2D act = q[i];
                Point2D sig = q[(i + 1) % q.Count];
                double cruz = (act.X - ant.X) * (sig.Y - act.Y) - (act.Y - ant.Y) * (sig.X - act.X);
                // The cross product divided by the longer edge equals the shorter edge times the
                // sine of the turn, so a vertex is dropped when that sideways deviation is within
                // the tolerance; a point where the outline doubles back also scores zero and is
                // removed.
                if (Math.Abs(cruz) <= tolerancia * Math.Max(Dist(ant, act), Dist(act, sig)))
                {
                    q.RemoveAt(i);
                    tocado = true;
                    break;
                }
            }
        }

        return q;
    }

    public static double Dist(Point2D a, Point2D b) =>
        Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>Letra de vértice del cuadro: 0→A … 25→Z, 26→AA, 27→AB …</summary>
    public static string NombreVertice(int i)
    {
        string s = "";
        i++;
        // Bijective base-26 numbering: after the increment, each step takes (i-1)%26 as the letter
        // and (i-1)/26 as the remaining value. Example: 27 becomes 28, which gives B and then 1,
        // which gives A, so the result is "AB".
        for (; i > 0; i = (i - 1) / 26)
        {
            int r = (i - 1) % 26;
            s = (char)('A' + r) + s;
        }
        return s;
    }

    // ─────────────────────── ORDEN CANÓNICO ───────────────────────

    /// <summary>
    /// Normaliza polígono y longitudes de lado ANTES de construir el cuadro.
    ///
    /// Garantías:
    ///  · Polígono en SENTIDO HORARIO (negativo por Gauss).
    ///  · El primer vértice es el más AL NORTE; ante empate, el más al OESTE.
    ///  · Las longitudes siguen el mismo orden y dirección; cada longitud k va del
    ///    vértice k al k+1.
    /// </summary>
    public static (List<Point2D> Vertices, List<double> Longitudes) Ordenar(
        IReadOnlyList<Point2D> v,
        IReadOnlyList<double>? longitudes = null)
    {
        int n = v.Count;

        // longitudes[k] corresponde al lado k→k+1 del polígono ORIGINAL. Si no se
        // entrega se deriva de la geometría; si no cuadra, se deriva en vez de
        // arrastrar un desalineo a lo largo del reordenado.
        var longDeOrigen = longitudes is not null && longitudes.Count == n
            ? longitudes.ToList()
            : Enumerable.Range(0, n).Select(k => Dist(v[k], v[(k + 1) % n])).ToList();

        var pts = v.ToList();
        if (AreaConSigno(pts) > 0)                                          // antihorario → horario
        {
            // El reversado es una bijección lado ↔ lado: el lado k del polígono
            // nuevo es el lado n-2-k antiguo, ahora recorrido en el otro sentido.
            // Misma longitud, dirección opuesta.
            var inv = new List<Point2D>(n);
            var longInv = new List<double>(n);
            for (int k = 0; k < n; k++)
            {
                inv.Add(pts[(n - 1) - k]);
                // The double modulo keeps the index non-negative; for n = 4, k = 3 gives -1, which
                // maps to old side 3, the closing side from the last vertex to the first.
                longInv.Add(longDeOrigen[(((n - 2) - k) % n + n) % n]);
            }
            pts = inv;
            longDeOrigen = longInv;
        }

        int idx = 0;
        // The northernmost vertex wins. Y values within 1e-6 count as equal, and then the smaller
        // X (the westernmost) wins; an exact tie keeps the earlier index.
        for (int i = 1; i < n; i++)
            if (pts[i].Y > pts[idx].Y + 1e-6
                || (Math.Abs(pts[i].Y - pts[idx].Y) <= 1e-6 && pts[i].X < pts[idx].X))
                idx = i;

        var verts = new List<Point2D>(n);
        var lados = new List<double>(n);
        for (int i = 0; i < n; i++)
        {
            // Rotating vertices and lengths by the same offset keeps length k on the side that
            // leaves vertex k.
            verts.Add(pts[(idx + i) % n]);
            lados.Add(longDeOrigen[(idx + i) % n]);                         // el lado que PARTE de este vértice
        }
        return (verts, lados);
    }

    // ─────────────────────── ÁNGULOS ───────────────────────

    /// <summary>
    /// Ángulo interno en cada vértice. Independiente de la orientación del
    /// polígono (se compensa por el signo del área).
    /// </summary>
    public static List<double> AngulosInternos(IReadOnlyList<Point2D> p)
    {
        int n = p.Count;
        // The sign flips the turn angle for clockwise input, so convex corners always come out
        // below 180 and reflex corners above 180.
        double signo = AreaConSigno(p) >= 0 ? 1 : -1;
        List<double> res = new(n);
        for (int i = 0; i < n; i++)
        {
            Point2D ant = p[(i - 1 + n) % n], c = p[i], sig = p[(i + 1) % n];
            double e1x = c.X - ant.X, e1y = c.Y - ant.Y;
            double e2x = sig.X - c.X, e2y = sig.Y - c.Y;
            double cruz = e1x * e2y - e1y * e2x;
            double dot = e1x * e2x + e1y * e2y;
            // Atan2 gives the signed turn from the incoming to the outgoing edge, in the range
            // -180 to 180, and the interior angle is 180 minus that turn. In the counterclockwise
            // square each turn is +90, so each interior angle is 90; a zero-length edge gives
            // Atan2(0,0) = 0 and therefore 180.
            double interno = 180 - signo * Math.Atan2(cruz, dot) * 180 / Math.PI;
            res.Add(interno);
        }
        return res;
    }

    // ─────────────────────── CUADRO ───────────────────────

    /// <summary>
    /// Construye el cuadro de vértices sobre el polígono normalizado por
    /// <see cref="Ordenar"/>: la fila i lleva el lado que va del vértice i al
    /// i+1 (cíclico), su longitud, el ángulo interno y las coordenadas.
    /// </summary>
    public static List<FilaVertice> Cuadro(IReadOnlyList<Point2D> verticesUtm, IReadOnlyList<double>? longitudes = null)
    {
        // Angles are computed on the reordered vertices, so each row's name, length, angle and
        // coordinates all refer to the same vertex.
        var (verts, long_) = Ordenar(verticesUtm, longitudes);
        var internos = AngulosInternos(verts);

        List<FilaVertice> filas = new();
        for (int i = 0; i < verts.Count; i++)
        {
            string v = NombreVertice(i);
            // On the last row the modulo closes the side back to A.
            string l = NombreVertice((i + 1) % verts.Count);
            filas.Add(new FilaVertice(v, v + "-" + l, long_[i], internos[i], verts[i].X, verts[i].Y));
        }
        return filas;
    }

    // ─────────────────────── FORMATO ───────────────────────

    public static string GradosMinutosSegundos(double grados)
    {
        double abs = Math.Abs(grados);
        int gr = (int)Math.Floor(abs);
        double minD = (abs - gr) * 60;
        int mi = (int)Math.Floor(minD);
        int se = Convert.ToInt32(Math.Round((minD - mi) * 60));
        // Rounding can produce 60 seconds, which carries into minutes and possibly degrees.
        // Example: 12.99999 gives 59 minutes and 59.964 seconds, which rounds to 60, so the output
        // is 13° 00' 00".
        if (se == 60) { se = 0; mi++; }
        if (mi == 60) { mi = 0; gr++; }
        // Only the sign comes from the input; every number is formatted from the absolute value.
        return (grados < 0 ? "-" : "") + gr.ToString(CultureInfo.InvariantCulture)
             + "° " + mi.ToString("00", CultureInfo.InvariantCulture)
             + "' " + se.ToString("00", CultureInfo.InvariantCulture) + "\"";
    }

    // ─────────────────────── UTM ───────────────────────

    /// <summary>
    /// Lleva desplazamientos locales (metros) a UTM: el centroide de los
    /// desplazamientos queda sobre el centro dado.
    /// </summary>
    public static List<Point2D> UtmDesdeCentro(
        MelteLor.Topografia.PuntoUtm centro, IReadOnlyList<Point2D> desplazamientos)
    {
        // Subtracting the centroid of the offsets and adding the centre puts that centroid exactly
        // on the given easting and northing.
        var c = Centroide(desplazamientos);
        return desplazamientos
            .Select(d => new Point2D(
                centro.Este + d.X - c.X, centro.Norte + d.Y - c.Y))
            .ToList();
    }
}
