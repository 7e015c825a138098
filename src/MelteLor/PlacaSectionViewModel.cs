/*
 * Builds a scaled plan preview of one wall for a WPF canvas. It draws the outline, the offset loop
 * of the horizontal ties, boundary-zone tie loops and cross-ties, the distributed and boundary
 * bars, and two text lines. A change to the viewport size, the boundary toggle, or the wall and
 * layout passed to Update triggers Refresh. Refresh rebuilds the four observable collections from
 * scratch. All model points go through one projection, which fits the outline into the viewport
 * minus a margin and flips Y for screen coordinates.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Point = System.Windows.Point;

namespace MelteLor;

public sealed class PlacaSectionViewModel : ObservableObject
{
	/// <summary>
	/// Margin on each side in pixels. The 92 used in Refresh is twice this value.
	/// </summary>
	private const double Margin = 46.0;
    private double _viewportWidth;
    public double ViewportWidth
    {
        get
        {
            return _viewportWidth;
        }
        set
        {
            // Refresh runs only when Set reports a change.
            if (Set(ref _viewportWidth, value, "ViewportWidth"))
            {
                Refresh();
            }
        }
    }
    private double _viewportHeight;
    public double ViewportHeight
    {
        get
        {
            return _viewportHeight;
        }
        set
        {
            if (Set(ref _viewportHeight, value, "ViewportHeight"))
            {
                Refresh();
            }
        }
    }
    private bool _showBoundaries = true;
    public bool ShowBoundaries
    {
        get
        {
            return _showBoundaries;
        }
        set
        {
            if (Set(ref _showBoundaries, value, "ShowBoundaries"))
            {
                Refresh();
            }
        }
    }
    public ObservableCollection<PreviewPolygon> Outlines { get; } = new ObservableCollection<PreviewPolygon>();

    public ObservableCollection<PreviewBar> Bars { get; } = new ObservableCollection<PreviewBar>();

    public ObservableCollection<PreviewLine> Guides { get; } = new ObservableCollection<PreviewLine>();

    public ObservableCollection<PreviewText> Annotations { get; } = new ObservableCollection<PreviewText>();

    private PlacaGeometry _placa;
    private PlacaLayout _layout;
    public void Update(PlacaGeometry placa, PlacaLayout layout)
    {
        _placa = placa;
        _layout = layout;
        Refresh();
    }
    private void Refresh()
    {
        // The collections are cleared before the checks below. A missing wall or layout, a
        // viewport under 92 px in either direction, fewer than three outline points or a flat
        // outline therefore leaves an empty preview.
        Outlines.Clear();
        Bars.Clear();
        Guides.Clear();
        Annotations.Clear();
        if (_placa == null || _layout == null || _viewportWidth < 92.0 || _viewportHeight < 92.0)
		{
			return;
		}
		IReadOnlyList<XYZ> outline = _placa.Outline;
        if (outline.Count < 3)
        {
            return;
        }
        double minX = outline.Min((XYZ point) => point.X);
        double maxX = outline.Max((XYZ point) => point.X);
        double minY = outline.Min((XYZ point) => point.Y);
        double maxY = outline.Max((XYZ point) => point.Y);
        double width = maxX - minX;
        double height = maxY - minY;
        if (width <= 0.0 || height <= 0.0)
        {
            return;
        }
        // Takes the smaller of the two axis scales so the whole outline fits. For a 600 by 400 px
        // viewport and a 10 ft by 1 ft outline, scale = min(508/10, 308/1) = 50.8 px per ft, so
        // the width decides.
        double scale = Math.Min((_viewportWidth - 92.0) / width, (_viewportHeight - 92.0) / height);
        double cx = _viewportWidth / 2.0;
        double cy = _viewportHeight / 2.0;
        double midX = (minX + maxX) / 2.0;
        double midY = (minY + maxY) / 2.0;
        // Centres the outline's bounding box on the viewport centre. Y is subtracted because
        // screen Y grows downward.
        Func<XYZ, Point> project = delegate(XYZ point)
        {
            return new Point(cx + (point.X - midX) * scale, cy - (point.Y - midY) * scale);
        };
        // ZIndex orders the layers: concrete 0, horizontal loop 3, boundary ties 4, cross-ties 5,
        // bars 6, boundary bars 7, text 10.
        Outlines.Add(new PreviewPolygon
        {
            Points = ToPointCollection(outline, project),
            Fill = PreviewBrushes.Concrete,
            Stroke = PreviewBrushes.ConcreteEdge,
            StrokeThickness = 1.6,
            ZIndex = 0
        });
        // The horizontal tie loop is drawn only when there is at least one horizontal elevation
        // and the offset loop has at least three points.
        if (_layout.HorizontalElevations.Count > 0 && _layout.OffsetLoopHorizontal.Count >= 3)
        {
            Outlines.Add(new PreviewPolygon
            {
                Points = ToPointCollection(_layout.OffsetLoopHorizontal, project),
                Fill = null,
                Stroke = PreviewBrushes.Stirrup,
                StrokeThickness = 1.8,
                ZIndex = 3,
                ToolTip = $"水平封閉箍筋 {_layout.HorizontalElevations.Count} 道；完整重疊，偏移後無裸端"
            });
        }
        // The boundary toggle hides tie loops and cross-ties here and boundary bars further down,
        // but not the distributed bars.
        if (_showBoundaries)
        {
            foreach (BoundaryElementLayout boundaryElement in _layout.BoundaryElements)
            {
                foreach (TieLoopLayout tieLoop in boundaryElement.TieLoops)
                {
                    Outlines.Add(new PreviewPolygon
                    {
                        Points = ToPointCollection(tieLoop.Corners, project),
                        Fill = null,
                        Stroke = PreviewBrushes.Boundary,
                        StrokeThickness = 1.8,
                        ZIndex = 4,
                        ToolTip = $"第 {boundaryElement.NodeIndex + 1} 個加強邊緣元件箍筋，間距 {Units.FeetToCm(boundaryElement.TieSpacing):F1} cm"
                    });
                }
                foreach (CrossTieLayout crossTie in boundaryElement.CrossTies)
                {
                    Point start = project(crossTie.Start);
                    Point end = project(crossTie.End);
                    Guides.Add(new PreviewLine
                    {
                        Left = start.X,
                        Top = start.Y,
                        DeltaX = end.X - start.X,
                        DeltaY = end.Y - start.Y,
                        Stroke = PreviewBrushes.Hook,
                        StrokeThickness = 1.6,
                        ZIndex = 5
                    });
                }
            }
        }
        // Bar dot size follows the model scale, with a 4 px floor so bars stay visible when a long
        // wall is drawn small.
        double dotSize = Math.Max(4.0, Units.CmToFeet(1.2) * scale);
        foreach (VerticalBarPlacement verticalBar in _layout.VerticalBars)
        {
            // Bars inside a boundary element are skipped here, because they are drawn below from
            // the boundary layout, larger and on top.
            if (!verticalBar.InBoundaryElement)
            {
                Point centre = project(verticalBar.Position);
                Bars.Add(new PreviewBar
                {
                    Left = centre.X - dotSize / 2.0,
                    Top = centre.Y - dotSize / 2.0,
                    Diameter = dotSize,
                    Fill = PreviewBrushes.BarFace,
                    ZIndex = 6,
                    ToolTip = "等間距主筋；以牆水平面上的投影位置表示"
                });
            }
        }
        if (_showBoundaries)
        {
            // Boundary bars are 1.35 times the distributed bar size, so at the 4 px floor they are
            // 5.4 px.
            double diameter = dotSize * 1.35;
            foreach (BoundaryElementLayout boundaryElement in _layout.BoundaryElements)
            {
                foreach (XYZ barPosition in boundaryElement.BarPositions)
                {
                    Point centre = project(barPosition);
                    Bars.Add(new PreviewBar
                    {
                        Left = centre.X - diameter / 2.0,
                        Top = centre.Y - diameter / 2.0,
                        Diameter = diameter,
                        Fill = PreviewBrushes.BarCorner,
                        ZIndex = 7,
                        ToolTip = "加強邊緣元件主筋 #" + (boundaryElement.NodeIndex + 1)
                    });
                }
            }
        }
        Annotations.Add(new PreviewText
        {
            Left = 12.0,
            Top = 10.0,
            Text = $"Placa 厚度 {Units.FeetToCm(_placa.Thickness):F1} cm，展開長度 {Units.FeetToCm(_placa.DevelopedLength):F1} cm",
            Fill = PreviewBrushes.Dimension,
            ZIndex = 10
        });
        // The second line sits 24 px above the bottom edge, so it moves with the viewport height.
        Annotations.Add(new PreviewText
        {
            Left = 12.0,
            Top = _viewportHeight - 24.0,
            Text = $"水平封箍 {_layout.HorizontalElevations.Count} 道；加強邊緣元件箍筋 {_layout.BoundaryElements.Sum((BoundaryElementLayout element) => element.TieLoops.Count())} 組",
            Fill = PreviewBrushes.Dimension,
            ZIndex = 10
        });
    }
    private static PointCollection ToPointCollection(IReadOnlyList<XYZ> points, Func<XYZ, Point> project)
    {
        PointCollection pointCollection = new PointCollection();
        foreach (XYZ point in points)
        {
            pointCollection.Add(project(point));
        }
        // Freezing makes the collection read-only, which also lets WPF share it across threads.
        pointCollection.Freeze();
        return pointCollection;
    }
}
