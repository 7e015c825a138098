// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public static class HostObjectUtils
    {
        /// <summary>One reference per upward face of the host's solid.</summary>
        public static IList<Reference> GetTopFaces(HostObject hostObject)
            => Enumerable.Range(0, hostObject.Solido?.Faces.OfType<PlanarFace>().Count(f => f.FaceNormal.Z > 0.99) ?? 0)
                .Select(i => new Reference(hostObject) { Indice = i }).ToList();
    }
}
