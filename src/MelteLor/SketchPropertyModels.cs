/*
 * Holds the editing models for slab sketches: list items that display their text, a tie
 * distribution that turns offsets and spacings into runs of evenly spaced ties, and a reader and
 * writer for short slab bar notations. The tie distribution works in host elevations and converts
 * its centimetre settings with the 30.48 cm-per-foot factor. Solve checks every input first and
 * throws InvalidOperationException with a user message on any failure. The notation reader
 * normalises the text, matches bar names against the supplied BarTypeInfo list, and returns bar
 * groups plus left and right lengths in metres. Write produces the same kind of text from groups
 * and lengths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Autodesk.Revit.UI;
using Annotations;

namespace MelteLor
{
    /// <summary>
    /// ToString returns Text, so a list that shows items without a template displays the message
    /// rather than the record.
    /// </summary>
    public sealed record ProblemItem(string Text, SketchProblem Problem)
    {
        public override string ToString() => Text;
    }

    public sealed record SketchScheduleChoice(int Key, string Name)
    {
        public override string ToString() => Name;
    }

    /// <summary>
    /// Every property is a value type or string, so the shallow copy made by Clone can be edited
    /// without changing the source.
    /// </summary>
    public sealed class SketchTieDistribution
    {
        public double BottomOffsetCm { get; set; } = 5;
        public double TopOffsetCm { get; set; } = 5;
        public double SpacingCm { get; set; } = 15;
        public string Formula { get; set; } = "15*2+20*5-15";
        public bool Variable { get; set; }
        public bool Mirror { get; set; } = true;

        public SketchTieDistribution Clone() => (SketchTieDistribution)MemberwiseClone();

        public IReadOnlyList<StirrupRun> Solve(double hostBottom, double hostTop, double cover, double diameter)
        {
            if (!double.IsFinite(BottomOffsetCm) || !double.IsFinite(TopOffsetCm) || !double.IsFinite(SpacingCm)
                || !double.IsFinite(hostBottom) || !double.IsFinite(hostTop) || !double.IsFinite(diameter)
                || diameter < 0 || BottomOffsetCm < 0 || TopOffsetCm < 0 || SpacingCm <= 0)
                throw new InvalidOperationException("Rozteč a vzdálenosti musí být kladná konečná čísla.");
            // Offsets are in centimetres and become feet, so with hostBottom 0 and a 5 cm offset
            // the first tie sits at 5/30.48.
            double start = hostBottom + BottomOffsetCm / 30.48;
            double end = hostTop - TopOffsetCm / 30.48;
            if (end <= start) throw new InvalidOperationException("Vzdálenosti vyplňují celý profil a nezbude výplň.");
            double nominal = SpacingCm / 30.48;
            TieSpacingFormula.Parsed parsed = null;
            // parsed stays null in fixed mode, and later code uses that null to pick the fixed
            // branch.
            if (Variable && !TieSpacingFormula.TryParse(Formula, out parsed, out string formulaError))
                throw new InvalidOperationException(formulaError);
            if (Variable && (!double.IsFinite(parsed.RemainderSpacing)
                || parsed.Zones.Any(z => !double.IsFinite(z.Spacing))))
                throw new InvalidOperationException("Proměnná rozteč i zóny musí být konečná čísla.");
            if (Variable)
            {
                // In variable mode the smallest zone or remainder spacing is used only for the
                // tie-count guard below.
                nominal = parsed.Zones.Select(z => z.Spacing).Append(parsed.RemainderSpacing).Min();
                // Zones take their spacing from each end inward, so with Mirror on they must leave
                // a gap between the two sides.
                if (parsed.Zones.Sum(z => z.Quantity * z.Spacing) * (Mirror ? 2 : 1) >= end - start)
                    throw new InvalidOperationException("Zóny při zrcadlení nepokryjí profil; přidejte vzdálenosti od konců nebo zkraťte výpočet.");
            }
            if ((end - start) / nominal > 10000) throw new InvalidOperationException("Příliš mnoho třmenů; zvětšete rozteč.");
            var positions = new List<double>();
            if (parsed is null)
            {
                // Ties start at start and include end when it falls on the grid; 1e-9 absorbs
                // rounding. A 20.48 cm span at 15 cm gives floor(1.365)+1 = 2 ties, at 5 and 20
                // cm.
                int count = (int)Math.Floor((end - start) / nominal + 1e-9) + 1;
                for (int i = 0; i < count; i++) positions.Add(start + i * nominal);
            }
            else
            {
                // Zone ties begin one spacing in from start, and from end when mirrored. low and
                // high then bound the middle part.
                double low = start, high = end;
                foreach (var zone in parsed.Zones)
                    for (int i = 0; i < zone.Quantity; i++)
                    {
                        low += zone.Spacing; positions.Add(low);
                        if (Mirror) { high -= zone.Spacing; positions.Add(high); }
                    }
                // Middle ties start one remainder spacing above low, because low already holds a
                // tie, and stop at or before high.
                int middle = (int)Math.Floor((high - low) / parsed.RemainderSpacing + 1e-9);
                for (int i = 1; i <= middle; i++) positions.Add(low + i * parsed.RemainderSpacing);
            }
            positions.Sort();
            var unique = new List<double>();
            // After sorting, positions within 1e-7 of the previous kept one are dropped, which
            // removes overlaps where mirrored zones meet the middle.
            foreach (double value in positions) if (unique.Count == 0 || value - unique[unique.Count - 1] > 1e-7) unique.Add(value);
            if (unique.Count == 0) throw new InvalidOperationException("Třmeny nepokryjí konstrukční profil.");
            // Half a bar diameter either side of the outer ties must stay within the host, with a
            // 1e-8 tolerance.
            if (unique[0] - diameter / 2 < hostBottom - 1e-8 || unique[unique.Count - 1] + diameter / 2 > hostTop + 1e-8)
                throw new InvalidOperationException("Nejbližší třmen překročí stěnu, krycí vrstvu nebo profil.");
            var result = new List<StirrupRun>();
            // Consecutive ties with equal gaps (within 1e-7) form one run. Positions 0, 1, 2, 4
            // give a run at 0 of 3 ties at spacing 1, then a run at 4 of 1 tie with spacing 0.
            for (int i = 0; i < unique.Count; )
            {
                double spacing = i + 1 < unique.Count ? unique[i + 1] - unique[i] : 0;
                int j = i + 1;
                while (j < unique.Count && Math.Abs(unique[j] - unique[j - 1] - spacing) < 1e-7) j++;
                result.Add(new StirrupRun { StartElevation = unique[i], Count = j - i, Spacing = spacing, Label = "síť" });
                i = j;
            }
            return result;
        }
    }

    /// <summary>
    /// Reads and writes bar notation: bar groups first, then one or two lengths in metres.
    /// </summary>
    public static class SlabBastonNotation
    {
        private static readonly double InchToMm = 25.4;
        /// <summary>Examples of the notation, with two lengths and with one.</summary>
        public const string Example = "2Ø12 1.2-1.5";
        public const string ExampleOneSided = "2Ø12 1.2";
        public const string ExampleLength = "1.2-1.5";
        public const string ExampleLengthOneSided = "1.2";

        public sealed class Reading
        {
            /// <summary>
            /// When None is set, the reading has no lengths and no groups.
            /// </summary>
            public bool None { get; set; }
            public double Left { get; set; }
            public double Right { get; set; }
            public List<(BarTypeInfo Bar, int Count)> Groups { get; } = new();
        }

        /// <summary>
        /// Returns false with a user message on any failure, and reading is null then. A text
        /// matching the anchoring pattern returns a reading with None set, and nothing else is
        /// parsed.
        /// </summary>
        public static bool TryRead(string text, IReadOnlyList<BarTypeInfo> types, out Reading reading, out string error)
        {
            reading = null; error = string.Empty;
            string source = (text ?? string.Empty).Trim();
            if (source.Length == 0) { error = "prázdný zápis"; return false; }
            if (Regex.IsMatch(source, @"zakotv\w*\s+sk", RegexOptions.IgnoreCase)) { reading = new Reading { None = true }; return true; }

            // Normalises variant diameter signs and dashes to Ø and '-', drops a space before m, turns a
            // comma between digits into '-', and turns "-i" after a digit into "+i".
            string s = source;
            foreach (char diameter in new[] { 'ø', '∅', '⌀', 'Φ', 'φ', 'ϕ' }) s = s.Replace(diameter, 'Ø');
            s = s.Replace("–", "-").Replace("−", "-");
            s = Regex.Replace(s, @"\s*-\s*", "-");
            s = s.Replace(" m", string.Empty).Replace(" M", string.Empty);
            s = Regex.Replace(s, @"(?<=\d),(?=\d)", "-");
            s = Regex.Replace(s, @"\s*\+\s*", "+");
            s = Regex.Replace(s, @"(?<=\d\.\d)m", "-");
            s = Regex.Replace(s, @"(?<=\d)-i", "+i");

            // Only a first part that LooksLikeBars accepts is read as bar groups, and positions
            // then start after it.
            var parts = s.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            int positionStart = 0;
            var groups = new List<(BarTypeInfo Bar, int Count)>();
            if (parts.Length > 0 && LooksLikeBars(parts[0]))
            {
                foreach (var group in parts[0].Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // An optional count is taken only when digits come directly before Ø. Without
                    // Ø the whole group is the bar name and the count is 1.
                    var m = Regex.Match(group, @"^(?:(\d+)(?=Ø))?(.+)$");
                    int count = m.Groups[1].Success && group.Contains('Ø') ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 1;
                    string name = group.Contains('Ø') ? group.Substring(group.IndexOf('Ø') + 1) : group;
                    var type = Match(name, types);
                    if (type is null) { error = $"prut {name} není nahraný v aktuálním projektu"; return false; }
                    if (count < 1 || count > 3) { error = "v jedné skupině lze mít nejvýše tři stejné pruty"; return false; }
                    // A repeated bar type adds its count to the existing group, so "1Ø12+2Ø12"
                    // gives one group with count 3.
                    int i = groups.FindIndex(g => g.Bar.BarType.Id == type.BarType.Id);
                    if (i >= 0) groups[i] = (type, groups[i].Count + count); else groups.Add((type, count));
                }
                positionStart = 1;
            }

            var positions = new List<double>();
            // Lengths are split on '/' or '-', with comma decimals and a trailing m accepted. Values
            // above 10 are read as centimetres, so 150 becomes 1.5.
            foreach (string segment in parts.Skip(positionStart))
                foreach (string item in segment.Split(new[] { '/', '-' }, StringSplitOptions.RemoveEmptyEntries))
                    if (!double.TryParse(item.Replace(',', '.').TrimEnd('m', 'M'), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) || value < 0)
                    { error = $"neplatný metr prutu: {item}"; return false; }
                    else positions.Add(value > 10 ? value / 100 : value);
            if (positions.Count == 0) { error = "nezadán počátek ani konec prutu v metrech"; return false; }
            if (positions.Count > 2) { error = "u střední oblasti zadejte jen konec zleva a zprava"; return false; }
            if (groups.Sum(g => g.Count) > 3) { error = "správce lez souvislosti nejvýše tři různé prutové skupiny"; return false; }
            if (groups.Count > 2) { error = "zadejte dvě skupiny prutů v jednom směru"; return false; }
            // With one length, that value is used for both Left and Right.
            reading = new Reading { Left = positions[0], Right = positions.Count > 1 ? positions[1] : positions[0] };
            reading.Groups.AddRange(groups);
            return true;
        }

        /// <summary>
        /// Groups are written as countØname joined by '+'. Lengths that are disallowed on one side,
        /// or closer than 0.005 m, are written once, otherwise as left-right, for example
        /// "1.2-1.5".
        /// </summary>
        public static string Write(IEnumerable<(BarTypeInfo Bar, int Count)> groups, double leftM, double rightM, bool leftAllowed, bool rightAllowed)
        {
            string bars = string.Join("+", groups.Select(g => g.Count.ToString() + "Ø" + ShortName(g.Bar)));
            string positions = !leftAllowed ? AsT(rightM)
                : !rightAllowed ? AsT(leftM)
                : Math.Abs(leftM - rightM) < 0.005 ? AsT(leftM)
                : AsT(leftM) + "-" + AsT(rightM);
            return (bars + " " + positions).Trim();
        }

        /// <summary>
        /// Strips the prefix that the pattern matches, so notation and matching use the shorter
        /// name.
        /// </summary>
        public static string ShortName(BarTypeInfo bar) => Regex.Replace(bar.BarType.Name ?? string.Empty, @"^(PEPA|AP)\s*[-_ ]*", string.Empty);
        private static string AsT(double metres) => metres.ToString(metres < 1 ? "0.0##" : "0.0##", CultureInfo.InvariantCulture);
        /// <summary>
        /// Without Ø or PEPA, every '+' group must begin with a number followed by a larger number
        /// after non-digits, so "2R12" counts as bars (2 &lt; 12).
        /// </summary>
        private static bool LooksLikeBars(string s) => s.Contains('Ø') || s.IndexOf("PEPA", StringComparison.OrdinalIgnoreCase) >= 0
            || s.Split(new[] { '+' }).All(g => { var m = Regex.Match(g, @"^(\d+)\D+(\d+)"); return m.Success && int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) < int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture); });
        /// <summary>
        /// Case-insensitive short names are tried first. Otherwise the text becomes a diameter in
        /// millimetres: a fraction is read as inches, "#n" as n mm, and a plain number up to 2 as
        /// inches.
        /// </summary>
        private static BarTypeInfo Match(string text, IReadOnlyList<BarTypeInfo> types)
        {
            string wanted = text.Trim().ToLowerInvariant();
            var exact = types.FirstOrDefault(t => string.Equals(ShortName(t).ToLowerInvariant(), wanted, StringComparison.Ordinal));
            if (exact is not null) return exact;
            double? mm = null;
            var inch = Regex.Match(wanted, @"(\d+)[/:](\d+)(?:''|""|in(?:ch(?:es)?)?)?$");
            var imperial = Regex.Match(wanted, @"#\s*(\d+)");
            if (inch.Success) mm = InchToMm * double.Parse(inch.Groups[1].Value, CultureInfo.InvariantCulture) / double.Parse(inch.Groups[2].Value, CultureInfo.InvariantCulture);
            else if (imperial.Success) mm = double.Parse(imperial.Groups[1].Value, CultureInfo.InvariantCulture);
            else if (double.TryParse(wanted, NumberStyles.Float, CultureInfo.InvariantCulture, out double n)) mm = n <= 2 ? n * InchToMm : n;
            if (mm is null) return null;
            // Picks the type whose nominal diameter is nearest, within 0.6 mm. "1/2" gives 12.7
            // mm, which matches a 13 mm type but not a 12 mm one.
            return types.Select(t => (Bar: t, Dist: Math.Abs(Units.FeetToCm(t.NominalDiameter) * 10 - mm.Value))).Where(x => x.Dist <= 0.6).OrderBy(x => x.Dist).Select(x => x.Bar).FirstOrDefault();
        }
    }

}
