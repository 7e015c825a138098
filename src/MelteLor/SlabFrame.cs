/*
 * Builds a right-handed orthonormal frame on a slab from an origin, a normal and a rough span
 * direction. It then converts world points into span, cross and depth coordinates and back again.
 */
using System;
using Autodesk.Revit.DB;

namespace MelteLor;

// 板的局部坐标系：U 为跨度方向，V 为横向，Normal 为朝上的板面法线。
public sealed class SlabFrame
{
    public SlabFrame(Autodesk.Revit.DB.XYZ origin, Autodesk.Revit.DB.XYZ normal, Autodesk.Revit.DB.XYZ spanHint)
    {
        Autodesk.Revit.DB.XYZ up = normal.Normalize();
        if (up.Z < 0)
        {
            up = up.Negate();
        }

        // Project the hint onto the slab plane by removing its normal component. A hint parallel
        // to the normal leaves almost nothing and is rejected.
        Autodesk.Revit.DB.XYZ span = spanHint - up * spanHint.DotProduct(up);
        if (span.GetLength() < 1e-9)
        {
            throw new ArgumentException(Resources.Messages.uq());
        }

        Origin = origin;
        Normal = up;
        U = span.Normalize();
        V = up.CrossProduct(U).Normalize();
    }

    public Autodesk.Revit.DB.XYZ Origin { get; }
    public Autodesk.Revit.DB.XYZ Normal { get; }
    public Autodesk.Revit.DB.XYZ U { get; }
    public Autodesk.Revit.DB.XYZ V { get; }

    /// <summary>
    /// Min guards Acos against rounding just above 1. A level slab gives 0.
    /// </summary>
    public double SlopeDegrees => Math.Acos(Math.Min(1, Math.Abs(Normal.Z))) * 180 / Math.PI;

    public double SpanOf(Autodesk.Revit.DB.XYZ point) => (point - Origin).DotProduct(U);

    public double CrossOf(Autodesk.Revit.DB.XYZ point) => (point - Origin).DotProduct(V);

    public double DepthOf(Autodesk.Revit.DB.XYZ point) => (point - Origin).DotProduct(Normal);

    public Autodesk.Revit.DB.XYZ Point(double span, double cross, double depth) => Origin + U * span + V * cross + Normal * depth;
}
