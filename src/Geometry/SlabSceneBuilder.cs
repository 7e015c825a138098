/*
 * Builds a see-through 3D preview of concrete and reinforcement from Revit elements, converting
 * internal feet to meters about a chosen origin without touching the model. The constructor pulls
 * every solid from the elements through GetSolids and turns each one into one triangle mesh.
 * BuildScene starts a scene from those meshes. AddRebarLayer then adds straight bar tubes clipped
 * to an outline given as straight segments, which GetCurveSegments or GetFaceEdgeSegments produce.
 * GetBarDiameter and GetCoverDistance supply the sizes that place the layers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using MelteLor;
using MelteLor.Acero;
using Color = System.Windows.Media.Color;

namespace Geometry
{
    /// <summary>
    /// Base de las escenas del visor 3D de acero.
    ///
    /// Convierte las coordenadas de Revit (pies internos) a metros respecto a un
    /// origen, sin tocar el modelo ni ejecutar ninguna transacción:
    ///   - concreto: las mallas triangulares reales sacadas de la geometría del
    ///     elemento, semitransparentes;
    ///   - barras: una línea por barra entre dos puntos, recortada al contorno.
    /// </summary>
    internal class SlabSceneBuilder
    {
        /// <summary>
        /// Protected so derived scene builders convert lengths the same way ToPoint3D does.
        /// </summary>
        protected const double FeetToMetersFactor = 0.3048;

        private const int MaxBarrasPorCapa = 500;   // tope de seguridad contra geometría rara

        private readonly XYZ _origen;
        private readonly List<Visor3DMalla> _concreto = new List<Visor3DMalla>();

        // ------------------------------------------------------------------
        // Colores.
        // ------------------------------------------------------------------

        public static readonly Color Concreto    = Color.FromRgb(154, 163, 174);
        public static readonly Color Inferior    = Color.FromRgb(242, 160, 43);    // Lecho inferior
        public static readonly Color Superior    = Color.FromRgb(240, 90, 110);    // Lecho superior
        public static readonly Color Reparticion = Color.FromRgb(134, 217, 106);   // Refuerzo secundario

        public SlabSceneBuilder(XYZ origen, IEnumerable<Element> elementos)
        {
            // Must be set before the loop below, because AgregarConcreto converts vertices through
            // ToPoint3D, which reads the origin.
            _origen = origen;
            foreach (Solid solido in elementos.SelectMany(GetSolids))
            {
                AgregarConcreto(solido);
            }
        }

        /// <summary>La escena con el concreto, lista para el visor 3D.</summary>
        public Visor3DEscena BuildScene()
        {
            var escena = new Visor3DEscena();
            // Each call returns a fresh scene holding only the concrete, so bar layers added to
            // one scene never show up in another.
            escena.Mallas.AddRange(_concreto);
            return escena;
        }

        /// <summary>
        /// Dibuja una capa de barras paralelas a <paramref name="direccion"/>, repartidas
        /// a lo largo de <paramref name="reparto"/> con la separación de la capa y
        /// recortadas al contorno dado, descontando el recubrimiento lateral.
        /// </summary>
        public void AddRebarLayer(
            Visor3DEscena escena,
            IReadOnlyList<(XYZ, XYZ)> lados,
            MallaArea.Capa capa,
            XYZ direccion,
            XYZ reparto,
            XYZ nivel,
            double recubrimiento,
            Color color,
            Visor3DCapa capaVisor)
        {
            if (capa.Barra == null || capa.Separacion <= 0d || lados.Count < 3)
                return;

            // The normal is the cross product of the two axes, so its sign depends on their order.
            // Height is read back along that same normal, so a bar lands at nivel's height either
            // way: with (1,0,0)×(0,1,0) the normal is +Z and altura is z, and with the axes
            // swapped the normal is −Z and altura is −z, giving +z again.
            direccion = direccion.Normalize();
            reparto = reparto.Normalize();
            XYZ normal = direccion.CrossProduct(reparto).Normalize();
            double altura = nivel.DotProduct(normal);

            List<double> proyecciones = lados
                .SelectMany(l => new[] { l.Item1.DotProduct(reparto), l.Item2.DotProduct(reparto) })
                .ToList();
            // The spread range covers the outline's full extent along reparto, shrunk by the side
            // cover at both ends.
            double desde = proyecciones.Min() + recubrimiento;
            double hasta = proyecciones.Max() - recubrimiento;
            // Tube radius in meters is 0.8 of the bar's model diameter, with a floor of 0.006 so
            // thin bars stay visible.
            double radio = Math.Max(0.006, capa.Barra.BarModelDiameter * FeetToMetersFactor * 0.8);

            int barras = 0;
            // The 1e-9 slack keeps the last bar when the range is an exact multiple of the
            // spacing. The cap counts every tube but is checked only before each new position, so
            // one position can push slightly past it.
            for (double pos = desde; pos <= hasta + 1e-9 && barras < MaxBarrasPorCapa; pos += capa.Separacion)
            {
                var cortes = new List<double>();
                foreach ((XYZ a, XYZ b) in lados)
                {
                    double da = a.DotProduct(reparto) - pos;
                    double db = b.DotProduct(reparto) - pos;
                    // An edge is cut only when its ends lie on opposite sides of the bar line. An
                    // end exactly on the line counts as the "not above" side, so a vertex shared
                    // by two edges yields one crossing, not two. Example: a at 2, b at 6, pos 3
                    // gives da = −1, db = 3, t = 0.25, and the point is a quarter of the way from
                    // a to b.
                    if ((da > 0d) != (db > 0d))
                        cortes.Add((a + (b - a) * (da / (da - db))).DotProduct(direccion));
                }

                // Sorted crossings pair up as enter/exit spans inside the outline (even-odd), so
                // holes in the outline split a bar into pieces. An unpaired last crossing is
                // dropped.
                cortes.Sort();
                for (int i = 0; i + 1 < cortes.Count; i += 2)
                {
                    double inicio = cortes[i] + recubrimiento;
                    double fin = cortes[i + 1] - recubrimiento;
                    // Pieces shorter than 0.1 internal units after trimming the side cover at both
                    // ends are skipped.
                    if (fin - inicio < 0.1) continue;

                    escena.Tubos.Add(new Visor3DTubo
                    {
                        Puntos = new[]
                        {
                            ToPoint3D(reparto * pos + direccion * inicio + normal * altura),
                            ToPoint3D(reparto * pos + direccion * fin + normal * altura)
                        },
                        Radio = radio,
                        Color = color,
                        Capa = capaVisor
                    });
                    barras++;
                }
            }
        }

        /// <summary>Parte las curvas en tramos rectos de su teselado.</summary>
        public static List<(XYZ, XYZ)> GetCurveSegments(IEnumerable<Curve> curvas)
        {
            var tramos = new List<(XYZ, XYZ)>();
            foreach (Curve curva in curvas)
            {
                // Arcs and splines become chords between their tessellation points. Each curve
                // yields one segment per consecutive pair of points.
                IList<XYZ> puntos = curva.Tessellate();
                for (int i = 0; i + 1 < puntos.Count; i++)
                    tramos.Add((puntos[i], puntos[i + 1]));
            }
            return tramos;
        }

        /// <summary>Tramos del contorno de la mayor cara plana que mira hacia abajo.</summary>
        public static List<(XYZ, XYZ)> GetFaceEdgeSegments(Element elemento)
        {
            // A normal Z below −0.99 keeps only faces pointing almost straight down. The largest
            // one is taken as the element's underside.
            PlanarFace cara = GetSolids(elemento)
                .SelectMany(s => s.Faces.OfType<PlanarFace>())
                .Where(f => f.FaceNormal.Z < -0.99)
                .OrderByDescending(f => f.Area)
                .FirstOrDefault();

            if (cara == null)
                return new List<(XYZ, XYZ)>();

            // All edge loops are included, inner ones too, so openings add crossings that split
            // the bars.
            return GetCurveSegments(cara.GetEdgesAsCurveLoops().SelectMany(lazo => lazo));
        }

        public static double GetBarDiameter(MallaArea.Capa capa)
        {
            // Returns internal units, or 0 when the layer has no bar, so layers without a bar add
            // no stacking height.
            return capa.Barra?.BarModelDiameter ?? 0d;
        }

        public static double GetCoverDistance(Document doc, Element elemento, BuiltInParameter parametro)
        {
            // The cover parameter stores an element id of a cover type. A missing parameter or a
            // different element type falls back to 0.
            ElementId id = elemento.get_Parameter(parametro)?.AsElementId();
            if (id != null && doc.GetElement(id) is RebarCoverType cobertura)
                return cobertura.CoverDistance;
            return 0d;
        }

        /// <summary>
        /// Example: a point 10 ft from the origin along X becomes X = 3.048 m.
        /// </summary>
        protected Point3D ToPoint3D(XYZ punto) => new Point3D(
            (punto.X - _origen.X) * FeetToMetersFactor,
            (punto.Y - _origen.Y) * FeetToMetersFactor,
            (punto.Z - _origen.Z) * FeetToMetersFactor);

        // ==================================================================
        // Concreto (de la geometría real del elemento)
        // ==================================================================

        /// <summary>
        /// Extrae los sólidos del elemento: directos o anidados en componentes.
        /// </summary>
        public static IEnumerable<Solid> GetSolids(Element elemento)
        {
            // The generator is lazy, so geometry is read again each time the result is enumerated.
            GeometryElement geometria = elemento.get_Geometry(
                new Options { DetailLevel = ViewDetailLevel.Fine });
            if (geometria == null) yield break;

            foreach (GeometryObject g in geometria)
            {
                // Solids with near-zero volume are skipped because they contribute no visible
                // concrete.
                if (g is Solid directo && directo.Volume > 1e-9) yield return directo;
                else if (g is GeometryInstance instancia)
                {
                    // Instance geometry comes back already placed in model coordinates, so family
                    // components line up with the direct solids.
                    foreach (GeometryObject inner in instancia.GetInstanceGeometry())
                    {
                        if (inner is Solid interno && interno.Volume > 1e-9) yield return interno;
                    }
                }
            }
        }

        private void AgregarConcreto(Solid solido)
        {
            var puntos = new List<Point3D>();
            var triangulos = new List<int>();

            foreach (Face cara in solido.Faces)
            {
                Mesh malla;
                try { malla = cara.Triangulate(); }
                catch { continue; }   // algunas caras degeneradas no trianguan
                if (malla == null) continue;

                // Each face's mesh numbers its vertices from 0, so indices are shifted by the
                // vertices already gathered. Example: if the first face had 4 vertices, index 0 of
                // the second face becomes 4.
                int baseIndice = puntos.Count;
                foreach (XYZ v in malla.Vertices) puntos.Add(ToPoint3D(v));
                for (int t = 0; t < malla.NumTriangles; t++)
                {
                    MeshTriangle tri = malla.get_Triangle(t);
                    triangulos.Add(baseIndice + (int)tri.get_Index(0));
                    triangulos.Add(baseIndice + (int)tri.get_Index(1));
                    triangulos.Add(baseIndice + (int)tri.get_Index(2));
                }
            }

            // A solid whose faces all failed to triangulate adds no mesh.
            if (triangulos.Count == 0) return;

            _concreto.Add(new Visor3DMalla
            {
                Puntos    = puntos,
                Triangulos = triangulos,
                Color     = Concreto,
                Opacidad  = 0.22,              // se ve a través para leer el acero
                Capa      = Visor3DCapa.Concreto
            });
        }
    }
}
