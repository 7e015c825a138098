// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class Reference
    {
        public Reference(Element element) { ElementId = element.Id; }
        public ElementId ElementId { get; }
        /// <summary>Stand-in only: which of the element's faces the reference names.</summary>
        public int Indice { get; set; }
        /// <summary>Stand-in only: the face or edge the reference points at.</summary>
        public GeometryObject Objeto { get; set; }
        public XYZ GlobalPoint { get; set; }
    }
}
