/*
 * Fixed list of the two outer-direction choices, each pairing a MeshDirection with its display
 * text. ToString supplies the text shown in lists.
 */
using System.Collections.Generic;
using System.Linq;
#nullable disable

namespace MelteLor
{

/// <summary>Elección de la dirección de la capa exterior de la malla para la UI.</summary>
public sealed class MeshDirectionOption
{
    public MeshDirectionOption(MeshDirection value, string displayName)
    {
        Value = value;
        DisplayName = displayName;
    }

    public MeshDirection Value { get; }
    public string DisplayName { get; }

    public override string ToString() => DisplayName;

    /// <summary>
    /// First throws InvalidOperationException when the direction is not in All.
    /// </summary>
    public static MeshDirectionOption For(MeshDirection direction)
    {
        return All.First(x => x.Value == direction);
    }

    /// <summary>
    /// Built once and shared, so For returns the same instances that a list bound to All contains.
    /// </summary>
    public static IReadOnlyList<MeshDirectionOption> All { get; } = new[]
    {
        new MeshDirectionOption(MeshDirection.X, "En X (exterior)"),
        new MeshDirectionOption(MeshDirection.Y, "En Y (exterior)")
    };
}

}
