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
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Document, List<(ElementId Corta, ElementId Cortado)>> Uniones = new();
        private static List<(ElementId Corta, ElementId Cortado)> De(Document d) => Uniones.GetOrCreateValue(d);
        private static int Indice(Document d, Element a, Element b) => De(d).FindIndex(u => (u.Corta == a.Id && u.Cortado == b.Id) || (u.Corta == b.Id && u.Cortado == a.Id));

        public static void JoinGeometry(Document document, Element firstElement, Element secondElement)
        {
            if (AreElementsJoined(document, firstElement, secondElement)) throw new Exceptions.ArgumentException("The elements are already joined.");
            De(document).Add((firstElement.Id, secondElement.Id));
        }
        public static void UnjoinGeometry(Document document, Element a, Element b)
        {
        if (document.Joins.RemoveAll(j => (j.Cutting == a.Id && j.Cut == b.Id) || (j.Cutting == b.Id && j.Cut == a.Id)) == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are not joined.");
        }
        private static int Buscar(Document d, Element a, Element b) => De(d).FindIndex(u => (u.Corta == a.Id && u.Cortado == b.Id) || (u.Corta == b.Id && u.Cortado == a.Id));
        private static (long, long) Par(Element a, Element b) => a.Id.Value < b.Id.Value ? (a.Id.Value, b.Id.Value) : (b.Id.Value, a.Id.Value);
    }
}
