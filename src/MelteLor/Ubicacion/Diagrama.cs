/*
 * Keeps one level's drawing primitives in paper millimetres, along with its warnings and text
 * settings, and derives both the list of map slots and the overall bounds from them. Mapas filters
 * the primitive list on every read and builds a new sorted list, so editing that result does not
 * change Primitivas. Limites gathers points for each kind of primitive and passes them to Caja.De.
 */
using System.Collections.Generic;
using System.Linq;

namespace MelteLor.Ubicacion;

/// <summary>
/// Lámina en planta de un nivel: curvas y textos sobre su propio mm de papel.
/// <see cref="Limites"/> calcula la caja que encierra sus propias primitivas.
/// </summary>
public sealed class Diagrama
{
    public List<Primitiva> Primitivas { get; } = new();
    /// Avisos registrados al construir este nivel.
    public List<string> Avisos { get; } = new();
    /// Altura del texto en mm de papel.
    public double AlturaTexto { get; set; }
    /// Contorno de la planta de este nivel.
    public Caja Contorno { get; set; }
    /// Los mapas que caen en este nivel, ordenados por su índice.
    public List<HuecoMapa> Mapas =>
        Primitivas.OfType<HuecoMapa>().OrderBy(c => c.Indice).ToList();
    public bool ConOsm { get; set; }
    public int RotulosCalles { get; set; }

    /// <summary>
    /// Lines add both endpoints, map slots add two opposite corners, and fills and regions add
    /// every vertex.
    /// </summary>
    public Caja Limites()
    {
        List<Point2D> todas = [];
        foreach (Primitiva p in Primitivas)
            switch (p)
            {
                case Linea l:
                    todas.Add(new Point2D(l.X1, l.Y1));
                    todas.Add(new Point2D(l.X2, l.Y2));
                    break;
                case HuecoMapa m:
                    todas.Add(new Point2D(m.X, m.Y));
                    todas.Add(new Point2D(m.X + m.Ancho, m.Y + m.Alto));
                    break;
                case Relleno r:
                    todas.AddRange(r.Puntos);
                    break;
                case Region reg:
                    foreach (IReadOnlyList<Point2D> lazo in reg.Lazos) todas.AddRange(lazo);
                    break;
                case Texto t:
                {
                    (double an, double al) = DiagramaLamina.MedirTexto(t.Contenido, t.Altura, t.Negrita);
                    todas.Add(new Point2D(t.X, t.Y));
                    todas.Add(new Point2D(t.X + an, t.Y + al));
                    break;
                }
                // A rotated text adds only its anchor point, so its measured extent is left out of
                // the bounds.
                case TextoGirado h:
                    todas.Add(new Point2D(h.CX, h.CY));
                    break;
            }
        return Caja.De(todas);
    }
}
