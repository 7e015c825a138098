// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>A step inside an open transaction: rolling back restores what the document held at Start.</summary>
    public class SubTransaction : IDisposable
    {
        private readonly Document _doc;
        private Dictionary<long, Element> _snapshot;
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        public SubTransaction(Document document) { _doc = document; }

        public TransactionStatus Start() { _snapshot = _doc.Snapshot(); return _status = TransactionStatus.Started; }
        public TransactionStatus Commit() { _snapshot = null; return _status = TransactionStatus.Committed; }
        public TransactionStatus RollBack()
        {
            if (_snapshot != null) _doc.Restore(_snapshot);
            _snapshot = null;
            return _status = TransactionStatus.RolledBack;
        }
        public TransactionStatus GetStatus() => _status;
        public void Dispose() { if (_status == TransactionStatus.Started) RollBack(); }
    }
}
