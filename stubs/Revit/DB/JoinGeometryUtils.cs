// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>Joins are kept as ordered pairs (cutting element first) on the document's elements.</summary>
    public static class JoinGeometryUtils
    {
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Document, List<(ElementId Corta, ElementId Cortado)>> Uniones = new();
        private static List<(ElementId Corta, ElementId Cortado)> De(Document d) => Uniones.GetOrCreateValue(d);
        private static int Indice(Document d, Element a, Element b) => De(d).FindIndex(u => (u.Corta == a.Id && u.Cortado == b.Id) || (u.Corta == b.Id && u.Cortado == a.Id));

        public static bool AreElementsJoined(Document document, Element firstElement, Element secondElement) => Indice(document, firstElement, secondElement) >= 0;

        public static void JoinGeometry(Document document, Element firstElement, Element secondElement)
        {
            if (AreElementsJoined(document, firstElement, secondElement)) throw new Exceptions.ArgumentException("The elements are already joined.");
            De(document).Add((firstElement.Id, secondElement.Id));
        }

        public static bool IsCuttingElementInJoin(Document document, Element firstElement, Element secondElement)
        {
            int i = Indice(document, firstElement, secondElement);
            if (i < 0) throw new Exceptions.ArgumentException("The elements are not joined.");
            return De(document)[i].Corta == firstElement.Id;
        }

        public static void SwitchJoinOrder(Document document, Element firstElement, Element secondElement)
        {
            int i = Indice(document, firstElement, secondElement);
            if (i < 0) throw new Exceptions.ArgumentException("The elements are not joined.");
            var u = De(document)[i];
            De(document)[i] = (u.Cortado, u.Corta);
        }
    }
}
