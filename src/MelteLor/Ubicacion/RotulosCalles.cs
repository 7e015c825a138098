/*
 * Places one label per street name on a sheet. Pieces are merged by trimmed, upper-cased name, and
 * groups are handled by highest rank, then by total axis length. For each group, the axes are
 * simplified, clipped to a frame shrunk by 1.5 and cut into straight stretches at least as long as
 * the label. Stretches are tried longest first, at five positions along each. A position is
 * accepted when its rotated box stays inside the frame and clears occupied boxes, obstacles and
 * polygon edges. The caller's `ocupados` list grows with every placed label, so groups placed
 * earlier claim space first. A group with no fitting spot gets no label.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelteLor.Ubicacion;

/// <summary>
/// Trozo(s) de vía con su nombre y su rango.
/// </summary>
public sealed record CalleConNombre(
    string Nombre,
    int Rango,
    IReadOnlyList<IReadOnlyList<Point2D>> Ejes);

/// <summary>
/// Rótulo de vía: su texto, dónde fue y cómo.
/// </summary>
public sealed record RotuloColocado(
    string Texto,
    Point2D Centro,
    double AnguloGrados,
    double Ancho,
    double Alto);

/// <summary>
/// El nombre de las vías.
///
/// Un nombre por <b>grupo</b>, no uno por tramo. Todo lo que comparte nombre
/// se <b>fusiona</b> en un solo grupo de ejes, y ese grupo se rotula una sola
/// vez, en el tramo más largo donde el letrero quepa libre.
/// </summary>
public static class RotulosCalles
{
    /// <summary>Coloca el nombre de cada vía, una sola vez, donde le quepa.</summary>
    /// <param name="calles">Los trozos, con su nombre. Pueden ser muchísimos;
    /// los de un mismo nombre se funden antes de escribir.</param>
    /// <param name="marco">Planta útil de la lámina: dentro de ella y nada más.</param>
    /// <param name="altura">Altura de texto de entrega.</param>
    /// <param name="obstaculos">Lo ya puesto (rótulos y cuadro).</param>
    public static List<RotuloColocado> Colocar(
        IReadOnlyList<CalleConNombre> calles,
        Caja marco,
        double altura,
        IReadOnlyList<Caja> obstaculos,
        // Polígonos a evitar, además de los rectángulos: el rótulo no puede tocar
        // sus aristas.
        IReadOnlyList<IReadOnlyList<Point2D>> poligonosEvitar,
        List<CajaGirada> ocupados
    )
    {
        // El marco se reduce antes del `Contiene`: solo cambia la franja donde
        // se admite que caigan las esquinas del rótulo, no el tamaño del letrero.
        Caja interior = marco.Inflar(-1.5);

        var colocados = new List<RotuloColocado>();
        // The key trims and upper-cases, so "Calle A " and "calle a" merge, and names that are
        // blank after trimming are dropped. A group's rank is the highest of its pieces, and ties
        // go to the larger summed axis length.
        foreach ((string Nombre, int Rango, var ejes) in calles
                     .GroupBy(static c => c.Nombre.Trim().ToUpperInvariant())
                     .Where(static g => g.Key.Length > 0)
                     .Select(static g => (
                         Nombre: g.Key,
                         Rango: g.Max(static c => c.Rango),
                         // CONCATENAR y no reemplazar: si el grupo trae varios
                         // trozos, el letrero puede ir en cualquiera de ellos.
                         Ejes: g.SelectMany(static c => c.Ejes).ToList()))
                     .OrderByDescending(static g => g.Rango)
                     .ThenByDescending(static g => g.Ejes.Sum(Largo)))
        {
            string texto = Nombre;
            // The box is the measured text plus one text height of margin, and 1.5 heights tall:
            // text height 2 with a measured line of 20 gives a 22 by 3 box.
            double ancho = DiagramaLamina.AnchoLinea(texto, altura, false) + altura;
            double alto = altura * 1.5;

            // Los candidatos vienen de TODOS los ejes del grupo, no de uno
            // porque sí. Cota de simplificación 0,3 * altura.
            var candidatos = new List<(Point2D A, Point2D B, double Largo)>();
            foreach (var eje in ejes)
            {
                // A tolerance of 0.3 times the text height merges near-collinear vertices into
                // longer straight segments. Each segment is then clipped to the shrunk frame, and
                // only pieces at least the label width are kept.
                var puntos = Geometria2D.Simplificar(eje, altura * 0.3);
                for (int i = 0; i < puntos.Count - 1; i++)
                {
                    foreach (var tramo in Geometria2D.Recortar(puntos[i], puntos[i + 1], interior))
                    {
                        double d = Lindero.Dist(tramo.a, tramo.b);
                        if (d >= ancho)
                            candidatos.Add((tramo.a, tramo.b, d));
                    }
                }
            }

            RotuloColocado? colocado = null;
            // EL TRAMO MÁS LARGO, NO EL PRIMERO.
            foreach (var (A, B, largoTramo) in candidatos.OrderByDescending(static t => t.Largo))
            {
                double angulo = Math.Atan2(B.Y - A.Y, B.X - A.X);
                // This normalizes the angle to (-90°, 90°], so the text never reads upside down: a
                // segment pointing at 135° becomes -45°.
                if (angulo > Math.PI / 2 + 1e-9) angulo -= Math.PI;
                else if (angulo <= -Math.PI / 2 + 1e-9) angulo += Math.PI;

                // El centro se prueba a lo largo del tramo: primero la mitad y
                // luego posiciones hacia un extremo y el otro.
                double f = ancho / 2 / largoTramo;
                // `f` is half the label width as a fraction of the stretch, and positions closer
                // than `f` to an end are skipped. A 22-wide label on a 44-long stretch gives f =
                // 0.5, so only t = 0.5 remains.
                foreach (double t in new[] { 0.50, 0.35, 0.65, 0.20, 0.80 })
                {
                    var rot = new CandidateLabel();
                    if (t < f || t > 1 - f) continue;   // se saldría por el extremo
                    Point2D centro = Geometria2D.Lerp(A, B, t);
                    rot.caja = new CajaGirada(centro, ancho, alto, angulo);
                    // Dentro del marco, y nunca sobre la leyenda, sobre otro
                    // rótulo ni sobre las aristas de un polígono a evitar.
                    if (rot.caja.Esquinas.All(p => interior.Contiene(p, 0))
                        && !ocupados.Any(rot.CollidesWithRotated)
                        && !obstaculos.Any(rot.CollidesWithBox)
                        && !poligonosEvitar.Any(rot.TouchesPolygon))
                    {
                        // The stored angle is the segment angle in degrees with its sign flipped,
                        // so -45° is stored as 45.
                        colocado = new RotuloColocado(texto, centro, -angulo * 180 / Math.PI, ancho, alto);
                        // Recording the box here makes later groups, and the caller afterwards,
                        // treat this spot as taken.
                        ocupados.Add(rot.caja);
                        break;
                    }
                }
                // The first position that passes on the longest stretch wins, and shorter
                // stretches are not tried.
                if (colocado != null)
                    break;
            }
            if (colocado != null)
                colocados.Add(colocado);
        }
        return colocados;
    }

    /// <summary>
    /// Longitud de una polilínea = la de sus tramos sumados.
    /// </summary>
    private static double Largo(IReadOnlyList<Point2D> c)
    {
        double l = 0;
        // A polyline with zero or one point has length 0.
        for (int i = 0; i < c.Count - 1; i++) l += Lindero.Dist(c[i], c[i + 1]);
        return l;
    }

    /// <summary>
    /// El candidato de un tramo: su caja girada y las pruebas de choque.
    /// </summary>
    private sealed class CandidateLabel
    {
        /// <summary>
        /// This is assigned before any collision test runs.
        /// </summary>
        public CajaGirada caja;

        public bool CollidesWithRotated(CajaGirada otro) => Geometria2D.Chocan(otro, caja);

        // Las cajas alineadas se comparan como cajas giradas.
        public bool CollidesWithBox(Caja otra) => Geometria2D.Chocan(Geometria2D.ComoGirada(otra), caja);

        /// <summary>
        /// Lists with fewer than three points are not treated as polygons and never block a label.
        /// </summary>
        public bool TouchesPolygon(IReadOnlyList<Point2D> poligono) => poligono.Count >= 3
            && Geometria2D.TocaPoligono(caja, poligono);
    }
}
