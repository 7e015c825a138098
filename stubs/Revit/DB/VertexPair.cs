// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class VertexPair
    {
        public VertexPair(int top, int bottom) { Top = top; Bottom = bottom; }
        public int Top { get; }
        public int Bottom { get; }
    }
}
