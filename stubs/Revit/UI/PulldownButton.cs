// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.UI
{
    public class PulldownButton : RibbonButton
    {
        public PulldownButton(PulldownButtonData data) : base(data) { }
        public List<PushButton> Items { get; } = new();
        public PushButton AddPushButton(PushButtonData data) { var b = new PushButton(data); Items.Add(b); return b; }
    }
}
