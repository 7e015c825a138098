/*
 * View model for one distributed bar run that a user edits in the panel. The constructor picks
 * defaults from the given lists: the bar type closest to 0.95 cm, and a hook type only when the
 * run supports hooks. Each property raises change notification through Set. Build turns the
 * current state into a DistributedRunDefinition, converting spacing from centimetres to feet.
 * Title, hint, summary and the option lists stay in the view model and are not part of the
 * definition.
 */
using System.Collections.Generic;
 
namespace MelteLor;

/// <summary>
/// Settings of one distributed bar run: bar type, optional hook and spacing.
/// </summary>
public sealed class DistributedRunViewModel : ObservableObject
{
    private bool _enabled = true;
    private BarTypeInfo? _barType;
    private HookTypeInfo? _hookType;
    /// <summary>
    /// The default spacing is 20 cm, so Build gives Units.CmToFeet(20) unless the user changes it.
    /// </summary>
    private double _spacingCm = 20;
    private string _summary = string.Empty;

    public DistributedRunViewModel(
        string title,
        string hint,
        IReadOnlyList<BarTypeInfo> barTypes,
        IReadOnlyList<HookTypeInfo> hookTypes,
        bool supportsHooks)
    {
        Title = title;
        Hint = hint;
        AvailableBarTypes = barTypes;
        AvailableHookTypes = hookTypes;
        SupportsHooks = supportsHooks;
        // The default bar type is whichever available type ClosestTo picks for 0.95 cm converted
        // to feet.
        _barType = BarTypeInfo.ClosestTo(barTypes, Units.CmToFeet(0.95));
        // Without hook support the hook type stays null.
        if (supportsHooks)
        {
            _hookType = HookTypeInfo.Preferred(hookTypes, "90", "180");
        }
    }

    public string Title { get; }

    public string Hint { get; }

    public IReadOnlyList<BarTypeInfo> AvailableBarTypes { get; }

    public IReadOnlyList<HookTypeInfo> AvailableHookTypes { get; }

    public bool SupportsHooks { get; }

    public HookTypeInfo? HookType
    {
        get => _hookType;
        set => Set(ref _hookType, value);
    }

    public bool Enabled
    {
        get => _enabled;
        set => Set(ref _enabled, value);
    }

    public BarTypeInfo? BarType
    {
        get => _barType;
        set => Set(ref _barType, value);
    }

    public double SpacingCm
    {
        get => _spacingCm;
        set => Set(ref _spacingCm, value);
    }

    public string Summary
    {
        get => _summary;
        set => Set(ref _summary, value);
    }

    /// <summary>
    /// A null bar type gives a null BarType in the definition, and the spacing is converted from
    /// centimetres to feet on every call.
    /// </summary>
    public DistributedRunDefinition Build()
    {
        return new DistributedRunDefinition
        {
            Enabled = _enabled,
            BarType = _barType?.BarType,
            Spacing = Units.CmToFeet(_spacingCm),
        };
    }
}
