/*
 * Converts lengths between centimetres or millimetres and Revit's internal units through UnitUtils
 * with explicit unit ids. The result does not depend on the document's display units. Every stored
 * length in the other files is in these internal units, and it is converted to centimetres only
 * for text.
 */
using Autodesk.Revit.DB;

namespace MelteLor
{
    /// <summary>
    /// Conversión de unidades GUI ↔ internas de Revit.
    /// Revit siempre trabaja en pies, independiente del "display unit system"
    /// del documento. Este helper garantiza conversiones correctas
    /// siempre, incluso en proyectos en pulgadas o metros.
    /// </summary>
    public static class Units
    {
        /// <summary>Centímetros → pies (internal de Revit).</summary>
        public static double CmToFeet(double centimeters)
        {
            // For example, 30 cm becomes 30 / 30.48 ≈ 0.984 internal units.
            return UnitUtils.ConvertToInternalUnits(
                centimeters,
                UnitTypeId.Centimeters
            );
        }

        /// <summary>Pies (internal) → centímetros.</summary>
        public static double FeetToCm(double feet)
        {
            // This is the inverse of CmToFeet, for example 0.5 internal units becomes 15.24 cm.
            return UnitUtils.ConvertFromInternalUnits(
                feet,
                UnitTypeId.Centimeters
            );
        }

        /// <summary>Milímetros → pies.</summary>
        public static double MmToFeet(double millimeters)
        {
            // For example, 304.8 mm becomes exactly 1.0.
            return UnitUtils.ConvertToInternalUnits(
                millimeters,
                UnitTypeId.Millimeters
            );
        }

        /// <summary>Pies → milímetros.</summary>
        public static double FeetToMm(double feet)
        {
            // For example, 0.1 becomes 30.48 mm.
            return UnitUtils.ConvertFromInternalUnits(
                feet,
                UnitTypeId.Millimeters
            );
        }
    }
}
