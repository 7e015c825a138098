// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>A host (floor, roof, wall): its solid, if given, answers its geometry references.</summary>
    public class HostObject : Element
    {
        /// <summary>Stand-in only: the host's geometry.</summary>
        public Solid Solido { get; set; }

        public override GeometryObject GetGeometryObjectFromReference(Reference reference)
            => reference?.Objeto ?? Solido?.Faces.OfType<PlanarFace>().Where(f => f.FaceNormal.Z > 0.99).ElementAtOrDefault(reference.Indice);
    }
}
