// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
using System.Windows.Media;

namespace Autodesk.Revit.UI
{
    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name, string text) { Name = name; Text = text; }
        public string Name { get; }
        public string Text { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        public ImageSource LargeImage { get; set; }
        public ImageSource Image { get; set; }
    }
}
