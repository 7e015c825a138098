/*
 * View model of the column reinforcement options. It takes the starting cover from the first
 * selected column and builds display summaries of cover and level spread across all selected
 * columns. Build turns the fields into RebarOptions. Cover is edited in centimetres and converted
 * to feet only in Build.
 */
using System.Collections.Generic;
using System.Linq;

namespace MelteLor;

/// <summary>
/// Options of the column reinforcement dialog for the selected
/// <see cref="ColumnGeometry"/> hosts, with the cover in cm.
/// </summary>
public sealed class OptionsViewModel: ObservableObject
{
    private bool _overrideCover;
    private double _coverOverrideCm;
    private bool _splitPerLevel;
    private bool _useSingleStirrupSet = true;
    private bool _unobscuredInView = true;
    private string _partitionName = string.Empty;

    /// <summary>
    /// At least one column is required, because columns[0] throws on an empty list.
    /// </summary>
    public OptionsViewModel(IReadOnlyList<ColumnGeometry> columns)
    {
        Columns = columns;

        var first = columns[0];
        // The cover is rounded to one decimal, so the box starts at something like 2.5 cm rather
        // than a long fraction.
        _coverOverrideCm = System.Math.Round(Units.FeetToCm(first.Cover), 1);
        AvailablePartitions = new List<string>
        {
            string.Empty,
            "Pilares",
            "Structural Columns",
            "Structural Framing",
            "Struct Framing",
        };
    }

    public IReadOnlyList<ColumnGeometry> Columns { get; }

    /// <summary>
    /// Selectable rebar partitions for the dialog. The empty entry leaves the
    /// partition unset.
    /// </summary>
    public IReadOnlyList<string> AvailablePartitions { get; }

    public bool OverrideCover
    {
        get => _overrideCover;
        set => Set(ref _overrideCover, value);
    }

    public double CoverOverrideCm
    {
        get => _coverOverrideCm;
        set => Set(ref _coverOverrideCm, value);
    }

    /// <summary>
    /// Divide cada montante de varios niveles en un armado por tramo entre
    /// niveles en lugar de un armado continuo.
    /// </summary>
    public bool SplitPerLevel
    {
        get => _splitPerLevel;
        set => Set(ref _splitPerLevel, value);
    }

    /// <summary>
    /// Muestra las barras sin ocultar en la vista.
    /// </summary>
    public bool UnobscuredInView
    {
        get => _unobscuredInView;
        set => Set(ref _unobscuredInView, value);
    }

    /// <summary>
    /// Usa la misma distribucion unica de estribos cerrados para todo el
    /// montante.
    /// </summary>
    public bool UseSingleStirrupSet
    {
        get => _useSingleStirrupSet;
        set => Set(ref _useSingleStirrupSet, value);
    }

    /// <summary>
    /// Particion a la que se asigna la armadura generada. Vacia para no
    /// asignar ninguna.
    /// </summary>
    public string PartitionName
    {
        get => _partitionName;
        // A null from the binding is stored as empty text, so _partitionName is never null.
        set => Set(ref _partitionName, value ?? string.Empty);
    }

    public string HostCoverSummary
    {
        get
        {
            var first = Columns[0];
            string summary = $"{Units.FeetToCm(first.Cover):0.#} cm";
            if (!first.CoverIsUniform)
                summary += " desde los parámetros de la armadura (uniforme = 0)";

            if (Columns.Count > 1)
            {
                double min = Units.FeetToCm(Columns.Min(c => c.Cover));
                double max = Units.FeetToCm(Columns.Max(c => c.Cover));
                // A spread above 0.05 cm adds the range: covers of 2.5 and 3 cm give " (2.5–3 cm
                // entre anfitriones)", since the "0.#" format drops a trailing zero. Smaller
                // differences are left out.
                if (max - min > 0.05)
                    summary += $" ({min:0.#}–{max:0.#} cm entre anfitriones)";
            }

            return summary;
        }
    }

    public bool IsMultiLevel => Columns.Any(c => c.IsMultiLevel);

    public string MultiLevelSummary
    {
        get
        {
            var multi = Columns.Where(c => c.IsMultiLevel).ToArray();
            if (multi.Length == 0) return "Todos los montantes son de un solo nivel.";
            // Only multi-level columns are counted. Two of five columns being multi-level, with 1
            // and 3 intermediate levels, reads "2 de 5 … (hasta 3 intermedios cada uno)".
            int maxLevels = multi.Max(c => c.IntermediateLevelElevations.Count);
            return $"{multi.Length} de {Columns.Count} con varios niveles (hasta {maxLevels} intermedios cada uno).";
        }
    }

    /// <summary>
    /// An unchecked override gives a null CoverOverride even though _coverOverrideCm keeps its
    /// value, and a blank or whitespace partition gives a null PartitionName.
    /// </summary>
    public RebarOptions Build() => new()
    {
        CoverOverride = _overrideCover ? Units.CmToFeet(_coverOverrideCm) : null,
        SplitPerLevel = _splitPerLevel,
        UnobscuredInView = _unobscuredInView,
        UseSingleStirrupSet = _useSingleStirrupSet,
        PartitionName = string.IsNullOrWhiteSpace(_partitionName) ? null : _partitionName,
    };
}
