/*
 * Pairs each design code with its display name for the panel's choices. ToString returns the
 * display name, so a list shows readable names without a template.
 */
using System.Collections.Generic;
using System.Linq;

namespace MelteLor;

/// <summary>
/// A design code the panel offers, with its display name.
/// </summary>
public sealed class DesignCodeOption
{
    public DesignCodeOption(DesignCode value, string displayName)
    {
        Value = value;
        DisplayName = displayName;
    }

    public DesignCode Value { get; }

    public string DisplayName { get; }

    public override string ToString() => DisplayName;

    /// <summary>
    /// First throws when a code has no entry in All, so every DesignCode value used here needs an
    /// option.
    /// </summary>
    public static DesignCodeOption For(DesignCode code)
        => All.First(option => option.Value == code);

    /// <summary>
    /// Built once and shared. The list order is the order the choices are offered in.
    /// </summary>
    public static IReadOnlyList<DesignCodeOption> All { get; } =
    [
        new(DesignCode.E060, Strings.DesignCodeTurkish),
        new(DesignCode.Aci318, Strings.DesignCodeAci),
    ];
}
