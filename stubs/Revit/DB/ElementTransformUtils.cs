// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public static class ElementTransformUtils
    {
        /// <summary>Turns the element's location about a vertical axis through the axis line's start.</summary>
        public static void RotateElement(Document document, ElementId elementId, Line axis, double angle)
        {
            var e = document.GetElement(elementId);
            var giro = Transform.CreateRotationAtPoint(XYZ.BasisZ, angle, axis.GetEndPoint(0));
            if (e?.Location is LocationPoint p) { p.Point = giro.OfPoint(p.Point); p.Rotation += angle; }
            else if (e?.Location is LocationCurve c) c.Curve = c.Curve.CreateTransformed(giro);
        }
    }
}
