// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.UI
{
    public class SplitButton : PulldownButton
    {
        public SplitButton(SplitButtonData data) : base(data) { }
        public bool IsSynchronizedWithCurrentItem { get; set; } = true;
    }
}
