/*
 * Builds the 3D preview scene of a joist slab from its already computed layout. It adds one
 * translucent box for the whole pour, one box per support that has a bottom depth, one box per
 * brick and one tube per bar. Every coordinate goes through ToPoint3D, which centres the plan on
 * the middle of the slab area and converts feet to metres, so all pieces share one origin. Bricks
 * and bar tubes are capped, so a very large slab still gives a bounded scene.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace MelteLor;

/// <summary>
/// Traduce un <see cref="SlabLayout"/> — el mismo modelo que tambien generan la planta en
/// pie y el detalle seccionado — a una <see cref="Visor3DEscena"/>. Las barras no se
/// vuelven a calcular: se reusan las posiciones y dobleces del layout, asi el 3D no
/// puede contradecir a las otras vistas.
///
/// El origen de la escena seria es la esquina del vaciado (x = span, y = travesaño,
/// z = 0); lo traducimos centrandola en el area y pasando de pies a metros.
/// </summary>
public static class Visor3DAligerado
{
    private const double PieAMetro = 0.3048;
    /// <summary>
    /// Only the first 800 bricks of the layout are drawn; the rest are dropped without notice.
    /// </summary>
    private const int MaxLadrillos = 800;
    /// <summary>
    /// Cap on bar tubes over all runs together; once it is reached, later runs add nothing.
    /// </summary>
    private const int MaxBarras = 1500;
    private const int PasosArco = 3;

    private static readonly Color ColorConcreto = Color.FromRgb(0x9A, 0xA3, 0xAE);
    private static readonly Color ColorLadrillo = Color.FromRgb(0xC8, 0x6B, 0x4A);
    private static readonly Color ColorPositivo = Color.FromRgb(0xF2, 0xA0, 0x2B);
    private static readonly Color ColorBaston = Color.FromRgb(0xF0, 0x5A, 0x6E);
    private static readonly Color ColorTemperatura = Color.FromRgb(0x86, 0xD9, 0x6A);

    public static Visor3DEscena Construir(SlabLayout layout)
    {
        var escena = new Visor3DEscena();
        var g = layout.Geometry;
        // Plan centre used by ToPoint3D; e.g. SpanMin 0 and SpanMax 20 give s0 = 10, so span 0
        // lands at -10 ft, that is -3.048 m.
        double s0 = (g.SpanMin + g.SpanMax) / 2.0;
        double c0 = (g.CrossMin + g.CrossMax) / 2.0;

        // -- Concreto: el vaciado completo, desde -espesor hasta z = 0. --
        escena.Cajas.Add(new Visor3DCaja
        {
            Min = ToPoint3D(g.SpanMin, g.CrossMin, -g.Thickness, s0, c0),
            Max = ToPoint3D(g.SpanMax, g.CrossMax, 0, s0, c0),
            Color = ColorConcreto,
            Opacidad = 0.18,
            Capa = Visor3DCapa.Concreto,
        });

        foreach (var support in g.Supports)
        {
            // Supports with no width or no bottom depth get no box.
            if (support.Width <= 1e-6 || support.BottomDepth is not { } depth) continue;
            // The box goes down to the lower of the support depth and the slab bottom, so it never
            // stops above the slab; e.g. thickness 0.66 and depth -1.5 give a bottom at -1.5.
            escena.Cajas.Add(new Visor3DCaja
            {
                Min = ToPoint3D(support.FaceBefore, g.CrossMin, System.Math.Min(depth, -g.Thickness), s0, c0),
                Max = ToPoint3D(support.FaceAfter, g.CrossMax, 0, s0, c0),
                Color = ColorConcreto, Opacidad = 0.12, Capa = Visor3DCapa.Apoyos,
            });
        }

        foreach (var ladrillo in layout.Bricks.Take(MaxLadrillos))
        {
            // Each brick is centred on its cross position, covers Start..End along the span and
            // rises BrickHeight from the slab bottom.
            escena.Cajas.Add(new Visor3DCaja
            {
                Min = ToPoint3D(ladrillo.Start, ladrillo.Cross - ladrillo.Width / 2,
                        -g.Thickness, s0, c0),
                Max = ToPoint3D(ladrillo.End, ladrillo.Cross + ladrillo.Width / 2,
                        -g.Thickness + layout.BrickHeight, s0, c0),
                Color = ColorLadrillo,
                Opacidad = 0.35,
                Capa = Visor3DCapa.Concreto,
            });
        }

        int tubos = 0;
        foreach (var run in layout.Runs)
        {
            // Temperature bars go on the Estribos layer, so they show and hide with that layer;
            // any role other than negative or temperature is drawn as positive.
            var (color, capa) = run.Role switch
            {
                SlabBarRole.Negative => (ColorBaston, Visor3DCapa.Barras),
                SlabBarRole.Temperature => (ColorTemperatura, Visor3DCapa.Estribos),
                _ => (ColorPositivo, Visor3DCapa.Barras),
            };
            // Radius is 0.6 of the bar diameter in metres, with a 0.007 m floor; e.g. a 0.05 ft
            // bar gives 0.05 × 0.3048 × 0.6 ≈ 0.0091 m.
            double radio = System.Math.Max(0.007, run.BarType.BarModelDiameter * PieAMetro * 0.6);
            // Hook points are computed once per run and reused for every bar in it, because the
            // per-bar offset enters only as the cross coordinate.
            bool hooked = run.AlongSpan && run.Hook is not null;
            var start = hooked && run.HookAtStart
                ? run.Hook!.Points(run.Start, run.Depth, -1, run.HookSense, PasosArco) : null;
            var end = hooked && run.HookAtEnd
                ? run.Hook!.Points(run.End, run.Depth, +1, run.HookSense, PasosArco) : null;

            // i and the shared tube counter advance together, so the cap holds across all runs.
            for (int i = 0; i < run.Count && tubos < MaxBarras; i++, tubos++)
            {
                double perp = run.Offset + i * run.Spacing;
                // In runs across the span the bar position becomes the span coordinate, and
                // Start..End run along the cross axis as a straight tube without hooks.
                if (!run.AlongSpan)
                {
                    escena.Tubos.Add(new Visor3DTubo
                    {
                        Puntos = new[]
                        {
                            ToPoint3D(perp, run.Start, run.Depth, s0, c0),
                            ToPoint3D(perp, run.End, run.Depth, s0, c0),
                        },
                        Radio = radio, Color = color, Capa = capa,
                    });
                    continue;
                }

                var puntos = new List<Point3D>();
                // Start hook points are added from last down to index 1, so the polyline reaches
                // the bar start from the hook side; index 0 of both hooks is skipped and the run's
                // own endpoints are added instead.
                if (start is not null)
                    for (int k = start.Count - 1; k >= 1; k--)
                        puntos.Add(ToPoint3D(start[k].Pos, perp, start[k].Depth, s0, c0));
                puntos.Add(ToPoint3D(run.Start, perp, run.Depth, s0, c0));
                puntos.Add(ToPoint3D(run.End, perp, run.Depth, s0, c0));
                if (end is not null)
                    for (int k = 1; k < end.Count; k++)
                        puntos.Add(ToPoint3D(end[k].Pos, perp, end[k].Depth, s0, c0));
                escena.Tubos.Add(new Visor3DTubo { Puntos = puntos, Radio = radio, Color = color, Capa = capa });
            }
        }
        return escena;
    }

    private static Point3D ToPoint3D(double span, double cross, double z, double s0, double c0) =>
        new((span - s0) * PieAMetro, (cross - c0) * PieAMetro, z * PieAMetro);
}
