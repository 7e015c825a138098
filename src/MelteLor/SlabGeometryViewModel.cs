/*
 * Holds the section dimensions and block options that the dialog edits, in centimetres. Every
 * setter except BrickSummary goes through NotifyDependents, which re-raises the computed PitchCm,
 * FirstRibOffsetCm and Summary and fires Changed so that the section drawing is redrawn.
 */
namespace MelteLor;

/// <summary>Geometry of a ribbed slab, in centimetres as labelled.</summary>
public sealed class SlabGeometryViewModel : ObservableObject
{
    /// <summary>
    /// The defaults give a 40 cm pitch: a 10 cm rib plus a 30 cm block.
    /// </summary>
    private double _ribWidthCm = 10.0;
    private double _brickWidthCm = 30.0;
    private double _toppingCm = 5.0;
    private double _firstRibOffsetCm;
    private bool _autoFirstRib = true;
    private bool _placeBricks;
    private double _brickLengthCm = 30.0;
    private double _supportClearanceCm;
    private string _brickSummary = string.Empty;

    /// <summary>
    /// Raised whenever a primary dimension changes, so that the depiction of the section is
    /// redrawn to the scale of the values being typed.
    /// </summary>
    public event Action? Changed;

    /// <summary>P. Whether the masonry blocks are modelled.</summary>
    public bool PlaceBricks
    {
        get => _placeBricks;
        set
        {
            // Toggling the blocks also fires Changed, though it alters no dimension.
            if (Set(ref _placeBricks, value))
            {
                NotifyDependents();
            }
        }
    }

    /// <summary>V: long side of a block; the last one of each piece is cut to size.</summary>
    public double BrickLengthCm
    {
        get => _brickLengthCm;
        set
        {
            if (Set(ref _brickLengthCm, value))
            {
                NotifyDependents();
            }
        }
    }

    /// <summary>V: clearance left between a block and a support.</summary>
    public double SupportClearanceCm
    {
        get => _supportClearanceCm;
        set
        {
            if (Set(ref _supportClearanceCm, value))
            {
                NotifyDependents();
            }
        }
    }

    /// <summary>V: what the last calculation left of the masonry.</summary>
    public string BrickSummary
    {
        get => _brickSummary;
        // Result text only, so it neither fires Changed nor refreshes the derived properties.
        set => Set(ref _brickSummary, value);
    }

    /// <summary>V: rib hidden under the slab.</summary>
    public double RibWidthCm
    {
        get => _ribWidthCm;
        set
        {
            if (Set(ref _ribWidthCm, value))
            {
                NotifyDependents();
            }
        }
    }

    /// <summary>V: width of the masonry block between two ribs.</summary>
    public double BrickWidthCm
    {
        get => _brickWidthCm;
        set
        {
            if (Set(ref _brickWidthCm, value))
            {
                NotifyDependents();
            }
        }
    }

    /// <summary>V: breath of concrete above the ribs.</summary>
    public double ToppingCm
    {
        get => _toppingCm;
        set
        {
            if (Set(ref _toppingCm, value))
            {
                NotifyDependents();
            }
        }
    }

    /// <summary>P: take the first rib offset as half a rib width.</summary>
    public bool AutoFirstRib
    {
        get => _autoFirstRib;
        set
        {
            if (Set(ref _autoFirstRib, value))
            {
                NotifyDependents();
            }
        }
    }

    /// <summary>
    /// V: offset of the first rib from the edge. Ignored while
    /// <see cref="AutoFirstRib"/> is on.
    /// </summary>
    public double FirstRibOffsetCm
    {
        // The typed offset is kept while auto is on and comes back when auto is turned off.
        // Example: a 12 cm rib reads as 6 cm while auto is on.
        get => _autoFirstRib ? _ribWidthCm / 2.0 : _firstRibOffsetCm;
        set
        {
            // Setting while auto is on stores the value and raises notifications, but the getter
            // still returns half the rib width.
            if (Set(ref _firstRibOffsetCm, value))
            {
                NotifyDependents();
            }
        }
    }

    /// <summary>V: axis to axis; the metope and the rib alternate along Lx.</summary>
    public double PitchCm => _ribWidthCm + _brickWidthCm;

    /// <summary>V: the section in one line.</summary>
    public string Summary =>
        string.Format(LadrilloResources.SlabSectionSummary, PitchCm, _ribWidthCm, _brickWidthCm, _toppingCm);

    /// <summary>
    /// The computed properties have no backing field, so they are raised here by name. Callers
    /// invoke this only when Set reports a change, so an unchanged value redraws nothing.
    /// </summary>
    private void NotifyDependents()
    {
        OnPropertyChanged(nameof(PitchCm));
        OnPropertyChanged(nameof(FirstRibOffsetCm));
        OnPropertyChanged(nameof(Summary));
        Changed?.Invoke();
    }
}
