/*
 * Pairs each HookBendDirection with its display text for selection lists.
 */
using System.Collections.Generic;

namespace MelteLor;

public sealed class BendDirectionOption
{
    public BendDirectionOption(HookBendDirection value, string displayName)
    {
        Value = value;
        DisplayName = displayName;
    }

    public HookBendDirection Value { get; }
    public string DisplayName { get; }

    /// <summary>
    /// WPF shows an item's ToString when no template or display path is set, so this shows
    /// DisplayName.
    /// </summary>
    public override string ToString() => DisplayName;

    /// <summary>
    /// Built once and shared by all callers, with Inward first and Outward second.
    /// </summary>
    public static IReadOnlyList<BendDirectionOption> All { get; } = new[]
    {
        new BendDirectionOption(HookBendDirection.Inward, Resources.Messages.nB()),
        new BendDirectionOption(HookBendDirection.Outward, Resources.Messages.nb()),
    };
}
