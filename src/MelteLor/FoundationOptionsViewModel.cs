/*
 * Rebar options for the selected foundations: cover overrides for bottom, top and sides in
 * centimetres, a view visibility flag and a partition name. Cover fields start from the first
 * foundation only; the others in the list are not read here. Build sends overrides in feet only
 * while OverrideCovers is on, and null otherwise. CoverWarning is computed on each read, so the
 * owner calls RaiseCoverWarning after cover edits to refresh the bindings.
 */
using System;
using System.Collections.Generic;
#nullable disable

namespace MelteLor
{

/// <summary>Opciones adicionales de armado para la cimentación seleccionada.</summary>
public sealed class FoundationOptionsViewModel : ObservableObject
{
    private bool _overrideCovers;
    private double _coverBottomCm;
    private double _coverTopCm;
    private double _coverSidesCm;
    private bool _unobscuredInView = true;
    private string _partitionName = string.Empty;

    public FoundationOptionsViewModel(IReadOnlyList<FoundationGeometry> foundations)
    {
        Foundations = foundations;
        // The list must not be empty; indexing an empty list throws.
        var first = foundations[0];
        // Example: a CoverBottom of 0.25 ft is 7.62 cm, which is shown as 7.6.
        _coverBottomCm = Math.Round(Units.FeetToCm(first.CoverBottom), 1);
        _coverTopCm = Math.Round(Units.FeetToCm(first.CoverTop), 1);
        _coverSidesCm = Math.Round(Units.FeetToCm(first.CoverSides), 1);
        // The leading empty entry stands for no partition, and Build maps it to null.
        AvailablePartitions = new List<string> { string.Empty, Resources.Messages.Fundacion(), Resources.Messages.ConPiso(), Resources.Messages.Capa() };
    }

    public IReadOnlyList<FoundationGeometry> Foundations { get; }
    public IReadOnlyList<string> AvailablePartitions { get; }

    public bool OverrideCovers
    {
        get => _overrideCovers;
        set => Set(ref _overrideCovers, value, Resources.Messages.Recubrimientos());
    }

    public double CoverBottomCm
    {
        get => _coverBottomCm;
        set => Set(ref _coverBottomCm, value, Resources.Messages.Inferior());
    }

    public double CoverTopCm
    {
        get => _coverTopCm;
        set => Set(ref _coverTopCm, value, Resources.Messages.CapaTop());
    }

    public double CoverSidesCm
    {
        get => _coverSidesCm;
        set => Set(ref _coverSidesCm, value, Resources.Messages.Laterales());
    }

    public bool UnobscuredInView
    {
        get => _unobscuredInView;
        set => Set(ref _unobscuredInView, value, Resources.Messages.Simbologia());
    }

    public string PartitionName
    {
        get => _partitionName;
        set => Set(ref _partitionName, value ?? string.Empty, Resources.Messages.Particion());
    }

    public string HostCoverSummary
    {
        get
        {
            // Shows the first foundation's covers unrounded. The host notice is appended when
            // CoversAreFromHost is false.
            var first = Foundations[0];
            var summary = string.Format(Resources.Messages.ResumenRecubrimientos(),
                Units.FeetToCm(first.CoverBottom),
                Units.FeetToCm(first.CoverTop),
                Units.FeetToCm(first.CoverSides));
            if (!first.CoversAreFromHost)
            {
                summary += Resources.Messages.AvisoRecubrimientosHost();
            }
            return summary;
        }
    }

    public string CoverWarning
    {
        get
        {
            // Uses the typed value while overriding, otherwise the host cover. Example: 5 cm gives
            // a warning with empty extra text, while 2.5 cm also appends ParaUnaZapata. Values of
            // 6.95 cm or more give no warning.
            var bottomCoverCm = Units.FeetToCm(_overrideCovers
                ? Units.CmToFeet(_coverBottomCm)
                : Foundations[0].CoverBottom);
            if (bottomCoverCm >= 6.95) return string.Empty;
            return string.Format(Resources.Messages.AvisoRecubrimientoInferior(),
                bottomCoverCm,
                bottomCoverCm < 3 ? Resources.Messages.ParaUnaZapata() : string.Empty);
        }
    }

    public bool HasCoverWarning => !string.IsNullOrEmpty(CoverWarning);

    /// <summary>
    /// The setters only raise their own notifications, so this raises the two notification names
    /// taken from Resources.Messages.
    /// </summary>
    public void RaiseCoverWarning()
    {
        OnPropertyChanged(Resources.Messages.CoverWarning());
        OnPropertyChanged(Resources.Messages.InferiorCm());
    }

    /// <summary>
    /// Overrides are null when OverrideCovers is off, and a blank or whitespace partition name
    /// becomes null.
    /// </summary>
    public FoundationRebarOptions Build()
    {
        return new FoundationRebarOptions
        {
            CoverBottomOverride = _overrideCovers ? Units.CmToFeet(_coverBottomCm) : (double?)null,
            CoverTopOverride = _overrideCovers ? Units.CmToFeet(_coverTopCm) : (double?)null,
            CoverSidesOverride = _overrideCovers ? Units.CmToFeet(_coverSidesCm) : (double?)null,
            UnobscuredInView = _unobscuredInView,
            PartitionName = string.IsNullOrWhiteSpace(_partitionName) ? null : _partitionName
        };
    }
}

}
