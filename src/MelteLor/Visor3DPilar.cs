/*
 * Builds the 3D preview of a column from its geometry and from the bar placements and stirrup runs
 * already computed. It adds a translucent prism or box for the concrete, one vertical tube per bar
 * and one closed loop per stirrup. ToPoint3D subtracts the base elevation and converts feet to
 * metres, so the scene starts at z = 0. Concrete and bars are always added; stirrups only when
 * their diameter and the inner dimensions leave room for them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace MelteLor;

/// <summary>
/// El traductor de un pilar a una <see cref="Visor3DEscena"/>. Recibe lo que la vista
/// ya calculó — las barras y los estribos — y lo ubica sobre la geometría del pilar,
/// con la base del pilar en z = 0 y las medidas pasadas de pies a metros. Como las
/// vigas, reusa lo que la muestra ya calculó, así el 3D no puede contradecir a la planta.
/// </summary>
public static class Visor3DPilar
{
    private const double PieAMetro = 0.3048;
    private const int MaxEstribos = 600;
    private static readonly Color ColorConcreto = Color.FromRgb(0x9A, 0xA3, 0xAE);
    private static readonly Color ColorBarra = Color.FromRgb(0xF2, 0xA0, 0x2B);
    private static readonly Color ColorEstribo = Color.FromRgb(0x86, 0xD9, 0x6A);

    public static Visor3DEscena Construir(
        ColumnGeometry geometry,
        IReadOnlyList<BarPlacement> placements, IReadOnlyList<StirrupRun> runs,
        double cover, double stirrupDiameter, double lap)
    {
        var escena = new Visor3DEscena();
        double baseZ = geometry.BaseElevation;
        double halfW = geometry.Width / 2, halfD = geometry.Depth / 2;

        // Concreto: circular, un prisma de la sección; rectangular, una caja.
        if (geometry.IsCircular)
        {
            // Circle points are scaled to metres here, because the 2D contour does not pass
            // through ToPoint3D; the extrusion height is the column height in metres.
            escena.Prismas.Add(new Visor3DPrisma
            {
                Contorno = CircleEnCm(geometry.Radius).Select(p => new Point(p.xCm * PieAMetro, p.yCm * PieAMetro)).ToList(),
                ZMin = 0, ZMax = (geometry.TopElevation - baseZ) * PieAMetro,
                Color = ColorConcreto, Opacidad = 0.22, Capa = Visor3DCapa.Concreto,
            });
        }
        else
        {
            escena.Cajas.Add(new Visor3DCaja
            {
                Min = ToPoint3D(-halfW, -halfD, geometry.BaseElevation, baseZ),
                Max = ToPoint3D(halfW, halfD, geometry.TopElevation, baseZ),
                Color = ColorConcreto, Opacidad = 0.22, Capa = Visor3DCapa.Concreto,
            });
        }

        // Las barras llegan hasta el tope más el empalme.
        double topZ = geometry.TopElevation + lap;
        // Each bar is a straight two-point tube at its U, V plan position; the radius is 0.6 of
        // the diameter in metres, at least 0.009 m.
        foreach (var bar in placements)
            escena.Tubos.Add(new Visor3DTubo
            {
                Puntos = new[] { ToPoint3D(bar.U, bar.V, geometry.BaseElevation, baseZ), ToPoint3D(bar.U, bar.V, topZ, baseZ) },
                Radio = System.Math.Max(0.009, bar.BarType.BarModelDiameter * PieAMetro * 0.6),
                Color = ColorBarra, Capa = Visor3DCapa.Barras,
            });

        // A zero or negative stirrup diameter ends the build here, keeping the concrete and bars
        // already added.
        if (stirrupDiameter <= 0) return escena;
        // Rectangular: un rectángulo cerrado por estribo. Circular: un anillo por estribo
        // sobre el radio del eje del estribo.
        double halfWidth = halfW - cover - stirrupDiameter / 2;
        // Half sizes are measured to the stirrup axis; e.g. width 1.0 ft, cover 0.125 and diameter
        // 0.03125 give 0.5 - 0.125 - 0.015625 = 0.359375. This check uses Width and Depth for
        // circular columns too.
        double halfDepth = halfD - cover - stirrupDiameter / 2;
        if (halfWidth <= 0 || halfDepth <= 0) return escena;

        double radio = System.Math.Max(0.006, stirrupDiameter * PieAMetro * 0.6);
        // For circular columns the ring is built once and reused at every height, each point going
        // through ToPoint3D like the rectangle corners.
        var ring = geometry.IsCircular
            ? CircleEnCm(RebarGenerationService.CircularTieAxisRadius(geometry, cover, stirrupDiameter))
            : null;

        // The counter is shared across runs and caps the total at 600 stirrups; once it is
        // reached, later runs add none.
        int stirrups = 0;
        foreach (var run in runs)
            for (int i = 0; i < run.Count && stirrups < MaxEstribos; i++, stirrups++)
            {
                // Heights are in the same elevation frame as BaseElevation and are shifted later
                // by ToPoint3D; e.g. start 10.5 and spacing 0.5 put the fourth stirrup at 12.0.
                double z = run.StartElevation + i * run.Spacing;
                escena.Tubos.Add(new Visor3DTubo
                {
                    Puntos = ring is not null
                        ? ring.Select(p => ToPoint3D(p.xCm, p.yCm, z, baseZ)).ToArray()
                        : new[]
                        {
                            ToPoint3D(-halfWidth, -halfDepth, z, baseZ), ToPoint3D(halfWidth, -halfDepth, z, baseZ),
                            ToPoint3D(halfWidth, halfDepth, z, baseZ), ToPoint3D(-halfWidth, halfDepth, z, baseZ),
                        },
                    Cerrado = true, Radio = radio, Color = ColorEstribo, Capa = Visor3DCapa.Estribos,
                });
            }

        return escena;
    }

    /// <summary>Un círculo centrado en el origen, en 48 puntos.</summary>
    private static IReadOnlyList<(double xCm, double yCm)> CircleEnCm(double radiusCm)
    {
        // Points run counterclockwise from angle 0, at (r, 0), in 7.5° steps, in the units of the
        // given radius. The first point is not repeated at the end, because closure comes from
        // Cerrado or the implicit polygon close.
        const int segmentos = 48;
        var puntos = new List<(double, double)>(segmentos);
        for (int i = 0; i < segmentos; i++)
        {
            double a = 2 * System.Math.PI * i / segmentos;
            puntos.Add((radiusCm * System.Math.Cos(a), radiusCm * System.Math.Sin(a)));
        }
        return puntos;
    }

    /// <summary>A posición en metros, con la base del pilar en z = 0.</summary>
    private static Point3D ToPoint3D(double x, double y, double z, double baseZ) =>
        new(x * PieAMetro, y * PieAMetro, (z - baseZ) * PieAMetro);
}
