// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class ViewSheet : View
    {
        public string SheetNumber { get; set; } = "";
        public bool IsPlaceholder { get; set; }

        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            var sheet = document.Add(new ViewSheet());
            sheet.SheetNumber = "S" + sheet.Id.Value;
            if (titleBlockTypeId != ElementId.InvalidElementId)
                document.Add(new FamilyInstance { Symbol = document.GetElement(titleBlockTypeId) as FamilySymbol, TypeId = titleBlockTypeId, OwnerViewId = sheet.Id, Category = Category.GetCategory(document, BuiltInCategory.OST_TitleBlocks) });
            return sheet;
        }

        /// <summary>
        /// The sheet option is ignored, and the copy gets no title block or viewports, unlike
        /// Revit's sheet duplication.
        /// </summary>
        public ElementId Duplicate(SheetDuplicateOption duplicateOption) => Duplicate(ViewDuplicateOption.Duplicate);
        public ICollection<ElementId> GetAllViewports() => Document.Elements.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.Id).ToList();
        public BoundingBoxUV Outline { get; set; } = new BoundingBoxUV(0, 0, 2.76, 1.95);
    }
}
