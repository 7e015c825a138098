// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class MeshTriangle
    {
        private readonly uint[] _indices;
        public MeshTriangle(uint a, uint b, uint c) { _indices = new[] { a, b, c }; }
        public uint get_Index(int index) => _indices[index];
        public MeshTriangle(int a, int b, int c) : this((uint)a, (uint)b, (uint)c) { }
    }
}
