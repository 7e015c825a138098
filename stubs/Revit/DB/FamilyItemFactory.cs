// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class FamilyItemFactory
    {
        private readonly Document _doc;
        internal FamilyItemFactory(Document document) { _doc = document; }
        /// <summary>An extrusion whose geometry is the box solid of its profile (see GeometryCreationUtilities).</summary>
        public Extrusion NewExtrusion(bool isSolid, CurveArrArray profile, SketchPlane sketchPlane, double end)
        {
            var loops = profile.Select(a => CurveLoop.Create(a.ToList())).ToList();
            var nivel = _doc.GetElement(sketchPlane.ReferenceId) as Level;
            var solido = GeometryCreationUtilities.CreateExtrusionGeometry(loops, XYZ.BasisZ, end);
            if (nivel != null) solido = SolidUtils.CreateTransformed(solido, Transform.CreateTranslation(new XYZ(0, 0, nivel.Elevation)));
            var e = new Extrusion { Geometry = new GeometryElement() };
            e.Geometry.Objetos.Add(solido);
            return _doc.Add(e);
        }
        public Dimension NewAlignment(View view, Reference reference1, Reference reference2) => _doc.Add(new Dimension { References = new ReferenceArray { reference1, reference2 } });
    }
}
