/*
 * Runs a modal WPF window that takes the user through three steps: attach a datasheet with an
 * optional photo, review a cost estimate and set the category and name, then generate while stage
 * marks and a footer report progress. The caller supplies the real work through the Cotizar,
 * Generar and VistaPdf delegates, and reports progress back through SetStageState,
 * SetFamiliaPreview and ShowSummary. A single private phase field drives the dialog: each handler
 * changes it and then calls Sincronizar, which rebuilds visibility, enabled state and labels from
 * that phase together with Ficha, Foto and Cot. Attaching a datasheet or changing the photo
 * restarts the estimate. The one main button retries the estimate, starts generation or closes the
 * dialog, depending on the phase. The credit balance is fetched on load, after each generation and
 * after the summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Geometry;
using MelteLor.Ia.Familias;
using MelteLor.Ia.Nube;

namespace Quoting
{
    /// <summary>
    /// Cotizar must be assigned before a datasheet is attached, and Generar before the user
    /// confirms. While either is null, EstimarCosto or GenerarFamilia returns without changing
    /// anything.
    /// </summary>
    internal sealed class QuoteDialog : DialogBase
    {
        #region Ficha técnica

        /// <summary>
        /// Only AdjuntarFicha assigns this, and nothing sets it back to null, so once a datasheet
        /// is attached the dialog never returns to the SinFicha phase.
        /// </summary>
        private MelteLor.Ia.Nube.Adjunto _ficha;

        public MelteLor.Ia.Nube.Adjunto Ficha
        {
            get => _ficha;
            private set => _ficha = value;
        }

        /// <summary>
        /// Optional photo. ElegirFoto clears it and PonerFoto sets it, and either change starts a
        /// new estimate when a datasheet is present and no work is running.
        /// </summary>
        private MelteLor.Ia.Nube.Adjunto _fotoAdjunta;
        public MelteLor.Ia.Nube.Adjunto Foto
        {
            get => _fotoAdjunta;
            private set => _fotoAdjunta = value;
        }

        private RecipeResult _cot;
        /// <summary>Lo que devolvió <see cref="Cotizar"/>; null hasta que esa estimación corrió.</summary>
        public RecipeResult Cot
        {
            get => _cot;
            private set => _cot = value;
        }

        #endregion

        #region Construcción

        /// <summary>
        /// Called with the token of a fresh CancellationTokenSource, which closing the window
        /// cancels. Its result fills in the product text, the category, the suggested name and the
        /// cost labels.
        /// </summary>
        public Func<CancellationToken, Task<RecipeResult>> Cotizar { get; set; }

        /// <summary>
        /// Receives the current Cot. If it finishes without ShowSummary having moved the phase to
        /// Lista, the dialog goes back to Cotizada so the user can confirm again.
        /// </summary>
        public Func<RecipeResult, CancellationToken, Task> Generar { get; set; }

        /// <summary>
        /// Used only by RasterizarPdf. If it is null or throws, the datasheet has no preview and
        /// MostrarVista names the PDF in the empty-view text.
        /// </summary>
        public Func<byte[], System.Windows.Media.Imaging.BitmapSource> VistaPdf { get; set; }

        /// <summary>Lo que el usuario eligió del catálogo; el que llama debe obedecerlo.</summary>
        public string Categoria => (_categoria.SelectedItem as string) ?? Cot?.Categoria ?? "Modelo genérico";
        /// <summary>
        /// Trimmed, and may be empty. Every successful estimate overwrites it with NombreSugerido,
        /// which replaces anything the user typed earlier.
        /// </summary>
        public string Nombre => (_nombre.Text ?? "").Trim();

        /// <summary>
        /// The flow runs SinFicha, then Cotizando, then Cotizada or ErrorCotizacion. From Cotizada
        /// it runs Generando, then Lista or back to Cotizada. The buttons and chips are derived
        /// from this value in Sincronizar.
        /// </summary>
        private enum QuotePhase
        {
            SinFicha = 0,
            Cotizando = 1,
            ErrorCotizacion = 2,
            Cotizada = 3,
            Generando = 4,
            Lista = 5,
        }

        /// <summary>
        /// Starts as SinFicha, its default value of zero.
        /// </summary>
        private QuotePhase _fase;
        /// <summary>
        /// A new source is created for each estimate or generation. The Closing handler cancels
        /// only the most recent one.
        /// </summary>
        private CancellationTokenSource _cts;

        /// <summary>
        /// One chip per entry in Pasos. They are created by Chip(int, string) and restyled by
        /// Chip(Border, StageState) on every Sincronizar.
        /// </summary>
        private readonly Border[] _chips = new Border[3];

        static readonly string[] Pasos = { "Ficha técnica", "Revisar", "Familia" };
        /// <summary>
        /// Holds the mark and title of each generator stage, with indexes matching Etapas.
        /// GenerarFamilia's error path scans the marks for "▶" to find which stage was running.
        /// </summary>
        private readonly (TextBlock marca, TextBlock titulo)[] _etapas = new (TextBlock, TextBlock)[4];
        /// <summary>Las cuatro etapas del generador, en el orden que avanzan.</summary>
        static readonly string[] Etapas = { "Preparar imágenes", "Plano técnico", "Modelo 3D", "Textura y familia" };
        private readonly Image _vista = new Image { Stretch = System.Windows.Media.Stretch.Uniform, Margin = new Thickness(18) };
        private readonly TextBlock _saldo;
        private readonly ScrollViewer _scroll;
        /// <summary>
        /// _t2 holds the second block (the estimate) and _t3 the third (generation). Sincronizar
        /// shows them once Ficha and Cot, respectively, are set.
        /// </summary>
        private readonly FrameworkElement _t2, _t3;
        private readonly StackPanel _etapasCaja, _avisos;
        private readonly TextBlock _pista3;
        private readonly TextBlock _zonaTitulo, _zonaNombre;
        private readonly TextBlock _fotoTexto, _cotEstado, _producto, _nivel, _motivo, _resumen;
        private readonly Button _elegir, _foto;
        private readonly ProgressBar _cotProgreso;
        private readonly StackPanel _cotDatos;
        private readonly Grid _zona;
        private readonly Border _resumenCaja;
        /// <summary>
        /// Colour of the footer dot: Verde when idle or done, Ambar while estimating or generating,
        /// Rojo for errors. Verde and Rojo also mark finished and failed stages.
        /// </summary>
        static readonly System.Windows.Media.Color Verde = System.Windows.Media.Color.FromRgb(0x2E, 0x9E, 0x5B);
        static readonly System.Windows.Media.Color Ambar = System.Windows.Media.Color.FromRgb(0xE0, 0x9A, 0x1F);
        static readonly System.Windows.Media.Color Rojo = System.Windows.Media.Color.FromRgb(0xD6, 0x45, 0x45);
        private readonly ComboBox _categoria;
        private readonly TextBox _nombre;
        private readonly TextBlock _vistaVacia;
        private readonly RadioButton _verFicha, _verFamilia;
        private BitmapSource _imgFicha, _imgFamilia;
        private readonly Ellipse _punto;
        private readonly TextBlock _estado;
        private readonly Button _principal;
        public Window DialogWindow { get; }

        /// <summary>
        /// Builds the whole tree in code. The first entry of categorias is preselected, and
        /// propietario becomes the owner of the window.
        /// </summary>
        public QuoteDialog(IntPtr propietario, IReadOnlyList<string> categorias)
        {
            DialogWindow = ControlFactory.CreateOwnedWindow("Familia desde ficha técnica", 1060, 690, propietario);
            // Required for the Drop handler registered at the end of the constructor to receive
            // files.
            DialogWindow.AllowDrop = true;

            // Three rows: the header, the two-column body, and the footer with the main button.
            var raiz = new Grid();
            raiz.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            raiz.RowDefinitions.Add(new RowDefinition());
            raiz.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            DialogWindow.Content = raiz;

            #region Barra superior: saldo y etapas

            var (cabecera, caja, pasos) = ControlFactory.CreateHeaderRow(DialogWindow, "Familia desde ficha técnica", "el generador: un boceto se convierte en una familia");
            // The placeholder stays until RefrescarSaldo runs from the Loaded handler.
            _saldo = ControlFactory.AddLabeledValue(DialogWindow, caja, "Créditos", null); _saldo.Text = "…";
            // Chips are numbered 1 to 3 and labelled from Pasos.
            for (int i = 0; i < 3; i++) { _chips[i] = Chip(i + 1, Pasos[i]); pasos.Children.Add(_chips[i]); }
            raiz.Children.Add(cabecera);
            #endregion

            #region Izquierda: los tres pasos

            var izq = new Grid();
            // Left steps column, fixed at 420 px with a 360 px minimum, then a 1 px separator,
            // then the preview taking the remaining width.
            izq.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(420), MinWidth = 360 });
            izq.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
            izq.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetRow(izq, 1);
            raiz.Children.Add(izq);

            var panel = new StackPanel { Margin = new Thickness(14, 12, 14, 12) };
            _scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panel };
            izq.Children.Add(new Border { Background = ControlFactory.ThemeBrush(DialogWindow, "PanelFondo"), Child = _scroll });

            var separador = new Border { Background = ControlFactory.ThemeBrush(DialogWindow, "Borde") };
            Grid.SetColumn(separador, 1);
            izq.Children.Add(separador);
            #region Primer paso: la ficha técnica, paso 1/3

            var (t2, _, body2) = ControlFactory.CreateCheckBlock(DialogWindow, "Añadir el documento técnico",
                "paso 1 de 3 · PDF, Word o imagen del producto, no todos", null, null);

            // Drop zone. A click anywhere on it opens the datasheet picker; it is 118 px high
            // until a datasheet is attached and 100 px after.
            var zona = new Grid
            {
                Height = 118, Cursor = System.Windows.Input.Cursors.Hand,
            };
            _zona = zona;
            zona.Children.Add(new System.Windows.Shapes.Rectangle
            {
                RadiusX = 6, RadiusY = 6, StrokeThickness = 1.5,
                StrokeDashArray = new DoubleCollection { 5, 3 },
                Stroke = ControlFactory.ThemeBrush(DialogWindow, "Borde"), Fill = ControlFactory.ThemeBrush(DialogWindow, "FondoSuave"),
            });
            var dentro = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            _zonaTitulo = ControlFactory.CreateTextBlock(DialogWindow, "Un comprobante, plano técnico, boceto o fotografía", "EtiquetaFuerte");
            _zonaTitulo.Margin = new Thickness(0); _zonaTitulo.HorizontalAlignment = HorizontalAlignment.Center;
            _zonaNombre = ControlFactory.CreateTextBlock(DialogWindow, "o presiona Ctrl+V", "EtiquetaChica");
            _zonaNombre.HorizontalAlignment = HorizontalAlignment.Center;
            _zonaNombre.Margin = new Thickness(0, 3, 0, 8);
            _elegir = new Button { Content = "Elegir PDF, Word o imagen…", HorizontalAlignment = HorizontalAlignment.Center };
            ControlFactory.ApplyStyle(_elegir, DialogWindow, "BotonPrincipal");
            _elegir.Click += (_, _) => ElegirFicha();
            dentro.Children.Add(_zonaTitulo);
            dentro.Children.Add(_zonaNombre);
            dentro.Children.Add(_elegir);
            zona.Children.Add(dentro);
            // Clicks that start on a button are skipped, so the inner button's own Click handler
            // is the only one that opens the picker.
            zona.MouseLeftButtonUp += (_, e) => { if (!(e.OriginalSource is Button)) ElegirFicha(); };
            body2.Children.Add(zona);

            var fotoFila = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            // Link-style button that toggles between adding and removing the photo; Sincronizar
            // swaps its label.
            _foto = Btn("Añadir una fotografía…");
            _foto.Click += (_, _) => ElegirFoto();
            DockPanel.SetDock(_foto, Dock.Left);
            fotoFila.Children.Add(_foto);
            // Shows the photo's name on one line, cut with an ellipsis when it is too long.
            _fotoTexto = ControlFactory.CreateTextBlock(DialogWindow, "", "EtiquetaChica");
            _fotoTexto.Margin = new Thickness(8, 0, 0, 0);
            _fotoTexto.VerticalAlignment = VerticalAlignment.Center;
            _fotoTexto.TextTrimming = TextTrimming.CharacterEllipsis;
            _fotoTexto.TextWrapping = TextWrapping.NoWrap;
            fotoFila.Children.Add(_fotoTexto);
            body2.Children.Add(fotoFila);
            t2.Margin = new Thickness(0, 0, 0, 10);
            panel.Children.Add(t2);
            #endregion

            #region Segundo paso: la estimación, paso 2/3

            var (t3, _, body3) = ControlFactory.CreateCheckBlock(DialogWindow, "El boceto o el plano técnico",
                "paso 2 de 3 · Word, imagen o PDF del boceto a mano", null, null);
            _cotEstado = ControlFactory.CreateTextBlock(DialogWindow, "Se calcula el costo cuando esté listo el ficha técnica; más adelante se confirma a cuál carpeta va.", "EtiquetaChica");
            body3.Children.Add(_cotEstado);
            // Indeterminate bar, visible only in the Cotizando phase.
            _cotProgreso = new ProgressBar { IsIndeterminate = true, Height = 3, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
            body3.Children.Add(_cotProgreso);
            _cotDatos = new StackPanel { Visibility = Visibility.Collapsed };
            _producto = ControlFactory.CreateTextBlock(DialogWindow, "", "EtiquetaFuerte");
            _producto.Margin = new Thickness(0, 0, 0, 8);
            _cotDatos.Children.Add(_producto);
            // Starts on index 0. EstimarCosto reselects the estimated category when it appears in
            // the list.
            _categoria = ControlFactory.CreateComboBox(categorias, 0, null);
            _cotDatos.Children.Add(ControlFactory.CreateLabeledRow(DialogWindow, "Categoría", _categoria, 84));
            // The 60-character limit leaves room for NombreSugerido's output, which is at most 43
            // characters ("IA_" plus 40).
            _nombre = new TextBox { MaxLength = 60 };
            _cotDatos.Children.Add(ControlFactory.CreateLabeledRow(DialogWindow, "Nombre", _nombre, 84));
            var trabajo = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            // Pill showing the level and total credits, filled by EstimarCosto.
            _nivel = new TextBlock { FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, FontSize = 11.5 };
            trabajo.Children.Add(new Border { CornerRadius = new CornerRadius(9), Padding = new Thickness(9, 2, 9, 3), Background = ControlFactory.ThemeBrush(DialogWindow, "Acento"), Child = _nivel });
            _cotDatos.Children.Add(trabajo);
            _motivo = ControlFactory.CreateTextBlock(DialogWindow, "", "EtiquetaChica");
            _motivo.Margin = new Thickness(0, 6, 0, 0);
            _cotDatos.Children.Add(_motivo);
            body3.Children.Add(_cotDatos);
            t3.Margin = new Thickness(0, 0, 0, 10);
            _t2 = t3;
            panel.Children.Add(t3);
            #endregion

            #region El resto: pista, etapas y resumen, paso 3/3

            var (t4, _, body4) = ControlFactory.CreateCheckBlock(DialogWindow, "Generar el modelo y la textura",
                "paso 3 de 3 · lo demás es automático", null, null);
            _pista3 = ControlFactory.CreateTextBlock(DialogWindow, "Ficha y boceto cargados: presiona el botón de abajo y acompaña el progreso abajo. Si la textura fía, seguirán el plano técnico y una familia con la identidad de el color.", "EtiquetaChica");
            body4.Children.Add(_pista3);
            _etapasCaja = new StackPanel { Visibility = Visibility.Collapsed };
            body4.Children.Add(_etapasCaja);
            // One row per stage, each starting with the empty "☐" mark. The tuple is kept so
            // SetStageState can restyle the row later.
            for (int i = 0; i < Etapas.Length; i++)
            {
                var fila = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 5) };
                var marca = new TextBlock { Width = 20, FontWeight = FontWeights.Bold, Text = "☐", Foreground = ControlFactory.ThemeBrush(DialogWindow, "TextoTenue") };
                var titulo = ControlFactory.CreateTextBlock(DialogWindow, Etapas[i], "EtiquetaChica");
                titulo.TextWrapping = TextWrapping.Wrap; titulo.MaxWidth = 340;
                fila.Children.Add(marca); fila.Children.Add(titulo);
                _etapasCaja.Children.Add(fila);
                _etapas[i] = (marca, titulo);
            }

            // AddStatusNote places its border in a temporary panel. The border is taken out and
            // the panel cleared so it has no parent and can be added to body4, because a WPF
            // element can belong to only one parent.
            var cajaR = new StackPanel();
            _resumen = ControlFactory.AddStatusNote(DialogWindow, cajaR);
            _resumenCaja = (Border)cajaR.Children[0]; cajaR.Children.Clear();
            _resumenCaja.Visibility = Visibility.Collapsed;
            body4.Children.Add(_resumenCaja);
            // Warnings added by ShowSummary; hidden when there are none.
            _avisos = new StackPanel { Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
            body4.Children.Add(_avisos);

            _t3 = t4;
            panel.Children.Add(t4);
            #endregion
            #endregion

            #region Derecha: la imagen de referencia

            var der = new Grid { Background = ControlFactory.ThemeBrush(DialogWindow, "FondoSuave") };
            der.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            der.RowDefinitions.Add(new RowDefinition());
            Grid.SetColumn(der, 2); izq.Children.Add(der);
            var (cab, etCab) = ControlFactory.CreateSectionBar(DialogWindow, "La imagen de referencia", false);
            // A fresh group name per dialog keeps these two radio buttons exclusive only with each
            // other.
            string grupo = "vf" + Guid.NewGuid().ToString("N");
            _verFicha = new RadioButton { Content = "Ficha técnica", GroupName = grupo, IsChecked = true };
            // Stays disabled until SetFamiliaPreview receives an image that decodes.
            _verFamilia = new RadioButton { Content = "Familia", GroupName = grupo, IsEnabled = false };
            ControlFactory.ApplyStyle(_verFicha, DialogWindow, "Radio");
            ControlFactory.ApplyStyle(_verFamilia, DialogWindow, "RadioTenue");
            // Selecting either radio button switches the preview source through MostrarVista.
            _verFicha.Checked += (_, _) => MostrarVista(); _verFamilia.Checked += (_, _) => MostrarVista();
            etCab.Children.Add(_verFicha); etCab.Children.Add(_verFamilia);
            der.Children.Add(cab);

            var vista = new Grid { Background = ControlFactory.ThemeBrush(DialogWindow, "FondoVista") };
            Grid.SetRow(vista, 1);
            _vistaVacia = new TextBlock
            {
                Text = "Aqui aparece la imagen de referencia.",
                Foreground = ControlFactory.ToSolidBrush(System.Windows.Media.Color.FromRgb(154, 154, 154), 255),
                FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 300,
            };
            // The placeholder sits under the image, and MostrarVista shows it only when there is
            // no source to display.
            vista.Children.Add(_vistaVacia); vista.Children.Add(_vista);
            der.Children.Add(vista);
            #endregion

            #region Barra inferior: acción principal y estado

            var (pie, punto, estado, principal) = ControlFactory.CreateStatusFooter(DialogWindow, "analizar el adjunto");
            _punto = punto; _estado = estado; _principal = principal;
            // With IsDefault off, pressing Enter in the name box does not trigger the main action.
            _principal.IsDefault = false;
            _principal.Click += async (_, _) => await EjecutarAccion();
            Grid.SetRow(pie, 2); raiz.Children.Add(pie);
            #endregion

            DialogWindow.Drop += (_, e) =>
            {
                // Soltar uses only the first path as the datasheet and the second as the photo;
                // any further paths are ignored.
                if (e.Data.GetData(DataFormats.FileDrop) is string[] f && f.Length > 0) Soltar(f);
            };
            DialogWindow.PreviewKeyDown += (_, e) =>
            {
                // Ctrl+V attaches from the clipboard unless a TextBox has focus, so pasting text
                // into the name field still works.
                if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control && !(Keyboard.FocusedElement is TextBox))
                { Pegar(); e.Handled = true; }
            };
            // Cancels whichever estimate or generation is running. The code after each await
            // checks IsLoaded so it stops touching the UI once the window is gone.
            DialogWindow.Closing += (_, _) => _cts?.Cancel();
            // Sincronizar runs again here because SetStatus ignores calls until the window is
            // loaded, so the first status text can only appear now.
            DialogWindow.Loaded += async (_, _) => { Sincronizar(); await RefrescarSaldo(); };
            Sincronizar();
        }
        #endregion

        #region Servicios

        /// <summary>
        /// Returns true only when DialogResult was set to true, which happens only from the main
        /// button in the Lista phase.
        /// </summary>
        public bool ShowModal() => DialogWindow.ShowDialog() == true;

        /// <summary>
        /// Ignored before load and after close. The dot is red on error, green in Lista, amber
        /// while estimating or generating, and green otherwise.
        /// </summary>
        public void SetStatus(string texto, bool error = false)
        {
            if (!DialogWindow.IsLoaded) return;
            _estado.Text = texto; _estado.Foreground = ControlFactory.ThemeBrush(DialogWindow, error ? "Error" : "Texto");
            _punto.Fill = ControlFactory.ToSolidBrush(error ? Rojo : _fase == QuotePhase.Lista ? Verde : _fase == QuotePhase.Cotizando || _fase == QuotePhase.Generando ? Ambar : Verde, 255);
        }

        /// <summary>
        /// Out-of-range indexes are ignored. A non-null t replaces the title, and null restores the
        /// default from Etapas. An Activo stage also writes its title to the footer status.
        /// </summary>
        public void SetStageState(int i, StageState estado, string t = null)
        {
            if (!DialogWindow.IsLoaded || i < 0 || i >= _etapas.Length) return;
            var (marca, titulo) = _etapas[i];
            switch (estado)
            {
                case StageState.Activo: marca.Text = "▶"; marca.Foreground = ControlFactory.ThemeBrush(DialogWindow, "Acento"); break;
                case StageState.Hecho:  marca.Text = "✓"; marca.Foreground = ControlFactory.ToSolidBrush(Verde, 255); break;
                case StageState.Error:  marca.Text = "✘"; marca.Foreground = ControlFactory.ToSolidBrush(Rojo, 255); break;
                default:                marca.Text = "☐"; marca.Foreground = ControlFactory.ThemeBrush(DialogWindow, "TextoTenue"); break;
            }
            titulo.Text = t ?? Etapas[i];
            titulo.Foreground = ControlFactory.ThemeBrush(DialogWindow, estado == StageState.Pendiente ? "TextoTenue" : "Texto");
            titulo.FontWeight = estado == StageState.Activo ? FontWeights.SemiBold : FontWeights.Normal;
            if (estado == StageState.Activo) SetStatus(t ?? Etapas[i] + "…", false);
        }

        /// <summary>
        /// When the image decodes, checking the Family radio switches the preview through its
        /// Checked handler. When it does not, the radio stays disabled and the direct MostrarVista
        /// call still refreshes the view.
        /// </summary>
        public void SetFamiliaPreview(MelteLor.Ia.Nube.Adjunto vista)
        {
            if (!DialogWindow.IsLoaded) return;
            _imgFamilia = MelteLor.Ia.Nube.ImagenUtil.Vista(vista.Datos);
            _verFamilia.IsEnabled = _imgFamilia != null;
            if (_imgFamilia != null) _verFamilia.IsChecked = true;
            MostrarVista();
        }

        /// <summary>
        /// The phase is set to Lista before Sincronizar so the main button reads "cerrar" and is
        /// enabled. Because the phase is now Lista, GenerarFamilia keeps it after Generar returns
        /// instead of falling back to Cotizada.
        /// </summary>
        public void ShowSummary(string nombre, IEnumerable<string> avisos)
        {
            if (!DialogWindow.IsLoaded) return;
            _fase = QuotePhase.Lista;
            _resumen.Text = nombre;
            _resumenCaja.Visibility = Visibility.Visible;
            _avisos.Children.Clear();
            // Shows at most the first four warnings.
            foreach (string a in avisos.Take(4))
            {
                var l = ControlFactory.CreateTextBlock(DialogWindow, "• " + a, "EtiquetaChica"); l.Margin = new Thickness(0, 0, 0, 3);
                _avisos.Children.Add(l);
            }
            _avisos.Visibility = _avisos.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            Sincronizar();
            SetStatus("listo para añadir a el proyecto", false);
            // Fire-and-forget is acceptable here because RefrescarSaldo catches every exception
            // itself.
            _ = RefrescarSaldo();
        }

        /// <summary>
        /// SinFicha, Cotizando and Generando have no case because Sincronizar disables the main
        /// button in those phases.
        /// </summary>
        async Task EjecutarAccion()
        {
            switch (_fase)
            {
                case QuotePhase.ErrorCotizacion: await EstimarCosto(); break;
                case QuotePhase.Cotizada: await GenerarFamilia(); break;
                case QuotePhase.Lista: DialogWindow.DialogResult = true; break;
            }
        }
        #endregion

        #region Adjuntos

        /// <summary>
        /// Ignored while an estimate or generation is running, as are all the other ways of
        /// attaching.
        /// </summary>
        void ElegirFicha()
        {
            if (_fase == QuotePhase.Cotizando || _fase == QuotePhase.Generando) return;
            var d = new Microsoft.Win32.OpenFileDialog
            {
                Title = "ficha técnica",
                Filter = "Ficha técnica (PDF, Word o imagen)|*.pdf;*.docx;*.doc;*.png;*.jpg;*.jpeg;*.webp;*.bmp|Todos los archivos|*.*",
            };
            if (d.ShowDialog(DialogWindow) != true) return;
            Soltar(new[] { d.FileName });
        }

        /// <summary>
        /// If the datasheet cannot be read, nothing else is loaded. A second file becomes the photo
        /// unless it is a PDF, and it is set before AdjuntarFicha so the estimate started there
        /// includes it.
        /// </summary>
        void Soltar(string[] archivos)
        {
            if (_fase == QuotePhase.Cotizando || _fase == QuotePhase.Generando) return;
            try
            {
                MelteLor.Ia.Nube.Adjunto ficha = Leer(archivos[0]);
                if (ficha == null) return;
                if (archivos.Length > 1)
                {
                    var foto = Leer(archivos[1]);
                    if (foto != null && !foto.EsPdf) Foto = foto;
                }
                // Not awaited; EstimarCosto catches its own failures and shows them in the footer.
                _ = AdjuntarFicha(ficha);
            }
            catch (Exception ex) { SetStatus("No se pudo: " + ex.Message, true); }
        }

        /// <summary>
        /// A clipboard image takes precedence over a file list and becomes the datasheet, not the
        /// photo. A file list goes through Soltar, with the same rules as a drop.
        /// </summary>
        void Pegar()
        {
            if (_fase == QuotePhase.Cotizando || _fase == QuotePhase.Generando) return;
            try
            {
                if (Clipboard.ContainsImage())
                {
                    var im = Clipboard.GetImage();
                    if (im != null) { _ = AdjuntarFicha(MelteLor.Ia.Nube.ImagenUtil.DesdeBitmap(im, "foto-del-portapapeles.png")); return; }
                }
                if (Clipboard.ContainsFileDropList())
                {
                    var f = Clipboard.GetFileDropList();
                    if (f != null && f.Count > 0) Soltar(f.Cast<string>().ToArray());
                }
            }
            catch (Exception ex) { SetStatus("No se pudo pegar: " + ex.Message, true); }
        }

        /// <summary>
        /// An ErrorIa is shown in the footer and turned into null. Other exceptions propagate to
        /// the caller's catch.
        /// </summary>
        MelteLor.Ia.Nube.Adjunto Leer(string f)
        {
            try { return FamiliaDesdeFichaCommand.LoadAttachment(f); }
            catch (MelteLor.Ia.Nube.ErrorIa ex) { SetStatus(ex.Message, true); return null; }
        }

        void ElegirFoto()
        {
            if (_fase == QuotePhase.Cotizando || _fase == QuotePhase.Generando) return;
            // When a photo is already attached, this button removes it, and the estimate is redone
            // without the photo.
            if (Foto != null) { Foto = null; Sincronizar(); if (Ficha != null) _ = EstimarCosto(); return; }
            var d = new Microsoft.Win32.OpenFileDialog { Title = "Selecciona una foto del producto", Filter = "Imágenes|*.png;*.jpg;*.jpeg;*.webp" };
            if (d.ShowDialog(DialogWindow) != true) return;
            try { PonerFoto(ImagenUtil.DesdeArchivo(d.FileName)); }
            catch (Exception ex) { SetStatus("No se pudo leer la foto: " + ex.Message, true); }
        }

        /// <summary>
        /// Sets the photo and starts a new estimate only when a datasheet exists and no work is
        /// running.
        /// </summary>
        void PonerFoto(MelteLor.Ia.Nube.Adjunto f)
        {
            Foto = f;
            Sincronizar();
            if (Ficha != null && !(_fase == QuotePhase.Cotizando || _fase == QuotePhase.Generando)) _ = EstimarCosto();
        }

        /// <summary>
        /// Clears everything derived from the previous datasheet (family preview, Cot, stage marks,
        /// summary and warnings) before estimating again. With Cot null, Sincronizar hides the
        /// third block.
        /// </summary>
        async Task AdjuntarFicha(MelteLor.Ia.Nube.Adjunto f)
        {
            Ficha = f;
            // A PDF is rendered through VistaPdf, and any other file is decoded as an image.
            // Either may return null, which MostrarVista shows as the placeholder.
            _imgFicha = f.EsPdf ? RasterizarPdf(f) : ImagenUtil.Vista(f.Datos);
            _imgFamilia = null;
            _verFamilia.IsEnabled = false; _verFicha.IsChecked = true;
            Cot = null;
            for (int i = 0; i < _etapas.Length; i++) SetStageState(i, StageState.Pendiente);
            _resumenCaja.Visibility = Visibility.Collapsed;
            _avisos.Visibility = Visibility.Collapsed;
            MostrarVista();
            await EstimarCosto();
        }

        /// <summary>
        /// Success moves the phase to Cotizada. Cancellation or any exception moves it to
        /// ErrorCotizacion, where the main button retries this method.
        /// </summary>
        async Task EstimarCosto()
        {
            if (Ficha == null || Cotizar == null) return;
            _fase = QuotePhase.Cotizando; Sincronizar();
            SetStatus("Estimando el costo…", false);
            _cts = new CancellationTokenSource();
            try
            {
                var cot = await Cotizar(_cts.Token);
                // The window may have closed during the await. Leaving here keeps a late result
                // from being written to controls that are gone.
                if (!DialogWindow.IsLoaded) return;
                Cot = cot;
                _producto.Text = string.IsNullOrWhiteSpace(cot.Producto) ? "(sin nombre identificable)" : cot.Producto;
                // IndexOf returns -1 when the estimated category is not in the list, which leaves
                // the current selection.
                int i = _categoria.Items.IndexOf(cot.Categoria); if (i >= 0) _categoria.SelectedIndex = i;
                _nombre.Text = NombreSugerido(cot.Producto);
                // The per-unit estimate is multiplied by the unit count, with at least one unit.
                // For example, 12 credits and 3 units give 36, while 12 credits and 0 units give
                // 12.
                int costo = cot.EstimadoUnidad * Math.Max(1, cot.Unidades.Count);
                // With the level "alto", 12 credits and 3 units, this reads "Alto · 36 créditos ·
                // 3 unidades". The units suffix appears only for two or more units.
                _nivel.Text = $"{Capitalizar(cot.Nivel)} · {costo} créditos" + (cot.Unidades.Count >= 2 ? $" · {cot.Unidades.Count} unidades" : "");
                _motivo.Text = cot.Motivo + $" · costo de el proceso: {cot.Costo} créditos" + (cot.Paginas.Length > 0 ? $" · páginas adjuntas: {cot.Paginas}" : "");
                _fase = QuotePhase.Cotizada;
                Sincronizar();
                SetStatus("Revisa la categoría y el nombre, y confirma", false);
            }
            catch (OperationCanceledException)
            {
                _fase = QuotePhase.ErrorCotizacion;
                Sincronizar(); SetStatus("Estimación cancelada", false);
            }
            catch (Exception ex)
            {
                _fase = QuotePhase.ErrorCotizacion;
                Sincronizar(); SetStatus(ex.Message, true);
            }
        }

        /// <summary>
        /// Runs Generar in the Generando phase. Success, cancellation and failure all end in
        /// Cotizada unless ShowSummary has already set Lista, and the balance is refreshed in every
        /// case.
        /// </summary>
        async Task GenerarFamilia()
        {
            if (Cot == null || Generar == null) return;
            _fase = QuotePhase.Generando; Sincronizar();
            _cts = new CancellationTokenSource();
            try
            {
                await Generar(Cot, _cts.Token);
                // Generar may return without calling ShowSummary. In that case the dialog goes
                // back to Cotizada so the confirm button is usable again.
                if (DialogWindow.IsLoaded && _fase != QuotePhase.Lista) { _fase = QuotePhase.Cotizada; Sincronizar(); }
            }
            catch (OperationCanceledException)
            {
                if (!DialogWindow.IsLoaded) return;
                _fase = QuotePhase.Cotizada;
                Sincronizar(); SetStatus("Generación cancelada", false);
            }
            catch (Exception ex)
            {
                if (!DialogWindow.IsLoaded) return;
                // Any stage still marked "▶" when the exception arrived is switched to the error
                // mark, so the user sees where it stopped.
                for (int j = 0; j < _etapas.Length; j++)
                    if (_etapas[j].marca.Text == "▶") SetStageState(j, StageState.Error);
                _fase = QuotePhase.Cotizada;
                Sincronizar(); SetStatus(ex.Message + " — inténtalo de nuevo", true);
            }
            finally { _ = RefrescarSaldo(); }
        }

        /// <summary>Sincroniza la vista principal con el estado, por fase.</summary>
        void Sincronizar()
        {
            // The active chip is 0 in SinFicha, 1 while estimating or after an estimate error, and
            // 2 otherwise. For example, in Cotizada chips 1 and 2 are done and chip 3 is active;
            // in Lista all three are done.
            bool ocupado = _fase == QuotePhase.Cotizando || _fase == QuotePhase.Generando;
            int activo = _fase == QuotePhase.SinFicha ? 0 : (_fase == QuotePhase.Cotizando || _fase == QuotePhase.ErrorCotizacion) ? 1 : 2;
            for (int i = 0; i < 3; i++) Chip(_chips[i], i < activo || _fase == QuotePhase.Lista ? StageState.Hecho : i == activo ? StageState.Activo : StageState.Pendiente);
            _t2.Visibility = Ficha == null ? Visibility.Collapsed : Visibility.Visible;
            _t3.Visibility = Cot == null ? Visibility.Collapsed : Visibility.Visible;

            // During and after generation, the stage list replaces the hint. Scrolling is queued
            // at Background priority so it runs after layout has measured the newly shown rows.
            bool trabajando = _fase == QuotePhase.Generando || _fase == QuotePhase.Lista;
            _etapasCaja.Visibility = trabajando ? Visibility.Visible : Visibility.Collapsed;
            _pista3.Visibility = trabajando ? Visibility.Collapsed : Visibility.Visible;
            _zona.Height = Ficha == null ? 118 : 100;
            if (trabajando) DialogWindow.Dispatcher.BeginInvoke(new Action(() => _scroll.ScrollToEnd()), DispatcherPriority.Background);

            _zonaTitulo.Text = Ficha == null ? "Un comprobante, plano técnico, boceto o fotografía" : "Añadir otra imagen a el dibujo técnico";
            _zonaNombre.Text = Ficha == null ? "o presiona Ctrl+V" : Ficha.Nombre;
            _elegir.Content = Ficha == null ? "Elegir PDF, Word o imagen…" : "Reemplazar esta imagen…";
            _elegir.IsEnabled = !ocupado;
            _foto.Content = Foto == null ? "Añadir una fotografía…" : "Quitar la fotografía";
            _foto.IsEnabled = !ocupado;
            _fotoTexto.Text = Foto == null ? "" : Foto.Nombre;

            _cotProgreso.Visibility = _fase == QuotePhase.Cotizando ? Visibility.Visible : Visibility.Collapsed;
            _cotDatos.Visibility = Cot != null ? Visibility.Visible : Visibility.Collapsed;
            _cotEstado.Visibility = Cot == null ? Visibility.Visible : Visibility.Collapsed;
            _cotEstado.Text = _fase == QuotePhase.Cotizando ? "Se revisa la foto, el ficha técnica y la familia con l'inteligencia…" :
                              _fase == QuotePhase.ErrorCotizacion ? "No se pudo acabar esta estimación; el proceso sigue dentro del juego de créditos ya pagado." :
                              "Se calcula el costo cuando esté listo el ficha técnica; más adelante se confirma a cuál carpeta va.";
            // Category and name can be edited only in Cotizada, so nothing changes them while an
            // estimate or generation is using them.
            _categoria.IsEnabled = _nombre.IsEnabled = _fase == QuotePhase.Cotizada;

            // In Cotizada with 12 credits per unit and 3 units, this reads "confirmar · 3 unidades
            // · 36 créditos". With 0 or 1 unit it reads "confirmar · 12 créditos", the same as the
            // Math.Max rule in EstimarCosto.
            string t = _fase switch
            {
                QuotePhase.SinFicha => "analizar el adjunto",
                QuotePhase.Cotizando => "Analizando (varios minutos)…",
                QuotePhase.ErrorCotizacion => "No se pudo estimar el costo",
                QuotePhase.Cotizada => (Cot?.Unidades.Count ?? 0) >= 2 ? $"confirmar · {Cot.Unidades.Count} unidades · {Cot.EstimadoUnidad * Cot.Unidades.Count} créditos" : $"confirmar · {Cot?.EstimadoUnidad ?? 0} créditos",
                QuotePhase.Generando => "Generando tdo el generación (varios minutos)…",
                _ => "cerrar",
            };
            _principal.Content = t;
            // The main button is enabled only in the three phases EjecutarAccion handles.
            _principal.IsEnabled = _fase == QuotePhase.ErrorCotizacion || _fase == QuotePhase.Cotizada || _fase == QuotePhase.Lista;

            // The other phases set their status text at the call site that changes the phase.
            if (_fase == QuotePhase.SinFicha) SetStatus("listo · elige un paso de el documento técnico para continuar", false);
        }

        /// <summary>
        /// A missing delegate or any exception from it gives null, which leaves the datasheet
        /// without a preview.
        /// </summary>
        BitmapSource RasterizarPdf(MelteLor.Ia.Nube.Adjunto f)
        {
            try { return VistaPdf?.Invoke(f.Datos); }
            catch { return null; }
        }

        /// <summary>
        /// The radio buttons choose between the family and datasheet bitmaps. When the datasheet
        /// view has no image for a PDF, the placeholder names that file instead of showing the
        /// generic text.
        /// </summary>
        void MostrarVista()
        {
            var fuente = _verFamilia.IsChecked == true ? _imgFamilia : _imgFicha;
            _vista.Source = fuente;
            _vistaVacia.Visibility = fuente == null ? Visibility.Visible : Visibility.Collapsed;
            if (fuente == null && Ficha is { EsPdf: true } && _verFicha.IsChecked == true)
                _vistaVacia.Text = "No se pudo mostrar esta pagina de " + Ficha.Nombre + ".";
            else if (fuente == null) _vistaVacia.Text = "Aqui aparece la imagen de referencia.";
        }
        #endregion

        #region Helpers

        /// <summary>
        /// Builds a chip with two text blocks, the number first and the label second. Chip(Border,
        /// StageState) casts to exactly this layout.
        /// </summary>
        Border Chip(int n, string texto)
        {
            var fila = new StackPanel { Orientation = Orientation.Horizontal };
            fila.Children.Add(new TextBlock { Text = n.ToString(), FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 6, 0) });
            fila.Children.Add(new TextBlock { Text = texto });
            return new Border
            {
                CornerRadius = new CornerRadius(11), Padding = new Thickness(10, 3, 11, 4), Margin = new Thickness(0, 0, 6, 0),
                BorderThickness = new Thickness(1), Child = fila,
            };
        }

        /// <summary>
        /// Hecho replaces the number with "✓". Every other state restores the number from the
        /// chip's position in _chips, so a chip can move from done back to active.
        /// </summary>
        void Chip(Border chip, StageState estado)
        {
            var fila = (StackPanel)chip.Child;
            var num = (TextBlock)fila.Children[0];
            var txt = (TextBlock)fila.Children[1];
            switch (estado)
            {
                case StageState.Activo: chip.Background = ControlFactory.ThemeBrush(DialogWindow, "Acento"); chip.BorderBrush = ControlFactory.ThemeBrush(DialogWindow, "Acento"); num.Foreground = txt.Foreground = Brushes.White; break;
                case StageState.Hecho:  chip.Background = ControlFactory.ThemeBrush(DialogWindow, "AcentoSuave"); chip.BorderBrush = ControlFactory.ThemeBrush(DialogWindow, "Borde"); num.Text = "✓"; num.Foreground = ControlFactory.ToSolidBrush(Verde, 255); txt.Foreground = ControlFactory.ThemeBrush(DialogWindow, "Texto"); break;
                default: chip.Background = Brushes.Transparent; chip.BorderBrush = ControlFactory.ThemeBrush(DialogWindow, "Borde"); num.Foreground = txt.Foreground = ControlFactory.ThemeBrush(DialogWindow, "TextoTenue"); break;
            }
            if (estado != StageState.Hecho) num.Text = (Array.IndexOf(_chips, chip) + 1).ToString();
        }

        /// <summary>Botón de enlace, sin plantilla nativa.</summary>
        Button Btn(string content) => new Button
        {
            Content = content, Cursor = System.Windows.Input.Cursors.Hand, Padding = new Thickness(0), BorderThickness = new Thickness(0),
            Background = Brushes.Transparent, Foreground = ControlFactory.ThemeBrush(DialogWindow, "Acento"), HorizontalAlignment = HorizontalAlignment.Left,
            Template = new ControlTemplate(typeof(Button)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) },
        };

        /// <summary>
        /// Any failure shows the offline text. The result is dropped when the window has already
        /// closed.
        /// </summary>
        async Task RefrescarSaldo()
        {
            try { int s = await ClienteIa.CreditosDisponibles(); if (DialogWindow.IsLoaded) _saldo.Text = $"· {s} créditos"; }
            catch { if (DialogWindow.IsLoaded) _saldo.Text = "· sin conexión"; }
        }

        /// <summary>
        /// Null or empty strings are returned unchanged; otherwise only the first character is
        /// uppercased.
        /// </summary>
        static string Capitalizar(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0]) + s.Substring(1);

        /// <summary>
        /// Keeps only letters, digits, spaces, hyphens and underscores, cuts to 40 characters and
        /// trims, then replaces spaces with underscores. For example, "Lámpara LED 5W (blanca)"
        /// becomes "IA_Lámpara_LED_5W_blanca". Null or fully stripped input returns "".
        /// </summary>
        static string NombreSugerido(string producto)
        {
            string limpio = new string((producto ?? "").Where(c => char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_').ToArray()).Trim();
            if (limpio.Length == 0) return "";
            if (limpio.Length > 40) limpio = limpio.Substring(0, 40).Trim();
            return "IA_" + limpio.Replace(' ', '_');
        }
        #endregion
    }
}
