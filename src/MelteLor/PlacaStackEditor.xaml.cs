/*
 * Keeps the right-hand settings panel and the elevation canvas in step with a
 * PlacaGeneratorViewModel taken from DataContext and with its active SectionSketchViewModel.
 * Model, anchorage and sketch events all lead into Refresh or DrawElevation. Refresh rebuilds the
 * tie list and the distribution fields, then redraws the elevation. Field edits flow back through
 * Apply_Click into the sketch, and the elevation lets the user select placas, ties and copy
 * targets. The _refreshing flag is shared by all handlers so that filling the controls in code is
 * never read back as a user edit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ElementId = Autodesk.Revit.DB.ElementId;
using XYZ = Autodesk.Revit.DB.XYZ;
using Messages = global::Resources.Messages;
using ValueHelpers = global::Annotations.ValueHelpers;

namespace MelteLor {
    /// <summary>
    /// Integra la seccion transversal, sus estribos y la vista longitudinal coordenada.
    /// </summary>
    public partial class PlacaStackEditor : UserControl {
        private PlacaGeneratorViewModel _model;
        private SectionSketchViewModel _section;
        /// <summary>
        /// Element ids of the placas ticked as copy targets; it survives Refresh and redraws and is
        /// emptied only by ClearMarks_Click.
        /// </summary>
        private readonly HashSet<ElementId> _marked = new HashSet<ElementId>();
        /// <summary>
        /// True while Refresh runs, so that SelectionChanged and TextChanged raised by the code
        /// itself are ignored and a nested SketchChanged cannot re-enter Refresh.
        /// </summary>
        private bool _refreshing;
        /// <summary>
        /// Set by user typing or checkbox clicks, and cleared after a successful apply or a
        /// repopulate. LostFocus fires Apply_Click on every field, so without this flag just
        /// tabbing through would rewrite the distribution.
        /// </summary>
        private bool _edited;

        public PlacaStackEditor() {
            InitializeComponent();
            DataContextChanged += (_, _) => Attach();
            Loaded += (_, _) => Attach();
            Unloaded += (_, _) => Detach();
            Elevation.SizeChanged += (_, _) => DrawElevation();
        }

        /// <summary>
        /// Unhooks from the current model and sketch. Attach calls it first, so Loaded and
        /// DataContextChanged both firing never leaves duplicate subscriptions.
        /// </summary>
        private void Detach() {
            if (_model != null) _model.PropertyChanged -= OnModelChanged;
            if (_model != null) _model.Anchorage.PropertyChanged -= OnElementChanged;
            if (_section != null) {
                _section.SketchChanged -= Refresh;
                _section.TieSelectionChanged -= OnTieSelectionChanged;
            }
            _section = null;
            _model = null;
        }

        private void Attach() {
            Detach();
            _model = DataContext as PlacaGeneratorViewModel;
            if (_model == null) return;
            _model.PropertyChanged += OnModelChanged;
            // Los cambios de anclaje redibujan la elevación.
            _model.Anchorage.PropertyChanged += OnElementChanged;
            Refresh();
        }

        private void OnModelChanged(object sender, PropertyChangedEventArgs e) {
            // Only these four properties change which placa, stack or sketch is shown; other
            // notifications are ignored.
            if (e.PropertyName is nameof(PlacaGeneratorViewModel.Selected)
                || e.PropertyName is nameof(PlacaGeneratorViewModel.Sketch)
                || e.PropertyName is nameof(PlacaGeneratorViewModel.Stacks)
                || e.PropertyName is nameof(PlacaGeneratorViewModel.Placas)) {
                Refresh();
            }
        }

        private void Refresh() {
            if (_model == null || _refreshing) return;
            _refreshing = true;
            try {
                // El boceto activo puede cambiar: se vuelve a suscribir al nuevo.
                if (!ReferenceEquals(_section, _model.Sketch)) {
                    if (_section != null) {
                        _section.SketchChanged -= Refresh;
                        _section.TieSelectionChanged -= OnTieSelectionChanged;
                    }
                    _section = _model.Sketch;
                    if (_section != null) {
                        _section.SketchChanged += Refresh;
                        _section.TieSelectionChanged += OnTieSelectionChanged;
                    }
                }
                int? selected = _section?.SelectedTieId;
                TieChoice.ItemsSource = _section?.Sketch.Ties
                    .Select(t => new TieListItem(t.Id, "E" + t.Id + " - " + t.Label)).ToList();
                // The list items are rebuilt on every refresh, so the previous selection is found
                // again by tie Id; a null selection matches nothing and leaves the combo empty.
                TieChoice.SelectedItem = TieChoice.Items.Cast<TieListItem>()
                    .FirstOrDefault(option => option.Id == selected);
                PopulateDistribution();
                DrawElevation();
            } finally {
                _refreshing = false;
            }
        }

        /// <summary>
        /// ToString supplies the ComboBox display text, such as "E3 - " followed by the label.
        /// </summary>
        private sealed record TieListItem(int Id, string Text) {
            public override string ToString() => Text;
        }

        private void OnTieSelectionChanged() {
            // Seleccionar un estribo en la sección trae al panel de configuración.
            if (_section?.SelectedTieId != null) PropertiesTabs.SelectedIndex = 0;
            Refresh();
        }

        private void OnElementChanged(object sender, PropertyChangedEventArgs e) {
            DrawElevation();
        }

        private void TieChoice_Changed(object sender, SelectionChangedEventArgs e) {
            // Skipped during Refresh, which sets SelectedItem itself; otherwise a user choice, or
            // null, goes to the sketch.
            if (!_refreshing)
                _section?.SelectTie((TieChoice.SelectedItem as TieListItem)?.Id);
        }

        /// <summary>
        /// Only called from Refresh, so the TextChanged events raised here are ignored by
        /// Distribution_Changed. The source line covers three cases: no tie selected, a tie with no
        /// distribution that shows defaults, and a tie with an explicit one.
        /// </summary>
        private void PopulateDistribution() {
            SketchTie tie = _section?.Sketch.Ties.FirstOrDefault(t => t.Id == _section.SelectedTieId);
            // Sin estribo seleccionado se muestran los valores predeterminados.
            SketchTieDistribution d = tie?.Distribution ?? new SketchTieDistribution();
            Bottom.Text = d.BottomOffsetCm.ToString(CultureInfo.InvariantCulture);
            Top.Text = d.TopOffsetCm.ToString(CultureInfo.InvariantCulture);
            Spacing.Text = d.SpacingCm.ToString(CultureInfo.InvariantCulture);
            Variable.IsChecked = d.Variable;
            Formula.Text = d.Formula;
            Mirror.IsChecked = d.Mirror;
            DistributionSource.Text = tie == null
                ? Messages.Tooltip_localizada_en_el_panel_verticaltooltip_localizada_en_el_panel_vertical
                : tie.Distribution == null ? Messages.Tooltip_predeterminada_calculada_horizontaltooltip_predeterminada_calculada_horizontal
                    : Messages.Tooltip_manual_explicitatooltip_manual_explicita;
            _edited = false;
        }

        private void Distribution_Changed(object sender, TextChangedEventArgs e) {
            if (_refreshing) return;
            _edited = true;
        }

        // Enter confirma la edición de inmediato, sin esperar a perder el foco.
        private void Distribution_Enter(object sender, KeyEventArgs e) {
            if (e.Key == Key.Return) {
                Apply_Click(sender, new RoutedEventArgs());
                e.Handled = true;
            }
        }

        /// <summary>
        /// Checkbox clicks raise no TextChanged, so the edit is flagged here before applying at
        /// once.
        /// </summary>
        private void DistributionField_Lost(object sender, RoutedEventArgs e) {
            if (_refreshing) return;
            _edited = true;
            Apply_Click(sender, new RoutedEventArgs());
        }

        /// <summary>
        /// Parses every field, solves the distribution against the selected placa's base and top
        /// elevations, the sketch cover and the tie's bar diameter (0 when it has no bar type),
        /// then stores it on the selected tie.
        /// </summary>
        private void Apply_Click(object sender, RoutedEventArgs e) {
            if (!_edited || _refreshing || _model == null) return;
            int? selectedId = _section?.SelectedTieId;
            if (selectedId == null) {
                Feedback.Text = Messages.PlacaStackEditor_SeleccioneTieInfo;
                return;
            }
            int id = selectedId.Value;
            // If parsing or solving throws, _edited stays true, so the next Enter or focus loss
            // retries with the corrected text.
            try {
                var value = new SketchTieDistribution {
                    BottomOffsetCm = ParseCm(Bottom),
                    TopOffsetCm = ParseCm(Top),
                    SpacingCm = ParseCm(Spacing),
                    Variable = Variable.IsChecked == true,
                    Formula = Formula.Text,
                    Mirror = Mirror.IsChecked == true,
                };
                // First throws InvalidOperationException when the tie no longer exists, and the
                // catch below shows that message.
                SketchTie tie = _section.Sketch.Ties.First(t => t.Id == id);
                value.Solve(_model.Selected.BaseElevation, _model.Selected.TopElevation, _section.Sketch.Cover,
                    tie.BarType?.BarModelDiameter ?? 0);
                _edited = false;
                _section.SetTieDistribution(id, value);
                Feedback.Text = string.Empty;
            } catch (Exception ex) when (ex is FormatException || ex is OverflowException
                || ex is InvalidOperationException) {
                Feedback.Text = ex is FormatException ? Messages.PlacaStackEditor_NumeroValido : ex.Message;
            }
        }

        private void MarkDetected_Click(object sender, RoutedEventArgs e) {
            if (_model == null) return;
            // Marks every placa in the stack that holds the selected placa; the HashSet ignores
            // ids already marked.
            PlacaStack stack = _model.Stacks.FirstOrDefault(IncludesSelected);
            if (stack == null) return;
            foreach (PlacaGeometry placa in stack.Placas) _marked.Add(placa.ElementId);
            DrawElevation();
        }

        private void ClearMarks_Click(object sender, RoutedEventArgs e) {
            _marked.Clear();
            DrawElevation();
        }

        private void CopyPattern_Click(object sender, RoutedEventArgs e) {
            if (_model == null) return;
            // Only marked ids that are still among the model's placas count, so stale marks add
            // nothing to the target count.
            List<PlacaGeometry> targets = _model.Placas.Where(IsMarked).ToList();
            if (targets.Count == 0) {
                Feedback.Text = Messages.PlacaStackEditor_MarqueCopiaInfo;
                return;
            }
            if (MessageBox.Show(Messages.PlacaStackEditor_Copiar + targets.Count + Messages.PlacaStackEditor_marcadas,
                Messages.Title_copiar_patronestitle_copiar_patrones, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            _model.CopySketchToTargets(targets);
            // Marks are kept after copying, so the same set can be reused.
            Refresh();
        }

        /// <summary>
        /// Skipped until the canvas has a usable width; the SizeChanged hook redraws once layout
        /// sets it. Placas[0] is treated as the stack's bottom, and vertical placement maps
        /// elevations through Y.
        /// </summary>
        private void DrawElevation() {
            if (_model == null || Elevation.ActualWidth < 20) return;
            Elevation.Children.Clear();
            PlacaStack stack = _model.Stacks.FirstOrDefault(IncludesSelected);
            if (stack == null) return;
            // 92 px per placa, with at least 480: 3 placas give 480 px and 8 placas give 736 px.
            double height = Math.Max(480, stack.Placas.Count * 92);
            Elevation.Height = height;
            // The model's embedment is in cm and is divided by 30.48 into the elevation units,
            // then clamped at zero; the bottom placa's resolved anchorage may enlarge it below.
            double bottomAnchor = _model.Anchorage.BottomEnabled && double.IsFinite(_model.Anchorage.EmbedmentCm)
                ? Math.Max(0, _model.Anchorage.EmbedmentCm / 30.48) : 0;
            try {
                PlacaEndAnchorage sample = _model.BuildDefinition().Anchorage.ParaPlaca(stack.Placas[0].ElementId);
                if (sample.BottomEnabled && double.IsFinite(sample.Embedment)) {
                    bottomAnchor = Math.Max(bottomAnchor, sample.Embedment);
                }
            } catch (InvalidOperationException) {
                // Sin definición válida se usa solo el anclaje del modelo.
            }
            // The scale leaves 22 px above and 26 px below. Example: 480 px, a 30 ft stack and no
            // anchorage give 432 / 30 = 14.4 px per unit. The 0.01 floor prevents dividing by
            // zero.
            double scale = (height - 48) / Math.Max(0.01, stack.TotalHeight + bottomAnchor);
            double Y(double elevation) => 22 + (stack.TopElevation - elevation) * scale;
            // The card column sits 85 px from the right edge but never left of 175 px, so labels
            // and buttons keep room at x = 0. A width of 400 gives 315.
            double railX = Math.Max(175, Elevation.ActualWidth - 85);
            double cardWidth = 55;
            var accent = new SolidColorBrush(Color.FromRgb(0x4E, 0xC9, 0xB0));

            foreach (PlacaGeometry placa in stack.Placas) {
                double yTop = Y(placa.TopElevation);
                // A 3 px minimum keeps very short placas visible and clickable.
                double h = Math.Max(3, (placa.TopElevation - placa.BaseElevation) * scale);
                bool active = placa.ElementId == _model.Selected.ElementId;
                var card = new Rectangle { Width = cardWidth, Height = h, Fill = new SolidColorBrush(Color.FromRgb(0x27, 0x30, 0x3C)), Stroke = active ? accent : Brushes.SlateGray, StrokeThickness = active ? 2 : 1, ToolTip = Messages.PlacaStackEditor_Seleccionar + _model.LevelLabel(placa) };
                // Handled stops the click from reaching anything under the card; setting Selected
                // is expected to come back through OnModelChanged and redraw.
                card.MouseLeftButtonDown += (_, e) => { _model.Selected = placa; e.Handled = true; };
                Place(card, railX, yTop);

                var check = new CheckBox { Content = _model.LevelLabel(placa), IsChecked = _marked.Contains(placa.ElementId),
                    FontSize = 11, MaxWidth = railX - 8, ToolTip = placa.Name };
                // Toggling only updates the mark set; no redraw is needed because the checkbox
                // already shows its state.
                check.Checked += (_, _) => _marked.Add(placa.ElementId);
                check.Unchecked += (_, _) => _marked.Remove(placa.ElementId);
                Place(check, 0, yTop + 2);

                var select = new Button { Content = active ? Messages.Tooltip_seleccionadatooltip_seleccionada : Messages.PlacaStackEditor_Seleccionar, FontSize = 11, Padding = new Thickness(8, 2, 8, 2) };
                select.Click += (_, _) => _model.Selected = placa;
                Place(select, 0, yTop + 24);

                SectionSketch sketch = _model.SketchFor(placa)?.Sketch;
                // A placa without a sketch shows a warning and gets no bars or tie rows.
                if (sketch == null) {
                    Place(new TextBlock { Text = Messages.PlacaStackEditor_NoGenerado, FontSize = 11, Foreground = Warning }, 0, yTop + 51);
                    continue;
                }
                try {
                    PlacaRebarDefinition definition = _model.BuildDefinition();
                    var detectedPosition = new PlacaStackPosition(placa.ElementId == stack.Placas[0].ElementId,
                        placa.ElementId == stack.Placas[stack.Placas.Count - 1].ElementId);
                    // The cover override wins over the placa's own cover. Cover is trimmed only at
                    // the stack's bottom start and top end, so middle placas run bars to their top
                    // elevation for continuity.
                    double gap = definition.Options.CoverOverride ?? placa.Cover;
                    double startZ = (definition.Options.UseDetectedBoundaries ? placa.ClearBottom : placa.BaseElevation)
                        + (detectedPosition.IsBottom ? gap : 0);
                    double endZ = detectedPosition.IsTop
                        ? (definition.Options.UseDetectedBoundaries ? placa.ClearTop : placa.TopElevation) - gap
                        : placa.TopElevation;
                    // Both sides of the card draw the same path, built from the sketch's first
                    // bar, or the origin when there are no bars.
                    foreach (double side in new[] { railX + 8, railX + cardWidth - 8 }) {
                        SketchBar bar = sketch.Bars.FirstOrDefault();
                        XYZ first = bar == null ? XYZ.Zero : new XYZ(bar.HorizontalPosition, bar.VerticalPosition, 0);
                        IReadOnlyList<XYZ> points = definition.Anchorage.ParaPlaca(placa.ElementId)
                            .Path(first, startZ, endZ, detectedPosition, placa.Outline, gap);
                        var polyline = new Polyline { Stroke = Brushes.LightSkyBlue, StrokeThickness = 1.5, ToolTip = Messages.PlacaStackEditor_Vista_longitudinal };
                        foreach (XYZ p in points) {
                            // The horizontal offset uses the X deviation from the first point, or
                            // the Y deviation when X is unchanged. It is drawn at the elevation
                            // scale, so bends and anchors show as sideways excursions.
                            double v = Math.Abs(p.X - first.X) > 1e-8 ? p.X - first.X : p.Y - first.Y;
                            polyline.Points.Add(new Point(side + v * scale, Y(p.Z)));
                        }
                        Elevation.Children.Add(polyline);
                    }
                } catch (InvalidOperationException ex) {
                    Feedback.Text = ex.Message;
                }
                // The inner card width, less 8 px, is split into one column per tie: 3 ties give
                // 47 / 3 ≈ 15.7 px each. Max keeps it at least 1 when there are no ties.
                double tickWidth = (cardWidth - 8) / Math.Max(1, sketch.Ties.Count);
                for (int i = 0; i < sketch.Ties.Count; i++) {
                    SketchTie tie = sketch.Ties[i];
                    // Highlighted only on the active placa, since the selected tie Id belongs to
                    // that placa's sketch.
                    bool selectedTie = active && tie.Id == _section?.SelectedTieId;
                    try {
                        IReadOnlyList<StirrupRun> runs = _model.TieRuns(placa, tie);
                        foreach (StirrupRun run in runs) {
                            for (int row = 0; row < run.Count; row++) {
                                // Rows repeat upward from each run's start: start 2.0 with spacing
                                // 0.5 puts row 2 at 3.0.
                                double yy = Y(run.StartElevation + row * run.Spacing);
                                var line = new Line { X1 = railX + 4 + i * tickWidth, X2 = railX + 4 + (i + 1) * tickWidth - 1, Y1 = yy, Y2 = yy,
                                    Stroke = selectedTie ? Brushes.Gold : accent, StrokeThickness = selectedTie ? 3 : 2,
                                    ToolTip = Messages.StirrupRowTooltip + tie.Id + Messages.StirrupRowTooltip2 + Units.FeetToCm(run.StartElevation + row * run.Spacing).ToString(Messages.Revit_nivel_cmRevit_nivel_cm) + Messages.Revit_nivel_cm_cm };
                                line.MouseLeftButtonDown += (_, e) => {
                                    // The placa is selected before the tie, and _model.Sketch is
                                    // read after that assignment.
                                    _model.Selected = placa;
                                    _model.Sketch?.SelectTie(tie.Id);
                                    e.Handled = true;
                                };
                                Elevation.Children.Add(line);
                            }
                        }
                    } catch (InvalidOperationException ex) { Feedback.Text = ex.Message; }
                }
            }
            for (int i = 0; i < stack.Placas.Count - 1; i++) {
                // Gap between a placa's top and the base of the next one above it; values up to
                // 0.001 count as touching. The label sits just below the upper placa's base.
                double gap = stack.Placas[i + 1].BaseElevation - stack.Placas[i].TopElevation;
                if (gap <= 0.001) continue;
                Place(new TextBlock {
                    Text = Messages.PlacaStackEditor_Espacio + Units.FeetToCm(gap).ToString(Messages.double_secondsdouble_seconds) + Messages.PlacaStackEditor_cmRev, FontSize = 11, Foreground = Warning
                }, 0, Y(stack.Placas[i + 1].BaseElevation) + 2);
            }
        }

        /// <summary>
        /// Uses the resource when one is found; otherwise it falls back to DarkGoldenrod.
        /// </summary>
        private Brush Warning => (TryFindResource(Messages.PlacaStackEditor_WarningBrush) as Brush) ?? Brushes.DarkGoldenrod;

        private void Place(UIElement element, double x, double y) {
            Canvas.SetLeft(element, x); Canvas.SetTop(element, y); Elevation.Children.Add(element);
        }

        /// <summary>
        /// A comma is accepted as the decimal mark: "12,5" parses as 12.5. Text with thousands
        /// separators or that is empty throws FormatException.
        /// </summary>
        internal static double ParseCm(TextBox box) => double.Parse(box.Text.Replace(',', '.'),
            NumberStyles.Float, CultureInfo.InvariantCulture);
        /// <summary>
        /// IndexOf returns a negative value when the selected placa is not in the stack.
        /// </summary>
        private bool IncludesSelected(PlacaStack stack) => stack.IndexOf(_model.Selected) >= 0;
        private bool IsMarked(PlacaGeometry p) => _marked.Contains(p.ElementId);
    }
}
