// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.UI
{
    /// <summary>Work handed to the host to run later: Raise only marks it pending (a test runs it with Handler.Execute).</summary>
    public class ExternalEvent : IDisposable
    {
        private ExternalEvent(IExternalEventHandler handler) { Handler = handler; }

        public IExternalEventHandler Handler { get; }
        public bool IsPending { get; private set; }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);
        public ExternalEventRequest Raise() { IsPending = true; return ExternalEventRequest.Accepted; }
        public void Dispose() { }
    }
}
