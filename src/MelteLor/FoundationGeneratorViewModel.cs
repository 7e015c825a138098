/*
 * Keeps a foundation rebar setup editable and continuously checked. Any property change on either
 * mesh, its two directions, the options or the preview panes triggers one refresh. That refresh
 * rebuilds a FoundationRebarDefinition, validates it, solves the bar sets for the selected
 * foundation and pushes them into the plan, section and 3D scene and the text summaries. A
 * validation error or an InvalidOperationException from solving clears the previews and sets
 * HasErrors, which disables Generate. Generate and Cancel return no data: they raise
 * CloseRequested with true or false, and the caller reads the final setup through BuildDefinition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Autodesk.Revit.DB;
namespace MelteLor
{
    /// <summary>
    /// ViewModel of the generator window: two meshes, global options, plan and section preview that
    /// refresh as the user edits, and the validation state.
    /// </summary>
    public sealed class FoundationGeneratorViewModel : ObservableObject
    {
        private readonly Document _doc;
        private FoundationGeometry _selected;
        private bool _hasErrors;
        /// <summary>
        /// True only while RefreshPreviewCore runs; RefreshPreview ignores every call made during
        /// that time.
        /// </summary>
        private bool _updating;
        private string _statusMessage = string.Empty;

        /// <summary>
        /// Throws on a null document or an empty list. The first foundation becomes the selected
        /// host, and both meshes share one bar-type list and one hook-type list loaded from the
        /// document, with their span taken from that first foundation.
        /// </summary>
        public FoundationGeneratorViewModel(Document doc, IReadOnlyList<FoundationGeometry> foundations)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
            if (foundations == null || foundations.Count == 0)
                throw new ArgumentException("No hay cimentaciones que procesar.", nameof(foundations));

            Foundations = foundations;
            _selected = foundations[0];

            var barTypes = BarTypeInfo.LoadAll(doc);
            var hookTypes = HookTypeInfo.LoadAll(doc, Autodesk.Revit.DB.Structure.RebarStyle.Standard);

            BottomMesh = new MeshViewModel(MeshLayer.Bottom, "Malla inferior", enabled: true,
                outerDirection: _selected.LongestDirection, barTypes: barTypes, hookTypes: hookTypes);
            TopMesh = new MeshViewModel(MeshLayer.Top, "Malla superior", enabled: false,
                outerDirection: _selected.LongestDirection, barTypes: barTypes, hookTypes: hookTypes);

            Options = new FoundationOptionsViewModel(foundations);
            Preview = new FoundationPreviewViewModel();

            // The commands must exist before RefreshPreview runs, because the HasErrors setter
            // calls GenerateCommand.RaiseCanExecuteChanged.
            GenerateCommand = new RelayCommand(OnGenerate, CanGenerate);
            CancelCommand = new RelayCommand(OnCancel);

            SubscribeInputChanges();
            // Sets the initial status and previews; before this call HasErrors is still false.
            RefreshPreview();
        }

        public event Action<bool> CloseRequested;

        public IReadOnlyList<FoundationGeometry> Foundations { get; }
        public MeshViewModel BottomMesh { get; }
        public MeshViewModel TopMesh { get; }
        public FoundationOptionsViewModel Options { get; }
        public FoundationPreviewViewModel Preview { get; }
        public RelayCommand GenerateCommand { get; }
        public RelayCommand CancelCommand { get; }

        public bool HasMultiple => Foundations.Count > 1;

        public FoundationGeometry Selected
        {
            get => _selected;
            set
            {
                // Set returns false when the value is unchanged, so reselecting the same host
                // skips the notifications and the refresh.
                if (!Set(ref _selected, value, nameof(Selected)))
                    return;
                OnPropertyChanged(nameof(HostSummary));
                OnPropertyChanged(nameof(HostChips));
                RefreshPreview();
            }
        }

        public string HostSummary
        {
            get
            {
                // Only a single foundation shows its own description; any other count shows the
                // count and the name of the selected host, the only one that is solved.
                if (Foundations.Count != 1)
                    return $"{Foundations.Count} superficies seleccionadas — se arma la principal: {_selected.Name}";
                return _selected.Describe();
            }
        }

        /// <summary>
        /// Geometry of the selected host as chips, for the host card.
        /// </summary>
        public IReadOnlyList<InfoChip> HostChips => new List<InfoChip>
        {
            new InfoChip("Planta", $"{Units.FeetToCm(_selected.LengthX):0.#} × {Units.FeetToCm(_selected.LengthY):0.#} cm"),
            new InfoChip("Espesor", $"{Units.FeetToCm(_selected.Thickness):0.#} cm"),
            new InfoChip("Recub. inf.", $"{Units.FeetToCm(_selected.CoverBottom):0.#} cm"),
            new InfoChip("Tipo", _selected.Kind == FoundationKind.Slab ? "Plana"
                : _selected.Kind == FoundationKind.Continuous ? "Vigas de cimentación"
                : "Zapatas"),
        };

        public string StatusMessage
        {
            get => _statusMessage;
            private set => Set(ref _statusMessage, value, nameof(StatusMessage));
        }

        /// <summary>
        /// Whether the current setup validates; drives the Generate button and the status colour.
        /// </summary>
        public bool HasErrors
        {
            get => _hasErrors;
            private set
            {
                // Only a real change notifies StatusBrush and re-queries CanGenerate, so repeated
                // successful refreshes leave the button alone.
                if (!Set(ref _hasErrors, value, nameof(HasErrors)))
                    return;
                OnPropertyChanged(nameof(StatusBrush));
                GenerateCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// A new brush is built on every read, with one colour for errors and another for a valid
        /// setup.
        /// </summary>
        public Brush StatusBrush => _hasErrors
            ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD1, 0x69, 0x69))
            : new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x4E, 0xC9, 0xB0));

        private void SubscribeInputChanges()
        {
            // AlongX and AlongY are subscribed on their own so that edits there also reach the
            // refresh. The plan and section panes are included too, and the _updating guard stops
            // their own Update calls from looping back.
            foreach (var mesh in new[] { BottomMesh, TopMesh })
            {
                mesh.PropertyChanged += OnAnyInputChanged;
                mesh.AlongX.PropertyChanged += OnAnyInputChanged;
                mesh.AlongY.PropertyChanged += OnAnyInputChanged;
            }
            Options.PropertyChanged += OnAnyInputChanged;
            Preview.Plan.PropertyChanged += OnAnyInputChanged;
            Preview.Section.PropertyChanged += OnAnyInputChanged;
        }

        private void OnAnyInputChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            RefreshPreview();
        }

        /// <summary>
        /// Snapshots the current state of the three editors. Every refresh uses it, and the
        /// provider uses it again after the dialog closes.
        /// </summary>
        public FoundationRebarDefinition BuildDefinition()
        {
            return new FoundationRebarDefinition
            {
                BottomMesh = BottomMesh.Build(),
                TopMesh = TopMesh.Build(),
                Options = Options.Build(),
            };
        }

        private void RefreshPreview()
        {
            // Guard against re-entrancy: updating one origin/summary may raise events on others.
            if (_updating)
                return;
            // A change raised while the flag is set is dropped, not queued. The finally block
            // clears the flag even when the core throws something other than
            // InvalidOperationException.
            _updating = true;
            try
            {
                RefreshPreviewCore();
            }
            finally
            {
                _updating = false;
            }
        }

        private void RefreshPreviewCore()
        {
            FoundationRebarDefinition definition = BuildDefinition();
            // Only the first validation error is shown, and solving is skipped while any error
            // remains.
            var errors = definition.Validate();
            if (errors.Count > 0)
            {
                ShowIssue(errors[0]);
                return;
            }

            try
            {
                // Solving can throw InvalidOperationException, which is handled below like a
                // validation error.
                IReadOnlyList<MeshBarSet> meshes = FoundationRebarService.SolveAll(_selected, definition);

                // Covers actually applied (override or read from the host), for the section.
                double coverBottom = definition.Options.CoverBottomOverride ?? _selected.CoverBottom;
                double coverTop = definition.Options.CoverTopOverride ?? _selected.CoverTop;
                double coverSides = definition.Options.CoverSidesOverride ?? _selected.CoverSides;

                // The plan needs only the side cover; the section also needs the bottom and top
                // covers.
                Preview.Plan.Update(_selected, meshes, coverSides);
                Preview.Section.Update(_selected, meshes, coverBottom, coverTop, coverSides);
                Preview.Escena3D = Visor3DZapata.Construir(_selected, meshes);

                BottomMesh.Summary = Summarize(meshes, MeshLayer.Bottom);
                TopMesh.Summary = Summarize(meshes, MeshLayer.Top);
                Preview.QuantitySummary = Summarize(meshes);
                Options.RaiseCoverWarning();

                // Clearing HasErrors here re-enables Generate once a setup that failed before now
                // solves.
                HasErrors = false;
                // For example, two sets of 12 and 10 bars report 2 sets and 22 bars.
                StatusMessage = $"Listo: se generan {meshes.Count} conjunto(s) de barras, {meshes.Sum(m => m.Count)} barras en total.";
            }
            catch (InvalidOperationException ex)
            {
                ShowIssue(ex.Message);
            }
        }

        private void ShowIssue(string message)
        {
            // A null host and null meshes empty the plan and section, so drawings from the last
            // valid setup do not stay on screen.
            Preview.Plan.Update(null, null, 0);
            Preview.Section.Update(null, null, 0, 0, 0);
            Preview.QuantitySummary = string.Empty;
            BottomMesh.Summary = string.Empty;
            TopMesh.Summary = string.Empty;
            HasErrors = true;
            StatusMessage = message;
        }

        private static string Summarize(IReadOnlyList<MeshBarSet> meshes, MeshLayer layer)
        {
            var mine = meshes.Where(m => m.Layer == layer).ToArray();
            // A layer with no bar sets gets a fixed text instead of an empty string.
            if (mine.Length == 0)
                return "Sin barras en esta capa.";
            return string.Join(Environment.NewLine, mine.Select(m => m.Describe()));
        }

        private string Summarize(IReadOnlyList<MeshBarSet> meshes)
        {
            double steel = meshes.Sum(m => m.TotalSteelLength);
            int bars = meshes.Sum(m => m.Count);
            // The centimetre value is divided by 100 and printed in metres, so 1250 cm shows as
            // 12.50 m.
            string text = $"Total · {bars} barras · {Units.FeetToCm(steel) / 100.0:0.00} m acero";
            // Only the selected host was solved, so the total is scaled by the foundation count as
            // an estimate: 12.50 m with 3 foundations shows ≈ 37.50 m.
            if (Foundations.Count > 1)
                text += $" · {Foundations.Count} zapatas ≈ {Units.FeetToCm(steel) * Foundations.Count / 100.0:0.00} m";
            return text;
        }

        private void OnGenerate()
        {
            // True means confirm: the window closes itself, and the caller then builds the
            // definition.
            CloseRequested?.Invoke(true);
        }

        private bool CanGenerate()
        {
            // Reflects the outcome of the last refresh.
            return !_hasErrors;
        }

        private void OnCancel()
        {
            CloseRequested?.Invoke(false);
        }
    }
}
