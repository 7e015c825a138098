/*
 * Describes a closed tie as a list of corner points plus an axis vector.
 */
using System.Collections.Generic;
using Revit = Autodesk.Revit.DB;

namespace MelteLor;

/// <summary>Closed perimeter tie.</summary>
public sealed class TieLoopLayout
{
    public required IReadOnlyList<Revit.XYZ> Corners { get; init; }
    public required Revit.XYZ Axis { get; init; }
}
