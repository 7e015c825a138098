/*
 * Holds the whole state of the beam reinforcement wizard and turns it into a live preview. The
 * selected chain, minus any intermediate supports the user excluded, is the working chain; the
 * node and span rows are rebuilt from it. Edits to the child view models raise PropertyChanged,
 * which triggers one Recalculate pass. That pass builds a BeamRebarDefinition, validates it,
 * solves the layout and pushes section, elevation, 3D, summaries, checks and quantities back to
 * the view. The Generate command is enabled only while HasErrors is false. CloseRequested reports
 * whether the dialog closed by confirming or by cancelling.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace MelteLor
{
    /// <summary>Estado completo del asistente de refuerzo de una viga.</summary>
    public sealed class BeamGeneratorViewModel : ObservableObject
    {
        private readonly Document _doc;
        /// <summary>
        /// Bar types are loaded once in the constructor and shared by every run, node and span row,
        /// so rebuilt rows offer the same catalogue.
        /// </summary>
        private readonly IReadOnlyList<BarTypeInfo> _barTypes;
        private BeamChain _selected;
        /// <summary>
        /// Cut position along the working chain, in centimetres. Preview conversions turn it into
        /// feet on each pass.
        /// </summary>
        private double _stationCm;
        private string _statusMessage = string.Empty;
        private bool _hasErrors;
        /// <summary>
        /// Re-entrancy flag: while a pass runs, summary assignments on child view models raise
        /// PropertyChanged, and without this flag they would start nested passes.
        /// </summary>
        private bool _updating;

        // ---------------------------------------------------------------
        // Apoyos intermedios que participan en la corrida (antes de
        // construir la solución: decide qué tramos forman la viga).
        // ---------------------------------------------------------------
        public ObservableCollection<BeamSupportChoice> SupportChoices { get; } =
            new ObservableCollection<BeamSupportChoice>();

        /// <summary>
        /// Element ids of intermediate supports left out of the run. Set semantics make repeated
        /// apply calls idempotent.
        /// </summary>
        private readonly HashSet<long> _excludedSupportIds = new HashSet<long>();
        private string _supportEditNotice = "Solo si la viga es una.";

        /// <summary>
        /// Derived on every access from the selected chain and the excluded ids, so it always
        /// reflects the last applied support choices.
        /// </summary>
        private BeamChain CurrentChain
            => BeamChainAnalyzer.WithExcludedSupports(_selected, _excludedSupportIds);

        public RelayCommand ApplySupportsCommand { get; }
        public RelayCommand RestoreSupportsCommand { get; }

        public string SupportEditNotice
        {
            get => _supportEditNotice;
            private set => Set(ref _supportEditNotice, value);
        }

        /// <summary>
        /// Lists only non-end supports, since end supports are not offered for exclusion. Each
        /// choice starts included unless its id is already in the excluded set.
        /// </summary>
        private void ReloadSupportChoices()
        {
            SupportChoices.Clear();
            foreach (var support in _selected.Supports.Where(s => !s.IsEnd))
            {
                SupportChoices.Add(new BeamSupportChoice(
                    support,
                    !_excludedSupportIds.Contains(support.ElementId.Value)));
            }
        }

        /// <summary>
        /// Included choices are removed from the set and excluded ones added. Removing an id that
        /// is absent, or adding one that is present, leaves the set unchanged.
        /// </summary>
        private void ApplySupportChoices()
        {
            foreach (var choice in SupportChoices)
            {
                if (choice.IsIncluded)
                {
                    _excludedSupportIds.Remove(choice.ElementId);
                }
                else
                {
                    _excludedSupportIds.Add(choice.ElementId);
                }
            }

            // Lists must be rebuilt before the station is reset, because the station reads the
            // span list of the new working chain.
            RebuildLists();
            // Mantiene el corte dentro de la longitud nueva de la viga.
            _stationCm = Units.FeetToCm(CurrentChain.Spans[0].MidStation);
            // The field is written directly rather than through StationCm, so only the final
            // Recalculate runs; these notifications update the bindings by hand.
            OnPropertyChanged(nameof(StationCm));
            OnPropertyChanged(nameof(MaxStationCm));
            OnPropertyChanged(nameof(HostSummary));
            SupportEditNotice = "Apoyos aplicados.";
            Recalculate();
        }

        public ObservableCollection<BeamNodeViewModel> Nodes { get; }
            = new ObservableCollection<BeamNodeViewModel>();

        public ObservableCollection<BeamSpanViewModel> Spans { get; }
            = new ObservableCollection<BeamSpanViewModel>();

        public ObservableCollection<CodeCheckRow> Checks { get; }
            = new ObservableCollection<CodeCheckRow>();

        /// <summary>
        /// Alertas del análisis de la cadena de vigas.
        /// </summary>
        public ObservableCollection<string> ChainIssues { get; }
            = new ObservableCollection<string>();

        /// <summary>
        /// Throws on a null document or an empty chain list; the first chain becomes the selection.
        /// </summary>
        public BeamGeneratorViewModel(Document doc, IReadOnlyList<BeamChain> chains)
        {
            _doc = doc ?? throw new System.ArgumentNullException(nameof(doc));
            if (chains == null || chains.Count == 0)
            {
                throw new System.ArgumentException("No hay vigas para dimensionar.", nameof(chains));
            }

            Chains = chains;
            _selected = chains[0];
            _barTypes = BarTypeInfo.LoadAll(doc);

            // Standard hooks serve the longitudinal runs and stirrup/tie hooks serve the stirrups.
            var anchorableHooks = HookTypeInfo.LoadAll(doc, RebarStyle.Standard);
            var stirrupHooks = HookTypeInfo.LoadAll(doc, RebarStyle.StirrupTie);

            // Top and bottom runs start enabled with 2 bars of 1.59 cm; the web run starts
            // disabled with 2 bars of 0.95 cm.
            Top = new BeamBarRunViewModel("Refuerzo superior",
                "Barras continuas arriba. Donde cambian entra el hierro de momento negativo.",
                true, 2, 1.59, _barTypes, anchorableHooks, true);
            Bottom = new BeamBarRunViewModel("Refuerzo inferior",
                "Barras continuas abajo. El traslape va en el centro de la luz.",
                true, 2, 1.59, _barTypes, anchorableHooks, true);
            Skin = new BeamBarRunViewModel("Armadura de montaje del alma",
                "Barras intermedias solo para vigas hondas. Quedan comoaproximado.",
                false, 2, 0.95, _barTypes, anchorableHooks, false);
            Stirrups = new BeamStirrupViewModel(_barTypes, stirrupHooks);
            Options = new BeamOptionsViewModel(chains);
            Preview = new BeamPreviewViewModel();

            ApplySupportsCommand = new RelayCommand(ApplySupportChoices);
            RestoreSupportsCommand = new RelayCommand(RestoreSupportChoices);
            // Support choices and rows must exist before the first pass, because BuildDefinition
            // reads Nodes and Spans.
            ReloadSupportChoices();

            RebuildLists();
            _stationCm = Units.FeetToCm(CurrentChain.Spans[0].MidStation);

            ProponerEstribosCommand = new RelayCommand(ProponerEstribos);
            ProponerTramoCommand = new RelayCommand(ProponerTramo);
            // The commands are created before the first Recalculate, because the HasErrors setter
            // calls GenerateCommand.RaiseCanExecuteChanged.
            GenerateCommand = new RelayCommand(Confirm, CanConfirm);
            CancelCommand = new RelayCommand(Cancel);
            // Listeners are attached after every child exists, then one explicit pass fills the
            // preview for the initial state.
            WireListeners();
            Recalculate();
        }

        /// <summary>
        /// True when closed through Generate, false when closed through Cancel.
        /// </summary>
        public event System.Action<bool> CloseRequested;

        public IReadOnlyList<BeamChain> Chains { get; }

        public BeamBarRunViewModel Top { get; }
        public BeamBarRunViewModel Bottom { get; }
        public BeamBarRunViewModel Skin { get; }
        public BeamStirrupViewModel Stirrups { get; }
        public BeamOptionsViewModel Options { get; }
        public BeamPreviewViewModel Preview { get; }

        public RelayCommand GenerateCommand { get; }
        public RelayCommand CancelCommand { get; }
        public RelayCommand ProponerEstribosCommand { get; }
        public RelayCommand ProponerTramoCommand { get; }

        /// <summary>
        /// Pasa a "por fórmula" los estribos de toda la viga con la
        /// distribución propuesta. Solo copia: la fórmula queda editable.
        /// </summary>
        private void ProponerEstribos()
        {
            // Does nothing when no proposal comes back, leaving the current stirrup mode
            // untouched.
            var formula = Proponer(CurrentChain.Spans);
            if (formula == null)
            {
                return;
            }

            // Setting these two properties raises PropertyChanged on Stirrups, which triggers a
            // recalculation with the new formula.
            Stirrups.UseFormula = true;
            Stirrups.FormulaText = formula;
        }

        /// <summary>
        /// Pasa a "por fórmula" solo el tramo de esa fila y lo marca como
        /// distribución propia.
        /// </summary>
        private void ProponerTramo(object parameter)
        {
            // The command parameter is the span row; any other object is ignored.
            if (!(parameter is BeamSpanViewModel row))
            {
                return;
            }

            // The row is matched to the working chain by span index; a row whose span no longer
            // exists is ignored.
            var span = CurrentChain.Spans.FirstOrDefault(s => s.Index == row.SpanIndex);
            if (span == null)
            {
                return;
            }

            var formula = Proponer(new[] { span });
            if (formula == null)
            {
                return;
            }

            // Marking the row as its own distribution makes the stirrup summary report it as
            // "distribución propia".
            row.EstriboPropio = true;
            row.FormulaEstribo = formula;
        }

        /// <summary>
        /// Fórmula de estribos propuesta para los tramos indicados, con el
        /// espaciado máximo del código. Null si no hay tramos.
        /// </summary>
        private string Proponer(IReadOnlyList<BeamSpan> spans)
        {
            var chain = CurrentChain;
            if (spans.Count == 0)
            {
                return null;
            }

            // A fresh definition is built so the proposal uses the current cover override, stirrup
            // bar and longitudinal runs.
            var definition = BuildDefinition();
            // An explicit cover override takes precedence over the chain's own cover.
            var covercm = definition.Options.CoverOverride ?? chain.Cover;
            // Falls back to 0.95 cm converted to feet when no stirrup bar type is chosen.
            var barcm = definition.Stirrups.BarType?.BarModelDiameter ?? Units.CmToFeet(0.95);

            // Diámetro longitudinal menor; 1.59 cm si no hay barras activas.
            var runs = new[] { definition.Top, definition.Bottom };
            // Only enabled runs with a bar type count. If none qualify, DefaultIfEmpty supplies
            // the fallback so Min does not throw on an empty sequence.
            var longcm = runs
                .Where(run => run.Enabled && run.BarType != null)
                .Select(run => run.Diameter)
                .DefaultIfEmpty(Units.CmToFeet(1.59))
                .Min();

            // En troncal manda el tramo más bajo, que es el que rinde.
            var lowest = spans.OrderBy(s => s.Height).First().Height;
            var depth = BeamRebarSolver.ProposalDepth(lowest, definition, covercm);
            // The tallest span feeds only the piece count below.
            var tallest = spans.Max(s => s.Height);

            // The spacing is the smallest of depth/4, 8 longitudinal diameters, 24 stirrup
            // diameters and 30 cm, snapped down. Example: depth 50 cm, bars 1.59 and 0.95 cm give
            // 12.5, 12.72, 22.8 and 30, so the minimum is 12.5 and the result stays 12.5.
            var spacing = SnapSpacing(new[]
            {
                FeetToCentimeters(depth) / 4,
                8 * FeetToCentimeters(longcm),
                24 * FeetToCentimeters(barcm),
                30d,
            }.Min());
            // The edge spacing is half the depth, snapped. A 50 cm depth gives 25.
            var edge = SnapSpacing(FeetToCentimeters(depth) / 2);
            // The count is twice the tallest height in cm, less 5, divided by the spacing and
            // rounded up. A 60 cm height at 12.5 cm spacing gives ceil(115 / 12.5) = 10.
            var total = (int)System.Math.Ceiling(((2 * FeetToCentimeters(tallest)) - 5) / spacing);

            // The invariant culture keeps a dot as the decimal separator whatever the user's
            // locale.
            return string.Format(
                CultureInfo.InvariantCulture,
                "RIOS:{0} @ {1:0.0} c/c - BORDE:{2:0.0}",
                total, spacing, edge);
        }

        internal static double FeetToCentimeters(double feet)
            => Units.FeetToCm(feet);

        /// <summary>
        /// Redondea para abajo a pasos de 2.5 cm sin irse por debajo de
        /// 5 cm.
        /// </summary>
        internal static double SnapSpacing(double centimeters)
            => System.Math.Max(5d, System.Math.Floor(centimeters / 2.5) * 2.5);

        public bool HasMultiple => Chains.Count > 1;

        public bool HasChainIssues => ChainIssues.Count > 0;

        public BeamChain Selected
        {
            get => _selected;
            set
            {
                // Reselecting the same chain does nothing, which avoids a redundant rebuild.
                if (!Set(ref _selected, value))
                {
                    return;
                }

                // The excluded-id set is kept as it is, so support choices are reloaded against it
                // after the rows are rebuilt.
                RebuildLists();
                ReloadSupportChoices();
                // El corte se queda a mitad del primer tramo.
                _stationCm = Units.FeetToCm(CurrentChain.Spans[0].MidStation);
                OnPropertyChanged(nameof(MaxStationCm));
                OnPropertyChanged(nameof(HostSummary));
                OnPropertyChanged(nameof(StationCm));
                OnPropertyChanged(nameof(HostChips));
                Recalculate();
            }
        }

        public double StationCm
        {
            get => _stationCm;
            set
            {
                // Recalculates only when the value actually changes.
                if (Set(ref _stationCm, value))
                {
                    Recalculate();
                }
            }
        }

        /// <summary>
        /// Upper bound for the cut slider, taken from the working chain's total length.
        /// </summary>
        public double MaxStationCm => Units.FeetToCm(CurrentChain.TotalLength);

        public string HostSummary
        {
            get
            {
                // Con varias cadenas el resumen pasa a aviso; con una sola
                // se deja la descripción de la viga.
                if (Chains.Count != 1)
                {
                    // With several chains the label of the selected chain is shown in the notice.
                    return $"{Chains.Count} vigas para generar — tocá una en la vista para ver la opción elegida ({_selected.Label})";
                }

                return CurrentChain.Describe();
            }
        }

        /// <summary>Chips con los datos de la viga.</summary>
        public IReadOnlyList<InfoChip> HostChips
        {
            get
            {
                // The chips show the section of the first span only, while counts and length cover
                // the whole working chain.
                var span = CurrentChain.Spans[0];
                return new List<InfoChip>
                {
                    new InfoChip("sección (ancho × alto)",
                        $"{Units.FeetToCm(span.Width):0.0} × {Units.FeetToCm(span.Height):0.0} cm"),
                    new InfoChip("vanos", CurrentChain.Spans.Count.ToString()),
                    new InfoChip("apoyos intermedios", CurrentChain.Supports.Count(s => !s.IsEnd).ToString()),
                    new InfoChip("longitud", $"{Units.FeetToCm(CurrentChain.TotalLength) / 100.0:0.00} m"),
                    new InfoChip("recubrimiento", $"{Units.FeetToCm(CurrentChain.Cover):0.0} cm"),
                };
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            private set => Set(ref _statusMessage, value);
        }

        public bool HasErrors
        {
            get => _hasErrors;
            // Raises notifications only on a real change, refreshing the status colour and
            // Generate's enabled state together.
            private set
            {
                if (!Set(ref _hasErrors, value))
                {
                    return;
                }

                OnPropertyChanged(nameof(StatusBrush));
                GenerateCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>Color del mensaje de estado: verde cuando está todo bien.</summary>
        public System.Windows.Media.Brush StatusBrush =>
            _hasErrors
                ? new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xD1, 0x69, 0x69))
                : new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x4E, 0xC9, 0xB0));

        private void RebuildLists()
        {
            // Old rows are unsubscribed before clearing, so discarded rows no longer trigger
            // passes.
            foreach (var node in Nodes)
            {
                node.PropertyChanged -= OnDefinitionChanged;
            }

            foreach (var run in Spans)
            {
                run.PropertyChanged -= OnDefinitionChanged;
            }

            Nodes.Clear();
            Spans.Clear();
            foreach (var support in CurrentChain.Supports)
            {
                // The span ending at this support is its left neighbour and the span starting
                // there is its right one. An end support has no span on one side, so that side is
                // null.
                var left = CurrentChain.Spans.FirstOrDefault(s => s.RightSupport.Index == support.Index);
                var right = CurrentChain.Spans.FirstOrDefault(s => s.LeftSupport.Index == support.Index);
                var node = new BeamNodeViewModel(support, left, right, _barTypes);
                node.PropertyChanged += OnDefinitionChanged;
                Nodes.Add(node);
            }

            foreach (var span in CurrentChain.Spans)
            {
                var row = new BeamSpanViewModel(span, _barTypes);
                row.PropertyChanged += OnDefinitionChanged;
                Spans.Add(row);
            }

            ChainIssues.Clear();
            // Each issue is prefixed by a marker chosen from IsError, so errors and notes are told
            // apart in the list.
            foreach (var issue in BeamChainAnalyzer.Analyze(CurrentChain))
            {
                ChainIssues.Add((issue.IsError ? "⚠  " : "⚙  ") + issue.Message);
            }

            // Notified by hand because HasChainIssues is computed from the collection.
            OnPropertyChanged(nameof(HasChainIssues));
        }

        private void WireListeners()
        {
            Top.PropertyChanged += OnDefinitionChanged;
            Bottom.PropertyChanged += OnDefinitionChanged;
            Skin.PropertyChanged += OnDefinitionChanged;
            Stirrups.PropertyChanged += OnDefinitionChanged;
            Options.PropertyChanged += OnDefinitionChanged;
            // The elevation preview is also watched, so an edit made in it triggers a
            // recalculation.
            Preview.Elevation.PropertyChanged += OnDefinitionChanged;
        }

        private void OnDefinitionChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
            => Recalculate();

        /// <summary>
        /// Assembles a snapshot from every child view model, including node and span rows in their
        /// displayed order.
        /// </summary>
        public BeamRebarDefinition BuildDefinition()
        {
            var definition = new BeamRebarDefinition
            {
                Top = Top.Build(),
                Bottom = Bottom.Build(),
                Skin = Skin.Build(),
                Stirrups = Stirrups.Build(),
                Options = Options.Build(),
            };

            // The excluded ids are copied, so later support edits do not change a definition that
            // was already built.
            definition.Options.ExcludedSupportIds =
                new HashSet<long>(_excludedSupportIds);

            foreach (var node in Nodes)
            {
                definition.Nodes.Add(node.Build());
            }

            foreach (var span in Spans)
            {
                definition.Spans.Add(span.Build());
            }

            // The lap settings are taken after Options.Build, from the same options view model.
            definition.Lap = Options.BuildLap();
            return definition;
        }

        private void Recalculate()
        {
            // Calls that arrive while a pass is running are dropped rather than queued.
            if (_updating)
            {
                return;
            }

            _updating = true;
            try
            {
                RecalculateCore();
            }
            finally
            {
                _updating = false;
            }
        }

        private void RecalculateCore()
        {
            var definition = BuildDefinition();
            var errors = definition.Validate();
            // Messages containing the warning marker are warnings; every other message blocks the
            // solve.
            var warnings = errors.Where(e => e.Contains("⚠")).ToList();
            var blockers = errors.Except(warnings).ToList();

            // Only the first blocker is shown, and the previews are cleared instead of solved.
            if (blockers.Count > 0)
            {
                ShowError(blockers[0]);
                return;
            }

            try
            {
                // Solve can throw InvalidOperationException, which the catch below shows as an
                // error.
                var layout = BeamRebarSolver.Solve(CurrentChain, definition);
                var covercm = definition.Options.CoverOverride ?? CurrentChain.Cover;
                var stationft = Units.CmToFeet(_stationCm);

                Preview.Section.Update(CurrentChain, layout, stationft, covercm);
                Preview.Elevation.Update(CurrentChain, layout, stationft);
                Preview.Escena3D = Visor3DViga.Construir(CurrentChain, layout, definition);

                // Visible counts are distinct bar groups, while totals count every placement, so a
                // lapped run reports more placements than groups.
                Top.Summary = Summarize(definition.Top,
                    CountRole(layout, BeamBarRole.Top), CountRolePlacements(layout, BeamBarRole.Top));
                Bottom.Summary = Summarize(definition.Bottom,
                    CountRole(layout, BeamBarRole.Bottom), CountRolePlacements(layout, BeamBarRole.Bottom));
                Skin.Summary = definition.Skin.Enabled
                    ? string.Format(CultureInfo.InvariantCulture, "{0} por lado, como previsión aproximada", layout.SkinBars)
                    : "Omitida";

                foreach (var row in Spans)
                {
                    var set = layout.Stirrups.FirstOrDefault(s => s.SpanIndex == row.SpanIndex);
                    // Rows without a stirrup set in the layout get an empty summary.
                    row.ResumenEstribo = set == null
                        ? string.Empty
                        : string.Format(CultureInfo.InvariantCulture,
                            "{0} ({1}, {2})",
                            set.Describe(),
                            set.Count,
                            row.EstriboPropio ? "distribución propia" : "proveniente de la distribución general");
                }

                Stirrups.Summary = layout.Stirrups.Count == 0
                    ? "Definí al menos un tramo con estribos."
                    : string.Join("  ·  ", layout.Stirrups.Select(StirrupSummaryLine));

                RebuildSummaryLines(layout);
                RebuildChecks(layout);
                Preview.QuantitySummary = BuildQuantity(layout);

                // Cleared before the status is worked out; a warning below sets it again.
                HasErrors = false;
                var checkFails = layout.Checks.Count(c => !c.Passes);
                // The success count takes distinct groups of top and bottom bars, so lapped pieces
                // of one group count once.
                StatusMessage = checkFails == 0
                    ? $"Listo — {layout.Bars.Where(b => b.Role == BeamBarRole.Top || b.Role == BeamBarRole.Bottom).Select(b => b.Group).Distinct().Count()} barras enteras, {layout.NodeBars} tramos de reparto y {layout.StirrupPieces} estribos. Revisar antes de cerrar."
                    : $"{checkFails} chequeo(s) no cumplen — ver la pestaña de revisión{(layout.Checks.Any(c => !c.Passes && c.Title.StartsWith("⚠")) ? ", y los avisos " : string.Empty)}.";

                // Warnings let the preview render but still set HasErrors, which disables
                // Generate, and the first warning replaces the status.
                if (warnings.Count > 0)
                {
                    HasErrors = true;
                    StatusMessage = warnings[0];
                }
            }
            catch (System.InvalidOperationException ex)
            {
                ShowError(ex.Message);
            }
        }

        private static string Summarize(BeamBarRun run, int visible, int total)
        {
            if (!run.Enabled)
            {
                return "Omitido";
            }

            // Example: 2 groups placed as 4 pieces read "2 de 4 × …" with the lapping note; equal
            // counts give the short form.
            return total <= visible
                ? $"{visible} × {run.Describe()}"
                : $"{visible} de {total} × {run.Describe()} (se traslapan)";
        }

        private void RebuildSummaryLines(BeamLayout layout)
        {
            foreach (var row in Nodes)
            {
                // Negative bars are matched to a node by the label suffix "AP." plus the one-based
                // support index, so a support with index 0 matches labels ending in "AP.1".
                var bars = layout.Bars.Count(b =>
                    (b.Role == BeamBarRole.NegativeLeft || b.Role == BeamBarRole.NegativeRight)
                    && b.Label.EndsWith("AP." + (row.SupportIndex + 1), System.StringComparison.Ordinal));
                row.Summary = !row.AnyEnabled
                    ? "Omitido"
                    : bars == 0
                        ? "Sin hierro negativo (momento no lo exige)"
                        : string.Format("{0} × {1}, ancla el {2:0} cm hacia cada vano",
                            bars, row.LeftLengthCm, Units.FeetToCm(row.Support.Width), row.RightLengthCm);
            }

            foreach (var row in Spans)
            {
                // Extra bars are counted per span index.
                var extras = layout.Bars.Count(b =>
                    b.Role == BeamBarRole.SpanExtra && b.SpanIndex == row.SpanIndex);
                var set = layout.Stirrups.FirstOrDefault(s => s.SpanIndex == row.SpanIndex);
                row.Summary = string.Format(CultureInfo.InvariantCulture,
                    "{0} barras suplementarias  ·  {1}",
                    extras, set?.Describe() ?? "Sin estribos");
            }
        }

        /// <summary>
        /// Rebuilt from scratch on every successful pass.
        /// </summary>
        private void RebuildChecks(BeamLayout layout)
        {
            Checks.Clear();
            foreach (var item in layout.Checks)
            {
                Checks.Add(new CodeCheckRow(item));
            }
        }

        private void ShowError(string message)
        {
            // Every preview is cleared so no stale drawing sits beside the error message.
            Preview.Section.Update(null, null, 0, 0);
            Preview.Elevation.Update(null, null, 0);
            Preview.Escena3D = null;
            Preview.QuantitySummary = string.Empty;
            Checks.Clear();
            HasErrors = true;
            StatusMessage = message;
        }

        private string BuildQuantity(BeamLayout layout)
        {
            var steelft = layout.SteelLength;
            // Stirrup length is summed apart from layout.SteelLength and then added to it for the
            // total.
            var stirrupsft = layout.Stirrups.Sum(StirrupPieceLength);
            // Lengths are in feet, converted to cm and then divided by 100 to show metres.
            var text = string.Format(
                "Longitud estimada de barras: {0:0.00} m  ·  estribos: {1:0.00} m  ·  total {2:0.00} m",
                Units.FeetToCm(steelft) / 100.0, Units.FeetToCm(stirrupsft) / 100.0,
                Units.FeetToCm(steelft + stirrupsft) / 100.0);
            // With several chains the single-beam total is multiplied by the chain count.
            if (Chains.Count > 1)
            {
                text += string.Format(
                    "   ·   × {0} vigas = {1:0.00} m en total", Chains.Count,
                    Units.FeetToCm(steelft + stirrupsft) * Chains.Count / 100.0);
            }

            return text;
        }

        private void RestoreSupportChoices()
        {
            foreach (var choice in SupportChoices)
            {
                // Every choice is marked included and then applied, which empties the excluded set
                // and rebuilds the run with all supports.
                choice.IsIncluded = true;
            }

            ApplySupportChoices();
        }

        private void Confirm()
        {
            CloseRequested?.Invoke(true);
        }

        /// <summary>
        /// Reads the field, so Generate follows whatever HasErrors last set.
        /// </summary>
        private bool CanConfirm() => !_hasErrors;

        private void Cancel()
        {
            CloseRequested?.Invoke(false);
        }

        private static int CountRole(BeamLayout layout, BeamBarRole role)
            => layout.Bars.Where(b => b.Role == role).Select(b => b.Group).Distinct().Count();

        private static int CountRolePlacements(BeamLayout layout, BeamBarRole role)
            => layout.Bars.Count(b => b.Role == role);

        private string StirrupSummaryLine(BeamStirrupSet set)
        {
            // Looks up the span by index in the working chain to get its label.
            var span = CurrentChain.Spans.First(s => s.Index == set.SpanIndex);
            return string.Format("{0}: {1} ({2})", span.Label, set.Describe(), set.Count);
        }

        private static double StirrupPieceLength(BeamStirrupSet set)
            => set.Count * 2d * (set.HalfWidth * 2d + (set.TopUp - set.BottomUp));
    }
}
