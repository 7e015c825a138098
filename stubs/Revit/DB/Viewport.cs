// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>A view placed on a sheet; its box is centred on a point of the sheet (feet).</summary>
    public class Viewport : Element
    {
        public ElementId SheetId { get; set; } = ElementId.InvalidElementId;
        public ElementId ViewId { get; set; } = ElementId.InvalidElementId;
        private XYZ _centro = XYZ.Zero;

        public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId)
            => !document.Elements.OfType<Viewport>().Any(v => v.ViewId == viewId);

        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
            => document.Add(new Viewport { SheetId = viewSheetId, ViewId = viewId, _centro = point, OwnerViewId = viewSheetId });

        public XYZ GetBoxCenter() => _centro;
        public void SetBoxCenter(XYZ point) => _centro = point;
        /// <summary>The box is its centre (the stand-in keeps no view extents).</summary>
        public Outline GetBoxOutline() => new Outline(_centro, _centro);
        public ICollection<ElementId> GetValidTypes() => Document.Elements.OfType<ElementType>().Where(t => t.GetType() == typeof(ElementType)).Select(t => t.Id).ToList();
        /// <summary>Stand-in only: the size of the box on the sheet.</summary>
        public double AnchoCaja { get; set; } = 0.5;
        public double AltoCaja { get; set; } = 0.5;
        public Outline GetLabelOutline() { var o = GetBoxOutline(); return new Outline(o.MinimumPoint - new XYZ(0, 0.05, 0), new XYZ(o.MaximumPoint.X, o.MinimumPoint.Y, 0)); }
    }
}
