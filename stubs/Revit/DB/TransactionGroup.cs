// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>Groups transactions: Assimilate keeps what they did as one step, RollBack undoes it all.</summary>
    public class TransactionGroup : IDisposable
    {
        private readonly Document _doc;
        private Dictionary<long, Element> _snapshot;
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        public TransactionGroup(Document document, string name) { _doc = document; Name = name; }

        public string Name { get; }

        public TransactionStatus Start()
        {
            _snapshot = _doc.Snapshot();
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Assimilate() => _status = TransactionStatus.Committed;
        public TransactionStatus Commit() => _status = TransactionStatus.Committed;

        public TransactionStatus RollBack()
        {
            _doc.Restore(_snapshot);
            return _status = TransactionStatus.RolledBack;
        }

        public TransactionStatus GetStatus() => _status;

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }
    }
}
