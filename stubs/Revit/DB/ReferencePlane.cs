// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>A plane through BubbleEnd and FreeEnd, containing the cut vector.</summary>
    public class ReferencePlane : Element
    {
        public XYZ BubbleEnd { get; internal set; }
        public XYZ FreeEnd { get; internal set; }
        public XYZ Direction { get; internal set; }
        public XYZ Normal => (FreeEnd - BubbleEnd).CrossProduct(Direction).Normalize();
        public Plane GetPlane() => Plane.CreateByNormalAndOrigin(Normal, BubbleEnd);
        public Reference GetReference() => new Reference(this);
    }
}
