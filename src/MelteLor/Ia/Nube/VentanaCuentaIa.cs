/*
 * The account window: a modal WPF dialog built in code, like VentanaTareaIa. It shows the account
 * that SesionMeltelor.Cuenta reads from the stored session (plan, state, expiry, available credits),
 * signs in through SesionMeltelor.IniciarSesion (showing the code it gets) or signs out, opens the
 * purchase page, and lets the user set the server in ConfigIa when the account is not ready yet.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace MelteLor.Ia.Nube;

/// <summary>Ventana de la cuenta MelteLor: saldo, plan, inicio y cierre de sesión, y servidor.</summary>
public sealed class VentanaCuentaIa : Window
{
    private readonly TextBlock _estado = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
    private readonly TextBox _servidor = new() { Margin = new Thickness(0, 4, 0, 12) };
    private readonly Button _sesion = new() { Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(0, 0, 8, 0) };
    private CancellationTokenSource? _cancelar;

    public VentanaCuentaIa()
    {
        Title = "Cuenta MelteLor";
        Width = 460;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        MelteLor.Comun.Formulario.ApplyTheme(this);
        var raiz = new StackPanel { Margin = new Thickness(20, 18, 20, 16) };
        Content = raiz;
        raiz.Children.Add(_estado);
        raiz.Children.Add(new TextBlock { Text = "Servidor" });
        _servidor.Text = ConfigIa.Cargar().Servidor;
        raiz.Children.Add(_servidor);

        var botones = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var comprar = new Button { Content = "Comprar créditos", Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(0, 0, 8, 0) };
        var cerrar = new Button { Content = "Cerrar", Padding = new Thickness(14, 4, 14, 4), IsCancel = true };
        _sesion.Click += async (_, _) => await CambiarSesion();
        comprar.Click += (_, _) =>
        {
            try { Process.Start(new ProcessStartInfo(global::Resources.Messages.ajC()) { UseShellExecute = true }); }
            catch { }
        };
        cerrar.Click += (_, _) => Close();
        botones.Children.Add(_sesion);
        botones.Children.Add(comprar);
        botones.Children.Add(cerrar);
        raiz.Children.Add(botones);

        Loaded += async (_, _) => await Actualizar();
        Closing += (_, _) => _cancelar?.Cancel();
    }

    /// <summary>Guarda el servidor escrito y vuelve a leer la cuenta de la sesión guardada.</summary>
    private async System.Threading.Tasks.Task Actualizar()
    {
        _sesion.Content = SesionMeltelor.Conectado ? "Cerrar sesión" : "Iniciar sesión";
        try
        {
            GuardarServidor();
            var cuenta = await SesionMeltelor.Cuenta();
            _estado.Text = cuenta is null
                ? (SesionMeltelor.SesionCerradaAfuera ? "La sesión se cerró desde la administración." : "Sin sesión: inicie sesión para ver su saldo.")
                : $"{cuenta.Nombre} ({cuenta.Correo})\nPlan: {cuenta.Plan} · {cuenta.EstadoLegible}\nVence: {cuenta.FinLegible}\nCréditos disponibles: {cuenta.Disponibles}";
            _sesion.Content = cuenta is null ? "Iniciar sesión" : "Cerrar sesión";
        }
        catch (Exception ex) { _estado.Text = ex.Message; }
    }

    private async System.Threading.Tasks.Task CambiarSesion()
    {
        GuardarServidor();
        _sesion.IsEnabled = false;
        try
        {
            if (SesionMeltelor.Conectado) await SesionMeltelor.CerrarSesion();
            else
            {
                _cancelar = new CancellationTokenSource();
                await SesionMeltelor.IniciarSesion(codigo => _estado.Text = "Código: " + codigo, _cancelar.Token);
            }
        }
        catch (Exception ex) when (ex is ErrorIa or OperationCanceledException) { _estado.Text = ex.Message; }
        finally { _sesion.IsEnabled = true; }
        await Actualizar();
    }

    private void GuardarServidor()
    {
        var cfg = ConfigIa.Cargar();
        if (cfg.Servidor == _servidor.Text) return;
        cfg.Servidor = _servidor.Text;
        cfg.Guardar();
    }
}
