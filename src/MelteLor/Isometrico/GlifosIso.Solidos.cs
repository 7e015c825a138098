/*
 * Builds prism meshes by extruding a 2D outline between two heights. The face order is fixed as 0
 * for the bottom, 1 for the top and 2+i for the side starting at vertex i; edge tuples and decals
 * refer to faces by these indices. The rectangle and ellipse helpers both feed this one extrusion
 * routine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using App.Icons;

namespace MelteLor.Isometrico
{
    public static partial class GlifosIso
    {
        internal static SolidMesh ExtrudePolygon(IReadOnlyList<(double, double)> baseCcw, double z0, double z1, bool bordesSuaves)
        {
            var caras = new SolidMesh();
            int count = baseCcw.Count;
            var abajo = baseCcw.Select(p => new Punto3(p.Item1, p.Item2, z0)).ToArray();
            var arriba = baseCcw.Select(p => new Punto3(p.Item1, p.Item2, z1)).ToArray();
            // The bottom face takes its points through ArrayExtensions.Reversed while the top
            // keeps baseCcw order, so each face is wound according to which way it points.
            caras.Caras.Add(ArrayExtensions.Reversed(abajo).ToArray());
            caras.Caras.Add(arriba);
            for (int i = 0; i < count; i++)
            {
                int next = (i + 1) % count;
                caras.Caras.Add(new[] { abajo[i], abajo[next], arriba[next], arriba[i] });
            }
            for (int i = 0; i < count; i++)
            {
                int next = (i + 1) % count;
                caras.Aristas.Add((abajo[i], abajo[next], 0, 2 + i, false));
                caras.Aristas.Add((arriba[i], arriba[next], 1, 2 + i, false));
                // A vertical edge at vertex i joins the side faces before and after that vertex.
                // The modular index wraps vertex 0 back to the last side. Only these vertical
                // edges can be soft, which is how ellipses hide their internal seams.
                caras.Aristas.Add((abajo[i], arriba[i], 2 + (i + count - 1) % count, 2 + i, bordesSuaves));
            }
            return caras;
        }

        internal static (double, double)[] RectanglePoints(double x0, double y0, double x1, double y1) =>
            new[] { (x0, y0), (x1, y0), (x1, y1), (x0, y1) };

        internal static (double, double)[] EllipsePoints(double cx, double cy, double rx, double ry, int segmentos = 24) =>
            Enumerable.Range(0, segmentos).Select(k => 2 * Math.PI * k / segmentos).Select(ang => (cx + rx * Math.Cos(ang), cy + ry * Math.Sin(ang))).ToArray();

        internal static SolidMesh ExtrudeRectangle(double x0, double y0, double z0, double x1, double y1, double z1) =>
            ExtrudePolygon(RectanglePoints(x0, y0, x1, y1), z0, z1, false);

        internal static SolidMesh ExtrudeEllipse(double cx, double cy, double rx, double ry, double z0, double z1, int segmentos = 24) =>
            ExtrudePolygon(EllipsePoints(cx, cy, rx, ry, segmentos), z0, z1, true);
    }
}
