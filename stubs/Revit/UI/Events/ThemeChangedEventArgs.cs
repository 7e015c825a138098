// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.UI.Events
{
    public class ThemeChangedEventArgs : EventArgs
    {
        public ThemeChangedEventArgs(ThemeType themeChangedType) { ThemeChangedType = themeChangedType; }
        public ThemeType ThemeChangedType { get; }
    }
}
