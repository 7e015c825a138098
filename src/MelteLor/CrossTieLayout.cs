/*
 * Describes an open cross-tie by its start point, end point and axis vector.
 */
using Revit = Autodesk.Revit.DB;

namespace MelteLor;

/// <summary>Open cross-tie bar.</summary>
public sealed class CrossTieLayout
{
    public required Revit.XYZ Start { get; init; }
    public required Revit.XYZ End { get; init; }
    public required Revit.XYZ Axis { get; init; }
}
