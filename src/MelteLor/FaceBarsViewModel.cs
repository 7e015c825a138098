/*
 * Holds one section face's bar setting: whether the face is on, a bar count that the step commands
 * move by one within 0 to MaxBarsPerFace, and the chosen bar type.
 */
using System.Collections.Generic;
using Annotations;

namespace MelteLor;

public sealed class FaceBarsViewModel : ObservableObject
{
    public const int MaxBarsPerFace = 24;

    private int _count;
    private bool _isEnabled;
    private BarTypeInfo? _barType;

    public FaceBarsViewModel(
        SectionFace face,
        string displayName,
        IReadOnlyList<BarTypeInfo> barTypes,
        int count = 0,
        bool enabled = false)
    {
        Face = face;
        DisplayName = displayName;
        AvailableBarTypes = barTypes;
        _count = count;
        _isEnabled = enabled;

        // Increment can run only while Count < 24 and decrement only while Count > 0. The Count
        // setter raises CanExecuteChanged so the buttons update at those limits.
        IncrementCommand = new RelayCommand(() => Count++, () => Count < MaxBarsPerFace);
        DecrementCommand = new RelayCommand(() => Count--, () => Count > 0);
    }

    public SectionFace Face { get; }
    public string DisplayName { get; }
    public IReadOnlyList<BarTypeInfo> AvailableBarTypes { get; }

    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            // EffectiveCount depends on IsEnabled, so it is announced again when Set reports a
            // change.
            if (Set(ref _isEnabled, value))
                OnPropertyChanged(nameof(EffectiveCount));
        }
    }

    public int Count
    {
        get => _count;
        set
        {
            int clamped = ValueHelpers.Clamp(value, 0, MaxBarsPerFace);
            // When Set reports no change, the setter stops here, so no dependent property or
            // command is notified.
            if (!Set(ref _count, clamped)) return;
            OnPropertyChanged(nameof(HasBars));
            OnPropertyChanged(nameof(EffectiveCount));
            IncrementCommand.RaiseCanExecuteChanged();
            DecrementCommand.RaiseCanExecuteChanged();
        }
    }

    public BarTypeInfo? BarType
    {
        get => _barType;
        set => Set(ref _barType, value);
    }

    public bool HasBars => _count > 0;

    /// <summary>
    /// Zero while the face is disabled, whatever Count holds. For example, a Count of 5 gives 5
    /// when enabled and 0 when disabled.
    /// </summary>
    public int EffectiveCount => _isEnabled ? _count : 0;

    public RelayCommand IncrementCommand { get; }
    public RelayCommand DecrementCommand { get; }
}
