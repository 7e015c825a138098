// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class TemporaryGraphicsManager
    {
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Document, TemporaryGraphicsManager> Todos = new();
        public static TemporaryGraphicsManager GetTemporaryGraphicsManager(Document document) => Todos.GetValue(document, _ => new TemporaryGraphicsManager());
        public Dictionary<int, (InCanvasControlData Data, ElementId ViewId)> Controls { get; } = new();
        private int _next;
        public int AddControl(InCanvasControlData data, ElementId dBViewId) { Controls[++_next] = (data, dBViewId); return _next; }
        public void RemoveControl(int index) => Controls.Remove(index);
    }
}
