/*
 * Projects every fixture drawing onto the isometric plane for the given rotation and keeps only
 * the parts a viewer would see. It first projects all faces of all solids, marks the front-facing
 * ones and stores a 2D bounding box for each solid. Each mesh edge, top decal and free polyline is
 * then sampled along its length, and every sample is tested against the faces of all other solids.
 * The result holds one list of 2D segments per input drawing, in the same order as the input, so
 * fixtures hide each other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Icons;

namespace MelteLor.Isometrico
{
    public static partial class GlifosIso
    {
        internal static List<List<(Punto2, Punto2)>> ProjectFixturesToSegments(IReadOnlyList<IsometricDrawing> dibujos, int giro)
        {
            // Each entry holds the mesh, its projected faces, the front-facing flag of each face
            // and its 2D bounds. porAparato records which entries belong to which drawing, because
            // occlusion is tested across all drawings together.
            var sol = new List<(SolidMesh, Punto2[][], bool[], Caja)>();
            var porAparato = new List<List<int>>();
            Punto2 ProjectPoint(Punto3 p) => IsometricoSolver.Proyectar(p, giro);
            Punto2[] ProjectFace(Punto3[] cara) => cara.Select(ProjectPoint).ToArray();
            foreach (var dibujo in dibujos)
            {
                var lista = new List<int>();
                foreach (var solido in dibujo.Solidos)
                {
                    var caras2d = solido.Caras.Select(ProjectFace).ToArray();
                    // A face counts as front-facing when its projected outline has positive signed
                    // area. This assumes that faces are wound as ExtrudePolygon winds them.
                    var visibles = caras2d.Select(cara => SignedArea(cara) > 1e-12).ToArray();
                    var all = caras2d.SelectMany(cara => cara).ToList();
                    var caja = new Caja(all.Min(p => p.X), all.Min(p => p.Y), all.Max(p => p.X), all.Max(p => p.Y));
                    lista.Add(sol.Count);
                    sol.Add((solido, caras2d, visibles, caja));
                }
                porAparato.Add(lista);
            }
            // A point is hidden when it projects inside a front-facing face of another solid and
            // that face lies nearer at the same 2D spot. Here a smaller depth counts as nearer.
            // The point's own solid is skipped, because within a convex solid back-facing faces
            // already take care of self-hiding.
            bool IsOccluded(Punto3 punto, int propio)
            {
                var punto2d = ProjectPoint(punto);
                double profundidad = IsometricoSolver.Profundidad(punto, giro);
                for (int s = 0; s < sol.Count; s++)
                {
                    if (s == propio) continue;
                    var otro = sol[s];
                    if (punto2d.X < otro.Item4.MinX || punto2d.X > otro.Item4.MaxX || punto2d.Y < otro.Item4.MinY || punto2d.Y > otro.Item4.MaxY) continue;
                    for (int c = 0; c < otro.Item2.Length; c++)
                    {
                        if (!otro.Item3[c] || !IsInsideConvex(otro.Item2[c], punto2d)) continue;
                        double? cara = DepthOnFace(otro.Item1.Caras[c], punto2d, giro);
                        // The 1e-4 tolerance stops a point from being hidden by a face it
                        // practically lies on.
                        if (cara != null && cara.Value < profundidad - 1e-4) return true;
                    }
                }
                return false;
            }
            // Each line is tested at the midpoints of 14 equal slices, and runs of visible slices
            // are emitted as single segments. The extra pass at k = 14 closes a run that reaches
            // the end of the line. For example, if slices 0 to 4 are visible and 5 to 13 are
            // hidden, one segment from 0 to 5/14 of the line is emitted.
            void CollectVisibleSegments(Punto3 desde, Punto3 hasta, int propio, List<(Punto2, Punto2)> segmentos)
            {
                int inicio = -1;
                for (int k = 0; k <= 14; k++)
                {
                    bool visible = k < 14 && !IsOccluded(desde + (hasta - desde) * ((k + 0.5) / 14.0), propio);
                    if (visible && inicio < 0) inicio = k;
                    if (!visible && inicio >= 0)
                    {
                        var a = ProjectPoint(desde + (hasta - desde) * (inicio / 14.0));
                        var b = ProjectPoint(desde + (hasta - desde) * (k / 14.0));
                        if (a.Distancia(b) > 1e-9) segmentos.Add((a, b));
                        inicio = -1;
                    }
                }
            }
            var res = new List<List<(Punto2, Punto2)>>();
            for (int idx = 0; idx < dibujos.Count; idx++)
            {
                var lista = new List<(Punto2, Punto2)>();
                foreach (int s in porAparato[idx])
                {
                    var entrada = sol[s];
                    bool[] visibles = entrada.Item3;
                    foreach (var arista in entrada.Item1.Aristas)
                    {
                        // An edge is skipped when both of its neighbouring faces face away. A soft
                        // edge, such as a cylinder side seam, is drawn only where one neighbour
                        // faces the viewer and the other does not, which leaves just the
                        // silhouette of curved bodies.
                        bool v1 = visibles[arista.Item3], v2 = visibles[arista.Item4];
                        if (!(v1 || v2)) continue;
                        if (arista.Item5 && v1 == v2) continue;
                        CollectVisibleSegments(arista.Item1, arista.Item2, s, lista);
                    }
                    foreach (var calco in entrada.Item1.Calcos)
                    {
                        // A decal is drawn only when the face it is tagged to faces the viewer.
                        if (!visibles[calco.Item1]) continue;
                        var puntos = calco.Item2;
                        for (int k = 0; k + 1 < puntos.Length; k++) CollectVisibleSegments(puntos[k], puntos[k + 1], s, lista);
                    }
                }
                foreach (var linea in dibujos[idx].Lineas)
                {
                    // Free lines belong to no solid and pass -1, so they are tested against every
                    // solid, including those of their own drawing.
                    for (int k = 0; k + 1 < linea.Length; k++) CollectVisibleSegments(linea[k], linea[k + 1], -1, lista);
                }
                res.Add(lista);
            }
            return res;
        }

        private static double SignedArea(Punto2[] poligono)
        {
            double suma = 0;
            for (int k = 0; k < poligono.Length; k++)
            {
                var actual = poligono[k];
                var siguiente = poligono[(k + 1) % poligono.Length];
                suma += actual.X * siguiente.Y - siguiente.X * actual.Y;
            }
            return suma / 2;
        }

        /// <summary>
        /// Requires the point to lie strictly to the left of every edge. This is inside only for
        /// counter-clockwise polygons, which is what the front-facing filter guarantees. Points on
        /// or very near an edge count as outside.
        /// </summary>
        private static bool IsInsideConvex(Punto2[] poligono, Punto2 punto)
        {
            for (int k = 0; k < poligono.Length; k++)
            {
                var actual = poligono[k];
                var siguiente = poligono[(k + 1) % poligono.Length];
                double largo = actual.Distancia(siguiente);
                double cruz = (siguiente.X - actual.X) * (punto.Y - actual.Y) - (siguiente.Y - actual.Y) * (punto.X - actual.X);
                if (cruz <= 1e-6 * Math.Max(largo, 1e-9)) return false;
            }
            return true;
        }

        /// <summary>
        /// Treats the face as the plane through its first vertex, spanned by its first and last
        /// edges. The projected point is solved for its two in-plane coordinates and lifted back to
        /// 3D to read its depth. The result is null when the face projects edge-on.
        /// </summary>
        private static double? DepthOnFace(Punto3[] cara, Punto2 punto, int giro)
        {
            var origen = cara[0];
            var eje1 = cara[1] - cara[0];
            var eje2 = cara[cara.Length - 1] - cara[0];
            var origen2d = IsometricoSolver.Proyectar(origen, giro);
            var eje1d = IsometricoSolver.Proyectar(origen + eje1, giro) - origen2d;
            var eje2d = IsometricoSolver.Proyectar(origen + eje2, giro) - origen2d;
            double det = eje1d.X * eje2d.Y - eje1d.Y * eje2d.X;
            if (Math.Abs(det) < 1e-15) return null;
            var rel = punto - origen2d;
            double s = (rel.X * eje2d.Y - rel.Y * eje2d.X) / det;
            double t = (eje1d.X * rel.Y - eje1d.Y * rel.X) / det;
            return IsometricoSolver.Profundidad(origen + eje1 * s + eje2 * t, giro);
        }
    }
}
