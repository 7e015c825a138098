// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Dispose does nothing in this stub, so a started subtransaction that was never ended is not
    /// rolled back as Revit does.
    /// </summary>
    public class SubTransaction : IDisposable
    {
        private readonly Document _doc;
        public SubTransaction(Document document) { _doc = document; }
        public TransactionStatus Start() { _snapshot = _doc.Snapshot(); return _status = TransactionStatus.Started; }
        public TransactionStatus Commit() => _status = TransactionStatus.Committed;
        public TransactionStatus RollBack() { _doc.Restore(_snapshot); return _status = TransactionStatus.RolledBack; }
        public void Dispose() { }
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        public bool HasStarted() => _status == TransactionStatus.Started;
        public bool HasEnded() => _status is TransactionStatus.Committed or TransactionStatus.RolledBack;
        private Document.Estado _snapshot;
        public TransactionStatus GetStatus() => _status;
    }
}
