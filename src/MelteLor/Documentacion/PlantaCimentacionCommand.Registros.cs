/*
 * Declares the private immutable records that this partial command uses to carry data between its
 * steps: footing hosts with sizes and a placement frame, slabs, wall footings, grid labels and
 * section views with their codes.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using MelteLor.Comun;

namespace MelteLor.Documentacion;

public partial class PlantaCimentacionCommand : ComandoSeguro
{
    private sealed record ColumnRecord(
        Element Host,
        double Width,
        double Length,
        double Height,
        double Fondo,
        double Tope,
        FoundationFrame Frame);
    /// <summary>
    /// Describes a placement by a centre point, two axis vectors, a size along each axis, and a
    /// lowest and a top elevation.
    /// </summary>
    private sealed record FoundationFrame(
        XYZ Centro,
        XYZ AxisX,
        XYZ AxisY,
        double SizeX,
        double SizeY,
        double Zmin,
        double TopZ);
    private sealed record FloorPlacement(
        Floor Floor,
        double Espesor,
        double Area,
        double Fondo,
        XYZ Rotulo);
    private sealed record BeamItem(
        WallFoundation Foundation,
        double Ancho,
        double Alto,
        double Largo,
        double Fondo);
    /// <summary>
    /// Records compare by value, so two labels with the same axis, flag and text are equal.
    /// </summary>
    private sealed record GridLabel(int Axis, bool Superior, string Texto);
    private sealed record FootingRecord(
        ViewSection Section,
        string Codigo,
        double AnchoMm,
        double AltoMm);
}
