/*
 * Lays out stirrup runs: orders them and drops empty ones, merges runs that continue each other at
 * the same spacing, and spreads several runs over one piece and copies of it, one per run. Custom
 * spacing in one set (HayCustomSpacing) is not available in this version of Revit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using MelteLor;

namespace Geometry
{
    public static class StirrupLayoutTools
    {
        private const double Tolerance = 1e-6;

        /// <summary>Whether one rebar set can take several spacings (CustomSpacing).</summary>
        public static bool HayCustomSpacing => false;

        /// <summary>The runs with at least one stirrup, from the lowest up.</summary>
        public static List<StirrupRun> NormalizeRuns(IEnumerable<StirrupRun> runs) =>
            runs.Where(run => run != null && run.Count > 0).OrderBy(run => run.StartElevation).ToList();

        /// <summary>Joins a run to the one before it when it goes on at the same spacing.</summary>
        public static List<StirrupRun> MergeAdjacentRuns(IEnumerable<StirrupRun> runs)
        {
            var merged = new List<StirrupRun>();
            foreach (StirrupRun run in NormalizeRuns(runs))
            {
                StirrupRun last = merged.LastOrDefault();
                if (last != null && Math.Abs(last.Spacing - run.Spacing) < Tolerance
                    && Math.Abs(last.EndElevation + last.Spacing - run.StartElevation) < Tolerance)
                {
                    last.Count += run.Count;
                    continue;
                }
                merged.Add(new StirrupRun { StartElevation = run.StartElevation, Count = run.Count, Spacing = run.Spacing, Label = run.Label });
            }
            return merged;
        }

        /// <summary>
        /// The piece takes the first run; each further run gets its own piece made by createAt.
        /// Returns the pieces made (not the first).
        /// </summary>
        public static List<Rebar> CreateStirrupRebars(Document doc, Rebar rebar, IEnumerable<StirrupRun> runs, Func<StirrupRun, Rebar> createAt)
        {
            List<StirrupRun> ordered = NormalizeRuns(runs);
            var copies = new List<Rebar>();
            for (int i = 0; i < ordered.Count; i++)
            {
                Rebar piece = i == 0 ? rebar : createAt(ordered[i]);
                if (piece == null)
                    throw new InvalidOperationException(ordered[i].ToString());
                RebarShapeDrivenAccessor accessor = piece.GetShapeDrivenAccessor();
                if (ordered[i].Count > 1)
                    accessor.SetLayoutAsNumberWithSpacing(ordered[i].Count, ordered[i].Spacing, true, true, true);
                else
                    accessor.SetLayoutAsSingle();
                if (i > 0) copies.Add(piece);
            }
            doc.Regenerate();
            return copies;
        }
    }
}
