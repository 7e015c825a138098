// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>Joined pairs are kept per document.</summary>
    public static class JoinGeometryUtils
    {
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Document, HashSet<(long, long)>> Uniones = new();

        private static (long, long) Par(Element a, Element b) => a.Id.Value < b.Id.Value ? (a.Id.Value, b.Id.Value) : (b.Id.Value, a.Id.Value);

        public static bool AreElementsJoined(Document document, Element firstElement, Element secondElement)
            => Uniones.GetOrCreateValue(document).Contains(Par(firstElement, secondElement));

        public static void JoinGeometry(Document document, Element firstElement, Element secondElement)
        {
            if (!Uniones.GetOrCreateValue(document).Add(Par(firstElement, secondElement)))
                throw new Exceptions.ArgumentException("The elements are already joined.");
        }
    }
}
