/*
 * Holds the outcome of a reinforcement run: created element ids, warnings, code checks and stacks,
 * plus counters that callers set. Describe turns the counters into one status line.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace MelteLor;

public sealed class PlacaRebarResult
{
    public List<ElementId> CreatedRebarIds { get; } = new();
    public List<string> Warnings { get; } = new();
    public List<CodeCheck> Checks { get; } = new();
    public List<PlacaStack> Stacks { get; } = new();
    public int LappedBars { get; set; }
    public int PlacasProcessed { get; set; }
    public int VerticalBars { get; set; }
    public int HorizontalSets { get; set; }
    public int HorizontalPieces { get; set; }
    public int BoundaryBars { get; set; }
    public int BoundaryTieSets { get; set; }
    public int BoundaryTiePieces { get; set; }
    public int CrossTieSets { get; set; }
    public int CrossTiePieces { get; set; }

    /// <summary>
    /// Only the nine count properties other than LappedBars appear in the text; LappedBars and the
    /// lists are left out.
    /// </summary>
    public string Describe() =>
        $"{PlacasProcessed} placa(s) armada(s) | {VerticalBars} vertical(is) | " +
        $"{HorizontalSets} conjunto(s) horizontal(is), {HorizontalPieces} trecho(s) | " +
        $"marcos: {BoundaryBars} barra(s), {BoundaryTieSets} estribo(s), {BoundaryTiePieces} trecho(s); " +
        $"transpasses: {CrossTieSets} estribo(s), {CrossTiePieces} trecho(s)" +
        $"{(PlacasProcessed == 1 ? "" : "")}";
}
