/*
 * The 2D preview beside a Formulario: a canvas that draws a Visor2DEscena fitted to its size, y up,
 * with the scene's title on top, or TextoVacio when the scene has nothing to draw. The scene
 * types are plain containers in the scene's own units (the builders use metres).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MelteLor.Comun
{
    /// <summary>Un polígono relleno de la vista 2D.</summary>
    public sealed class Visor2DPoligono
    {
        public List<Point> Puntos { get; set; } = new List<Point>();
        public Color Relleno { get; set; } = Colors.LightGray;
        public Color Borde { get; set; } = Colors.DimGray;
        /// <summary>Grosor del borde, en píxeles.</summary>
        public double Grosor { get; set; } = 1;
    }

    /// <summary>Un rótulo de la vista 2D, centrado en su posición.</summary>
    public sealed class Visor2DTexto
    {
        public Point Posicion { get; set; }
        public string Texto { get; set; } = "";
        public Color Color { get; set; } = Colors.Gray;
    }

    /// <summary>Todo lo que dibuja la vista 2D.</summary>
    public sealed class Visor2DEscena
    {
        public List<Visor2DPoligono> Poligonos { get; } = new List<Visor2DPoligono>();
        /// <summary>Polilíneas abiertas (sin relleno).</summary>
        public List<Visor2DPoligono> Lineas { get; } = new List<Visor2DPoligono>();
        public List<Visor2DTexto> Textos { get; } = new List<Visor2DTexto>();
        public string Titulo { get; set; } = "";
    }

    /// <summary>Lienzo que dibuja una <see cref="Visor2DEscena"/> ajustada a su tamaño.</summary>
    public sealed class Visor2D : Canvas
    {
        private Visor2DEscena? _escena;

        public Visor2D()
        {
            Background = Brushes.White;
            ClipToBounds = true;
            SizeChanged += (_, _) => Dibujar();
        }

        public string TextoVacio { get; set; } = "";

        public Visor2DEscena? Escena
        {
            get => _escena;
            set { _escena = value; Dibujar(); }
        }

        private void Dibujar()
        {
            Children.Clear();
            double w = ActualWidth > 0 ? ActualWidth : (double.IsNaN(Width) ? 620 : Width);
            double h = ActualHeight > 0 ? ActualHeight : (double.IsNaN(Height) ? 560 : Height);
            var e = _escena;
            var puntos = e == null ? new List<Point>()
                : e.Poligonos.Concat(e.Lineas).SelectMany(p => p.Puntos).Concat(e.Textos.Select(t => t.Posicion)).ToList();
            if (puntos.Count == 0)
            {
                Poner(new TextBlock { Text = TextoVacio, Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap, Width = w - 24 }, 12, h / 2 - 10);
                return;
            }
            const double margen = 24, arriba = 30;
            double x0 = puntos.Min(p => p.X), x1 = puntos.Max(p => p.X), y0 = puntos.Min(p => p.Y), y1 = puntos.Max(p => p.Y);
            double escala = Math.Min((w - 2 * margen) / Math.Max(x1 - x0, 1e-9), (h - margen - arriba) / Math.Max(y1 - y0, 1e-9));
            Point A(Point p) => new Point(margen + (p.X - x0) * escala, arriba + (y1 - p.Y) * escala);
            foreach (var p in e!.Poligonos)
                Children.Add(new Polygon { Points = new PointCollection(p.Puntos.Select(A)), Fill = new SolidColorBrush(p.Relleno), Stroke = new SolidColorBrush(p.Borde), StrokeThickness = p.Grosor });
            foreach (var l in e.Lineas)
                Children.Add(new Polyline { Points = new PointCollection(l.Puntos.Select(A)), Stroke = new SolidColorBrush(l.Borde), StrokeThickness = l.Grosor });
            foreach (var t in e.Textos)
            {
                var bloque = new TextBlock { Text = t.Texto, Foreground = new SolidColorBrush(t.Color), FontSize = 11 };
                bloque.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                var q = A(t.Posicion);
                Poner(bloque, q.X - bloque.DesiredSize.Width / 2, q.Y - bloque.DesiredSize.Height / 2);
            }
            Poner(new TextBlock { Text = e.Titulo, FontWeight = FontWeights.SemiBold, Width = w - 24, TextTrimming = TextTrimming.CharacterEllipsis }, 12, 6);
        }

        private void Poner(UIElement elemento, double x, double y)
        {
            SetLeft(elemento, x);
            SetTop(elemento, y);
            Children.Add(elemento);
        }
    }
}
