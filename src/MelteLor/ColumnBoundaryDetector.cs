/*
 * ColumnBoundary records one limit of the clear height, and ColumnGeometry holds what was read
 * from one column. That includes a rectangular or circular section, a local frame, base and top
 * elevations, levels, joints, linked columns above and below, and the two boundaries. ClearBottom
 * and ClearTop use a boundary's Elevation only when it is detected. Otherwise they fall back to
 * the column's base or top, and ClearHeight is their difference. PointAt and ToLocal move between
 * world points and section coordinates (u, v), and ContainsInPlan builds on ToLocal. Lengths are
 * kept in internal units and converted to centimetres only for display text.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace MelteLor
{
    /// <summary>
    /// Un limite superior (corte) o inferior (junta) del detalle: su elevacion
    /// medida contra la columna y de que elemento provino.
    /// </summary>
    public sealed class ColumnBoundary
    {
        /// <summary>Sin detectar: amarra al final de la columna.</summary>
        public static ColumnBoundary NotDetected(string role, double fallbackElevation)
            => new ColumnBoundary { Role = role, Elevation = fallbackElevation, IsDetected = false };

        /// <summary>
        /// Role is free text that describes the boundary and has no effect on any calculation.
        /// </summary>
        public string Role { get; set; } = string.Empty; // Corte superior / Junta inferior
        public ElementId ElementId { get; set; } = ElementId.InvalidElementId;
        public string CategoryName { get; set; } = string.Empty;
        public double Elevation { get; set; }
        public double Thickness { get; set; }
        public double Width { get; set; }
        /// <summary>
        /// When IsDetected is false, Elevation is ignored by ClearTop and ClearBottom, and Describe
        /// does not print it.
        /// </summary>
        public bool IsDetected { get; set; }
        public bool IsManual { get; set; }

        public string Describe()
        {
            // An undetected boundary returns fixed text whatever its Elevation holds.
            if (!IsDetected) return "amarra al final de la columna";
            // For example, Elevation 10 becomes 304.8 cm and prints as "305 cm" with the "0"
            // format, with " (manual)" appended when IsManual is set.
            return $"{CategoryName} a {Units.FeetToCm(Elevation):0} cm" +
                   (IsManual ? " (manual)" : string.Empty);
        }
    }

    /// <summary>
    /// Lo detectado sobre una columna estructural: sección, orientación,
    /// alturas y niveles. Es la base con la que se genera el detalle.
    /// </summary>
    public sealed class ColumnGeometry
    {
        public ElementId ColumnId { get; set; } = ElementId.InvalidElementId;
        public string ColumnName { get; set; } = string.Empty;
        public string TypeName { get; set; } = string.Empty;

        /// <summary>
        /// The identity default makes PointAt and ToLocal use world X and Y with the origin at
        /// zero.
        /// </summary>
        public Transform LocalSystem { get; set; } = Transform.Identity;

        public double Width { get; set; }
        public double Depth { get; set; }

        public bool IsCircular { get; set; }
        public double Diameter { get; set; }

        /// <summary>
        /// Radius is derived from Diameter only. It is zero for a rectangular column whose Diameter
        /// was never set.
        /// </summary>
        public double Radius => Diameter * 0.5;

        /// <summary>
        /// For example, a 1 by 1.5 rectangular section prints as "30.5 × 45.7 cm" under the "0.#"
        /// format.
        /// </summary>
        public string SectionText => IsCircular
            ? $"Ø{Units.FeetToCm(Diameter):0.#} cm"
            : $"{Units.FeetToCm(Width):0.#} × {Units.FeetToCm(Depth):0.#} cm";

        // ── Alturas ──────────────────────────────────────────────────────────

        public double BaseElevation { get; set; }
        public double TopElevation { get; set; }

        /// <summary>
        /// Height is not checked for sign, so it is negative if TopElevation is below
        /// BaseElevation.
        /// </summary>
        public double Height => TopElevation - BaseElevation;

        public double Cover { get; set; }
        public bool CoverIsUniform { get; set; } = true;

        /// <summary>Alturas absolutas de cada nivel intermedio, en orden ascendente.</summary>
        public System.Collections.Generic.IReadOnlyList<double> IntermediateLevelElevations { get; set; }
            = System.Array.Empty<double>();

        /// <summary>
        /// Juntas detectadas a lo largo de la columna.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<JointZone> Joints { get; set; }
            = System.Array.Empty<JointZone>();

        public bool ContinuesAbove { get; set; }

        /// <summary>
        /// Columnas enlazadas encima y debajo; null si no hay.
        /// </summary>
        public ColumnGeometry? ColumnAbove { get; set; }
        public ColumnGeometry? ColumnBelow { get; set; }

        /// <summary>
        /// Only IntermediateLevelElevations decides this, not Levels. A column whose levels are all
        /// at its ends is not multi-level.
        /// </summary>
        public bool IsMultiLevel => IntermediateLevelElevations.Count > 0;

        /// <summary>Niveles del modelo (Level de Revit) con su nombre y altimetría.</summary>
        public System.Collections.Generic.IReadOnlyList<LevelMark> Levels { get; set; }
            = System.Array.Empty<LevelMark>();

        /// <summary>Tope de la zona de estribos (corte) y fondo de la junta inferior.</summary>
        public ColumnBoundary TopBoundary { get; set; } = new ColumnBoundary();
        public ColumnBoundary BottomBoundary { get; set; } = new ColumnBoundary();

        /// <summary>Luz libre: hasta el corte de arriba y desde la junta de abajo.</summary>
        public double ClearBottom => BottomBoundary.IsDetected
            ? BottomBoundary.Elevation : BaseElevation;
        /// <summary>
        /// For example, base 0, top 10, bottom boundary detected at 1 and top boundary undetected
        /// gives a ClearHeight of 9.
        /// </summary>
        public double ClearTop => TopBoundary.IsDetected
            ? TopBoundary.Elevation : TopElevation;
        public double ClearHeight => ClearTop - ClearBottom;
        public bool HasBoundaries => TopBoundary.IsDetected || BottomBoundary.IsDetected;

        // ── Geometría en ejes locales ────────────────────────────────────────

        /// <summary>Punto del mundo en (u, v) locales a la altura indicada.</summary>
        public XYZ PointAt(double u, double v, double elevation)
            => LocalSystem.Origin
               + LocalSystem.BasisX * u
               + LocalSystem.BasisY * v
               + XYZ.BasisZ * (elevation - BaseElevation);

        /// <summary>Proyección de un punto del mundo al plano local (u, v).</summary>
        public (double U, double V) ToLocal(XYZ point)
        {
            // The offset from the origin is projected onto BasisX and BasisY, and its vertical
            // part is dropped. Because PointAt adds (elevation − BaseElevation) to the origin,
            // this is the inverse of PointAt for unit, orthogonal basis vectors.
            var delta = point - LocalSystem.Origin;
            return (delta.DotProduct(LocalSystem.BasisX), delta.DotProduct(LocalSystem.BasisY));
        }

        public string Describe()
        {
            if (IsCircular)
            {
                // Height in centimetres is divided by 100 to print metres. For example, Height
                // 11.48 becomes 349.9 cm and prints as "3.50 m".
                return $"{ColumnName}: Ø{Units.FeetToCm(Diameter):0.#} cm × {Units.FeetToCm(Height) / 100.0:0.00} m, " +
                       $"recub. {Units.FeetToCm(Cover):0.#} cm";
            }

            return $"{ColumnName}: {Units.FeetToCm(Width):0.#} × {Units.FeetToCm(Depth):0.#} cm × {Units.FeetToCm(Height) / 100.0:0.00} m, " +
                   $"recub. {Units.FeetToCm(Cover):0.#} cm";
        }

        /// <summary>¿El punto en planta cae dentro del perímetro de la columna?</summary>
        public bool ContainsInPlan(XYZ point)
        {
            var (u, v) = ToLocal(point);
            // (u, v) is measured from LocalSystem.Origin, so the test treats the origin as the
            // section centre.
            if (IsCircular)
            {
                // The 1e-7 tolerance lets points on the perimeter count as inside despite
                // rounding. For example, with Diameter 2, a point at u = 1, v = 0 passes.
                return u * u + v * v <= (Radius + 1e-7) * (Radius + 1e-7);
            }

            // For example, with Width 2 and Depth 1, a point at u = 1.0000001, v = 0.5 still
            // counts as inside.
            return Math.Abs(u) <= Width * 0.5 + 1e-7
                && Math.Abs(v) <= Depth * 0.5 + 1e-7;
        }
    }
}
