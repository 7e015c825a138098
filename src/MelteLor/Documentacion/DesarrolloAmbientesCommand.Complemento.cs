using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace MelteLor.Documentacion
{
    public partial class DesarrolloAmbientesCommand
    {
        /// <summary>
        /// The interior elevations of one room: one marker at the room's point with its four
        /// views (one per side, named by Caras), each cropped to the room's box. A slot that
        /// cannot take a view is skipped.
        /// </summary>
        static List<ViewSection> Elevaciones(Document doc, Room r, ViewFamilyType tipo, ViewPlan planta)
        {
            var vistas = new List<ViewSection>();
            if (!(r.Location is LocationPoint lp)) return vistas;
            BoundingBoxXYZ caja = r.get_BoundingBox(null);
            var marca = ElevationMarker.CreateElevationMarker(doc, tipo.Id, lp.Point, 50);
            for (int i = 0; i < marca.MaximumViewCount && i < Caras.Length; i++)
            {
                ViewSection v;
                try { v = marca.CreateElevation(doc, planta.Id, i); }
                catch (Exception) { continue; }
                v.Name = ElevacionesCommand.UniqueViewName(doc, Prefijo + Nombre(r) + " " + Caras[i]);
                if (caja != null)
                {
                    // The room's corners in the view's frame give the crop across and up.
                    Transform inv = v.CropBox.Transform.Inverse;
                    List<XYZ> locales = ElevacionesCommand.BoxCorners(caja).Select(inv.OfPoint).ToList();
                    BoundingBoxXYZ recorte = v.CropBox;
                    recorte.Min = new XYZ(locales.Min(p => p.X), locales.Min(p => p.Y), recorte.Min.Z);
                    recorte.Max = new XYZ(locales.Max(p => p.X), locales.Max(p => p.Y), recorte.Max.Z);
                    v.CropBox = recorte;
                    v.CropBoxActive = true;
                    v.CropBoxVisible = false;
                }
                vistas.Add(v);
            }
            return vistas;
        }
    }
}
