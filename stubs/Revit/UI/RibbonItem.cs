// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.UI
{
    public abstract class RibbonItem
    {
        protected RibbonItem(RibbonItemData data)
        {
            Name = data.Name; ItemText = data.Text; ToolTip = data.ToolTip; LongDescription = data.LongDescription;
        }
        public string Name { get; }
        public string ItemText { get; set; }
        public bool Enabled { get; set; } = true;
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
    }
}
