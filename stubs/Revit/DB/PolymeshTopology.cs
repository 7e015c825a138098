// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class PolymeshTopology
    {
        public PolymeshTopology(IList<XYZ> points, IList<PolymeshFacet> facets, IList<XYZ> normals, DistributionOfNormals distribution) { _points = points; _facets = facets; _normals = normals; DistributionOfNormals = distribution; }
        private readonly IList<XYZ> _points, _normals;
        private readonly IList<PolymeshFacet> _facets;
        public DistributionOfNormals DistributionOfNormals { get; }
        public int NumberOfFacets => _facets.Count;
        public IList<PolymeshFacet> GetFacets() => _facets;
        public IList<XYZ> GetPoints() => _points;
        public IList<XYZ> GetNormals() => _normals;
        public XYZ GetNormal(int index) => _normals[index];
    }
}
