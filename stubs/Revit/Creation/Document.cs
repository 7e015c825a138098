// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Creation
{
    /// <summary>The creation methods of a document (Document.Create).</summary>
    public class Document
    {
        private readonly DB.Document _doc;
        public Document(DB.Document document) { _doc = document; }

        public DetailCurve NewDetailCurve(View view, Curve geometryCurve) => _doc.Add(new DetailCurve { GeometryCurve = geometryCurve, OwnerViewId = view.Id });

        public Autodesk.Revit.DB.FamilyInstance NewFamilyInstance(Autodesk.Revit.DB.XYZ origin, Autodesk.Revit.DB.FamilySymbol symbol, Autodesk.Revit.DB.View specView)
            => _doc.Add(new Autodesk.Revit.DB.FamilyInstance { TypeId = symbol.Id, OwnerViewId = specView.Id });
        public Autodesk.Revit.DB.FamilyInstance NewFamilyInstance(Autodesk.Revit.DB.XYZ location, Autodesk.Revit.DB.FamilySymbol symbol, Autodesk.Revit.DB.Level level, Autodesk.Revit.DB.Structure.StructuralType structuralType) => _doc.Add(new Autodesk.Revit.DB.FamilyInstance { Location = new Autodesk.Revit.DB.LocationPoint(location), TypeId = symbol.Id, LevelId = level?.Id ?? Autodesk.Revit.DB.ElementId.InvalidElementId, Category = symbol.Category, StructuralType = structuralType });
        public Autodesk.Revit.DB.FamilyInstance NewFamilyInstance(Autodesk.Revit.DB.Curve curve, Autodesk.Revit.DB.FamilySymbol symbol, Autodesk.Revit.DB.Level level, Autodesk.Revit.DB.Structure.StructuralType structuralType) => _doc.Add(new Autodesk.Revit.DB.FamilyInstance { Location = new Autodesk.Revit.DB.LocationCurve(curve), TypeId = symbol.Id, LevelId = level?.Id ?? Autodesk.Revit.DB.ElementId.InvalidElementId, Category = symbol.Category, StructuralType = structuralType });
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, DB.Structure.StructuralType structuralType)
            => NewFamilyInstance(location, symbol, null, null, structuralType);
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, DB.Structure.StructuralType structuralType)
        {
            if (!symbol.IsActive) throw new Exceptions.InvalidOperationException("The symbol is not active.");
            return _doc.Add(new FamilyInstance { Symbol = symbol, TypeId = symbol.Id, Name = symbol.Name, Category = symbol.Family?.FamilyCategory ?? symbol.Category, Location = new LocationPoint(location), LevelId = level?.Id ?? ElementId.InvalidElementId, Host = host, StructuralType = structuralType });
        }
    }
}
