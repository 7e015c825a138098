/*
 * The 3D preview beside a Formulario: a Viewport3D that shows a Visor3DEscena (tubes, boxes,
 * prisms and meshes, in metres) seen from one corner, with a legend naming the four layers, or
 * TextoVacio when the scene is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace MelteLor.Comun
{
    /// <summary>Visor 3D de la armadura y el concreto de una escena.</summary>
    public sealed class Visor3DAcero : Grid
    {
        private readonly Viewport3D _vista = new Viewport3D();
        private readonly TextBlock _leyenda = new TextBlock { Margin = new Thickness(10, 6, 10, 0), Foreground = Brushes.Gray, FontSize = 11 };
        private readonly TextBlock _vacio = new TextBlock { Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        /// <summary>
        /// The four legend names in the order Barras, Estribos, Concreto, Apoyos; Capas replaces
        /// all four.
        /// </summary>
        private string[] _capas = { "Barras", "Estribos", "Concreto", "Apoyos" };
        private Visor3DEscena? _escena;
        /// <summary>
        /// Set once Capas has been called; from then on the legend uses _capas as given and
        /// TextoEstribos no longer replaces the second name.
        /// </summary>
        private bool _capasPropias;

        public Visor3DAcero()
        {
            Background = Brushes.White;
            Children.Add(_vista);
            Children.Add(_leyenda);
            Children.Add(_vacio);
            // Running the setter with null shows TextoVacio and leaves the legend blank until a
            // scene arrives.
            Escena = null;
        }

        public string TextoEstribos { get; set; } = "Estribos";

        public string TextoVacio
        {
            get => _vacio.Text;
            set => _vacio.Text = value;
        }

        /// <summary>Nombres de las capas Barras, Estribos, Concreto y Apoyos en la leyenda.</summary>
        public void Capas(string barras, string estribos, string concreto, string apoyos)
        {
            _capas = new[] { barras, estribos, concreto, apoyos };
            _capasPropias = true;
            // Reassigning the current scene rebuilds the legend and models with the new names.
            Escena = _escena;
        }

        public Visor3DEscena? Escena
        {
            get => _escena;
            set
            {
                _escena = value;
                bool vacia = value == null || value.Vacia;
                _vacio.Visibility = vacia ? Visibility.Visible : Visibility.Collapsed;
                _leyenda.Text = vacia ? "" : string.Join("  ·  ", _capasPropias ? _capas : new[] { _capas[0], TextoEstribos, _capas[2], _capas[3] });
                // Old models are cleared first, so an empty scene leaves nothing drawn.
                _vista.Children.Clear();
                if (!vacia) Armar(value!);
            }
        }

        private void Armar(Visor3DEscena e)
        {
            var grupo = new Model3DGroup();
            grupo.Children.Add(new AmbientLight(Color.FromRgb(110, 110, 110)));
            grupo.Children.Add(new DirectionalLight(Colors.White, new Vector3D(-1, -2, -3)));
            var todos = new List<Point3D>();
            void Agregar(MeshGeometry3D malla, Color color, double opacidad)
            {
                var pincel = new SolidColorBrush(color) { Opacity = opacidad };
                // The back faces get the same brush, so a triangle shows whichever way its indices
                // wind.
                grupo.Children.Add(new GeometryModel3D(malla, new DiffuseMaterial(pincel)) { BackMaterial = new DiffuseMaterial(pincel) });
                // Every vertex is kept so the camera can frame the whole scene afterwards.
                todos.AddRange(malla.Positions);
            }
            foreach (var m in e.Mallas)
                Agregar(new MeshGeometry3D { Positions = new Point3DCollection(m.Puntos), TriangleIndices = new Int32Collection(m.Triangulos) }, m.Color, m.Opacidad);
            foreach (var c in e.Cajas)
            {
                var contorno = new[] { new Point(c.Min.X, c.Min.Y), new Point(c.Max.X, c.Min.Y), new Point(c.Max.X, c.Max.Y), new Point(c.Min.X, c.Max.Y) };
                Agregar(Prisma(contorno, c.Min.Z, c.Max.Z), c.Color, c.Opacidad);
            }
            foreach (var p in e.Prismas)
                Agregar(Prisma(p.Contorno, p.ZMin, p.ZMax), p.Color, p.Opacidad);
            foreach (var t in e.Tubos)
            {
                // A closed tube repeats its first point at the end: four points give five points
                // and four segments, the last back to the start.
                var puntos = t.Cerrado && t.Puntos.Count > 2 ? t.Puntos.Concat(new[] { t.Puntos[0] }).ToList() : t.Puntos.ToList();
                var malla = new MeshGeometry3D();
                for (int i = 0; i + 1 < puntos.Count; i++) Tramo(malla, puntos[i], puntos[i + 1], t.Radio);
                Agregar(malla, t.Color, 1);
            }
            _vista.Children.Add(new ModelVisual3D { Content = grupo });
            // With no vertices the camera is left as it was.
            if (todos.Count == 0) return;
            var centro = new Point3D(todos.Average(p => p.X), todos.Average(p => p.Y), todos.Average(p => p.Z));
            // Radius of the scene: the distance from the vertex average to the farthest vertex, at
            // least 1e-3.
            double tam = Math.Max(1e-3, todos.Max(p => (p - centro).Length));
            var mirada = new Vector3D(-1, 1.2, -0.8);
            mirada.Normalize();
            // The camera sits 2.8 radii back along the view direction, with Z up and a 45° field;
            // a radius of 2 puts it 5.6 units from the centre.
            _vista.Camera = new PerspectiveCamera(centro - mirada * tam * 2.8, mirada, new Vector3D(0, 0, 1), 45);
        }

        /// <summary>Un contorno en XY extruido entre dos cotas: caras laterales y tapas en abanico.</summary>
        private static MeshGeometry3D Prisma(IReadOnlyList<Point> contorno, double z0, double z1)
        {
            var m = new MeshGeometry3D();
            int n = contorno.Count;
            foreach (var z in new[] { z0, z1 })
                foreach (var p in contorno) m.Positions.Add(new Point3D(p.X, p.Y, z));
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                // Two triangles per side face; with n = 4 and i = 3, j wraps to 0, giving (3, 0,
                // 4) and (3, 4, 7).
                foreach (var k in new[] { i, j, n + j, i, n + j, n + i }) m.TriangleIndices.Add(k);
            }
            // Each cap is a fan from the contour's first point, with n - 2 triangles, and the
            // bottom cap is wound the opposite way.
            for (int i = 1; i + 1 < n; i++)
                foreach (var k in new[] { 0, i + 1, i, n, n + i, n + i + 1 }) m.TriangleIndices.Add(k);
            return m;
        }

        /// <summary>Un tramo de tubo como barra de sección cuadrada de lado 2·radio.</summary>
        private static void Tramo(MeshGeometry3D m, Point3D a, Point3D b, double radio)
        {
            var eje = b - a;
            // A segment of zero length is skipped, since its axis could not be normalized.
            if (eje.Length < 1e-9) return;
            // The reference is Z unless the axis is nearly vertical (|Z| ≥ 0.9 of its length),
            // then X, so the cross product never nears zero.
            var u = Vector3D.CrossProduct(eje, Math.Abs(eje.Z) < 0.9 * eje.Length ? new Vector3D(0, 0, 1) : new Vector3D(1, 0, 0));
            u.Normalize();
            var v = Vector3D.CrossProduct(eje, u);
            v.Normalize();
            u *= radio; v *= radio;
            // Offset of this segment's eight corners, because every segment of a tube shares one
            // mesh.
            int b0 = m.Positions.Count;
            foreach (var p in new[] { a, b })
                foreach (var d in new[] { u + v, u - v, -u - v, -u + v }) m.Positions.Add(p + d);
            for (int i = 0; i < 4; i++)
            {
                int j = (i + 1) % 4;
                // Only the four sides are built; the ends of each segment stay open.
                foreach (var k in new[] { i, j, 4 + j, i, 4 + j, 4 + i }) m.TriangleIndices.Add(b0 + k);
            }
        }
    }
}
