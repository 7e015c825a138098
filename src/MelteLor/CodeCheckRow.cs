/*
 * Wraps one CodeCheck result as a read-only row for a WPF list. It copies the title, the two value
 * strings and the pass flag once in the constructor, so later changes to the check do not show.
 */
using System.Windows;
using System.Windows.Media;

namespace MelteLor
{
    /// <summary>
    /// One row of a <see cref="CodeCheck"/> summary, shaped for a WPF <c>ItemsControl</c>.
    /// Status is conveyed by the mark and color together.
    /// </summary>
    public sealed class CodeCheckRow
    {
        /// <summary>Copy the displayed values of a code check.</summary>
        public CodeCheckRow(CodeCheck check)
        {
            // The check is dereferenced at once, so it must not be null.
            Title = check.Title;
            Required = check.Required;
            Achieved = check.Achieved;
            Passes = check.Passes;
        }

        public string Title { get; }
        public string Required { get; }
        public string Achieved { get; }
        public bool Passes { get; }

        /// <summary>
        /// Mark and MarkBrush depend only on Passes, and MarkBrush creates a new brush on every
        /// read.
        /// </summary>
        public string Mark => Passes ? "OK" : "x";

        // Soft green = pass, muted red = fail.
        public Brush MarkBrush => Passes
            ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(78, 201, 176))
            : new SolidColorBrush(System.Windows.Media.Color.FromRgb(209, 105, 105));
    }
}
