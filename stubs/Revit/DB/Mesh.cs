// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class Mesh : GeometryObject
    {
        private readonly List<MeshTriangle> _triangles;
        public Mesh(IList<XYZ> vertices, IList<MeshTriangle> triangles) { Vertices = vertices.ToList(); _triangles = triangles.ToList(); }
        public IList<XYZ> Vertices { get; }
        public int NumTriangles => _triangles.Count;
        public MeshTriangle get_Triangle(int index) => _triangles[index];
    }
}
