/*
 * Describes one band of evenly spaced stirrups along the column, with spacing in feet, shown as
 * text in centimetres.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace MelteLor
{
    /// <summary>
    /// Una franja de estribos a lo largo del eje del pilar: <see cref="Count"/> estribos
    /// desde <see cref="StartElevation"/>, cada <see cref="Spacing"/>.
    /// </summary>
    public sealed class StirrupRun
    {
        public double StartElevation { get; set; }
        public int Count { get; set; }
        public double Spacing { get; set; }
        public string Label { get; set; } = string.Empty;

        /// <summary>
        /// The last stirrup sits Count − 1 spacings above the first, so start 1.0, Count 5 and
        /// spacing 0.5 give 3.0.
        /// </summary>
        public double EndElevation => StartElevation + (Count - 1) * Spacing;

        public override string ToString() =>
            $"{Count} × {Units.FeetToCm(Spacing):0.#}  ·  {Label}";
    }
}
