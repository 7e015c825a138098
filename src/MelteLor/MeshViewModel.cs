/*
 * Settings for one mesh layer: an enabled flag, the outer direction, a display summary, and one
 * MeshRunViewModel each for X and Y. Build combines the two runs and the chosen direction value
 * into a MeshDefinition.
 */
using System.Collections.Generic;
#nullable disable

namespace MelteLor
{

/// <summary>Ajustes de una capa (base o cabeza) de la malla en la UI.</summary>
public sealed class MeshViewModel : ObservableObject
{
    private bool _enabled;
    private MeshDirectionOption _outerDirection;
    private string _summary = string.Empty;

    public MeshViewModel(
        MeshLayer layer,
        string title,
        bool enabled,
        MeshDirection outerDirection,
        IReadOnlyList<BarTypeInfo> barTypes,
        IReadOnlyList<HookTypeInfo> hookTypes)
    {
        Layer = layer;
        Title = title;
        _enabled = enabled;
        // Throws if outerDirection is not one of the options in MeshDirectionOption.All.
        _outerDirection = MeshDirectionOption.For(outerDirection);
        // Both runs get the same bar and hook lists, so they start with identical defaults.
        AlongX = new MeshRunViewModel(MeshDirection.X, "En X (exterior)", barTypes, hookTypes);
        AlongY = new MeshRunViewModel(MeshDirection.Y, "En Y (exterior)", barTypes, hookTypes);
    }

    public MeshLayer Layer { get; }
    public string Title { get; }
    public MeshRunViewModel AlongX { get; }
    public MeshRunViewModel AlongY { get; }

    public IReadOnlyList<MeshDirectionOption> DirectionOptions => MeshDirectionOption.All;

    public bool Enabled
    {
        get => _enabled;
        set => Set(ref _enabled, value, Resources.Messages.Habilitada());
    }

    public MeshDirectionOption OuterDirection
    {
        get => _outerDirection;
        // A null selection falls back to the first option, so _outerDirection is never null when
        // Build reads .Value.
        set => Set(ref _outerDirection, value ?? MeshDirectionOption.All[0], Resources.Messages.CapaExterior());
    }

    public string Summary
    {
        get => _summary;
        // Shown only; Build does not read it.
        set => Set(ref _summary, value, Resources.Messages.Resumen());
    }

    public MeshDefinition Build()
    {
        return new MeshDefinition
        {
            Enabled = _enabled,
            AlongX = AlongX.Build(),
            AlongY = AlongY.Build(),
            OuterDirection = _outerDirection.Value
        };
    }
}

}
