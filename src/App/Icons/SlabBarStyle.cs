/*
 * Supplies the preview's fixed brushes and text labels for bar roles and bricks. Brick brushes are
 * parsed once from colour strings and frozen for sharing. Roles outside the three known ones fall
 * back to a default brush and label.
 */
using System.Windows;
using System.Windows.Media;
using MelteLor;

namespace App.Icons;

#nullable enable

internal static class SlabBarStyle
{
    /// <summary>The colour a bar is drawn in.</summary>
    public static Brush BrushForRole(SlabBarRole role)
    {
        return role switch
        {
            SlabBarRole.Positive => PreviewBrushes.BarCorner,
            SlabBarRole.Negative => PreviewBrushes.Hook,
            SlabBarRole.Temperature => PreviewBrushes.Stirrup,
            _ => PreviewBrushes.BarFace
        };
    }

    public static readonly Brush Brick = Frozen(Resources.Messages.Vb());
    public static readonly Brush BrickEdge = Frozen(Resources.Messages.VC());

    /// <summary>
    /// Freezing makes the brush immutable, so the static fields can be shared across the whole
    /// preview.
    /// </summary>
    private static Brush Frozen(string colour)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colour));
        brush.Freeze();
        return brush;
    }

    public static string LabelForRole(SlabBarRole role)
    {
        return role switch
        {
            SlabBarRole.Positive => Resources.Messages.VA(), SlabBarRole.Negative => Resources.Messages.Va(), SlabBarRole.Temperature => Resources.Messages.VB(), _ => Resources.Messages.gN()
        };
    }
}
