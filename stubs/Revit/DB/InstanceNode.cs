// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class InstanceNode
    {
        public InstanceNode(Transform transform) { _transform = transform; }
        private readonly Transform _transform;
        public Transform GetTransform() => _transform;
    }
}
