// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public class UIApplication
    {
        public UIApplication(Document document) : this(new ApplicationServices.Application(), document) { }
        public UIApplication(ApplicationServices.Application application, Document document)
        {
            Application = application;
            ActiveUIDocument = document == null ? null : new UIDocument(document);
        }

        public ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get; set; }
        public IntPtr MainWindowHandle => IntPtr.Zero;
        public event EventHandler<Events.IdlingEventArgs> Idling;
        internal void RaiseIdling() => Idling?.Invoke(this, new Events.IdlingEventArgs());
    }
}
