/*
 * Shows a dialog that loads a surveyed point file, previews what was read and collects the
 * placement, elevation, terrain type and level choices that a caller reads after a true
 * DialogResult. Choosing a file or a column order runs Refrescar, which reads the file into
 * _lectura, removes duplicate points, fills the reference-point selector and enables Create only
 * for a usable point count. ActualizarNota keeps the reference selector and its note in step with
 * the placement choice. Crear turns the current selection into the public properties, so those
 * properties are meaningful only after the dialog returns true.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Annotations;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using MelteLor.Comun;
using MelteLor.Topografia;
using Messages = Resources.Messages;
using ComboBox = System.Windows.Controls.ComboBox;
using Grid = System.Windows.Controls.Grid;
using TextBox = System.Windows.Controls.TextBox;

namespace App.Icons
{
    internal sealed class PointImportWindow : Window
    {
        /// <summary>
        /// Each combo index is cast straight to an enum or read as a placement case, so the order
        /// of these texts must match those values.
        /// </summary>
        private static readonly string[] TextosOrden = new[] { Messages.Ord0(), Messages.Ord2(), Messages.Ord3(), Messages.Ord4() };
        private static readonly string[] TextosReferencia = new[] { Messages.Ref0(), Messages.Ref1(), Messages.Ref2(), Messages.Ref3() };

        private readonly Document _doc;
        private readonly System.Collections.Generic.IList<ToposolidType> _tipos;
        private readonly System.Collections.Generic.IList<Level> _niveles;
        private readonly TextBox _archivo;
        private readonly ComboBox _orden;
        private readonly TextBlock _vista;
        private readonly StackPanel _avisos;
        private readonly ComboBox _referencia;
        private readonly TextBlock _notaReferencia;
        private readonly ComboBox _puntoRef;
        private readonly ComboBox _cota;
        private readonly ComboBox _tipo;
        private readonly ComboBox _nivel;
        private readonly TextBlock _error;
        private readonly Button _crear;
        private LecturaPuntos _lectura;
        /// <summary>
        /// Deduplicated points behind the reference selector; item i of _puntoRef is _unicos[i],
        /// which Crear relies on.
        /// </summary>
        private System.Collections.Generic.List<PuntoTopo> _unicos = new System.Collections.Generic.List<PuntoTopo>();

        /// <summary>
        /// East, north and elevation of the point placed at the base point, or the centre used with
        /// shared coordinates.
        /// </summary>
        public (double Este, double Norte, double Cota) Referencia { get; private set; }
        public ModoUbicacion Ubicacion { get; private set; }
        public ModoCota Cota { get; private set; }
        public ToposolidType Tipo { get; private set; }
        public Level Nivel { get; private set; }
        /// <summary>Puntos del archivo, ya sin líneas duplicadas.</summary>
        public System.Collections.Generic.List<PuntoTopo> Puntos { get; private set; } = new System.Collections.Generic.List<PuntoTopo>();
        public string Archivo => _archivo.Text;

        /// <summary>
        /// Builds the whole layout in code and wires the handlers; Create starts disabled until
        /// Refrescar accepts a file.
        /// </summary>
        public PointImportWindow(Document doc, IntPtr owner)
        {
            _doc = doc;
            _tipos = TopoBuilder.Tipos(doc);
            _niveles = TopoBuilder.Niveles(doc);
            DialogHelper.ConfigureWindow(this, owner, Messages.ImpTitulo(), 560, 720);
            SizeToContent = SizeToContent.Height;
            MaxHeight = SystemParameters.WorkArea.Height - 60;
            ResizeMode = ResizeMode.NoResize;

            // The buttons and error text are docked to the bottom before the ScrollViewer is
            // added, so the ScrollViewer, as last child, fills the remaining space.
            var raiz = new DockPanel { Margin = new Thickness(20, 18, 20, 16) };
            Content = raiz;
            var botones = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 14, 0, 0) };
            DockPanel.SetDock(botones, Dock.Bottom);
            var cancelar = DialogHelper.CreateButton(this, Messages.Cn(), false);
            // IsCancel lets Esc close the dialog without setting any result.
            cancelar.IsCancel = true;
            _crear = DialogHelper.CreateButton(this, Messages.Crear(), true);
            _crear.IsEnabled = false;
            botones.Children.Add(cancelar); botones.Children.Add(_crear);
            raiz.Children.Add(botones);
            _error = DialogHelper.CreateBodyText(this, string.Empty, false, 12);
            _error.Foreground = Formulario.FindBrush(this, "PesoMal");
            DockPanel.SetDock(_error, Dock.Bottom);
            raiz.Children.Add(_error);

            var c = new StackPanel();
            raiz.Children.Add(new ScrollViewer { Content = c, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            c.Children.Add(DialogHelper.CreateHeading(this, Messages.ImpTitulo()));
            c.Children.Add(DialogHelper.CreateBodyText(this, Messages.ImpIntro(), true, 12));
            c.Children.Add(DialogHelper.CreateSubheading(this, Messages.ImpS1()));
            var fila = new Grid();
            fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _archivo = new TextBox { IsReadOnly = true, Margin = new Thickness(0, 0, 8, 0),
                VerticalContentAlignment = VerticalAlignment.Center };
            var examinar = DialogHelper.CreateButton(this, Messages.ImpElegir(), false);
            examinar.Margin = new Thickness(0);
            Grid.SetColumn(examinar, 1);
            fila.Children.Add(_archivo); fila.Children.Add(examinar);
            c.Children.Add(fila);
            c.Children.Add(DialogHelper.CreateSubheading(this, Messages.ImpS2()));
            _orden = DialogHelper.CreateComboBox(TextosOrden, 0);
            c.Children.Add(_orden);
            _vista = DialogHelper.CreateBodyText(this, Messages.ImpVistaInicial(), true, 12);
            c.Children.Add(_vista);
            _avisos = new StackPanel();
            c.Children.Add(_avisos);
            c.Children.Add(DialogHelper.CreateSubheading(this, Messages.ImpS3()));
            // Defaults to shared coordinates (index 0) when the model has them, otherwise to index
            // 2, the centre of the points.
            _referencia = DialogHelper.CreateComboBox(TextosReferencia, UbicacionTerreno.TieneCoordenadasCompartidas(doc) ? 0 : 2);
            c.Children.Add(_referencia);
            // Starts empty; ActualizarSelectorPunto fills it after each successful read.
            _puntoRef = DialogHelper.CreateComboBox(Array.Empty<string>(), -1);
            _puntoRef.Margin = new Thickness(0, 6, 0, 0);
            c.Children.Add(_puntoRef);
            _notaReferencia = DialogHelper.CreateBodyText(this, string.Empty, true, 11);
            c.Children.Add(_notaReferencia);
            c.Children.Add(DialogHelper.CreateSubheading(this, Messages.ImpS4()));
            _cota = DialogHelper.CreateComboBox(DialogHelper.TextosCota, 1);
            c.Children.Add(_cota);
            c.Children.Add(DialogHelper.CreateSubheading(this, Messages.ImpS5()));
            _tipo = DialogHelper.CreateComboBox(_tipos.Select(DialogHelper.NameOf), 0);
            c.Children.Add(_tipo);
            c.Children.Add(DialogHelper.CreateSubheading(this, Messages.PrU()));
            // Preselects the level whose project elevation is within 0.000001 of zero.
            _nivel = DialogHelper.CreateComboBox(_niveles.Select(x => x.Name), DialogHelper.IndexOf(_niveles, x => Math.Abs(x.ProjectElevation) < 0.000001));
            c.Children.Add(_nivel);
            // With no terrain types the error shows at once, and Refrescar also keeps Create
            // disabled.
            if (_tipos.Count == 0) _error.Text = Messages.ImpSinTipos();

            examinar.Click += delegate { Examinar(); };
            _orden.SelectionChanged += delegate { Refrescar(); };
            // Changing the placement only updates the note; Crear reads the selection at click
            // time.
            _referencia.SelectionChanged += delegate { ActualizarNota(); };

            _crear.Click += delegate { Crear(); };
            // Sets the note and selector visibility for the default placement before any file is
            // read.
            ActualizarNota();
        }

        /// <summary>
        /// A cancelled file dialog leaves the current file and preview untouched.
        /// </summary>
        private void Examinar()
        {
            var o = new OpenFileDialog { Title = Messages.ImpDialogo(), Filter = Messages.ImpFiltro() };
            if (o.ShowDialog(this) != true) return;
            _archivo.Text = o.FileName;
            Refrescar();
        }

        private void Refrescar()
        {
            // State is cleared first, so any early return or read failure leaves Create disabled
            // and no stale reading.
            _avisos.Children.Clear(); _error.Text = string.Empty; _lectura = null; _crear.IsEnabled = false;
            if (string.IsNullOrEmpty(_archivo.Text) || !File.Exists(_archivo.Text)) return;
            LecturaPuntos lectura;
            int duplicados;
            try
            {
                string[] lineas = LeerTexto(_archivo.Text);
                // The order combo index is cast directly to OrdenColumnas, so changing the order
                // re-reads the whole file.
                lectura = LectorPuntos.Leer(lineas, (OrdenColumnas)_orden.SelectedIndex);
            }
            catch (Exception ex) { _error.Text = Messages.ImpIlegible() + ex.Message; return; }
            _lectura = lectura;
            // Despite its name, this holds the number of points left after SinDuplicados, which is
            // what the limits below check.
            duplicados = LectorPuntos.SinDuplicados(lectura.Puntos).Count;
            // The preview shows the count, separator, decimal-comma and header flags, and the
            // north, east and elevation ranges of the parsed points.
            _vista.Text = lectura.Puntos.Count == 0 ? Messages.ImpVacio()
                : string.Format(CultureInfo.CurrentCulture, Messages.ImpVista(),
                    lectura.Puntos.Count, Messages.ImpSep() + lectura.NombreSeparador,
                    lectura.ComaDecimal ? Messages.ImpComaSi() : string.Empty, lectura.TeniaEncabezado ? Messages.ImpCabSi() : string.Empty,
                    lectura.NorteMinimo, lectura.NorteMaximo, lectura.EsteMinimo, lectura.EsteMaximo,
                    lectura.CotaMinima, lectura.CotaMaxima);
            _vista.Foreground = Formulario.FindBrush(this, "PeCheq");
            ActualizarSelectorPunto();
            foreach (string aviso in lectura.Avisos) _avisos.Children.Add(DialogHelper.CreateNoteBox(this, aviso));
            // For example, 12000 unique points add this note, and the check below then keeps
            // Create disabled.
            if (duplicados > 10000)
                _avisos.Children.Add(DialogHelper.CreateNoteBox(this, string.Format(Messages.ImpDemasiados(), duplicados, 10000)));
            // Create needs between 3 and 10000 unique points, at least one terrain type and at
            // least one level.
            _crear.IsEnabled = duplicados >= 3 && duplicados <= 10000 && _tipos.Count > 0 && _niveles.Count > 0;
        }

        /// <summary>
        /// Decodes the file as strict UTF-8, which throws on invalid bytes, and falls back to
        /// Latin-1 in that case; lines are split on '\n' only.
        /// </summary>
        private static string[] LeerTexto(string ruta)
        {
            byte[] bytes = File.ReadAllBytes(ruta);
            try { return new UTF8Encoding(false, true).GetString(bytes).Split('\n'); }
            catch (DecoderFallbackException) { return Encoding.Latin1.GetString(bytes).Split('\n'); }
        }

        private void ActualizarSelectorPunto()
        {
            // Rebuilds the unique list from the current reading, or empties it when there is none.
            _unicos = _lectura == null ? new System.Collections.Generic.List<PuntoTopo>() : LectorPuntos.SinDuplicados(_lectura.Puntos);
            _puntoRef.Items.Clear();
            int indice = 0;
            // At most 5000 points are listed; a selected index therefore always falls inside
            // _unicos.
            for (int i = 0; i < _unicos.Count && i < 5000; i++)
            {
                var p = _unicos[i];
                // Unnamed points get a generated label from their 1-based position, e.g. the third
                // point uses 3.
                string nombre = string.IsNullOrWhiteSpace(p.Nombre) ? Messages.PrPto() + (i + 1) : p.Nombre;
                _puntoRef.Items.Add(string.Format(CultureInfo.CurrentCulture, Messages.ImpPto(),
                    nombre, string.IsNullOrWhiteSpace(p.Descripcion) ? string.Empty : Messages.PrDsc() + p.Descripcion.Trim(),
                    p.Norte, p.Este, p.Cota));
                // Preselects a point for which EsBasico is true, otherwise the first item stays
                // selected.
                if (indice == 0 && EsBasico(p)) indice = i;
            }
            // The selection is only set when there are items, so an empty list keeps index -1,
            // which Crear rejects.
            if (_puntoRef.Items.Count > 0) _puntoRef.SelectedIndex = indice;
            ActualizarNota();
        }

        /// <summary>
        /// Upper-cases name and description, wraps them with the PrDsc text on both sides and
        /// checks for any of four message texts.
        /// </summary>
        private static bool EsBasico(PuntoTopo p)
        {
            string texto = Messages.PrDsc() + (p.Nombre + Messages.PrDsc() + p.Descripcion).ToUpperInvariant() + Messages.PrDsc();
            return texto.Contains(Messages.PrBas()) || texto.Contains(Messages.PrBas2())
                || texto.Contains(Messages.PrBas3()) || texto.Contains(Messages.PrBas4());
        }

        /// <summary>
        /// Placement index 3 shows the point selector and its note; the other choices show a note,
        /// which turns to the warning brush when shared coordinates are chosen but the model has
        /// none.
        /// </summary>
        private void ActualizarNota()
        {
            _puntoRef.Visibility = _referencia.SelectedIndex == 3 ? Visibility.Visible : Visibility.Collapsed;
            if (_referencia.SelectedIndex == 3)
            {
                _notaReferencia.Text = _puntoRef.Items.Count == 0 ? Messages.ImpSinPuntosRef() : Messages.ImpNotaPunto();
                _notaReferencia.Foreground = Formulario.FindBrush(this, "Suave");
                return;
            }
            bool compartidas = _referencia.SelectedIndex == 0;
            bool hay = UbicacionTerreno.TieneCoordenadasCompartidas(_doc);
            _notaReferencia.Text = compartidas
                ? (hay ? Messages.ImpR0Si() : Messages.ImpR0No())
                : Messages.ImpNotaFila();
            _notaReferencia.Foreground = Formulario.FindBrush(this, compartidas && !hay ? "PesoMal" : "Suave");
        }

        /// <summary>
        /// Builds the result from the current selections; it returns early without closing when a
        /// choice is missing.
        /// </summary>
        private void Crear()
        {
            // Create is only enabled after a read, but the type and level combos can still have no
            // selection.
            if (_lectura == null || _tipo.SelectedIndex < 0 || _nivel.SelectedIndex < 0) return;
            // Puntos is recomputed here so the caller gets the deduplicated points that match the
            // preview.
            Puntos = LectorPuntos.SinDuplicados(_lectura.Puntos);
            switch (_referencia.SelectedIndex)
            {
                // Index 1 places the first unique point at the base point; Puntos[0] exists
                // because Create needs at least 3 points.
                case 1:
                {
                    // El primer punto queda en el origen de proyecto; los demás se miden desde él.
                    var o = Puntos[0];
                    Referencia = (o.Este, o.Norte, o.Cota);
                    Ubicacion = ModoUbicacion.CentroEnPuntoBase;
                    break;
                }
                case 2:
                {
                    // Index 2 places the centre computed by UbicacionTerreno.Centro at the base
                    // point.
                    Referencia = UbicacionTerreno.Centro(Puntos);
                    Ubicacion = ModoUbicacion.CentroEnPuntoBase;
                    break;
                }
                // Index 3 uses the point picked in the selector, relying on selector items and
                // _unicos sharing indices.
                case 3:
                    if (_puntoRef.SelectedIndex < 0 || _puntoRef.SelectedIndex >= _unicos.Count)
                    { _error.Text = Messages.ImpFaltaPunto(); return; }
                    var p = _unicos[_puntoRef.SelectedIndex];
                    Referencia = (p.Este, p.Norte, p.Cota);
                    Ubicacion = ModoUbicacion.CentroEnPuntoBase;
                    break;
                // Index 0 keeps shared coordinates, with the centre of the points still recorded
                // as Referencia.
                default:
                    Referencia = UbicacionTerreno.Centro(Puntos);
                    Ubicacion = ModoUbicacion.CoordenadasCompartidas;
                    break;
            }
            // The elevation combo index is cast straight to ModoCota.
            Cota = (ModoCota)_cota.SelectedIndex;
            Tipo = _tipos[_tipo.SelectedIndex]; Nivel = _niveles[_nivel.SelectedIndex];
            // Setting DialogResult to true closes the modal dialog, after which the caller reads
            // the properties set above.
            DialogResult = true;
        }
    }
}
