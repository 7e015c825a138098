/*
 * A WPF dialog hosts a web map in WebView2 and talks to the map page through JSON web messages.
 * The page reports ready, search and rectangle events, and the window answers with a centre point
 * and search results. A drawn rectangle plus the chosen spacing are checked against a 10000-point
 * limit, which decides whether Create is enabled. Create downloads the elevation mesh with
 * cancellation and progress, then copies the mesh and the selected type, level, position and
 * elevation options into read-only result properties before closing with DialogResult true. While
 * a download runs, _descarga is set, and the Cancel button and window closing cancel it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Autodesk.Revit.DB;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using MelteLor.Comun;
using MelteLor.Topografia;
using Messages = Resources.Messages;
using Wpf = System.Windows.Controls;

namespace App.Icons
{
    /// <summary>
    /// Topografía: pick an area on a web map hosted in WebView2 and download
    /// its elevation mesh to create a toposolid.
    ///
    /// Left: the embedded map. Right: the options panel and the action buttons.
    /// </summary>
    internal sealed class TerrainImportWindow : Window
    {
        /// <summary>
        /// Grid spacings in metres, shown with the metres suffix; the spacing combo's index selects
        /// from this array, and it starts at index 1, which is 10 m.
        /// </summary>
        private static readonly double[] Pasos = { 5, 10, 20, 30 };
        /// <summary>
        /// One static client is shared by every instance of the window; its 20-second timeout
        /// applies to each place search.
        /// </summary>
        private static readonly HttpClient Http = CrearHttp();
        /// <summary>
        /// Static, so the search throttle in LocalizarAsync spans all dialog instances, not just
        /// this one.
        /// </summary>
        private static DateTime _ultimaBusqueda = DateTime.MinValue;

        private readonly WebView2 _web = new WebView2();
        private readonly Document _doc;
        private readonly IList<ToposolidType> _tipos;
        private readonly IList<Level> _niveles;

        /// <summary>
        /// Null until the page reports a rectangle larger than 1 m on both sides; ActualizarResumen
        /// and CrearAsync do nothing useful without it.
        /// </summary>
        private Rectangulo? _rect;
        /// <summary>
        /// Non-null only while a download runs; it also serves as the busy flag that switches the
        /// Cancel button from closing the dialog to cancelling the download.
        /// </summary>
        private CancellationTokenSource? _descarga;

        private readonly TextBlock _area;
        private readonly TextBlock _puntos;
        private readonly TextBlock _estado;
        private readonly TextBlock _notaCompartidas;
        private readonly ComboBox _paso;
        private readonly ComboBox _tipo;
        private readonly ComboBox _nivel;
        private readonly ComboBox _ubicacion;
        private readonly ComboBox _cota;
        private readonly CheckBox _guardarUbicacion;
        private readonly Button _crear;
        private readonly Button _cancelar;

        public TerrainImportWindow(Document doc, IntPtr owner)
        {
            _doc = doc;
            _tipos = TopoBuilder.Tipos(doc);
            _niveles = TopoBuilder.Niveles(doc);

            DialogHelper.ConfigureWindow(this, owner, Messages.TerrainTitle(), 1220, 780);

            var raiz = new Wpf.Grid();
            raiz.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            raiz.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330) });
            Content = raiz;

            var mapa = new Border
            {
                BorderBrush = Formulario.FindBrush(this, Messages.BorderBrushKey()),
                BorderThickness = new Thickness(0, 0, 1, 0),
                Child = _web,
            };
            raiz.Children.Add(mapa);

            var panel = new DockPanel { Margin = new Thickness(18, 16, 18, 14) };
            Wpf.Grid.SetColumn(panel, 1);
            raiz.Children.Add(panel);

            var acciones = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0),
            };
            DockPanel.SetDock(acciones, Dock.Bottom);
            _cancelar = DialogHelper.CreateButton(this, Messages.Cancel(), false);
            _crear = DialogHelper.CreateButton(this, Messages.CreateTerrain(), true);
            // Stays disabled until ActualizarResumen sees a valid rectangle within the point
            // limit.
            _crear.IsEnabled = false;
            acciones.Children.Add(_cancelar);
            acciones.Children.Add(_crear);
            panel.Children.Add(acciones);

            // The status line and the button row are docked to the bottom before the scroll viewer
            // is added, because a DockPanel's last child fills the remaining space.
            _estado = DialogHelper.CreateBodyText(this, Messages.Empty(), true, 12);
            DockPanel.SetDock(_estado, Dock.Bottom);
            panel.Children.Add(_estado);

            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            };
            panel.Children.Add(scroll);

            var stack = new StackPanel { };
            scroll.Content = stack;

            stack.Children.Add(DialogHelper.CreateHeading(this, Messages.TerrainTitle()));
            stack.Children.Add(DialogHelper.CreateBodyText(this, Messages.SearchHint(), true, 12));

            stack.Children.Add(DialogHelper.CreateSubheading(this, Messages.MapAreaHeading()));
            _area = DialogHelper.CreateBodyText(this, Messages.DrawRectangleHint(), true, 12);
            stack.Children.Add(_area);

            stack.Children.Add(DialogHelper.CreateSubheading(this, Messages.PrecisionHeading()));
            _paso = DialogHelper.CreateComboBox(Pasos.Select(p => p.ToString(Messages.NumberFormat(), CultureInfo.InvariantCulture) + Messages.MetersSuffix()), 1);
            stack.Children.Add(_paso);
            _puntos = DialogHelper.CreateBodyText(this, Messages.Empty(), true, 11);
            stack.Children.Add(_puntos);

            stack.Children.Add(DialogHelper.CreateSubheading(this, Messages.MaterialHeading()));
            _tipo = DialogHelper.CreateComboBox(_tipos.Select(DialogHelper.NameOf), 0);
            stack.Children.Add(_tipo);

            stack.Children.Add(DialogHelper.CreateSubheading(this, Messages.LevelHeading()));
            // The default level is the one whose project elevation is within 1e-6 of zero.
            _nivel = DialogHelper.CreateComboBox(
                _niveles.Select(n => n.Name),
                DialogHelper.IndexOf(_niveles, n => Math.Abs(n.ProjectElevation) < 1e-6));
            stack.Children.Add(_nivel);

            stack.Children.Add(DialogHelper.CreateSubheading(this, Messages.PositionHeading()));
            // The selected index is later cast straight to ModoUbicacion, and index 2 is the
            // option ActualizarAvisoCompartidas treats as shared coordinates, so the order of
            // these texts must match that enum.
            _ubicacion = DialogHelper.CreateComboBox(DialogHelper.TextosUbicacionMapa, 0);
            stack.Children.Add(_ubicacion);
            _notaCompartidas = DialogHelper.CreateBodyText(this, Messages.Empty(), true, 11);
            stack.Children.Add(_notaCompartidas);

            stack.Children.Add(DialogHelper.CreateSubheading(this, Messages.ElevationHeading()));
            // The same index-to-enum cast applies here, to ModoCota.
            _cota = DialogHelper.CreateComboBox(DialogHelper.TextosCota, 0);
            stack.Children.Add(_cota);
            _guardarUbicacion = new CheckBox
            {
                Margin = new Thickness(0, 10, 0, 0),
                Foreground = Formulario.FindBrush(this, Messages.TextBrushKey()),
                Content = new TextBlock { Text = Messages.RememberSiteLocation(), TextWrapping = TextWrapping.Wrap },
            };
            stack.Children.Add(_guardarUbicacion);
            stack.Children.Add(DialogHelper.CreateNoteBox(this, Messages.TerrainNote()));

            stack.Children.Add(DialogHelper.CreateBodyText(this, Messages.EngineInfo(), true, 10.5));

            // With no toposolid types, Create can never be enabled, because ActualizarResumen also
            // requires at least one type.
            if (_tipos.Count == 0)
            {
                Estado(Messages.NoToposolidTypes(), true);
            }

            _paso.SelectionChanged += delegate { ActualizarResumen(); };
            _ubicacion.SelectionChanged += delegate { ActualizarAvisoCompartidas(); };
            _crear.Click += async delegate { await CrearAsync(); };
            // Cancel has two roles: during a download it only cancels, and CrearAsync's finally
            // restores the button; otherwise it closes the dialog with a false result.
            _cancelar.Click += delegate { if (_descarga != null) _descarga.Cancel(); else DialogResult = false; };
            // Closing the window mid-download cancels it, so the pending CrearAsync ends through
            // its cancellation branch.
            Closing += delegate { if (_descarga != null) _descarga.Cancel(); };
            // The map is started only once the window has loaded.
            Loaded += async delegate { await InicializarMapaAsync(); };
            // Called once here so the position note matches the initial selection before the user
            // changes anything.
            ActualizarAvisoCompartidas();
        }

        private static HttpClient CrearHttp()
        {
            var cliente = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            cliente.DefaultRequestHeaders.UserAgent.ParseAdd(Messages.UserAgent());
            cliente.DefaultRequestHeaders.AcceptLanguage.ParseAdd(Messages.AcceptLanguage());
            return cliente;
        }

        private async Task InicializarMapaAsync()
        {
            try
            {
                // The WebView2 user data folder and the folder served to the page both sit under
                // the user's local application data; the key file is rewritten on every start.
                var carpeta = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    Messages.AppFolder(), Messages.WebViewFolder());
                var datos = System.IO.Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), Messages.AppFolder(), Messages.MapFolder());
                System.IO.Directory.CreateDirectory(carpeta);
                System.IO.Directory.CreateDirectory(datos);
                System.IO.File.WriteAllText(System.IO.Path.Combine(datos, Messages.KeyFileName()), Messages.MapKeyScript());

                // A null browser folder means the installed WebView2 runtime is used, with the
                // user data folder created above.
                var entorno = await CoreWebView2Environment.CreateAsync(null, carpeta);
                await _web.EnsureCoreWebView2Async(entorno);
                var core = _web.CoreWebView2;
                core.Settings.UserAgent += Messages.UserAgentSuffix();
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                // Maps the virtual host name onto the data folder, so the page can load the key
                // file written above.
                core.SetVirtualHostNameToFolderMapping(Messages.VirtualHost(), datos,
                    CoreWebView2HostResourceAccessKind.Allow);
                // Handlers are attached before Navigate, so the page's ready message cannot arrive
                // unhandled.
                core.WebMessageReceived += RecibirMensaje;
                core.NewWindowRequested += (s, ev) => ev.Handled = true; // no popups from the map
                core.Navigate(Messages.MapUrl());
            }
            catch (WebView2RuntimeNotFoundException)
            {
                Estado(Messages.WebViewUnavailable(), true);
            }
            catch (Exception ex)
            {
                Estado(Messages.MapStartError() + ex.Message, true);
            }
        }

        /// <summary>Messages from the page: ready / search / rectangle.</summary>
        private void RecibirMensaje(object? sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            try
            {
                // Every message is expected to be a JSON object; a missing type key yields an
                // empty type, which matches no branch and is ignored.
                using var doc = JsonDocument.Parse(args.WebMessageAsJson);
                var raiz = doc.RootElement;
                var tipo = raiz.TryGetProperty(Messages.TypeKey(), out var t) ? t.GetString() ?? Messages.Empty() : Messages.Empty();

                if (tipo == Messages.ReadyMessage())
                {
                    EnviarCentro();
                }
                else if (tipo == Messages.SearchMessage())
                {
                    // Fired without awaiting; LocalizarAsync catches its own request and parse
                    // errors and reports them in the status line.
                    _ = LocalizarAsync(raiz.GetProperty(Messages.TextKey()).GetString() ?? Messages.Empty());
                }
                else if (tipo == Messages.RectMessage())
                {
                    var rect = Rectangulo.Desde(
                        raiz.GetProperty(Messages.RectKey1()).GetDouble(), raiz.GetProperty(Messages.RectKey2()).GetDouble(),
                        raiz.GetProperty(Messages.RectKey3()).GetDouble(), raiz.GetProperty(Messages.RectKey4()).GetDouble());
                    // A rectangle that is invalid or 1 m or less on either side, for example one
                    // from a click without dragging, clears the selection and disables Create
                    // again.
                    _rect = rect.EsValido && rect.AnchoMetros > 1 && rect.AltoMetros > 1 ? rect : (Rectangulo?)null;
                    ActualizarResumen();
                }
            }
            catch (Exception ex)
            {
                Estado(Messages.MapMessageError() + ex.Message, true);
            }
        }

        /// <summary>
        /// Center the map on the project's site location, or on a fixed
        /// overview when the site looks unset.
        /// </summary>
        private void EnviarCentro()
        {
            try
            {
                var sitio = _doc.SiteLocation;
                // The site location is stored in radians; multiplying by 180/π converts it to
                // degrees, so π/4 becomes 45.
                var lat = sitio.Latitude * 180.0 / Math.PI;
                var lon = sitio.Longitude * 180.0 / Math.PI;

                bool porDefecto = Math.Abs(lat) < 1e-6 && Math.Abs(lon) < 1e-6;

                // A site at exactly 0,0, or within 0.3 degrees of a fixed point, is treated as
                // unset and gets the fixed overview at zoom 12; any other site is centred at zoom
                // 15.
                if (porDefecto || (Math.Abs(lat - 40.42) < 0.3 && Math.Abs(lon - (-3.7)) < 0.3))
                {
                    // Generic site → fixed overview.
                    EnviarWebMessage(new
                    {
                        tipo = Messages.CenterMessage(), lat = -12.046, lon = -77.043, zoom = 12,
                    });
                    return;
                }
                EnviarWebMessage(new { tipo = Messages.CenterMessage(), lat, lon, zoom = 15 });
            }
            catch
            {
            }
        }

        /// <summary>Search the typed place and drop pins for every match.</summary>
        private async Task LocalizarAsync(string texto)
        {
            texto = texto.Trim();
            // Text shorter than three characters after trimming sends no request.
            if (texto.Length < 3)
                return;

            // At most about one request per second.
            var espera = TimeSpan.FromSeconds(1.1) - (DateTime.UtcNow - _ultimaBusqueda);
            if (espera > TimeSpan.Zero)
                await Task.Delay(espera);
            _ultimaBusqueda = DateTime.UtcNow;

            try
            {
                Estado(Messages.SearchingPrefix() + texto + Messages.SearchingSuffix(), false);

                var url = Messages.SearchUrl() + Uri.EscapeDataString(texto);
                var cuerpo = await Http.GetStringAsync(url);
                using var doc = JsonDocument.Parse(cuerpo);

                var lista = new List<object>();
                // The response must be a JSON array whose latitude, longitude and bounding-box
                // values are strings, parsed with the invariant culture; any parse failure drops
                // the whole search into the catch.
                foreach (var e in doc.RootElement.EnumerateArray())
                {
                    var lat = double.Parse(e.GetProperty(Messages.LatKey()).GetString()!, CultureInfo.InvariantCulture);
                    var lon = double.Parse(e.GetProperty(Messages.LonKey()).GetString()!, CultureInfo.InvariantCulture);

                    double[]? vista = null;
                    // The bounding box is passed on only when it has exactly four values;
                    // otherwise caja is null.
                    if (e.TryGetProperty(Messages.BoundingBoxKey(), out var bb) && bb.GetArrayLength() == 4)
                    {
                        vista = bb.EnumerateArray()
                            .Select(v => double.Parse(v.GetString()!, CultureInfo.InvariantCulture))
                            .ToArray();
                    }

                    lista.Add(new
                    {
                        nombre = e.GetProperty(Messages.DisplayNameKey()).GetString(),
                        lat, lon, caja = vista,
                    });
                }

                EnviarWebMessage(new { tipo = Messages.ResultsMessage(), items = lista });
                // An empty result list shows the no-results text; otherwise the status is cleared.
                Estado(lista.Count == 0 ? Messages.NoResults() : Messages.Empty(), false);
            }
            catch (Exception ex)
            {
                Estado(Messages.SearchUnavailablePrefix() + ex.Message + Messages.SearchUnavailableSuffix(), true);
            }
        }

        private void EnviarWebMessage(object mensaje)
        {
            try
            {
                // Before the WebView2 core exists, the null-conditional call sends nothing.
                _web.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(mensaje));
            }
            catch
            {
            }
        }

        /// <summary>
        /// With no selection (index -1), this falls back to index 0, which is 5 m.
        /// </summary>
        private double PasoElegido => Pasos[Math.Max(0, _paso.SelectedIndex)];

        /// <summary>Area and point estimate for the chosen spacing; guards the point limit.</summary>
        private void ActualizarResumen()
        {
            if (_rect is not Rectangulo r)
            {
                _area.Text = Messages.DrawRectangleHint();
                _puntos.Text = Messages.Empty();
                _crear.IsEnabled = false;
                return;
            }

            int puntos = Terrarium.PuntosEstimados(r, PasoElegido);
            var utm = Utm.DesdeLatLon(r.LatitudCentro, r.LongitudCentro);

            // Width times height divided by 1e4 gives hectares; for example, 200 m by 150 m gives
            // 30000 m², which is 3 ha.
            _area.Text = string.Format(CultureInfo.CurrentCulture, Messages.AreaFormat(),
                DialogHelper.FormatDistance(r.AnchoMetros), DialogHelper.FormatDistance(r.AltoMetros),
                r.AnchoMetros * r.AltoMetros / 1e4,
                r.LatitudCentro, r.LongitudCentro, utm.ZonaTexto, utm.Este, utm.Norte);

            // For example, an estimate of 12000 points shows the too-many text in the error brush
            // and keeps Create disabled until a larger spacing or a smaller rectangle brings it to
            // 10000 or fewer.
            bool demasiados = puntos > 10000;
            _puntos.Text = demasiados
                ? string.Format(Messages.TooManyPointsFormat(), puntos, 10000)
                : string.Format(Messages.PointsFormat(), puntos);
            _puntos.Foreground = Formulario.FindBrush(this, demasiados ? Messages.ErrorBrushKey() : Messages.SecondaryBrushKey());
            // Create also requires at least one type and one level, because CrearAsync indexes
            // both lists.
            _crear.IsEnabled = !demasiados && _tipos.Count > 0 && _niveles.Count > 0;
        }

        /// <summary>
        /// Explains how the chosen position option places the terrain, and warns
        /// when shared coordinates are requested but the model has none.
        /// </summary>
        private void ActualizarAvisoCompartidas()
        {
            bool usar = _ubicacion.SelectedIndex == 2;
            bool hay = UbicacionTerreno.TieneCoordenadasCompartidas(_doc);
            // The error brush is used only when shared coordinates are selected and the model has
            // none; the other options show the own-group note.
            _notaCompartidas.Text = usar
                ? (hay
                    ? Messages.SharedCoordinatesNote()
                    : Messages.NoSharedCoordinatesNote())
                : Messages.OwnGroupNote();
            _notaCompartidas.Foreground = Formulario.FindBrush(this, usar && !hay ? Messages.ErrorBrushKey() : Messages.SecondaryBrushKey());
        }

        private void Estado(string texto, bool error = false)
        {
            _estado.Text = texto;
            _estado.Foreground = Formulario.FindBrush(this, error ? Messages.ErrorBrushKey() : Messages.SecondaryBrushKey());
        }

        private async Task CrearAsync()
        {
            // Does nothing without a rectangle or while a download already runs, so repeated
            // clicks cannot start a second download.
            if (_rect is not Rectangulo r || _descarga != null)
                return;
            if (_tipo.SelectedIndex < 0 || _nivel.SelectedIndex < 0)
            {
                Estado(Messages.PickTypeAndLevel(), true);
                return;
            }

            // The token source is set before the awaited call, so the Cancel button and Closing
            // can reach it for the whole download.
            _descarga = new CancellationTokenSource();
            _crear.IsEnabled = false;
            _cancelar.Content = Messages.CancelDownload();

            // Progress<T> is created on the UI thread, so each progress text is posted back there
            // before it updates the status line.
            var progreso = new Progress<string>(t => Estado(t));
            try
            {
                var malla = await new DescargaTerrarium().MallaAsync(r, PasoElegido, progreso, _descarga.Token);

                // All results are stored before DialogResult is set, because setting it to true
                // closes the dialog and the caller reads these properties afterwards.
                Malla = malla;
                Tipo = _tipos[_tipo.SelectedIndex];
                Nivel = _niveles[_nivel.SelectedIndex];
                Ubicacion = (ModoUbicacion)_ubicacion.SelectedIndex;
                Cota = (ModoCota)_cota.SelectedIndex;
                GuardarUbicacion = _guardarUbicacion.IsChecked == true;
                DialogResult = true;
            }
            catch (OperationCanceledException)
            {
                Estado(Messages.Cancelled());
            }
            catch (Exception ex)
            {
                Estado(ex.Message, true);
            }
            finally
            {
                // The busy flag is always cleared. The button label and the Create state are
                // restored only when the window is still open and was not accepted, and
                // ActualizarResumen re-applies the point-limit check.
                _descarga?.Dispose();
                _descarga = null;
                if (IsLoaded && DialogResult != true)
                {
                    _cancelar.Content = Messages.Cancel();
                    ActualizarResumen();
                }
            }
        }

        // Results of the dialog.
        public MallaElevacion? Malla { get; private set; }
        /// <summary>
        /// These stay null or at their default unless a download completes.
        /// </summary>
        public ToposolidType? Tipo { get; private set; }
        public Level? Nivel { get; private set; }
        public ModoUbicacion Ubicacion { get; private set; }
        public ModoCota Cota { get; private set; }
        public bool GuardarUbicacion { get; private set; }
    }
}
