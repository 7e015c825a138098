// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public static class JoinGeometryUtils
    {
        /// <summary>Joins kept as ordered pairs (cutting element first) per document.</summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Document, List<(ElementId Corta, ElementId Cortado)>> Uniones = new();
        private static List<(ElementId Corta, ElementId Cortado)> De(Document d) => Uniones.GetOrCreateValue(d);
        private static int Buscar(Document d, Element a, Element b) => De(d).FindIndex(u => (u.Corta == a.Id && u.Cortado == b.Id) || (u.Corta == b.Id && u.Cortado == a.Id));
        public static bool AreElementsJoined(Document document, Element firstElement, Element secondElement) => Buscar(document, firstElement, secondElement) >= 0;
        public static void JoinGeometry(Document document, Element firstElement, Element secondElement) { if (Buscar(document, firstElement, secondElement) < 0) De(document).Add((firstElement.Id, secondElement.Id)); }
        public static bool IsCuttingElementInJoin(Document document, Element firstElement, Element secondElement) => De(document).Any(u => u.Corta == firstElement.Id && u.Cortado == secondElement.Id);
        public static void SwitchJoinOrder(Document document, Element firstElement, Element secondElement) { int i = Buscar(document, firstElement, secondElement); if (i >= 0) De(document)[i] = (De(document)[i].Cortado, De(document)[i].Corta); }
    }
}
