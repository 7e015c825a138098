/*
 * Runs the column rebar dialog: it holds the tab view models, turns their state into a
 * RebarDefinition and, after every change, solves the layout again and pushes the results into the
 * previews, the status line and the Generate command. Changes arrive through PropertyChanged on
 * every tab, face and stirrup zone, and through the sketch's SketchChanged event. Each of them
 * ends in Recompute, which blocks re-entry because refreshing writes back into those same tabs.
 * The first validation error replaces every preview with its message and disables Generate. The
 * host closes the dialog through CloseRequested.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace MelteLor
{
    /// <summary>
    /// State and logic of the rebar-generation dialog. Builds the rebar definition
    /// from the tabs, solves the layout and refreshes the section, elevation, stack
    /// and 3D previews whenever anything changes.
    /// </summary>
    public sealed class RebarGeneratorViewModel : ObservableObject
    {
        /// <summary>
        /// Used only to look up the selected column's element when the sketch is seeded.
        /// </summary>
        private readonly Document _doc;
        private ColumnGeometry _selectedColumn;
        private string _statusMessage = string.Empty;
        private bool _hasErrors;
        private IReadOnlyList<BarTypeInfo> _barTypes = Array.Empty<BarTypeInfo>();
        private IReadOnlyList<HookTypeInfo> _tieHooks = Array.Empty<HookTypeInfo>();
        /// <summary>
        /// Stays null until the sketch is first switched on or reseeded; the sketch paths check for
        /// that null.
        /// </summary>
        private SectionSketchViewModel _sketch;
        private bool _useSketch;
        /// <summary>
        /// Set for the whole of a refresh so that property changes raised by the refresh itself do
        /// not start another one.
        /// </summary>
        private bool _updating;

        // When some columns rest on a base element, the bottom hook applies only
        // there. Changing the bottom hook type turns this off.
        private bool _pataSoloSobreZapata;
        /// <summary>
        /// Lists the columns that have no base element, or stays empty when every column has one;
        /// WithPilingNote only uses it while _pataSoloSobreZapata is set.
        /// </summary>
        private string _avisoPata = string.Empty;

        // Circular columns only: how many longitudinal bars the column carries.
        private int _circularBarCount = 8;
        /// <summary>
        /// Upper bound for the increment command only; the decrement command stops at 4, and the
        /// CircularBarCount setter itself accepts any value.
        /// </summary>
        private const int MaxCircularBarStepper = 60;

        /// <summary>
        /// Throws when doc is null or when no column is given, so _selectedColumn always starts as
        /// columns[0] and is never null afterwards.
        /// </summary>
        public RebarGeneratorViewModel(Document doc, IReadOnlyList<ColumnGeometry> columns)
        {
            _doc = doc ?? throw new ArgumentNullException("doc");
            if (columns == null || columns.Count == 0)
            {
                throw new ArgumentException("At least one column is required.", "columns");
            }

            Columns = columns;
            _selectedColumn = columns[0];

            // Bar types feed both the longitudinal and the stirrup tabs; hooks are loaded
            // separately for the Standard and StirrupTie styles, and only the stirrup hooks reach
            // the sketch.
            IReadOnlyList<BarTypeInfo> barTypes = BarTypeInfo.LoadAll(doc);
            IReadOnlyList<HookTypeInfo> standardHooks = HookTypeInfo.LoadAll(doc, RebarStyle.Standard);
            IReadOnlyList<HookTypeInfo> stirrupHooks = HookTypeInfo.LoadAll(doc, RebarStyle.StirrupTie);
            IReadOnlyList<ShapeInfo> shapes = ShapeInfo.LoadStirrupShapes(doc);

            _barTypes = barTypes;
            _tieHooks = stirrupHooks;

            // Options and References are built from the column list and so are per-selection; the
            // other tabs depend only on the loaded types.
            References = new ReferencesViewModel(columns);
            Longitudinal = new LongitudinalViewModel(barTypes, standardHooks);
            Stirrups = new StirrupsViewModel(barTypes, stirrupHooks, shapes);
            Options = new OptionsViewModel(columns);
            Preview = new PreviewViewModel();

            // If some stacks stand on a base element, the bottom hook is switched on
            // and restricted to those; the columns without one are listed in the note.
            try
            {
                // Checks one column per stack, the first one, which UpdateStack treats as the
                // stack bottom.
                List<ColumnGeometry> geoms = References.Stacks.Select(s => s.Columns[0]).ToList();
                List<ColumnGeometry> sinBase = geoms.Where(g => RebarGenerationService.FindBaseElement(doc, g) == null).ToList();
                // Runs only when a bottom hook type is available and at least one stack has a
                // base; for example, with 5 stacks and 2 without a base, sinBase.Count is 2 and 2
                // < 5.
                if (Longitudinal.BottomHookType != null && sinBase.Count < geoms.Count)
                {
                    // HookUp has not run yet, so setting this does not start a recompute before
                    // the constructor ends.
                    Longitudinal.UseBottomHook = true;
                    _pataSoloSobreZapata = true;
                    if (sinBase.Count > 0)
                    {
                        // Names at most six columns; with 8 columns lacking a base, the first 6
                        // names are joined and "…" is appended.
                        _avisoPata = "El gancho inferior se ancla en la dado cuyo armado está generado: " +
                            string.Join(", ", sinBase.Take(6).Select(g => g.ColumnName)) +
                            (sinBase.Count > 6 ? "…" : "") + ".";
                    }
                    // Subscribed before HookUp, and multicast handlers run in subscription order,
                    // so choosing another bottom hook type clears the restriction before the
                    // recompute it triggers reads it.
                    Longitudinal.PropertyChanged += delegate (object s, PropertyChangedEventArgs ev)
                    {
                        if (ev.PropertyName == "BottomHookType")
                        {
                            _pataSoloSobreZapata = false;
                            _avisoPata = "";
                        }
                    };
                }
            }
            catch (Exception)
            {
                // Base detection must never break the dialog.
            }

            // Generate is enabled only while HasErrors is false; the HasErrors setter raises
            // CanExecuteChanged so the button follows each recompute.
            GenerateCommand = new RelayCommand(() => { if (CloseRequested != null) { CloseRequested(true); } }, () => { return !_hasErrors; });
            CancelCommand = new RelayCommand(() => { if (CloseRequested != null) { CloseRequested(false); } });
            ReseedSketchCommand = new RelayCommand(ReseedSketch);
            // Together with the decrement command, keeps stepping within 4 to 60 bars; the
            // CircularBarCount setter refreshes both CanExecute states after each step.
            IncrementCircularBarsCommand = new RelayCommand(() => { CircularBarCount = CircularBarCount + 1; }, () => { return _circularBarCount < MaxCircularBarStepper; });
            DecrementCircularBarsCommand = new RelayCommand(() => { CircularBarCount = CircularBarCount - 1; }, () => { return _circularBarCount > 4; });

            // Subscriptions are made after all child view models exist and after the
            // base-detection defaults are set, so the single Recompute below sees the final
            // starting state.
            HookUp();

            Recompute();
        }

        /// <summary>Raised with true to generate, false to close.</summary>
        public event Action<bool> CloseRequested;

        public IReadOnlyList<ColumnGeometry> Columns { get; private set; }

        public ReferencesViewModel References { get; private set; }
        public LongitudinalViewModel Longitudinal { get; private set; }
        public StirrupsViewModel Stirrups { get; private set; }
        public OptionsViewModel Options { get; private set; }
        public PreviewViewModel Preview { get; private set; }
        public RelayCommand GenerateCommand { get; private set; }
        public RelayCommand CancelCommand { get; private set; }
        public RelayCommand ReseedSketchCommand { get; private set; }

        /// <summary>Step the circular bar count by one.</summary>
        public RelayCommand IncrementCircularBarsCommand { get; private set; }
        /// <summary>Step the circular bar count down by one.</summary>
        public RelayCommand DecrementCircularBarsCommand { get; private set; }

        /// <summary>True when at least one host column is round - only then is the stepper useful.</summary>
        public bool HasCircularColumns
        {
            // Looks at every selected column, not only the selected one, so a single round column
            // in the set turns on the circular checks in RefreshPreviews.
            get { return Columns.Any(delegate (ColumnGeometry g) { return g.IsCircular; }); }
        }

        /// <summary>
        /// How many longitudinal bars the circular column carries, evenly spaced
        /// around the circumference.
        /// </summary>
        public int CircularBarCount
        {
            get { return _circularBarCount; }
            set
            {
                // Set returns false when the value is unchanged, which avoids a useless recompute.
                if (!Set(ref _circularBarCount, value)) { return; }
                OnPropertyChanged("CircularBarSummary");
                // The commands' CanExecute read _circularBarCount, so they must be told after
                // every change or the buttons would not grey out at the bounds.
                IncrementCircularBarsCommand.RaiseCanExecuteChanged();
                DecrementCircularBarsCommand.RaiseCanExecuteChanged();
                Recompute();
            }
        }

        /// <summary>
        /// The resulting layout - bar count and the angle between neighbours - and,
        /// once a bar type is picked, the inner core left inside the bars.
        /// </summary>
        public string CircularBarSummary
        {
            get
            {
                // Uses the selected column when it is round and otherwise the first round column,
                // so the summary still shows while a rectangular column is selected.
                ColumnGeometry circular = _selectedColumn.IsCircular
                    ? _selectedColumn
                    : Columns.FirstOrDefault(delegate (ColumnGeometry g) { return g.IsCircular; });
                // A count of zero or less would divide by zero in the angle and in the sine below.
                if (circular == null || _circularBarCount <= 0) { return ""; }

                RebarDefinition q;
                // Build can throw while the tabs hold incomplete input; the summary is then left
                // empty and the error is reported through RefreshPreviews instead.
                try { q = Build(); }
                catch (Exception) { return ""; }

                RebarBarType corner = q.Longitudinal.CornerBarType;
                // Without a chosen stirrup bar type the hoop thickness counts as zero, so the ring
                // is measured straight from the cover.
                double hoop = q.Stirrups.BarType != null ? q.Stirrups.BarType.BarModelDiameter : 0;
                double cover = q.Options.CoverOverride ?? circular.Cover;

                // The angle between neighbouring bars is 360 divided by the count; 8 bars give
                // "cada 45°".
                string layout = string.Format("{0} barras, cada {1:0}°", _circularBarCount, 360.0 / _circularBarCount);
                if (corner == null) { return layout + "."; }

                // Radius of the circle through the bar centres: the radius minus cover, hoop and
                // half a bar. With radius 30, cover 4, hoop 1 and bar 2 this gives 30 - 4 - 1 - 1
                // = 24.
                double ring = circular.Radius - cover - hoop - corner.BarModelDiameter / 2.0;
                // Chord between two neighbouring bar centres minus one bar diameter, which is the
                // clear gap between bars; with ring 24, 8 bars and bar 2 it is 2·24·sin(π/8) - 2 ≈
                // 16.4.
                double core = 2.0 * ring * Math.Sin(Math.PI / _circularBarCount) - corner.BarModelDiameter;
                return string.Format("{0}.\nNúcleo interior: Ø{1:0} cm (para el zuncho interior a {2} cm del eje), " +
                    "cada vuelta interior admite hasta {3:0} cm de paso.",
                    layout, Units.FeetToCm(2.0 * ring), circular.SectionText, Units.FeetToCm(core));
            }
        }

        /// <summary>
        /// When true, the section, the generation and the code checks work from the
        /// editable sketch instead of the automatic section grid. The sketch starts
        /// as a copy of that grid, so turning this on changes nothing by itself.
        /// </summary>
        public bool UseSketch
        {
            get { return _useSketch; }
            set
            {
                // The sketch is created on first use only; turning the option off keeps the
                // existing sketch for later.
                if (!Set(ref _useSketch, value)) { return; }
                if (_useSketch && _sketch == null) { ReseedSketch(); }
                OnPropertyChanged("SketchHint");
                Recompute();
            }
        }

        /// <summary>The editable section sketch of the currently selected host.</summary>
        public SectionSketchViewModel Sketch
        {
            get { return _sketch; }
            // Set raises PropertyChanged, which lets the view rebind when ReseedSketch swaps in a
            // new sketch view model.
            private set { Set(ref _sketch, value); }
        }

        public string SketchHint
        {
            get
            {
                // The hint depends only on UseSketch, which is why that setter raises SketchHint.
                return _useSketch
                    ? "Mueve el punto o cambia el diámetro de una barra / estribo arrastrando. Shift + clic elige la utilización."
                    : "En automático los zunchos siguen la malla de la sección; activa 'Dibujar' para editarlos.";
            }
        }

        /// <summary>True when more than one column is selected.</summary>
        public bool HasMultipleColumns
        {
            get { return Columns.Count > 1; }
        }

        /// <summary>The column being configured and previewed.</summary>
        public ColumnGeometry SelectedColumn
        {
            get { return _selectedColumn; }
            set
            {
                // After raising the host texts, pushes the new selection into References before
                // recomputing, so the stack and references used by the refresh already match it.
                if (!Set(ref _selectedColumn, value)) { return; }
                OnPropertyChanged("HostSummary");
                OnPropertyChanged("HostChips");
                References.SelectedColumn = value;
                Recompute();
            }
        }

        public string HostSummary
        {
            get
            {
                // With several columns the text gives the count and the selected one's name
                // instead of a full description.
                if (Columns.Count != 1)
                {
                    return Columns.Count + " pilares seleccionados (" + _selectedColumn.ColumnName + ").";
                }
                return _selectedColumn.Describe();
            }
        }

        /// <summary>
        /// The selected host's section, length, cover and levels, recomputed when
        /// the selection changes.
        /// </summary>
        public IReadOnlyList<InfoChip> HostChips
        {
            get
            {
                // Builds a new list on every read, so the binding picks up the new host once
                // HostChips is raised from SelectedColumn; round columns show a diameter, the
                // others width × depth, and the length is converted from cm to m by dividing by
                // 100.
                return new List<InfoChip>
                {
                    _selectedColumn.IsCircular
                        ? new InfoChip("Sección", string.Format("{0:0.#} cm", Units.FeetToCm(_selectedColumn.Diameter)))
                        : new InfoChip("Sección", string.Format("{0:0.#} \u00D7 {1:0.#} cm",
                            Units.FeetToCm(_selectedColumn.Width), Units.FeetToCm(_selectedColumn.Depth))),
                    new InfoChip("Longitud", string.Format("{0:0.##} m", Units.FeetToCm(_selectedColumn.Height) / 100.0)),
                    new InfoChip("Recub.", string.Format("{0:0.#} cm", Units.FeetToCm(_selectedColumn.Cover))),
                    new InfoChip("Planta", _selectedColumn.IsMultiLevel
                        ? "por plantas: " + _selectedColumn.IntermediateLevelElevations.Count.ToString()
                        : "única")
                };
            }
        }

        /// <summary>Plain-text status for the footer (errors / quick summary; the rich verdict is the colored diagrams).</summary>
        public string StatusMessage
        {
            get { return _statusMessage; }
            private set { Set(ref _statusMessage, value); }
        }

        /// <summary>
        /// Appends the base-element note to a status message while the bottom hook
        /// is restricted to base elements and in use.
        /// </summary>
        private string WithPilingNote(string m)
        {
            // Adds the note only when all three hold: the hook is limited to base elements, some
            // columns lack a base, and the bottom hook is in use.
            if (!_pataSoloSobreZapata || _avisoPata.Length == 0 || !Longitudinal.UseBottomHook) { return m; }
            return m + " · Gancho inferior: " + _avisoPata;
        }

        public bool HasErrors
        {
            get { return _hasErrors; }
            private set
            {
                // When the value is unchanged, neither the brush nor the command needs to be
                // notified.
                if (!Set(ref _hasErrors, value)) { return; }
                OnPropertyChanged("StatusBrush");
                // The canExecute of GenerateCommand reads _hasErrors, so it has to be told again
                // here.
                GenerateCommand.RaiseCanExecuteChanged();
            }
        }

        public Brush StatusBrush
        {
            get
            {
                // One brush for the error state and another for the normal state; a new brush is
                // returned on each read.
                return _hasErrors
                    ? new SolidColorBrush(Color.FromRgb(209, 105, 105))
                    : new SolidColorBrush(Color.FromRgb(78, 201, 176));
            }
        }

        /// <summary>
        /// Every child that can change the definition ends up in Recompute; the face and zone lists
        /// are walked because their items raise their own PropertyChanged.
        /// </summary>
        private void HookUp()
        {
            References.PropertyChanged += OnPropertyChanged;
            Longitudinal.PropertyChanged += OnPropertyChanged;
            Stirrups.PropertyChanged += OnPropertyChanged;
            Options.PropertyChanged += OnPropertyChanged;
            foreach (FaceBarsViewModel face in Longitudinal.Faces)
            {
                face.PropertyChanged += OnPropertyChanged;
            }

            foreach (StirrupZoneViewModel zone in Stirrups.Zones)
            {
                zone.PropertyChanged += OnPropertyChanged;
            }

            // Zones can be added or removed at run time, so the collection is watched as well as
            // the zones present now.
            Stirrups.Zones.CollectionChanged += OnZonesChanged;
        }

        private void OnZonesChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            // New zones get the same handler, so edits to them also trigger a recompute.
            if (args.NewItems != null)
            {
                foreach (object item in args.NewItems)
                {
                    StirrupZoneViewModel zone = item as StirrupZoneViewModel;
                    if (zone != null)
                    {
                        zone.PropertyChanged += OnPropertyChanged;
                    }
                }
            }

            // Removed zones are unsubscribed so that later edits on them no longer trigger
            // recomputes.
            if (args.OldItems != null)
            {
                foreach (object item in args.OldItems)
                {
                    StirrupZoneViewModel zone = item as StirrupZoneViewModel;
                    if (zone != null)
                    {
                        zone.PropertyChanged -= OnPropertyChanged;
                    }
                }
            }

            // Adding or removing a zone changes the stirrup plan even when no single property
            // changed.
            Recompute();
        }

        /// <summary>
        /// Every property change triggers a full recompute, whatever the sender or property name.
        /// </summary>
        private void OnPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            Recompute();
        }

        /// <summary>Current definition from all tabs.</summary>
        public RebarDefinition BuildDefinition()
        {
            // Build gives the tab data without the sketch; the sketch is attached here only in
            // sketch mode.
            RebarDefinition definition = Build();
            // When UseSketch is on but no sketch exists yet, the definition carries a null sketch.
            definition.Sketch = _useSketch ? _sketch?.Sketch : null;
            if (definition.Sketch != null)
            {
                // The sketch is drawn at the sketched column's cover - the effective one.
                definition.Sketch.Cover = definition.Options.CoverOverride ?? _selectedColumn.Cover;
            }
            return definition;
        }

        private RebarDefinition Build()
        {
            // The options come first because References writes its per-selection settings into
            // them.
            RebarOptions options = Options.Build();
            References.ApplyTo(options);

            LongitudinalDefinition longitudinal = Longitudinal.Build();
            // The base-only restriction applies only when the bottom hook is also switched on in
            // the longitudinal tab.
            longitudinal.BottomHookOnlyOnFoundation = _pataSoloSobreZapata && longitudinal.UseBottomHook;
            // The circular count is always copied in, even for rectangular columns.
            longitudinal.CircularBarCount = _circularBarCount;

            return new RebarDefinition
            {
                Longitudinal = longitudinal,
                Stirrups = Stirrups.Build(),
                Options = options
            };
        }

        /// <summary>
        /// Resets the sketch to the automatic section of the selected host, in the
        /// currently configured bar types.
        /// </summary>
        private void ReseedSketch()
        {
            // Seeds from the current tab settings, so the sketch starts with the bar types and
            // stirrups already chosen.
            RebarDefinition definition = Build();
            double cover = definition.Options.CoverOverride ?? _selectedColumn.Cover;
            // Uses the override cover when one is set, the same rule as BuildDefinition, so seed
            // and validation work at the same cover.
            SectionSketch seed = SectionSketchFactory.ForColumn(_selectedColumn, definition, cover,
                _doc.GetElement(_selectedColumn.ColumnId));
            seed.MemberKind = SketchMemberKind.TiedColumn;
            // The sketch's reset button reuses this command, so resetting from inside the sketch
            // runs this method again.
            Sketch = new SectionSketchViewModel(seed, _barTypes, _tieHooks)
            {
                ResetToAutomaticCommand = ReseedSketchCommand
            };
            // Edits in the sketch drive recomputes directly, because they do not pass through the
            // tab view models.
            Sketch.SketchChanged += Recompute;
            Recompute();
        }

        private void Recompute()
        {
            // A refresh sets Stirrups.DistributionSummary and other child properties, whose
            // PropertyChanged would otherwise call back into Recompute without end.
            if (_updating) { return; }
            _updating = true;
            try
            {
                RefreshPreviews();
            }
            finally
            {
                // Cleared in finally so that an exception during a refresh does not leave every
                // later recompute blocked.
                _updating = false;
            }
        }

        /// <summary>
        /// The SELECTED column drives the section, quantities, elevation and 3D
        /// preview; the stack diagram shows every column of its stack.
        /// A column that cannot be sized reports the error instead of the diagram.
        /// </summary>
        private void RefreshPreviews()
        {
            // Built once per refresh; every check and preview below reads this same definition.
            RebarDefinition definition = BuildDefinition();
            // The summary getter builds its own definition, so it is raised on every refresh
            // whatever else changes.
            OnPropertyChanged("CircularBarSummary");
            // The definition's own checks come first; only the first message is shown.
            IReadOnlyList<string> errors = definition.Validate();
            if (errors.Count > 0)
            {
                ShowError(errors[0]);
                return;
            }
            // The sketch cannot size round columns, so with any round column in the set, sketch
            // mode is an error.
            if (UseSketch && HasCircularColumns)
            {
                ShowError("La sección editable aún no dimensiona pilares circulares. Los cálculos de esta sección se realizan a partir de la malla automática; desactive la edición manual para generar este pilar.");
                return;
            }
            // Every circular column must fit the chosen bars; the first that
            // cannot stops the recompute.
            if (!UseSketch && HasCircularColumns)
            {
                // Every round column is tried, not only the selected one, so Generate stays
                // disabled while any of them cannot hold the chosen bars.
                double diaEarly = definition.Stirrups.BarType != null ? definition.Stirrups.BarType.BarModelDiameter : 0.0;
                foreach (ColumnGeometry column in Columns.Where(c => c.IsCircular))
                {
                    try
                    {
                        RebarGenerationService.SolveLongitudinalLayout(column, definition.Longitudinal, diaEarly,
                            definition.Options.CoverOverride ?? column.Cover);
                    }
                    catch (InvalidOperationException ex)
                    {
                        ShowError(column.ColumnName + ": " + ex.Message);
                        return;
                    }
                }
            }

            ColumnGeometry geometry = _selectedColumn;
            // Sketch mode ends here: previews and quantities are not rebuilt from the automatic
            // layout.
            if (UseSketch && Sketch != null)
            {
                // Rebuild first so cover, section and levels follow the drawing.
                Sketch.Rebuild();
                // Only findings that are not mere code notes count as errors.
                IReadOnlyList<string> errores = SectionSketchGeometry.Validate(Sketch.Sketch);
                // Findings that EsSoloNorma accepts are kept as warnings; only the rest go into
                // harnero and block generation.
                List<string> harnero = errores.Where(e => !SectionSketchGeometry.EsSoloNorma(e)).ToList();
                HasErrors = harnero.Count > 0;
                // Shows the first blocking finding; otherwise "OK" with the warning count and
                // first warning, or the sketch summary when there are none, with the base-element
                // note added.
                StatusMessage = harnero.FirstOrDefault() ?? WithPilingNote(
                    errores.Count > 0 ? "OK — " + errores.Count + " aviso(s): " + errores[0] : Sketch.Summary);
                return;
            }

            // The override cover wins over the column's own cover, the same rule used by the stack
            // and the circular checks.
            double cover = definition.Options.CoverOverride ?? geometry.Cover;
            double hoop = definition.Stirrups.BarType != null ? definition.Stirrups.BarType.BarModelDiameter : 0.0;

            try
            {
                // Throws InvalidOperationException when the bars do not fit; the catch below then
                // shows that message.
                IReadOnlyList<BarPlacement> placements = RebarGenerationService.SolveLongitudinalLayout(
                    geometry, definition.Longitudinal, hoop, cover);
                IReadOnlyList<ColumnSegment> segments = RebarGenerationService.BuildSegments(geometry, definition.Options);
                // One stirrup schedule per column segment, concatenated in segment order.
                List<StirrupRun> stirrupRuns = new List<StirrupRun>(
                    segments.SelectMany(delegate (ColumnSegment segment) { return RebarGenerationService.BuildStirrupSchedule(geometry, definition.Stirrups, segment); }));

                // Bar ends are resolved only to learn whether any bar goes on into the level
                // above.
                bool barsContinueAbove = RebarGenerationService.ResolveBarEnds(geometry, placements, definition, hoop).Any(delegate (LongitudinalBarEnds e) { return e.ContinuesAbove; });
                // The lap is the factor times the corner bar's nominal diameter, and only when
                // bars are extended and at least one continues above; factor 40 with a 16 mm bar
                // gives 640 mm.
                double lapFeet = (definition.Longitudinal.ExtendToUpperLevel && barsContinueAbove)
                    ? definition.Longitudinal.LapDiameterFactor * (definition.Longitudinal.CornerBarType != null ? definition.Longitudinal.CornerBarType.BarNominalDiameter : 0.0)
                    : 0.0;

                // The null last argument means no error text, so the section draws the layout.
                Preview.Section.Update(geometry, placements, definition.Longitudinal, Stirrups.Shape, cover, hoop, null);
                Preview.Elevation.Update(geometry, stirrupRuns, segments, placements,
                    definition.Longitudinal, lapFeet);
                // 3D preview next to the 2D projections.
                Preview.Escena3D = Visor3DPilar.Construir(geometry, placements, stirrupRuns, cover, hoop, lapFeet);
                // Called after the selected column's previews, which solved without an exception;
                // UpdateStack then solves each column of its stack again on its own.
                UpdateStack(definition, hoop);
                // Reports are analysed for all stacks with the same definition, not only the
                // selected one.
                References.SetStackReports(ColumnStackAnalyzer.Analyze(References.Stacks, definition));

                // UseSingleStirrupSet is passed as the homogeneous-stack flag, which allows the
                // custom spacing formula.
                Stirrups.DistributionSummary = DescribeDistribution(stirrupRuns, definition.Options.UseSingleStirrupSet);
                Preview.QuantitySummary = BuildQuantitySummary(definition, placements, segments, stirrupRuns);
                HasErrors = false;
                // Bars are counted per segment: 8 placements over 2 segments report 16 bars.
                StatusMessage = WithPilingNote(string.Format("OK - {0} barras, {1} estribos.",
                    placements.Count * segments.Count, stirrupRuns.Sum(delegate (StirrupRun run) { return run.Count; })));
            }
            catch (InvalidOperationException ex)
            {
                ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Recompute for the stack holding the selected column: every column gets
        /// its own cover, stirrup plan and bar ends, and the diagram shows the
        /// stacked group.
        /// </summary>
        private void UpdateStack(RebarDefinition definition, double hoop)
        {
            // Finds the stack by ColumnId; when no stack holds the selected column, the diagram is
            // cleared.
            ColumnStack stack = References.Stacks.FirstOrDefault(delegate (ColumnStack s)
            {
                return s.Columns.Any(delegate (ColumnGeometry c) { return c.ColumnId == _selectedColumn.ColumnId; });
            });
            if (stack == null)
            {
                Preview.Stack.Update(null, null);
                return;
            }

            List<StackColumnPlan> plans = new List<StackColumnPlan>();
            // The index sets the bottom and top flags, so the order of stack.Columns decides which
            // column is drawn where.
            for (int i = 0; i < stack.Columns.Count; i++)
            {
                ColumnGeometry column = stack.Columns[i];
                // Each column uses its own cover unless an override is set, so stacked columns
                // with different covers are solved separately.
                double cover = definition.Options.CoverOverride ?? column.Cover;
                try
                {
                    IReadOnlyList<BarPlacement> placements = RebarGenerationService.SolveLongitudinalLayout(
                        column, definition.Longitudinal, hoop, cover);
                    IReadOnlyList<ColumnSegment> segments = RebarGenerationService.BuildSegments(column, definition.Options);
                    List<StirrupRun> runs = new List<StirrupRun>(
                        segments.SelectMany(delegate (ColumnSegment segment) { return RebarGenerationService.BuildStirrupSchedule(column, definition.Stirrups, segment); }));
                    // Unlike the selected-column preview, this lap depends only on
                    // ExtendToUpperLevel and the corner bar; whether bars continue is stored
                    // separately in the plan.
                    double lap = definition.Longitudinal.ExtendToUpperLevel
                        ? definition.Longitudinal.LapDiameterFactor * (definition.Longitudinal.CornerBarType != null ? definition.Longitudinal.CornerBarType.BarNominalDiameter : 0.0)
                        : 0.0;
                    IReadOnlyList<LongitudinalBarEnds> ends = RebarGenerationService.ResolveBarEnds(column, placements, definition, hoop);
                    plans.Add(new StackColumnPlan
                    {
                        Geometry = column,
                        Segments = segments,
                        Runs = runs,
                        Placements = placements,
                        Cover = cover,
                        Lap = lap,
                        BarsContinueAbove = ends.Any(delegate (LongitudinalBarEnds e) { return e.ContinuesAbove; }),
                        BarsAnchorBelow = ends.Any(delegate (LongitudinalBarEnds e) { return e.AnchorsBelow; }),
                        IsStackBottom = (i == 0),
                        IsStackTop = (i == stack.Columns.Count - 1)
                    });
                }
                catch (InvalidOperationException)
                {
                    // A column that cannot be solved keeps no diagram of its own.
                }
            }

            // Columns that failed are missing from plans, so the diagram can get fewer plans than
            // the stack has columns.
            Preview.Stack.Update(stack, plans);
        }

        /// <summary>
        /// Clears every preview and summary so none keeps data from an earlier valid state, then
        /// marks the dialog as failing.
        /// </summary>
        private void ShowError(string message)
        {
            Preview.Section.Update(null, null, null, null, 0, 0, message);
            Preview.Elevation.Update(null, null, null, null, null, 0);
            Preview.Stack.Update(null, null);
            Preview.QuantitySummary = "";
            Stirrups.DistributionSummary = "";
            HasErrors = true;
            StatusMessage = message;
        }

        private static string DescribeDistribution(IReadOnlyList<StirrupRun> runs, bool isStackHomogeneous)
        {
            // An empty schedule gets a fixed message, and the totals are not computed.
            if (runs.Count == 0)
            {
                return "Sin estribos (ningún tramo de los seleccionados).";
            }

            // One-liner per zone.
            string perZone = string.Join(" · ", runs.Select(delegate (StirrupRun run)
            {
                // One part per run, count then spacing in cm; runs of 10 at 10 cm and 5 at 20 cm
                // give "10 @ c/10 · 5 @ c/20".
                return string.Format("{0} @ c/{1:0}", run.Count, Units.FeetToCm(run.Spacing));
            }));

            // The formula is tried only for a single stirrup set and when custom spacing is
            // enabled; a null layout falls back to the plain total.
            if (isStackHomogeneous && global::Geometry.StirrupLayoutTools.HayCustomSpacing)
            {
                CustomSpacingFormula.Layout layout = CustomSpacingFormula.Build(runs);
                if (layout != null)
                {
                    return string.Format("{0} (zonas consecutivas){1}Fórmula: {2}, {3} estribos en {4:0} cm",
                        perZone, Environment.NewLine, layout.Formula, layout.BarCount, Units.FeetToCm(layout.ArrayLength));
                }
            }

            // The total adds up all runs; the example above gives "Total: 15 estribos en 2
            // tramo(s)".
            return string.Format("{0} (zonas consecutivas){1}Total: {2} estribos en {3} tramo(s)",
                perZone, Environment.NewLine, runs.Sum(delegate (StirrupRun run) { return run.Count; }), runs.Count);
        }

        /// <summary>Short quantity/utilization line shown above the section.</summary>
        private string BuildQuantitySummary(RebarDefinition definition, IReadOnlyList<BarPlacement> lowerPlacements,
            IReadOnlyList<ColumnSegment> lowerSegments, IReadOnlyList<StirrupRun> lowerRuns)
        {
            // This lap depends only on ExtendToUpperLevel and the corner bar, not on whether bars
            // continue above.
            double lapFeet = definition.Longitudinal.ExtendToUpperLevel
                ? definition.Longitudinal.LapDiameterFactor * (definition.Longitudinal.CornerBarType != null ? definition.Longitudinal.CornerBarType.BarNominalDiameter : 0.0)
                : 0.0;
            // Each bar covers every segment plus one lap per segment: 2 segments of 3 m with a 0.6
            // m lap and 8 bars give (3.6 + 3.6) × 8 = 57.6 m.
            double lowerBarLengthFeet = lowerSegments.Sum(delegate (ColumnSegment segment) { return segment.Length + lapFeet; }) * lowerPlacements.Count;
            int lowerStirrupCount = lowerRuns.Sum(delegate (StirrupRun run) { return run.Count; });

            // The count of selected columns, used below to scale the selected column's figures.
            int levelPairs = Columns.Count;
            string summary = string.Format("{0} barras + {1:0.##} m | {2} estribos",
                lowerPlacements.Count * lowerSegments.Count,
                Units.FeetToCm(lowerBarLengthFeet) / 100.0,
                lowerStirrupCount,
                lowerRuns.Count);

            // With a single column the summary stops at the selected column's own figures.
            if (levelPairs == 1) { return summary; }

            // The estimate assumes every selected column matches the selected one: 57.6 m over 3
            // columns is reported as 172.8 m, and the stirrups scale the same way.
            return summary + string.Format(" - {0} pilares (estimación {1:0.##} m / {2} estribos)",
                levelPairs, Units.FeetToCm(lowerBarLengthFeet) * levelPairs / 100.0, lowerStirrupCount * levelPairs);
        }
    }
}
