/*
 * Hosts the section sketch editor and turns toolbar, menu, mouse and keyboard input into calls on
 * the SectionSketchViewModel held in DataContext. Every handler re-reads that model and does
 * nothing when the context is of another type. Left-button presses go to the model's pointer
 * methods. Right- or middle-button drags pan through _panFrom and mouse capture, and the wheel
 * zooms. Keyboard shortcuts are taken from the owning window between Loaded and Unloaded. FitView
 * copies the measured canvas size into the model before resetting its view, and runs on load,
 * after a context change, after the AI task and on request.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using MelteLor.Ia.Nube;
using System.Windows.Threading;

namespace MelteLor
{
    /// <summary>
    /// Editor visual del corte transversal: herramientas de edición
    /// arriba a la izquierda, lienzo al centro y propiedades abajo.
    /// </summary>
    public partial class SectionSketchCanvas : UserControl
    {
        /// <summary>
        /// The property is registered under a name taken from the message resources. Turning it on
        /// merges a theme dictionary into this control's resources, and turning it off removes that
        /// dictionary again.
        /// </summary>
        public static readonly DependencyProperty StudioThemeProperty =
            DependencyProperty.Register(
                global::Resources.Messages.StudioThemePropertyName(),
                typeof(bool),
                typeof(SectionSketchCanvas),
                new PropertyMetadata(false, OnStudioThemeChanged));

        public bool StudioTheme
        {
            get { return (bool)GetValue(StudioThemeProperty); }
            set { SetValue(StudioThemeProperty, value); }
        }

        /// <summary>
        /// Holds the dictionary merged while StudioTheme is true, so that the same instance can be
        /// removed later; it is null otherwise.
        /// </summary>
        private ResourceDictionary _studioTheme;

        /// <summary>
        /// Holds the window whose PreviewKeyDown is subscribed in OnLoaded, so that OnUnloaded
        /// detaches from that same window.
        /// </summary>
        private Window _window;

        /// <summary>
        /// Last pointer position of a right- or middle-button pan; null when no pan is in progress.
        /// </summary>
        private Point? _panFrom;

        private SectionSketchViewModel Model
        {
            get => base.DataContext as SectionSketchViewModel;
        }

        private static void OnStudioThemeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            SectionSketchCanvas sectionSketchCanvas = (SectionSketchCanvas)d;
            // WPF runs the callback only when the effective value actually changes, so setting
            // true twice does not merge the dictionary twice.
            if ((bool)e.NewValue)
            {
                // The relative URI is built from a resource prefix, the assembly's short name and
                // a resource suffix.
                sectionSketchCanvas._studioTheme = new ResourceDictionary
                {
                    Source = new Uri(
                        global::Resources.Messages.StudioThemeUriPrefix() +
                        typeof(SectionSketchCanvas).Assembly.GetName().Name +
                        global::Resources.Messages.StudioThemeUriSuffix(),
                        UriKind.Relative)
                };
                sectionSketchCanvas.Resources.MergedDictionaries.Add(sectionSketchCanvas._studioTheme);
            }
            else
            {
                if (!(sectionSketchCanvas._studioTheme is null))
                {
                    sectionSketchCanvas.Resources.MergedDictionaries.Remove(sectionSketchCanvas._studioTheme);
                    sectionSketchCanvas._studioTheme = null;
                }
            }
        }

        private void OnToolMenuButtonClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && !(button.ContextMenu is null))
            {
                // ContextMenu is an overlay: force-assign DataContext and
                // PlacementTarget so its commands resolve against this editor.
                button.ContextMenu.DataContext = base.DataContext;
                button.ContextMenu.PlacementTarget = button;
                button.ContextMenu.IsOpen = true;
            }
        }

        /// <summary>
        /// Each problem button's DataContext is the ProblemItem it was templated from. Focus then
        /// returns to the canvas because the Delete shortcut acts only while CanvasHost has
        /// keyboard focus.
        /// </summary>
        private void OnProblemClick(object sender, RoutedEventArgs e)
        {
            if (!(Model is null) && sender is FrameworkElement frameworkElement && frameworkElement.DataContext is ProblemItem problem)
            {
                Model.ShowProblem(problem);
                CanvasHost.Focus();
            }
        }

        private void OnResetToAutomaticClick(object sender, RoutedEventArgs e)
        {
            ICommand resetToAutomaticCommand = Model?.ResetToAutomaticCommand;
            // The reset runs only when the command exists and can execute, and only after the user
            // answers Yes; the dialog's default button is No.
            if (!(resetToAutomaticCommand is null) && resetToAutomaticCommand.CanExecute(null) && MessageBox.Show(Window.GetWindow(this), global::Resources.Messages.ResetToAutomaticMessage(), global::Resources.Messages.ResetToAutomaticCaption(), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                resetToAutomaticCommand.Execute(null);
            }
        }

        /// <summary>
        /// Menu item Tags must spell SketchMode names exactly; a missing or unparsable Tag leaves
        /// the mode unchanged.
        /// </summary>
        private void OnModeMenuItemClick(object sender, RoutedEventArgs e)
        {
            if (!(Model is null) && sender is MenuItem menuItem && Enum.TryParse(menuItem.Tag?.ToString(), out SketchMode result))
            {
                Model.Mode = result;
            }
        }

        public SectionSketchCanvas()
        {
            InitializeComponent();
            base.Loaded += OnLoaded;
            base.Unloaded += OnUnloaded;
            base.DataContextChanged += OnDataContextChanged;
        }

        /// <summary>
        /// Does nothing until layout has given the canvas a positive size. The size is assigned
        /// before ResetView so that the reset works with the current viewport.
        /// </summary>
        private void FitView()
        {
            if (!(Model is null) && !(CanvasHost.ActualWidth <= 0.0) && !(CanvasHost.ActualHeight <= 0.0))
            {
                Model.ViewportWidth = CanvasHost.ActualWidth;
                Model.ViewportHeight = CanvasHost.ActualHeight;
                Model.ResetView();
            }
        }

        private void OnAnalyzeWithAiClick(object sender, RoutedEventArgs e)
        {
            if (!(DataContext is SectionSketchViewModel vm))
                return;
            // A non-null reason from FueraDeAlcance stops the request; the user only sees an
            // informational message, owned by the window when there is one.
            string amen = CorteIa.FueraDeAlcance(vm.Sketch);
            if (amen != null)
            {
                var w = Window.GetWindow(this);
                string msgT = CorteIa.MensajeFueraDeAlcance(amen);
                if (w != null) MessageBox.Show(w, msgT, global::Resources.Messages.AiSectionTitle(),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                else MessageBox.Show(msgT, global::Resources.Messages.AiSectionTitle(),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The task window gets the cost figures and a delegate that runs CorteIa.Ejecutar on
            // this view model with the attachment and cancellation token that the window supplies.
            var task = new VentanaTareaIa(
                titulo: global::Resources.Messages.AiSectionTitle(),
                explicacion: global::Resources.Messages.AiSectionExplanation(),
                costo: 25,
                permitirPdf: true,
                ejecutar: (adj, ct) => CorteIa.Ejecutar(vm, adj, ct),
                textoBoton: global::Resources.Messages.AiSectionOutputName());
            task.CostoPorUso(10, 25);
            var owner = Window.GetWindow(this);
            if (owner != null) task.Mostrar(owner);
            else task.ShowDialog();
            // Refits after the task call returns, so that the view matches whatever the sketch
            // holds afterwards.
            FitView();
        }

        private void OnFitViewClick(object sender, RoutedEventArgs e)
        {
            FitView();
        }

        /// <summary>
        /// Dispatching at Loaded priority lets pending layout run first; if the size is still zero,
        /// FitView simply skips.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A newly selected sketch replaces the model and resets the
            // viewport; fit it once the canvas has been measured again.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(FitView));
        }

        /// <summary>
        /// Shortcuts are hooked at window level so that Enter and Escape reach the tie tool
        /// whichever child has focus; the handler checks focus itself.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _window = Window.GetWindow(this);
            if (!(_window is null))
            {
                _window.PreviewKeyDown += OnWindowPreviewKeyDown;
            }

            FitView();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (!(_window is null))
            {
                _window.PreviewKeyDown -= OnWindowPreviewKeyDown;
            }

            _window = null;
        }

        /// <summary>
        /// Focusing the canvas enables the Delete shortcut. KeepChaining takes the Ctrl state at
        /// press time and is set before PointerDown, so the model sees it with the press. In Pan
        /// mode the mouse is captured so that the drag keeps reporting outside the canvas, until
        /// OnCanvasMouseLeftButtonUp releases it.
        /// </summary>
        private void OnCanvasMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            SectionSketchViewModel model = Model;
            if (model != null)
            {
                CanvasHost.Focus();
                model.KeepChaining = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
                model.PointerDown(e.GetPosition(CanvasHost));
                if (model.Mode == SketchMode.Pan)
                {
                    CanvasHost.CaptureMouse();
                }

                e.Handled = true;
            }
        }

        private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Delete acts only while the canvas itself has focus, so Delete typed into a property
            // box edits the text instead of removing the selection.
            if (!(Model is null) && e.Key == Key.Delete && Keyboard.FocusedElement == CanvasHost)
            {
                Model.DeleteSelection();
                e.Handled = true;
                return;
            }

            // Tie keys apply only in DrawTie mode while a tie has pending nodes. Enter is left
            // alone when a TextBox has focus so that it keeps its meaning there, while Escape
            // cancels the tie even then.
            if (Model != null && Model.Mode == SketchMode.DrawTie && Model.PendingNodes.Count > 0 && (e.Key != Key.Return || !(Keyboard.FocusedElement is TextBox)))
            {
                if (e.Key == Key.Return)
                {
                    Model.FinishCurrentTie();
                    e.Handled = true;
                }
                else if (e.Key == Key.Escape)
                {
                    Model.CancelCurrentTie();
                    e.Handled = true;
                }
            }
        }

        private void OnCanvasMouseMove(object sender, MouseEventArgs e)
        {
            Point position = e.GetPosition(CanvasHost);
            // While a pan is active and the right or middle button is still down, the delta since
            // the last position pans the view and becomes the new origin. For example, moving from
            // (100,50) to (110,45) pans by (10,-5).
            if (_panFrom.HasValue)
            {
                Point value = _panFrom.GetValueOrDefault();
                if (e.MiddleButton == MouseButtonState.Pressed || e.RightButton == MouseButtonState.Pressed)
                {
                    Model?.Pan(position - value);
                    _panFrom = position;
                    return;
                }
            }

            // This is reached when no pan is active or its button was released without EndPan. The
            // stale origin is dropped and the move goes to the model as an ordinary pointer move.
            _panFrom = null;
            Model?.PointerMove(position);
        }

        /// <summary>
        /// The right button arrives here directly and the middle button through OnCanvasMouseDown.
        /// Capture keeps deltas arriving when the pointer leaves the canvas.
        /// </summary>
        private void BeginPan(object sender, MouseButtonEventArgs e)
        {
            _panFrom = e.GetPosition(CanvasHost);
            CanvasHost.CaptureMouse();
            e.Handled = true;
        }

        private void EndPan(object sender, MouseButtonEventArgs e)
        {
            _panFrom = null;
            CanvasHost.ReleaseMouseCapture();
            e.Handled = true;
        }

        private void OnCanvasMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Middle)
            {
                BeginPan(sender, e);
            }
        }

        private void OnCanvasMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Middle)
            {
                EndPan(sender, e);
            }
        }

        private void OnCanvasMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Integer division turns wheel notches of 120 into whole steps: 240 gives 2, -120
            // gives -1, and a high-resolution delta under 120 gives 0. The cursor position is
            // passed along with the step count.
            Model?.Zoom(e.GetPosition(CanvasHost), e.Delta / 120);
            e.Handled = true;
        }

        /// <summary>
        /// Releases the capture taken in Pan mode before telling the model that the press ended.
        /// </summary>
        private void OnCanvasMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (CanvasHost.IsMouseCaptured)
            {
                CanvasHost.ReleaseMouseCapture();
            }

            Model?.PointerUp();
            e.Handled = true;
        }

        /// <summary>
        /// Leaving the canvas without capture ends the current pointer interaction. Under capture
        /// the drag continues, and the button-up handler ends it.
        /// </summary>
        private void OnCanvasMouseLeave(object sender, MouseEventArgs e)
        {
            if (!CanvasHost.IsMouseCaptured)
            {
                Model?.PointerUp();
            }
        }
    }
}
