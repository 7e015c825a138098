// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>Joins are kept as ordered pairs (cutting element first) in the document's Joins.</summary>
    public static class JoinGeometryUtils
    {
        private static int Indice(Document d, Element a, Element b) => d.Joins.FindIndex(u => (u.Cutting == a.Id && u.Cut == b.Id) || (u.Cutting == b.Id && u.Cut == a.Id));

        public static ICollection<ElementId> GetJoinedElements(Document document, Element element)
            => document.Joins.Where(u => u.Cutting == element.Id || u.Cut == element.Id).Select(u => u.Cutting == element.Id ? u.Cut : u.Cutting).ToList();
        public static bool AreElementsJoined(Document document, Element first, Element second) => Indice(document, first, second) >= 0;

        public static bool IsCuttingElementInJoin(Document document, Element first, Element second)
        {
            int i = Indice(document, first, second);
            if (i < 0) throw new Exceptions.ArgumentException("The elements are not joined.");
            return document.Joins[i].Cutting == first.Id;
        }

        public static void SwitchJoinOrder(Document document, Element first, Element second)
        {
            int i = Indice(document, first, second);
            if (i < 0) throw new Exceptions.ArgumentException("The elements are not joined.");
            document.Joins[i] = (document.Joins[i].Cut, document.Joins[i].Cutting);
        }

        public static void JoinGeometry(Document document, Element firstElement, Element secondElement)
        {
            if (AreElementsJoined(document, firstElement, secondElement)) throw new Exceptions.ArgumentException("The elements are already joined.");
            // In this stub the first element always becomes the cutting one, and neither
            // intersection nor document is checked, while Revit picks the cutting element by its
            // own join rules and throws when the elements cannot be joined.
            document.Joins.Add((firstElement.Id, secondElement.Id));
        }
        public static void UnjoinGeometry(Document document, Element a, Element b)
        {
        if (document.Joins.RemoveAll(j => (j.Cutting == a.Id && j.Cut == b.Id) || (j.Cutting == b.Id && j.Cut == a.Id)) == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are not joined.");
        }
    }
}
