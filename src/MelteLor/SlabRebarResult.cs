/*
 * Records what was placed in the model for a ribbed slab: bar and block counts, volumes, created
 * element ids, warnings and code checks. Describe turns these into report lines, one per topic,
 * each added only when its count is positive. When no line applies, it returns a fixed message
 * saying that nothing was placed.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace MelteLor
{
    /// <summary>
    /// Inventario de lo que realmente se colocó en el modelo al armar la losa de
    /// casetón, y el diagnóstico asociado.
    /// </summary>
    public sealed class SlabRebarResult
    {
        public int RibCount { get; set; }
        public int PositiveBars { get; set; }
        public int NegativeBars { get; set; }
        public int TemperatureBars { get; set; }
        public int Sets { get; set; }
        public int Hooks { get; set; }
        public int HookEndsFlipped { get; set; }
        public int HookEndsAligned { get; set; }
        public int WholeBricks { get; set; }
        public int CutBricks { get; set; }
        /// <summary>
        /// BrickCount is derived and has no setter, so set WholeBricks and CutBricks.
        /// </summary>
        public int BrickCount => WholeBricks + CutBricks;
        public int ReplacedBricks { get; set; }
        public int ReplacedSets { get; set; }
        public int ForeignBars { get; set; }
        public double BrickVolume { get; set; }
        public double SlabVolume { get; set; }
        public double SlabArea { get; set; }
        /// <summary>
        /// The lists are get-only and created with the object, so callers add to them and never
        /// replace them.
        /// </summary>
        public List<ElementId> CreatedRebarIds { get; } = new List<ElementId>();

        public List<ElementId> BrickIds { get; } = new List<ElementId>();

        public List<string> Warnings { get; } = new List<string>();
        public List<CodeCheck> Checks { get; } = new List<CodeCheck>();

        public string Describe()
        {
            var lines = new List<string>();
            // This line depends only on Sets, so bar counts of zero still print when sets exist.
            if (Sets > 0)
                lines.Add(string.Format(Language.SpanishSlabRebarRunsFormat, RibCount, PositiveBars, NegativeBars, TemperatureBars, Sets));
            if (Hooks > 0)
                lines.Add(string.Format(Language.SpanishSlabHooksFormat, Hooks));
            if (BrickCount > 0)
            {
                // The area goes from square feet to square metres. Blocks per m² are shown only
                // when the area is positive, which avoids dividing by zero: 50 blocks over 10 m²
                // gives 5.
                double areaM2 = SlabArea * 0.09290304;
                lines.Add(string.Format(Language.SpanishSlabBricksFormat, BrickCount, WholeBricks, CutBricks, areaM2 > 0 ? string.Format(Language.SpanishSlabBricksPerM2Format, BrickCount / areaM2) : string.Empty));
                // Concrete is slab volume minus block volume, each converted from cubic feet to
                // cubic metres: 100 ft³ minus 40 ft³ gives about 1.70 m³.
                if (SlabVolume > BrickVolume && BrickVolume > 0)
                    lines.Add(string.Format(Language.SpanishSlabConcreteFormat, (SlabVolume - BrickVolume) * 0.028316846592, SlabVolume * 0.028316846592, BrickVolume * 0.028316846592));
            }
            if (ReplacedBricks > 0)
                lines.Add(string.Format(Language.SpanishReplacedBricksFormat, ReplacedBricks));
            if (ReplacedSets > 0)
                lines.Add(string.Format(Language.SpanishReplacedBarsFormat, ReplacedSets));
            // The lines are joined with the platform newline.
            return lines.Count > 0 ? string.Join(System.Environment.NewLine, lines) : Language.SpanishNoRebarsOrBricks;
        }
    }
}
