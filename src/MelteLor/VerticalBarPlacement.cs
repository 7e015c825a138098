/*
 * Holds one vertical bar's position and whether it lies within a boundary element.
 */
using Revit = Autodesk.Revit.DB;

namespace MelteLor;

/// <summary>Vertical bar position.</summary>
public sealed class VerticalBarPlacement
{
    public required Revit.XYZ Position { get; init; }
    public required bool InBoundaryElement { get; init; }
}
