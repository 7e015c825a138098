// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class TransactionGroup : IDisposable
    {
        public TransactionGroup(Document document, string name) { Name = name; }
        public string Name { get; }
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        public TransactionStatus Start() => _status = TransactionStatus.Started;
        public TransactionStatus Assimilate() => _status = TransactionStatus.Committed;
        public TransactionStatus Commit() => _status = TransactionStatus.Committed;
        /// <summary>Stand-in: the group's transactions were each committed already and are not undone.</summary>
        public TransactionStatus RollBack() => _status = TransactionStatus.RolledBack;
        public bool HasStarted() => _status == TransactionStatus.Started;
        public void Dispose() { }
    }
}
