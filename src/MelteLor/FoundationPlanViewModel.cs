/*
 * Turns one pad and its planned bar sets into shapes for a WPF plan preview. The preview has a
 * concrete outline, a dashed cover line, one line per bar, and dimension and axis labels. Update
 * stores the inputs. Any change to the viewport size or the shown layer redraws the preview in
 * UpdateModel, which clears the three observable collections and refills them. Only sets of the
 * chosen layer are drawn, and drawing stops after 400 bars in total.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
namespace MelteLor { /// <summary>
/// Plan view of one foundation and its bars. Only the layer currently shown
/// gets drawn; the other is ignored so the picture stays readable.
/// </summary>
public sealed class FoundationPlanViewModel : ObservableObject
{
    private const double Margin = 48.0;
    private const int MaxBarsDrawn = 400;

    /// <summary>
    /// If either viewport dimension is below 96, nothing is drawn.
    /// </summary>
    private double _viewportWidth;
    private double _viewportHeight;
    private MeshLayer _layer;
    private FoundationGeometry? _geometry;
    private System.Collections.Generic.IReadOnlyList<MeshBarSet>? _sets;
    private double _coverSides;

    public ObservableCollection<PreviewRect>  BackgroundShapes { get; } = new ObservableCollection<PreviewRect>();
    public ObservableCollection<PreviewLine>  Bars             { get; } = new ObservableCollection<PreviewLine>();
    public ObservableCollection<PreviewText>  Annotations      { get; } = new ObservableCollection<PreviewText>();

    public double ViewportWidth
    {
        get => _viewportWidth;
        set
        {
            // UpdateModel runs only when Set reports that the value changed, so assigning the same
            // size again does not redraw.
            if (Set(ref _viewportWidth, value, Resources.Messages.awQ()))
            {
                UpdateModel();
            }
        }
    }
    public double ViewportHeight
    {
        get => _viewportHeight;
        set
        {
            if (Set(ref _viewportHeight, value, Resources.Messages.awq()))
            {
                UpdateModel();
            }
        }
    }

    public MeshLayer Layer
    {
        get => _layer;
        set
        {
            if (Set(ref _layer, value, Resources.Messages.aWI()))
            {
                UpdateModel();
            }
        }
    }

    public bool ShowBottom
    {
        get => _layer == MeshLayer.Bottom;
        set
        {
            // Assigning false leaves the layer as it is, and the two property-changed
            // notifications are raised either way.
            if (value)
            {
                Layer = MeshLayer.Bottom;
            }
            OnPropertyChanged(Resources.Messages.aXV());
            OnPropertyChanged(Resources.Messages.aXv());
        }
    }
    public bool ShowTop
    {
        get => _layer == MeshLayer.Top;
        set
        {
            if (value)
            {
                Layer = MeshLayer.Top;
            }
            OnPropertyChanged(Resources.Messages.aXv());
            OnPropertyChanged(Resources.Messages.aXV());
        }
    }

    /// <summary>
    /// Passing null geometry or sets clears the preview. coverSides is in feet, like the geometry.
    /// </summary>
    public void Update(FoundationGeometry? geometry, System.Collections.Generic.IReadOnlyList<MeshBarSet>? sets, double coverSides)
    {
        _geometry = geometry;
        _sets = sets;
        _coverSides = coverSides;
        UpdateModel();
    }

    private void UpdateModel()
    {
        // The collections are cleared first, so every early return below leaves an empty preview.
        BackgroundShapes.Clear();
        Bars.Clear();
        Annotations.Clear();

        if (_geometry == null || _sets == null || _viewportWidth < 96d || _viewportHeight < 96d)
        {
            return;
        }

        double lengthX = _geometry.LengthX;
        double lengthY = _geometry.LengthY;
        if (lengthX <= 0.0 || lengthY <= 0.0)
        {
            return;
        }

        // 48 px are kept on every side and the slab is fitted to the tighter axis. For a 400 × 300
        // viewport and a 10 × 5 ft pad, 304/10 = 30.4 and 204/5 = 40.8, so the scale is 30.4 px
        // per foot and the slab is drawn 304 × 152.
        double scale = Math.Min((_viewportWidth - 96d) / lengthX, (_viewportHeight - 96d) / lengthY);
        double cx = _viewportWidth / 2d;
        double cy = _viewportHeight / 2d;
        double halfWidth = lengthX * scale / 2d;
        double halfHeight = lengthY * scale / 2d;

        BackgroundShapes.Add(new PreviewRect
        {
            Left = cx - halfWidth,
            Top = cy - halfHeight,
            Width = halfWidth * 2d,
            Height = halfHeight * 2d,
            Fill = PreviewBrushes.Concrete,
            Stroke = PreviewBrushes.ConcreteEdge,
            StrokeThickness = 1.5,
            ZIndex = 0
        });

        double cover = _coverSides * scale;
        // The dashed cover outline is skipped when 1 px or less would remain between it and the
        // slab edge on either axis.
        if (halfWidth - cover > 1d && halfHeight - cover > 1d)
        {
            BackgroundShapes.Add(new PreviewRect
            {
                Left = cx - halfWidth + cover,
                Top = cy - halfHeight + cover,
                Width = (halfWidth - cover) * 2d,
                Height = (halfHeight - cover) * 2d,
                Stroke = PreviewBrushes.CoverLine,
                StrokeThickness = 1.0,
                DashArray = new System.Windows.Media.DoubleCollection { 4d, 3d },
                ZIndex = 1
            });
        }

        // Local coordinates are measured from the slab centre, and y is negated because screen Y
        // grows downward.
        double Px(double x) => cx + (x * scale);
        double Py(double y) => cy - (y * scale);

        int drawn = 0;
        // All sets share the counter, so once 400 bars are drawn the later sets add nothing.
        foreach (MeshBarSet set in _sets.Where((MeshBarSet barSet) => barSet.Layer == _layer))
        {
            var brush = set.Direction == MeshDirection.X ? PreviewBrushes.MeshX : PreviewBrushes.MeshY;
            // Lines are at least 1.2 px thick, so thin bars stay visible at small scales.
            double thickness = Math.Max(1.2, set.BarType.BarModelDiameter * scale);
            for (int i = 0; i < set.Count && drawn < MaxBarsDrawn; i++, drawn++)
            {
                double transversal = set.FirstOffset + (i * set.Spacing);
                if (set.Direction == MeshDirection.X)
                {
                    // X bars start at StartCoordinate and extend right by the scaled length, at Z
                    // index 2, beneath the Y bars.
                    Bars.Add(new PreviewLine
                    {
                        Left = Px(set.StartCoordinate),
                        Top = Py(transversal),
                        DeltaX = set.BarLength * scale,
                        DeltaY = 0d,
                        Stroke = brush,
                        StrokeThickness = thickness,
                        ZIndex = ((set.Direction == MeshDirection.X) ? 2 : 3)
                    });
                }
                else
                {
                    // Top is the far end of the bar because the Y axis is flipped, and the line
                    // then extends downward by the scaled length.
                    Bars.Add(new PreviewLine
                    {
                        Left = Px(transversal),
                        Top = Py(set.StartCoordinate + set.BarLength),
                        DeltaX = 0d,
                        DeltaY = set.BarLength * scale,
                        Stroke = brush,
                        StrokeThickness = thickness,
                        ZIndex = 3
                    });
                }
            }
        }

        // The X dimension sits 12 px below the slab and the Y dimension sits left of it, rotated a
        // quarter turn. Both use qY() with the length in centimetres.
        Annotations.Add(new PreviewText
        {
            Left = cx - 28d,
            Top = cy + halfHeight + 12d,
            Text = string.Format(Resources.Messages.qY(), Units.FeetToCm(lengthX)),
            Fill = PreviewBrushes.Dimension,
            ZIndex = 4
        });
        Annotations.Add(new PreviewText
        {
            Left = cx - halfWidth - 36d,
            Top = cy + 28d,
            Angle = -90d,
            Text = string.Format(Resources.Messages.qY(), Units.FeetToCm(lengthY)),
            Fill = PreviewBrushes.Dimension,
            ZIndex = 4
        });
        // The two axis labels go to the right of the slab at mid height and above the slab.
        Annotations.Add(new PreviewText
        {
            Left = cx + halfWidth + 8d,
            Top = cy - 8d,
            Text = Resources.Messages.aXW(),
            Fill = PreviewBrushes.Axis,
            ZIndex = 4
        });
        Annotations.Add(new PreviewText
        {
            Left = cx - 8d,
            Top = cy - halfHeight - 22d,
            Text = Resources.Messages.aXw(),
            Fill = PreviewBrushes.Axis,
            ZIndex = 4
        });
    }
}
}
