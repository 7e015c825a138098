// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>A pipe segment (material and schedule) with the sizes it comes in.</summary>
    public class Segment : Element
    {
        public List<MEPSize> Sizes { get; } = new();

        public ICollection<MEPSize> GetSizes() => Sizes;
    }
}
