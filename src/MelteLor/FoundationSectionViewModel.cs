/*
 * Turns a foundation's geometry, its solved bar sets and its covers into WPF drawing collections
 * for a vertical section perpendicular to the chosen cut direction. Update stores the inputs, and
 * every later change of viewport size or cut direction calls Rebuild. Rebuild clears the four
 * collections and refills them from scratch, so nothing is drawn until non-null geometry and sets
 * have been supplied. Bars running along the cut are drawn full length, with optional end hooks,
 * and bars crossing the plane are drawn as dots. World coordinates map to the screen through one
 * uniform scale, with the footing centred in the viewport.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;

namespace MelteLor
{
    /// <summary>
    /// Sección vertical de la cimentación con su armadura, en el plano perpendicular
    /// a la dirección de corte.
    /// </summary>
    public sealed class FoundationSectionViewModel : ObservableObject
    {
        // Margen interior del área de dibujo (punto, WPF).
        private const double Margin = 46;

        // Cota superior para barras dibujadas en un corte.
        private const int MaxBarsDrawn = 300;

        /// <summary>
        /// Viewport size starts at 0, which keeps Rebuild empty until the view reports a size of at
        /// least twice the margin in both directions.
        /// </summary>
        private double _viewportWidth;
        private double _viewportHeight;
        private MeshDirection _cutAlong = MeshDirection.X;
        private FoundationGeometry _geometry;
        /// <summary>
        /// Solved sets, whose StartCoordinate and FirstOffset are measured from the foundation
        /// centre; WorldToScreenX relies on this.
        /// </summary>
        private IReadOnlyList<MeshBarSet> _sets;
        /// <summary>
        /// Covers are in feet, matching the Units.FeetToCm conversion used in the labels.
        /// </summary>
        private double _coverBottom;
        private double _coverTop;
        private double _coverSides;

        /// <summary>Ancho del área de dibujo, en puntos WPF.</summary>
        public double ViewportWidth
        {
            get => _viewportWidth;
            set { if (Set(ref _viewportWidth, value)) Rebuild(); }
        }

        /// <summary>Alto del área de dibujo, en puntos WPF.</summary>
        public double ViewportHeight
        {
            get => _viewportHeight;
            set { if (Set(ref _viewportHeight, value)) Rebuild(); }
        }

        /// <summary>
        /// Dirección de estaciones del corte. <c>X</c> corta una tira en el plano <c>Y-Z</c>
        /// y vice versa: la sección siempre es perpendicular al corte.
        /// </summary>
        public MeshDirection CutAlong
        {
            get => _cutAlong;
            set
            {
                // Redraws and refreshes the label text only when the direction actually changes.
                if (Set(ref _cutAlong, value))
                {
                    Rebuild();
                    OnPropertyChanged(nameof(CutLabel));
                }
            }
        }

        public bool CutAlongX
        {
            get => _cutAlong == MeshDirection.X;
            // Setting false leaves the direction as it is, so only the option being checked drives
            // it; both flags are re-notified so the pair of options stays consistent.
            set { if (value) CutAlong = MeshDirection.X; OnPropertyChanged(nameof(CutAlongY)); OnPropertyChanged(nameof(CutAlongX)); }
        }

        public bool CutAlongY
        {
            get => _cutAlong == MeshDirection.Y;
            set { if (value) CutAlong = MeshDirection.Y; OnPropertyChanged(nameof(CutAlongX)); OnPropertyChanged(nameof(CutAlongY)); }
        }

        public string CutLabel => _cutAlong == MeshDirection.X
            ? "Corte a lo largo de X (sección en el plano Y-Z)"
            : "Corte a lo largo de Y (sección en el plano X-Z)";

        public ObservableCollection<PreviewRect> BackgroundShapes { get; } = new ObservableCollection<PreviewRect>();
        public ObservableCollection<PreviewLine> Bars { get; } = new ObservableCollection<PreviewLine>();
        public ObservableCollection<PreviewBar> CutBars { get; } = new ObservableCollection<PreviewBar>();
        public ObservableCollection<PreviewText> Annotations { get; } = new ObservableCollection<PreviewText>();

        /// <summary>
        /// Actualiza la sección con la geometría, las barras resueltas y los recubrimientos.
        /// </summary>
        public void Update(FoundationGeometry geometry,
                           IReadOnlyList<MeshBarSet> sets,
                           double coverBottom, double coverTop, double coverSides)
        {
            _geometry = geometry;
            _sets = sets;
            _coverBottom = coverBottom;
            _coverTop = coverTop;
            _coverSides = coverSides;
            Rebuild();
        }

        private void Rebuild()
        {
            BackgroundShapes.Clear();
            Bars.Clear();
            CutBars.Clear();
            Annotations.Clear();

            // The collections are already cleared, so missing input or a viewport under 92 points
            // (twice the margin) leaves an empty preview instead of drawing with a zero or
            // negative scale.
            if (_geometry == null || _sets == null || _viewportWidth < 2 * Margin || _viewportHeight < 2 * Margin)
                return;

            // Dimensiones del corte: la horizontal es la extensión paralela al corte.
            var length = _geometry.LengthAlong(_cutAlong);
            var thickness = _geometry.Thickness;
            // A zero or negative dimension would divide by zero or flip the scale below.
            if (length <= 0 || thickness <= 0)
                return;

            // Fits whichever dimension is tighter; for example, a 600×400 viewport, a 10 ft length
            // and a 2 ft thickness give min(508/10, 308/2) = 50.8 points per foot.
            var scale = Math.Min(
                (_viewportWidth - 2 * Margin) / length,
                (_viewportHeight - 2 * Margin) / thickness);

            // World horizontal coordinate 0, the foundation centre, lands on this screen x.
            var cx = _viewportWidth / 2;
            // Cara inferior en pantalla, con la sección centrada en vertical.
            var bottomY = _viewportHeight / 2 + thickness * scale / 2;

            // Zapata.
            var halfLength = length * scale / 2;
            // The rectangle starts at the top elevation and is thickness·scale tall, so its lower
            // edge falls exactly on bottomY.
            BackgroundShapes.Add(new PreviewRect
            {
                Left = cx - halfLength,
                Top = WorldToScreenY(_geometry.TopElevation, scale, bottomY),
                Width = halfLength * 2,
                Height = thickness * scale,
                Fill = PreviewBrushes.Concrete,
                Stroke = PreviewBrushes.ConcreteEdge,
                StrokeThickness = 1.5,
                ZIndex = 0
            });

            // Recubrimientos, para contrastar hasta qué distancia baja/sube la armadura.
            DrawCoverLine(WorldToScreenY(_geometry.BottomElevation + _coverBottom, scale, bottomY), cx, halfLength);
            // The two cover lines sit inset from the bottom and top faces by their covers; the bar
            // centrelines should lie between them.
            DrawCoverLine(WorldToScreenY(_geometry.TopElevation - _coverTop, scale, bottomY), cx, halfLength);

            // Counts dot markers across all sets, so the 300 cap applies to the whole section;
            // full-length bars and hooks are not counted.
            var drawn = 0;
            foreach (var set in _sets)
            {
                var brush = set.Direction == MeshDirection.X ? PreviewBrushes.MeshX : PreviewBrushes.MeshY;
                var y = WorldToScreenY(set.Elevation, scale, bottomY);
                // Bar diameter in screen points, never below 4, so thin bars stay visible at small
                // scales; lines also use a 1.6 minimum.
                var pen = Math.Max(4, set.BarType.BarModelDiameter * scale);

                // A set whose direction equals the cut direction lies in the section plane.
                if (set.Direction == _cutAlong)
                {
                    // La barra es paralela al corte: se ve a todo lo largo.
                    Bars.Add(new PreviewLine
                    {
                        Left = WorldToScreenX(set.StartCoordinate, cx, scale), Top = y,
                        DeltaX = set.BarLength * scale, DeltaY = 0,
                        Stroke = brush, StrokeThickness = Math.Max(1.6, pen),
                        ZIndex = 2
                    });

                    if (set.UseHooks && set.HookType != null)
                    {
                        // For example, a 0.05 ft bar at scale 50 gives 0.05·12·50 = 30 points (at
                        // least 8), capped at 55% of the drawn thickness so hooks stay inside thin
                        // footings.
                        var hookLength = Math.Min(Math.Max(8, set.BarType.BarModelDiameter * 12 * scale), thickness * scale * 0.55);
                        // Screen Y grows downward, so -1 turns bottom-layer hooks upward and
                        // top-layer hooks downward, both toward the concrete.
                        var sense = set.Layer == MeshLayer.Bottom ? -1 : 1;
                        // One hook is drawn at each end of the bar.
                        foreach (var cut in new[] { set.StartCoordinate, set.StartCoordinate + set.BarLength })
                        {
                            Bars.Add(new PreviewLine
                            {
                                Left = WorldToScreenX(cut, cx, scale), Top = y,
                                DeltaX = 0, DeltaY = sense * hookLength,
                                Stroke = PreviewBrushes.Hook, StrokeThickness = Math.Max(1.6, pen),
                                ZIndex = 3
                            });
                        }
                    }
                }
                else
                {
                    // La barra cruza el plano: aparece como una sección puntual en la estación del corte.
                    for (var i = 0; i < set.Count && drawn < MaxBarsDrawn; i++, drawn++)
                    {
                        // Offset across the bar direction, measured from the centre; for example,
                        // FirstOffset -0.5 with spacing 0.5 gives -0.5, 0 and 0.5.
                        var offset = set.FirstOffset + i * set.Spacing;
                        // Left and Top are shifted by half the pen, so the centre of the dot falls
                        // on the bar point.
                        CutBars.Add(new PreviewBar
                        {
                            Left = WorldToScreenX(offset, cx, scale) - pen / 2,
                            Top = y - pen / 2,
                            Diameter = pen,
                            Fill = brush,
                            ToolTip = set.Describe(),
                            ZIndex = 4
                        });
                    }
                }
            }

            // Cotas básicas.
            Annotations.Add(new PreviewText
            {
                Left = cx + halfLength + 10,
                Top = (WorldToScreenY(_geometry.BottomElevation, scale, bottomY) +
                       WorldToScreenY(_geometry.TopElevation, scale, bottomY)) / 2 - 8,
                Text = $"{Units.FeetToCm(thickness):0.#} cm",
                Fill = PreviewBrushes.Dimension,
                ZIndex = 5
            });

            // Only the bottom cover is labelled, 10 points below the bottom face near the centre.
            Annotations.Add(new PreviewText
            {
                Left = cx - 30,
                Top = WorldToScreenY(_geometry.BottomElevation, scale, bottomY) + 10,
                Text = $"cubr. {Units.FeetToCm(_coverBottom):0.#} cm",
                Fill = PreviewBrushes.Dimension,
                ZIndex = 5
            });
        }

        /// <summary>
        /// Draws a 0.6-point rectangle across the full drawn length, on ZIndex 1, between the
        /// concrete and the bars.
        /// </summary>
        private void DrawCoverLine(double y, double cx, double halfLength)
        {
            BackgroundShapes.Add(new PreviewRect
            {
                Left = cx - halfLength,
                Top = y,
                Width = halfLength * 2,
                Height = 0.6,
                Fill = PreviewBrushes.CoverLine,
                ZIndex = 1
            });
        }

        /// <summary>
        /// The coordinate is measured from the foundation centre, which sits at cx.
        /// </summary>
        private double WorldToScreenX(double coordinate, double cx, double scale) => cx + coordinate * scale;

        /// <summary>
        /// Measures the elevation from the bottom face and inverts it because screen Y grows
        /// downward; it reads _geometry, so it is called only after the null check.
        /// </summary>
        private double WorldToScreenY(double elevation, double scale, double bottomY)
            => bottomY - (elevation - _geometry.BottomElevation) * scale;
    }
}
