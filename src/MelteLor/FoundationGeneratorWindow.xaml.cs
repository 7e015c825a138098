/*
 * Shows the generator view model as a modal WPF dialog. It binds the view model as data context,
 * formats bindings with the current culture and sets the Revit window as owner when a handle is
 * given. It also turns the view model's CloseRequested into a DialogResult and a Close.
 */
using System;
using System.Windows;
using System.Windows.Interop;
namespace MelteLor
{
    public partial class FoundationGeneratorWindow : Window
    {
        private readonly FoundationGeneratorViewModel _viewModel;

        public FoundationGeneratorWindow(FoundationGeneratorViewModel viewModel, IntPtr revitHandle)
        {
            InitializeComponent();
            _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            DataContext = _viewModel;
            // WPF bindings format with en-US by default; this line makes numbers follow the user's
            // culture.
            Language = System.Windows.Markup.XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag);

            if (revitHandle != IntPtr.Zero)
            {
                // The helper only sets the native owner, which keeps the dialog above the Revit
                // window.
                var helper = new WindowInteropHelper(this) { Owner = revitHandle };
            }

            EditCommit.Attach(this);
            _viewModel.CloseRequested += OnCloseRequested;
            Closed += OnClosed;
        }

        private void OnCloseRequested(bool result)
        {
            try
            {
                // Setting DialogResult throws InvalidOperationException when the window was not
                // opened with ShowDialog; in that case the window is just closed.
                DialogResult = result;
            }
            catch (InvalidOperationException)
            {
            }
            Close();
        }

        private void OnClosed(object sender, EventArgs e)
        {
            // Unsubscribing lets the view model drop its reference to the closed window.
            _viewModel.CloseRequested -= OnCloseRequested;
        }
    }
}
