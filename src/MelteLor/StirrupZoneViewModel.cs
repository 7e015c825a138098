/*
 * Edit model for one stirrup zone row: either a counted zone with a quantity and spacing, or the
 * remainder zone that only has a spacing. Property changes also refresh SummaryText. Build
 * converts the row into a StirrupZoneDefinition in centimetres.
 */
using System.Windows.Media;
using Annotations;

namespace MelteLor;

public sealed class StirrupZoneViewModel : ObservableObject
{
    private int _quantity;
    private double _spacingCm;

    public StirrupZoneViewModel(int quantity, double spacingCm, bool isRemainder = false)
    {
        _quantity = quantity;
        _spacingCm = spacingCm;
        IsRemainder = isRemainder;
    }

    public bool IsRemainder { get; }

    public int Quantity
    {
        get => _quantity;
        set
        {
            // Input is clamped to 0–200 before it is stored. A value clamped to the current
            // quantity counts as no change and raises nothing.
            if (Set(ref _quantity, ValueHelpers.Clamp(value, 0, 200))) OnPropertyChanged(nameof(SummaryText));
        }
    }

    public double SpacingCm
    {
        get => _spacingCm;
        set
        {
            if (Set(ref _spacingCm, value)) OnPropertyChanged(nameof(SummaryText));
        }
    }

    /// <summary>
    /// The remainder row fills the leftover length, so its count can be neither edited nor removed.
    /// </summary>
    public bool IsQuantityEditable => !IsRemainder;

    public bool CanRemove => !IsRemainder;

    public Brush ZoneBrush => IsRemainder ? PreviewBrushes.Stirrup : PreviewBrushes.StirrupDense;

    /// <summary>
    /// For counted zones, the third argument is the zone length in centimetres. For example, 10
    /// stirrups × 15 cm gives 150.
    /// </summary>
    public string SummaryText => IsRemainder
        ? string.Format(Resources.Messages.DeepBeamStirrupRemainder, _spacingCm)
        : string.Format(Resources.Messages.DeepBeamStirrupLengthSpacing, _quantity, _spacingCm, _quantity * _spacingCm);

    public StirrupZoneDefinition Build() => IsRemainder
        ? StirrupZoneDefinition.RemainderFromCm(_spacingCm)
        : StirrupZoneDefinition.FromCm(_quantity, _spacingCm);
}
