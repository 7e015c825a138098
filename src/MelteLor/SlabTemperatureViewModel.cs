/*
 * Holds the temperature-bar settings: on/off, bar type and spacing. Each change refreshes the
 * derived area and summary and raises Changed.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Autodesk.Revit.DB;

namespace MelteLor;

/// <summary>Secondary temperature-bar layer for the generated slab.</summary>
public sealed class SlabTemperatureViewModel : ObservableObject
{
    public event System.Action? Changed;
    BarTypeInfo? _barType;

    public SlabTemperatureViewModel(IReadOnlyList<BarTypeInfo> barTypes)
    {
        AvailableBarTypes = new ObservableCollection<BarTypeInfo>(barTypes);
        // The nearest available bar type is chosen; this is null when the list is empty.
        _barType = BarTypeInfo.ClosestTo(barTypes, Units.CmToFeet(0.635));   // a ø6 mm bar
    }

    public ObservableCollection<BarTypeInfo> AvailableBarTypes { get; }
    public bool Enabled { get => _enabled; set { if (Set(ref _enabled, value)) OnSettingChanged(); } }
    public BarTypeInfo? BarType { get => _barType; set { if (Set(ref _barType, value)) OnSettingChanged(); } }
    /// <summary>Centre-to-centre spacing of the bars, in cm.</summary>
    public double SpacingCm { get => _spacingCm; set { if (Set(ref _spacingCm, value)) OnSettingChanged(); } }

    public double AreaPerMetre
    {
        get
        {
            // No bar type or a spacing of zero or less gives 0 and avoids dividing by zero.
            if (_barType == null || _spacingCm <= 0) return 0;
            var d = Units.FeetToCm(_barType.NominalDiameter);
            // One bar's area in cm² times the bars per metre: a 1 cm bar at 25 cm gives 0.785 × 4
            // ≈ 3.14 cm²/m.
            return System.Math.PI * d * d / 4 * 100 / _spacingCm;   // cm2/m
        }
    }

    public string Summary => _barType == null
        ? UiStrings.Get("CA52")
        : string.Format(UiStrings.Get("CA53"), _barType.DisplayName, _spacingCm, AreaPerMetre);

    /// <summary>
    /// Used by every setter so that the derived properties and listeners stay in step.
    /// </summary>
    void OnSettingChanged()
    {
        OnPropertyChanged(nameof(AreaPerMetre));
        OnPropertyChanged(nameof(Summary));
        Changed?.Invoke();
    }
    bool _enabled = true;
    double _spacingCm = 25.0;
}
