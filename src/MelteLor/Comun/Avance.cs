/*
 * Shows one shared progress panel at a time for long jobs, owned by Revit's main window and
 * keeping it disabled until closed. Abrir resets the counters and builds the window. Each Paso
 * advances the count, refreshes text, bar and elapsed time, pumps the UI and throws
 * OperationCanceledException once Cancel was pressed. Cerrar re-enables Revit and closes the
 * panel. All state is static and WPF controls belong to their creating thread, so calls come from
 * the UI thread in the order Abrir, Paso repeatedly, Cerrar.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Autodesk.Revit.UI;

namespace MelteLor.Comun
{
    /// <summary>Panel de progreso no modal para operaciones largas, con estado y botón Cancelar.</summary>
    public static class Avance
    {
        private static Window _ventana;
        private static TextBlock _texto;
        private static TextBlock _cuenta;
        private static ProgressBar _barra;
        private static IntPtr _revit;
        /// <summary>
        /// Set by the Cancel button or by closing the window, and read only at the end of Paso.
        /// </summary>
        private static bool _cancelado;
        private static int _hecho;
        private static int _total;
        private static DateTime _inicio;

        // Deshabilita y rehabilita la ventana principal de Revit mientras el panel está abierto.
        [DllImport("user32.dll")]
        private static extern bool EnableWindow(IntPtr hWnd, bool enable);

        /// <param name="app">Si se pasa, el panel se bloquea a su ventana — mientras corre no hay interacción posible con Revit.</param>
        public static void Abrir(UIApplication app, string titulo, int total)
        {
            // Closing any earlier panel first re-enables Revit, so a second Abrir never leaves it
            // disabled.
            Cerrar();
            // En modo prueba no hay UI: las operaciones se recorren sin mostrar nada.
            _hecho = 0;
            _total = Math.Max(0, total);
            _cancelado = false;
            _inicio = DateTime.Now;
            // Counters are reset before this return, so Paso still counts steps when there is no
            // panel.
            if (ModoPrueba.Activo || app == null) return; // sin Revit disponible, la operación sigue sin panel
            try
            {
                var ventana = new Window
                {
                    Title = titulo,
                    Width = 460,
                    SizeToContent = SizeToContent.Height,
                    ResizeMode = ResizeMode.NoResize,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    ShowInTaskbar = false,
                    Topmost = false,
                };
                Formulario.ApplyTheme(ventana);
                _revit = app.MainWindowHandle;
                var ayuda = new WindowInteropHelper(ventana); ayuda.Owner = _revit;
                var panel = new StackPanel { Margin = new Thickness(20, 18, 20, 16) };
                panel.Children.Add(new TextBlock { Text = titulo, FontSize = 17, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10) });
                _texto = new TextBlock { Text = Resources.Messages.aSJ(), TextWrapping = TextWrapping.Wrap, MinHeight = 36 };
                panel.Children.Add(_texto);
                // Maximum is at least 1 even for zero steps; with total 0 the bar pulses instead
                // of filling.
                _barra = new ProgressBar { Height = 6, Margin = new Thickness(0, 8, 0, 6), Minimum = 0, Maximum = Math.Max(1, _total), IsIndeterminate = _total <= 0 };
                panel.Children.Add(_barra);
                _cuenta = new TextBlock { Text = Resources.Messages.bu(), Opacity = 0.75, Margin = new Thickness(0, 0, 0, 12) };
                panel.Children.Add(_cuenta);
                var cancelar = new Button { Content = Resources.Messages.aAo(), MinWidth = 96, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
                Formulario.ApplyStyle(cancelar, ventana, Resources.Messages.aBa());
                // The click only raises the flag; the job stops at its next Paso call.
                cancelar.Click += (_, __) => { _cancelado = true; cancelar.IsEnabled = false; cancelar.Content = Resources.Messages.ajk(); };
                panel.Children.Add(cancelar);
                ventana.Content = panel;
                // Cerrar la ventana mientras corre no la cierra: equivale a pulsar Cancelar
                ventana.Closing += (_, e) => { if (_ventana != null) { e.Cancel = true; _cancelado = true; } };
                // Once set, the Closing handler turns any close into Cancel; Cerrar clears
                // _ventana before closing, so only its own close gets through.
                _ventana = ventana;
                // Dueño = Revit; Revit queda deshabilitado mientras el panel está abierto.
                EnableWindow(_revit, false);
                // From here Revit stays disabled until Cerrar runs, which is why the catch below
                // calls it.
                ventana.Show();
                Procesar();
            }
            catch (Exception) { Cerrar(); }
        }

        /// <summary>Avanza el contador, actualiza el texto y procesa la interfaz. Lanza OperationCanceledException si se pidió cancelar.</summary>
        [SuppressMessage("Correctness", "CA1031:No capturar tipos de excepción generales", Justification = "La UI de avance nunca debe tumbar la operación: cualquier fallo visual se ignora")]
        public static void Paso(string texto)
        {
            _hecho++;
            if (_ventana == null) return; // sin panel: la operación sigue sin él, igual que el modo prueba
            try
            {
                if (_texto != null) _texto.Text = texto;
                if (_barra != null)
                {
                    // The bar shows finished steps: with total 5, the third call sets value 2;
                    // past the total it pulses.
                    if (_total > 0 && _hecho <= _total) { _barra.IsIndeterminate = false; _barra.Value = _hecho - 1; }
                    else _barra.IsIndeterminate = true; // operaciones de número no cierto de pasos: barra pulsante
                }
                if (_cuenta != null)
                {
                    var t = DateTime.Now - _inicio;
                    var parte = _total > 0 && _hecho <= _total ? string.Format(Resources.Messages.aSj(), _hecho, _total) : Resources.Messages.bu();
                    // Elapsed time switches to whole minutes once past one: 75 seconds passes 1
                    // and 15 to the aSk() format.
                    _cuenta.Text = parte + (t.TotalMinutes >= 1 ? string.Format(Resources.Messages.aSk(), (int)t.TotalMinutes, t.Seconds) : string.Format(Resources.Messages.aSK(), t.Seconds));
                }
                Procesar();
            }
            catch (Exception) { }
            // Thrown outside the try so the catch above cannot swallow the cancellation.
            if (_cancelado) throw new OperationCanceledException();
        }

        public static void Cerrar()
        {
            var v = _ventana;
            _ventana = null;
            _texto = null;
            _cuenta = null;
            _barra = null;
            // Revit is re-enabled before the panel closes; both steps tolerate failure, so Cerrar
            // can safely run twice in a row.
            try { if (_revit != IntPtr.Zero) EnableWindow(_revit, true); } catch (Exception) { }
            _revit = IntPtr.Zero;
            try { v?.Close(); } catch (Exception) { }
        }

        private static void Procesar()
        {
            // A synchronous empty call at Background priority on the current dispatcher returns
            // only after pending higher-priority work, such as rendering and input, has run.
            try { Dispatcher.CurrentDispatcher.Invoke(() => { }, DispatcherPriority.Background); }
            catch (Exception) { }
        }
    }
}
