/*
 * Runs the reinforcement generator dialog over a view model that is bound as its DataContext. Its
 * WPF language comes from the current thread culture, and it is owned by the host window when a
 * handle is given. The view model ends the dialog through CloseRequested, which sets DialogResult
 * and then closes the window. That subscription is removed when the window closes. Esc is caught
 * first and asks for confirmation before it runs CancelCommand.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace MelteLor
{
    public partial class RebarGeneratorWindow : Window
    {
        private readonly RebarGeneratorViewModel _viewModel;

        public RebarGeneratorWindow(RebarGeneratorViewModel viewModel, IntPtr revitHandle)
        {
            InitializeComponent();

            _viewModel = viewModel
                ?? throw new ArgumentNullException(nameof(viewModel));

            DataContext = _viewModel;

            // WPF bindings format numbers with en-US unless Language is set, so this makes bound
            // values use the user's decimal separator, for example 12,5 instead of 12.5.
            Language = System.Windows.Markup.XmlLanguage.GetLanguage(
                Thread.CurrentThread.CurrentCulture.IetfLanguageTag
            );

            if (revitHandle != IntPtr.Zero)
            {
                // The helper is only needed to set the native owner, so it is discarded. Owned
                // windows stay in front of their owner and are minimized with it.
                _ = new WindowInteropHelper(this)
                {
                    Owner = revitHandle
                };
            }

            EditCommit.Attach(this);
            _viewModel.CloseRequested += OnCloseRequested;
            // Unsubscribing on Closed drops the view model's reference to this window, so a later
            // CloseRequested cannot try to close a window that is already closed.
            Closed += delegate
            {
                _viewModel.CloseRequested -= OnCloseRequested;
            };

            // Esc pide confirmación y, si se acepta, cancela el generador.
            KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.Key != Key.Escape)
                {
                    return;
                }

                // The key is marked handled before the prompt, so Esc does nothing else even when
                // the user answers No. No is also the default button.
                e.Handled = true;
                if (MessageBox.Show(this,
                        "¿Cerrar el generador? Se perderán los ajustes no confirmados.",
                        RebarDialogText.Window,
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question,
                        MessageBoxResult.No) == MessageBoxResult.Yes)
                {
                    _viewModel.CancelCommand.Execute(null);
                }
            };
        }

        private void OnCloseRequested(bool confirmed)
        {
            // DialogResult lanza InvalidOperationException si la ventana no se
            // abrió como diálogo; se ignora para cerrar igualmente.
            try { DialogResult = confirmed; }
            catch (InvalidOperationException) { }
            // Close is called even when setting DialogResult failed, so a modeless window still
            // closes.
            Close();
        }
    }
}
