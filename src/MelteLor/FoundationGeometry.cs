/*
 * Holds one pad's identity, size, covers and local frame, and turns local plan coordinates into
 * model points. Dimensions and elevations are in feet. LengthAlong, SpanAcross and DirectionOf let
 * callers work with a MeshDirection instead of naming X or Y. Describe reports the sizes in
 * centimetres.
 */
using System.Collections.Generic;
namespace MelteLor { using Autodesk.Revit.DB;

/// <summary>
/// Geometry of a foundation, expressed in a local coordinate system with
/// X and Y horizontal and Z upwards.
/// </summary>
public sealed class FoundationGeometry
{
    public ElementId   FoundationId     { get; set; } = ElementId.InvalidElementId;
    public string      Name             { get; set; } = string.Empty;
    public string      TypeName         { get; set; } = string.Empty;
    public FoundationKind Kind          { get; set; }

    /// <summary>Transform from local to model coordinates.</summary>
    public Transform   LocalSystem      { get; set; } = Transform.Identity;

    /// <summary>Dimension along the local X axis (feet).</summary>
    public double LengthX               { get; set; }
    /// <summary>Dimension along the local Y axis (feet).</summary>
    public double LengthY               { get; set; }
    /// <summary>Thickness (feet).</summary>
    public double Thickness             { get; set; }
    /// <summary>Bottom elevation of the slab in model coordinates (feet).</summary>
    public double BottomElevation       { get; set; }

    /// <summary>
    /// Worked out on every read, so it follows later changes to BottomElevation or Thickness.
    /// </summary>
    public double TopElevation          => BottomElevation + Thickness;

    /// <summary>
    /// Concrete covers in feet; Describe reports only CoverBottom.
    /// </summary>
    public double CoverBottom           { get; set; }
    public double CoverTop              { get; set; }
    public double CoverSides            { get; set; }

    /// <summary>Whether the cover values came from the host or were left at defaults.</summary>
    public bool CoversAreFromHost       { get; set; } = true;

    /// <summary>Ids of the pedestals / columns that land on this foundation.</summary>
    public IReadOnlyList<ElementId> SupportedColumns { get; set; } = System.Array.Empty<ElementId>();

    /// <summary>Which horizontal axis is longer. A tie favours X.</summary>
    public MeshDirection LongestDirection =>
        LengthX >= LengthY ? MeshDirection.X : MeshDirection.Y;

    /// <summary>
    /// Returns the length a bar running in the given direction spans: for a 3 × 2 ft pad, X gives 3
    /// and Y gives 2.
    /// </summary>
    public double LengthAlong(MeshDirection direction) =>
        direction == MeshDirection.X ? LengthX : LengthY;

    /// <summary>Width of the slab measured across the given direction's length.</summary>
    public double SpanAcross(MeshDirection direction) =>
        direction == MeshDirection.X ? LengthY : LengthX;

    /// <summary>
    /// Only the horizontal basis vectors are used. Height is the offset from BottomElevation, added
    /// to Origin along world Z, so an elevation equal to BottomElevation with u and v of zero
    /// yields Origin itself.
    /// </summary>
    public XYZ PointAt(double u, double v, double elevation)
    {
        var basisX = LocalSystem.BasisX;
        var basisY = LocalSystem.BasisY;
        return LocalSystem.Origin
             + (basisX * u)
             + (basisY * v)
             + (XYZ.BasisZ * (elevation - BottomElevation));
    }

    public XYZ DirectionOf(MeshDirection direction)
        => direction == MeshDirection.X ? LocalSystem.BasisX : LocalSystem.BasisY;

    /// <summary>
    /// Fills Ie() with the name, then the three dimensions and the bottom cover converted to
    /// centimetres.
    /// </summary>
    public string Describe() =>
        string.Format(Resources.Messages.Ie()
                            , Name, Units.FeetToCm(LengthX), Units.FeetToCm(LengthY)
                            , Units.FeetToCm(Thickness), Units.FeetToCm(CoverBottom));
}
}
