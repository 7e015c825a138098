/*
 * Shared option lists for rebar sketches, slab meshes, foundations, placas and diagnostics, with
 * fixed defaults for negative slab bars. Each enum has its first member at value zero, so an
 * unassigned field reads as Info, Isolated, Unspecified, Select and so on.
 */
namespace MelteLor
{
    public enum BarRole { Corner, Face }

    public enum BeamBarRole { Top, Bottom, Skin, NodeTop, NodeBottom, SpanExtra, NegativeLeft, NegativeRight }

    public enum BeamSupportKind { Column, Wall, WallPanel, FreeEnd }

    public enum DesignCode { E060, Aci318 }

    public enum DiagnosticSeverity { Info, Warning, Error }

    public enum FoundationKind { Isolated, Slab, Continuous }

    public enum HookBendDirection { Inward, Outward }

    public enum MeshDirection { X, Y }

    public enum MeshLayer { Bottom, Top }

    public enum PlacaLegSide { Interior, Exterior }

    public enum PlacaNodeKind { FreeEnd, Junction }

    public enum SectionCorner { TopLeft, TopRight, BottomLeft, BottomRight }

    public enum SectionFace { Front, Back, Left, Right }

    public enum SketchBarRole { Corner, Face, Boundary }

    public enum SketchMemberKind { Unspecified, TiedColumn, Placa }

    public enum SketchMode { Select, AddBar, AddRow, MirrorRow, AddFace, DrawTie, Erase, Pan }

    public enum SketchTieKind { Closed, Open }

    public enum SketchTiePattern { Closed, C, CMirrored, Z, ZMirrored }

    public enum SlabBarRole { Positive, Negative, Temperature }

    public static class SlabNegativeDefaults
    {
        /// <summary>
        /// Has no initializer and is static readonly, so it always stays null.
        /// </summary>
        public static readonly double? LengthCm;
        public const bool UseSpanFraction = false;
        public const double SpanDivisor = 4d;
        public const bool IncludeEdges = true;
    }

    public enum StackIssueSeverity { Warning, Error }

    public enum Visor3DCapa { Barras, Estribos, Concreto, Apoyos, Inferior, Superior, Refuerzo, Reparticion, Tarrajeo, Pintura }
}
