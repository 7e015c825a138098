// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
using Autodesk.Revit.UI.Events;
namespace Autodesk.Revit.UI
{
    public class UIControlledApplication
    {
        public UIControlledApplication(ApplicationServices.Application application) { ControlledApplication = application; _ui = new UIApplication(application, null); }
        private readonly UIApplication _ui;

        public ApplicationServices.Application ControlledApplication { get; }
        public List<string> Tabs { get; } = new();
        public List<RibbonPanel> Panels { get; } = new();

        public event EventHandler<ThemeChangedEventArgs> ThemeChanged;
        /// <summary>The host's one Idling event: a handler added here is removed through the UIApplication it is raised with.</summary>
        public event EventHandler<IdlingEventArgs> Idling { add => _ui.Idling += value; remove => _ui.Idling -= value; }

        public void CreateRibbonTab(string tabName)
        {
            if (Tabs.Contains(tabName)) throw new Exceptions.ArgumentException("A tab with this name already exists.");
            Tabs.Add(tabName);
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!Tabs.Contains(tabName)) throw new Exceptions.ArgumentException("The tab does not exist.");
            if (Panels.Any(p => p.Tab == tabName && p.Name == panelName)) throw new Exceptions.ArgumentException("A panel with this name already exists.");
            var panel = new RibbonPanel(tabName, panelName);
            Panels.Add(panel);
            return panel;
        }

        /// <summary>Stand-in only: raises ThemeChanged as the host does when the user switches theme.</summary>
        public void RaiseThemeChanged(ThemeChangedEventArgs args) => ThemeChanged?.Invoke(this, args);
        /// <summary>Stand-in only: raises Idling as the host does when it is idle, with a UIApplication as the sender.</summary>
        public void RaiseIdling() => _ui.RaiseIdling();
    }
}
