// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.Structure
{
    /// <summary>
    /// Here one Distance serves both the cover and host-face getters, and the face getter leaves
    /// the transform unset, unlike Revit, which fills it.
    /// </summary>
    public class RebarConstraint
    {
        public Element Target { get; set; }
        public bool ToCover { get; set; }
        public double Distance { get; set; }
        public Face TargetFace { get; set; }

        public Element GetTargetElement() => Target;
        public bool IsToCover() => ToCover;
        public bool IsFixedDistanceToHostFace() => !ToCover;
        public bool IsEqual(RebarConstraint other) => ReferenceEquals(this, other);
        public double GetDistanceToTargetCover() => Distance;
        public double GetDistanceToTargetHostFace() => Distance;
        public void SetDistanceToTargetCover(double distance) => Distance = distance;
        public void SetDistanceToTargetHostFace(double distance) => Distance = distance;
        public Face GetTargetHostFaceAndTransform(int targetIndex, Transform transform) => TargetFace;
    }
}
