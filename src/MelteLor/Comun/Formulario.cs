/*
 * Builds a modal WPF dialog from a list of declared entries, then hands back the answers through
 * typed read methods. Callers first declare entries such as numbers, yes/no boxes, choices, Revit
 * levels, types, bars and text, plus any previews or per-room keys. Each declaration takes its
 * starting value from the answers saved earlier under the form's title. Mostrar lays the entries
 * out on one scrolling page or on step pages, wires conditional visibility and a debounced
 * preview, and on acceptance validates, copies control state back into the entries and saves the
 * answers. Per-room values are a general snapshot plus per-room override dictionaries, swapped in
 * and out of the shared controls as the room selector changes. In test mode the values come from
 * ModoPrueba and are logged, and the dialog can be rendered to PNG files without being shown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using Annotations;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Grid = System.Windows.Controls.Grid;
using Image = System.Windows.Controls.Image;
using Panel = System.Windows.Controls.Panel;
using Orientation = System.Windows.Controls.Orientation;
using Visibility = System.Windows.Visibility;
using Messages = Resources.Messages;

namespace MelteLor.Comun
{
    /// <summary>
    /// All declarations must come before Mostrar, because Mostrar builds controls only for entries
    /// that exist at that point. Every read or condition that names a key not declared throws
    /// ArgumentException from Entrada.
    /// </summary>
    public sealed class Formulario
    {
        /// <summary>
        /// Width added to the window for the step rail when paging. It is also the base width of
        /// the control column in each row and the width budget for inline option segments.
        /// </summary>
        private const double AnchoPasos = 190;

        /// <summary>
        /// The WPF presentation and XAML namespaces, so that XamlReader.Parse can resolve the
        /// element names and x:Name in the template strings below.
        /// </summary>
        private const string Xmlns = "xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"";

        /// <summary>
        /// Step-style radio button template: a transparent border with a left accent bar and a
        /// highlighted background when checked, plus hover and focus colours taken from the theme's
        /// dynamic brushes.
        /// </summary>
        private const string PlantillaPaso = "<ControlTemplate TargetType=\"RadioButton\" " + Xmlns + "><Border x:Name=\"B\" Background=\"Transparent\" BorderBrush=\"Transparent\" BorderThickness=\"3,0,0,0\" Padding=\"9,7,8,7\" Margin=\"0,0,8,2\"><ContentPresenter/></Border><ControlTemplate.Triggers><Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"B\" Property=\"Background\" Value=\"{DynamicResource Brush.ControlHot}\"/></Trigger><Trigger Property=\"IsChecked\" Value=\"True\"><Setter TargetName=\"B\" Property=\"Background\" Value=\"{DynamicResource Brush.Highlight}\"/><Setter TargetName=\"B\" Property=\"BorderBrush\" Value=\"{DynamicResource Brush.Accent}\"/><Setter Property=\"FontWeight\" Value=\"SemiBold\"/></Trigger><Trigger Property=\"IsKeyboardFocused\" Value=\"True\"><Setter TargetName=\"B\" Property=\"BorderBrush\" Value=\"{DynamicResource Brush.AccentHot}\"/></Trigger></ControlTemplate.Triggers></ControlTemplate>";

        /// <summary>
        /// Card-style radio button template: a rounded bordered box whose border thickens to 2 when
        /// checked, with the padding reduced by one so the content does not shift.
        /// </summary>
        private const string PlantillaCuadro = "<ControlTemplate TargetType=\"RadioButton\" " + Xmlns + "><Border x:Name=\"B\" Background=\"{DynamicResource Brush.Control}\" BorderBrush=\"{DynamicResource Brush.Border}\" BorderThickness=\"1\" CornerRadius=\"4\" Padding=\"7\"><ContentPresenter/></Border><ControlTemplate.Triggers><Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"B\" Property=\"BorderBrush\" Value=\"{DynamicResource Brush.AccentHot}\"/></Trigger><Trigger Property=\"IsKeyboardFocused\" Value=\"True\"><Setter TargetName=\"B\" Property=\"BorderBrush\" Value=\"{DynamicResource Brush.AccentHot}\"/></Trigger><Trigger Property=\"IsChecked\" Value=\"True\"><Setter TargetName=\"B\" Property=\"Background\" Value=\"{DynamicResource Brush.Highlight}\"/><Setter TargetName=\"B\" Property=\"BorderBrush\" Value=\"{DynamicResource Brush.Accent}\"/><Setter TargetName=\"B\" Property=\"BorderThickness\" Value=\"2\"/><Setter TargetName=\"B\" Property=\"Padding\" Value=\"6\"/></Trigger></ControlTemplate.Triggers></ControlTemplate>";

        private readonly string _titulo;
        private readonly string _descripcion;
        /// <summary>
        /// Answers saved from the last accepted run of a form with the same title, keyed by entry
        /// key. Loaded once in the constructor, so every declaration can seed its default from it.
        /// </summary>
        private readonly Dictionary<string, string> _recordados;
        /// <summary>
        /// Preview builders get this form so they can call the Leer methods. They return the scene
        /// and a warning line that is shown under the viewer.
        /// </summary>
        private Func<Formulario, (Visor3DEscena, string)>? _vista3D;
        private Func<Formulario, (Visor2DEscena, string)>? _vista2D;
        /// <summary>
        /// Layer names for the 3D viewer. They are applied only when exactly four are given.
        /// </summary>
        private string[]? _capas3D;
        private string? _textoVacio;
        /// <summary>
        /// Key of the room whose values are shown in the controls right now; null means the general
        /// values are shown.
        /// </summary>
        private string? _actual;
        /// <summary>
        /// Set by CrearSelectorHabitaciones. It refreshes the selector's labels, help text, buttons
        /// and which rows are editable after any change to rooms or overrides.
        /// </summary>
        private Action? _alCambiarHabitaciones;
        /// <summary>
        /// The room combo. Index 0 is the all-rooms item and index k+1 is _habitaciones[k].
        /// </summary>
        private ComboBox? _selector;
        private readonly List<FormEntry> _entradas = new List<FormEntry>();
        private string _textoEstribos = Messages.hV();
        private List<(string Clave, string Nombre)> _habitaciones = new List<(string Clave, string Nombre)>();
        /// <summary>
        /// Keys that may differ per room. Only these keys are snapshotted into _general and
        /// _propios.
        /// </summary>
        private HashSet<string> _clavesHab = new HashSet<string>();
        /// <summary>
        /// Values of the per-room keys shared by every room that has no override of its own.
        /// </summary>
        private Dictionary<string, SavedValue> _general = new Dictionary<string, SavedValue>();
        /// <summary>
        /// Per-room overrides keyed by room key. Each dictionary holds every per-room key, not only
        /// the ones that differ. A room with no entry uses _general.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, SavedValue>> _propios = new Dictionary<string, Dictionary<string, SavedValue>>();
        /// <summary>
        /// A no-op until a preview exists. Mostrar then replaces it with a restart of the debounce
        /// timer, so room actions can ask for a redraw.
        /// </summary>
        private Action _pedirVista = () => { };

        /// <summary>
        /// Absolute resource URI of the theme dictionary, built around this assembly's name.
        /// ApplyTheme merges it into each window.
        /// </summary>
        private static readonly string Tema = Messages.aTs() + typeof(Formulario).Assembly.GetName().Name + Messages.Tm();
        /// <summary>
        /// Parsed templates keyed by their XAML text and shared by all forms, so each template
        /// string is parsed once.
        /// </summary>
        private static readonly Dictionary<string, ControlTemplate> Plantillas = new Dictionary<string, ControlTemplate>();

        /// <summary>
        /// Requested width of the data column. Layout code always uses at least 460, and any width
        /// beyond 460 widens the control column of each row.
        /// </summary>
        public double Ancho { get; set; } = 460;

        /// <summary>
        /// Etiqueta del botón de aceptación (p. ej. "Crear vigas"). Si queda vacía se
        /// usa la etiqueta por defecto.
        /// </summary>
        public string BotonAceptar { get; set; } = "";

        /// <summary>
        /// The title is also the storage key for remembered answers, so two forms with the same
        /// title read and overwrite the same saved set.
        /// </summary>
        public Formulario(string titulo, string descripcion)
        {
            _titulo = titulo;
            _descripcion = descripcion;
            _recordados = AnswerStore.LoadAnswers(titulo);
        }

        /// <summary>
        /// True when either preview is set. It turns off paging and adds the side panel.
        /// </summary>
        private bool HayVista => _vista3D != null || _vista2D != null;

        /// <summary>Vista 3D en vivo a la derecha de los datos.</summary>
        public void Vista3D(Func<Formulario, (Visor3DEscena, string)> armar, string textoEstribos = "Estribos",
                            string[]? capas = null, string? textoVacio = null)
        {
            _vista3D = armar;
            _textoEstribos = textoEstribos;
            // Only the 3D viewer uses the layers; Mostrar ignores them unless there are exactly
            // four.
            _capas3D = capas;
            _textoVacio = textoVacio;
        }

        /// <summary>Vista 2D en vivo a la derecha de los datos.</summary>
        public void Vista2D(Func<Formulario, (Visor2DEscena, string)> armar, string? textoVacio = null)
        {
            // If both previews are set, Mostrar builds only the 3D one. The empty-scene text is
            // shared, so the last of the two calls wins.
            _vista2D = armar;
            _textoVacio = textoVacio;
        }

        /// <summary>
        /// A heading with no key. When paging, each heading starts a new step page.
        /// </summary>
        public void Seccion(string texto) => _entradas.Add(new FormEntry(EntryKind.Seccion, "", texto));

        /// <summary>Un párrafo explicativo.</summary>
        public void Nota(string texto) => _entradas.Add(new FormEntry(EntryKind.Nota, "", texto));

        /// <summary>Lo que sigue queda plegado bajo un enlace hasta que se abre.</summary>
        public void MasOpciones(string texto = "Más opciones")
            => _entradas.Add(new FormEntry(EntryKind.Mas, "", texto));

        /// <summary>
        /// Cards are declared as an ordinary option, so saved answers and reads by index work the
        /// same way. Attaching the card list to the entry just added is what makes CrearControl
        /// render cards instead of a combo or segments.
        /// </summary>
        public void Cuadros(string clave, string etiqueta, IReadOnlyList<Cuadro> opciones,
                            int porDefecto = 0, bool recordar = true)
        {
            Opcion(clave, etiqueta, opciones.Select(o => o.Texto).ToList(), porDefecto, recordar);
            _entradas[_entradas.Count - 1].Cuadros = opciones.ToList();
        }

        /// <summary>
        /// Esconde lo que no aplica SIN sacarlo del formulario: sus valores
        /// siguen leyéndose.
        ///
        /// Si todo lo que hay bajo un título se esconde, el título se esconde
        /// también.
        /// </summary>
        public void MostrarSi(string clave, string controlador, params int[] valores)
            => Entrada(clave).Condicion = (controlador, valores);

        /// <summary>Un número (por defecto, en cm).</summary>
        public void Numero(string clave, string etiqueta, double porDefecto, string unidad = "cm")
        {
            // A saved answer is parsed with the invariant culture. If it is missing or cannot be
            // parsed, the default is kept.
            var v = porDefecto;
            if (_recordados.TryGetValue(clave, out var r) &&
                double.TryParse(r, NumberStyles.Float, CultureInfo.InvariantCulture, out var n)) v = n;
            _entradas.Add(new FormEntry(EntryKind.Numero, clave, etiqueta) { Unidad = unidad, Numero = v });
        }

        /// <summary>Niveles del proyecto por cota; de partida, <paramref name="preferido"/>.</summary>
        /// <param name="permitirNinguno">Añade el primero un elemento nulo (ningún nivel).</param>
        public void Nivel(string clave, string etiqueta, Document doc,
                          bool permitirNinguno = false, ElementId? preferido = null)
        {
            // Levels sorted by elevation, lowest first.
            var niveles = new FilteredElementCollector(doc).OfClass(typeof(Level))
                .Cast<Level>().OrderBy(l => l.Elevation).Cast<Element>().ToList();
            var entrada = new FormEntry(EntryKind.Lista, clave, etiqueta);
            // The null item goes first, so with permitirNinguno every level index moves up by one
            // and index 0 reads back as no level.
            if (permitirNinguno) entrada.Elementos.Add(null);
            entrada.Elementos.AddRange(niveles);
            // A preferred id that is not in the list gives -1 from FindIndex, which Math.Max turns
            // into 0.
            int def = preferido == null ? 0
                : Math.Max(0, entrada.Elementos.FindIndex(e => e?.Id == preferido));
            // A remembered level name takes priority over the preferred level.
            entrada.Indice = Restaurar(clave, entrada.Elementos, def);
            _entradas.Add(entrada);
        }

        /// <summary>
        /// Tipos de la clase <typeparamref name="T"/>, ordenados por nombre.
        /// </summary>
        /// <param name="preferirNombreQueContenga">
        /// Se parte del primer tipo cuyo nombre lo contiene; en barras, si ninguno lo
        /// contiene, del de diámetro más próximo al que dice el texto.
        /// </param>
        public void Tipo<T>(string clave, string etiqueta, Document doc,
                            Func<T, bool>? filtro = null,
                            string? preferirNombreQueContenga = null) where T : ElementType
        {
            // Keeps the types that pass the optional filter and sorts them by name with a
            // culture-aware, case-insensitive comparison.
            var tipos = new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>()
                .Where(t => filtro == null || filtro(t)).OrderBy(t => t.Name,
                    StringComparer.CurrentCultureIgnoreCase).Cast<Element>().ToList();
            var entrada = new FormEntry(EntryKind.Lista, clave, etiqueta);
            entrada.Elementos.AddRange(tipos);
            int porDefecto = 0;
            if (!string.IsNullOrEmpty(preferirNombreQueContenga))
            {
                // The first type whose name contains the text, ignoring case and accents.
                var i = tipos.FindIndex(e => ContainsIgnoringAccents(e.Name, preferirNombreQueContenga!));
                // Ninguna barra lo nombra: la de diámetro más próximo al que dice el texto, si lo dice.
                if (i < 0 && typeof(RebarBarType).IsAssignableFrom(typeof(T))
                          && Diametro(preferirNombreQueContenga!) is { } mm)
                    i = tipos.Select((t, p) => (p, d: Math.Abs(((RebarBarType)t!).BarModelDiameter * 304.8 - mm)))
                        .OrderBy(x => x.d).Select(x => x.p).DefaultIfEmpty(-1).First();
                // With no name match and no diameter fallback, i stays -1 and the first type is
                // the default.
                if (i >= 0) porDefecto = i;
            }
            entrada.Indice = Restaurar(clave, entrada.Elementos, porDefecto);
            _entradas.Add(entrada);
        }

        /// <summary>El diámetro en mm que dice un texto, en milímetros o en pulgadas; null si no lo dice.</summary>
        internal static double? Diametro(string o)
        {
            // Normalises the text by trimming it and replacing two marker substrings with
            // Messages.bu() before parsing.
            var s = o.Trim().Replace(Messages.UP(), Messages.bu()).Replace(Messages.Un(), Messages.bu()).Trim();
            var u = CultureInfo.InvariantCulture;
            // A number followed by the two-character suffix is taken as millimetres, with a comma
            // accepted as the decimal separator.
            if (s.EndsWith(Messages.UZ(), StringComparison.OrdinalIgnoreCase) &&
                double.TryParse(s.Substring(0, s.Length - 2).Trim().Replace(',', '.'), NumberStyles.Float, u, out var mm)) return mm;
            // A fraction "n/d" is taken as inches and converted at 25.4 mm each; for example "1/2"
            // gives 0.5 × 25.4 = 12.7 mm. A zero denominator is rejected.
            var tr = s.Split('/');
            if (tr.Length == 2 && double.TryParse(tr[0], NumberStyles.Float, u, out var n) &&
                double.TryParse(tr[1], NumberStyles.Float, u, out var d) && d > 0) return n / d * 25.4;
            // One literal text maps to 25.4 mm; anything else means no diameter.
            return s == Messages.akd() ? 25.4 : (double?)null;
        }

        public void SiNo(string clave, string etiqueta, bool porDefecto)
        {
            // Saved values are written with bool.ToString, which bool.TryParse reads back.
            // Anything else keeps the default.
            bool v = porDefecto;
            if (_recordados.TryGetValue(clave, out var r) && bool.TryParse(r, out var b)) v = b;
            _entradas.Add(new FormEntry(EntryKind.SiNo, clave, etiqueta) { Booleano = v });
        }

        /// <summary>
        /// The option is remembered by its text, not its index. Reordering the options keeps the
        /// answer, while a renamed option falls back to porDefecto, which is not range-checked
        /// here.
        /// </summary>
        public void Opcion(string clave, string etiqueta, IReadOnlyList<string> opciones,
                           int porDefecto = 0, bool recordar = true)
        {
            var e = new FormEntry(EntryKind.Texto, clave, etiqueta);
            e.Textos.AddRange(opciones);
            e.Indice = porDefecto;
            if (recordar && _recordados.TryGetValue(clave, out var r))
            {
                var i = e.Textos.IndexOf(r);
                if (i >= 0) e.Indice = i;
            }
            _entradas.Add(e);
        }

        public void Cadena(string clave, string etiqueta, string porDefecto = "", bool recordar = true)
        {
            // With recordar false the saved text is ignored, but GuardarRespuestas still writes it
            // on acceptance.
            var v = recordar && _recordados.TryGetValue(clave, out var r) ? r : porDefecto;
            _entradas.Add(new FormEntry(EntryKind.Cadena, clave, etiqueta) { Cadena = v });
        }

        /// <summary>
        /// Una lista de elementos de Revit, que se muestran con su familia y tipo.
        /// </summary>
        public void Lista(string clave, string etiqueta, IReadOnlyList<Element> elementos, int porDefecto = 0)
        {
            // The default is clamped into the list range before restoring. An empty list ends with
            // Indice -1 from Restaurar.
            var e = new FormEntry(EntryKind.Lista, clave, etiqueta);
            e.Elementos.AddRange(elementos);
            e.Indice = Restaurar(clave, e.Elementos, ValueHelpers.Clamp(porDefecto, 0, Math.Max(0, elementos.Count - 1)));
            _entradas.Add(e);
        }

        /// <summary>
        /// Las claves indicadas pueden tomar valores propios en cada habitación;
        /// las demás son comunes a todas.
        /// </summary>
        public void PorHabitacion(IReadOnlyList<(string Clave, string Nombre)> habitaciones, params string[] claves)
        {
            // Replaces any earlier rooms and keys. The selector appears where this call falls
            // among the entries. The keys must belong to declared entries by the time Mostrar
            // runs, because snapshots look each one up with Entrada.
            _habitaciones = habitaciones.ToList();
            _clavesHab = new HashSet<string>(claves);
            _entradas.Add(new FormEntry(EntryKind.Habitaciones, "", Messages.asv()));
        }

        /// <summary>Lista de barras por diámetro, con la más próxima al cm dado.</summary>
        public void Barra(string clave, string etiqueta, Document doc, double cm)
        {
            // Only bar types with a positive nominal diameter, sorted by that diameter.
            var tipos = new FilteredElementCollector(doc).OfClass(typeof(RebarBarType))
                .Cast<RebarBarType>().Where(t => t.BarNominalDiameter > 0).OrderBy(t => t.BarNominalDiameter).ToList();
            // The default is the bar with the smallest BarTypeInfo.Distancia to the given value;
            // cm / 30.48 turns centimetres into feet, Revit's internal length unit.
            var defecto = tipos.OrderBy(t => BarTypeInfo.Distancia(t, cm / 30.48)).FirstOrDefault();
            Lista(clave, etiqueta, tipos.Cast<Element>().ToList(), defecto is null ? 0 : tipos.IndexOf(defecto));
        }

        /// <summary>
        /// Returns true when the user accepts. In test mode it can return without showing anything:
        /// values are applied and logged, and only a capture path makes it build the window and
        /// render it to files.
        /// </summary>
        public bool Mostrar(Autodesk.Revit.UI.UIApplication app)
        {
            // The capture path comes from a test value. When it is absent, test mode stops right
            // after applying the values. Outside test mode, with per-room keys, the declared
            // values are snapshotted into _general before any room is chosen.
            string? captura = null;
            if (ModoPrueba.Activo)
            {
                AplicarValoresPrueba();
                if (!ModoPrueba.Valores.TryGetValue(Messages.asW(), out captura)) return true;      // ya escritos: sin diálogo
            }
            else if (_clavesHab.Count > 0) _general = TomarDelFormulario();

            // A partir de tres grupos y doce respuestas, cada grupo en su paso: un asistente,
            // no un formulario infinito. Con vista no se pagina.
            bool paginar = !HayVista
                        && _entradas.Count(e => e.Clase == EntryKind.Seccion) >= 3
                        && _entradas.Count(es => es.Clave.Length > 0 && !es.Condicion.HasValue) >= 12;
            // La geometría en vivo: datos a la izquierda, geometría a la derecha.
            var conVista = (_vista3D != null || _vista2D != null) ? 640 : 0;
            // Width is the data column plus 640 for a preview plus 190 for the step rail. For
            // example, Ancho 460 with a preview and no paging gives 1100. Height follows the
            // content but is capped at 80 below the work area.
            var ventana = new Window
            {
                Title = _titulo,
                Width = Math.Max(460, Ancho) + conVista + (paginar ? AnchoPasos : 0),
                SizeToContent = SizeToContent.Height,
                MaxHeight = SystemParameters.WorkArea.Height - 80,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false
            };
            ApplyTheme(ventana);
            // Setting the owner through Revit's main window handle lets CenterOwner centre the
            // dialog on Revit and keeps it in front of Revit.
            new System.Windows.Interop.WindowInteropHelper(ventana).Owner = app.MainWindowHandle;

            var panel = new DockPanel { Margin = new Thickness(20, 18, 20, 16) };
            ventana.Content = panel;

            var arriba = new StackPanel();
            DockPanel.SetDock(arriba, Dock.Top);
            arriba.Children.Add(new TextBlock
            {
                Text = _titulo,
                FontSize = 17,
                FontWeight = FontWeights.SemiBold,
                Foreground = FindBrush(ventana, Messages.aAT())
            });
            // The description is split at the help separator: the first part always shows, and the
            // rest becomes the collapsible detail.
            var (principal, detalle) = SplitLabelAndHelp(_descripcion);
            if (!string.IsNullOrWhiteSpace(principal))
            {
                arriba.Children.Add(new TextBlock
                {
                    Text = principal,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 6, 0, detalle.Length > 0 ? 2 : 12),
                    Foreground = FindBrush(ventana, Messages.xb())
                });
            }
            // When there is detail, the main paragraph keeps a 2-pixel bottom margin instead of 12
            // so the toggle link sits right under it.
            if (detalle.Length > 0)
            {
                // El detalle queda escondido hasta que se pide.
                var resto = new TextBlock
                {
                    Text = detalle,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 11.5,
                    Margin = new Thickness(0, 4, 0, 0),
                    Foreground = FindBrush(ventana, Messages.xb()),
                    Visibility = Visibility.Collapsed
                };
                var mas = new TextBlock
                {
                    Text = Messages.asw(),
                    FontSize = 11.5,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    TextDecorations = TextDecorations.Underline,
                    Foreground = FindBrush(ventana, Messages.xb()),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 0, 0, 0)
                };
                // The same link both shows and hides the detail and swaps its own text to match.
                mas.MouseLeftButtonUp += (_, _) =>
                {
                    bool ver = resto.Visibility != Visibility.Visible;
                    resto.Visibility = ver ? Visibility.Visible : Visibility.Collapsed;
                    mas.Text = ver ? Messages.bVJ() : Messages.asw();
                };
                arriba.Children.Add(mas);
                arriba.Children.Add(resto);
                arriba.Children.Add(new Border { Height = 10 });
            }
            // DockPanel gives space in the order children are added, so the top, bottom and side
            // parts are added before the ScrollViewer, which comes last and takes the remaining
            // space.
            panel.Children.Add(arriba);

            // Los botones van FUERA del área con barra (al fondo de la ventana).
            var botones = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };
            DockPanel.SetDock(botones, Dock.Bottom);
            // IsCancel makes Esc and this button close the dialog with DialogResult false.
            var cancelar = new Button
            {
                Content = Messages.aAo(),
                MinWidth = 90,
                Margin = new Thickness(0, 0, 8, 0),
                IsCancel = true
            };
            // Added to the button row only when paging. ShowPage hides it on the last step.
            var siguiente = new Button { Content = Messages.asX(), MinWidth = 100, Margin = new Thickness(0, 0, 8, 0) };
            // IsDefault lets Enter trigger acceptance.
            var aceptar = new Button
            {
                Content = string.IsNullOrWhiteSpace(BotonAceptar) ? Messages.asx() : BotonAceptar,
                MinWidth = 110,
                IsDefault = true
            };
            ApplyStyle(cancelar, ventana, Messages.aBa());
            ApplyStyle(siguiente, ventana, Messages.aBa());
            ApplyStyle(aceptar, ventana, Messages.aBB());
            botones.Children.Add(cancelar);
            if (paginar) botones.Children.Add(siguiente);
            botones.Children.Add(aceptar);
            panel.Children.Add(botones);

            // Docked to the bottom after the buttons, so it sits just above them. Acceptance
            // writes validation messages here.
            var error = new TextBlock
            {
                Foreground = FindBrush(ventana, Messages.aaC()),
                TextWrapping = TextWrapping.Wrap
            };
            DockPanel.SetDock(error, Dock.Bottom);
            panel.Children.Add(error);

            Visor3DAcero? visor = null;
            Visor2D? visor2D = null;
            TextBlock? avisoVista = null;
            // Only one viewer is built; the 3D builder takes priority when both are set.
            if (_vista3D != null || _vista2D != null)
            {
                FrameworkElement envoltorio;
                if (_vista3D != null)
                {
                    visor = new Visor3DAcero { Height = 560, TextoEstribos = _textoEstribos };
                    // The pattern match also rejects a null layer array.
                    if (_capas3D is { Length: 4 })
                        visor.Capas(_capas3D[0], _capas3D[1], _capas3D[2], _capas3D[3]);
                    if (_textoVacio != null) visor.TextoVacio = _textoVacio;
                    envoltorio = visor;
                }
                else
                {
                    visor2D = new Visor2D { Height = 560 };
                    if (_textoVacio != null) visor2D.TextoVacio = _textoVacio;
                    envoltorio = visor2D;
                }
                avisoVista = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 11,
                    Margin = new Thickness(0, 6, 0, 0),
                    Foreground = FindBrush(ventana, Messages.xb())
                };
                // 620 wide plus the 20 left margin equals the 640 added to the window width.
                var lateral = new StackPanel { Width = 620, Margin = new Thickness(20, 0, 0, 0) };
                lateral.Children.Add(new Border
                {
                    Child = envoltorio,
                    CornerRadius = new CornerRadius(6),
                    ClipToBounds = true
                });
                lateral.Children.Add(avisoVista);
                DockPanel.SetDock(lateral, Dock.Right);
                panel.Children.Add(lateral);
            }

            // Las páginas. Cada una es un StackPanel a la misma cota: se cambia la
            // visibilidad y el contenido no se mide dos veces.
            var paginas = ArmarPaginas(ventana, paginar);
            // The scroll area holds the entries. It is added last, so it fills what the header,
            // buttons, rail and preview leave.
            var desplazar = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            // A no-op without paging, so the validation and capture code can call irA(page) in
            // both layouts.
            Action<int> irA = _ => { };
            if (paginar)
            {
                // All pages share one grid cell. Hidden, unlike Collapsed, keeps every page in the
                // layout, so the grid stays as tall as the tallest page and the window does not
                // resize between steps.
                var grid = new Grid();
                foreach (var p in paginas) grid.Children.Add(p.Panel);
                desplazar.Content = grid;

                var lista = new StackPanel();
                DockPanel.SetDock(lista, Dock.Left);
                var rail = new Border
                {
                    Child = lista, Width = 174, Margin = new Thickness(0, 0, 16, 0),
                    BorderBrush = FindBrush(ventana, Messages.aAO()), BorderThickness = new Thickness(0, 0, 1, 0)
                };
                DockPanel.SetDock(rail, Dock.Left);
                panel.Children.Add(rail);

                var pasos = new List<RadioButton>();
                // Shows only page n. It checks the matching step only if that step is not already
                // checked, which stops the Checked handler from calling back into ShowPage a
                // second time.
                void ShowPage(int n)
                {
                    for (int k = 0; k < paginas.Count; k++)
                        paginas[k].Panel.Visibility = k == n ? Visibility.Visible : Visibility.Hidden;
                    if (!pasos[n].IsChecked.GetValueOrDefault()) pasos[n].IsChecked = true;
                    siguiente.Visibility = n < paginas.Count - 1 ? Visibility.Visible : Visibility.Collapsed;
                    desplazar.ScrollToTop();
                }
                irA = ShowPage;
                // Moves to the step after the checked one, clamped to the last page. If no step
                // were checked, FindIndex gives -1 and this moves to page 0.
                void SiguientePaso(object _, RoutedEventArgs __) =>
                    ShowPage(Math.Min(paginas.Count - 1, pasos.FindIndex(p => p.IsChecked == true) + 1));

                for (int k = 0; k < paginas.Count; k++)
                {
                    // Copies the loop index so each Checked handler keeps its own page number.
                    int i = k;
                    var titulo = new DockPanel();
                    var numero = new TextBlock
                    {
                        Text = (k + 1).ToString(CultureInfo.InvariantCulture),
                        Width = 18,
                        Foreground = FindBrush(ventana, Messages.xb())
                    };
                    DockPanel.SetDock(numero, Dock.Left);
                    titulo.Children.Add(numero);
                    titulo.Children.Add(new TextBlock { Text = paginas[k].Titulo, TextWrapping = TextWrapping.Wrap });
                    var paso = new RadioButton
                    {
                        Content = titulo,
                        GroupName = Messages.asY(),
                        Template = Plantilla(Messages.asy()),
                        Foreground = FindBrush(ventana, Messages.aAT()),
                        Cursor = System.Windows.Input.Cursors.Hand
                    };
                    // Goes through irA rather than ShowPage directly; irA holds ShowPage by this
                    // point.
                    paso.Checked += (_, _) => irA(i);
                    pasos.Add(paso);
                    lista.Children.Add(paso);
                }

                siguiente.Click += SiguientePaso;
                // Opens on the first page and so checks the first step.
                irA(0);
            }
            else desplazar.Content = paginas[0].Panel;
            panel.Children.Add(desplazar);

            // Must run after the pages are built, because conditions work on each entry's Fila and
            // controls.
            Refrescar();

            // Test mode can open on a room. An unknown room key makes FindIndex return -1, which
            // selects index 0, the all-rooms item. Setting the index fires the selector's
            // SelectionChanged, which switches rooms.
            string? hab0 = null;
            if (ModoPrueba.Activo && ModoPrueba.Valores.TryGetValue(Messages.asZ(), out hab0))
                if (_selector != null) _selector.SelectedIndex = 1 + _habitaciones.FindIndex(h => h.Clave == hab0);

            Action? refrescarVista = null;
            if (visor != null || visor2D != null)
            {
                // Debounce: each change restarts a 350 ms timer, so the preview is rebuilt once,
                // 350 ms after the last change.
                var espera = new System.Windows.Threading.DispatcherTimer
                { Interval = TimeSpan.FromMilliseconds(350) };
                refrescarVista = () =>
                {
                    espera.Stop();
                    // Copies the controls into the entries first, so a builder that calls the Leer
                    // methods sees what is on screen.
                    Recoger();
                    // Errors from a builder are shown in the warning line under the viewer and
                    // never escape the timer tick.
                    try
                    {
                        string aviso;
                        if (_vista3D != null && visor != null)
                        {
                            var (escena, a) = _vista3D(this);
                            visor.Escena = escena;
                            aviso = a;
                        }
                        else
                        {
                            var (escena, a) = _vista2D!(this);
                            visor2D!.Escena = escena;
                            aviso = a;
                        }
                        avisoVista!.Text = aviso;
                    }
                    catch (Exception ex) { avisoVista!.Text = Messages.bVj() + ex.Message; }
                };
                espera.Tick += (_, _) => refrescarVista();

                // Cambiar de habitación o aplicar valores vuelve a pedir la vista.
                _pedirVista = () => { espera.Stop(); espera.Start(); };

                // Every text box and every choice control restarts the timer.
                foreach (var e in _entradas)
                {
                    if (e.Caja != null) e.Caja.TextChanged += (_, _) => { espera.Stop(); espera.Start(); };
                    e.OnChanged(() => { espera.Stop(); espera.Start(); });
                }
                // The first preview is drawn once the window has loaded, without waiting for a
                // change.
                ventana.Loaded += (_, _) => refrescarVista();
                // Stops the timer so no tick runs a builder after the dialog has closed.
                ventana.Closed += (_, _) => espera.Stop();
            }

            // Numbers are checked first. The first one that fails to parse shows an error, moves
            // to its page, focuses its box and leaves the dialog open.
            aceptar.Click += (_, _) =>
            {
                foreach (var numero in _entradas.Where(x => x.Clase == EntryKind.Numero))
                {
                    if (!double.TryParse((numero.Caja?.Text ?? "").Trim().Replace(',', '.'), NumberStyles.Float,
                            CultureInfo.InvariantCulture, out var v))
                    {
                        error.Text = Messages.bVI() + numero.Etiqueta + Messages.ajT();
                        irA(numero.Pagina);
                        numero.Caja?.Focus();
                        return;
                    }
                    numero.Numero = v;
                }
                foreach (var cadena in _entradas.Where(x => x.Clase == EntryKind.Cadena))
                    cadena.Cadena = cadena.Caja?.Text ?? "";
                // Copies the chosen index of every combo or radio group and the state of every
                // check box into the entries.
                foreach (var entrada in _entradas)
                {
                    if (entrada.Combo != null || entrada.Radios != null) entrada.Indice = entrada.CurrentIndex();
                    if (entrada.Casilla != null) entrada.Booleano = entrada.Casilla.IsChecked.GetValueOrDefault();
                }
                // Saves the shown room's edits as its override, loads the general values back into
                // the entries and sets _actual to null. After acceptance the entries hold the
                // general values and Valor(clave, null) reads them.
                if (_clavesHab.Count > 0) CambiarHabitacion(null);
                // A list that has items but no selection blocks acceptance. An empty list is
                // allowed and reads back as null.
                if (_entradas.Any(x => x.Clase == EntryKind.Lista && x.Elementos.Count > 0 && x.Indice < 0))
                {
                    error.Text = Messages.bVi();
                    return;
                }
                // Answers are saved only on a valid acceptance; setting DialogResult then closes
                // the modal window.
                GuardarRespuestas();
                ventana.DialogResult = true;
            };

            // Renders one image per page, or one image when not paging. Each paged file name gets
            // the page number, counting from 1, inserted before a new extension.
            if (captura != null)
            {
                // Modo prueba con captura: una imagen por página, sin abrir el diálogo.
                for (int k = 0; k < (paginar ? paginas.Count : 1); k++)
                {
                    irA(k);
                    Capturar(ventana, panel, refrescarVista,
                        paginar ? Path.ChangeExtension(captura, null) + Messages.wg() + (k + 1).ToString() + Messages.tW() : captura);
                }
                // The result in capture mode comes only from whether a particular test key is
                // present.
                return !ModoPrueba.Valores.ContainsKey(Messages.asz());
            }
            // A window closed without a result gives null, which counts as false.
            return ventana.ShowDialog().GetValueOrDefault();
        }

        /// <summary>
        /// Entries before the first heading go on a page with a default title. If a heading arrives
        /// while that first page is still empty, the heading renames it instead of opening a second
        /// page.
        /// </summary>
        private List<(string Titulo, StackPanel Panel)> ArmarPaginas(Window ventana, bool paginar)
        {
            var actual = new StackPanel();
            var paginas = new List<(string Titulo, StackPanel Panel)> { (Messages.aTA(), actual) };
            var destino = actual;
            for (int i = 0; i < _entradas.Count; i++)
            {
                var e = _entradas[i];
                if (e.Clase == EntryKind.Seccion)
                {
                    if (paginar)
                    {
                        // Test: still only one page and nothing added to it yet.
                        if (paginas.Count == 1 && actual.Children.Count == 0)
                            paginas[0] = (e.Etiqueta, actual);
                        else
                        {
                            actual = new StackPanel();
                            paginas.Add((e.Etiqueta, actual));
                        }
                        // With paging, the heading becomes the page's own large title instead of
                        // an ordinary section row.
                        actual.Children.Add(new TextBlock
                        {
                            Text = e.Etiqueta,
                            FontSize = 15,
                            FontWeight = FontWeights.SemiBold,
                            Foreground = FindBrush(ventana, Messages.aAT()),
                            Margin = new Thickness(0, 0, 0, 8)
                        });
                    }
                    else actual.Children.Add(CrearFila(e, ventana));
                    // Each heading sends later entries back to the page itself, which ends any
                    // "more options" fold opened in the previous section.
                    destino = actual;
                }
                else
                {
                    // Records the page so acceptance can jump to an entry that fails validation.
                    e.Pagina = paginas.Count - 1;
                    // Entries after this one go into the collapsed panel until the next heading.
                    if (e.Clase == EntryKind.Mas)
                        destino = CrearDesplegable(e.Etiqueta, actual, ventana);
                    else
                    {
                        // Tres o más cadenas cortas seguidas van en dos columnas.
                        int n = 0;
                        // Counts the run of consecutive string entries, starting with this one,
                        // that have no condition and a label of at most 40 characters.
                        while (i + n < _entradas.Count)
                        {
                            var c = _entradas[i + n];
                            if (c == null || c.Clase != EntryKind.Cadena) break;
                            if (c.Condicion.HasValue || c.Etiqueta.Length > 40) break;
                            n++;
                        }
                        // Three or more such strings share a two-column grid. For example, five
                        // strings take three rows, and the fifth sits alone in the left column.
                        if (n >= 3)
                        {
                            for (int k = 0; k < n; k++) _entradas[i + k].Pagina = e.Pagina;
                            destino.Children.Add(CrearRejillaCadenas(_entradas.GetRange(i, n), ventana));
                            // Skips the grouped entries; the loop's own increment moves past the
                            // last one.
                            i += n - 1;
                        }
                        else destino.Children.Add(CrearFila(e, ventana));
                    }
                }
            }
            return paginas;
        }

        /// <summary>
        /// Adds a toggle link and a collapsed panel to padre and returns that panel, so the caller
        /// can add the following entries into it.
        /// </summary>
        private static StackPanel CrearDesplegable(string texto, StackPanel padre, Window ventana)
        {
            var interior = new StackPanel { Visibility = Visibility.Collapsed };
            var rotulo = new Run(Messages.aTa() + texto);
            var enlace = new Hyperlink(rotulo)
            {
                Foreground = FindBrush(ventana, Messages.aiP()),
                TextDecorations = null
            };
            enlace.Click += (_, _) =>
            {
                bool ver = interior.Visibility != Visibility.Visible;
                interior.Visibility = ver ? Visibility.Visible : Visibility.Collapsed;
                // The link text gets a different prefix for the open and closed states, followed
                // by the same label.
                rotulo.Text = (ver ? Messages.bVK() : Messages.aTa()) + texto;
            };
            padre.Children.Add(new TextBlock(enlace) { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 4) });
            padre.Children.Add(interior);
            return interior;
        }

        /// <summary>
        /// Two equal star columns with a 14-pixel gap. A new auto-height row starts at each even
        /// index, and odd entries go into the third column.
        /// </summary>
        private static UIElement CrearRejillaCadenas(List<FormEntry> entradas, Window ventana)
        {
            var rejilla = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            rejilla.ColumnDefinitions.Add(new ColumnDefinition());
            rejilla.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            rejilla.ColumnDefinitions.Add(new ColumnDefinition());
            for (int i = 0; i < entradas.Count; i++)
            {
                if (i % 2 == 0) rejilla.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var e = entradas[i];
                var celda = new StackPanel { Margin = new Thickness(0, 3, 0, 5) };
                celda.Children.Add(new TextBlock
                {
                    Text = e.Etiqueta,
                    FontSize = 11,
                    Foreground = FindBrush(ventana, Messages.xb()),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0, 0, 0, 3)
                });
                var caja = new TextBox { Text = e.Cadena };
                e.Caja = caja;
                celda.Children.Add(caja);
                // Each cell becomes the entry's row, so help, enabling and dimming apply to the
                // cell alone.
                e.Fila = celda;
                PonerAyuda(celda, e.Ayuda);
                Grid.SetRow(celda, i / 2);
                Grid.SetColumn(celda, i % 2 == 0 ? 0 : 2);
                rejilla.Children.Add(celda);
            }
            return rejilla;
        }

        /// <summary>Aplica las condiciones de <see cref="MostrarSi"/> y las vuelve a aplicar al cambiar cada controlador.</summary>
        private void Refrescar()
        {
            // Only conditional entries that were rendered. When there are none, no handlers are
            // attached.
            var con = _entradas.Where(e => e.Condicion.HasValue && e.Fila != null).ToList();
            if (con.Count == 0) return;

            // Entries are evaluated in declaration order. A chain of conditions resolves in one
            // pass when each controller is declared before the entries it controls.
            void Aplicar()
            {
                foreach (var e in con)
                {
                    var (clave, valores) = e.Condicion!.Value;
                    var controlador = _entradas.FirstOrDefault(x => x.Clave == clave);
                    if (controlador == null) continue;
                    bool ver;
                    // A controller that is itself hidden hides everything that depends on it, so
                    // hiding cascades down a chain.
                    if (controlador.Fila == null || controlador.Fila.Visibility == Visibility.Visible)
                    {
                        if (controlador.Clase != EntryKind.SiNo)
                            ver = valores.Contains(controlador.CurrentIndex());
                        else
                        {
                            bool marcada = controlador.Casilla?.IsChecked.GetValueOrDefault() ?? false;
                            // For a yes/no controller, the list {0} means show when unchecked, and
                            // any other list means show when checked. For example, with values
                            // {1}, a checked box gives true != false, so the row shows.
                            ver = marcada != (valores.Length == 1 && valores[0] == 0);
                        }
                    }
                    else ver = false;
                    e.Fila!.Visibility = ver ? Visibility.Visible : Visibility.Collapsed;
                }
                // A heading is hidden only when at least one entry under it is conditional and
                // none of its rendered entries is visible. Headings with no conditional entries
                // are never changed.
                for (int x = 0; x < _entradas.Count; x++)
                {
                    if (_entradas[x].Clase == EntryKind.Seccion && _entradas[x].Fila != null)
                    {
                        var bajo = _entradas.Skip(x + 1).TakeWhile(s => s.Clase != EntryKind.Seccion)
                            .Where(s => s.Fila != null).ToList();
                        if (bajo.Any(s => s.Condicion.HasValue))
                            _entradas[x].Fila!.Visibility = bajo.Any(s => s.Fila!.Visibility == Visibility.Visible)
                                ? Visibility.Visible : Visibility.Collapsed;
                    }
                }
            }

            // Each distinct controller re-runs the check when its selection changes. Text boxes do
            // not raise this, so only combo, check box and radio controllers drive conditions.
            foreach (var clave in con.Select(e => e.Condicion!.Value.Controlador).Distinct())
                _entradas.FirstOrDefault(e => e.Clave == clave)?.OnChanged(Aplicar);
            // Applies the conditions once now, so the dialog opens in the right state.
            Aplicar();
        }

        private static ControlTemplate Plantilla(string xaml)
        {
            // Parses and caches on first use; later calls return the same template object.
            if (!Plantillas.TryGetValue(xaml, out var plantilla))
                Plantillas[xaml] = plantilla = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(xaml);
            return plantilla;
        }

        /// <summary>
        /// Loads a manifest resource image by a fixed prefix plus the given name. A null or empty
        /// name, a missing resource or any load error returns null, and the card is then shown
        /// without a picture.
        /// </summary>
        private static ImageSource? CargarImagen(string? nombre)
        {
            if (string.IsNullOrEmpty(nombre)) return null;
            try
            {
                using (var flujo = typeof(Formulario).Assembly.GetManifestResourceStream(Messages.aTB() + nombre))
                {
                    if (flujo == null) return null;
                    var imagen = new BitmapImage();
                    imagen.BeginInit();
                    // OnLoad reads the whole image before the stream is disposed, and Freeze makes
                    // the image read-only.
                    imagen.CacheOption = BitmapCacheOption.OnLoad;
                    imagen.StreamSource = flujo;
                    imagen.EndInit();
                    imagen.Freeze();
                    return imagen;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private UIElement CrearCuadros(FormEntry e, Window ventana)
        {
            var pila = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
            pila.Children.Add(new TextBlock
            {
                Text = e.Etiqueta,
                Foreground = FindBrush(ventana, Messages.aAT()),
                Margin = new Thickness(0, 0, 0, 6)
            });
            var cuadros = e.Cuadros!;
            // Fits about 170 pixels per card in the data width minus 40, clamped between 1 and the
            // number of cards. For example, Ancho 460 gives 420 / 170 = 2.47, so 2 columns.
            int columnas = ValueHelpers.Clamp((int)((Math.Max(460, Ancho) - 40) / 170), 1, cuadros.Count);
            var rejilla = new UniformGrid { Columns = columnas };
            e.Radios = new List<RadioButton>();
            for (int i = 0; i < cuadros.Count; i++)
            {
                var cuadro = cuadros[i];
                var contenido = new StackPanel();
                var imagen = CargarImagen(cuadro.Imagen);
                if (imagen != null)
                {
                    contenido.Children.Add(new Border
                    {
                        Child = new Image { Source = imagen, Height = 116, Stretch = Stretch.UniformToFill },
                        ClipToBounds = true,
                        Margin = new Thickness(0, 0, 0, 7),
                        Background = Brushes.White
                    });
                }
                contenido.Children.Add(new TextBlock
                {
                    Text = cuadro.Texto,
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = FindBrush(ventana, Messages.aAT())
                });
                if (!string.IsNullOrEmpty(cuadro.Detalle))
                {
                    contenido.Children.Add(new TextBlock
                    {
                        Text = cuadro.Detalle,
                        FontSize = 11,
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = FindBrush(ventana, Messages.xb()),
                        Margin = new Thickness(0, 2, 0, 0)
                    });
                }
                // The group name includes the key, so each set of cards is its own radio group.
                // The last card in each row has no right margin, so the row lines up with the
                // edge.
                var radio = new RadioButton
                {
                    Content = contenido,
                    GroupName = Messages.aTb() + e.Clave,
                    IsChecked = i == e.Indice,
                    Template = Plantilla(Messages.aTC()),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Margin = new Thickness(0, 0, i % columnas == columnas - 1 ? 0 : 10, 10)
                };
                // Gives the card an automation name equal to its text, since its content is a
                // panel with no plain text of its own.
                AutomationProperties.SetName(radio, cuadro.Texto);
                e.Radios.Add(radio);
                rejilla.Children.Add(radio);
            }
            pila.Children.Add(rejilla);
            return pila;
        }

        /// <summary>¿Dos o tres opciones cortas que caben como botones en línea?</summary>
        private bool EnLinea(FormEntry e)
        {
            // Only plain option lists with two or three choices qualify; card lists never do.
            bool segmentos = e.Clase == EntryKind.Texto && e.Cuadros == null
                          && (e.Textos.Count == 2 || e.Textos.Count == 3);
            // Estimates 7 pixels per character plus 34 per segment against the control column
            // width. For example, two 2-letter options give 48 + 48 = 96, which fits within 190.
            return segmentos && e.Textos.Sum(t => t.Length * 7 + 34) <= AnchoPasos + Math.Max(0, Ancho - 460);
        }

        /// <summary>
        /// Lays the content out at the window width minus 16 without showing a window, then renders
        /// it at the chosen scale to a PNG. Every failure is logged through ModoPrueba and not
        /// thrown.
        /// </summary>
        private static void Capturar(Window ventana, FrameworkElement contenido, Action? refrescar, string ruta)
        {
            try
            {
                // Gives the panel the window's background, since the content would otherwise
                // render without it.
                if (contenido is Panel fondoPanel) fondoPanel.Background = ventana.Background;
                double ancho = ventana.Width - 16;
                contenido.Measure(new Size(ancho, double.PositiveInfinity));
                contenido.Arrange(new Rect(new Size(ancho, contenido.DesiredSize.Height)));
                // The preview is rebuilt between two layout passes, so the viewer renders its
                // scene at the size it was first laid out at, and the second pass includes it.
                refrescar?.Invoke();
                contenido.UpdateLayout();
                contenido.Measure(new Size(ancho, double.PositiveInfinity));
                contenido.Arrange(new Rect(new Size(ancho, contenido.DesiredSize.Height)));
                contenido.UpdateLayout();
                int w = (int)Math.Ceiling(Math.Max(contenido.DesiredSize.Width, ancho));
                int h = (int)Math.Ceiling(contenido.DesiredSize.Height);
                // The scale comes from a test value and is used only when it is between 1 and 4;
                // otherwise it is 1. DPI grows with it, so the layout stays the same and only gets
                // sharper.
                double escala = ModoPrueba.ObtenerNumero(Messages.aTc(), out var pedida) && pedida >= 1 && pedida <= 4
                    ? pedida : 1;
                var mapa = new RenderTargetBitmap((int)(w * escala), (int)(h * escala), 96 * escala, 96 * escala,
                    PixelFormats.Pbgra32);
                // The background is painted first, so transparent areas of the content come out
                // with the window colour, or white.
                var fondo = new DrawingVisual();
                using (var dc = fondo.RenderOpen())
                    dc.DrawRectangle(ventana.Background ?? Brushes.White, null, new Rect(0, 0, w, h));
                mapa.Render(fondo);
                mapa.Render(contenido);
                var png = new PngBitmapEncoder();
                png.Frames.Add(BitmapFrame.Create(mapa));
                using (var archivo = File.Create(ruta))
                {
                    png.Save(archivo);
                    ModoPrueba.Registrar(Messages.aTD() + ruta);
                }
            }
            catch (Exception ex)
            {
                ModoPrueba.Registrar(Messages.aTd() + ex.Message);
            }
        }

        /// <summary>Pasa a las entradas lo que hay escrito y elegido en los controles.</summary>
        private void Recoger()
        {
            foreach (var e in _entradas)
            {
                if (e.Clase == EntryKind.Numero && e.Caja != null &&
                    double.TryParse(e.Caja.Text.Trim().Replace(',', '.'), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var n))
                    e.Numero = n;
                if (e.Clase == EntryKind.Cadena && e.Caja != null) e.Cadena = e.Caja.Text;
                if (e.Combo != null || e.Radios != null) e.Indice = e.CurrentIndex();
                if (e.Casilla != null) e.Booleano = e.Casilla.IsChecked.GetValueOrDefault();
            }
        }

        /// <summary>
        /// Applies test values to every keyed entry and logs each resulting value. Keys written as
        /// key@room give that room its own value. After one logging line is written, it can call
        /// the preview builders once to log what they produce.
        /// </summary>
        private bool AplicarValoresPrueba()
        {
            var resumen = new List<string>();
            foreach (var e in _entradas.Where(x => x.Clave.Length > 0))
            {
                if (ModoPrueba.Valores.TryGetValue(e.Clave, out var v)) AplicarValor(e, v);
                resumen.Add(e.Clave + Messages.aTE() + TextoValor(e));
            }
            if (_clavesHab.Count > 0)
            {
                // The general snapshot is taken after the plain values are applied, so room
                // overrides start from them.
                _general = TomarDelFormulario();
                // Las claves «clave@habitación» dan valores propios a esa habitación.
                foreach (var kv in ModoPrueba.Valores.Where(x => x.Key.Contains('@')).ToList())
                {
                    var clave = kv.Key.Substring(0, kv.Key.IndexOf('@'));
                    var hab = kv.Key.Substring(kv.Key.IndexOf('@') + 1);
                    if (_clavesHab.Contains(clave) && _habitaciones.Any(h => h.Clave == hab))
                    {
                        var e = Entrada(clave);
                        // A room's override dictionary is first created as a copy of the general
                        // values, so it holds every per-room key.
                        if (!_propios.TryGetValue(hab, out var propios))
                            _propios[hab] = propios = new Dictionary<string, SavedValue>(_general);
                        AplicarValor(e, kv.Value);
                        propios[clave] = Instantanea(e);
                        resumen.Add(kv.Key + Messages.aTE() + TextoValor(e));
                        // Puts the general value back into the entry, so the entries keep showing
                        // the general state after each room override is stored.
                        Restablecer(e, _general[clave]);
                    }
                }
            }
            ModoPrueba.Registrar(Messages.aTe() + _titulo + Messages.gH() + string.Join(Messages.HL(), resumen));
            // This key skips the preview logging.
            if (ModoPrueba.Valores.ContainsKey(Messages.aTF())) return true;

            if (_vista2D != null)
            {
                try
                {
                    // Calls the 2D builder once and logs its polygon count, line count, title and
                    // any warning; an exception is logged instead.
                    var (escena, aviso) = _vista2D(this);
                    ModoPrueba.Registrar(string.Format(Messages.aTf(), escena.Poligonos.Count, escena.Lineas.Count, escena.Titulo)
                                 + (aviso.Length > 0 ? Messages.Hm() + aviso : Messages.bu()));
                }
                catch (Exception ex) { ModoPrueba.Registrar(Messages.aTG() + ex.Message); }
            }
            if (_vista3D != null)
            {
                try
                {
                    var (escena, aviso) = _vista3D(this);
                    // Gathers every tube point to log the scene's minimum and maximum in X, Y and
                    // Z; with no points, that part of the log line stays empty.
                    var puntos = escena.Tubos.SelectMany(t => t.Puntos).ToList();
                    string extremos = puntos.Count == 0 ? "" :
                        string.Format(CultureInfo.InvariantCulture, Messages.aTg(),
                            puntos.Min(p => p.X), puntos.Max(p => p.X),
                            puntos.Min(p => p.Y), puntos.Max(p => p.Y),
                            puntos.Min(p => p.Z), puntos.Max(p => p.Z));
                    ModoPrueba.Registrar(string.Format(Messages.aTH(), escena.Tubos.Count, extremos,
                                              escena.Mallas.Count, escena.Prismas.Count, escena.Cajas.Count)
                                + (aviso.Length > 0 ? Messages.Hm() + aviso : Messages.bu()));
                }
                catch (Exception ex) { ModoPrueba.Registrar(Messages.aTh() + ex.Message); }
            }
            return true;
        }

        /// <summary>
        /// Sets an entry's stored value from test text; the controls are untouched. A number that
        /// fails to parse leaves the entry as it was and logs nothing.
        /// </summary>
        private static void AplicarValor(FormEntry e, string v)
        {
            switch (e.Clase)
            {
                case EntryKind.Numero:
                    if (double.TryParse(v.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var n))
                    {
                        e.Numero = n;
                        return;
                    }
                    break;
                case EntryKind.SiNo:
                    // True when the text equals one literal exactly or either of two others
                    // ignoring case; any other text sets false.
                    e.Booleano = v == Messages.akd()
                              || v.Equals(Messages.akD(), StringComparison.OrdinalIgnoreCase)
                              || v.Equals(Messages.akc(), StringComparison.OrdinalIgnoreCase);
                    return;
                case EntryKind.Cadena:
                    e.Cadena = v;
                    return;
                default:
                    int i = -1;
                    // A prefixed number selects the element with that id. A plain integer is taken
                    // directly as the index. Otherwise the text is matched to an element name,
                    // then to an option text. Only a failed id or name lookup is logged.
                    if (v.StartsWith(Messages.aal()) && long.TryParse(v.Substring(1), out var id))
                        i = e.Elementos.FindIndex(x => x != null && x.Id.Value == id);
                    else if (!int.TryParse(v, out i))
                    {
                        i = e.Elementos.FindIndex(x => x != null && x.Name == v);
                        if (i < 0) i = e.Textos.FindIndex(t => t == v);
                    }
                    if (i >= 0)
                    {
                        e.Indice = i;
                        return;
                    }
                    ModoPrueba.Registrar(Messages.aTI() + v + Messages.aTi() + e.Clave + Messages.sJ());
                    break;
            }
        }

        /// <summary>
        /// Formats an entry's value for the test log. A list shows the element name, an option list
        /// shows its text, and an index that matches neither is shown as a number.
        /// </summary>
        private static string TextoValor(FormEntry e)
        {
            switch (e.Clase)
            {
                case EntryKind.Numero:
                    return e.Numero.ToString(CultureInfo.InvariantCulture);
                case EntryKind.SiNo:
                    return e.Booleano ? Messages.WX() : Messages.arM();
                case EntryKind.Cadena:
                    return Messages.aAc() + e.Cadena + Messages.sJ();
                default:
                    if (e.Indice < 0 || e.Indice >= e.Elementos.Count)
                        return e.Indice >= 0 && e.Indice < e.Textos.Count ? e.Textos[e.Indice] : e.Indice.ToString();
                    // A selected null item, the "no level" choice, logs as placeholder text.
                    return e.Elementos[e.Indice]?.Name ?? Messages.aTJ();
            }
        }

        /// <summary>
        /// The entry's four value fields, captured without reading its controls.
        /// </summary>
        private static SavedValue Instantanea(FormEntry e) => new SavedValue(e.Numero, e.Indice, e.Booleano, e.Cadena);

        /// <summary>
        /// Writes the values into the entry and pushes them into whatever controls exist. Setting
        /// the controls fires their change events, so conditions and the preview update as well.
        /// </summary>
        private static void Restablecer(FormEntry e, SavedValue v)
        {
            e.Numero = v.Numero;
            e.Indice = v.Indice;
            e.Booleano = v.Booleano;
            e.Cadena = v.Cadena;
            if (e.Caja != null)
                e.Caja.Text = e.Clase == EntryKind.Numero
                    ? v.Numero.ToString(Messages.hw(), CultureInfo.InvariantCulture)
                    : v.Cadena;
            if (e.Combo != null) e.Combo.SelectedIndex = v.Indice;
            if (e.Radios != null)
                for (int r = 0; r < e.Radios.Count; r++) e.Radios[r].IsChecked = r == v.Indice;
            if (e.Casilla != null) e.Casilla.IsChecked = v.Booleano;
        }

        /// <summary>
        /// Snapshot of the per-room keys only, taken from the entries' fields. Callers run Recoger
        /// first when the controls hold newer values.
        /// </summary>
        private Dictionary<string, SavedValue> TomarDelFormulario()
            => _clavesHab.ToDictionary(k => k, ValorActual);

        private SavedValue ValorActual(string clave) => Instantanea(Entrada(clave));

        /// <summary>
        /// Same keys with equal values, using the record struct's value equality.
        /// </summary>
        private static bool Iguales(Dictionary<string, SavedValue> a, Dictionary<string, SavedValue> b)
            => a.Count == b.Count && a.All(kv => b.TryGetValue(kv.Key, out var v) && kv.Value.Equals(v));

        /// <summary>
        /// Finds the value of a key for a room. For example, with room A shown and B overridden:
        /// (k, "A") gives the live entry, (k, "B") gives B's override, (k, "C") gives _general, and
        /// (k, null) gives _general. With no room shown, (k, null) gives the live entry.
        /// </summary>
        private SavedValue Valor(string clave, string? hab)
        {
            var e = Entrada(clave);
            if (!_clavesHab.Contains(clave)) return Instantanea(e);
            // A room with no override that is not the shown room is treated as general.
            if (hab != null && !_propios.ContainsKey(hab) && hab != _actual) hab = null;
            if (hab == _actual) return Instantanea(e);
            if (hab != null) return _propios[hab][clave];
            return _general[clave];
        }

        /// <summary>
        /// Leaving the general view makes the shown values the new general. Leaving a room stores
        /// its values as an override, or drops the override when they match general. The target
        /// room's override, or general, is then loaded into the entries and controls.
        /// </summary>
        private void CambiarHabitacion(string? hab)
        {
            Recoger();
            var valores = TomarDelFormulario();
            if (_actual == null) _general = valores;
            else if (Iguales(valores, _general)) _propios.Remove(_actual);
            else _propios[_actual] = valores;
            _actual = hab;
            foreach (var kv in hab != null && _propios.TryGetValue(hab, out var propios) ? propios : _general)
                Restablecer(Entrada(kv.Key), kv.Value);
            _alCambiarHabitaciones?.Invoke();
        }

        /// <summary>Los valores a la vista pasan a las habitaciones dadas, o a todas si no se dan.</summary>
        private void AplicarA(IReadOnlyCollection<string>? destino)
        {
            Recoger();
            var valores = TomarDelFormulario();
            if (destino == null)
            {
                _general = valores;
                _propios.Clear();
            }
            else
            {
                foreach (var hab in destino)
                {
                    // Each room gets a separate dictionary, so later edits to one room's override
                    // do not change another's.
                    if (Iguales(valores, _general)) _propios.Remove(hab);
                    else _propios[hab] = new Dictionary<string, SavedValue>(valores);
                }
            }
            _alCambiarHabitaciones?.Invoke();
            _pedirVista();
        }

        private UIElement CrearSelectorHabitaciones(Window ventana)
        {
            var pila = new StackPanel();
            var marco = new Border
            {
                Child = pila,
                Background = FindBrush(ventana, Messages.aip()),
                BorderBrush = FindBrush(ventana, Messages.aAO()),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 2, 0, 10)
            };
            var cabecera = new Grid();
            cabecera.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The combo column is 210 plus any width beyond 460, so it lines up with the controls
            // in the rows below.
            cabecera.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210 + Math.Max(0, Ancho - 460)) });
            cabecera.Children.Add(new TextBlock
            {
                Text = Messages.asv(),
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = FindBrush(ventana, Messages.aAT())
            });
            var combo = new ComboBox();
            var todas = new ComboBoxItem();
            combo.Items.Add(todas);
            // One item per room, in the same order as _habitaciones, so item r matches room r;
            // _alCambiarHabitaciones fills in their text.
            var items = _habitaciones.Select(h =>
            {
                var item = new ComboBoxItem();
                combo.Items.Add(item);
                return item;
            }).ToList();
            combo.SelectedIndex = 0;
            Grid.SetColumn(combo, 1);
            cabecera.Children.Add(combo);
            pila.Children.Add(cabecera);
            _selector = combo;

            var ayuda = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 11,
                Foreground = FindBrush(ventana, Messages.xb()),
                Margin = new Thickness(0, 6, 0, 0)
            };
            pila.Children.Add(ayuda);

            var botones = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            // Set while the selection is reset, so SelectionChanged does not treat it as a room
            // switch.
            bool refrescando = false;

            Button Boton(string texto, string explicacion, Action accion)
            {
                var boton = new Button
                {
                    Content = texto,
                    Margin = new Thickness(0, 0, 6, 0),
                    Padding = new Thickness(10, 3, 10, 3),
                    ToolTip = explicacion
                };
                ApplyStyle(boton, ventana, Messages.aBa());
                boton.Click += (_, _) => accion();
                botones.Children.Add(boton);
                return boton;
            }

            // Makes the shown values the values of every room.
            var aTodas = Boton(Messages.aTj(), Messages.aTK(), () => AplicarA(null));
            var aAlgunas = Boton(Messages.aTk(), Messages.aTL(), () =>
            {
                var elegidas = ElegirHabitaciones(ventana);
                if (elegidas != null && elegidas.Count > 0) AplicarA(elegidas);
            });
            // Drops the shown room's override and reloads the general values into the controls;
            // this does nothing when no room is shown.
            var comoDemas = Boton(Messages.aTl(), Messages.aTM(), () =>
            {
                if (_actual == null) return;
                _propios.Remove(_actual);
                foreach (var kv in _general) Restablecer(Entrada(kv.Key), kv.Value);
                _alCambiarHabitaciones?.Invoke();
                _pedirVista();
            });
            // Clears every override. The shown values stay as they are, since this button is
            // visible only in the general view.
            var quitar = Boton(Messages.aTm(), Messages.aTN(), () =>
            {
                _propios.Clear();
                _alCambiarHabitaciones?.Invoke();
                _pedirVista();
            });
            pila.Children.Add(botones);

            _alCambiarHabitaciones = () =>
            {
                int conPropios = _propios.Count;
                // The all-rooms item shows the room count, and each room gets a mark when it has
                // an override.
                todas.Content = string.Format(Messages.bVk(), _habitaciones.Count);
                for (int r = 0; r < items.Count; r++)
                    items[r].Content = _habitaciones[r].Nombre
                        + (_propios.ContainsKey(_habitaciones[r].Clave) ? Messages.bVL() : Messages.bu());
                bool enHabitacion = _actual != null;
                ayuda.Text = !enHabitacion
                    ? Messages.bVm() + (conPropios > 0 ? string.Format(Messages.bVn(), conPropios) : Messages.bVN())
                    : _propios.ContainsKey(_actual!) ? Messages.bVM() : Messages.bVl();
                // En una habitación solo se editan las claves que varían por habitación.
                foreach (var e in _entradas)
                {
                    // The EntryKind range from Numero to Cadena covers the value entries (numbers,
                    // lists, yes/no, options, strings). Inside a room only per-room keys stay
                    // editable; the rest are disabled and dimmed to 0.45.
                    if (e.Fila != null && e.Clase >= EntryKind.Numero && e.Clase <= EntryKind.Cadena)
                    {
                        bool activa = !enHabitacion || _clavesHab.Contains(e.Clave);
                        e.Fila.IsEnabled = activa;
                        e.Fila.Opacity = activa ? 1 : 0.45;
                    }
                }
                // The copy buttons appear only inside a room; the clear button appears only in the
                // general view and only when overrides exist.
                foreach (var boton in new[] { aTodas, aAlgunas, comoDemas })
                    boton.Visibility = enHabitacion ? Visibility.Visible : Visibility.Collapsed;
                quitar.Visibility = !enHabitacion && conPropios > 0 ? Visibility.Visible : Visibility.Collapsed;
                botones.Visibility = enHabitacion || conPropios > 0 ? Visibility.Visible : Visibility.Collapsed;
                // Clearing and restoring the selection makes the combo redraw the selected item
                // with its new text; the guard stops this from switching rooms.
                int seleccion = combo.SelectedIndex;
                if (seleccion >= 0 && !refrescando)
                {
                    refrescando = true;
                    combo.SelectedIndex = -1;
                    combo.SelectedIndex = seleccion;
                    refrescando = false;
                }
            };
            combo.SelectionChanged += (_, _) =>
            {
                if (refrescando) return;
                // Index 0, or -1 when nothing is selected, means the general view.
                string? hab = combo.SelectedIndex <= 0 ? null : _habitaciones[combo.SelectedIndex - 1].Clave;
                if (hab != _actual) CambiarHabitacion(hab);
            };
            // Fills the labels and help once so the selector opens complete.
            _alCambiarHabitaciones();
            return marco;
        }

        /// <summary>
        /// Lets the user tick rooms other than the shown one. Returns their keys, or null when
        /// cancelled.
        /// </summary>
        private List<string>? ElegirHabitaciones(Window propietaria)
        {
            var w = new Window
            {
                Title = Messages.aTk(),
                Width = 380,
                SizeToContent = SizeToContent.Height,
                MaxHeight = 620,
                Owner = propietaria,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false
            };
            ApplyTheme(w);
            var panel = new DockPanel { Margin = new Thickness(18, 16, 18, 14) };
            w.Content = panel;

            // When no room matches, FirstOrDefault gives a default tuple whose Nombre is null, so
            // the name becomes empty.
            string nombre = _habitaciones.FirstOrDefault(h => h.Clave == _actual).Nombre ?? "";
            var titulo = new TextBlock
            {
                Text = Messages.aTn() + nombre + Messages.aTO(),
                TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 8),
                Foreground = FindBrush(w, Messages.aAT())
            };
            DockPanel.SetDock(titulo, Dock.Top);
            panel.Children.Add(titulo);

            var casillas = _habitaciones.Where(h => h.Clave != _actual)
                .Select(h => (h.Clave, Casilla: new CheckBox
                {
                    Content = h.Nombre + (_propios.ContainsKey(h.Clave) ? Messages.bVL() : Messages.bu()),
                    Margin = new Thickness(0, 3, 0, 3),
                    Foreground = FindBrush(w, Messages.aAT())
                })).ToList();

            var marcarTodas = new CheckBox
            {
                Content = Messages.aTo(),
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 4),
                Foreground = FindBrush(w, Messages.aAT())
            };
            // Ticking or unticking this box sets every room box the same way; changing single
            // boxes afterwards does not change it.
            marcarTodas.Checked += (_, _) => casillas.ForEach(c => c.Casilla.IsChecked = true);
            marcarTodas.Unchecked += (_, _) => casillas.ForEach(c => c.Casilla.IsChecked = false);
            DockPanel.SetDock(marcarTodas, Dock.Top);
            panel.Children.Add(marcarTodas);

            var botones = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0)
            };
            DockPanel.SetDock(botones, Dock.Bottom);
            var cancelar = new Button
            {
                Content = Messages.aAo(),
                MinWidth = 90,
                Margin = new Thickness(0, 0, 8, 0),
                IsCancel = true
            };
            var aplicar = new Button { Content = Messages.aTP(), MinWidth = 100, IsDefault = true };
            ApplyStyle(cancelar, w, Messages.aBa());
            ApplyStyle(aplicar, w, Messages.aBB());
            aplicar.Click += (_, _) => w.DialogResult = true;
            botones.Children.Add(cancelar);
            botones.Children.Add(aplicar);
            panel.Children.Add(botones);

            var lista = new StackPanel();
            foreach (var c in casillas) lista.Children.Add(c.Casilla);
            panel.Children.Add(new ScrollViewer
            {
                Content = lista,
                MaxHeight = 420,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            });

            if (!w.ShowDialog().GetValueOrDefault()) return null;
            // Keys of the ticked rooms, in room order; it may be empty.
            return casillas.Where(c => c.Casilla.IsChecked.GetValueOrDefault()).Select(c => c.Clave).ToList();
        }

        /// <summary>
        /// Reads with no room: the live entry when no room is shown, otherwise the general value
        /// for per-room keys.
        /// </summary>
        public double LeerNumero(string clave) => Valor(clave, null).Numero;

        /// <summary>
        /// Passes the stored number through Unidades.Cm.
        /// </summary>
        public double LeerCmEnPies(string clave) => Unidades.Cm(Valor(clave, null).Numero);

        public Level? LeerNivel(string clave) => LeerElementoDe(clave) as Level;

        public T? LeerTipo<T>(string clave) where T : ElementType => LeerElementoDe(clave) as T;

        public T? LeerElemento<T>(string clave) where T : Element => LeerElementoDe(clave) as T;

        public bool LeerSiNo(string clave) => Valor(clave, null).Booleano;

        public int LeerOpcion(string clave) => Valor(clave, null).Indice;

        public string LeerCadena(string clave) => Valor(clave, null).Cadena;

        /// <summary>
        /// The per-room overloads go through Valor with the room key, so a room without an override
        /// reads the general value.
        /// </summary>
        public double LeerCmEnPies(string clave, string hab) => Unidades.Cm(Valor(clave, hab).Numero);

        public double LeerNumero(string clave, string hab) => Valor(clave, hab).Numero;

        public T? LeerTipo<T>(string clave, string hab) where T : ElementType => LeerElementoDe(clave, hab) as T;

        public int LeerOpcion(string clave, string hab) => Valor(clave, hab).Indice;

        public bool LeerSiNo(string clave, string hab) => Valor(clave, hab).Booleano;

        public bool TieneValoresPropios(string hab) => _propios.ContainsKey(hab);

        /// <summary>
        /// The room shown in the controls; null while the general values are shown.
        /// </summary>
        public string? HabitacionElegida => _actual;

        /// <summary>
        /// Uses the singular form only when n is exactly 1; 0 and negative numbers take the plural.
        /// </summary>
        public static string Pluralize(int n, string uno, string varios)
            => n.ToString() + Messages.bv() + (n == 1 ? uno : varios);

        /// <summary>Separa el texto de una etiqueta de su ayuda.</summary>
        internal static (string, string) SplitLabelAndHelp(string? texto)
        {
            if (texto == null) texto = Messages.bu();
            int p = texto.IndexOf(Messages.aTp(), StringComparison.Ordinal);
            if (p >= 0) return (texto.Substring(0, p).Trim(), texto.Substring(p + 2).Trim());
            return (texto, Messages.bu());
        }

        private static void PonerAyuda(FrameworkElement control, string ayuda)
        {
            // Blank help adds no tooltip.
            if (string.IsNullOrWhiteSpace(ayuda)) return;
            control.ToolTip = new ToolTip
            {
                Content = new TextBlock { Text = ayuda, TextWrapping = TextWrapping.Wrap, MaxWidth = 380 }
            };
            // The tooltip stays up to 60 seconds and appears after 350 ms.
            ToolTipService.SetShowDuration(control, 60000);
            ToolTipService.SetInitialShowDelay(control, 350);
        }

        /// <summary>
        /// The first entry declared with the key. An unknown key throws, which also catches typos
        /// in keys given to conditions and reads.
        /// </summary>
        private FormEntry Entrada(string clave)
            => _entradas.FirstOrDefault(e => e.Clave == clave)
               ?? throw new ArgumentException(Messages.aTQ() + clave + Messages.aTq());

        /// <summary>
        /// An index outside the list gives null, and so does the null "no level" item.
        /// </summary>
        private Element? LeerElementoDe(string clave, string? hab = null)
        {
            var e = Entrada(clave);
            int i = Valor(clave, hab).Indice;
            if (i < 0 || i >= e.Elementos.Count) return null;
            return e.Elementos[i];
        }

        /// <summary>El último elegido con esa clave, si sigue en la lista; si no, el de partida.</summary>
        private int Restaurar(string clave, List<Element?> elementos, int porDefecto)
        {
            if (_recordados.TryGetValue(clave, out var nombre))
            {
                int i = elementos.FindIndex(e => (e?.Name ?? "") == nombre);
                if (i >= 0) return i;
            }
            return elementos.Count != 0 ? Math.Min(porDefecto, elementos.Count - 1) : -1;
        }

        /// <summary>
        /// Saves one answer per keyed value entry: numbers in invariant form, lists by element name
        /// and options by their text. The whole answer set for this title is replaced. Per-room
        /// overrides are not saved; only the entries' general values are.
        /// </summary>
        private void GuardarRespuestas()
        {
            var respuestas = new Dictionary<string, string>();
            foreach (var e in _entradas)
            {
                switch (e.Clase)
                {
                    case EntryKind.Numero:
                        respuestas[e.Clave] = e.Numero.ToString(CultureInfo.InvariantCulture);
                        break;
                    case EntryKind.SiNo:
                        respuestas[e.Clave] = e.Booleano.ToString();
                        break;
                    case EntryKind.Cadena:
                        respuestas[e.Clave] = e.Cadena;
                        break;
                    case EntryKind.Lista:
                        if (e.Indice >= 0 && e.Indice < e.Elementos.Count)
                            respuestas[e.Clave] = e.Elementos[e.Indice]?.Name ?? "";
                        break;
                    case EntryKind.Texto:
                        if (e.Indice >= 0 && e.Indice < e.Textos.Count)
                            respuestas[e.Clave] = e.Textos[e.Indice];
                        break;
                }
            }
            AnswerStore.SaveAnswers(_titulo, respuestas);
        }

        /// <summary>
        /// Records the control as the entry's row, so conditions, room enabling and the tooltip act
        /// on the whole row.
        /// </summary>
        private UIElement CrearFila(FormEntry e, Window ventana)
        {
            var control = CrearControl(e, ventana);
            if (control is FrameworkElement fila)
            {
                e.Fila = fila;
                PonerAyuda(fila, e.Ayuda);
            }
            return control;
        }

        /// <summary>
        /// Headings, notes, check boxes, cards and the room selector are full-width. Every other
        /// entry becomes a two-column row: a wrapping label on the left and a control column 190
        /// wide, plus any width beyond 460, on the right.
        /// </summary>
        private UIElement CrearControl(FormEntry e, Window ventana)
        {
            var tenue = FindBrush(ventana, Messages.xb());
            var texto = FindBrush(ventana, Messages.aAT());
            switch (e.Clase)
            {
                case EntryKind.Seccion:
                    return new TextBlock
                    {
                        Text = e.Etiqueta,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = texto,
                        Margin = new Thickness(0, 12, 0, 6)
                    };
                case EntryKind.Nota:
                    return new TextBlock
                    {
                        Text = e.Etiqueta,
                        TextWrapping = TextWrapping.Wrap,
                        FontSize = 11,
                        Foreground = tenue,
                        Margin = new Thickness(0, 2, 0, 8)
                    };
                case EntryKind.SiNo:
                    // The label wraps at the data width minus 70, leaving room for the box itself.
                    var casilla = new CheckBox
                    {
                        Content = new TextBlock
                        {
                            Text = e.Etiqueta,
                            TextWrapping = TextWrapping.Wrap,
                            MaxWidth = Math.Max(460, Ancho) - 70
                        },
                        IsChecked = e.Booleano,
                        Margin = new Thickness(0, 6, 0, 6),
                        Foreground = texto
                    };
                    e.Casilla = casilla;
                    return casilla;
                case EntryKind.Texto:
                    if (e.Cuadros != null) return CrearCuadros(e, ventana);
                    break;
                case EntryKind.Habitaciones:
                    return CrearSelectorHabitaciones(ventana);
            }

            var fila = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(AnchoPasos + Math.Max(0, Ancho - 460)) });
            fila.Children.Add(new TextBlock
            {
                Text = e.Etiqueta,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = texto,
                Margin = new Thickness(0, 0, 10, 0)
            });

            FrameworkElement control;
            if (e.Clase == EntryKind.Cadena)
            {
                var caja = new TextBox { Text = e.Cadena };
                e.Caja = caja;
                control = caja;
            }
            else if (e.Clase == EntryKind.Numero)
            {
                var conUnidad = new DockPanel();
                var unidad = new TextBlock
                {
                    Text = e.Unidad,
                    Width = 30,
                    Margin = new Thickness(6, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = tenue
                };
                DockPanel.SetDock(unidad, Dock.Right);
                conUnidad.Children.Add(unidad);
                // The number is shown in invariant form with the Messages.hw() format; acceptance
                // accepts a comma as the decimal separator.
                var caja = new TextBox { Text = e.Numero.ToString(Messages.hw(), CultureInfo.InvariantCulture) };
                e.Caja = caja;
                conUnidad.Children.Add(caja);
                control = conUnidad;
            }
            else if (EnLinea(e))
            {
                // Segments share a radio group per key. The first segment uses one style key and
                // the rest another, and middle segments also get a tag.
                var segmentos = new StackPanel { Orientation = Orientation.Horizontal };
                e.Radios = new List<RadioButton>();
                for (int i = 0; i < e.Textos.Count; i++)
                {
                    var radio = new RadioButton
                    {
                        Content = e.Textos[i],
                        GroupName = Messages.aTb() + e.Clave,
                        IsChecked = i == e.Indice,
                        Padding = new Thickness(12, 4, 12, 4)
                    };
                    ApplyStyle(radio, ventana, i == 0 ? Messages.aPD() : Messages.aPd());
                    if (i > 0 && i < e.Textos.Count - 1) radio.Tag = Messages.Hp();
                    e.Radios.Add(radio);
                    segmentos.Children.Add(radio);
                }
                control = segmentos;
            }
            else
            {
                // Element lists show NombreVisible text, with a placeholder for the null item;
                // option lists show their texts.
                var combo = new ComboBox();
                if (e.Clase == EntryKind.Lista)
                {
                    foreach (var elemento in e.Elementos)
                        combo.Items.Add(elemento == null ? Messages.aTJ() : NombreVisible(elemento));
                }
                else
                {
                    foreach (var opcion in e.Textos) combo.Items.Add(opcion);
                }
                // An Indice of -1 leaves the combo with nothing selected.
                combo.SelectedIndex = e.Indice;
                e.Combo = combo;
                control = combo;
            }
            Grid.SetColumn(control, 1);
            fila.Children.Add(control);
            return fila;
        }

        /// <summary>
        /// IgnoreNonSpace makes accented and plain letters compare equal, and IgnoreCase ignores
        /// case. An empty search text is found in any text.
        /// </summary>
        internal static bool ContainsIgnoringAccents(string texto, string buscado)
            => CultureInfo.InvariantCulture.CompareInfo.IndexOf(texto, buscado,
                   CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0;

        /// <summary>Tipos con su familia; ejemplares con su marca, familia y tipo.</summary>
        private static string NombreVisible(Element elemento)
        {
            if (elemento is ElementType tipo)
            {
                if (!(tipo is FamilySymbol) || string.IsNullOrEmpty(tipo.FamilyName) || tipo.FamilyName == tipo.Name)
                    return tipo.Name;
                return tipo.FamilyName + Messages.aTR() + tipo.Name;
            }
            if (elemento is FamilyInstance ejemplar)
            {
                string? marca = ejemplar.get_Parameter(BuiltInParameter.DOOR_NUMBER)?.AsString();
                if (string.IsNullOrWhiteSpace(marca))
                    marca = ejemplar.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString();
                return (string.IsNullOrWhiteSpace(marca) ? Messages.aTr() + ejemplar.Id.Value.ToString() : marca)
                       + Messages.aTS() + ejemplar.Symbol.FamilyName + Messages.aTR() + ejemplar.Symbol.Name + Messages.Sc();
            }
            return elemento.Name;
        }

        /// <summary>
        /// Merges the theme and takes the background, text colour and font from it. Any failure
        /// leaves the system look.
        /// </summary>
        internal static void ApplyTheme(Window ventana)
        {
            try
            {
                ventana.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri(Tema, UriKind.Absolute) });
                ventana.Background = FindBrush(ventana, Messages.aPA());
                ventana.Foreground = FindBrush(ventana, Messages.aAT());
                if (ventana.TryFindResource(Messages.aPa()) is FontFamily fuente) ventana.FontFamily = fuente;
            }
            catch
            {
                // Sin tema, la ventana queda con el aspecto del sistema.
            }
        }

        /// <summary>
        /// A missing or non-brush resource falls back to gray, so callers never get null.
        /// </summary>
        internal static Brush FindBrush(FrameworkElement elemento, string clave)
            => elemento.TryFindResource(clave) as Brush ?? Brushes.Gray;

        /// <summary>
        /// A missing style leaves the control's own style unchanged.
        /// </summary>
        internal static void ApplyStyle(FrameworkElement control, FrameworkElement origen, string clave)
        {
            if (origen.TryFindResource(clave) is System.Windows.Style estilo) control.Style = estilo;
        }

        /// <summary>
        /// Imagen is the name of an embedded resource, read under a fixed prefix; a missing image
        /// just leaves the card without a picture.
        /// </summary>
        public sealed record Cuadro(string Texto, string Detalle, string? Imagen = null);

        /// <summary>
        /// A record struct, so Iguales compares snapshots by value.
        /// </summary>
        private readonly record struct SavedValue(double Numero, int Indice, bool Booleano, string Cadena);

        /// <summary>
        /// One declared entry. Its value fields are the form's data, and the control fields are
        /// null until Mostrar builds the controls. Recoger and acceptance copy controls into the
        /// fields; Restablecer copies fields into the controls.
        /// </summary>
        private sealed class FormEntry
        {
            public FormEntry(EntryKind clase, string clave, string texto)
            {
                Clase = clase;
                Clave = clave;
                var (etiqueta, ayuda) = SplitLabelAndHelp(texto);
                Etiqueta = etiqueta;
                Ayuda = ayuda;
            }

            public EntryKind Clase { get; }
            public string Clave { get; }
            public string Etiqueta { get; }
            public string Ayuda { get; }
            public string Unidad { get; set; } = "";
            public string Cadena { get; set; } = "";
            /// <summary>
            /// -1 means nothing chosen; lists and options read it by position.
            /// </summary>
            public int Indice { get; set; } = -1;
            public double Numero { get; set; }
            public bool Booleano { get; set; }
            public List<Element?> Elementos { get; } = new List<Element?>();
            public List<string> Textos { get; } = new List<string>();
            public TextBox? Caja { get; set; }
            public ComboBox? Combo { get; set; }
            public CheckBox? Casilla { get; set; }
            public List<RadioButton>? Radios { get; set; }
            public List<Cuadro>? Cuadros { get; set; }
            /// <summary>
            /// Key of the controlling entry and the values that make this one visible.
            /// </summary>
            public (string Controlador, int[] Valores)? Condicion { get; set; }
            public FrameworkElement? Fila { get; set; }
            /// <summary>
            /// The step page the entry sits on; 0 when not paging.
            /// </summary>
            public int Pagina { get; set; }

            /// <summary>El índice elegido ahora en su control.</summary>
            public int CurrentIndex()
            {
                if (Combo != null) return Combo.SelectedIndex;
                if (Radios != null) return Radios.FindIndex(r => r.IsChecked.GetValueOrDefault());
                return Indice;
            }

            /// <summary>Avisa de cada cambio de elección en su control.</summary>
            public void OnChanged(Action accion)
            {
                if (Combo != null) Combo.SelectionChanged += (_, _) => accion();
                if (Casilla != null)
                {
                    Casilla.Checked += (_, _) => accion();
                    Casilla.Unchecked += (_, _) => accion();
                }
                if (Radios != null)
                {
                    RoutedEventHandler alMarcar = (_, _) => accion();
                    foreach (var radio in Radios) radio.Checked += alMarcar;
                }
            }
        }

        /// <summary>Las últimas respuestas de cada formulario, por su título.</summary>
        private static class AnswerStore
        {
            /// <summary>
            /// One JSON file under the user's application data folder holds the answers of every
            /// form, keyed by title.
            /// </summary>
            private static string Archivo => Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Messages.u(), Messages.bVh());

            /// <summary>
            /// A missing file, a title not in the file, or any read or parse error gives an empty
            /// set.
            /// </summary>
            public static Dictionary<string, string> LoadAnswers(string titulo)
            {
                try
                {
                    if (!File.Exists(Archivo)) return new Dictionary<string, string>();
                    var todas = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(Archivo));
                    return todas != null && todas.TryGetValue(titulo, out var respuestas)
                        ? respuestas
                        : new Dictionary<string, string>();
                }
                catch
                {
                    return new Dictionary<string, string>();
                }
            }

            /// <summary>
            /// Reads the whole file, replaces this title's answers and writes everything back
            /// indented. Any exception, including an unreadable existing file, ends the save
            /// without writing.
            /// </summary>
            public static void SaveAnswers(string titulo, Dictionary<string, string> respuestas)
            {
                try
                {
                    var todas = new Dictionary<string, Dictionary<string, string>>();
                    if (File.Exists(Archivo))
                        todas = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(Archivo))
                                ?? new Dictionary<string, Dictionary<string, string>>();
                    todas[titulo] = respuestas;
                    // Creates the folder on first save.
                    Directory.CreateDirectory(Path.GetDirectoryName(Archivo)!);
                    File.WriteAllText(Archivo, JsonSerializer.Serialize(todas, new JsonSerializerOptions { WriteIndented = true }));
                }
                catch
                {
                    // Sin recordar las respuestas el formulario sigue sirviendo.
                }
            }
        }

        /// <summary>
        /// The numeric order matters: the selector treats the range from Numero to Cadena as the
        /// value entries, which also takes in Lista, SiNo and Texto.
        /// </summary>
        private enum EntryKind
        {
            Seccion = 0,
            Nota = 1,
            Numero = 2,
            Lista = 3,
            SiNo = 4,
            Texto = 5,
            Cadena = 6,
            Mas = 7,
            Habitaciones = 8,
        }
    }
}
