// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>Commits what was done, or rolls the document's elements back to where they were at Start.</summary>
    public class Transaction : IDisposable
    {
        private readonly Document _doc;
        private Document.Estado _snapshot;
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        public Transaction(Document document) : this(document, "") { }
        public Transaction(Document document, string name) { _doc = document; Name = name; }

        public string Name { get; }

        public TransactionStatus Start()
        {
            if (_status == TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has already started.");
            _snapshot = _doc.Snapshot();
            _doc.OpenTransactions++;
            return _status = TransactionStatus.Started;
        }

        /// <summary>
        /// The name is ignored and Name keeps its constructor value, unlike Revit, where
        /// Start(name) sets the transaction's name.
        /// </summary>
        public TransactionStatus Start(string name) => Start();

        public TransactionStatus Commit()
        {
            if (_status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has not started.");
            _doc.OpenTransactions--;
            return _status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            if (_status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has not started.");
            _doc.Restore(_snapshot);
            _doc.OpenTransactions--;
            return _status = TransactionStatus.RolledBack;
        }

        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status == TransactionStatus.Started;
        public bool HasEnded() => _status is TransactionStatus.Committed or TransactionStatus.RolledBack;

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }

        private FailureHandlingOptions _failureOptions = new FailureHandlingOptions();
        public FailureHandlingOptions GetFailureHandlingOptions() => _failureOptions;
        /// <summary>
        /// The options are only stored: Commit never reads them, whereas Revit applies them when it
        /// processes failures during commit.
        /// </summary>
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => _failureOptions = options;
        private FailureHandlingOptions _failureHandling = new FailureHandlingOptions();
    }
}
