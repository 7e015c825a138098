/*
 * Three immutable value types that describe heights along a column: joint bands, segments between
 * two heights, and named model levels.
 */
using Autodesk.Revit.DB;

namespace MelteLor
{
    /// <summary>
    /// Junta de la columna entre dos alturas.
    /// </summary>
    public readonly struct JointZone
    {
        public JointZone(double bottom, double top) { Bottom = bottom; Top = top; }

        public double Bottom { get; }
        public double Top { get; }
        /// <summary>
        /// Thickness is not checked for sign, so it is negative when Top lies below Bottom.
        /// </summary>
        public double Thickness => Top - Bottom;
    }

    /// <summary>
    /// Un tramo de la columna entre dos alturas.
    /// </summary>
    public readonly struct ColumnSegment
    {
        public ColumnSegment(double bottom, double top) { Bottom = bottom; Top = top; }

        public double Bottom { get; }
        public double Top { get; }
        /// <summary>
        /// Length is also not checked for sign. For example, Bottom 3 and Top 13 gives 10.
        /// </summary>
        public double Length => Top - Bottom;
    }

    /// <summary>
    /// Nivel del modelo (Level de Revit) con su altimetría propia.
    /// </summary>
    public readonly struct LevelMark
    {
        /// <summary>
        /// Name is stored as given and may be null.
        /// </summary>
        public LevelMark(string name, double elevation) { Name = name; Elevation = elevation; }

        public string Name { get; }
        public double Elevation { get; }
    }
}
