// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; }

        public Document Document { get; }
        public Selection.Selection Selection { get; } = new Selection.Selection();

        public View ActiveView { get; set; }
        public IList<UIView> GetOpenUIViews() => Document.ActiveView == null ? new List<UIView>() : new List<UIView> { new UIView(Document.ActiveView.Id) };
        /// <summary>Off the host nobody places the instance: the prompt ends as cancelled.</summary>
        public void PromptForFamilyInstancePlacement(FamilySymbol familySymbol) => throw new Autodesk.Revit.Exceptions.OperationCanceledException("No interactive placement off the host.");
    }
}
