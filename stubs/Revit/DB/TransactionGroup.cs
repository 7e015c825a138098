// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>Groups transactions: rolling back restores what the document held at Start.</summary>
    public class TransactionGroup : IDisposable
    {
        private readonly Document _doc;
        private Document.Estado _snapshot;

        public TransactionGroup(Document document, string name = "") { _doc = document; Name = name; }

        public TransactionStatus Start() { _snapshot = _doc.Snapshot(); return TransactionStatus.Started; }
        public TransactionStatus Assimilate() { _snapshot = null; return TransactionStatus.Committed; }
        public TransactionStatus Commit() => Assimilate();
        public TransactionStatus RollBack()
        {
            if (_snapshot != null) _doc.Restore(_snapshot);
            _snapshot = null;
            return TransactionStatus.RolledBack;
        }
        public bool HasStarted() => _snapshot != null;
        public bool HasEnded() => _snapshot == null;
        public void Dispose() { if (_snapshot != null) RollBack(); }
        public string Name { get; }
        public TransactionStatus GetStatus() => _snapshot != null ? TransactionStatus.Started : TransactionStatus.Committed;
    }
}
