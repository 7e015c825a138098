/*
 * Wraps a beam support as a row the user can tick. Identity and labels are copied once at
 * construction, and only the inclusion flag changes afterwards, through the base class's Set.
 */
namespace MelteLor
{
    /// <summary>
    /// A beam support offered to the user, with whether it is taken into account.
    /// </summary>
    public sealed class BeamSupportChoice : ObservableObject
    {
        private bool _isIncluded;

        public BeamSupportChoice(BeamSupport support, bool included)
        {
            // These values are read from the support now, so later edits to that support are not
            // reflected in this row.
            ElementId = support.ElementId.Value;
            Description = support.Describe();
            ElementName = support.Name;
            _isIncluded = included;
        }

        public long ElementId { get; }

        public string Description { get; }

        public string ElementName { get; }

        public bool IsIncluded
        {
            get => _isIncluded;
            set => Set(ref _isIncluded, value, global::Resources.Messages.aXC());
        }
    }
}
