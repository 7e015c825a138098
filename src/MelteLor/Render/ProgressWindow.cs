/*
 * A small modeless window that follows the render process started by PresentacionRealistaCommand
 * and says when it has ended, and where the result is.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace MelteLor.Render;

/// <summary>Ventana de progreso del render en segundo plano.</summary>
internal static class ProgressWindow
{
    /// <summary>Muestra la ventana sobre la de Revit; al terminar el proceso indica la carpeta.</summary>
    public static void Open(IntPtr propietario, Process proceso, string carpeta)
    {
        var estado = new TextBlock { Text = "Renderizando… " + carpeta, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        var barra = new ProgressBar { IsIndeterminate = true, Height = 4 };
        var ventana = new Window
        {
            Title = Path.GetFileName(carpeta), Width = 380, SizeToContent = SizeToContent.Height,
            Content = new StackPanel { Margin = new Thickness(16), Children = { estado, barra } }
        };
        new WindowInteropHelper(ventana).Owner = propietario;
        proceso.EnableRaisingEvents = true;
        proceso.Exited += (_, _) => ventana.Dispatcher.Invoke(() =>
        {
            barra.IsIndeterminate = false; barra.Value = 100;
            estado.Text = (proceso.ExitCode == 0 ? "Render listo en " : "El render terminó con error; revisa el registro en ") + carpeta;
        });
        ventana.Show();
    }
}
