using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace MelteLor.Documentacion
{
    /// <summary>
    /// Pasos de ElevacionesCommand que Ejecutar llama: las cajas del edificio, las sombras
    /// dibujadas y el remate de cada vista.
    /// </summary>
    public partial class ElevacionesCommand
    {
        /// <summary>
        /// Model categories whose boxes make up the building seen from outside.
        /// </summary>
        private static readonly BuiltInCategory[] CategoriasEdificio =
        {
            BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors, BuiltInCategory.OST_Roofs,
            BuiltInCategory.OST_Columns, BuiltInCategory.OST_StructuralColumns,
        };

        /// <summary>
        /// Bounding boxes of the walls, floors, roofs and columns that rise more than 2 cm above
        /// ground (the same bound HideLowElements uses).
        /// </summary>
        internal static List<BoundingBoxXYZ> CajasDelEdificio(Document doc, double zSuelo)
        {
            return new FilteredElementCollector(doc).WhereElementIsNotElementType()
                .Where(e => e.Category != null && CategoriasEdificio.Contains(e.Category.BuiltInCategory))
                .Select(e => e.get_BoundingBox(null))
                .Where(c => c != null && c.Max.Z > zSuelo + 0.02 * Pies)
                .ToList();
        }

        /// <summary>
        /// Hatched shadows with the sun at 45° from the upper left: each box that stands in front
        /// of the rearmost face seen in the view casts onto it a band as wide as its projection
        /// and as long as that depth. Returns how many regions were drawn.
        /// </summary>
        private static int DibujarSombras(Document doc, ViewSection vista, View3D tresD, ElementId tipo, List<XYZ> vertices, double zSuelo, List<ElementId> formas, ElementId estiloBorde)
        {
            int hechas = 0;
            Transform tr = vista.CropBox.Transform;
            Transform inversa = tr.Inverse;
            // Local frame: X across the view, Y up, Z toward the viewer.
            List<XYZ> locales = vertices.Select(inversa.OfPoint).ToList();
            double fondo = locales.Min(p => p.Z);
            double suelo = inversa.OfPoint(new XYZ(tr.Origin.X, tr.Origin.Y, zSuelo)).Y;
            // BoxCorners gives eight corners per box, in order.
            for (int i = 0; i + 8 <= locales.Count; i += 8)
            {
                List<XYZ> caja = locales.GetRange(i, 8);
                double x1 = caja.Max(p => p.X), y0 = Math.Max(suelo, caja.Min(p => p.Y)), y1 = caja.Max(p => p.Y);
                double saliente = caja.Max(p => p.Z) - fondo;
                if (saliente < 0.05 * Pies || y1 - y0 < saliente) continue;
                List<XYZ> puntos = new[]
                {
                    new XYZ(x1, y0, 0), new XYZ(x1 + saliente, y0, 0), new XYZ(x1 + saliente, y1 - saliente, 0), new XYZ(x1, y1, 0),
                }.Select(tr.OfPoint).ToList();
                try
                {
                    CurveLoop lazo = new CurveLoop();
                    for (int k = 0; k < 4; k++) lazo.Append(Line.CreateBound(puntos[k], puntos[(k + 1) % 4]));
                    SetRegionLineStyle(FilledRegion.Create(doc, tipo, vista.Id, new List<CurveLoop> { lazo }), estiloBorde);
                    hechas++;
                }
                catch (Exception) { }
            }
            return hechas;
        }

        /// <summary>
        /// Hides in the view the direct shapes MelteLor itself made (ApplicationId bAO, the same
        /// shapes Ejecutar offers to halftone or hide).
        /// </summary>
        internal static void OcultarFormasPropias(Document doc, View vista)
        {
            List<ElementId> formas = new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Cast<DirectShape>()
                .Where(d => d.ApplicationId == Resources.Messages.bAO() && d.CanBeHidden(vista))
                .Select(d => d.Id).ToList();
            if (formas.Count > 0)
            {
                try { vista.HideElements(formas); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Last touch for a finished view: the crop box stays active and hidden, and the view is
        /// regenerated so the sheet reads its final extent.
        /// </summary>
        private static void RematarVista(Document doc, ViewSection vista)
        {
            vista.CropBoxActive = true;
            vista.CropBoxVisible = false;
            doc.Regenerate();
        }
    }
}
