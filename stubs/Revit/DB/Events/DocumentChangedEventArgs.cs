// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.Events
{
    public class DocumentChangedEventArgs : EventArgs
    {
        private readonly Document _document;
        private readonly ICollection<ElementId> _added;
        public DocumentChangedEventArgs(Document document, ICollection<ElementId> added) { _document = document; _added = added; }
        public Document GetDocument() => _document;
        public ICollection<ElementId> GetAddedElementIds() => _added.ToList();
        private readonly ICollection<ElementId> _modified, _deleted;

        /// <summary>
        /// Added ids stay null here, so GetAddedElementIds throws; in Revit it returns an empty
        /// collection.
        /// </summary>
        public DocumentChangedEventArgs(Document document, ICollection<ElementId> modified, ICollection<ElementId> deleted)
        {
            _document = document; _modified = modified; _deleted = deleted;
        }
        public ICollection<ElementId> GetModifiedElementIds() => _modified;
        public ICollection<ElementId> GetDeletedElementIds() => _deleted;
    }
}
