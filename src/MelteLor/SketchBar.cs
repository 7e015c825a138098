/*
 * Holds one bar of a section sketch as a mutable record of its id, position in the member plane,
 * Revit bar type, role and schedule key. Position and Diameter are worked out from the stored
 * fields on every read, so they always follow the latest edits. SectionSketch.Clone relies on
 * Clone to give a detached sketch whose bars can be moved without touching the original.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace MelteLor
{
    /// <summary>One bar of the sketch, positioned in the member plane by
    /// <see cref="HorizontalPosition"/> and <see cref="VerticalPosition"/>.</summary>
    public sealed class SketchBar
    {
        /// <summary>Stable identifier referenced by the ties.</summary>
        public int Id { get; set; }

        /// <summary>Horizontal coordinate in the member plane.</summary>
        public double HorizontalPosition { get; set; }

        /// <summary>Vertical coordinate in the member plane.</summary>
        public double VerticalPosition { get; set; }

        /// <summary>The Revit bar type this bar is modelled with.</summary>
        public RebarBarType BarType { get; set; } = null!;

        /// <summary>What the bar is there for.</summary>
        public SketchBarRole Role { get; set; } = SketchBarRole.Face;

        /// <summary>
        /// Defaults to -1 and is carried over by Clone.
        /// </summary>
        public int ScheduleKey { get; set; } = -1;

        /// <summary>The bar's position in the member plane.</summary>
        public SectionPoint Position => new SectionPoint(HorizontalPosition, VerticalPosition);

        /// <summary>Bar diameter in Revit internal units, zero when no type is assigned.</summary>
        public double Diameter => BarType == null ? 0 : BarType.BarModelDiameter;

        /// <summary>
        /// Only the plain values are duplicated; the copy refers to the same RebarBarType object.
        /// </summary>
        public SketchBar Clone()
        {
            return new SketchBar
            {
                Id = Id,
                HorizontalPosition = HorizontalPosition,
                VerticalPosition = VerticalPosition,
                BarType = BarType!,
                Role = Role,
                ScheduleKey = ScheduleKey,
            };
        }
    }
}
