/*
 * Holds the settings the dialog collects and the generator reads: stirrup zones, the longitudinal
 * bar layout, the transverse bar definition and general options. Lengths are stored in internal
 * units, and the FromCm helpers convert the centimetre values typed by the user.
 * LongitudinalDefinition resolves the bar type of each corner and face, falling back to
 * CornerBarType when none is set. StirrupDefinition splits its Zones list into the single
 * remainder zone and the counted zones that can actually be laid out.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Structure;

namespace MelteLor
{
    /// <summary>
    /// Disposición de una zona de estribos: cuántas vueltas y a qué paso,
    /// medida desde la junta inferior hacia arriba (y espejada en la superior).
    /// </summary>
    public sealed class StirrupZoneDefinition
    {
        /// <summary>
        /// Quantity is only meaningful when IsRemainder is false. A zone with Quantity 0 or less is
        /// left out of ExplicitZones.
        /// </summary>
        public int Quantity { get; set; }
        /// <summary>Paso interno en pies.</summary>
        public double Spacing { get; set; }

        /// <summary>
        /// Zona que llena el resto de la altura con su paso; no lleva cantidad.
        /// </summary>
        public bool IsRemainder { get; set; }

        /// <summary>
        /// For example, FromCm(5, 10) gives five stirrups with a Spacing of about 0.328 internal
        /// units.
        /// </summary>
        public static StirrupZoneDefinition FromCm(int quantity, double spacingCm)
            => new StirrupZoneDefinition { Quantity = quantity, Spacing = Units.CmToFeet(spacingCm) };

        /// <summary>
        /// Quantity is forced to 0 and IsRemainder to true. The zone is then only reachable through
        /// Remainder and never through ExplicitZones.
        /// </summary>
        public static StirrupZoneDefinition RemainderFromCm(double spacingCm)
            => new StirrupZoneDefinition { Quantity = 0, Spacing = Units.CmToFeet(spacingCm), IsRemainder = true };
    }

    /// <summary>
    /// Armadura longitudinal: esquinas más un número de barras por cara entre
    /// ellas, hasta el tope del piso.
    /// </summary>
    public sealed class LongitudinalDefinition
    {
        /// <summary>
        /// The four corner bars are always counted, and the face counts are added as given. For
        /// example, 2 + 2 + 1 + 1 intermediates gives 10 bars.
        /// </summary>
        public int TotalBarCount => 4 + FrontCount + BackCount + LeftCount + RightCount;

        /// <summary>True = la misma barra en las cuatro esquinas.</summary>
        public bool EqualizeCorners { get; set; } = true;

        /// <summary>
        /// Barra de esquina; también es el tipo por defecto de las esquinas y
        /// caras sin tipo asignado.
        /// </summary>
        public RebarBarType CornerBarType { get; set; }

        /// <summary>Tipo de barra por esquina; null usa CornerBarType.
        /// Se ignoran cuando EqualizeCorners es true.</summary>
        public RebarBarType TopLeftBarType { get; set; }
        public RebarBarType TopRightBarType { get; set; }
        public RebarBarType BottomLeftBarType { get; set; }
        public RebarBarType BottomRightBarType { get; set; }


        public int FrontCount { get; set; }
        public int BackCount { get; set; }
        public int LeftCount { get; set; }
        public int RightCount { get; set; }

        /// <summary>Tipo por cara; null usa CornerBarType.</summary>
        public RebarBarType FrontBarType { get; set; }
        public RebarBarType BackBarType { get; set; }
        public RebarBarType LeftBarType { get; set; }
        public RebarBarType RightBarType { get; set; }

        /// <summary>
        /// Gancho en la punta inferior.
        /// </summary>
        public bool UseBottomHook { get; set; }

        /// <summary>
        /// Si es true los ganchos inferiores SOLO se aplican a columnas sobre
        /// cimentación. Sobre todo lo demás (columna o muro) la barra termina sin
        /// gancho (extremo recto).
        /// </summary>
        public bool BottomHookOnlyOnFoundation { get; set; }

        /// <summary>Gancho en la punta superior.</summary>
        public bool UseTopHook { get; set; }
        public RebarHookType BottomHookType { get; set; }
        public RebarHookType TopHookType { get; set; }

        /// <summary>
        /// Hacia adentro o hacia afuera de la sección.
        /// </summary>
        public HookBendDirection BendDirection { get; set; }

        /// <summary>Barra de una esquina concreta.</summary>
        public RebarBarType BarTypeForCorner(SectionCorner corner)
        {
            // When EqualizeCorners is true, the four per-corner types are skipped even if they are
            // set.
            if (EqualizeCorners) return CornerBarType;
            RebarBarType typeForCorner;
            switch (corner)
            {
                case SectionCorner.TopLeft: typeForCorner = TopLeftBarType; break;
                case SectionCorner.TopRight: typeForCorner = TopRightBarType; break;
                case SectionCorner.BottomLeft: typeForCorner = BottomLeftBarType; break;
                // The default branch covers BottomRight and any other SectionCorner value.
                default: typeForCorner = BottomRightBarType; break;
            }
            // A corner without its own type falls back to CornerBarType. For example, with
            // EqualizeCorners false and only TopLeftBarType set, the other three corners use
            // CornerBarType.
            return typeForCorner ?? CornerBarType;
        }

        /// <summary>Barra de intermedios de una cara concreta.</summary>
        public RebarBarType BarTypeForFace(SectionFace face)
        {
            RebarBarType typeForFace;
            switch (face)
            {
                case SectionFace.Front: typeForFace = FrontBarType; break;
                case SectionFace.Back: typeForFace = BackBarType; break;
                case SectionFace.Left: typeForFace = LeftBarType; break;
                default: typeForFace = RightBarType; break; // Right
            }
            // Face types do not depend on EqualizeCorners, and a face without its own type falls
            // back to CornerBarType.
            return typeForFace ?? CornerBarType;
        }

        /// <summary>Barras de intermedio de una cara dada.</summary>
        public int CountForFace(SectionFace face)
        {
            switch (face)
            {
                case SectionFace.Front: return FrontCount;
                case SectionFace.Back: return BackCount;
                case SectionFace.Left: return LeftCount;
                // The default branch returns RightCount for Right and for any other SectionFace
                // value, matching BarTypeForFace.
                default: return RightCount; // Right
            }
        }

        public bool ExtendToUpperLevel { get; set; } = true;

        /// <summary>Longitud de traslape de las barras para el despiece, en
        /// múltiplos del diámetro.</summary>
        public double LapDiameterFactor { get; set; } = 40.0;

        /// <summary>Número de barras longitudinales para secciones circulares
        /// (Ø).</summary>
        public const int DefaultCircularBarCount = 8;
        public const int MinCircularBarCount = 4;
        /// <summary>
        /// This count is kept separate from the four face counts, which TotalBarCount uses and
        /// which describe a rectangular layout.
        /// </summary>
        public int CircularBarCount { get; set; } = DefaultCircularBarCount;
    }

    /// <summary>Estribos, grapas y empalmes transversales de una columna.</summary>
    public sealed class StirrupDefinition
    {
        public RebarBarType BarType { get; set; }
        public RebarShape Shape { get; set; }
        public RebarHookType HookType { get; set; }

        /// <summary>Distancia desde la junta inferior al primer estribo.</summary>
        public double StartOffset { get; set; }

        /// <summary>Zonas confinadas de la parte inferior, de abajo hacia arriba.</summary>
        public List<StirrupZoneDefinition> Zones { get; set; } = new List<StirrupZoneDefinition>();

        /// <summary>Reflejar el mismo juego de zonas en la junta superior.</summary>
        public bool MirrorAtTop { get; set; } = true;

        /// <summary>Confinar las zonas de los extremos.</summary>
        public bool ConfineEndJoints { get; set; } = true;

        /// <summary>Paso interno para zonas confinadas en pies.</summary>
        public double JointSpacing { get; set; } = Units.CmToFeet(10.0);

        /// <summary>Longitud máxima de las zonas confinadas en pies.</summary>
        public double JointExtension { get; set; } = Units.CmToFeet(50.0);

        public bool DensifyAtJoints { get; set; }

        /// <summary>Incluir grapas en cada dirección.</summary>
        public bool IncludeCrossTiesX { get; set; }
        public bool IncludeCrossTiesY { get; set; }

        /// <summary>Zona que llena el resto de la altura; null si no hay.</summary>
        public StirrupZoneDefinition Remainder
            => Zones.FirstOrDefault(c => c.IsRemainder);

        /// <summary>
        /// This keeps Zones order, which is bottom to top, and drops the remainder and any zone
        /// with no quantity or no positive spacing. The query is re-evaluated on every enumeration,
        /// so later edits to Zones are seen.
        /// </summary>
        public IEnumerable<StirrupZoneDefinition> ExplicitZones
            => Zones.Where(c => !c.IsRemainder && c.Quantity > 0 && c.Spacing > 0);
    }

    /// <summary>
    /// Opciones generales de la generación.
    /// </summary>
    public sealed class RebarOptions
    {
        /// <summary>
        /// This defaults to true, while the manual BottomOverride and TopOverride default to null.
        /// </summary>
        public bool UseDetectedBoundaries { get; set; } = true;

        /// <summary>
        /// Un solo juego de estribos.
        /// </summary>
        public bool UseSingleStirrupSet { get; set; } = true;

        /// <summary>Recubrimiento escrito a mano; null usa el definido en el tipo.</summary>
        public double? CoverOverride { get; set; }

        /// <summary>Reconstruir cada nivel con su propia altimetría.</summary>
        public bool SplitPerLevel { get; set; }

        /// <summary>Bordes escritos a mano; null = automático.</summary>
        public double? BottomOverride { get; set; }
        /// <summary>
        /// TopOverride is independent of BottomOverride, so one end can be set by hand while the
        /// other stays automatic.
        /// </summary>
        public double? TopOverride { get; set; }

        /// <summary>Partición para organizar el conjunto; null lo deja suelto.</summary>
        public string PartitionName { get; set; }

        /// <summary>Mostrar las barras sin ocultar en la vista.</summary>
        public bool UnobscuredInView { get; set; } = true;
    }
}
