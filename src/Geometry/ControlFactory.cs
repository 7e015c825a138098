/*
 * Builds the themed WPF pieces that the add-in's dialogs are assembled from, and draws room plans
 * on canvases. CreateOwnedWindow makes the window, sizes it to fit the host window and gives it
 * that window's native handle as owner. The other Create and Add helpers return a root element
 * together with the inner panels, text blocks or value readers that callers fill or poll later.
 * Styles and brushes are always looked up through a passed owner element, because the new controls
 * are not yet in a tree that could resolve them. FloorPlanMapper turns plan coordinates into
 * canvas points for DrawRooms and the Draw helpers, and LoadSetting and SaveSetting share one JSON
 * file keyed by module name.
 */
namespace Geometry {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Shapes;

    using Annotations;
    using MelteLor.Comun;

    /// <summary>
    /// Controles, dibujo en lienzo y ajustes persistentes compartidos por las ventanas del complemento.
    /// </summary>
    internal static class ControlFactory {
        /// <summary>Diccionario de recursos del tema de las ventanas.</summary>
        private const string Tema = "pack://application:,,,/MelteLor;component/Themes/PlacaStudioTheme.xaml";

        /// <summary>
        /// Mirrors the native RECT layout (left, top, right, bottom as 32-bit ints) so
        /// GetWindowRect can fill it directly; the field order must stay as it is.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct NativeRect { public int L, T, R, B; }

        /// <summary>
        /// Gives the window's outer bounds in physical screen pixels, not in WPF device-independent
        /// units.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out NativeRect r);

        /// <summary>
        /// Gives the window's DPI, where 96 means 100% scaling; a result of 0 is turned into a
        /// factor of 1 below.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr hWnd);

