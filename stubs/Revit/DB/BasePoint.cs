// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class BasePoint : Element
    {
        public XYZ Position { get; set; } = XYZ.Zero;
        public bool IsShared { get; set; }

        public static BasePoint GetProjectBasePoint(Document document) => document.Elements.OfType<BasePoint>().FirstOrDefault(b => !b.IsShared);
    }
}
