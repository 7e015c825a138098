// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public static class HostObjectUtils
    {
        /// <summary>One reference per upward face of the host's solid.</summary>
        public static IList<Reference> GetTopFaces(HostObject hostObject)
            => Enumerable.Range(0, hostObject.Solido?.Faces.OfType<PlanarFace>().Count(f => f.FaceNormal.Z > 0.99) ?? 0)
                .Select(i => new Reference(hostObject) { Indice = i }).ToList();
        /// <summary>Stand-in: the horizontal planar faces of the element's solids, facing up or down.</summary>
        private static IList<Reference> Caras(HostObject host, Func<PlanarFace, bool> cumple)
            => (host.get_Geometry(new Options()) ?? new GeometryElement()).OfType<Solid>().SelectMany(s => s.Faces.Cast<Face>()).OfType<PlanarFace>()
                .Where(cumple).Select(f => new Reference(host) { Objeto = f }).ToList();
        public static IList<Reference> GetBottomFaces(HostObject hostObject) => Caras(hostObject, f => f.FaceNormal.Z < -0.99);
        public static IList<Reference> GetSideFaces(HostObject hostObject, ShellLayerType shellLayerType) => Caras(hostObject, f => Math.Abs(f.FaceNormal.Z) < 0.01);
    }
}
