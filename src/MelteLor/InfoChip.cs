/*
 * Immutable pair of a label and a value, both fixed at construction.
 */
namespace MelteLor
{
    public sealed class InfoChip
    {
        public InfoChip(string label, string value)
        {
            Label = label;
            Value = value;
        }

        public string Label { get; }
        public string Value { get; }
    }
}
