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
        public SpotDimension NewSpotElevation(View view, Reference reference, XYZ origin, XYZ bend, XYZ end, XYZ refPt, bool hasLeader)
        {
            var s = _doc.Add(new SpotDimension { OwnerViewId = view.Id, Referencia = reference, Punto = refPt, Line = Line.CreateBound(origin, end), TextPosition = end });
            s.AddParameter(BuiltInParameter.SPOT_ELEV_SINGLE_OR_UPPER_VALUE, refPt.Z);
            return s;
        }
        public DB.Architecture.RoomTag NewRoomTag(LinkElementId roomId, UV point, ElementId viewId)
            => _doc.Add(new DB.Architecture.RoomTag { OwnerViewId = viewId, RoomId = roomId.HostElementId, TagHeadPosition = new XYZ(point.U, point.V, 0) });
    }
}
