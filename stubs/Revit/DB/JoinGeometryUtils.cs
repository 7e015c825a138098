// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public static class JoinGeometryUtils
    {
        public static bool AreElementsJoined(Document document, Element a, Element b) => document.Joins.Any(j => (j.Cutting == a.Id && j.Cut == b.Id) || (j.Cutting == b.Id && j.Cut == a.Id));
        public static void JoinGeometry(Document document, Element a, Element b)
        {
        if (AreElementsJoined(document, a, b)) throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are already joined.");
        document.Joins.Add((a.Id, b.Id));
        }
        public static void UnjoinGeometry(Document document, Element a, Element b)
        {
        if (document.Joins.RemoveAll(j => (j.Cutting == a.Id && j.Cut == b.Id) || (j.Cutting == b.Id && j.Cut == a.Id)) == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are not joined.");
        }
        public static bool IsCuttingElementInJoin(Document document, Element a, Element b)
        {
        if (!AreElementsJoined(document, a, b)) throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are not joined.");
        return document.Joins.Any(j => j.Cutting == a.Id && j.Cut == b.Id);
        }
        public static void SwitchJoinOrder(Document document, Element a, Element b)
        {
        bool aCuts = IsCuttingElementInJoin(document, a, b);
        UnjoinGeometry(document, a, b);
        document.Joins.Add(aCuts ? (b.Id, a.Id) : (a.Id, b.Id));
        }
    }
}
