/*
 * Runs a job's asynchronous downloads under a small modal progress window: the list of steps, the
 * current message and a Cancel button. The work runs on the thread pool; the window closes when it
 * ends. Without Revit (test mode or no application) the work runs to its end without a window.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.UI;

namespace MelteLor.Comun
{
    /// <summary>Ventana de progreso modal con pasos y botón Cancelar.</summary>
    public static class Progreso
    {
        /// <summary>
        /// Devuelve false si el usuario canceló. El trabajo recibe un aviso (índice del paso, texto)
        /// y el token de cancelación; su excepción, si la hay, llega al llamador.
        /// </summary>
        public static bool Ejecutar(UIApplication app, string titulo, string[] pasos,
            Func<Action<int, string>, CancellationToken, Task> trabajo)
        {
            using var cancelacion = new CancellationTokenSource();
            if (ModoPrueba.Activo || app == null)
            {
                Task.Run(() => trabajo((i, texto) => { }, cancelacion.Token)).GetAwaiter().GetResult();
                return true;
            }
            return Mostrar(titulo, pasos, trabajo, cancelacion);
        }

        private static bool Mostrar(string titulo, string[] pasos,
            Func<Action<int, string>, CancellationToken, Task> trabajo, CancellationTokenSource cancelacion)
        {
            var lista = new StackPanel { Margin = new Thickness(12) };
            var filas = new TextBlock[pasos.Length];
            for (int i = 0; i < pasos.Length; i++)
                lista.Children.Add(filas[i] = new TextBlock { Text = pasos[i], Opacity = 0.5, Margin = new Thickness(0, 2, 0, 2) });
            var estado = new TextBlock { Margin = new Thickness(0, 8, 0, 8), TextWrapping = TextWrapping.Wrap };
            var cancelar = new Button { Content = "Cancelar", Width = 90, HorizontalAlignment = HorizontalAlignment.Right };
            lista.Children.Add(estado);
            lista.Children.Add(cancelar);
            var ventana = new Window
            {
                Title = titulo, Width = 420, SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterScreen, ResizeMode = ResizeMode.NoResize, Content = lista
            };
            bool cancelado = false;
            Task tarea = null;
            cancelar.Click += (s, e) => { cancelado = true; cancelacion.Cancel(); cancelar.IsEnabled = false; };
            ventana.Closing += (s, e) => { if (tarea != null && !tarea.IsCompleted) { cancelado = true; cancelacion.Cancel(); e.Cancel = true; } };
            ventana.Loaded += (s, e) =>
            {
                Action<int, string> avisar = (i, texto) => ventana.Dispatcher.BeginInvoke(new Action(() =>
                {
                    for (int k = 0; k < filas.Length; k++) filas[k].Opacity = k <= i ? 1.0 : 0.5;
                    estado.Text = texto;
                }));
                tarea = Task.Run(() => trabajo(avisar, cancelacion.Token));
                tarea.ContinueWith(_ => ventana.Dispatcher.BeginInvoke(new Action(ventana.Close)));
            };
            ventana.ShowDialog();
            // A fault other than the cancellation itself reaches the caller.
            if (tarea != null && tarea.IsFaulted && !cancelado) tarea.GetAwaiter().GetResult();
            return !cancelado;
        }
    }
}
