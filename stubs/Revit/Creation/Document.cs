// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Structure;

    /// <summary>The creation methods of a document (Document.Create).</summary>
    public class Document
    {
        private readonly Autodesk.Revit.DB.Document _doc;

        public Document(Autodesk.Revit.DB.Document document) { _doc = document; }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType)
            => Instancia(new LocationPoint { Point = location }, symbol, level, structuralType);

        public FamilyInstance NewFamilyInstance(Curve curve, FamilySymbol symbol, Level level, StructuralType structuralType)
            => Instancia(new LocationCurve { Curve = curve }, symbol, level, structuralType);

        private FamilyInstance Instancia(Location lugar, FamilySymbol symbol, Level level, StructuralType tipo)
        {
            var fi = new FamilyInstance { Symbol = symbol, TypeId = symbol.Id, LevelId = level?.Id ?? ElementId.InvalidElementId, Location = lugar,
                StructuralType = tipo, Category = symbol.Category };
            fi.AddParameter(new Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, null, StorageType.String));
            fi.AddParameter(new Parameter(BuiltInParameter.ALL_MODEL_MARK, null, StorageType.String));
            if (tipo == StructuralType.Column)
            {
                fi.AddParameter(new Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM, ElementId.InvalidElementId));
                fi.AddParameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM, 0d);
                fi.AddParameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM, 0d);
            }
            else
            {
                fi.AddParameter(BuiltInParameter.Z_JUSTIFICATION, 0);
                fi.AddParameter(BuiltInParameter.Y_JUSTIFICATION, 1);
                fi.AddParameter(BuiltInParameter.STRUCTURAL_BEND_DIR_ANGLE, 0d);
            }
            return _doc.Add(fi);
        }

        public Opening NewOpening(Element hostElement, CurveArray profile, bool usePerpendicular)
            => _doc.Add(new Opening { Host = hostElement, BoundaryCurves = profile });
    }
}
