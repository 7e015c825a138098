/*
 * Builds the 3D preview of a beam chain: one concrete box per span, a box per interior support, a
 * tube per longitudinal bar and a closed rectangle per stirrup. Concrete and supports come from
 * the chain, bar paths and stirrup stations come from the layout, and the definition only fills in
 * diameters that a bar lacks. Coordinates are not centred; station, across and up are each
 * converted from feet to metres, with across measured from the beam axis.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Annotations;

namespace MelteLor;

/// <summary>
/// Traduce un tramo/cadena de viga — el mismo modelo que ya generan la elevación en
/// pie y el detalle seccionado — a una <see cref="Visor3DEscena"/>. Las barras no se
/// vuelven a repartir: se reusan los trazos y ganchos del <see cref="BeamLayout"/>
/// y los colores de <see cref="BarRoleStyle"/>, asi el 3D no puede contradecir a las
/// otras vistas.
///
/// Las direcciones locales de la viga se llaman <i>eje largo</i>,
/// <i>eje corto</i> y <i>altura</i>; en la escena seria equivalen a
/// estación, travesaño y z.
///
/// Cada eje se convierte de pies a metros al montar la escena.
/// </summary>
public static class Visor3DViga
{
    private const double PieAMetro = 0.3048;

    private static readonly Color ColorConcreto = Color.FromRgb(0x9A, 0xA3, 0xAE);
    private static readonly Color ColorApoyo = Color.FromRgb(0x6E, 0x7A, 0x88);

    public static Visor3DEscena Construir(BeamChain chain, BeamLayout layout, BeamRebarDefinition definition)
    {
        var escena = new Visor3DEscena();

        // An empty chain returns an empty scene before Spans[0] is read as the support reference.
        if (chain.Spans.Count == 0) return escena;

        // Each span box reaches from the nearer of its left support station and its start to the
        // farther of its right support station and its end. It is centred on the beam axis in
        // width and on CentreUp in height.
        foreach (var span in chain.Spans)
            escena.Cajas.Add(new Visor3DCaja
            {
                Min = ToPoint3D(System.Math.Min(span.LeftSupport.Station, span.Start),
                        -span.Width / 2, span.CentreUp - span.Height / 2),
                Max = ToPoint3D(System.Math.Max(span.RightSupport.Station, span.End),
                        span.Width / 2, span.CentreUp + span.Height / 2),
                Color = ColorConcreto, Opacidad = 0.22, Capa = Visor3DCapa.Concreto,
            });
        // El primer tramo da la altura de referencia de los apoyos.
        var zRef = chain.Spans[0];
        double refBottom = zRef.CentreUp - zRef.Height / 2;
        double refTop = zRef.CentreUp + zRef.Height / 2;
        const double supportBottomExtension = 3.9370078740157477;
        foreach (var support in chain.Supports)
        {
            // End supports and supports without width get no box.
            if (support.IsEnd || support.Width <= 0) continue;
            // The support box is never narrower than the first span; e.g. a 0.8 ft support under a
            // 1.0 ft span is drawn 1.0 ft wide.
            double halfWidth = System.Math.Max(support.Width, zRef.Width) / 2;
            escena.Cajas.Add(new Visor3DCaja
            {
                Min = ToPoint3D(support.FaceBefore, -halfWidth, refBottom - supportBottomExtension),
                Max = ToPoint3D(support.FaceAfter, halfWidth, refTop),
                Color = ColorApoyo, Opacidad = 0.16, Capa = Visor3DCapa.Apoyos,
            });
        }

        foreach (var bar in layout.Bars)
        {
            // El diámetro del tipo asignado a la barra; si no hay, el de la definición.
            double diameter = bar.BarType?.BarModelDiameter ?? PrimaryDiameter(definition, bar.Role);
            // Radius is half the diameter in metres with a 0.004 m floor, so a bar whose diameter
            // falls back to 0 still shows.
            double radio = System.Math.Max(0.004, diameter * PieAMetro / 2);
            // The cast throws if the role's brush is not a SolidColorBrush.
            var color = ((SolidColorBrush)BarRoleStyle.BrushFor(bar.Role)).Color;

            var points = new List<Point3D>();
            // Ganchos: un tramo inclinado según HookAngle y HookLength en cada extremo.
            bool hasHook = bar.HookLength > 1e-9;
            // d flips the vertical part of the hook, so top bars hook downward and bottom bars
            // upward.
            double d = bar.IsTop ? -1.0 : +1.0;
            // HookAngle is in radians: 0 lays the hook flat as an extension along the beam, and
            // π/2 makes it vertical; e.g. length 1 at π/2 puts a top bar's start hook tip at
            // StartStation, Up - 1.
            double co = System.Math.Cos(bar.HookAngle);
            double sn = System.Math.Sin(bar.HookAngle);
            if (hasHook && bar.HookAtStart)
                points.Add(ToPoint3D(bar.StartStation - co * bar.HookLength,
                             bar.Across, bar.Up + d * sn * bar.HookLength));
            points.Add(ToPoint3D(bar.StartStation, bar.Across, bar.Up));
            points.Add(ToPoint3D(bar.EndStation, bar.Across, bar.Up));
            if (hasHook && bar.HookAtEnd)
                points.Add(ToPoint3D(bar.EndStation + co * bar.HookLength,
                             bar.Across, bar.Up + d * sn * bar.HookLength));

            escena.Tubos.Add(new Visor3DTubo { Puntos = points, Radio = radio, Color = color, Capa = Visor3DCapa.Barras });
        }

        // Without a stirrup bar type the diameter is 0 and the radius falls to the 0.003 m floor.
        double stirrupDiameter = definition.Stirrups.BarType?.BarModelDiameter ?? 0;
        double stirrupRadio = System.Math.Max(0.003, stirrupDiameter * PieAMetro / 2);
        var stirrupColor = ((SolidColorBrush)PreviewBrushes.Stirrup).Color;
        // Every station of every stirrup run becomes one loop; the corners come from the run's own
        // half width and bottom and top levels, not from the span.
        foreach (var run in layout.Stirrups)
            foreach (double station in run.Stations)
                // Un tubo cerrado por estribo, por sus cuatro esquinas.
                escena.Tubos.Add(new Visor3DTubo
                {
                    Puntos = new[]
                    {
                        ToPoint3D(station, -run.HalfWidth, run.BottomUp),
                        ToPoint3D(station, +run.HalfWidth, run.BottomUp),
                        ToPoint3D(station, +run.HalfWidth, run.TopUp),
                        ToPoint3D(station, -run.HalfWidth, run.TopUp),
                    },
                    Cerrado = true,
                    Radio = stirrupRadio, Color = stirrupColor,
                    Capa = Visor3DCapa.Estribos,
                });

        return escena;
    }

    /// <summary>
    /// Fallback diameter by role. Both node roles and the extra-span role take the first entry that
    /// has a bar type, and any role left without one gives 0.
    /// </summary>
    private static double PrimaryDiameter(BeamRebarDefinition definition, BeamBarRole role) => role switch
    {
        BeamBarRole.Top => definition.Top.Diameter,
        BeamBarRole.Bottom => definition.Bottom.Diameter,
        BeamBarRole.Skin => definition.Skin.Diameter,
        BeamBarRole.NodeTop => definition.Nodes.FirstOrDefault(n => n.BarType != null)?.BarType?.BarModelDiameter ?? 0,
        BeamBarRole.NodeBottom => definition.Nodes.FirstOrDefault(n => n.BarType != null)?.BarType?.BarModelDiameter ?? 0,
        BeamBarRole.SpanExtra => definition.Spans.FirstOrDefault(s => s.BarType != null)?.BarType?.BarModelDiameter ?? 0,
        _ => 0,
    };

    /// <summary>
    /// Only a unit conversion with no offset, so the scene stays in the chain's own station frame.
    /// </summary>
    internal static Point3D ToPoint3D(double station, double across, double up) =>
        new(station * PieAMetro, across * PieAMetro, up * PieAMetro);
}
