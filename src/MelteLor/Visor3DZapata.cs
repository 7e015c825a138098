/*
 * Builds a 3D preview scene for a footing from a FoundationGeometry and its MeshBarSet list: one
 * translucent box for the concrete and one straight tube for each bar. Every point goes through P,
 * which converts feet to metres and shifts heights so the footing bottom sits at z = 0. The box is
 * centred on the origin in plan, and bar coordinates are placed in that same frame as given. Tubes
 * take colour and layer from each set's Layer.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using MelteLor;

namespace MelteLor
{
    /// <summary>
    /// Construye la escena 3D de una zapata: el prisma de hormigón y la armadura, a partir de la
    /// MISMA geometría y layout que produce Revit (FoundationGeometry / MeshBarSet), así lo que
    /// se ve es lo que se colocará.
    /// </summary>
    public static class Visor3DZapata
    {
        /// <summary>
        /// Feet-to-metres factor, used both for point coordinates in P and for the bar radius.
        /// </summary>
        private const double PieAMetro = 0.3048;

        private static readonly Color ColorConcreto = Color.FromRgb(0x9A, 0xA3, 0xAE);
        private static readonly Color ColorInferior = Color.FromRgb(0xF2, 0xA0, 0x2B);
        private static readonly Color ColorSuperior = Color.FromRgb(0xF0, 0x5A, 0x6E);

        public static Visor3DEscena Construir(
            FoundationGeometry geometry,
            IReadOnlyList<MeshBarSet> sets)
        {
            Visor3DEscena escena = new Visor3DEscena();
            // Every elevation is taken relative to this value, so the concrete box starts at z =
            // 0.
            double fondo = geometry.BottomElevation;

            escena.Cajas.Add(new Visor3DCaja
            {
                Min = P(-geometry.LengthX / 2.0, -geometry.LengthY / 2.0, geometry.BottomElevation, fondo),
                Max = P(geometry.LengthX / 2.0, geometry.LengthY / 2.0, geometry.TopElevation, fondo),
                Color = ColorConcreto,
                Opacidad = 0.22,
                Capa = Visor3DCapa.Concreto
            });

            foreach (MeshBarSet set in sets)
            {
                // Only MeshLayer.Bottom counts as the lower layer; any other layer value gets the
                // upper colour and layer. Radius example: a model diameter of 0.04 ft gives 0.04 ×
                // 0.3048 × 0.6 ≈ 0.0073 m, so the 0.009 m minimum is used instead.
                bool inferior = set.Layer == MeshLayer.Bottom;
                // Radio a partir del diámetro del modelo; mínimo 9 mm para que se vea aun en barras finas.
                double radioM = Math.Max(0.009, set.BarType.BarModelDiameter * PieAMetro * 0.6);

                // Caps the preview at 400 bars per set, so bars beyond that are not drawn. A Count
                // of zero or less draws nothing.
                for (int i = 0; i < set.Count && i < 400; i++)
                {
                    // Position across the bar direction. For example, FirstOffset 0.25 ft, Spacing
                    // 0.5 ft and i = 2 give 1.25 ft.
                    double transversal = set.FirstOffset + i * set.Spacing;
                    double a = set.StartCoordinate;
                    double b = set.StartCoordinate + set.BarLength;

                    // AlongX bars run from a to b on x at a fixed y. Every other direction is
                    // drawn along y at a fixed x.
                    Point3D[] puntos = set.Direction == MeshDirection.X
                        ? new[] { P(a, transversal, set.Elevation, fondo), P(b, transversal, set.Elevation, fondo) }
                        : new[] { P(transversal, a, set.Elevation, fondo), P(transversal, b, set.Elevation, fondo) };

                    escena.Tubos.Add(new Visor3DTubo
                    {
                        Puntos = puntos,
                        Radio = radioM,
                        Color = inferior ? ColorInferior : ColorSuperior,
                        Capa = inferior ? Visor3DCapa.Inferior : Visor3DCapa.Superior
                    });
                }
            }

            return escena;
        }

        // Coordenadas Revit x/y en pies → metros; la elevación se referencia al fondo y = 0.

        private static Point3D P(double x, double y, double elevacion, double fondo)
        {
            // Example: x = 1 ft becomes 0.3048 m, and an elevation 2 ft above fondo becomes z =
            // 0.6096 m.
            return new Point3D(x * PieAMetro, y * PieAMetro, (elevacion - fondo) * PieAMetro);
        }
    }
}
