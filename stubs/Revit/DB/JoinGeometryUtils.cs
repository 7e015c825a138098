// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>The stand-in keeps no geometry joins: no element is joined to another.</summary>
    public static class JoinGeometryUtils
    {
        public static ICollection<ElementId> GetJoinedElements(Document document, Element element) => new List<ElementId>();
        public static bool AreElementsJoined(Document document, Element first, Element second) => false;
        public static bool IsCuttingElementInJoin(Document document, Element first, Element second) => false;
        public static void SwitchJoinOrder(Document document, Element first, Element second) { }
    }
}
