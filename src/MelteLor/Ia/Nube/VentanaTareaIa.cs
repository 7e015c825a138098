/*
 * A modal WPF dialog that collects one attachment, an image or a PDF when that is allowed, through
 * a file picker, Ctrl+V paste or drag and drop, and passes it with a cancellation token to the
 * caller's delegate. The constructor builds the whole visual tree in code. Every intake path ends
 * in Cargar, which stores Archivo and enables the run button. EjecutarIa, the cancel button and
 * the Closing handler share _enCurso, _cerrarAlTerminar, _preguntando and _listoMientrasPregunta,
 * so a running task can end the dialog only through its own completion or a confirmed
 * cancellation.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Messages = global::Resources.Messages;

namespace MelteLor.Ia.Nube;

/// <summary>
/// Ventana por defecto de Crear con IA: un archivo y una acción. El que arma el diálogo (en UI)
/// sólo lo describe — título, qué es, costo, si acepta PDF y la función a ejecutar — y usa el
/// mismo <see cref="Extras"/> del módulo Nube para añadir en la misma ventana lo que esa función
/// requiera (un texto, un ancho de muro, marcas…). Devuelve <see cref="Archivo"/> con lo elegido.
/// </summary>
public sealed class VentanaTareaIa : Window
{
    /// <summary>
    /// Last cost set by CambiarCosto or CostoPorUso; for a per-use price it holds the maximum.
    /// </summary>
    private int _costo;
    private readonly bool _permitirPdf;
    private readonly Func<Adjunto, CancellationToken, Task<string>> _ejecutar;
    /// <summary>
    /// Created anew for each run; PreguntarCancelar cancels it after a Yes answer.
    /// </summary>
    private CancellationTokenSource? _cancelar;
    private bool _enCurso;
    /// <summary>
    /// Set once a cancellation is confirmed, so EjecutarIa closes the dialog with false instead of
    /// leaving it open.
    /// </summary>
    private bool _cerrarAlTerminar;
    /// <summary>
    /// True only while the confirmation box is showing; it blocks a second box and tells EjecutarIa
    /// not to close the window under it.
    /// </summary>
    private bool _preguntando;
    /// <summary>
    /// Set by EjecutarIa when the task succeeds while the box is open; PreguntarCancelar then
    /// closes with true whatever the answer was.
    /// </summary>
    private bool _listoMientrasPregunta;

    /// <summary>
    /// Holds the last loaded attachment; callers read it after Mostrar returns true.
    /// </summary>
    public Adjunto? Archivo { get; private set; }

    /// <summary>Se inserta entre el encabezado y el dropbox: aquí el diálogo pone sus campos.</summary>
    public StackPanel Extras { get; } = new()
    {
        Margin = new Thickness(0, 10, 0, 0)
    };

    private readonly TextBlock _costoTexto = new();
    private readonly Image _vista = new() { Stretch = Stretch.Uniform, MaxHeight = 360 };
    private readonly TextBlock _sinImagen = new();
    private readonly TextBlock _saldo = new() { FontSize = 11 };
    private readonly TextBlock _estado = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly ProgressBar _progreso = new()
    {
        IsIndeterminate = true,
        Height = 3,
        Visibility = Visibility.Collapsed,
        Margin = new Thickness(0, 8, 0, 0)
    };
    private readonly Button _ejecutarBoton = new();

    /// <summary>
    /// Builds the layout top to bottom: a header with a badge, the explanation, the drop box with
    /// its preview, Extras, a footer with cost, balance and buttons, then the progress bar and the
    /// status line. The run button starts disabled until Cargar receives an attachment, and
    /// textoBoton is appended after a resource prefix.
    /// </summary>
    public VentanaTareaIa(
        string titulo,
        string explicacion,
        int costo,
        bool permitirPdf,
        Func<Adjunto, CancellationToken, Task<string>> ejecutar,
        string textoBoton = "Leer con IA")
    {
        _costo = costo;
        _permitirPdf = permitirPdf;
        _ejecutar = ejecutar;
        Title = titulo;
        Width = 620;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        AllowDrop = true;
        MelteLor.Comun.Formulario.ApplyTheme(this);
        var raiz = new StackPanel { Margin = new Thickness(20, 18, 20, 16) };
        Content = raiz;

        var encabezado = new DockPanel();
        var etiqueta = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 2, 8, 2),
            Background = new SolidColorBrush(Color.FromRgb(200, 138, 46)),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = Messages.ajg(),
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                FontSize = 11
            }
        };
        DockPanel.SetDock(etiqueta, Dock.Right);
        encabezado.Children.Add(etiqueta);
        encabezado.Children.Add(new TextBlock
        {
            Text = titulo,
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Foreground = MelteLor.Comun.Formulario.FindBrush(this, Messages.aAT())
        });
        raiz.Children.Add(encabezado);

        raiz.Children.Add(new TextBlock
        {
            Text = explicacion,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 12),
            Foreground = MelteLor.Comun.Formulario.FindBrush(this, Messages.xb())
        });

        _sinImagen.Text = Messages.ajH()
            + (permitirPdf ? Messages.ajh() : Messages.bu())
            + Messages.ajI();
        _sinImagen.TextWrapping = TextWrapping.Wrap;
        _sinImagen.TextAlignment = TextAlignment.Center;
        _sinImagen.Foreground = MelteLor.Comun.Formulario.FindBrush(this, Messages.xb());
        _sinImagen.Margin = new Thickness(20);

        var boton = new Button
        {
            Content = Messages.aji(), HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 16)
        };
        MelteLor.Comun.Formulario.ApplyStyle(boton, this, Messages.aBa());
        boton.Click += ElegirClick;

        var caja = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            MinHeight = 200,
            BorderBrush = MelteLor.Comun.Formulario.FindBrush(this, Messages.aAO()),
            Background = MelteLor.Comun.Formulario.FindBrush(this, Messages.ajJ()),
            Child = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Children = { _vista, _sinImagen, boton }
            }
        };
        raiz.Children.Add(caja);

        raiz.Children.Add(Extras);

        var pie = new DockPanel { Margin = new Thickness(0, 14, 0, 0) };
        var botones = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(botones, Dock.Right);

        var cancelar = new Button { Content = Messages.aAo(), MinWidth = 90, Margin = new Thickness(0, 0, 8, 0) };
        MelteLor.Comun.Formulario.ApplyStyle(cancelar, this, Messages.aBa());
        cancelar.Click += CancelarClick;
        _ejecutarBoton.Content = Messages.ajj() + textoBoton;
        _ejecutarBoton.MinWidth = 150;
        _ejecutarBoton.IsEnabled = false;
        MelteLor.Comun.Formulario.ApplyStyle(_ejecutarBoton, this, Messages.aIo());
        _ejecutarBoton.Click += EjecutarClick;

        botones.Children.Add(cancelar);
        botones.Children.Add(_ejecutarBoton);
        pie.Children.Add(botones);

        var panelCosto = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        _costoTexto.Foreground = MelteLor.Comun.Formulario.FindBrush(this, Messages.aAT());
        // Called here so the cost text exists before the first render; CostoPorUso can replace it
        // later.
        CambiarCosto(costo);
        panelCosto.Children.Add(_costoTexto);
        _saldo.Foreground = MelteLor.Comun.Formulario.FindBrush(this, Messages.xb());
        panelCosto.Children.Add(_saldo);
        pie.Children.Add(panelCosto);
        raiz.Children.Add(pie);
        raiz.Children.Add(_progreso);
        raiz.Children.Add(_estado);

        // Ctrl+V, dropped files, balance loading and close interception are wired last, after
        // every control they touch exists.
        KeyDown += AlPresionarTecla;
        Drop += AlSoltar;
        Loaded += new RoutedEventHandler(AlCargar);
        Closing += new System.ComponentModel.CancelEventHandler(AlCerrar);
    }

    /// <summary>
    /// Does nothing when no task runs, a cancel is already pending, or a box is already open.
    /// MessageBox.Show is modal and pumps messages, so EjecutarIa can finish while the box is open;
    /// the flags checked after it handle that case.
    /// </summary>
    private void PreguntarCancelar()
    {
        if (!_enCurso || _cerrarAlTerminar || _preguntando) return;
        _preguntando = true;
        MessageBoxResult decision;
        try
        {
            decision = MessageBox.Show(this,
                Messages.ajK(),
                Title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        }
        finally
        {
            _preguntando = false;
        }
        // A success that arrived during the question overrides the answer, and the dialog closes
        // as accepted.
        if (_listoMientrasPregunta)
        {
            DialogResult = true;
            return;
        }
        if (decision != MessageBoxResult.Yes) return;
        // A Yes that comes after the task has already failed or been cancelled just closes the
        // dialog as cancelled.
        if (!_enCurso)
        {
            DialogResult = false;
            return;
        }
        // The window stays open until EjecutarIa sees the cancellation and closes itself with
        // false.
        _cerrarAlTerminar = true;
        _cancelar?.Cancel();
        Estado(Messages.ajk(), false);
    }

    public bool Mostrar(IntPtr duenoRevit)
    {
        // The WindowInteropHelper sets the native owner handle, so CenterOwner places the dialog
        // over the Revit window; with a zero handle the dialog is shown without an owner.
        if (duenoRevit != IntPtr.Zero) new System.Windows.Interop.WindowInteropHelper(this) { Owner = duenoRevit };
        return ShowDialog() == true;
    }

    public bool Mostrar(Window dueno)
    {
        Owner = dueno;
        return ShowDialog() == true;
    }

    /// <summary>
    /// Chooses between two resource words by whether the cost is exactly 1; a cost of 3 uses the
    /// second one, aAY.
    /// </summary>
    public void CambiarCosto(int costo)
    {
        _costo = costo;
        _costoTexto.Text = string.Format(Messages.ajL(), costo, costo == 1 ? Messages.bu() : Messages.aAY());
    }

    /// <summary>
    /// Shows an estimated and a maximum cost and keeps the maximum in _costo; for example, 2 and 5
    /// stores 5.
    /// </summary>
    public void CostoPorUso(int estimado, int maximo)
    {
        _costo = maximo;
        _costoTexto.Text = string.Format(Messages.ajl(), estimado, maximo);
    }

    /// <summary>
    /// Lets the caller supply an attachment before the dialog is shown, using the same path as user
    /// input.
    /// </summary>
    public void Precargar(Adjunto adjunto) => Cargar(adjunto);

    public void Estado(string texto, bool error = false)
    {
        _estado.Text = texto;
        _estado.Foreground = MelteLor.Comun.Formulario.FindBrush(this, error ? Messages.aaC() : Messages.xb());
    }

    /// <summary>
    /// Queries the available credits and adds one of two connection texts, depending on whether the
    /// configured mode is Servidor. Any failure is written to the balance line instead of being thrown,
    /// so the async void handlers AlCargar and EjecutarClick never receive it.
    /// </summary>
    private async Task ActualizarSaldo()
    {
        try
        {
            var saldo = await ClienteIa.CreditosDisponibles();
            var conexion = ConfigIa.Cargar().Modo == ModoIa.Servidor ? Messages.BQH() : Messages.bu();
            _saldo.Text = string.Format(Messages.BQh(), saldo, saldo == 1 ? Messages.bu() : Messages.aAY(), conexion);
        }
        catch (Exception ex)
        {
            _saldo.Text = Messages.BQI() + ex.Message;
        }
    }

    /// <summary>
    /// The filter depends on _permitirPdf; a cancelled picker leaves the current attachment as it
    /// was.
    /// </summary>
    private void ElegirArchivo()
    {
        var dialogo = new OpenFileDialog
        {
            Title = Messages.ajM(),
            Filter = _permitirPdf ? Messages.ajN() : Messages.ajm()
        };
        if (dialogo.ShowDialog(this) == true) CargarRuta(dialogo.FileName);
    }

    /// <summary>
    /// An image on the clipboard takes precedence over a copied file list, and only the first entry
    /// of a list is used. Clipboard access can throw, so errors end up in the status line.
    /// </summary>
    private void Pegar()
    {
        try
        {
            if (Clipboard.ContainsImage())
            {
                var imagen = Clipboard.GetImage();
                if (imagen != null)
                {
                    Cargar(ImagenUtil.DesdeBitmap(imagen, Messages.ajn()));
                    return;
                }
            }
            if (Clipboard.ContainsFileDropList())
            {
                var rutas = Clipboard.GetFileDropList();
                if (rutas != null && rutas.Count > 0 && rutas[0] is string ruta) CargarRuta(ruta);
            }
        }
        catch (Exception ex)
        {
            Estado(Messages.ajO() + ex.Message, true);
        }
    }

    /// <summary>
    /// Routes by extension, compared case-insensitively through ToLowerInvariant. The extension
    /// matching Messages.ajo() is read as raw bytes, and anything else goes to
    /// ImagenUtil.DesdeArchivo.
    /// </summary>
    private void CargarRuta(string ruta)
    {
        try
        {
            if (Path.GetExtension(ruta).ToLowerInvariant() == Messages.ajo())
            {
                if (!_permitirPdf)
                {
                    Estado(Messages.ajP(), true);
                    return;
                }
                var datos = File.ReadAllBytes(ruta);
                // The limit is 30 × 1024 × 1024 = 31,457,280 bytes, checked after the whole file
                // has been read.
                if (datos.Length > 30 * 1024 * 1024)
                {
                    Estado(Messages.ajp(), true);
                    return;
                }
                Cargar(new Adjunto(datos, Messages.ahP(), Path.GetFileName(ruta)));
                return;
            }
            Cargar(ImagenUtil.DesdeArchivo(ruta));
        }
        catch (Exception ex)
        {
            // Unreadable or non-image files land here, and the previous attachment stays in place.
            Estado(Messages.ajQ() + ex.Message, true);
        }
    }

    /// <summary>
    /// A PDF gets no preview and shows its name in the placeholder. An image gets a thumbnail from
    /// ImagenUtil.Vista, which can be null and then shows nothing. Any earlier error status is
    /// replaced.
    /// </summary>
    private void Cargar(Adjunto adjunto)
    {
        Archivo = adjunto;
        if (adjunto.EsPdf)
        {
            _vista.Source = null;
            _sinImagen.Text = Messages.ajq() + adjunto.Nombre;
        }
        else
        {
            _vista.Source = ImagenUtil.Vista(adjunto.Datos);
            _sinImagen.Text = adjunto.Nombre;
        }
        _ejecutarBoton.IsEnabled = true;
        Estado(Messages.bu(), false);
    }

    /// <summary>
    /// Ignored when there is no attachment or a run is already active. The delegate returns null on
    /// success or an error message otherwise, and exceptions are sorted into cancelled, ErrorIa and
    /// everything else.
    /// </summary>
    private async Task EjecutarIa()
    {
        if (Archivo == null || _enCurso) return;
        _enCurso = true;
        _cerrarAlTerminar = false;
        _listoMientrasPregunta = false;
        _ejecutarBoton.IsEnabled = false;
        _progreso.Visibility = Visibility.Visible;
        Estado(Messages.BQi());
        // A fresh source for each run, so an earlier cancellation does not carry over.
        _cancelar = new CancellationTokenSource();
        bool acabado = false;
        try
        {
            var error = await _ejecutar(Archivo, _cancelar.Token);
            if (error == null)
            {
                acabado = true;
            }
            else
            {
                Estado(error, true);
            }
        }
        catch (OperationCanceledException)
        {
            Estado(Messages.BQJ());
        }
        catch (ErrorIa ex)
        {
            Estado(ex.Message, true);
        }
        catch (Exception ex)
        {
            Estado(Messages.BQj() + ex.Message, true);
        }
        finally
        {
            // _enCurso must be false before any DialogResult below, otherwise AlCerrar would
            // refuse the resulting close and ask again.
            _enCurso = false;
            _progreso.Visibility = Visibility.Collapsed;
            _ejecutarBoton.IsEnabled = Archivo != null;
        }
        if (acabado)
        {
            // While the box is open, the close is deferred: PreguntarCancelar reads
            // _listoMientrasPregunta after the box returns and closes with true.
            if (_preguntando) _listoMientrasPregunta = true;
            else DialogResult = true;
            return;
        }
        if (_cerrarAlTerminar)
        {
            DialogResult = false;
            return;
        }
        // Only failures, and cancellations that do not close the dialog, reach this point; the
        // balance is then refreshed, but only while the window is still loaded.
        if (IsLoaded) await ActualizarSaldo();
    }

    private void ElegirClick(object sender, RoutedEventArgs e)
    {
        ElegirArchivo();
    }

    /// <summary>
    /// While a task runs, the button asks for confirmation before cancelling instead of closing.
    /// </summary>
    private void CancelarClick(object sender, RoutedEventArgs e)
    {
        if (_enCurso)
        {
            PreguntarCancelar();
            return;
        }
        DialogResult = false;
    }

    private async void EjecutarClick(object sender, RoutedEventArgs e)
    {
        await EjecutarIa();
    }

    /// <summary>
    /// Reacts only to plain Ctrl+V; Ctrl+Shift+V and other combinations are ignored.
    /// </summary>
    private void AlPresionarTecla(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control) Pegar();
    }

    /// <summary>
    /// Only the first dropped path is used; drops without file data are ignored.
    /// </summary>
    private void AlSoltar(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] s && s.Length > 0) CargarRuta(s[0]);
    }

    private async void AlCargar(object sender, RoutedEventArgs e)
    {
        await ActualizarSaldo();
    }

    /// <summary>
    /// While a task runs, the close is refused and the question is posted to the dispatcher, so it
    /// opens after Closing returns. After a confirmed cancel, EjecutarIa performs the real close.
    /// </summary>
    private void AlCerrar(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (!_enCurso) return;
        e.Cancel = true;
        Dispatcher.BeginInvoke(new Action(PreguntarCancelar));
    }
}
