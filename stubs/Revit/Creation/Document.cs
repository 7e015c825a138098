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
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, DB.Structure.StructuralType structuralType)
            => NewFamilyInstance(location, symbol, null, null, structuralType);
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, DB.Structure.StructuralType structuralType)
        {
            if (!symbol.IsActive) throw new Exceptions.InvalidOperationException("The symbol is not active.");
            return _doc.Add(new FamilyInstance { Symbol = symbol, TypeId = symbol.Id, Name = symbol.Name, Category = symbol.Family?.FamilyCategory ?? symbol.Category, Location = new LocationPoint(location), LevelId = level?.Id ?? ElementId.InvalidElementId, Host = host });
        }
        public Dimension NewDimension(View view, Line line, ReferenceArray references) => NewDimension(view, line, references, null);
        public Dimension NewDimension(View view, Line line, ReferenceArray references, DimensionType dimensionType)
        {
            var d = _doc.Add(new Dimension { Line = line, References = references, OwnerViewId = view.Id });
            if (dimensionType != null) d.TypeId = dimensionType.Id;
            return d;
        }
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, DB.Structure.StructuralType structuralType)
            => NewFamilyInstance(location, symbol, null, level, structuralType);
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, XYZ referenceDirection, Element host, DB.Structure.StructuralType structuralType)
        {
            var fi = NewFamilyInstance(location, symbol, host, null, structuralType);
            fi.HandOrientation = referenceDirection.Normalize();
            fi.FacingOrientation = XYZ.BasisZ.CrossProduct(fi.HandOrientation);
            return fi;
        }
        public FamilyInstance NewFamilyInstance(Reference reference, XYZ location, XYZ referenceDirection, FamilySymbol symbol)
            => NewFamilyInstance(location, symbol, referenceDirection, _doc.GetElement(reference.ElementId), DB.Structure.StructuralType.NonStructural);
        /// <summary>The stand-in traces no wall loops, so it finds no enclosed region to fill: no room is made.</summary>
        public ICollection<ElementId> NewRooms2(Level level) => new List<ElementId>();
        public ICollection<ElementId> NewRooms2(Level level, Phase phase) => NewRooms2(level);
    }
}
