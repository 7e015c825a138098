// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>Gathers transactions: RollBack undoes every committed one since Start; Assimilate keeps them.</summary>
    public class TransactionGroup : IDisposable
    {
        private readonly Document _doc;
        private Dictionary<long, Element> _snapshot;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        public TransactionGroup(Document document, string name) { _doc = document; Name = name; }
        public string Name { get; }
        public TransactionStatus Start() { _snapshot = _doc.Snapshot(); return _status = TransactionStatus.Started; }
        public TransactionStatus Assimilate() { _snapshot = null; return _status = TransactionStatus.Committed; }
        public TransactionStatus Commit() => Assimilate();
        public TransactionStatus RollBack()
        {
            if (_snapshot != null) _doc.Restore(_snapshot);
            _snapshot = null;
            return _status = TransactionStatus.RolledBack;
        }
        public bool HasStarted() => _status == TransactionStatus.Started;
        public void Dispose() { if (_status == TransactionStatus.Started) RollBack(); }
    }
}
