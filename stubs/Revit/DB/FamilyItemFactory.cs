// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>Creates the elements of a family document: reference planes, dimensions and forms.</summary>
    public class FamilyItemFactory
    {
        /// <summary>
        /// Each call adds an element that only holds its inputs and some parameters, and no
        /// geometry is built from a profile, whereas Revit creates the form's solid from its
        /// profile and sketch plane.
        /// </summary>
        private readonly Document _doc;
        internal FamilyItemFactory(Document document) { _doc = document; }

        public ReferencePlane NewReferencePlane(XYZ bubbleEnd, XYZ freeEnd, XYZ cutVec, View pView)
            => _doc.Add(new ReferencePlane { BubbleEnd = bubbleEnd, FreeEnd = freeEnd, Direction = cutVec });

        public Dimension NewDimension(View view, Line line, ReferenceArray references)
        {
            if (references == null || references.Count < 2) throw new Exceptions.ArgumentException("A dimension needs two references.");
            return _doc.Add(new Dimension { References = references, Line = line, OwnerViewId = view?.Id ?? ElementId.InvalidElementId });
        }

        public Dimension NewAlignment(View view, Reference reference1, Reference reference2)
            => _doc.Add(new Dimension { References = new ReferenceArray { reference1, reference2 }, OwnerViewId = view?.Id ?? ElementId.InvalidElementId });

        public Extrusion NewExtrusion(bool isSolid, CurveArrArray profile, SketchPlane sketchPlane, double end)
            => Form(new Extrusion { Profile = profile }, isSolid, sketchPlane, BuiltInParameter.EXTRUSION_START_PARAM, 0.0, BuiltInParameter.EXTRUSION_END_PARAM, end);

        public Blend NewBlend(bool isSolid, CurveArray topProfile, CurveArray baseProfile, SketchPlane sketchPlane)
            => Form(new Blend { TopProfile = topProfile, BottomProfile = baseProfile }, isSolid, sketchPlane, BuiltInParameter.BLEND_START_PARAM, 0.0, BuiltInParameter.BLEND_END_PARAM, 1.0);

        /// <summary>
        /// startAngle and endAngle are dropped, since Form sets no parameters when given INVALID,
        /// whereas Revit keeps them as the revolution's angles.
        /// </summary>
        public Revolution NewRevolution(bool isSolid, CurveArrArray profile, SketchPlane sketchPlane, Line axis, double startAngle, double endAngle)
            => Form(new Revolution { Profile = profile, Axis = axis }, isSolid, sketchPlane, BuiltInParameter.INVALID, startAngle, BuiltInParameter.INVALID, endAngle);

        private T Form<T>(T form, bool isSolid, SketchPlane sketchPlane, BuiltInParameter start, double startValue, BuiltInParameter end, double endValue) where T : GenericForm
        {
            if (form is Extrusion or Revolution && ((form as Extrusion)?.Profile ?? (form as Revolution).Profile).Size == 0)
                throw new Exceptions.ArgumentException("The profile is empty.");
            form.IsSolid = isSolid;
            form.SketchPlane = sketchPlane;
            if (start != BuiltInParameter.INVALID) { form.AddParameter(start, startValue); form.AddParameter(end, endValue); }
            form.AddParameter(BuiltInParameter.MATERIAL_ID_PARAM, ElementId.InvalidElementId);
            form.AddParameter(BuiltInParameter.IS_VISIBLE_PARAM, 1);
            return _doc.Add(form);
        }
    }
}
