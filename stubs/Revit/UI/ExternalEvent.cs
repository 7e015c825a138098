// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.UI
{
    public class ExternalEvent
    {
        private readonly IExternalEventHandler _handler;
        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }
        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);
        /// <summary>Stand-in only: the host would call the handler later; here a test runs it with Run.</summary>
        public bool Pendiente { get; private set; }
        public ExternalEventRequest Raise() { Pendiente = true; return ExternalEventRequest.Accepted; }
        public void Run(UIApplication app) { Pendiente = false; _handler.Execute(app); }
        public IExternalEventHandler Handler { get; }
        public bool IsPending { get; private set; }
        public void Dispose() { }
    }
}
