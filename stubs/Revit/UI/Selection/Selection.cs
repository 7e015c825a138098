// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    /// <summary>The user's selection. Picks answer from Picks, which a test fills; an empty queue cancels.</summary>
    public class Selection
    {
        private List<ElementId> _ids = new();

        /// <summary>Stand-in only: what the next PickObject/PickObjects calls return, in order.</summary>
        public Queue<IList<Reference>> Picks { get; } = new();

        public ICollection<ElementId> GetElementIds() => _ids.ToList();
        public void SetElementIds(ICollection<ElementId> ids) => _ids = ids.ToList();

        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter filter, string statusPrompt) => Next(filter);
        public IList<Reference> PickObjects(ObjectType objectType, string statusPrompt) => Next(null);
        public Reference PickObject(ObjectType objectType, ISelectionFilter filter, string statusPrompt) => Next(filter).First();
        public Reference PickObject(ObjectType objectType, string statusPrompt) => Next(null).First();

        private IList<Reference> Next(ISelectionFilter filter)
        {
            if (Picks.Count == 0) throw new Exceptions.OperationCanceledException("The user cancelled the pick.");
            return Picks.Dequeue();
        }
    }
}
