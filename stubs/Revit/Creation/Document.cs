// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.Creation
{
    public class Document
    {
        private readonly Autodesk.Revit.DB.Document _doc;
        public Document(Autodesk.Revit.DB.Document document) { _doc = document; }
        public Autodesk.Revit.DB.FamilyInstance NewFamilyInstance(Autodesk.Revit.DB.XYZ location, Autodesk.Revit.DB.FamilySymbol symbol, Autodesk.Revit.DB.Level level, Autodesk.Revit.DB.Structure.StructuralType structuralType) => _doc.Add(new Autodesk.Revit.DB.FamilyInstance { Location = new Autodesk.Revit.DB.LocationPoint(location), TypeId = symbol.Id, LevelId = level?.Id ?? Autodesk.Revit.DB.ElementId.InvalidElementId, Category = symbol.Category, StructuralType = structuralType });
        public Autodesk.Revit.DB.FamilyInstance NewFamilyInstance(Autodesk.Revit.DB.Curve curve, Autodesk.Revit.DB.FamilySymbol symbol, Autodesk.Revit.DB.Level level, Autodesk.Revit.DB.Structure.StructuralType structuralType) => _doc.Add(new Autodesk.Revit.DB.FamilyInstance { Location = new Autodesk.Revit.DB.LocationCurve(curve), TypeId = symbol.Id, LevelId = level?.Id ?? Autodesk.Revit.DB.ElementId.InvalidElementId, Category = symbol.Category, StructuralType = structuralType });
    }
}
