// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class Viewport : Element
    {
        public ElementId ViewId { get; set; } = ElementId.InvalidElementId;
        public ElementId SheetId { get; set; } = ElementId.InvalidElementId;
        /// <summary>Stand-in only: the size of the box on the sheet.</summary>
        public double AnchoCaja { get; set; } = 0.5;
        public double AltoCaja { get; set; } = 0.5;
        private XYZ _centro = XYZ.Zero;
        public XYZ GetBoxCenter() => _centro;
        public void SetBoxCenter(XYZ newCenterPoint) => _centro = newCenterPoint;
        public Outline GetBoxOutline() => new Outline(_centro - new XYZ(AnchoCaja / 2, AltoCaja / 2, 0), _centro + new XYZ(AnchoCaja / 2, AltoCaja / 2, 0));
        public Outline GetLabelOutline() { var o = GetBoxOutline(); return new Outline(o.MinimumPoint - new XYZ(0, 0.05, 0), new XYZ(o.MaximumPoint.X, o.MinimumPoint.Y, 0)); }
        public ICollection<ElementId> GetValidTypes() => Document.Elements.OfType<ElementType>().Where(t => t.GetType() == typeof(ElementType) && t.FamilyName == "Viewport").Select(t => t.Id).ToList();
        public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId)
            => document.GetElement(viewSheetId) is ViewSheet && document.GetElement(viewId) is View v && v is not ViewSheet
               && (v.ViewType == ViewType.Legend || !document.Elements.OfType<Viewport>().Any(p => p.ViewId == viewId));
        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
        {
            var vp = document.Add(new Viewport { ViewId = viewId, SheetId = viewSheetId, OwnerViewId = viewSheetId });
            vp.SetBoxCenter(point);
            return vp;
        }
    }
}
