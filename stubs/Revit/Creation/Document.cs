// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.Creation
{
    /// <summary>The document's creation methods (Document.Create).</summary>
    public class Document
    {
        private readonly Autodesk.Revit.DB.Document _doc;
        public Document(Autodesk.Revit.DB.Document document) { _doc = document; }

        public Autodesk.Revit.DB.DetailCurve NewDetailCurve(Autodesk.Revit.DB.View view, Autodesk.Revit.DB.Curve geometryCurve)
            => _doc.Add(new Autodesk.Revit.DB.DetailCurve { OwnerViewId = view.Id, GeometryCurve = geometryCurve });

        public Autodesk.Revit.DB.FamilyInstance NewFamilyInstance(Autodesk.Revit.DB.XYZ origin, Autodesk.Revit.DB.FamilySymbol symbol, Autodesk.Revit.DB.View specView)
            => _doc.Add(new Autodesk.Revit.DB.FamilyInstance { TypeId = symbol.Id, OwnerViewId = specView.Id });
    }
}
