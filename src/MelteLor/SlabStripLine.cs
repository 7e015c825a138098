/*
 * Represents one slab reinforcement strip line at a support and turns the solver's extents into
 * how far bars reach behind and in front of that line. ResolveSpans depends on Geometry, StripU
 * and the two Allowed flags set by the caller.
 */
using Autodesk.Revit.DB;

namespace MelteLor;

/// <summary>
/// 单条板筋配筋线。
/// </summary>
public sealed class SlabStripLine
{
    public required SlabGeometry Geometry { get; init; }

    public required SlabSupport Support { get; init; }

    public required int Index { get; init; }

    public required double Coordinate { get; init; }

    public required XYZ Point { get; init; }

    public required bool BackAllowed { get; init; }

    public required bool FrontAllowed { get; init; }

    public required string Where { get; init; }

    public required XYZ StripU { get; init; }

    /// <summary>
    /// The "-EWS" suffix is removed only when both sides are allowed and the support is an edge. In
    /// every other case the support label is used unchanged.
    /// </summary>
    public string Label => BackAllowed && FrontAllowed && Support.IsEdge
        ? Support.Label.Replace("-EWS", string.Empty)
        : Support.Label;

    internal (double back, double front) ResolveSpans(SlabRebarDefinition general)
    {
        // The solver reports extents along Geometry.Frame.U. When StripU points the opposite way
        // (negative dot product), the two values are swapped. Then an allowed side with a
        // near-zero reach copies the other side, so a one-sided result becomes symmetric.
        // Disallowed sides are zeroed last, so they stay zero even after that copy.
        var (back, front) = SlabRebarSolver.GetNegativeExtents(general, Geometry.Supports, Index);
        if (Geometry.Frame.U.DotProduct(StripU) < 0) (back, front) = (front, back);
        if (BackAllowed && back <= 1e-9) back = front;
        if (FrontAllowed && front <= 1e-9) front = back;
        if (!BackAllowed) back = 0;
        if (!FrontAllowed) front = 0;
        return (back, front);
    }
}
