/*
 * Holds the slab's general options: concrete cover, end cover, visibility in view and partition
 * name. It also lists the partition values found on the floors in the document. Only cover changes
 * raise Changed; the visibility and partition settings notify bindings only. SpanModeInfo lists
 * the fixed choices for the span direction.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.Revit.DB;

namespace MelteLor;

public sealed class SlabOptionsViewModel : ObservableObject
{
    public event System.Action? Changed;
    bool _useHostCover = true;
    bool _unobscuredInView;

    public SlabOptionsViewModel(Document doc, double? hostCover)
    {
        _hostCover = hostCover;
        // A host cover in feet replaces the 2 cm default with its value in cm.
        if (hostCover.HasValue) _coverCm = Units.FeetToCm(hostCover.Value);
        // The list starts with an empty entry. It then adds the distinct, sorted, non-blank values
        // of the CC18 parameter on floor instances; floors without the parameter are skipped.
        AvailablePartitions = new ObservableCollection<string>(new[] { string.Empty }
            .Concat(new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Floors).WhereElementIsNotElementType()
                .Select(e => e.LookupParameter(UiStrings.Get("CC18"))?.AsString())
                .Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v!).Distinct().OrderBy(v => v)));
    }

    public ObservableCollection<string> AvailablePartitions { get; }
    public bool UseHostCover { get => _useHostCover; set { if (Set(ref _useHostCover, value)) OnSettingChanged(); } }
    public double CoverCm { get => _coverCm; set { if (Set(ref _coverCm, value)) OnSettingChanged(); } }
    /// <summary>End cover of the bars, in cm.</summary>
    public double EndCoverCm { get => _endCoverCm; set { if (Set(ref _endCoverCm, value)) OnSettingChanged(); } }
    public bool UnobscuredInView { get => _unobscuredInView; set => Set(ref _unobscuredInView, value); }
    /// <summary>
    /// Null is stored as an empty string.
    /// </summary>
    public string PartitionName { get => _partitionName; set => Set(ref _partitionName, value ?? string.Empty); }

    /// <summary>
    /// The CC92 text shows the host cover in cm; the CC93 text is shown when there is no host
    /// cover.
    /// </summary>
    public string HostCoverSummary => _hostCover.HasValue
        ? string.Format(UiStrings.Get("CC92"), Units.FeetToCm(_hostCover.Value))
        : UiStrings.Get("CC93");

    void OnSettingChanged() { OnPropertyChanged(nameof(HostCoverSummary)); Changed?.Invoke(); }
    readonly double? _hostCover;
    double _coverCm = 2.0;
    double _endCoverCm = 2.5;
    string _partitionName = string.Empty;
}

/// <summary>Which direction a span runs: automatic, transverse, along X or along Y.</summary>
public sealed class SpanModeInfo
{
    public SpanModeInfo(string name, string display, XYZ? direction) { Name = name; DisplayName = display; Direction = direction; }
    public string Name { get; }
    public string DisplayName { get; }
    /// <summary>The span axis, or null when it is not a fixed axis.</summary>
    public XYZ? Direction { get; }
    /// <summary>
    /// True only for "Auto". "Transversal" also has no direction but is not Shortest.
    /// </summary>
    public bool Shortest => Name == "Auto";

    public override string ToString() => DisplayName;

    public static IReadOnlyList<SpanModeInfo> All { get; } = new[]
    {
        new SpanModeInfo("Auto", UiStrings.Get("CC08"), null),
        new SpanModeInfo("Transversal", UiStrings.Get("CC94"), null),
        new SpanModeInfo("HorizontalX", UiStrings.Get("CC09"), XYZ.BasisX),
        new SpanModeInfo("Vertical", UiStrings.Get("CC95"), XYZ.BasisY),
    };
}
