/*
 * Parses text such as "1@5, 10@10, Rto@20" into counted zones plus one remainder spacing,
 * converting centimetres to feet. Format writes a Parsed back into the same syntax. TryParse fails
 * on the first bad token and returns a localized message. A successful parse always has a
 * remainder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MelteLor.UI;

namespace MelteLor
{
    /// <summary>
    /// Parser del campo inline de definición de espaciamiento de estribos:
    ///
    ///   "1@5, 10@10, Rto@20"                 — 1 estribo a 5 cm + 10 a 10 + resto a 20
    ///   "Rto@20"                             — equidistante cada 20 cm
    ///   "1@3, 5@8, 8@10, Maximizado@20"      — densificación detallada
    ///
    /// Tramos separados por "," o ";"; cantidad y espaciamiento separados por
    ///   "@" o "x" (con o sin espacios alrededor).
    ///   Resto: "Rto" / "Resto" / "Max" / "Maximizado"
    ///          (sin distinguir mayúsculas) para la zona Optimum.
    /// </summary>
    public static class TieSpacingFormula
    {
        public const string Default = "1@5, 10@10, Rto@25";

        private static readonly string[] RemainderWords = { "rto", "resto", "max", "maximizado" };

        public static bool TryParse(string text, out Parsed parsed, out string error)
        {
            parsed = new Parsed();
            error = string.Empty;

            if (string.IsNullOrWhiteSpace(text))
            {
                error = Loc.T("r.tieEmpty");
                return false;
            }

            // Empty entries from doubled separators such as ",," are dropped. Because ',' is a
            // separator, spacings must use '.' as the decimal point, for example 7.5.
            var parts = text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string raw in parts)
            {
                string trimmed = raw.Trim();
                if (trimmed.Length == 0) continue;

                int sep = trimmed.IndexOf('@');
                if (sep < 0)
                {
                    // The 'x' fallback splits at the first x or X, so "Max" and "Maximizado" only
                    // parse with '@' as the separator.
                    sep = trimmed.IndexOfAny(new[] { 'x', 'X' });
                }
                // A separator at index 0 or -1 means there is no quantity. A separator at the last
                // position means there is no spacing.
                if (sep <= 0 || sep == trimmed.Length - 1)
                {
                    error = Loc.T("r.tieBadToken") + trimmed + Loc.T("r.tieBadTokenHint");
                    return false;
                }

                string qtyText = trimmed.Substring(0, sep).Trim();
                string cmText = trimmed.Substring(sep + 1).Trim();

                // The spacing is read with the invariant culture and must be greater than zero.
                // This check runs before the quantity check, so it also applies to remainder
                // tokens.
                if (!double.TryParse(cmText, NumberStyles.Float, CultureInfo.InvariantCulture, out double cm) || cm <= 0)
                {
                    error = Loc.T("r.tieBadCm") + trimmed + Loc.T("r.tieBadCmHint");
                    return false;
                }

                // Remainder words are matched without regard to case, so "RTO" and "Resto" both
                // count.
                if (RemainderWords.Contains(qtyText.ToLowerInvariant()))
                {
                    // A second remainder token fails. A value already set makes HasRemainder true,
                    // because the spacing is always positive.
                    if (parsed.HasRemainder)
                    {
                        error = Loc.T("r.tieOneRemainder");
                        return false;
                    }
                    parsed.RemainderSpacing = Units.CmToFeet(cm);
                    continue;
                }

                // The quantity must be a positive integer, so "0@10" and "1.5@10" are rejected.
                if (!int.TryParse(qtyText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int qty) || qty <= 0)
                {
                    error = Loc.T("r.tieBadQty") + trimmed + Loc.T("r.tieBadQtyHint");
                    return false;
                }

                parsed.Zones.Add(new StirrupZoneDefinition
                {
                    Quantity = qty,
                    Spacing = Units.CmToFeet(cm)
                });
            }

            // Text with no usable token gets its own message. Otherwise the check below would also
            // catch it.
            if (parsed.Zones.Count == 0 && !parsed.HasRemainder)
            {
                error = Loc.T("r.tieNoZones");
                return false;
            }

            // Counted zones alone are rejected, for example "1@5, 8@10" fails here.
            if (!parsed.HasRemainder)
            {
                error = Loc.T("r.tieNoMaximized");
                return false;
            }

            return true;
        }

        /// <summary>
        /// The remainder is always written as "Max", which TryParse accepts, so "Rto@20" comes back
        /// as "Max@20". The invariant culture keeps the '.' decimal point that the parser expects.
        /// </summary>
        public static string Format(Parsed parsed)
        {
            var parts = parsed.Zones.Select(z => string.Format(CultureInfo.InvariantCulture, "{0}@{1}", z.Quantity, Units.FeetToCm(z.Spacing)))
                                    .ToList();
            if (parsed.HasRemainder)
            {
                parts.Add(string.Format(CultureInfo.InvariantCulture, "Max@{0}", Units.FeetToCm(parsed.RemainderSpacing)));
            }
            return string.Join(", ", parts);
        }

        public sealed class Parsed
        {
            public List<StirrupZoneDefinition> Zones { get; } = new List<StirrupZoneDefinition>();
            public double RemainderSpacing { get; set; }
            /// <summary>
            /// A RemainderSpacing of zero means there is no remainder. The tolerance avoids an
            /// exact floating-point comparison.
            /// </summary>
            public bool HasRemainder => RemainderSpacing > 1e-9;
        }
    }
}
