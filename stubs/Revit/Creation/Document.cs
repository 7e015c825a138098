// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation
{
    /// <summary>Creation of model elements; fittings join the connectors they are given.</summary>
    public class Document
    {
        private readonly DB.Document _doc;

        public Document(DB.Document document) { _doc = document; }

        /// <summary>
        /// The curve is not checked against the sketch plane, whereas Revit throws when the curve
        /// does not lie in it.
        /// </summary>
        public ModelCurve NewModelCurve(Curve geometryCurve, SketchPlane sketchPlane) =>
            _doc.Add(new ModelCurve { GeometryCurve = geometryCurve, SketchPlane = sketchPlane, Category = new Category(BuiltInCategory.OST_Lines) });

        public FamilyInstance NewElbowFitting(Connector connector1, Connector connector2) => Fitting(connector1, connector2);
        public FamilyInstance NewTeeFitting(Connector main1, Connector main2, Connector branch) => Fitting(main1, main2, branch);
        public FamilyInstance NewCrossFitting(Connector main1, Connector main2, Connector side1, Connector side2) => Fitting(main1, main2, side1, side2);
        public FamilyInstance NewUnionFitting(Connector connector1, Connector connector2) => Fitting(connector1, connector2);
        public FamilyInstance NewTransitionFitting(Connector connector1, Connector connector2) => Fitting(connector1, connector2);

        /// <summary>
        /// Every fitting here gets the pipe-fitting category and no family type, and the ends are
        /// joined with no size or angle check, whereas Revit picks the fitting type from the
        /// routing preferences, makes duct fittings for ducts, and throws when no fitting fits.
        /// </summary>
        private FamilyInstance Fitting(params Connector[] ends)
        {
            if (ends.Any(c => c == null) || ends.Any(c => c.IsConnected))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connectors cannot take a fitting.");
            var fitting = new FamilyInstance { Category = new Category(BuiltInCategory.OST_PipeFitting) };
            _doc.Add(fitting);
            var manager = new ConnectorManager(fitting);
            foreach (var end in ends)
            {
                var own = new Connector(fitting, end.Origin, end.CoordinateSystem.BasisZ.Negate(), end.Radius);
                manager.Connectors.Insert(own);
                own.ConnectTo(end);
            }
            fitting.MEPModel = new MEPModel { ConnectorManager = manager };
            return fitting;
        }
        public DetailCurve NewDetailCurve(View view, Curve geometryCurve) => _doc.Add(new DetailCurve { GeometryCurve = geometryCurve, OwnerViewId = view.Id });

        public Autodesk.Revit.DB.FamilyInstance NewFamilyInstance(Autodesk.Revit.DB.XYZ origin, Autodesk.Revit.DB.FamilySymbol symbol, Autodesk.Revit.DB.View specView)
            => _doc.Add(new Autodesk.Revit.DB.FamilyInstance { Symbol = symbol, TypeId = symbol.Id, Category = symbol.Category, Location = new LocationPoint(origin), OwnerViewId = specView.Id });
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType) => Instancia(new LocationPoint(location), symbol, level, structuralType);
        public FamilyInstance NewFamilyInstance(Curve curve, FamilySymbol symbol, Level level, StructuralType structuralType) => Instancia(new LocationCurve(curve), symbol, level, structuralType);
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

        /// <summary>
        /// usePerpendicular is ignored here, whereas in Revit it chooses whether the opening cuts
        /// square to the host face or vertically.
        /// </summary>
        public Opening NewOpening(Element hostElement, CurveArray profile, bool usePerpendicular)
            => _doc.Add(new Opening { Host = hostElement, BoundaryCurves = profile });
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
        /// <summary>
        /// bend and hasLeader are ignored, so no leader shape is kept, whereas Revit draws the
        /// leader through them.
        /// </summary>
        public SpotDimension NewSpotElevation(View view, Reference reference, XYZ origin, XYZ bend, XYZ end, XYZ refPt, bool hasLeader)
        {
            var s = _doc.Add(new SpotDimension { OwnerViewId = view.Id, Referencia = reference, Punto = refPt, Line = Line.CreateBound(origin, end), TextPosition = end });
            s.AddParameter(BuiltInParameter.SPOT_ELEV_SINGLE_OR_UPPER_VALUE, refPt.Z);
            return s;
        }
        public DB.Architecture.RoomTag NewRoomTag(LinkElementId roomId, UV point, ElementId viewId)
            => _doc.Add(new DB.Architecture.RoomTag { OwnerViewId = viewId, RoomId = roomId.HostElementId, TagHeadPosition = new XYZ(point.U, point.V, 0) });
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
        /// <summary>
        /// The phase is ignored, whereas Revit places the rooms in the phase it is given.
        /// </summary>
        public ICollection<ElementId> NewRooms2(Level level, Phase phase) => NewRooms2(level);
    }
}
