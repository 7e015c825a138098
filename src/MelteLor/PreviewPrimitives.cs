/*
 * Plain, mutable description objects for preview drawings, plus a shared colour palette. Every
 * primitive carries Left, Top and ZIndex from PreviewShape and adds only the size, geometry,
 * brush, dash pattern or tooltip fields its kind needs, with a stroke thickness default that
 * differs per type. PreviewBrushes builds each colour once from a hex string and freezes it, and
 * ForZoneLabel maps a zone label to one of those brushes.
 */
using System.Windows;
using System.Windows.Media;

namespace MelteLor
{
    /// <summary>
    /// Holds only placement and stacking order, which every primitive shares; it has no drawing
    /// data of its own.
    /// </summary>
    public abstract class PreviewShape
    {
        public double Left { get; set; }
        public double Top { get; set; }
        public int ZIndex { get; set; }
    }

    public sealed class PreviewRect : PreviewShape
    {
        public double Width { get; set; }
        public double Height { get; set; }
        public double CornerRadius { get; set; }
        public Brush? Stroke { get; set; }
        public Brush? Fill { get; set; }
        public DoubleCollection? DashArray { get; set; }
        public double StrokeThickness { get; set; } = 1;
    }

    public sealed class PreviewPath : PreviewShape
    {
        public double Width { get; set; }
        public double Height { get; set; }
        public System.Windows.Media.Geometry? Data { get; set; }
        public Brush? Stroke { get; set; }
        public double StrokeThickness { get; set; } = 1.5;
    }

    public sealed class PreviewPolygon : PreviewShape
    {
        /// <summary>
        /// Points, ToolTip and Text start empty rather than null, whereas Fill, Stroke and
        /// DashArray may be null.
        /// </summary>
        public PointCollection Points { get; set; } = new PointCollection();
        public Brush? Fill { get; set; }
        public Brush? Stroke { get; set; }
        public DoubleCollection? DashArray { get; set; }
        public string ToolTip { get; set; } = string.Empty;
        public double StrokeThickness { get; set; } = 1.2;
    }

    public sealed class PreviewBar : PreviewShape
    {
        public double Diameter { get; set; }
        public Brush? Fill { get; set; }
        public string ToolTip { get; set; } = string.Empty;
    }

    public sealed class PreviewLine : PreviewShape
    {
        public double DeltaX { get; set; }
        public double DeltaY { get; set; }
        public Brush? Stroke { get; set; }
        public DoubleCollection? DashArray { get; set; }
        public double StrokeThickness { get; set; } = 1.4;
    }

    public sealed class PreviewText : PreviewShape
    {
        public double Angle { get; set; }
        public double TickWidth { get; set; }
        public Brush? Fill { get; set; }
        public string Text { get; set; } = string.Empty;
    }

    /// <summary>
    /// 預覽繪製共用的凍結畫刷色系。
    /// </summary>
    public static class PreviewBrushes
    {
        private static Brush Make(string hex)
        {
            // ConvertFromString returns an object that is cast to Color. A malformed string would
            // throw while the static fields are initialized. Freezing keeps the shared static
            // brushes read-only and usable from any thread.
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }

        public static readonly Brush Concrete = Make("#EAECF1");
        public static readonly Brush ConcreteEdge = Make("#A8AEB7");
        public static readonly Brush CoverLine = Make("#D14B42");
        public static readonly Brush Stirrup = Make("#E08A1E");
        public static readonly Brush StirrupDense = Make("#9C5A12");
        public static readonly Brush StirrupJoint = Make("#B23A2F");
        /// <summary>
        /// Several fields are built from identical strings but are still separate brush instances.
        /// </summary>
        public static readonly Brush BarCorner = Make("#B23A2F");
        public static readonly Brush BarFace = Make("#E08A1E");
        public static readonly Brush Dimension = Make("#3F4654");
        public static readonly Brush Level = Make("#5A6172");
        public static readonly Brush Hook = Make("#C0392B");
        public static readonly Brush Problem = Make("#C0392B");
        public static readonly Brush Axis = Make("#D14B42");
        public static readonly Brush Boundary = Make("#6F7686");

        public static readonly Brush SegmentCut = Make("#9CA3AF");

        public static readonly Brush Beam = Make("#7C3AAD");

        public static readonly Brush MeshX = Make("#B23A2F");
        public static readonly Brush MeshY = Make("#E08A1E");

        /// <summary>
        /// Matching is exact and case-sensitive, so any other label, including null, gets
        /// StirrupDense.
        /// </summary>
        public static Brush ForZoneLabel(string label) => label switch
        {
            "Joint" => StirrupJoint,
            "Stirrup" => Stirrup,
            _ => StirrupDense,
        };
    }
}
