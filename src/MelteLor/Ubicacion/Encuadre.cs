/*
 * Holds the framing of a tiled map view. PixelVisible maps metre offsets from the view centre to
 * view pixels, with x growing east and y growing downward, so north is subtracted. With 2 metres
 * per pixel in an 800×600 view, 100 m east and 50 m north land at (450, 275).
 */
using System.Collections.Generic;

namespace MelteLor.Ubicacion;

/// <summary>
/// Encuadre de un mapa en mosaico: centro geográfico y zoom, origen UTM y
/// tamaño en píxeles de la vista, escala en metros por píxel, posición en el
/// lienzo y los tiles que lo cubren.
/// </summary>
public sealed class Encuadre
{
    public int Zoom { get; init; }

    public double Latitud { get; init; }

    public double Longitud { get; init; }

    public double X0 { get; init; }

    public double Y0 { get; init; }

    public double AnchoPx { get; init; }

    public double AltoPx { get; init; }

    /// <summary>
    /// Every offset in PixelVisible is divided by this value, so a zero scale makes every position
    /// infinite.
    /// </summary>
    public double MetrosPorPixel { get; init; }

    public int OrigenX { get; init; }

    public int OrigenY { get; init; }

    public int LienzoAncho { get; init; }

    public int LienzoAlto { get; init; }

    /// <summary>
    /// Píxel de la vista para un desplazamiento en metros desde el centro
    /// (Este hacia la derecha, Norte hacia arriba).
    /// </summary>
    public (double, double) PixelVisible(double dEste, double dNorte) =>
        (AnchoPx / 2 + dEste / MetrosPorPixel, AltoPx / 2 - dNorte / MetrosPorPixel);

    /// <summary>Tiles del mosaico que cubren el encuadre.</summary>
    public List<(int, int)> Tiles { get; } = new();
}
