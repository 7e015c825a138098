/*
 * Converts stirrup runs (start elevation, count and spacing in feet) into a spacing formula of
 * "count x spacing" segments in centimetres, plus origin, total length and bar count. Build sorts
 * the runs and moves a cursor up from the first bar. It emits a one-step segment for any gap
 * before a run, then Count − 1 intervals for the run itself. Add merges neighbouring segments
 * whose rounded spacing is equal. Null comes back for null or empty input, or when no segment
 * survives.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MelteLor
{
    /// <summary>
    /// Codifica la distribución real de una serie de estribos como una fórmula de
    /// espaciamiento personalizado: tramos «cantidad x separación» separados por ';'.
    /// Devuelve null si no hay ningún tramo que codificar.
    /// </summary>
    public static class CustomSpacingFormula
    {
        /// <summary>
        /// Spacings are rounded to three decimals in centimetres, both when merging and when
        /// written.
        /// </summary>
        private const int Decimals = 3;
        /// <summary>
        /// Gaps up to 1e-6 ft count as contiguous, so floating-point noise adds no gap segment.
        /// </summary>
        private const double ToleranceFeet = 0.000001;

        public sealed class Layout
        {
            public string Formula { get; init; } = string.Empty;
            public double OriginElevation { get; init; }
            public double ArrayLength { get; init; }
            public int BarCount { get; init; }

            public override string ToString() => Formula;
        }

        public static Layout? Build(IReadOnlyList<StirrupRun> runs)
        {
            if (runs == null || runs.Count == 0) return null;

            // Runs with Count ≤ 0 are dropped, and sorting by StartElevation makes the cursor move
            // upward.
            var ordered = runs.Where(run => run.Count > 0).OrderBy(run => run.StartElevation).ToList();
            if (ordered.Count == 0) return null;

            double origin = ordered[0].StartElevation;
            double cursor = origin;
            var runsCm = new List<SpacingRun>();

            foreach (var run in ordered)
            {
                // Example: run A starts at 0 with 5 bars at 0.5 ft, and run B starts at 2.5 with 3
                // bars at 0.5 ft. After A the cursor is 2.0, so the 0.5 ft gap adds 1 × 15.24 cm,
                // which merges with A's 4 × 15.24. B's 2 intervals then give 7 × 15.24 and
                // BarCount 8.
                double gap = run.StartElevation - cursor;
                if (gap > ToleranceFeet)
                {
                    Add(runsCm, 1, gap * 30.48);
                    cursor = run.StartElevation;
                }

                // A single-bar run adds no interval; its position is reached only through the gap
                // before it.
                if (run.Count > 1)
                {
                    Add(runsCm, run.Count - 1, run.Spacing * 30.48);
                    cursor += (run.Count - 1) * run.Spacing;
                }
            }

            // For example, a single run with Count 1 produces no segment and yields null.
            if (runsCm.Count == 0) return null;

            var formula = new StringBuilder();
            double arrayLengthCm = 0;
            foreach (var run in runsCm)
            {
                // Segments rounding to zero are skipped. Output uses the invariant culture, and
                // the total length sums rounded spacings.
                var spacing = Math.Round(run.SpacingCm, Decimals);
                if (spacing <= 0) continue;
                if (formula.Length > 0) formula.Append(';');
                formula.Append(run.Count.ToString(CultureInfo.InvariantCulture));
                formula.Append('x');
                formula.Append(spacing.ToString(Resources.Messages.SpacingFormat(), CultureInfo.InvariantCulture));
                formula.Append(Resources.Messages.CentimeterToken());
                arrayLengthCm += run.Count * spacing;
            }

            if (formula.Length == 0) return null;

            // ArrayLength goes back to feet, and BarCount counts the intervals plus the first bar.
            return new Layout
            {
                Formula = formula.ToString(),
                OriginElevation = origin,
                ArrayLength = arrayLengthCm / 30.48,
                BarCount = 1 + runsCm.Sum(run => run.Count)
            };
        }

        /// <summary>
        /// Ignores non-positive counts or lengths. When the previous segment's rounded spacing
        /// equals this one, the counts are added and the previous unrounded spacing is kept.
        /// </summary>
        private static void Add(List<SpacingRun> runsCm, int count, double lengthCm)
        {
            if (count <= 0 || lengthCm <= 0) return;

            var normalized = Math.Round(lengthCm, Decimals);
            if (runsCm.Count > 0
                && Math.Abs(Math.Round(runsCm[runsCm.Count - 1].SpacingCm, Decimals) - normalized) < 0.000000001)
            {
                var previous = runsCm[runsCm.Count - 1];
                runsCm[runsCm.Count - 1] = new SpacingRun(previous.Count + count, previous.SpacingCm);
            }
            else
            {
                runsCm.Add(new SpacingRun(count, lengthCm));
            }
        }

        private readonly struct SpacingRun
        {
            public SpacingRun(int count, double spacingCm)
            {
                Count = count;
                SpacingCm = spacingCm;
            }

            public int Count { get; }
            public double SpacingCm { get; }
            public double LengthCm => Count * SpacingCm;
        }
    }
}
