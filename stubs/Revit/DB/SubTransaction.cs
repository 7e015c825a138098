// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class SubTransaction : IDisposable
    {
        public SubTransaction(Document document) { }
        public TransactionStatus Start() => TransactionStatus.Started;
        public TransactionStatus Commit() => TransactionStatus.Committed;
        public TransactionStatus RollBack() => TransactionStatus.RolledBack;
        public void Dispose() { }
        private TransactionStatus _estado = TransactionStatus.Uninitialized;
        public TransactionStatus GetStatus() => _estado;
    }
}
