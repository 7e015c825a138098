/*
 * Editable settings for one bar direction of a mesh. Each setter notifies through
 * ObservableObject.Set under a name taken from Resources.Messages. Build turns the current values
 * into a MeshRunDefinition, converting centimetres to feet and unwrapping the selected info
 * objects.
 */
using System.Collections.Generic;
#nullable disable

namespace MelteLor
{

/// <summary>Ajustes de un tramo de malla en la UI.</summary>
public sealed class MeshRunViewModel : ObservableObject
{
    private BarTypeInfo _barType;
    private HookTypeInfo _hookType;
    private bool _enabled = true;
    /// <summary>
    /// Default of 20 cm, which Build sends as Units.CmToFeet(20).
    /// </summary>
    private double _spacingCm = 20;
    private bool _useHooks = true;

    public MeshRunViewModel(
        MeshDirection direction,
        string displayName,
        IReadOnlyList<BarTypeInfo> barTypes,
        IReadOnlyList<HookTypeInfo> hookTypes)
    {
        Direction = direction;
        DisplayName = displayName;
        AvailableBarTypes = barTypes;
        AvailableHookTypes = hookTypes;
        // The default bar type is the one ClosestTo picks for 1.27 cm expressed in feet. The hook
        // preference tries the resource-named hook first, then "Standard - 90 deg".
        _barType = BarTypeInfo.ClosestTo(barTypes, Units.CmToFeet(1.27));
        _hookType = HookTypeInfo.Preferred(hookTypes, new[] { Resources.Messages.Gancho135Grados(), "Standard - 90 deg" });
    }

    public MeshDirection Direction { get; }
    public string DisplayName { get; }

    public IReadOnlyList<BarTypeInfo> AvailableBarTypes { get; }
    public IReadOnlyList<HookTypeInfo> AvailableHookTypes { get; }

    public bool Enabled
    {
        get => _enabled;
        set => Set(ref _enabled, value, Resources.Messages.Habilitada());
    }

    public BarTypeInfo BarType
    {
        get => _barType;
        set => Set(ref _barType, value, Resources.Messages.Armadura());
    }

    public double SpacingCm
    {
        get => _spacingCm;
        set => Set(ref _spacingCm, value, Resources.Messages.Separacion());
    }

    public bool UseHooks
    {
        get => _useHooks;
        set => Set(ref _useHooks, value, Resources.Messages.Ganchos());
    }

    public HookTypeInfo HookType
    {
        get => _hookType;
        set => Set(ref _hookType, value, Resources.Messages.TipoDeGancho());
    }

    /// <summary>
    /// A missing bar or hook selection passes on as null. Spacing is not checked here, so zero or
    /// negative values pass through.
    /// </summary>
    public MeshRunDefinition Build()
    {
        return new MeshRunDefinition
        {
            Enabled = _enabled,
            BarType = _barType?.BarType,
            Spacing = Units.CmToFeet(_spacingCm),
            UseHooks = _useHooks,
            HookType = _hookType?.HookType
        };
    }
}

}
