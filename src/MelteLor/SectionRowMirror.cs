/*
 * Copies the horizontal row of bars that contains an anchor bar to a new vertical position.
 * SourceRow gathers the row by matching vertical positions. Plan validates the target, clones the
 * row and checks each clone against the outline and cover. It then drops clones that would overlap
 * existing bars. On failure Plan returns an empty list with an error text, and the sketch itself
 * is never modified.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;

namespace MelteLor;

/// <summary>Copies the row of bars that contains an anchor bar to another vertical position of the section.</summary>
public static class SectionRowMirror
{
    /// <summary>
    /// Tolerance is the match tolerance for same-row bars and the slack in the cover check.
    /// DuplicateTolerance is the minimum move and the overlap distance.
    /// </summary>
    private const double Tolerance = 3.280839895013123e-05;
    private const double DuplicateTolerance = 0.006561679790026247;

    /// <summary>
    /// The row includes the anchor itself and is sorted left to right. An unknown id yields an
    /// empty list.
    /// </summary>
    public static IReadOnlyList<SketchBar> SourceRow(SectionSketch sketch, int anchorId)
    {
        var anchor = sketch.FindBar(anchorId);
        if (anchor is null) return Array.Empty<SketchBar>();
        return sketch.Bars.Where(c => Math.Abs(c.VerticalPosition - anchor.VerticalPosition) < Tolerance).OrderBy(c => c.HorizontalPosition).ToList();
    }

    public static IReadOnlyList<SketchBar> Plan(SectionSketch sketch, int anchorId, double targetV, out string error)
    {
        error = string.Empty;
        var source = SourceRow(sketch, anchorId);
        // A row needs at least two bars.
        if (source.Count < 2) {error = Resources.Messages.Tk();return Array.Empty<SketchBar>();}
        // A non-finite target, or one closer than DuplicateTolerance to the current row, is
        // refused.
        if (!double.IsFinite(targetV) || Math.Abs(targetV - source[0].VerticalPosition) < DuplicateTolerance) {error = Resources.Messages.TL();return Array.Empty<SketchBar>();}
        var clones=source.Select(c => {var clone=c.Clone();clone.VerticalPosition=targetV;return clone;}).ToList();
        foreach(var bar in clones)
        {
            // Each clone must lie inside the outline with at least cover plus half its diameter to
            // the edge. One failing bar rejects the whole row.
            if (!sketch.Contains(bar.Position) || sketch.DistanceToEdge(bar.Position) + Tolerance < sketch.Cover + bar.Diameter / 2)
            {
                error = Resources.Messages.Tl(); return Array.Empty<SketchBar>();
            }
        }
        // Clones landing on existing bars are dropped and the rest are still returned. If none
        // remain, an error is set along with the empty list.
        clones.RemoveAll(c => sketch.Bars.Any(old => old.Position.DistanceTo(c.Position) < DuplicateTolerance));
        if (clones.Count == 0) error = Resources.Messages.TM();
        return clones;
    }
}
