/*
 * Queues plumbing requests and runs them later on the host's main thread through a Revit external
 * event. Post adds a request to a thread-safe queue and raises the event. When Revit calls
 * Execute, the handler drains the whole queue in order, so one raise may run several requests. A
 * request that throws is reported through Failed with its name, and the loop goes on to the next.
 * After Dispose, new posts are dropped and queued ones are discarded.
 */
using System;
using System.Collections.Concurrent;
using Autodesk.Revit.UI;

namespace MelteLor
{
    public sealed class MepRequestPump : IExternalEventHandler, IDisposable
    {
        readonly ExternalEvent _event;
        readonly ConcurrentQueue<IMepRequest> _pending = new ConcurrentQueue<IMepRequest>();
        bool _disposed;

        public Action<string> Failed { get; set; }

        /// <summary>
        /// The pump registers itself as the event's handler, so Execute below is the callback that
        /// follows each Raise.
        /// </summary>
        public MepRequestPump() { _event = ExternalEvent.Create(this); }

        public void Post(IMepRequest request)
        {
            // Null requests and posts after Dispose are silently ignored, and the caller gets no
            // signal that the request was dropped.
            if (request == null || _disposed) return;
            _pending.Enqueue(request);
            _event.Raise();
        }

        public void Post(string name, Action<UIApplication> action) => Post(new ActionRequest(name, action));

        public void Execute(UIApplication app)
        {
            // The loop drains until the queue is empty, so requests posted while it runs are also
            // handled in this pass.
            while (_pending.TryDequeue(out var request))
            {
                try { request.Execute(app); }
                catch (Autodesk.Revit.Exceptions.ApplicationException ex) { Fail(request, ex.Message); }
                catch (InvalidOperationException ex) { Fail(request, ex.Message); }
                catch (Exception ex) { Fail(request, ex.Message); }
            }
        }

        /// <summary>
        /// If Failed is unset, the failure is swallowed without any report.
        /// </summary>
        void Fail(IMepRequest request, string cause)
            => Failed?.Invoke(request.Name + "：" + MepPipeGeneratorService.SanitizeText(cause));

        public string GetName() => "MelteLor MEP Request Pump";

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Queued requests are discarded rather than run.
            while (_pending.TryDequeue(out _)) { }
            _event.Dispose();
        }

        sealed class ActionRequest : IMepRequest
        {
            readonly Action<UIApplication> _action;

            public ActionRequest(string name, Action<UIApplication> action)
            {
                // A null name falls back to a default label, but a null action is rejected at
                // construction, not at execution.
                Name = name ?? "MEP 请求";
                _action = action ?? throw new ArgumentNullException(nameof(action));
            }

            public string Name { get; }

            public void Execute(UIApplication app) => _action(app);
        }
    }
}
