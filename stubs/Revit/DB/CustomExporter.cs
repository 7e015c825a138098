// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class CustomExporter : IDisposable
    {
        private readonly Document _doc;
        private readonly IExportContext _context;
        public CustomExporter(Document document, IExportContext context) { _doc = document; _context = context; }
        public bool IncludeGeometricObjects { get; set; }
        public bool ShouldStopOnError { get; set; }
        /// <summary>
        /// Stand-in: walks the document's elements shown in the view and hands the context each
        /// solid as a triangle mesh (its prisms' faces, one normal a facet) after its material.
        /// </summary>
        public void Export(View view)
        {
            if (!_context.Start()) return;
            _context.OnViewBegin(new ViewNode());
            foreach (var e in _doc.Elements.ToList())
            {
                if (_context.IsCanceled()) break;
                if (e is ElementType || e is View || (e.Category != null && view.GetCategoryHidden(e.Category.Id))) continue;
                var solidos = e.get_Geometry(new Options()).OfType<Solid>().Where(s => s.Volume > 0).ToList();
                if (solidos.Count == 0 || _context.OnElementBegin(e.Id) == RenderNodeAction.Skip) continue;
                foreach (var s in solidos)
                {
                    _context.OnMaterial(new MaterialNode { MaterialId = s.MaterialId, Color = (_doc.GetElement(s.MaterialId) as Material)?.Color });
                    _context.OnPolymesh(Malla(s));
                }
                _context.OnElementEnd(e.Id);
            }
            _context.OnViewEnd(view.Id);
            _context.Finish();
        }

        private static PolymeshTopology Malla(Solid solido)
        {
            var puntos = new List<XYZ>();
            var caras = new List<PolymeshFacet>();
            var normales = new List<XYZ>();
            void Triangulo(XYZ a, XYZ b, XYZ c)
            {
                var n = (b - a).CrossProduct(c - a);
                if (n.IsZeroLength()) return;
                caras.Add(new PolymeshFacet(puntos.Count, puntos.Count + 1, puntos.Count + 2));
                puntos.AddRange(new[] { a, b, c });
                normales.Add(n.Normalize());
            }
            foreach (var (b, w) in solido.Prismas) // base ordered with its normal away from the sweep
            {
                for (int i = 1; i + 1 < b.Count; i++) { Triangulo(b[0], b[i], b[i + 1]); Triangulo(b[0] + w, b[i + 1] + w, b[i] + w); }
                for (int i = 0; i < b.Count; i++)
                {
                    XYZ p = b[i], q = b[(i + 1) % b.Count];
                    Triangulo(p, p + w, q + w); Triangulo(p, q + w, q);
                }
            }
            return new PolymeshTopology(puntos, caras, normales, DistributionOfNormals.OnEachFacet);
        }
        public void Dispose() { }
    }
}
