namespace MelteLor.Documentacion;

using System;
using MelteLor.Comun;

public partial class SeccionesColumnasCommand
{
    /// <summary>
    /// One plan for a Tarjeta on its lowest level, named after its code and cropped to the
    /// sample column's box plus the margin, with room below for the label that Ejecutar places
    /// 0.39 ft plus three margins under the box. Returns null when the view cannot be made.
    /// </summary>
    private static Autodesk.Revit.DB.ViewPlan? CreaPlano(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.ViewFamilyType vft, Tarjeta tj, int margenMm)
    {
        try
        {
            var bb = tj.Muestra?.get_BoundingBox(null);
            if (bb == null || tj.Niveles.Count == 0) return null;
            var plano = Autodesk.Revit.DB.ViewPlan.Create(doc, vft.Id, tj.Niveles[0].Id);
            if (plano.ViewTemplateId != Autodesk.Revit.DB.ElementId.InvalidElementId) plano.ViewTemplateId = Autodesk.Revit.DB.ElementId.InvalidElementId;
            plano.Name = ElevacionesCommand.UniqueViewName(doc, Prefijo + tj.Codigo);
            double m = margenMm * Mm;
            var recorte = plano.CropBox;
            recorte.Min = new Autodesk.Revit.DB.XYZ(bb.Min.X - m, bb.Min.Y - m - 0.39370078740157477 - margenMm * 3 * Mm - 0.1, recorte.Min.Z);
            recorte.Max = new Autodesk.Revit.DB.XYZ(bb.Max.X + m, bb.Max.Y + m, recorte.Max.Z);
            plano.CropBox = recorte;
            plano.CropBoxActive = true;
            plano.CropBoxVisible = false;
            return plano;
        }
        catch (Exception) { return null; }
    }
}