        /// <summary>Ventana de diálogo centrada en su propietaria y con el tema aplicado.</summary>
        public static System.Windows.Window CreateOwnedWindow(string titulo, double ancho, double alto, IntPtr propietario) {
            // Limita el tamaño al de la ventana propietaria.
            try {
                // Any failure here, from an unusable handle to a native call that cannot be made,
                // lands in the empty catch and keeps the requested size.
                if (propietario != IntPtr.Zero && GetWindowRect(propietario, out var rc)) {
                    // Factor from physical pixels to WPF units; Max keeps it at 1 or more, so a
                    // DPI of 0 or below 96 never makes the parent look larger than its pixel size.
                    double dpi = Math.Max(1, GetDpiForWindow(propietario) / 96.0);
                    double anchoPadre = (rc.R - rc.L) / dpi, altoPadre = (rc.B - rc.T) / dpi;
                    // Only parents larger than 400 by 300 units cap the size, leaving 30 and 40
                    // units of room. Example: a 2400 by 1400 pixel host at 144 DPI gives factor
                    // 1.5 and 1600 by 933.3 units, so a requested 1800 by 1000 becomes 1570 by
                    // 893.3.
                    if (anchoPadre > 400 && altoPadre > 300) { ancho = Math.Min(ancho, anchoPadre - 30); alto = Math.Min(alto, altoPadre - 40); }
                }
            } catch { }
            // The minimum size never exceeds the final size: it is at most 820 by 560, and smaller
            // when the window itself is smaller.
            var w = new System.Windows.Window {
                Title = titulo, Width = ancho, Height = alto,
                MinWidth = Math.Min(ancho, 820), MinHeight = Math.Min(alto, 560),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false, UseLayoutRounding = true
            };
            // WPF asigna ClearType por defecto; en pantallas de resolución media la fuente
            // se ve difuminada. Display queda nítido.
            System.Windows.Media.TextOptions.SetTextFormattingMode(w, System.Windows.Media.TextFormattingMode.Display);
            // Tema de la ventana; si no se puede cargar se aplica el tema común.
            try {
                // Loading the dictionary from the pack URI is the step that can throw; the brush
                // and font lookups below depend on it, so they share the same try.
                w.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri(Tema, UriKind.Absolute) });
                w.Background = ThemeBrush(w, "Placa.Window.Surface");
                w.Foreground = ThemeBrush(w, "Placa.Window.Text");
                // The font is replaced only when the key resolves to a FontFamily; otherwise the
                // default stays.
                if (w.TryFindResource("Placa.Font.Ui") is FontFamily placaFuenteBase) w.FontFamily = placaFuenteBase;
            } catch {
                // Used when the theme dictionary or its lookups fail, so the window still gets the
                // common theme from Formulario.ApplyTheme.
                Formulario.ApplyTheme(w);
            }
            // Setting the native owner ties the dialog to the host window, which CenterOwner needs
            // in order to center on it and which keeps the dialog above the host; the helper
            // object is not kept.
            new System.Windows.Interop.WindowInteropHelper(w) { Owner = propietario };
            return w;
        }

        /// <summary>Brush del recurso dinámico dado (p. ej. "Wd.Fg1").</summary>
        public static Brush ThemeBrush(FrameworkElement w, string clave)
            => Formulario.FindBrush(w, clave);

        /// <summary>Brush sólido a partir de un color con la opacidad indicada.</summary>
        public static SolidColorBrush ToSolidBrush(Color c, byte alpha = 255)
            => new SolidColorBrush(Color.FromArgb(alpha, c.R, c.G, c.B));

        /// <summary>Aplica al elemento el estilo con esa clave, si el origen lo encuentra.</summary>
        public static void ApplyStyle(FrameworkElement w, FrameworkElement recetas, string clave) {
            // TryFindResource searches upward through the source element's resources and then the
            // application's; a missing key, or a resource that is not a Style, leaves the
            // element's style unchanged.
            var receta = recetas.TryFindResource(clave) as Style;
            if (receta != null) w.Style = receta;
        }

        /// <summary>Bloque de texto ajustable con el estilo indicado.</summary>
        public static TextBlock CreateTextBlock(FrameworkElement w, string texto, string receta = "Style.Label") {
            // Wraps by default; AddLabeledValue and CreateStatusFooter switch their blocks back to
            // a single line afterwards.
            var bloque = new TextBlock { Text = texto, TextWrapping = TextWrapping.Wrap };
            // The style is resolved through w, because the new block is not in any tree yet.
            ApplyStyle(bloque, w, receta);
            return bloque;
        }

        /// <summary>
        /// Cabecera de operación: título + descripción con una fila de acciones debajo y,
        /// alineados a la derecha, los controles globales.
        /// </summary>
        public static (Border franja, StackPanel cuerpo, StackPanel accion) CreateHeaderRow(FrameworkElement propietario, string titulo, string descripcion) {
            // Band with only a bottom line, which separates the header from the content below it.
            var banda = new Border {
                Background = ThemeBrush(propietario, "Wd.Surf0"),
                BorderBrush = ThemeBrush(propietario, "Wd.LineStrong"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(16, 11, 16, 11)
            };
            var grid = new Grid();
            // 2 columnas: en la izquierda va el título + descripción; en la derecha,
            // los controles globales.
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            // The Auto column takes only the width of the global controls, and the first column
            // takes the rest.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var panel = new StackPanel();
            panel.Children.Add(CreateTextBlock(propietario, titulo, "Wd.LabelH"));
            var curso = CreateTextBlock(propietario, descripcion, "Tm.Texto");
            curso.Margin = new Thickness(0, 4, 0, 0);
            panel.Children.Add(curso);

            // Row of action controls placed under the description, inside the left column.
            var acciones = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            panel.Children.Add(acciones);
            grid.Children.Add(panel);

            // Panel for the global controls, centered vertically in the right column.
            var accion = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(accion, 1);
            grid.Children.Add(accion);

            banda.Child = grid;
            // The second tuple item is the right-column panel (accion) and the third is the row
            // under the description (acciones), whatever the tuple element names say.
            return (banda, accion, acciones);
        }

        /// <summary>Etiqueta con valor en la cabecera, con punto de color opcional; devuelve el bloque del valor.</summary>
        public static TextBlock AddLabeledValue(FrameworkElement propietario, StackPanel cabecera, string texto, System.Windows.Media.Color? punto = null) {
            // Each labelled value is a segment with a left divider line, appended to the given
            // panel in call order.
            var borde = new Border {
                Background = System.Windows.Media.Brushes.Transparent,
                BorderBrush = ThemeBrush(propietario, "Wd.LineStrong"),
                BorderThickness = new Thickness(1, 0, 0, 0),
                Padding = new Thickness(12, 4, 12, 4),
                Margin = new Thickness(6, 0, 0, 0)
            };
            var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // The dot is added only when a color is given, and it is drawn fully opaque.
            if (punto != null) {
                panel.Children.Add(new Ellipse {
                    Width = 8, Height = 8,
                    Fill = ToSolidBrush(punto.Value),
                    Margin = new Thickness(0, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });
            }
            panel.Children.Add(CreateTextBlock(propietario, texto, "Tm.Texto"));
            // The value block starts with the text from Resources.Messages.Hp(), stays on one line
            // and is returned so the caller can overwrite it.
            var valor = CreateTextBlock(propietario, Resources.Messages.Hp(), "Wd.Meta");
            valor.Margin = new Thickness(6, 0, 0, 0);
            valor.VerticalAlignment = VerticalAlignment.Center;
            valor.TextWrapping = TextWrapping.NoWrap;
            panel.Children.Add(valor);
            borde.Child = panel;
            cabecera.Children.Add(borde);
            return valor;
        }

        /// <summary>Grupo de opciones con etiqueta; devuelve el índice marcado.</summary>
        public static (FrameworkElement control, Func<int> valor) CreateRadioGroup(FrameworkElement propietario, string etiqueta, string[] opciones, int inicio, Action cambio = null) {
            var panel = new StackPanel {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(0, 0, 18, 0)
            };
            if (!string.IsNullOrEmpty(etiqueta)) {
                var lb = CreateTextBlock(propietario, etiqueta, "Wd.LabelH");
                lb.Margin = new Thickness(0, 0, 8, 0);
                lb.VerticalAlignment = VerticalAlignment.Center;
                panel.Children.Add(lb);
            }
            // A fresh GUID-based group name makes the buttons exclusive only among themselves,
            // even when several groups share one window.
            var grupo = "g" + Guid.NewGuid().ToString("N");
            var botones = new List<RadioButton>();
            for (int i = 0; i < opciones.Length; i++) {
                // IsChecked is set before any handler is attached, so building the group never
                // calls cambio; if inicio is out of range, no button starts checked.
                var b = new RadioButton {
                    Content = opciones[i],
                    GroupName = grupo,
                    IsChecked = (i == inicio)
                };
                // The last option of a group with two or more options gets the style key returned
                // by Resources.Messages.aPd(); all others use Wd.RadioCheck.
                ApplyStyle(b, propietario, i == opciones.Length - 1 && i > 0 ? Resources.Messages.aPd() : "Wd.RadioCheck");
                // Only Checked is handled, so cambio runs once per selection change, not also for
                // the button that gets unchecked.
                b.Checked += (s, e) => cambio?.Invoke();
                botones.Add(b);
                panel.Children.Add(b);
            }
            // The reader polls the buttons on every call; with none checked FindIndex gives -1 and
            // Max turns it into 0, so an empty or unselected group reads as 0.
            return (panel, () => Math.Max(0, botones.FindIndex(x => x.IsChecked == true)));
        }

        /// <summary>
        /// Sección agrupada, opcionalmente con un CheckBox de cabecera. Con CheckBox, el cuerpo
        /// queda deshabilitado mientras no esté marcada.
        /// </summary>
        public static (Border borde, CheckBox cabecera, StackPanel cuerpo) CreateCheckBlock(FrameworkElement propietario, string cabecera, string descripcion, bool? activo = null, Action cambio = null) {
            var borde = new Border();
            ApplyStyle(borde, propietario, "Wd.Grupo");

            var panel = new StackPanel();
            CheckBox casilla = null;
            // A non-null activo turns the heading into a CheckBox; null gives a plain heading, a
            // null CheckBox in the result and a body that stays enabled.
            if (activo.HasValue) {
                casilla = new CheckBox {
                    Content = cabecera,
                    IsChecked = activo,
                    FontSize = 12,
                    Margin = new Thickness(0, 0, 0, 8),
                    Foreground = ThemeBrush(propietario, "Placa.Window.Text"),
                };
                // The font is replaced only when the key resolves to a FontFamily.
                if (propietario.TryFindResource("Placa.Family.Text") is FontFamily placaFuenteTexto) casilla.FontFamily = placaFuenteTexto;
                // These cambio handlers are attached before the enable handlers below and run
                // first, so cambio still sees the body's previous IsEnabled.
                casilla.Checked += (s, e) => cambio?.Invoke();
                casilla.Unchecked += (s, e) => cambio?.Invoke();
                panel.Children.Add(casilla);
            } else {
                panel.Children.Add(CreateTextBlock(propietario, cabecera, "Wd.LabelH"));
            }

            if (!string.IsNullOrEmpty(descripcion)) {
                var curso = CreateTextBlock(propietario, descripcion, "Tm.Texto");
                curso.Margin = new Thickness(0, 0, 0, 10);
                panel.Children.Add(curso);
            }

            // Body panel for the caller's controls; it is always the last child, after the heading
            // and the optional description.
            var cuerpo = new StackPanel();
            panel.Children.Add(cuerpo);
            if (casilla != null) {
                // The starting state follows activo, which always has a value on this path.
                cuerpo.IsEnabled = activo.GetValueOrDefault();
                casilla.Checked += (s, e) => cuerpo.IsEnabled = true;
                casilla.Unchecked += (s, e) => cuerpo.IsEnabled = false;
            }
            borde.Child = panel;
            return (borde, casilla, cuerpo);
        }

        /// <summary>Fila de control: etiqueta a la izquierda con ancho fijo.</summary>
        public static UIElement CreateLabeledRow(FrameworkElement propietario, string etiqueta, UIElement control, double anchoEtiqueta = 96) {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(anchoEtiqueta) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.Children.Add(CreateTextBlock(propietario, etiqueta, "Wd.LabelH"));
            // The label stays in column 0 by default and the control moves to the second column,
            // which takes the remaining width; the control must not already have a parent, or
            // adding it fails.
            Grid.SetColumn(control, 1);
            grid.Children.Add(control);
            return grid;
        }

        /// <summary>Combo simple con índice seleccionado.</summary>
        public static ComboBox CreateComboBox(IEnumerable<string> datos, int valor, Action cambio = null) {
            var combo = new ComboBox();
            foreach (var d in datos) combo.Items.Add(d);
            // Out-of-range indexes are clamped, so 7 with three items selects index 2; with no
            // items nothing is selected. The selection is set before SelectionChanged is hooked,
            // so cambio is not called while building.
            if (combo.Items.Count > 0) combo.SelectedIndex = ValueHelpers.Clamp(valor, 0, combo.Items.Count - 1);
            combo.SelectionChanged += (s, e) => cambio?.Invoke();
            return combo;
        }

        /// <summary>
        /// Selector numérico: casilla de texto + unidad. Se escribe un valor o se usa la
        /// rueda del ratón; el valor queda acotado entre mínimo y máximo.
        /// </summary>
        public static (FrameworkElement control, Func<double> valor) CreateNumericInput(FrameworkElement propietario, double inicial, double paso, double min, double max, string unidad, Action cambio = null, string formato = "0.##") {
            // The initial text uses the invariant culture, so the default format writes 2.5 as
            // "2.5" and 1.234 as "1.23".
            var caja = new TextBox { Width = 62, TextAlignment = TextAlignment.Center,
                Text = inicial.ToString(formato, CultureInfo.InvariantCulture) };
            // Reads the value on demand: the text is trimmed and a comma becomes a dot, so "12,5"
            // reads as 12.5. A parsed value is clamped to min..max, while unparsable text returns
            // inicial unchanged.
            Func<double> valor = () => {
                double v;
                return double.TryParse((caja.Text ?? "").Trim().Replace(',', '.'),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                    ? ValueHelpers.Clamp(v, min, max) : inicial;
            };
            // Fires on every keystroke and also whenever the wheel rewrites the text.
            caja.TextChanged += (s, e) => cambio?.Invoke();
            caja.PreviewMouseWheel += (s, e) => {
                // Each wheel notch moves one paso from the value currently read, then clamps; with
                // 2.5, paso 0.5 and max 3, one notch up gives 3 and another stays at 3.
                caja.Text = ValueHelpers.Clamp(valor() + (e.Delta > 0 ? paso : -paso), min, max)
                    .ToString(formato, CultureInfo.InvariantCulture);
                // Marking the event handled keeps the wheel from also scrolling an enclosing
                // ScrollViewer.
                e.Handled = true;
            };
            var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            panel.Children.Add(caja);
            // The unit text is prefixed with Resources.Messages.bv().
            panel.Children.Add(CreateTextBlock(propietario, Resources.Messages.bv() + unidad, "Wd.LabelH"));
            return (panel, valor);
        }

        /// <summary>Casilla con frase descriptiva y nota opcional debajo.</summary>
        public static (System.Windows.UIElement control, CheckBox caja) CreateCheckRow(FrameworkElement propietario, string frase, bool marcada, string nota = null, Action cambio = null) {
            var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            // The check state is set before the handlers are attached, so building the row never
            // calls cambio.
            var caja = new CheckBox { Content = frase, IsChecked = marcada };
            caja.Checked += (s, e) => cambio?.Invoke();
            caja.Unchecked += (s, e) => cambio?.Invoke();
            panel.Children.Add(caja);
            if (!string.IsNullOrEmpty(nota)) {
                var texto = CreateTextBlock(propietario, nota, "Tm.Texto");
                texto.Margin = new Thickness(23, 4, 0, 0);
                panel.Children.Add(texto);
            }
            return (panel, caja);
        }

        /// <summary>Recuadro de aviso al pie del cuerpo; devuelve el texto para rellenarlo después.</summary>
        public static TextBlock AddStatusNote(FrameworkElement propietario, StackPanel cuerpo) {
            // Appended as the last child of cuerpo at call time, so anything added to cuerpo later
            // lands below it.
            var borde = new Border {
                Margin = new Thickness(0, 10, 0, 0),
                Padding = new Thickness(9, 7, 9, 7),
                CornerRadius = new CornerRadius(3),
                Background = ThemeBrush(propietario, "Wd.Surf1")
            };
            // Starts empty for callers to fill; the size and color set here are local values and
            // override whatever the Wd.Meta style sets for them.
            var texto = CreateTextBlock(propietario, "", "Wd.Meta");
            texto.FontSize = 11;
            texto.Foreground = ThemeBrush(propietario, "Wd.LabelM");
            borde.Child = texto;
            cuerpo.Children.Add(borde);
            return texto;
        }

        /// <summary>Pestaña del panel con contenido desplazable; devuelve el cuerpo.</summary>
        public static StackPanel AddTab(System.Windows.Controls.TabControl tabs, string encabezado) {
            // The returned StackPanel sits inside a ScrollViewer, so content taller than the tab
            // scrolls vertically; the new tab is appended after the existing ones.
            var scroll = new StackPanel();
            tabs.Items.Add(new System.Windows.Controls.TabItem {
                Header = encabezado,
                Content = new ScrollViewer {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Padding = new Thickness(14, 12, 14, 12),
                    Content = scroll
                }
            });
            return scroll;
        }

        /// <summary>Barra de sección con título y un panel horizontal para sus controles.</summary>
        public static (Border barra, StackPanel controles) CreateSectionBar(FrameworkElement propietario, string titulo, bool destacada = false) {
            var barra = new Border {
                Padding = new Thickness(12, 7, 12, 7),
                BorderBrush = ThemeBrush(propietario, "Wd.LineStrong")
            };
            // A highlighted bar gets top and bottom lines and the Wd.Surf0 background; a plain bar
            // gets only a bottom line on a transparent background.
            barra.BorderThickness = destacada ? new Thickness(0, 1, 0, 1) : new Thickness(0, 0, 0, 1);
            barra.Background = destacada ? ThemeBrush(propietario, "Wd.Surf0") : System.Windows.Media.Brushes.Transparent;
            var fila = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            var rotulo = CreateTextBlock(propietario, titulo, "Wd.LabelH");
            rotulo.Margin = new Thickness(0);
            rotulo.VerticalAlignment = VerticalAlignment.Center;
            fila.Children.Add(rotulo);
            // The controls start 20 units after the title, on the same line.
            var controles = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(20, 0, 0, 0) };
            fila.Children.Add(controles);
            barra.Child = fila;
            return (barra, controles);
        }

        /// <summary>Pie de ventana: indicador y texto de estado a la izquierda; cancelar y botón principal a la derecha.</summary>
        public static (Border pie, Ellipse indicador, TextBlock estado, Button aceptar) CreateStatusFooter(FrameworkElement propietario, string textoAceptar) {
            var pie = new Border {
                Background = ThemeBrush(propietario, "Wd.Surf0"),
                BorderBrush = ThemeBrush(propietario, "Wd.LineStrong"),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(16, 11, 16, 11)
            };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var izquierda = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The indicator starts with a fixed fill and is returned so callers can recolor it.
            var indicador = new Ellipse {
                Width = 8, Height = 8,
                Margin = new Thickness(0, 0, 8, 0),
                Fill = ToSolidBrush(Color.FromRgb(0x2E, 0x9E, 0x5B))
            };
            var estado = CreateTextBlock(propietario, "", "Wd.LabelH");
            // Long status text is cut with an ellipsis on one line instead of wrapping and making
            // the footer taller.
            estado.TextTrimming = TextTrimming.CharacterEllipsis;
            estado.TextWrapping = TextWrapping.NoWrap;
            izquierda.Children.Add(indicador);
            izquierda.Children.Add(estado);
            grid.Children.Add(izquierda);

            var botones = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // IsCancel lets Escape activate this button; it is not returned, and its text and
            // style key come from Resources.Messages.
            var cancelar = new Button { Content = Resources.Messages.aAo(), IsCancel = true };
            ApplyStyle(cancelar, propietario, Resources.Messages.aBa());
            // IsDefault lets Enter activate the main button, which is returned so callers can
            // attach its action.
            var aceptar = new Button { Content = textoAceptar, Margin = new Thickness(8, 0, 0, 0), MinWidth = 160, IsDefault = true };
            ApplyStyle(aceptar, propietario, Resources.Messages.aBB());
            botones.Children.Add(cancelar);
            botones.Children.Add(aceptar);
            Grid.SetColumn(botones, 1);
            grid.Children.Add(botones);

            pie.Child = grid;
            return (pie, indicador, estado, aceptar);
        }

        /// <summary>
        /// Rejilla de tres columnas en la fila indicada: pestañas a la izquierda, separador
        /// redimensionable y área de muestra a la derecha.
        /// </summary>
        public static (System.Windows.Controls.TabControl tabs, Grid lienzo) CreateSidePanel(FrameworkElement propietario, System.Windows.Controls.Grid panel, int fila) {
            // Columns: a 400-unit tabs column limited to 340 to 600, a 4-unit splitter column and
            // a remaining area of at least 320.
            var frontera = new System.Windows.Controls.Grid();
            frontera.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition {
                Width = new GridLength(400), MinWidth = 340, MaxWidth = 600
            });
            frontera.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(4) });
            frontera.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { MinWidth = 320 });
            Grid.SetRow(frontera, fila);
            panel.Children.Add(frontera);

            // ClipToBounds keeps the tabs from drawing past the left column when the splitter
            // shrinks it.
            var borde = new Border {
                Background = ThemeBrush(propietario, "Wd.Surf0"),
                ClipToBounds = true
            };
            var tabs = new System.Windows.Controls.TabControl();
            borde.Child = tabs;
            frontera.Children.Add(borde);

            // Stretching the splitter across its own column lets dragging it resize the columns on
            // both sides.
            var separador = new System.Windows.Controls.GridSplitter {
                Width = 4, HorizontalAlignment = HorizontalAlignment.Stretch
            };
            Grid.SetColumn(separador, 1);
            frontera.Children.Add(separador);

            var lienzo = new System.Windows.Controls.Grid {
                Background = ThemeBrush(propietario, "Placa.Window.Surface")
            };
            Grid.SetColumn(lienzo, 2);
            frontera.Children.Add(lienzo);
            // The right-hand Grid is returned empty for the caller to fill.
            return (tabs, lienzo);
        }

        /// <summary>Área dibujable sobre un fondo del tema en la fila indicada.</summary>
        public static Canvas CreatePlotCanvas(FrameworkElement propietario, System.Windows.Controls.Grid panel, int fila) {
            // The background border and the canvas are placed in the same row of panel, so the
            // canvas lies over the border, and the canvas margin insets the drawing area.
            var fondo = new System.Windows.Controls.Border {
                Background = ThemeBrush(propietario, "Wd.Surf0")
            };
            Grid.SetRow(fondo, fila);
            panel.Children.Add(fondo);

            // ClipToBounds hides shapes that fall outside the canvas; the transparent background,
            // unlike no background, lets the whole area take mouse input.
            var dibujo = new Canvas {
                ClipToBounds = true,
                Background = System.Windows.Media.Brushes.Transparent,
                Margin = new Thickness(16, 12, 16, 8)
            };
            Grid.SetRow(dibujo, fila);
            panel.Children.Add(dibujo);
            return dibujo;
        }

        /// <summary>
        /// Draws a circle of the given diameter centered on sitio by moving its top-left corner up
        /// and left by half the diameter; with no border brush or a thickness of 0, only the fill
        /// shows.
        /// </summary>
        public static void DrawDot(Canvas lienzo, System.Windows.Point sitio, double diametro,
                                         Brush fondo, Brush borde = null, double grueso = 0) {
            var punto = new Ellipse {
                Width = diametro, Height = diametro, Fill = fondo,
                Stroke = borde, StrokeThickness = grueso
            };
            Canvas.SetLeft(punto, sitio.X - diametro / 2);
            Canvas.SetTop(punto, sitio.Y - diametro / 2);
            lienzo.Children.Add(punto);
        }

        /// <summary>
        /// Same centering as DrawDot, for a square with slightly rounded corners.
        /// </summary>
        public static void DrawSquare(Canvas lienzo, System.Windows.Point sitio, double lado,
                                            Brush fondo, Brush borde = null, double grueso = 0) {
            var rotulo = new System.Windows.Shapes.Rectangle {
                Width = lado, Height = lado,
                RadiusX = 1.5, RadiusY = 1.5,
                Fill = fondo, Stroke = borde, StrokeThickness = grueso
            };
            Canvas.SetLeft(rotulo, sitio.X - lado / 2);
            Canvas.SetTop(rotulo, sitio.Y - lado / 2);
            lienzo.Children.Add(rotulo);
        }

        /// <summary>
        /// Round caps extend each end by half the thickness; when guiones is null, the line is
        /// solid.
        /// </summary>
        public static void DrawLine(Canvas lienzo, System.Windows.Point desde, System.Windows.Point hasta,
                                         Brush tinta, double grosor, System.Windows.Media.DoubleCollection guiones = null) {
            lienzo.Children.Add(new System.Windows.Shapes.Line {
                X1 = desde.X, Y1 = desde.Y, X2 = hasta.X, Y2 = hasta.Y,
                Stroke = tinta, StrokeThickness = grosor,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeDashArray = guiones
            });
        }

        /// <summary>
        /// Draws text centered on sitio rather than placing its top-left corner there.
        /// </summary>
        public static void DrawLabel(Canvas lienzo, System.Windows.Point sitio, string valor,
                                         Brush tinta, double corpo = 11) {
            var rotulo = new System.Windows.Controls.TextBlock {
                Text = valor, Foreground = tinta, FontSize = corpo,
                TextAlignment = TextAlignment.Center
            };
            // Measuring with unlimited space gives the block's natural size before it is on the
            // canvas, which the centering below needs.
            rotulo.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(rotulo, sitio.X - rotulo.DesiredSize.Width / 2);
            Canvas.SetTop(rotulo, sitio.Y - rotulo.DesiredSize.Height / 2);
            lienzo.Children.Add(rotulo);
        }

        /// <summary>
        /// Ajusta un conjunto de puntos del plano al lienzo conservando la proporción,
        /// centrado y con el margen indicado; el eje Y del plano se invierte.
        /// </summary>
        public sealed class FloorPlanMapper {
            /// <summary>
            /// _x0 and _y1 are the plan's minimum X and maximum Y, _s is the uniform scale, and _ox
            /// and _oy are the offsets that center the scaled extent.
            /// </summary>
            private readonly double _x0, _y1, _s, _ox, _oy;

            public FloorPlanMapper(IEnumerable<(double X, double Y)> pts, double ancho, double alto, double margen) {
                var lista = pts.ToList();
                // With no points the mapper scales by 1 with zero offsets, so ToCanvas returns (x,
                // -y).
                if (lista.Count == 0) { _s = 1; return; }
                double minX = lista.Min(p => p.X), maxX = lista.Max(p => p.X);
                double minY = lista.Min(p => p.Y), maxY = lista.Max(p => p.Y);
                // Spans are floored at 1e-6, so a set with a single X or a single Y value never
                // divides by zero.
                double escala = Math.Max(maxX - minX, 1e-6);
                double altoPlano = Math.Max(maxY - minY, 1e-6);
                // The smaller of the two fits wins, so the whole plan fits inside the margins with
                // the same scale on both axes.
                _s = Math.Min((ancho - 2 * margen) / escala, (alto - 2 * margen) / altoPlano);
                _x0 = minX; _y1 = maxY;
                _ox = (ancho - escala * _s) / 2;
                // Example: points (0,0) and (10,5) on a 300 by 200 canvas with margin 20 give
                // spans 10 and 5, scale min(26, 32) = 26, and offsets 20 and 35.
                _oy = (alto - altoPlano * _s) / 2;
            }

            /// <summary>
            /// Y is measured down from the plan's top edge, which flips the plan's upward Y to the
            /// canvas's downward Y; in the example, (0,0) maps to (20,165) and (10,5) to (280,35).
            /// </summary>
            public System.Windows.Point ToCanvas(double x, double y)
                => new System.Windows.Point(_ox + (x - _x0) * _s, _oy + (_y1 - y) * _s);
        }

        /// <summary>
        /// Dibuja cada recinto con su contorno relleno, traza los vanos con el color del
        /// interior y, si se pide, rotula los nombres bajo su centro.
        /// </summary>
        public static void DrawRooms(Canvas bloque, FloorPlanMapper vista, IEnumerable<RoomPlanData> espacios, bool rotulos = true) {
            // Rooms are drawn in three passes (outlines, then openings, then names), so each layer
            // lies over all of the previous one, including neighbouring rooms; espacios is
            // enumerated once per pass.
            var interior = ToSolidBrush(Piso, 255);
            var tinta = ToSolidBrush(Muro, 255);
            foreach (var s in espacios) {
                var col = new Polygon { Fill = interior, Stroke = tinta,
                    StrokeThickness = 2, StrokeLineJoin = PenLineJoin.Miter };
                // Contorno holds plan coordinates that are mapped through vista; the polygon
                // closes itself back to its first point.
                foreach (var p in s.Contorno) col.Points.Add(vista.ToCanvas(p.Item1, p.Item2));
                bloque.Children.Add(col);
            }
            // Each opening is a 4-unit line in the floor color drawn over the 2-unit outline,
            // which hides the wall stroke along the opening.
            foreach (var s in espacios)
                foreach (var (desde, hasta) in s.Vanos)
                    DrawLine(bloque, vista.ToCanvas(desde.Item1, desde.Item2), vista.ToCanvas(hasta.Item1, hasta.Item2),
                        interior, 4);
            if (!rotulos) return;
            var lineal = ToSolidBrush(Rotulos, 255);
            foreach (var espacio in espacios) {
                var sitio = vista.ToCanvas(espacio.Centro.Item1, espacio.Centro.Item2);
                // Names are centered 22 units below each room's mapped center.
                DrawLabel(bloque, new System.Windows.Point(sitio.X, sitio.Y + 22),
                    espacio.Nombre, lineal, 11);
            }
        }

        // Relleno de los recintos.
        private static readonly Color Piso = Color.FromRgb(0x2F, 0x2F, 0x2F);
        // Contorno de los recintos.
        private static readonly Color Muro = Color.FromRgb(0xB4, 0xB4, 0xB4);
        // Nombres de los recintos.
        private static readonly Color Rotulos = Color.FromRgb(0x9A, 0x9A, 0x9A);

        /// <summary>Color de marca por tipo.</summary>
        public static readonly Color ColorToma = Color.FromRgb(0x5C, 0x9D, 0xFF);
        /// <summary>Color de marca por tipo.</summary>
        public static readonly Color ColorInterruptor = Color.FromRgb(0xFF, 0xB3, 0x00);
        /// <summary>Color de marca por tipo.</summary>
        public static readonly Color ColorLuz = Color.FromRgb(0xFF, 0xE0, 0x66);
        /// <summary>Color de marca por tipo.</summary>
        public static readonly Color ColorTablero = Color.FromRgb(0xE0, 0x5A, 0x4F);

        /// <summary>Paleta por circuito.</summary>
        public static readonly System.Windows.Media.Color[] Circuitos = {
            Color.FromRgb(0x4E, 0xC9, 0xB0), Color.FromRgb(0xFF, 0xB3, 0x00),
            Color.FromRgb(0xFF, 0x6E, 0x6E), Color.FromRgb(0x5C, 0x9D, 0xFF),
            Color.FromRgb(0xC5, 0x86, 0xC0), Color.FromRgb(0x57, 0xC7, 0x7E),
            Color.FromRgb(0xF0, 0x8C, 0x80), Color.FromRgb(0xD7, 0xBA, 0x7D),
            Color.FromRgb(0x9C, 0xDC, 0xFE), Color.FromRgb(0xCE, 0x91, 0x78),
            Color.FromRgb(0xB5, 0xCE, 0xA8), Color.FromRgb(0xDC, 0xDC, 0xAA)
        };

        // -- Ajustes persistentes: por módulo, en ApplicationData --

        private static string Archivo => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            Resources.Messages.u(), Resources.Messages.aPg());

        /// <summary>Lee un ajuste del módulo indicado; si no existe devuelve el por defecto.</summary>
        public static T LoadSetting<T>(string modulo) where T : new() {
            // Any failure, such as an unreadable file, malformed JSON or a block that does not fit
            // T, is swallowed and yields a new T.
            try {
                if (!File.Exists(Archivo)) return new T();
                // The file is one JSON object with a property per module; each value stays a
                // JsonElement, and only the requested block is turned into T.
                var mapa = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, System.Text.Json.JsonElement>>(
                    File.ReadAllText(Archivo));
                if (mapa != null && mapa.TryGetValue(modulo, out var bloque)) {
                    var valor = System.Text.Json.JsonSerializer.Deserialize<T>(bloque);
                    // A JSON null block deserializes to null and is also replaced by a new T.
                    return valor != null ? valor : new T();
                }
            } catch { }
            return new T();
        }

        /// <summary>Guarda el ajuste del módulo indicado sin pisar el de los demás.</summary>
        public static void SaveSetting<T>(string modulo, T datos) {
            // The whole file is read, changed and rewritten on each save, and the entries of other
            // modules are carried over as they were read.
            try {
                Dictionary<string, System.Text.Json.JsonElement> mapa;
                // A missing file starts from an empty map.
                if (!File.Exists(Archivo)) mapa = new Dictionary<string, System.Text.Json.JsonElement>();
                else mapa = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, System.Text.Json.JsonElement>>(
                    File.ReadAllText(Archivo)) ?? new Dictionary<string, System.Text.Json.JsonElement>();
                // Adds or replaces only this module's entry.
                mapa[modulo] = System.Text.Json.JsonSerializer.SerializeToElement(datos);
                // Creates the settings folder on the first save; when the folder already exists,
                // this does nothing.
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Archivo));
                // Any exception, including one from parsing an existing file, ends the save
                // without writing and is not reported to the caller.
                File.WriteAllText(Archivo, System.Text.Json.JsonSerializer.Serialize(mapa,
                    new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            } catch { }
        }
    }
}
