// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>A flat polygonal face: its outline and its outward normal.</summary>
    public class PlanarFace : Face
    {
        private readonly List<XYZ> _contorno;
        public PlanarFace(List<XYZ> contorno, XYZ normal) { _contorno = contorno; FaceNormal = normal; }
        public XYZ FaceNormal { get; }
        public XYZ Origin => _contorno[0];

        public override IList<CurveLoop> GetEdgesAsCurveLoops()
        {
            var lazo = new CurveLoop();
            for (int i = 0; i < _contorno.Count; i++) lazo.Append(Line.CreateBound(_contorno[i], _contorno[(i + 1) % _contorno.Count]));
            return new List<CurveLoop> { lazo };
        }
    }
}
