/*
 * Stages the bottom-bar choices of a ribbed slab for the dialog: the bar and hook catalogues it
 * offers, the chosen bar type and hook, the bar count per rib and an on switch. Every setter calls
 * NotifyDependents, which refreshes Summary and fires Changed.
 */
using System.Collections.ObjectModel;

namespace MelteLor;

/// <summary>The positive reinforcement of a ribbed slab, staged for the dialog, in centimetres.</summary>
public sealed class SlabPositiveViewModel : ObservableObject
{
    private readonly ObservableCollection<BarTypeInfo> _barTypes;
    private readonly ObservableCollection<HookTypeInfo> _hookTypes;
    private bool _enabled = true;
    private BarTypeInfo? _barType;
    private int _barsPerRib = 1;
    private HookTypeInfo? _hookType;

    public SlabPositiveViewModel(IReadOnlyList<BarTypeInfo> barTypes, IReadOnlyList<HookTypeInfo> hookTypes)
    {
        // The lists are copied, so later changes to the catalogues passed in do not reach the
        // dialog.
        _barTypes = new ObservableCollection<BarTypeInfo>(barTypes);
        _hookTypes = new ObservableCollection<HookTypeInfo>(hookTypes);
        // Preselects the catalogue bar that ClosestTo picks for a 1.27 cm size.
        _barType = BarTypeInfo.ClosestTo(barTypes, Units.CmToFeet(1.27));

        // V: 90°, else the first hook type.
        _hookType = AvailableHookTypes.FirstOrDefault(h =>
            h.HookType is not null && Math.Abs(h.HookType.HookAngle - Math.PI / 2) < 0.02) ?? AvailableHookTypes.FirstOrDefault();
    }

    public event Action? Changed;

    public ObservableCollection<BarTypeInfo> AvailableBarTypes => _barTypes;

    public ObservableCollection<HookTypeInfo> AvailableHookTypes => _hookTypes;

    public bool Enabled
    {
        get => _enabled;
        set
        {
            if (Set(ref _enabled, value))
            {
                NotifyDependents();
            }
        }
    }

    /// <summary>P. The bar type of the positive reinforcement.</summary>
    public BarTypeInfo? BarType
    {
        get => _barType;
        set
        {
            if (Set(ref _barType, value))
            {
                NotifyDependents();
            }
        }
    }

    public HookTypeInfo? HookType
    {
        get => _hookType;
        set
        {
            if (Set(ref _hookType, value))
            {
                NotifyDependents();
            }
        }
    }

    /// <summary>P. Number of bottom bars in each rib.</summary>
    public int BarsPerRib
    {
        get => _barsPerRib;
        set
        {
            if (Set(ref _barsPerRib, value))
            {
                NotifyDependents();
            }
        }
    }

    /// <summary>
    /// The hook text appears only when the chosen entry holds an actual hook type, so an entry
    /// without one reads as no hooks.
    /// </summary>
    public string Summary =>
        _barType is null
            ? LadrilloResources.SlabPositiveNoCatalog
            : string.Format(LadrilloResources.SlabPositiveSummaryFormat, _barsPerRib, _barType.DisplayName,
                _hookType?.HookType is not null ? LadrilloResources.SlabPositiveWithHooks : string.Empty);

    private void NotifyDependents()
    {
        OnPropertyChanged(nameof(Summary));
        Changed?.Invoke();
    }
}
