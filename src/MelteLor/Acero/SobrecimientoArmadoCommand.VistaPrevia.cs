/*
 * The other half of the footing preview: the scene is built from the element's own concrete,
 * centred on its bounding box, and the section frame is read once with TryGetForma, the same
 * measurement Generar uses, so the preview draws the bars where Generar places them.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Geometry;

namespace MelteLor.Acero;

public partial class SobrecimientoArmadoCommand
{
    private sealed partial class RebarPreview
    {
        /// <summary>
        /// _leida stays false when the element cannot be measured; BuildPreview then shows only
        /// the concrete.
        /// </summary>
        public RebarPreview(Document doc, Element e)
            : base(Centro(e), new[] { e })
        {
            _leida = TryGetForma(doc, e, out _c, out _);
        }

        /// <summary>Centre of the element's bounding box, or the origin when it has none.</summary>
        private static XYZ Centro(Element e)
        {
            BoundingBoxXYZ bb = e.get_BoundingBox(null);
            return bb == null ? XYZ.Zero : (bb.Min + bb.Max) / 2;
        }
    }
}
