// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class ReferenceWithContext
    {
        public ReferenceWithContext(Reference reference, double proximity) { Reference = reference; Proximity = proximity; }
        public Reference Reference { get; }
        public double Proximity { get; }
        public Reference GetReference() => Reference;
    }
}
