/*
 * Collects what one Generate call produced: created element ids, counts and warnings; Describe
 * turns the counts into a one-line summary.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace MelteLor
{
    /// <summary>What building the sketch produced.</summary>
    public sealed class SectionSketchResult
    {
        public List<ElementId> CreatedRebarIds { get; } = new();
        public int LongitudinalBars { get; set; }
        public int TieSets { get; set; }
        /// <summary>
        /// Counts individual tie positions across all sets, including layout copies.
        /// </summary>
        public int TiePieces { get; set; }
        public List<string> Warnings { get; } = new();

        public string Describe()
        {
            return string.Format(
                "{0} barras longitudinais e {1} conjuntos de estribos ({2} peças).",
                LongitudinalBars, TieSets, TiePieces);
        }
    }
}
