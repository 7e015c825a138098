// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class SketchPlane : Element
    {
        public Plane Plane { get; private set; }

        public static SketchPlane Create(Document document, Plane plane) => document.Add(new SketchPlane { Plane = plane });
        public Plane GetPlane() => Plane;
    }
}
