/*
 * Turns a plate's outline, elevations and reinforcement layout into scaled canvas shapes for a
 * side elevation: rectangles for the concrete and boundary zones, lines for ties, bars and levels,
 * and text labels. Update stores the geometry and layout. Any change to the viewport size or the
 * boundary toggle rebuilds every shape, so the four collections always match the latest inputs.
 * Build clears the collections first, so they stay empty when inputs are missing or the viewport
 * is too small. PlacaPreviewViewModel groups this elevation with a section view and a steel
 * quantity text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.Revit.DB;
using Brushes = System.Windows.Media.Brushes;
using MediaBrush = System.Windows.Media.Brush;
using DoubleCollection = System.Windows.Media.DoubleCollection;

namespace MelteLor;

/// <summary>Alçado da placa com barras, laços e níveis.</summary>
public sealed class PlacaElevationViewModel : ObservableObject
{
    /// <summary>
    /// Horizontal margin in view units on each side; Build draws nothing unless the viewport is at
    /// least twice this (112) wide.
    /// </summary>
    private const double MarginX = 56;
    /// <summary>
    /// Vertical margin; twice this (68) is the smallest viewport height Build will draw into.
    /// </summary>
    private const double MarginY = 34;
    private bool _showBoundaries = true;
    private double _viewportWidth;
    private double _viewportHeight;
    /// <summary>
    /// Both stay null until Update is called, and Build draws nothing while either is null.
    /// </summary>
    private PlacaGeometry? _placa;
    private PlacaLayout? _layout;

    public ObservableCollection<PreviewRect> Bodies { get; } = new();
    public ObservableCollection<PreviewLine> Bars { get; } = new();
    public ObservableCollection<PreviewLine> Ties { get; } = new();
    public ObservableCollection<PreviewText> Annotations { get; } = new();

    public double ViewportWidth
    {
        get => _viewportWidth;
        // Rebuilds only when Set reports a change, so assigning the same size again does nothing.
        set { if (Set(ref _viewportWidth, value)) Build(); }
    }

    public double ViewportHeight
    {
        get => _viewportHeight;
        set { if (Set(ref _viewportHeight, value)) Build(); }
    }

    /// <summary>Mostra os marcos (elementos de borda).</summary>
    public bool ShowBoundaries
    {
        get => _showBoundaries;
        set { if (Set(ref _showBoundaries, value)) Build(); }
    }

    public void Update(PlacaGeometry placa, PlacaLayout layout)
    {
        _placa = placa;
        _layout = layout;
        Build();
    }

    private void Build()
    {
        Bodies.Clear();
        Bars.Clear();
        Ties.Clear();
        Annotations.Clear();
        // Clearing happens before this check, so with no data or a viewport under 112 by 68 the
        // preview is blank rather than showing stale shapes.
        if (_placa == null || _layout == null || _viewportWidth < 112 || _viewportHeight < 68)
            return;

        var outline = _placa.Outline;
        // Fewer than three outline points cannot enclose an area.
        if (outline.Count < 3) return;

        // A placa é vertical: usa o lado em planta de maior desenvolvimento como abscissa.
        double allX = outline.Max(p => p.X) - outline.Min(p => p.X);
        double allY = outline.Max(p => p.Y) - outline.Min(p => p.Y);
        // Example: an outline spanning 0.8 ft in X and 12 ft in Y uses Y as the abscissa; because
        // of the 1e-6 tolerance, equal spans keep X.
        Func<XYZ, double> abscissa = allY > allX + 1e-6
            ? p => p.Y
            : p => p.X;
        double minX = outline.Min(abscissa);
        double baseWidth = outline.Max(abscissa) - minX;

        double bottom = _placa.BaseElevation;
        double top = _placa.TopElevation;
        double height = top - bottom;
        if (baseWidth <= 0 || height <= 0) return;

        // The view reaches up to the highest bar end, boundary bars included, so bars rising above
        // the concrete stay inside the viewport.
        double viewTop = Math.Max(top, _layout.BarTop);
        foreach (var boundary in _layout.BoundaryElements)
            viewTop = Math.Max(viewTop, boundary.BarTop);
        double viewHeight = viewTop - bottom;

        // One uniform scale fits both width and extended height; for a 400 by 300 viewport, a 10
        // ft wide and 12 ft tall plate gives min(288/10, 232/12) = about 19.33 per foot.
        double scale = Math.Min((_viewportWidth - MarginX * 2) / baseWidth,
            (_viewportHeight - MarginY * 2) / viewHeight);
        // Centres the plate horizontally but never closer than MarginX to the left edge; in the
        // example, (400 − 193.3) / 2 ≈ 103.3.
        double left = Math.Max(MarginX, (_viewportWidth - baseWidth * scale) / 2);
        double baseY = _viewportHeight - MarginY;
        double width = baseWidth * scale;

        double X(double value) => left + (value - minX) * scale;
        // Screen Y grows downward, so higher elevations map to smaller Y, with the plate base at
        // viewport height minus MarginY.
        double Y(double value) => baseY - (value - bottom) * scale;

        Bodies.Add(new PreviewRect
        {
            Left = left,
            Top = Y(top),
            Width = width,
            Height = (top - bottom) * scale,
            Fill = PreviewBrushes.Concrete,
            Stroke = PreviewBrushes.ConcreteEdge,
            StrokeThickness = 1.4,
            ZIndex = 0
        });

        if (_showBoundaries)
        {
            foreach (var boundary in _layout.BoundaryElements)
            {
                // The zone's extent along the abscissa comes from all its tie loop corners, so
                // each boundary needs at least one corner here.
                var points = boundary.TieLoops.SelectMany(l => l.Corners);
                double localMinX = points.Min(abscissa), localMaxX = points.Max(abscissa);
                // Width is clamped to at least 2 so a very thin zone still shows.
                Bodies.Add(new PreviewRect
                {
                    Left = X(localMinX), Top = Y(_layout.BodyTop),
                    Width = Math.Max(2, (localMaxX - localMinX) * scale),
                    Height = (_layout.BodyTop - _layout.BodyBottom) * scale,
                    Fill = PreviewBrushes.Beam,
                    Stroke = PreviewBrushes.Boundary, StrokeThickness = 1, DashArray = new DoubleCollection { 3, 2 },
                    ZIndex = 1
                });
                foreach (double tieY in boundary.TieElevations)
                    Ties.Add(new PreviewLine
                    {
                        Left = X(localMinX), Top = Y(tieY),
                        DeltaX = Math.Max(2, (localMaxX - localMinX) * scale), DeltaY = 0,
                        Stroke = PreviewBrushes.Boundary, StrokeThickness = 1.2, ZIndex = 5
                    });
            }
        }

        // Distributed horizontal ties span the full plate width at each layout elevation.
        foreach (double elevation in _layout.HorizontalElevations)
            Ties.Add(new PreviewLine
            {
                Left = left, Top = Y(elevation), DeltaX = width, DeltaY = 0,
                Stroke = PreviewBrushes.Stirrup, StrokeThickness = 1.1, ZIndex = 3
            });

        // Each face bar runs from BarBottom up to the lower of BarTop and BodyTop; any part above
        // the body top is drawn as a separate segment in the SegmentCut brush.
        double faceTop = Y(Math.Min(_layout.BarTop, _layout.BodyTop));
        double segmentTop = Y(_layout.BarTop);
        double faceBottom = Y(_layout.BarBottom);
        foreach (double position in VisibleVerticalStations(_layout, _showBoundaries, abscissa))
        {
            Bars.Add(new PreviewLine
            {
                Left = X(position), Top = faceTop, DeltaX = 0, DeltaY = faceBottom - faceTop,
                Stroke = PreviewBrushes.BarFace, StrokeThickness = 1.3, ZIndex = 6
            });
            // The upper segment is added only when it is longer than half a view unit, which
            // avoids near-zero lines.
            if (segmentTop < faceTop - 0.5)
                Bars.Add(new PreviewLine
                {
                    Left = X(position), Top = segmentTop, DeltaX = 0, DeltaY = faceTop - segmentTop,
                    Stroke = PreviewBrushes.SegmentCut, StrokeThickness = 1.3, ZIndex = 7
                });
        }

        // The lap label sits just above the bar top, with DistributedLap converted from feet to
        // centimetres and shown with at most one decimal.
        if (_layout.HasLap)
            Annotations.Add(new PreviewText
            {
                Left = left + 6, Top = Y(_layout.BarTop) - 15,
                Text =
                    "\x65e4" + Units.FeetToCm(_layout.DistributedLap).ToString("0.#") + " cm",
                Fill = PreviewBrushes.SegmentCut, ZIndex = 11
            });
        foreach (var level in _placa.Levels)
        {
            // Levels outside the plate's base-to-top range, allowing a 1e-6 tolerance, get neither
            // a line nor a label.
            if (level.Elevation < bottom - 1e-6 || level.Elevation > top + 1e-6) continue;
            Ties.Add(new PreviewLine
            {
                Left = left - 16, Top = Y(level.Elevation), DeltaX = width + 32, DeltaY = 0,
                Stroke = PreviewBrushes.Level, StrokeThickness = 1,
                DashArray = new DoubleCollection { 5, 3 }, ZIndex = 8
            });
            Annotations.Add(new PreviewText
            {
                Left = 6, Top = Y(level.Elevation) - 14, Text = level.Name,
                Fill = PreviewBrushes.Level, ZIndex = 9
            });
        }

        // The header shows the plate height and the BarTop minus BarBottom span, both converted
        // from feet to metres with two decimals.
        Annotations.Add(new PreviewText
        {
            Left = 6, Top = 8,
            Text = "h = " + (Units.FeetToCm(height) / 100).ToString("0.00") + " m"
                + "  |  comprimento das barras = " +
                   (Units.FeetToCm(_layout.BarTop - _layout.BarBottom) / 100).ToString("0.00") + " m",
            Fill = PreviewBrushes.Dimension, ZIndex = 10
        });
    }

    /// <summary>Posições a menos de 1 cm da anterior são filtradas.</summary>
    private static IReadOnlyList<double> VisibleVerticalStations(PlacaLayout layout, bool includeBoundaries, Func<XYZ, double> abscissa)
    {
        // Sorts the positions and keeps each one only if it is more than 1 cm from the last kept
        // value; e.g. 0.00, 0.02 and 0.05 ft keep 0.00 and 0.05, since 0.02 ft is about 0.61 cm.
        var values = new List<double>();
        // Bars flagged InBoundaryElement are left out here, so when boundaries are hidden their
        // positions disappear entirely.
        var sources = layout.VerticalBars.Where(b => !b.InBoundaryElement).Select(b => abscissa(b.Position));
        if (includeBoundaries)
            sources = sources.Concat(layout.BoundaryElements.SelectMany(b => b.BarPositions).Select(abscissa));
        foreach (double value in sources.OrderBy(x => x))
            if (values.Count == 0 || Math.Abs(values[values.Count - 1] - value) > Units.CmToFeet(1))
                values.Add(value);
        return values;
    }
}

/// <summary>
/// Both child view models are created once and exposed read-only, so bindings always target the
/// same instances.
/// </summary>
public sealed class PlacaPreviewViewModel : ObservableObject
{
    /// <summary>
    /// Starts empty rather than null, so bindings show nothing until a summary is set.
    /// </summary>
    private string _quantitySummary = string.Empty;

    public PlacaSectionViewModel Section { get; } = new();
    public PlacaElevationViewModel Elevation { get; } = new();

    /// <summary>Pré-visualização da quantidade de aço.</summary>
    public string QuantitySummary { get => _quantitySummary; set => Set(ref _quantitySummary, value); }
}
