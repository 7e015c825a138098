// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
using System.Windows.Media;

namespace Autodesk.Revit.UI
{
    public abstract class RibbonButton : RibbonItem
    {
        protected RibbonButton(RibbonItemData data) : base(data) { LargeImage = data.LargeImage; Image = data.Image; }
        public ImageSource LargeImage { get; set; }
        public ImageSource Image { get; set; }
    }
}
