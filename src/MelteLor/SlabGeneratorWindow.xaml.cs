/*
 * Shows the slab generator view model in a WPF window. The view model becomes the data context,
 * the window is owned by Revit's main window when a handle is given, and the view model's
 * CloseRequested event sets the dialog result and closes the window. The click and focus handlers
 * only pass row edits or strip selection into the bound objects.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Markup;

namespace MelteLor
{
    /// <summary>
    /// The Slab Rebar Generator window. Binds to its view model and closes when the
    /// view model asks to.
    /// </summary>
    public partial class SlabGeneratorWindow : Window
    {
        private readonly SlabGeneratorViewModel _viewModel;

        /// <param name="revitHandle">
        /// Revit's main window handle. When set, the window is owned by Revit, so it
        /// stays above Revit and is hidden with it.
        /// </param>
        public SlabGeneratorWindow(SlabGeneratorViewModel viewModel, IntPtr revitHandle)
        {
            InitializeComponent();
            _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            DataContext = _viewModel;
            // Bindings then format numbers in the user's culture instead of WPF's default en-US,
            // so decimal separators match the user's locale.
            Language = System.Windows.Markup.XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag);

            if (revitHandle != IntPtr.Zero)
            {
                var helper = new WindowInteropHelper(this);
                helper.Owner = revitHandle;
            }

            EditCommit.Attach(this);
            // Removed again in OnClosed, so a closed window no longer handles the view model's
            // close requests.
            _viewModel.CloseRequested += OnCloseRequested;
            Closed += OnClosed;
        }

        /// <summary>Focusing a negative row selects its strip, so the preview follows.</summary>
        private void StripRow_GotFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            // Only rows that carry a strip change the selection; selecting the same strip again is
            // ignored by the view model.
            if (((sender as FrameworkElement)?.DataContext) is SlabSupportNegativeRow row
                && row.Strip is { } strip)
                _viewModel.SelectedStrip = strip;
        }

        /// <summary>Adds a second bar to the row.</summary>
        private void AddSecond_Click(object sender, RoutedEventArgs e)
        {
            if (((sender as FrameworkElement)?.DataContext) is SlabSupportNegativeRow row)
                row.HasSecond = true;
        }

        private void RemoveSecond_Click(object sender, RoutedEventArgs e)
        {
            if (((sender as FrameworkElement)?.DataContext) is SlabSupportNegativeRow row)
                row.HasSecond = false;
        }

        private void OnCloseRequested(bool generate)
        {
            try
            {
                // Setting DialogResult throws InvalidOperationException when the window was not
                // opened with ShowDialog.
                DialogResult = generate;
            }
            catch (InvalidOperationException)
            {
                // Shown non-modally; the close request is the result.
            }
            Close();
        }

        private void OnClosed(object sender, EventArgs e) =>
            _viewModel.CloseRequested -= OnCloseRequested;
    }
}
