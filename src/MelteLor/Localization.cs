/*
 * Picks the text for the current UI culture. Callers hand the text itself in Chinese and in English;
 * a Chinese UI gets the first and every other culture (Spanish by default) the second. The keyed form
 * finds no table of its own, so it returns its key followed by its arguments.
 */
using System.Globalization;

namespace MelteLor
{
    public static class Localization
    {
        public static bool EsChino =>
            CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh";

        public static string Text(string zh, string en) => EsChino ? zh : en;

        public static string Text(string key, params object[] args) =>
            args.Length == 0 ? key : key + " " + string.Join(" ", args);
    }

    /// <summary>Short form of Localization.Text used by the pipe services.</summary>
    public static class C
    {
        public static string Slr(string zh, string en) => Localization.Text(zh, en);

        /// <summary>A message given in one language only, with its values between the pieces.</summary>
        public static string Sl2(params object[] parts) => string.Concat(parts);
    }
}
