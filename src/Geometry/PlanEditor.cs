/*
 * Builds and runs a modal dialog that previews where outlets, switches and lights would go in a
 * set of rooms, and returns the settings the user accepts. ShowPlanDialog creates every control,
 * seeds it from the previously saved WiringSettings and stores the control or its value reader in
 * a private PlanViewModel. Each control change calls RaiseRecalculate, which runs UpdateAll.
 * UpdateAll reads the controls, runs the caller's calcular delegate, refreshes the counts and
 * summaries, and redraws the plan. Accepting saves the settings under the same key they were
 * loaded from and closes the dialog with them as the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using static Resources;

namespace Geometry
{
    /// <summary>Pre-visualización de la ubicación de tomas, interruptores y luminarias.</summary>
    internal static class PlanEditor
    {
        /// <summary>
        /// Returns the accepted WiringSettings, or null if the window closes any other way. The
        /// calcular delegate is called on every change, so it must be quick enough to run
        /// interactively.
        /// </summary>
        internal static WiringSettings ShowPlanDialog(IntPtr owner, string ttl,
                                      List<RoomPlanData> ambientes, List<string> famTomas,
                                      List<string> famInts, List<string> famLuces,
                                      Func<WiringSettings, PlacementResult> calcular)
        {
            var vm = new PlanViewModel();
            vm.ambientes = ambientes;
            vm.calcular = calcular;
            // The saved settings from the last accepted run supply the starting value of every
            // control below. The same key is used to save them again in OnAcceptClick.
            var last = ControlFactory.LoadSetting<WiringSettings>(Messages.jp());
            vm.Window = ControlFactory.CreateOwnedWindow(Messages.ef(), 1340, 840, owner);
            var canvas = new Grid();
            canvas.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            canvas.RowDefinitions.Add(new RowDefinition());
            canvas.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            vm.Window.Content = canvas;
            // Controls are built with RaiseRecalculate as their change callback, and some may fire
            // it while the window is still being assembled. This no-op absorbs those calls until
            // UpdateAll is wired in at the end, once every field it reads has been assigned.
            vm.recalcular = () => { };

            // ── Cabecera ──
            var cabecera = ControlFactory.CreateHeaderRow(vm.Window, Messages.ef(), ttl);
            // Item2 of the header is the container that holds the four live count labels added
            // below.
            var cifras = cabecera.Item2;
            cabecera.Item3.Visibility = Visibility.Collapsed;
            vm.fToma = ControlFactory.AddLabeledValue(vm.Window, cifras, Messages.aoh(), ControlFactory.ColorToma);
            vm.SwitchCountText = ControlFactory.AddLabeledValue(vm.Window, cifras, Messages.aoI(), ControlFactory.ColorInterruptor);
            vm.LightCountText = ControlFactory.AddLabeledValue(vm.Window, cifras, Messages.aoi(), ControlFactory.ColorLuz);
            vm.TotalCountText = ControlFactory.AddLabeledValue(vm.Window, cifras, Messages.aoJ(), null);
            canvas.Children.Add(cabecera.Item1);

            var lateral = ControlFactory.CreateSidePanel(vm.Window, canvas, 1);
            var tabs = lateral.Item1;
            var planta = lateral.Item2;

            // ── Tomas ──
            var tabTomas = ControlFactory.AddTab(tabs, Messages.aOk());
            // Item2 of a check block is its enabling check box and Item3 is the panel that holds
            // its settings rows. The saved Toma flag sets the initial check state.
            var bloqueToma = ControlFactory.CreateCheckBlock(vm.Window, Messages.aoj(), Messages.aoK(), last.Toma, vm.RaiseRecalculate);
            vm.cbToma = bloqueToma.Item2;
            var cuerpoToma = bloqueToma.Item3;
            // The family saved last time is selected again if it is still offered; otherwise
            // FindBestIndex falls back to a hint match or to the first entry.
            vm.TomaFamilyList = ControlFactory.CreateComboBox(famTomas, FindBestIndex(famTomas, last.TomaFamilia, Messages.aok()), vm.RaiseRecalculate);
            cuerpoToma.Children.Add(ControlFactory.CreateLabeledRow(vm.Window, Messages.aoL(), vm.TomaFamilyList, 96));
            // Each numeric input returns a tuple: Item1 is the element to place in the layout, and
            // Item2 is a Func<double> that reads its current value when ReadSettings runs.
            var entrada = ControlFactory.CreateNumericInput(vm.Window, last.TomaSep, 0.5, 1, 10, Messages.aol(), vm.RaiseRecalculate, Messages.pT());
            vm.TomaSepSource = entrada.Item2;
            cuerpoToma.Children.Add(ControlFactory.CreateLabeledRow(vm.Window, Messages.aoM(), entrada.Item1, 96));
            entrada = ControlFactory.CreateNumericInput(vm.Window, last.TomaAltura, 5, 0, 220, Messages.hX(), vm.RaiseRecalculate, Messages.pT());
            vm.TomaHeightSource = entrada.Item2;
            cuerpoToma.Children.Add(ControlFactory.CreateLabeledRow(vm.Window, Messages.aom(), entrada.Item1, 96));
            vm.TomaSummaryText = ControlFactory.AddStatusNote(vm.Window, cuerpoToma);
            tabTomas.Children.Add(bloqueToma.Item1);

            // This block passes null instead of a saved flag and a callback. Its rows still
            // trigger recalculation through their own inputs.
            var bloqueDistancias = ControlFactory.CreateCheckBlock(vm.Window, Messages.aoN(), Messages.aon(), null, null);
            var cuerpoDistancias = bloqueDistancias.Item3;
            entrada = ControlFactory.CreateNumericInput(vm.Window, last.TomaEsquina, 5, 0, 200, Messages.hX(), vm.RaiseRecalculate, Messages.pT());
            vm.TomaCornerSource = entrada.Item2;
            cuerpoDistancias.Children.Add(ControlFactory.CreateLabeledRow(vm.Window, Messages.aoO(), entrada.Item1, 96));
            entrada = ControlFactory.CreateNumericInput(vm.Window, last.TomaPuerta, 5, 0, 200, Messages.hX(), vm.RaiseRecalculate, Messages.pT());
            vm.TomaDoorSource = entrada.Item2;
            cuerpoDistancias.Children.Add(ControlFactory.CreateLabeledRow(vm.Window, Messages.aoo(), entrada.Item1, 96));
            tabTomas.Children.Add(bloqueDistancias.Item1);

            // ── Interruptores ──
            var tabInts = ControlFactory.AddTab(tabs, Messages.aoI());
            var bloqueInt = ControlFactory.CreateCheckBlock(vm.Window, Messages.aoP(), Messages.aop(), last.Interruptor, vm.RaiseRecalculate);
            vm.SwitchCheckBox = bloqueInt.Item2;
            var cuerpoInt = bloqueInt.Item3;
            vm.SwitchFamilyList = ControlFactory.CreateComboBox(famInts, FindBestIndex(famInts, last.IntFamilia, Messages.aoQ()), vm.RaiseRecalculate);
            cuerpoInt.Children.Add(ControlFactory.CreateLabeledRow(vm.Window, Messages.aoL(), vm.SwitchFamilyList, 96));
            // The radio index is mapped from the saved IntTodas flag (true gives index 1).
            // ReadSettings maps it back with the same rule, segIIdx() == 1.
            var opcion = ControlFactory.CreateRadioGroup(vm.Window, Messages.bu(), new[] { Messages.aoq(), Messages.aoR() }, last.IntTodas ? 1 : 0, vm.RaiseRecalculate);
            vm.segIIdx = opcion.Item2;
            cuerpoInt.Children.Add(ControlFactory.CreateLabeledRow(vm.Window, Messages.aor(), opcion.Item1, 96));
            entrada = ControlFactory.CreateNumericInput(vm.Window, last.IntAltura, 5, 0, 220, Messages.hX(), vm.RaiseRecalculate, Messages.pT());
            vm.SwitchHeightSource = entrada.Item2;
            cuerpoInt.Children.Add(ControlFactory.CreateLabeledRow(vm.Window, Messages.aom(), entrada.Item1, 96));
            entrada = ControlFactory.CreateNumericInput(vm.Window, last.IntPuerta, 5, 0, 100, Messages.hX(), vm.RaiseRecalculate, Messages.pT());
            vm.SwitchDoorSource = entrada.Item2;
            cuerpoInt.Children.Add(ControlFactory.CreateLabeledRow(vm.Window, Messages.aoS(), entrada.Item1, 96));
            vm.SwitchSummaryText = ControlFactory.AddStatusNote(vm.Window, cuerpoInt);
            tabInts.Children.Add(bloqueInt.Item1);

            // ── Luminarias ──
            var tabLuces = ControlFactory.AddTab(tabs, Messages.aoi());
            var bloqueLuz = ControlFactory.CreateCheckBlock(vm.Window, Messages.aos(), Messages.aoT(), last.Luz, vm.RaiseRecalculate);
            vm.LightCheckBox = bloqueLuz.Item2;
            var cuerpoLuz = bloqueLuz.Item3;
            vm.LightFamilyList = ControlFactory.CreateComboBox(famLuces, FindBestIndex(famLuces, last.LuzFamilia, Messages.aot()), vm.RaiseRecalculate);
            cuerpoLuz.Children.Add(ControlFactory.CreateLabeledRow(vm.Window, Messages.aoL(), vm.LightFamilyList, 96));
            // Uses the same index convention as the switch group: index 1 means Cuadricula is
            // true.
            opcion = ControlFactory.CreateRadioGroup(vm.Window, Messages.bu(), new[] { Messages.aoU(), Messages.aou() }, last.Cuadricula ? 1 : 0, vm.RaiseRecalculate);
            vm.segLIdx = opcion.Item2;
            cuerpoLuz.Children.Add(ControlFactory.CreateLabeledRow(vm.Window, Messages.aoV(), opcion.Item1, 96));
            entrada = ControlFactory.CreateNumericInput(vm.Window, last.LuzSep, 0.5, 1, 10, Messages.aol(), vm.RaiseRecalculate, Messages.pT());
            vm.LightSepSource = entrada.Item2;
            // This row is kept in a field so UpdateAll can collapse it when grid mode is off.
            vm.filaLuzSep = ControlFactory.CreateLabeledRow(vm.Window, Messages.aov(), entrada.Item1, 96);
            cuerpoLuz.Children.Add(vm.filaLuzSep);
            entrada = ControlFactory.CreateNumericInput(vm.Window, last.LuzAltura, 10, 100, 600, Messages.hX(), vm.RaiseRecalculate, Messages.pT());
            vm.LightHeightSource = entrada.Item2;
            cuerpoLuz.Children.Add(ControlFactory.CreateLabeledRow(vm.Window, Messages.aoW(), entrada.Item1, 96));
            vm.LightSummaryText = ControlFactory.AddStatusNote(vm.Window, cuerpoLuz);
            tabLuces.Children.Add(bloqueLuz.Item1);

            // ── Opciones ──
            var tabOpciones = ControlFactory.AddTab(tabs, Messages.aOr());
            var bloqueOmitir = ControlFactory.CreateCheckBlock(vm.Window, Messages.aow(), Messages.bu(), null, null);
            var filaOmitir = ControlFactory.CreateCheckRow(vm.Window, Messages.aoX(), last.Omitir, Messages.aox(), vm.RaiseRecalculate);
            vm.OmitCheckBox = filaOmitir.Item2;
            bloqueOmitir.Item3.Children.Add(filaOmitir.Item1);
            tabOpciones.Children.Add(bloqueOmitir.Item1);
            tabOpciones.Children.Add(ControlFactory.CreateCheckBlock(vm.Window, Messages.aoY(), Messages.aoy(), null, null).Item1);

            // ── Planta ──
            planta.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            planta.RowDefinitions.Add(new RowDefinition());
            planta.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var barra = ControlFactory.CreateSectionBar(vm.Window, Messages.aOO(), false);
            // The three visibility toggles only decide which markers Draw paints. They still call
            // RaiseRecalculate, which runs calcular again as well.
            var verToma = ControlFactory.CreateCheckRow(vm.Window, Messages.aoh(), true, null, vm.RaiseRecalculate);
            vm.TomaVisibleCheck = verToma.Item2;
            var verInt = ControlFactory.CreateCheckRow(vm.Window, Messages.aoI(), true, null, vm.RaiseRecalculate);
            vm.SwitchVisibleCheck = verInt.Item2;
            var verLuz = ControlFactory.CreateCheckRow(vm.Window, Messages.aoi(), true, null, vm.RaiseRecalculate);
            vm.LightVisibleCheck = verLuz.Item2;
            foreach (UIElement fila in new[] { verToma.Item1, verInt.Item1, verLuz.Item1 })
            {
                ((FrameworkElement)fila).Margin = new Thickness(0, 0, 16, 0);
                barra.Item2.Children.Add(fila);
            }
            planta.Children.Add(barra.Item1);
            // The plot canvas goes in row 1 of the plan grid, between the toggle bar in row 0 and
            // the plan footer in row 2.
            vm.lienzo = ControlFactory.CreatePlotCanvas(vm.Window, planta, 1);

            var pie = new Border
            {
                Padding = new Thickness(16, 9, 16, 9),
                Background = ControlFactory.ThemeBrush(vm.Window, Messages.aOt()),
                BorderBrush = ControlFactory.ThemeBrush(vm.Window, Messages.aAO()),
                BorderThickness = new Thickness(0, 1, 0, 0)
            };
            vm.piePlanta = ControlFactory.CreateTextBlock(vm.Window, Messages.bu(), Messages.aOU());
            vm.piePlanta.FontSize = 11;
            vm.piePlanta.Foreground = ControlFactory.ThemeBrush(vm.Window, Messages.xb());
            pie.Child = vm.piePlanta;
            Grid.SetRow(pie, 2);
            planta.Children.Add(pie);

            // ── Pie de la ventana ──
            var footer = ControlFactory.CreateStatusFooter(vm.Window, Messages.aoZ());
            vm.punto = footer.Item2;
            vm.estado = footer.Item3;
            vm.aceptar = footer.Item4;
            Grid.SetRow(footer.Item1, 2);
            canvas.Children.Add(footer.Item1);

            // An empty result lets Draw, which SizeChanged may trigger before the first UpdateAll,
            // read a non-null result.
            vm.ultimo = new PlacementResult();
            vm.carbon = ControlFactory.ThemeBrush(vm.Window, Messages.ajJ());
            // Every control is assigned by this point, so recalculation can be switched from the
            // no-op to the real update.
            vm.recalcular = vm.UpdateAll;
            vm.lienzo.SizeChanged += vm.OnCanvasSizeChanged;
            vm.Window.Loaded += vm.OnLoaded;
            // Stays null unless OnAcceptClick runs, so cancelling or closing the window returns
            // null.
            vm.resultado = null;
            vm.aceptar.Click += vm.OnAcceptClick;

            // DialogResult is set to true only in OnAcceptClick. Any other way of closing leads to
            // the null return.
            if (vm.Window.ShowDialog() != true)
                return null;
            return vm.resultado;
        }

        /// <summary>
        /// Picks the starting combo index in three steps: an exact match of the saved name, then
        /// the first option that contains the hint (ignoring case), then 0. For example, with
        /// options ["Base", "Duplex Outlet"], the name "Old" and the hint "outlet", the exact
        /// search gives -1, the hint search gives 1, and 1 is returned. If neither search matches,
        /// Math.Max turns -1 into 0.
        /// </summary>
        internal static int FindBestIndex(List<string> opciones, string nombre, string pista)
        {
            int indice = opciones.FindIndex(s => s == nombre);
            if (indice < 0)
                indice = opciones.FindIndex(s => s.AsSpan().Contains(pista.AsSpan(), StringComparison.OrdinalIgnoreCase));
            return Math.Max(0, indice);
        }

        /// <summary>
        /// Holds the dialog's controls, their value readers and the last placement result.
        /// UpdateAll and Draw share this state.
        /// </summary>
        private sealed class PlanViewModel
        {
            /// <summary>
            /// Reassigned after construction, so the callbacks already handed to the controls
            /// (bound to RaiseRecalculate) pick up the new target without being re-registered.
            /// </summary>
            public Action recalcular;
            public CheckBox cbToma;
            public ComboBox TomaFamilyList;
            public Func<double> TomaSepSource;
            public Func<double> TomaHeightSource;
            public Func<double> TomaCornerSource;
            public Func<double> TomaDoorSource;
            public CheckBox SwitchCheckBox;
            public ComboBox SwitchFamilyList;
            public Func<int> segIIdx;
            public Func<double> SwitchHeightSource;
            public Func<double> SwitchDoorSource;
            public CheckBox LightCheckBox;
            public ComboBox LightFamilyList;
            public Func<int> segLIdx;
            public Func<double> LightSepSource;
            public Func<double> LightHeightSource;
            public CheckBox OmitCheckBox;
            public Canvas lienzo;
            public List<RoomPlanData> ambientes;
            /// <summary>
            /// The most recent output of calcular. UpdateAll replaces it and Draw reads it,
            /// including on resize, when nothing is recalculated.
            /// </summary>
            public PlacementResult ultimo;
            public CheckBox LightVisibleCheck;
            public Brush carbon;
            public CheckBox TomaVisibleCheck;
            public CheckBox SwitchVisibleCheck;
            public Func<WiringSettings, PlacementResult> calcular;
            public TextBlock fToma;
            public TextBlock SwitchCountText;
            public TextBlock LightCountText;
            public TextBlock TotalCountText;
            public TextBlock TomaSummaryText;
            public TextBlock SwitchSummaryText;
            public TextBlock LightSummaryText;
            public TextBlock piePlanta;
            public UIElement filaLuzSep;
            public Ellipse punto;
            public TextBlock estado;
            public Button aceptar;
            public WiringSettings resultado;
            public Window Window;

            internal void RaiseRecalculate()
            {
                recalcular();
            }

            /// <summary>
            /// Snapshots the current control state into a new WiringSettings. UpdateAll uses it for
            /// each preview, and OnAcceptClick uses it for the returned and saved result.
            /// </summary>
            internal WiringSettings ReadSettings()
            {
                var ajustes = new WiringSettings();
                // IsChecked is a nullable bool, so comparing with true counts an indeterminate or
                // null state as false.
                ajustes.Toma = cbToma != null && cbToma.IsChecked == true;
                // A missing or non-string selection falls back to Messages.bu() instead of storing
                // null.
                ajustes.TomaFamilia = TomaFamilyList.SelectedItem as string ?? Messages.bu();
                ajustes.TomaSep = TomaSepSource();
                ajustes.TomaAltura = TomaHeightSource();
                ajustes.TomaEsquina = TomaCornerSource();
                ajustes.TomaPuerta = TomaDoorSource();
                ajustes.Interruptor = SwitchCheckBox != null && SwitchCheckBox.IsChecked == true;
                ajustes.IntFamilia = SwitchFamilyList.SelectedItem as string ?? Messages.bu();
                ajustes.IntTodas = segIIdx() == 1;
                ajustes.IntAltura = SwitchHeightSource();
                ajustes.IntPuerta = SwitchDoorSource();
                ajustes.Luz = LightCheckBox != null && LightCheckBox.IsChecked == true;
                ajustes.LuzFamilia = LightFamilyList.SelectedItem as string ?? Messages.bu();
                ajustes.Cuadricula = segLIdx() == 1;
                ajustes.LuzSep = LightSepSource();
                ajustes.LuzAltura = LightHeightSource();
                ajustes.Omitir = OmitCheckBox.IsChecked == true;
                return ajustes;
            }

            /// <summary>
            /// Repaints the whole plan from ultimo. It does not call calcular, so resizing stays
            /// cheap.
            /// </summary>
            internal void Draw()
            {
                lienzo.Children.Clear();
                double ancho = lienzo.ActualWidth;
                double alto = lienzo.ActualHeight;
                // Below 20 pixels in either dimension the canvas is left empty and nothing is
                // drawn.
                if (ancho < 20 || alto < 20)
                    return;

                // The mapper is fitted to the contour points of all rooms together, so every room
                // shares one scale and offset on the canvas.
                var mapa = new ControlFactory.FloorPlanMapper(ambientes.SelectMany(a => a.Contorno), ancho, alto, 18);
                ControlFactory.DrawRooms(lienzo, mapa, ambientes, true);

                var gris = ControlFactory.ToSolidBrush(Color.FromRgb(119, 119, 119), 255);
                // Existing items are painted first in a fixed grey and cannot be hidden. Lights,
                // outlets and switches are drawn after them, so those markers sit on top.
                foreach (var (x, y) in ultimo.Existentes)
                    ControlFactory.DrawDot(lienzo, mapa.ToCanvas(x, y), 7, gris, null, 0);

                if (LightVisibleCheck.IsChecked == true)
                {
                    foreach (var (x, y) in ultimo.Luces)
                    {
                        Point p = mapa.ToCanvas(x, y);
                        // Each light is a wide translucent halo (alpha 48 of 255) under a solid
                        // 12-pixel dot. Two 6-pixel diagonal strokes centered on the point form a
                        // cross over it.
                        ControlFactory.DrawDot(lienzo, p, 26, ControlFactory.ToSolidBrush(ControlFactory.ColorLuz, 48), null, 0);
                        ControlFactory.DrawDot(lienzo, p, 12, ControlFactory.ToSolidBrush(ControlFactory.ColorLuz, 255), carbon, 2);
                        ControlFactory.DrawLine(lienzo, new Point(p.X - 3, p.Y - 3), new Point(p.X + 3, p.Y + 3), carbon, 1.3, null);
                        ControlFactory.DrawLine(lienzo, new Point(p.X - 3, p.Y + 3), new Point(p.X + 3, p.Y - 3), carbon, 1.3, null);
                    }
                }

                if (TomaVisibleCheck.IsChecked == true)
                {
                    foreach (var (x, y) in ultimo.Tomas)
                        ControlFactory.DrawDot(lienzo, mapa.ToCanvas(x, y), 10, ControlFactory.ToSolidBrush(ControlFactory.ColorToma, 255), carbon, 2);
                }

                if (SwitchVisibleCheck.IsChecked == true)
                {
                    foreach (var (x, y) in ultimo.Interruptores)
                        ControlFactory.DrawSquare(lienzo, mapa.ToCanvas(x, y), 10, ControlFactory.ToSolidBrush(ControlFactory.ColorInterruptor, 255), carbon, 2);
                }
            }

            /// <summary>
            /// Runs on load and on every control change. It recomputes the placement, refreshes all
            /// text, toggles the accept button and then redraws.
            /// </summary>
            internal void UpdateAll()
            {
                var ajustes = ReadSettings();
                try
                {
                    // If calcular throws, an empty result is used. The counts then show zero and
                    // accepting is disabled, while the dialog stays open.
                    ultimo = calcular(ajustes);
                }
                catch
                {
                    ultimo = new PlacementResult();
                }

                fToma.Text = ultimo.Tomas.Count.ToString();
                SwitchCountText.Text = ultimo.Interruptores.Count.ToString();
                LightCountText.Text = ultimo.Luces.Count.ToString();
                TotalCountText.Text = ultimo.Total.ToString();

                // Heights are divided by 100 before formatting; for example, a TomaAltura of 30 is
                // passed as 0.3. Separations are passed unchanged.
                TomaSummaryText.Text = ajustes.Toma
                    ? string.Format(Messages.BWK(), ultimo.Tomas.Count, ajustes.TomaSep, ajustes.TomaAltura / 100.0)
                    : Messages.BWj();
                SwitchSummaryText.Text = ajustes.Interruptor
                    ? string.Format(Messages.BWL(), ultimo.Interruptores.Count, ajustes.IntAltura / 100.0, ajustes.IntPuerta)
                    : Messages.BWk();
                LightSummaryText.Text = ajustes.Luz
                    ? string.Format(Messages.BWM(), ultimo.Luces.Count)
                      + (ajustes.Cuadricula ? string.Format(Messages.BWN(), ajustes.LuzSep) : Messages.BWm())
                    : Messages.BWl();

                // The note about existing items is appended only when there is at least one.
                piePlanta.Text = string.Format(Messages.BWn(), ambientes.Count, ultimo.Tomas.Count, ultimo.Interruptores.Count, ultimo.Luces.Count)
                    + (ultimo.Existentes.Count > 0 ? string.Format(Messages.BWO(), ultimo.Existentes.Count) : Messages.bu());

                filaLuzSep.Visibility = ajustes.Cuadricula ? Visibility.Visible : Visibility.Collapsed;

                // Accept is enabled only while at least one item would be placed, so the dialog
                // can only return settings that produce something.
                bool hay = ultimo.Total > 0;
                punto.Fill = ControlFactory.ToSolidBrush(hay ? Color.FromRgb(46, 158, 91) : Color.FromRgb(201, 138, 0), 255);
                // With items, the message gives the total and the number of rooms actually
                // processed. For example, 10 rooms with 3 skipped and 42 items formats 42 and 7,
                // then appends the skipped note with 3. With no items, it reports only the skipped
                // count if there is one, and otherwise a fixed message.
                estado.Text = hay
                    ? string.Format(Messages.BWp(), ultimo.Total, ambientes.Count - ultimo.Saltados)
                      + (ultimo.Saltados > 0 ? string.Format(Messages.BWQ(), ultimo.Saltados) : Messages.ge())
                    : ultimo.Saltados > 0
                        ? string.Format(Messages.BWP(), ultimo.Saltados)
                        : Messages.BWo();
                aceptar.IsEnabled = hay;
                Draw();
            }

            /// <summary>
            /// A size change only redraws, because the placement result does not depend on the
            /// canvas size.
            /// </summary>
            internal void OnCanvasSizeChanged(object sender, SizeChangedEventArgs e)
            {
                Draw();
            }

            internal void OnLoaded(object sender, RoutedEventArgs e)
            {
                // The first calculation waits for Loaded, so the canvas has an actual size by the
                // time Draw runs.
                recalcular();
            }

            internal void OnAcceptClick(object sender, RoutedEventArgs e)
            {
                // The settings are read again at click time rather than taken from the last
                // preview. They are then saved under the key LoadSetting read, so the next run
                // starts from them.
                resultado = ReadSettings();
                ControlFactory.SaveSetting(Messages.jp(), resultado);
                // Setting DialogResult closes the modal window and makes ShowDialog return true.
                Window.DialogResult = true;
            }
        }
    }
}
