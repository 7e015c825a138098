// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class RevitLinkInstance : Element
    {
        /// <summary>Stand-in only: the linked document and where it sits.</summary>
        public Document LinkDocument { get; set; }
        public Transform TotalTransform { get; set; } = Transform.Identity;
        public Document GetLinkDocument() => LinkDocument;
        public Transform GetTotalTransform() => TotalTransform;
        public Document DocumentoVinculado { get; set; }
    }
}
