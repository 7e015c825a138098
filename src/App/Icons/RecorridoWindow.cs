/*
 * Shows the exported scene in one non-modal WPF window that embeds a WebView2 browser. A static
 * entry point creates the ExternalEvent and its updater once, then either reuses the open window
 * or builds a new one. Refresh clicks raise that event, and the updater's callback brings the new
 * scene or error back through the window's dispatcher. On load the window prepares writable
 * folders, maps the bundled viewer and the export folder to virtual hosts, and navigates. Scripts
 * go to the page only after navigation completes, and messages from the page update the status
 * line or save screenshots.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelteLor.Comun;
using static Resources;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace App.Icons
{
    // ---------------------------------------------------------------
    // Ventana del visor. Es UNA sola instancia: si el usuario vuelve a apretar el boton
    // con la ventana abierta, se le muestra la escena NUEVA sobre la misma ventana en
    // vez de abrir otra. La ventana es NO modal, asi que mientras dura se puede seguir
    // trabajando en Revit: el visor 3D corre en el propio webview.
    // ---------------------------------------------------------------
    internal sealed class RecorridoWindow : Window
    {
        /// <summary>
        /// These virtual host names serve the viewer files and the exported model folder; both
        /// mappings are created in InicializarAsync.
        /// </summary>
        private const string HostVisor = "meltelor.recorrido";
        private const string HostModelo = "meltelor.modelo";

        /// <summary>
        /// This static state is shared by every ShowWindow call: the live window, which is null
        /// once it closes, plus the updater and event, which are created once and kept after the
        /// window closes.
        /// </summary>
        private static RecorridoWindow? _actual;
        private static RecorridoUpdater? _actualizador;
        private static ExternalEvent? _evento;

        private readonly WebView2 _web = new();
        private readonly TextBlock _estado;
        private readonly Button _actualizar;
        private readonly Button _ajustar;
        /// <summary>
        /// Set by NavigationCompleted; until then, Ejecutar drops every script.
        /// </summary>
        private bool _listo;

        /// <summary>
        /// Punto de entrada estatico para mostrar la escena.
        /// Si ya hay una ventana viva, se reutiliza; si no, se abre una nueva sobre Revit.
        /// </summary>
        public static void ShowWindow(IntPtr owner, ExportResult escena, ElementId vistaId)
        {
            // ExternalEvent.Create needs a Revit API context, which the calling command provides.
            // Every later window reuses this same event.
            if (_evento == null)
            {
                _actualizador = new RecorridoUpdater();
                _evento = ExternalEvent.Create(_actualizador);
            }
            // Setting the fallback view before branching keeps refreshes aimed at the latest
            // command's view, for a reused window as well.
            _actualizador!.VistaId = vistaId;

            // Running the command again while the window is open goes through MostrarResultado.
            // That re-enables refresh, updates the legend and sends a script to the page, then the
            // window is restored and focused.
            if (_actual != null)
            {
                _actual.MostrarResultado(escena, null);
                if (_actual.WindowState == WindowState.Minimized) _actual.WindowState = WindowState.Normal;
                _actual.Activate();
                return;
            }

            _actual = new RecorridoWindow(owner);
            // The lambda reads the static _actual when it is called, so it does nothing once the
            // window has closed. BeginInvoke moves the work from Revit's thread to the window's
            // thread.
            _actualizador.AlTerminar = (res, err) => _actual?.Dispatcher.BeginInvoke(new Action(() => _actual?.MostrarResultado(res, err)));
            _actual.MostrarEscena(escena);
            _actual.Show();
        }


        // ---------------------------------------------------------------
        // Construccion de la ventana: barra superior con "Actualizar" / "Mostrar todo" y
        // la leyenda de estado, y el webview debajo.
        // ---------------------------------------------------------------
        private RecorridoWindow(IntPtr owner)
        {
            DialogHelper.ConfigureWindow(this, owner, Messages.Xm(), 1280, 800);
            // Se ve en la barra de tareas y se puede cambiar de tamaño.
            ShowInTaskbar = true;
            ResizeMode = ResizeMode.CanResize;

            DockPanel dp = new() { LastChildFill = true };
            DockPanel barra = new() { Margin = new Thickness(12, 8, 12, 8), LastChildFill = true };

            StackPanel botones = new() { Orientation = Orientation.Horizontal };
            _actualizar = DialogHelper.CreateButton(this, Messages.XN(), true);
            _actualizar.ToolTip = Messages.Xn();
            _actualizar.Margin = new Thickness(0, 0, 8, 0);
            _actualizar.Click += AlClickActualizar;
            _ajustar = DialogHelper.CreateButton(this, Messages.XO(), false);
            _ajustar.ToolTip = Messages.Xo();
            _ajustar.Click += AlClickAjustar;
            botones.Children.Add(_actualizar);
            botones.Children.Add(_ajustar);
            DockPanel.SetDock(botones, Dock.Left);
            barra.Children.Add(botones);

            _estado = DialogHelper.CreateBodyText(this, Messages.XP(), true, 12);
            _estado.VerticalAlignment = VerticalAlignment.Center;
            _estado.Margin = new Thickness(12, 0, 0, 0);
            barra.Children.Add(_estado);
            DockPanel.SetDock(barra, Dock.Top);
            dp.Children.Add(barra);

            // El fondo del webview es lo que se ve apenas carga, antes del clear color de la
            // escena: el MISMO carbon, para que no haya fogonazo blanco al abrir.
            _web.DefaultBackgroundColor = System.Drawing.Color.FromArgb(0xFF, 0x12, 0x14, 0x18);
            dp.Children.Add(_web);

            Content = dp;
            // WebView2 setup waits for Loaded so the control is part of a live visual tree before
            // its core is created.
            Loaded += AlCargar;
            Closed += AlCerrar;
        }


        private async Task InicializarAsync()
        {
            // El WebView2 exige una carpeta de datos de usuario escribible; la de por defecto
            // esta junto al ejecutable y puede ser de solo lectura. Se usa una carpeta en
            // LocalApplicationData, escribible para cualquier usuario.
            string dataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Messages.u(), Messages.Bfc());
            // Both folders are created up front, and CreateDirectory does nothing when they
            // already exist. The export folder has to exist before it is mapped as a virtual host.
            Directory.CreateDirectory(dataFolder);
            Directory.CreateDirectory(GeometryExporter.Carpeta);

            // El visor (html/js/css) viaja junto al .dll del complemento; si falta su pagina
            // de entrada, se avisa en la barra de estado y no se navega.
            string? dll = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string visor = Path.Combine(dll ?? Messages.bu(), Messages.BfD(), Messages.abD());

            if (!File.Exists(Path.Combine(visor, Messages.abd())))
            {
                MostrarEstado(Messages.Bfd() + visor + Messages.BfE(), true);
                return;
            }

            try
            {
                // The environment carrying the custom data folder must be passed on the control's
                // first EnsureCoreWebView2Async call, or it does not take effect.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, dataFolder, null);
                await _web.EnsureCoreWebView2Async(env);

                CoreWebView2 core = _web.CoreWebView2;
                core.Settings.AreDefaultContextMenusEnabled = false;    // "Recargar / Inspeccionar" de un motor embebido sobra
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.IsZoomControlEnabled = false;             // el zoom lo da la propia camara del visor

                // el visor y el modelo se sirven desde disco bajo hosts virtuales
                core.SetVirtualHostNameToFolderMapping(HostVisor, visor, CoreWebView2HostResourceAccessKind.Allow);
                core.SetVirtualHostNameToFolderMapping(HostModelo, GeometryExporter.Carpeta, CoreWebView2HostResourceAccessKind.Allow);

                core.WebMessageReceived += AlRecibirMensaje;
                // New-window requests are marked handled, so pop-ups and links never open outside
                // the embedded viewer.
                core.NewWindowRequested += (_, e) => e.Handled = true;
                // Any completed navigation, successful or not, marks the page as ready to receive
                // scripts.
                core.NavigationCompleted += (_, __) => _listo = true;

                core.Navigate(Messages.Bff());
            }
            catch (WebView2RuntimeNotFoundException)
            {
                // Sin Edge/WebView2 Runtime no hay motor 3D que pintar: se le avisa, no se falla en silencio
                MostrarEstado(Messages.BfG(), true);
            }
            catch (Exception ex)
            {
                MostrarEstado(Messages.Bfg() + ex.Message, true);
            }
        }

        // ---------------------------------------------------------------
        // Mensajes del visor (JS -> C#): avisos para la barra de estado y capturas.
        // ---------------------------------------------------------------
        private void AlRecibirMensaje(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Malformed JSON, non-string properties, bad base64 and file-system errors all end in
            // the catch below and are ignored.
            try
            {
                using JsonDocument doc = JsonDocument.Parse(e.WebMessageAsJson);
                JsonElement raiz = doc.RootElement;
                if (raiz.ValueKind != JsonValueKind.Object) return;

                // GetString throws when the property is not a JSON string, which also leads to the
                // catch.
                string t = raiz.TryGetProperty(Messages.Xp(), out JsonElement tj) ? (tj.GetString() ?? Messages.bu()) : Messages.bu();

                if (t == Messages.XQ() && raiz.TryGetProperty(Messages.Xq(), out JsonElement txt))
                    MostrarEstado(Messages.XR() + txt.GetString(), true);

                // Captura a archivo: el visor manda el PNG en base64 y se escribe en una
                // carpeta bajo Documentos del usuario.
                if (t == Messages.Xr() && raiz.TryGetProperty(Messages.XS(), out JsonElement pngj) &&
                    pngj.GetString() is { } png)
                {
                    string carpeta = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                        Messages.u(), Messages.Xs());
                    Directory.CreateDirectory(carpeta);
                    // The file name is built by formatting the current time with a pattern, under
                    // a folder in the user's Documents.
                    string archivo = Path.Combine(carpeta, string.Format(Messages.XT(), DateTime.Now));
                    File.WriteAllBytes(archivo, Convert.FromBase64String(png));
                    MostrarEstado(Messages.Xt() + archivo, false);
                    // Serializing the text produces a quoted, escaped JavaScript string literal,
                    // so quotes or backslashes inside it cannot break the script.
                    Ejecutar(Messages.XU() + JsonSerializer.Serialize(Messages.Xu()) + Messages.Sc());
                }
            }
            catch
            {
                /* mensaje mal formado desde el visor: se ignora */
            }
        }

        private void Ejecutar(string script)
        {
            // Calls made before navigation completes, or after the control loses its core, are
            // dropped. The returned task is not awaited, so script errors are not observed here.
            if (!_listo || _web.CoreWebView2 == null) return;
            try { _web.CoreWebView2.ExecuteScriptAsync(script); }
            catch { /* la pagina puede estar desarmando: nada que hacer */ }
        }


        // ---------------------------------------------------------------
        // Reextraer la vista desde la propia ventana, sin cerrarla. El boton queda
        // deshabilitado hasta que llega el resultado o el evento se rechaza, asi que no
        // se pueden apilar solicitudes pesadas sobre la misma vista.
        // ---------------------------------------------------------------
        private void Actualizar()
        {
            // _evento is set by ShowWindow, which is the only way this window gets created.
            if (_evento == null) return;
            _actualizar.IsEnabled = false;
            MostrarEstado(Messages.XV(), false);

            // Raise only queues the request; the export runs later in Execute, and
            // MostrarResultado re-enables the button when it finishes. A rejected request is
            // undone right away here.
            if (_evento.Raise() != ExternalEventRequest.Accepted)
            {
                _actualizar.IsEnabled = true;
                MostrarEstado(Messages.Xv(), true);
            }
        }


        /// <summary>Recibe el resultado de una extraccion: la escena nueva o el error.</summary>
        private void MostrarResultado(ExportResult? escena, string? error)
        {
            _actualizar.IsEnabled = true;
            // A null scene means the extraction failed, and a default text stands in when no error
            // message arrived.
            if (escena == null)
            {
                MostrarEstado(Messages.XW() + (error ?? Messages.Xw()), true);
                return;
            }
            MostrarEscena(escena);
            // This fixed script is sent only after a refresh or a repeated command, not when the
            // window first opens.
            Ejecutar(Messages.XX());
        }

        private void MostrarEscena(ExportResult escena)
        {
            // Leyenda: triangulos, materiales, segundos de extraccion y hora; si la escena
            // se recorto, se indica el tope.
            string res = escena.Triangulos.ToString(Messages.Xx()) + Messages.XY() + escena.Materiales + Messages.Xy() +
                         escena.Segundos.ToString(Messages.XZ()) + Messages.Xz() + DateTime.Now.ToString(Messages.xA());
            // A trimmed scene is shown with the error brush so the cap stands out.
            if (escena.Recortado)
                res += Messages.xa() + 2500000.ToString(Messages.Xx()) + Messages.xB();
            MostrarEstado(res, escena.Recortado);
        }

        private void MostrarEstado(string texto, bool error = false)
        {
            _estado.Text = texto;
            // Formulario.FindBrush looks up the brush by key, using one key for errors and another
            // for normal text.
            _estado.Foreground = Formulario.FindBrush(this, error ? Messages.Ry() : Messages.xb());
        }

        private void AlClickActualizar(object sender, RoutedEventArgs e)
        {
            Actualizar();
        }

        private void AlClickAjustar(object sender, RoutedEventArgs e)
        {
            Ejecutar(Messages.xC());
        }

        private async void AlCargar(object sender, RoutedEventArgs e)
        {
            await InicializarAsync();
        }

        private void AlCerrar(object sender, EventArgs e)
        {
            // Detaching the callback and clearing _actual lets a refresh still in flight finish
            // with no effect. The next ShowWindow then builds a fresh window, while the event and
            // updater stay for reuse.
            if (_actualizador != null)
                _actualizador.AlTerminar = null;
            _actual = null;
            try { _web.Dispose(); }
            catch { }
        }
    }
}
