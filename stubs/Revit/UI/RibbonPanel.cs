// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.UI
{
    public class RibbonPanel
    {
        public RibbonPanel(string tab, string name) { Tab = tab; Name = name; }

        public string Tab { get; }
        public string Name { get; }
        public List<RibbonItem> Items { get; } = new();

        /// <summary>
        /// Duplicate names are simply added here, while Revit throws an ArgumentException for a
        /// name already used in the panel.
        /// </summary>
        public RibbonItem AddItem(RibbonItemData data)
        {
            RibbonItem item = data switch
            {
                PushButtonData p => new PushButton(p),
                SplitButtonData s => new SplitButton(s),
                PulldownButtonData d => new PulldownButton(d),
                _ => throw new Exceptions.ArgumentException("Unknown ribbon item data."),
            };
            Items.Add(item);
            return item;
        }

        public IList<RibbonItem> AddStackedItems(RibbonItemData item1, RibbonItemData item2) => new[] { AddItem(item1), AddItem(item2) };
        public IList<RibbonItem> AddStackedItems(RibbonItemData item1, RibbonItemData item2, RibbonItemData item3) => new[] { AddItem(item1), AddItem(item2), AddItem(item3) };
    }
}
