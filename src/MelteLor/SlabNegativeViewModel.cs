/*
 * Backs the screen for top bars over slab supports by holding the global bar, hook, length and
 * span-fraction settings and a list of support rows. RebuildSupports builds that list from strips.
 * Each row keeps text the user edited, takes edited text from a matching earlier row, or gets a
 * default notation written from the current bar type and the line's resolved spans. FillDefinition
 * then turns the rows into per-support entries, and a row that does not parse carries its problem
 * instead of bars. Every setter and row change goes through Notify, which refreshes Summary and
 * raises Changed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using MelteLor;

namespace MelteLor;

public sealed class SlabNegativeViewModel : ObservableObject
{
    public SlabNegativeViewModel(IReadOnlyList<BarTypeInfo> barTypes, IReadOnlyList<HookTypeInfo> hookTypes)
    {
        AvailableBarTypes = new ObservableCollection<BarTypeInfo>(barTypes);
        AvailableHookTypes = new ObservableCollection<HookTypeInfo>(hookTypes);
        // The entry built from null comes first, followed by one entry per bar type in the given
        // order.
        Diameters = new BastonDiameter[] { new(null) }
            .Concat(barTypes.Select(static t => new BastonDiameter(t)))
            .ToList();
        // The starting bar is whatever BarTypeInfo.ClosestTo picks for 1.27 cm converted to feet.
        _barType = BarTypeInfo.ClosestTo(barTypes, Units.CmToFeet(1.27));
        // Prefers a hook whose angle is within 0.02 radians of a right angle, skipping entries
        // with no HookType. Without a match it takes the first listed hook, or null when the list
        // is empty.
        _hookType = AvailableHookTypes.FirstOrDefault(static h => h.HookType != null
                                                                  && Math.Abs(h.HookType.HookAngle - Math.PI / 2d) < 0.02)
            ?? AvailableHookTypes.FirstOrDefault();
        _perSupport = true;
    }

    /// <summary>
    /// Raised by Notify, so a listener can react to any setting or row change without watching each
    /// property.
    /// </summary>
    public event Action? Changed;

    public ObservableCollection<BarTypeInfo> AvailableBarTypes { get; }
    public ObservableCollection<HookTypeInfo> AvailableHookTypes { get; }
    public IReadOnlyList<BastonDiameter> Diameters { get; }

    public bool PerSupport
    {
        get => _perSupport;
        set
        {
            // SameEverywhere is derived from the same field, so it is announced here, and only
            // when the value really changes.
            if (Set(ref _perSupport, value))
            {
                OnPropertyChanged(nameof(SameEverywhere));
                Notify();
            }
        }
    }
    public bool SameEverywhere => !_perSupport;

    public string PlanText
    {
        // Joins the rows as Name=Text pairs separated by "; ", so rows A and B give "A=x; B=y".
        get => string.Join("; ", Supports.Select(static s => s.Name + "=" + s.Text));
        set
        {
            // A null value does nothing. Text that itself contains ';' is cut at that point.
            foreach (string part in (value ?? string.Empty).Split(';'))
            {
                string key;
                string what;
                int eq = part.IndexOf('=');
                // eq <= 0 skips both a part with no '=' (-1) and a part with an empty key (0).
                if (eq <= 0) continue;
                key = part.Substring(0, eq).Trim();
                what = part.Substring(eq + 1).Trim();
                List<SlabSupportNegativeRow> hits = Supports.Where(c => string.Equals(c.Name, key,
                    StringComparison.OrdinalIgnoreCase)).ToList();
                // Titles are tried only when no Name matches, and every matching row takes the
                // text.
                if (hits.Count == 0)
                    hits = Supports.Where(c => string.Equals(c.Title, key,
                        StringComparison.OrdinalIgnoreCase)).ToList();
                foreach (SlabSupportNegativeRow row in hits) row.Text = what;
            }
        }
    }

    private string _stripNote = string.Empty;
    public string StripNote
    {
        get => _stripNote;
        // HasStripNote is announced together with the note, and only when the note changes.
        private set { if (Set(ref _stripNote, value)) OnPropertyChanged(nameof(HasStripNote)); }
    }
    public bool HasStripNote => _stripNote.Length > 0;

    /// <summary>
    /// Rebuilds the support rows for the given strips. Rows for lines that are found again are
    /// reused, and rows the user has not edited get a default notation.
    /// </summary>
    internal void RebuildSupports(IReadOnlyList<SlabStrip> strips, SlabRebarDefinition known)
    {
        // Defaults can be written only when a bar type is chosen and the known definition gives
        // either a span fraction or a positive length.
        bool readable = _barType != null
            && (known.Negative.UseSpanFraction || known.Negative.Length > 0);
        bool bands = strips.Count > 1;
        int made = strips.Sum(static s => s.Members.Count);
        // With strips of 3 and 2 members, made is 5 and there are several strips, so the banded
        // wording is used. With 1 member or fewer there is no note.
        StripNote = made <= 1
            ? string.Empty
            : bands
                ? $"Levels along the slab are their own rows ({made} items in {strips.Count} bands of supports). Edit one or ungroup them first."
                : $"Levels run across the slab (the spaces between supports are independent), so every strip has {made} items. Edit them one by one or ungroup.";

        // Rows are collected in strip order, then line order, and are compared with Supports
        // later, so the bound list is replaced only when it differs.
        List<SlabSupportNegativeRow> made_ = new();
        foreach (SlabStrip strip in strips)
        for (int index = 0; index < strip.Lines.Count; index++)
        {
            SlabStripLine line = strip.Lines[index];
            SlabSupport? support = line.Support;
            bool back = line.BackAllowed;
            bool front = line.FrontAllowed;
            XYZ point = line.Point;
            // A support with no element on either side, at an end that is not allowed,
            // is treated as a free edge.
            bool standalone = (!back || !front)
                              && support.ElementBefore == null && support.ElementAfter == null;
            // A row is reused when it has the same strip and label and its station is within 2 cm
            // of the line's coordinate, so small geometry shifts keep the row.
            SlabSupportNegativeRow? row = Supports.FirstOrDefault(c =>
                c.Strip == strip && Math.Abs(c.Station - line.Coordinate) < Units.CmToFeet(2)
                && c.Label == line.Label);
            if (row == null)
            {
                // The strip number is added to Name only when there are several strips, and only
                // the first line of each strip shows the upper-cased strip header.
                row = new SlabSupportNegativeRow(line.Label, line.Where, line.Coordinate, point, strip.SpanDirection,
                        back, front, Reader, Diameters, Fallback) {
                    Strip = strip,
                    FreeEdge = standalone,
                    Name = bands ? SlabStrip.SupportLabel(support) + " — strip " + strip.Number + ":"
                        : SlabStrip.SupportLabel(support),
                    StripHeader = bands && index == 0 ? strip.DisplayName.ToUpperInvariant() : string.Empty,
                };
                // An edited row for the same line, still listed or among those gone, hands its text on.
                SlabSupportNegativeRow? old = Supports.Concat(_gone).FirstOrDefault(c =>
                    c.Edited && c.Label == line.Label
                    && Math.Abs(c.SpanDirection.DotProduct(strip.SpanDirection)) > 0.98
                    && Math.Abs((c.Point - point).DotProduct(strip.SpanDirection)) < Units.CmToFeet(2)
                    && c.Strip != null && (c.Strip.Hosts).Overlaps(strip.Hosts));
                if (old != null) row.ApplyEditedText(old.Text);
                // Only new rows subscribe here, because reused rows already hold this handler.
                row.Changed += Notify;
            }

            // Rows that are not edited are rewritten on every rebuild, so their defaults follow
            // changes to the bar type, the edge setting and the spans.
            if (!row.Edited)
            {
                string text;
                // && binds tighter than ||, so free edges always get this word. Other one-sided
                // ends get it only when edges are excluded.
                if (standalone || (!back || !front) && !_includeEdges)
                    text = SlabRebarDefinition.Words.PushToZero;
                else if (readable)
                {
                    // The two resolved lengths are in feet and are turned into metres (FeetToCm,
                    // then /100) before one bar of the current type is written.
                    var (urc, we) = line.ResolveSpans(known);
                    text = SlabBastonNotation.Write(
                        new[] { (_barType!, 1) }, Units.FeetToCm(urc) / 100d, Units.FeetToCm(we) / 100d,
                        back, front);
                }
                else text = string.Empty;
                row.SetRawText(text);
            }

            made_.Add(row);
        }

        // FillDefinition attaches strip hosts only when this is true, meaning the rows were split
        // by strip.
        _many = bands;
        if (!made_.SequenceEqual(Supports))
        {
            // Rows that are no longer listed stop notifying; edited ones are kept so that a line
            // coming back gets its text again.
            foreach (SlabSupportNegativeRow old in Supports.Except(made_))
            {
                old.Changed -= Notify;
                // Gone rows are inserted newest first, so the search above finds them before older
                // ones.
                if (old.Edited) _gone.Insert(0, old);
            }
            // Keeps at most 300 gone rows and drops the oldest.
            if (_gone.Count > 300) _gone.RemoveRange(300, _gone.Count - 300);
            // Clearing and refilling keeps the same collection instance the view is bound to.
            Supports.Clear();
            foreach (SlabSupportNegativeRow row in made_) Supports.Add(row);
        }
        OnPropertyChanged(nameof(Summary));
    }

    /// <summary>Reads a row's notation, or gives the problem when it does not parse.</summary>
    private (SlabBastonNotation.Reading? Value, string Problem) Reader(string text)
    {
        // Each call copies the available bar types into a new list. A successful read pairs the
        // reading with an empty problem, and a failed read pairs null with TryRead's problem.
        return SlabBastonNotation.TryRead(text, AvailableBarTypes.ToList(),
            out SlabBastonNotation.Reading? read, out string problem)
            ? (read, string.Empty)
            : (null, problem);
    }

    /// <summary>Writes one entry per support row into the definition when bars are set per support.</summary>
    internal void FillDefinition(SlabNegativeDefinition def)
    {
        // The list is always cleared, so when the same setting applies everywhere the definition
        // gets no per-support entries.
        def.PerSupport.Clear();
        if (!_perSupport) return;
        foreach (SlabSupportNegativeRow row in Supports)
        {
            SlabBastonNotation.Reading? value = row.Value;
            HashSet<long>? hosts = _many && row.Strip != null ? row.Strip.Hosts : null;
            // An unread row still gets an entry with its position and label but no bars. The
            // waiting and goes-to problems are replaced by one message built from the row's
            // example length.
            if (value == null)
            {
                def.PerSupport.Add(new SlabSupportNegative
                {
                    Point = row.Point,
                    SpanDirection = row.SpanDirection,
                    Hosts = hosts,
                    Label = row.Name,
                    Problem = row.Problem == SlabRebarDefinition.Words.BastonWaitsForIt
                              || row.Problem.StartsWith(SlabRebarDefinition.Words.BastonGoesTo, StringComparison.Ordinal)
                        ? SlabRebarDefinition.Words.BastonGoesTo + row.ExampleLength
                          + SlabRebarDefinition.Words.BastonInsteadOfTheRow
                        : row.Problem,
                });
                continue;
            }

            (BarTypeInfo Type, int Count)[] groups = value.Groups.Count > 0
                ? value.Groups.ToArray()
                : _barType == null ? Array.Empty<(BarTypeInfo, int)>() : new[] { (_barType, 1) };

            (BarTypeInfo Type, int Count) main = groups.Length == 0 ? default
                : groups.Length == 1 ? groups[0]
                : groups.OrderByDescending(static g => g.Count).ThenByDescending(static g => g.Type.NominalDiameter).First();
            // An extra type is recorded only for exactly two groups. With three or more groups,
            // only the main group reaches the entry.
            BarTypeInfo? extra = groups.Length == 2
                ? groups.First(g => g.Type != main.Type || g.Count != main.Count).Type : null;
            // Lengths go from metres to feet, and an end that is not allowed gets 0. With Left 1.2
            // and the back not allowed, Back is 0 and Front uses Left. With no groups and no None
            // flag, the entry carries the blank problem.
            def.PerSupport.Add(new SlabSupportNegative
            {
                Point = row.Point,
                SpanDirection = row.SpanDirection,
                Hosts = hosts,
                Label = row.Name,
                Enabled = !value.None,
                BarType = main.Type?.BarType,
                Count = groups.Length == 0 ? 1 : main.Count,
                ExtraBarType = extra?.BarType,

                // The front takes the left length when the back end is not allowed.
                Back = Units.CmToFeet(row.BackAllowed ? value.Left * 100 : 0),
                Front = Units.CmToFeet(row.FrontAllowed ? (row.BackAllowed ? value.Right : value.Left) * 100 : 0),
                Problem = groups.Length == 0 && !value.None
                    ? SlabRebarDefinition.Words.BastonBlank
                    : null,
            });
        }
    }

    /// <summary>
    /// Each setter below calls Notify only when Set reports a new value, so assigning the same
    /// value raises nothing.
    /// </summary>
    public bool Enabled
    {
        get => _enabled;
        set { if (Set(ref _enabled, value)) Notify(); }
    }

    /// <summary>
    /// Unedited rows take a new bar type only at the next RebuildSupports. FillDefinition reads it
    /// directly for rows with no groups.
    /// </summary>
    public BarTypeInfo? BarType
    {
        get => _barType;
        set { if (Set(ref _barType, value)) Notify(); }
    }

    public HookTypeInfo? HookType
    {
        get => _hookType;
        set { if (Set(ref _hookType, value)) Notify(); }
    }

    public double LengthCm
    {
        get => _lengthCm;
        set { if (Set(ref _lengthCm, value)) Notify(); }
    }

    public bool UseSpanFraction
    {
        get => _useSpanFraction;
        set { if (Set(ref _useSpanFraction, value)) Notify(); }
    }

    /// <summary>
    /// Summary shows this as 1/divisor, so 4 reads as 1/4 of the span.
    /// </summary>
    public double SpanDivisor
    {
        get => _spanDivisor;
        set { if (Set(ref _spanDivisor, value)) Notify(); }
    }

    /// <summary>
    /// When this is false, unedited one-sided rows become push-to-zero at the next rebuild.
    /// </summary>
    public bool IncludeEdges
    {
        get => _includeEdges;
        set { if (Set(ref _includeEdges, value)) Notify(); }
    }

    public string Summary
    {
        get
        {
            // A missing bar type takes priority over both modes. With one setting everywhere, the
            // text asks for a length when the length is zero or less and the span fraction is off.
            if (_barType == null) return "No negative reinforcement.";
            string hook = _hookType?.HookType != null ? " with a bent start and a downward end" : string.Empty;
            if (_perSupport)
            {
                List<string> bad = Supports.Where(static r => r.HasProblem).Select(static r => r.Name).ToList();
                return bad.Count == 0
                    ? $"{Supports.Count} spots read from the drawing{hook} — the ties where the corner or a big girder weighs only one side are longer on that side; the over-supports bars over each one; check in 3D."
                    : $"{bad.Count} of {Supports.Count} spots not read under over-support bends ({string.Join(", ", bad)}) — baston those in the Spans tab, then regenerate";
            }

            return _useSpanFraction
                ? $"{_barType.DisplayName}, 1/{_spanDivisor:0.#} of the span either side{hook}"
                : _lengthCm > 0
                    ? $"{_barType.DisplayName}, {_lengthCm:0.#} cm from each support{hook}"
                    : "Enter a length or use the span fraction.";
        }
    }

    /// <summary>
    /// Summary is announced before Changed, so listeners that read it see the refreshed text.
    /// </summary>
    private void Notify()
    {
        OnPropertyChanged(nameof(Summary));
        Changed?.Invoke();
    }

    /// <summary>
    /// Rows get this method rather than a value, so they see the bar type current at call time.
    /// </summary>
    private BarTypeInfo? Fallback() => _barType;

    private bool _enabled = true;
    /// <summary>
    /// Without a default length, this starts at 0, and Summary then asks for a length unless the
    /// span fraction is used.
    /// </summary>
    private double _lengthCm = SlabNegativeDefaults.LengthCm.GetValueOrDefault();
    private double _spanDivisor = 4;
    private bool _includeEdges = true;
    private bool _many;
    private bool _useSpanFraction;
    private bool _perSupport;
    private BarTypeInfo? _barType;
    private HookTypeInfo? _hookType;

    public ObservableCollection<SlabSupportNegativeRow> Supports { get; } = new();

    // The spots we lost when the slab changed. If it comes back as it was, so does their baston and what we wrote for it.
    private readonly List<SlabSupportNegativeRow> _gone = new();
}
