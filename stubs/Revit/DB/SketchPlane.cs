// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class SketchPlane : Element
    {
        public Plane Plane { get; private set; }
        public Plane GetPlane() => Plane;

        public static SketchPlane Create(Document document, Plane plane) => document.Add(new SketchPlane { Plane = plane });
        public ElementId ReferenceId { get; private set; }
        public static SketchPlane Create(Document document, ElementId elementId) => document.Add(new SketchPlane { ReferenceId = elementId });
    }
}
