/*
 * Holds one negative-reinforcement row for a support and keeps two views of it in step: the
 * notation text and a set of picker controls. Every text change goes through the caller's parser,
 * then refreshes the controls from the reading and rebuilds the summary shown under the row. Every
 * control change writes a notation string back into Text, which is parsed again. A `_syncing` flag
 * stops the controls that are being loaded from writing text back while this happens.
 * BastonDiameter wraps one choice in the diameter picker.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace MelteLor;

/// <summary>
/// One negative-reinforcement row under a support. Its Text is read into bar groups and lengths;
/// the row also exposes the same value as editable controls.
/// </summary>
public sealed class SlabSupportNegativeRow : ObservableObject
{
    /// <summary>
    /// Parser supplied by the caller: it returns a reading, or null together with an error message.
    /// </summary>
    readonly System.Func<string, (SlabBastonNotation.Reading?, string)> _read;
    /// <summary>
    /// Raised only by the Text setter, so ApplyEditedText and SetRawText change the row without
    /// notifying listeners.
    /// </summary>
    public event System.Action? Changed;

    public SlabSupportNegativeRow(string label, string where, double station, XYZ point, XYZ spanDirection,
        bool backAllowed, bool frontAllowed,
        System.Func<string, (SlabBastonNotation.Reading?, string)> read,
        IReadOnlyList<BastonDiameter> diameters,
        System.Func<BarTypeInfo?> startBar)
    {
        Diameters = diameters;
        ExtraDiameters = diameters.Where(d => d.Bar != null).ToList();
        _startBar = startBar;
        Label = label;
        Where = where;
        // Splits the label at the first " — "; for "S2 — axis B" the title is "S2" and the detail
        // is "axis B — " plus Where. A separator at position 0 leaves the label whole, and the 3
        // skips the separator itself.
        var i = label.IndexOf(" — ", System.StringComparison.Ordinal);
        Title = i > 0 ? label.Substring(0, i) : label;
        Detail = i > 0 ? label.Substring(i + 3) + " — " + where : where;
        Station = station;
        Point = point;
        SpanDirection = spanDirection;
        BackAllowed = backAllowed;
        FrontAllowed = frontAllowed;
        Name = Title;
        _read = read;
        // Parses the empty starting text so that the controls get their defaults before the window
        // binds to them.
        Rebuild();
    }

    public string Label { get; }
    public string Where { get; }
    /// <summary>The strip this row belongs to, if any.</summary>
    public SlabStrip? Strip { get; set; }
    /// <summary>The support has a free edge; an unedited empty row then reads differently.</summary>
    public bool FreeEdge { get; set; }
    /// <summary>Display name of the row; starts as the title.</summary>
    public string Name { get; set; }
    /// <summary>Header shown above the row when it is not blank.</summary>
    public string StripHeader { get; set; } = string.Empty;
    public bool ShowStripHeader => StripHeader.Length > 0;
    internal void ApplyEditedText(string s)
    {
        // Edited becomes true even when the text is unchanged, which alters the free-edge summary.
        Edited = true;
        if (Set(ref _text, s ?? string.Empty)) Rebuild();
    }
    public string Title { get; }     // the label before the separator
    public string Detail { get; }    // the rest of the label, then where the row sits
    public double Station { get; }
    public XYZ Point { get; }
    /// <summary>Axis of the span the support sits on.</summary>
    public XYZ SpanDirection { get; }
    /// <summary>A span comes off its back / front face (both, for an internal support).</summary>
    public bool BackAllowed { get; }
    public bool FrontAllowed { get; }
    /// <summary>Set once the text has been edited.</summary>
    public bool Edited { get; private set; }

    public string Text { get => _text; set { if (Set(ref _text, value ?? string.Empty)) { Edited = true; Rebuild(); Changed?.Invoke(); } } }
    public SlabBastonNotation.Reading? Value => _reading;
    /// <summary>
    /// True for any text the parser rejects, including an empty row.
    /// </summary>
    public bool HasProblem => _reading == null;
    public string Problem => _reading == null ? _error : string.Empty;
    public string ReadingText { get => _readingText; private set => Set(ref _readingText, value); }
    /// <summary>The example for THIS row — one-sided rows are entered one length, not two.</summary>
    public string Example => BackAllowed && FrontAllowed ? SlabBastonNotation.Example : SlabBastonNotation.ExampleOneSided;
    public string ExampleLength => BackAllowed && FrontAllowed ? SlabBastonNotation.ExampleLength : SlabBastonNotation.ExampleLengthOneSided;

    // ---- the same row as editable controls (diameter picker / combined rest length) ----
    public IReadOnlyList<BastonDiameter> Diameters { get; }
    /// <summary>The diameters that are bars (a strand has none).</summary>
    public IReadOnlyList<BastonDiameter> ExtraDiameters { get; }
    public static IReadOnlyList<int> Counts { get; } = new[] { 1, 2, 3 };

    public int Count
    {
        get => _count;
        set { if (Set(ref _count, value)) Commit(); }
    }
    public BastonDiameter? Diameter
    {
        get => _diameter;
        // Null is ignored. IsBar and CanAddSecond depend on the first diameter, so they are
        // refreshed before the text is rewritten.
        set { if (value == null || !Set(ref _diameter, value)) return; OnPropertyChanged(nameof(IsBar)); OnPropertyChanged(nameof(CanAddSecond)); Commit(); }
    }
    /// <summary>A bar of rebar (not steel strand) — the only kind a pair can mix.</summary>
    public bool IsBar => _diameter?.Bar != null;
    /// <summary>A second bar group is added.</summary>
    public bool HasSecond
    {
        get => _hasSecond;
        set
        {
            // The default second size is chosen before the flag is set, so the notifications below
            // already carry it.
            if (value && _diameter2 == null) _diameter2 = FindDiameter2(_diameter?.Bar);   // default to a different size
            if (!Set(ref _hasSecond, value)) return;
            OnPropertyChanged(nameof(Diameter2)); OnPropertyChanged(nameof(CanAddSecond)); Commit();
        }
    }
    public bool CanAddSecond => IsBar && !_hasSecond;
    public int Count2
    {
        get => _count2;
        set { if (Set(ref _count2, value)) Commit(); }
    }
    public BastonDiameter? Diameter2
    {
        get => _diameter2;
        set { if (value != null && Set(ref _diameter2, value)) Commit(); }
    }
    public string Length
    {
        get => _length;
        set { if (Set(ref _length, (value ?? string.Empty).Trim())) Commit(); }
    }

    /// <summary>Rewrite the text from the controls — only on a user edit, so opening the window normalises nothing.</summary>
    void Commit()
    {
        // While SyncControls is loading the controls, the setters call this method; the guard
        // keeps that load from rewriting the text the user typed.
        if (_syncing || _diameter == null) return;
        // Example: Count 2, short name X, no second group, length "1.50" gives "2ØX 1.50". A
        // diameter with no bar writes "sin cambio", and an empty length leaves only the bars.
        var text = _diameter.Bar == null
            ? "sin cambio"
            : Count + "Ø" + SlabBastonNotation.ShortName(_diameter.Bar) +
              (_hasSecond && _diameter2?.Bar != null ? "+" + Count2 + "Ø" + SlabBastonNotation.ShortName(_diameter2.Bar) : string.Empty) +
              " " + _length;
        // Going through the Text setter re-parses the text, marks the row edited and raises
        // Changed.
        Text = text.Trim();
    }

    /// <summary>Load the controls from the current reading (on build and whenever the text changes).</summary>
    void SyncControls()
    {
        _syncing = true;
        try
        {
            if (_diameter == null)   // a fresh row defaults to the start bar
                Diameter = FindDiameter(_startBar()) ?? ExtraDiameters.FirstOrDefault();
            if (_reading == null)
            {
                // Text that is not empty but cannot be read leaves the controls untouched, so a
                // half-typed entry is not overwritten.
                if (_text.Trim().Length == 0)                // an empty row: the start bar, no length
                {
                    Diameter = FindDiameter(_startBar()) ?? ExtraDiameters.FirstOrDefault();
                    Count = 1;
                    HasSecond = false;
                    Length = string.Empty;
                }
                return;
            }
            if (_reading.None)
            {
                Diameter = Diameters.FirstOrDefault();   // "Sin cambio"
                return;
            }
            var groups = _reading.Groups;
            // A reading with no groups falls back to the start bar and a count of 1.
            Diameter = FindDiameter(groups.Count > 0 ? groups[0].Bar : _startBar()) ?? ExtraDiameters.FirstOrDefault();
            Count = groups.Count > 0 ? groups[0].Count : 1;
            // Diameter2 is set before HasSecond, so the default second size in HasSecond is not
            // applied. A size that is not found is left as it was, because the setter ignores
            // null.
            if (groups.Count > 1) { Diameter2 = FindDiameter(groups[1].Bar); Count2 = groups[1].Count; }
            HasSecond = groups.Count > 1;
            // Lengths within 0.005 show as one value: 1.20 and 1.203 give "1.20", while 1.20 and
            // 0.90 give "1.20 / 0.90".
            Length = System.Math.Abs(_reading.Left - _reading.Right) < 0.005
                ? Num(_reading.Left)
                : Num(_reading.Left) + " / " + Num(_reading.Right);
        }
        finally { _syncing = false; }
    }
    BastonDiameter? FindDiameter(BarTypeInfo? bar) =>
        bar == null ? null : ExtraDiameters.FirstOrDefault(d => d.Bar.BarType.Id == bar.BarType.Id);
    BastonDiameter? FindDiameter2(BarTypeInfo? bar)
    {
        var others = ExtraDiameters.ToList();
        var i = bar == null ? -1 : others.FindIndex(d => d.Bar.BarType.Id == bar.BarType.Id);
        // Picks the size just before the given bar: in [A, B, C], B gives A and A gives B. A null
        // or unlisted bar gives A.
        return i > 0 ? others[i - 1] : (i == 0 && others.Count > 1 ? others[1] : ExtraDiameters.FirstOrDefault());
    }
    /// <summary>
    /// Uses two decimals and the invariant culture, so the dot is the decimal separator whatever
    /// the user's locale.
    /// </summary>
    static string Num(double v) => v.ToString("0.00", CultureInfo.InvariantCulture);
    internal void SetRawText(string s)
    {
        // Unlike the Text setter, this neither marks the row edited nor raises Changed.
        if (Set(ref _text, s ?? string.Empty)) Rebuild();
    }
    void Rebuild()
    {
        // The order matters: the controls and the summary both read the new `_reading`, and the
        // binding notifications come last.
        var (reading, error) = _read(_text);
        _reading = reading; _error = error;
        SyncControls();
        ReadingText = BuildReadingText();
        OnPropertyChanged(nameof(Value));
        OnPropertyChanged(nameof(HasProblem));
        OnPropertyChanged(nameof(Problem));
    }
    string BuildReadingText()
    {
        if (_reading == null)
            return _error == UiStrings.Get("I230") || _error.StartsWith(UiStrings.Get("I231"), System.StringComparison.Ordinal)
                ? UiStrings.Get("I232") + ExampleLength
                : _error;
        if (_reading.None)
            // A fresh row on a free edge invites the user to fill it in; once edited, a bare summary is shown.
            return FreeEdge && !Edited ? UiStrings.Get("I233") : UiStrings.Get("I234");
        if (BackAllowed && FrontAllowed)
            return System.Math.Abs(_reading.Left - _reading.Right) < 0.005
                ? string.Format(CultureInfo.InvariantCulture, UiStrings.Get("I235"), _reading.Left)
                : string.Format(CultureInfo.InvariantCulture, UiStrings.Get("I236"), _reading.Left, _reading.Right);
        // one-sided: a single length — the same for the back or the front face
        return string.Format(CultureInfo.InvariantCulture, UiStrings.Get("I237"), _reading.Left);
    }
    readonly System.Func<BarTypeInfo?> _startBar;
    BastonDiameter? _diameter, _diameter2;
    int _count = 1, _count2 = 1;
    bool _hasSecond, _syncing;
    SlabBastonNotation.Reading? _reading;
    /// <summary>
    /// `_error` starts as the same I230 message that BuildReadingText compares against.
    /// </summary>
    string _text = string.Empty, _error = UiStrings.Get("I230"), _readingText = string.Empty, _length = string.Empty;
}

/// <summary>A bar you may pick in the Diámetro column (a strand has none).</summary>
public sealed class BastonDiameter
{
    public BastonDiameter(BarTypeInfo? bar)
    { Bar = bar; Name = bar == null ? UiStrings.Get("CA50") : System.Text.RegularExpressions.Regex.Replace(bar.BarType.Name ?? string.Empty, @"^\d+ø", string.Empty); }
    public BarTypeInfo? Bar { get; }
    public string Name { get; }
    public override string ToString() => Name;
}
