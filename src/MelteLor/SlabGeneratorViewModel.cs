/*
 * Drives the slab rebar dialog. It reads every selected floor into geometry, groups the geometries
 * into strips and keeps one strip under edit. It then turns the panel inputs into a
 * SlabRebarDefinition and solves that into a layout for the preview, the checks and the status
 * line. Every child panel's Changed event leads into Recompute, which rereads geometry whenever
 * _geometry has been cleared and then either solves the definition or, when it is invalid,
 * previews a pared-down copy. Per-floor reads are cached in _read and span modes are kept in
 * _modes, both keyed by element id value. HasErrors gates the Generate command, and the window
 * learns the outcome through CloseRequested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace MelteLor
{
    /// <summary>
    /// Slab rebar generation — main view model. Wraps one or more Floors, grouped into
    /// strips, and solves a rebar and brick layout for the strip being edited.
    /// </summary>
    public sealed class SlabGeneratorViewModel : ObservableObject
    {
        private readonly Document _doc;
        private readonly System.Collections.Generic.List<Floor> _floors;
        private readonly SlabGeometryReader _reader;
        /// <summary>
        /// Span mode per floor, keyed by element id value; the constructor gives every loaded floor
        /// the first mode.
        /// </summary>
        private readonly Dictionary<long, SpanModeInfo> _modes = new Dictionary<long, SpanModeInfo>();
        /// <summary>
        /// Geometry already read, per floor id. Only successful reads are stored, so a floor that
        /// failed is tried again on every later read.
        /// </summary>
        private readonly Dictionary<long, SlabGeometry> _read = new Dictionary<long, SlabGeometry>();
        /// <summary>
        /// Read failures from the last TryReadGeometry call; Recompute lists them as issues only
        /// when several floors are loaded.
        /// </summary>
        private readonly List<string> _readIssues = new List<string>();
        /// <summary>
        /// The floor whose span mode, type name, id and area the panel shows. After a successful
        /// read it is always the first geometry of _strip.
        /// </summary>
        private Floor _floor;
        private List<SlabStrip> _strips = new List<SlabStrip>();
        private SlabStrip _strip;
        /// <summary>
        /// Geometry the solver works on. Setting it to null makes the next Recompute read the
        /// floors again and regroup the strips.
        /// </summary>
        private SlabGeometry _geometry;
        private SlabLayout _layout;
        private bool _hasErrors;
        private string _statusMessage = "";
        /// <summary>
        /// Set while Recompute runs, so Changed events raised by child panels during a solve return
        /// at once instead of re-entering it.
        /// </summary>
        private bool _suspended;

        /// <summary>
        /// A null floor throws here, before the one-element array is built and passed on.
        /// </summary>
        public SlabGeneratorViewModel(Document doc, Floor floor)
            : this(doc, new[] { floor ?? throw new ArgumentNullException(nameof(floor)) })
        {
        }

        public SlabGeneratorViewModel(Document doc, IReadOnlyList<Floor> floors)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
            if (floors == null || floors.Count == 0)
                throw new ArgumentException("Select at least one floor.", nameof(floors));

            // A floor selected twice collapses to its first occurrence, and selection order is
            // kept.
            _floors = floors.GroupBy(f => f.Id.Value).Select(g => g.First()).ToList();
            // Starts on the thickest floor. OrderByDescending is stable, so among equal
            // thicknesses the earliest selected floor wins.
            _floor = _floors.OrderByDescending(SlabStrip.FloorThickness).First();
            _reader = new SlabGeometryReader(doc);

            // Each slab remembers its own span-direction mode, so remarking one strip does
            // not disturb another.
            foreach (Floor f in _floors)
                _modes[f.Id.Value] = SpanModeInfo.All[0];

            var barTypes = BarTypeInfo.LoadAll(doc);
            var hookTypes = HookTypeInfo.LoadAll(doc, Autodesk.Revit.DB.Structure.RebarStyle.Standard);

            Geometry = new SlabGeometryViewModel();
            Positive = new SlabPositiveViewModel(barTypes, hookTypes);
            Negative = new SlabNegativeViewModel(barTypes, hookTypes);
            Temperature = new SlabTemperatureViewModel(barTypes);
            Preview = new SlabPreviewViewModel();

            // Reading first also builds the strips and moves _floor into the strip that holds it.
            _geometry = TryReadGeometry(out string readError);

            // Cover comes from the host slab's own cover, so the geometry is read first.
            Options = new SlabOptionsViewModel(doc, _geometry?.HostCover);

            // Handlers are attached only after every panel and Options exist, so Recompute never
            // runs while BuildDefinition would meet a null panel.
            Geometry.Changed += Recompute;
            Positive.Changed += Recompute;
            Negative.Changed += Recompute;
            Temperature.Changed += Recompute;
            Options.Changed += Recompute;

            GenerateCommand = new RelayCommand(Generate, CanGenerate);
            CancelCommand = new RelayCommand(Cancel);

            // A failed read shows its message without solving. A good read solves once, so the
            // preview is filled when the window opens.
            if (readError != null) ShowError(readError);
            else Recompute();
        }

        /// <summary>
        /// Raised when the window should close — the argument is whether to generate.
        /// </summary>
        public event Action<bool> CloseRequested;

        // ---- floor selection -------------------------------------------------------

        public IReadOnlyList<SlabStrip> Strips => _strips;
        public bool ManyStrips => _strips.Count > 1;

        /// <summary>The strip being edited.</summary>
        public SlabStrip SelectedStrip
        {
            get => _strip;
            set
            {
                // Ignores null, the current strip and any strip that is not from the latest
                // grouping.
                if (value == null || ReferenceEquals(value, _strip) || !_strips.Contains(value)) return;
                _strip = value;
                _floor = value.Geometry.Floor;
                // Reuses the strip's already-read geometry, so switching strips re-solves without
                // reading floors again.
                _geometry = value.Geometry;

                // Show the span reading for the floor shown, not the last one touched.
                OnPropertyChanged(nameof(SelectedStrip));
                OnPropertyChanged(nameof(SpanMode));
                OnPropertyChanged(nameof(SpanLabel));
                OnPropertyChanged(nameof(HostChips));
                OnPropertyChanged(nameof(HostSummary));

                Recompute();
            }
        }

        // ---- child view models -----------------------------------------------------

        public SlabGeometryViewModel Geometry { get; }
        public SlabPositiveViewModel Positive { get; }
        public SlabNegativeViewModel Negative { get; }
        public SlabTemperatureViewModel Temperature { get; }
        public SlabOptionsViewModel Options { get; }
        public SlabPreviewViewModel Preview { get; }

        public RelayCommand GenerateCommand { get; }
        public RelayCommand CancelCommand { get; }

        // ---- span direction --------------------------------------------------------

        public IReadOnlyList<SpanModeInfo> SpanModes => SpanModeInfo.All;

        /// <summary>
        /// How the slab's span direction is worked out. With a strip selected the mode
        /// applies to every floor in it, otherwise to the current floor; changing it
        /// re-reads those floors.
        /// </summary>
        public SpanModeInfo SpanMode
        {
            get => ModeFor(_floor);
            set
            {
                // The check compares by reference against the current floor's mode, so choosing
                // the same entry again does nothing.
                if (value == null || ReferenceEquals(value, ModeFor(_floor))) return;

                // Members is copied before projecting, so the lazy Select walks a snapshot while
                // the loop below edits the caches.
                IEnumerable<Floor> targets = _strip == null
                    ? new List<Floor> { _floor }
                    : new List<SlabGeometry>(_strip.Members).Select(m => m.Floor);
                foreach (Floor f in targets)
                {
                    _modes[f.Id.Value] = value;
                    // Evicting the cached read makes the next TryReadGeometry read these floors
                    // again with the new mode.
                    _read.Remove(f.Id.Value);
                }
                OnPropertyChanged(nameof(SpanMode));
                // Clearing _geometry makes Recompute call TryReadGeometry, which also regroups
                // every floor into strips from the fresh reads.
                _geometry = null;
                Recompute();
            }
        }

        /// <summary>Label for the Span direction heading; it differs once more than one
        /// floor is loaded.</summary>
        public string SpanLabel => _floors.Count > 1 ? "Span from selected floor" : "Span";

        /// <summary>
        /// Any floor that is missing from _modes falls back to the first mode.
        /// </summary>
        private SpanModeInfo ModeFor(Floor floor) =>
            _modes.TryGetValue(floor.Id.Value, out SpanModeInfo m) ? m : SpanModeInfo.All[0];

        // ---- status ----------------------------------------------------------------

        public bool HasIssues => Issues.Count > 0;
        public System.Collections.ObjectModel.ObservableCollection<CodeCheckRow> Checks { get; } =
            new System.Collections.ObjectModel.ObservableCollection<CodeCheckRow>();
        public System.Collections.ObjectModel.ObservableCollection<string> Issues { get; } =
            new System.Collections.ObjectModel.ObservableCollection<string>();

        private bool _showAdvanced;
        public bool ShowAdvanced
        {
            get => _showAdvanced;
            set => Set(ref _showAdvanced, value, nameof(ShowAdvanced));
        }

        public string GenerateLabel
        {
            get
            {
                // With bricks off the label is always Done, whatever rebar is enabled. With bricks
                // on it is Place bricks when no rebar is enabled, and Generate otherwise.
                bool wantsRebar = Positive.Enabled || Negative.Enabled || Temperature.Enabled;
                if (!Geometry.PlaceBricks) return "Done";
                if (!wantsRebar) return "Place bricks";
                return "Generate";
            }
        }

        public string HostSummary
        {
            get
            {
                // One floor shows only its type and id. With several floors the strip count is
                // added; for example, three floors in two strips read "3 selected floors, 2 strips
                // were loaded."
                if (_floors.Count == 1)
                    return $"Work on {Section(_floor)} · Revit id {_floor.Id.Value}";
                string strips = _strips.Count == 1 ? "reading as one strip" :
                                _strips.Count + " strips were loaded";
                return $"{_floors.Count} selected floors, {strips}. Generate applies to all of "
                     + $"them in one transaction — {Section(_floor)} · Revit id {_floor.Id.Value}";
            }
        }

        /// <summary>The floor's type name, prefixed unless it already reads as a section.</summary>
        private string Section(Floor f)
        {
            // The cast picks the Element overload. Without it, overload resolution would pick this
            // method again and recurse forever.
            string s = Section((Element)f);
            return s.StartsWith("Section ", StringComparison.OrdinalIgnoreCase) ? s : "Floor " + s;
        }

        /// <summary>What the host produced, in the panel's own vocabulary — depth, span,
        /// width, supports, angle and slope.</summary>
        public IReadOnlyList<InfoChip> HostChips
        {
            get
            {
                var chips = new List<InfoChip>();
                if (_geometry == null) return chips;

                // Geometry lengths are in feet and are shown in centimetres.
                chips.Add(new InfoChip("Depth", $"{Units.FeetToCm(_geometry.Thickness):0} cm"));
                chips.Add(new InfoChip("Span", $"{Units.FeetToCm(_geometry.SpanLength):0.0} cm"));
                chips.Add(new InfoChip("Width", $"{Units.FeetToCm(_geometry.CrossLength):0.0} cm"));
                chips.Add(new InfoChip("Supports", _geometry.Supports.Count.ToString()));

                // U is the direction the rebar runs along; the section's angle follows
                // from it, rounded so a floor that fell 0.02° off square doesn't read
                // as 359.98°.
                var u = _geometry.Frame.U;
                // A U within about 2.6° of the Y axis (|Y| > 0.999) reads 0°, and one that close
                // to the X axis reads 90°. Any other direction is shown from Atan2; for example, U
                // = (0.7071, 0.7071) reads 45°.
                string angle = Math.Abs(u.Y) > 0.999 ? "0°"
                    : Math.Abs(u.X) > 0.999 ? "90°"
                    : $"{Math.Atan2(u.Y, u.X) * 180.0 / Math.PI:0.#}°";
                chips.Add(new InfoChip("Angle", angle));

                // Slopes of 0.5° or less are treated as flat and get no chip.
                if (_geometry.Frame.SlopeDegrees > 0.5)
                    chips.Add(new InfoChip("Slope", $"{_geometry.Frame.SlopeDegrees:0.#}°"));

                return chips;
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
            private set
            {
                // When Set reports no change, the brush and the command state are left alone.
                if (!Set(ref _hasErrors, value)) return;
                OnPropertyChanged(nameof(StatusBrush));
                // CanGenerate reads _hasErrors, so the Generate button has to re-query it here.
                GenerateCommand.RaiseCanExecuteChanged();
            }
        }

        public System.Windows.Media.Brush StatusBrush =>
            _hasErrors ? PreviewBrushes.Hook : PreviewBrushes.Stirrup;

        // ---- definition ------------------------------------------------------------

        public SlabRebarDefinition BuildDefinition()
        {
            // A new definition is built from the panels' current values on every call, with
            // centimetre inputs converted to feet. The top-level span settings follow the current
            // floor's mode.
            var def = new SlabRebarDefinition
            {
                RibWidth = Units.CmToFeet(Geometry.RibWidthCm),
                BrickWidth = Units.CmToFeet(Geometry.BrickWidthCm),
                SlabTopping = Units.CmToFeet(Geometry.ToppingCm),
                SpanDirectionOverride = SpanMode.Direction,
                UseShortestSpan = SpanMode.Shortest,
            };

            // With several slabs loaded, each one is read with its own span mode.
            if (_floors.Count > 1)
                foreach (Floor f in _floors)
                {
                    SpanModeInfo m = ModeFor(f);
                    def.SpanByHost[f.Id.Value] = (m.Direction, m.Shortest);
                }

            // FirstRibOffset is set only when auto placement is off. It is assigned before
            // EffectiveFirstRibOffset is read in the strip loop below.
            if (!Geometry.AutoFirstRib)
                def.FirstRibOffset = Units.CmToFeet(Geometry.FirstRibOffsetCm);

            // Joints and rib origins of every loaded strip, so rebar lines up with the
            // rib positions across floors.
            if (_floors.Count > 1)
                foreach (SlabStrip strip in _strips)
                {
                    // All strips contribute, not only the one being edited, so one definition
                    // carries every floor's joints and rib origins.
                    def.Joints.AddRange(strip.Joints);
                    foreach ((long id, XYZ o) in strip.RibOrigins(def.EffectiveFirstRibOffset))
                        def.RibOriginByHost[id] = o;
                }

            def.Bricks.Enabled = Geometry.PlaceBricks;
            def.Bricks.Length = Units.CmToFeet(Geometry.BrickLengthCm);
            def.Bricks.SupportClearance = Units.CmToFeet(Geometry.SupportClearanceCm);

            def.Positive.Enabled = Positive.Enabled;
            def.Positive.BarType = Positive.BarType?.BarType;
            def.Positive.HookType = Positive.HookType?.HookType;
            def.Positive.BarsPerRib = Positive.BarsPerRib;

            def.Negative.Enabled = Negative.Enabled;
            def.Negative.BarType = Negative.BarType?.BarType;
            def.Negative.HookType = Negative.HookType?.HookType;
            def.Negative.Length = Units.CmToFeet(Negative.LengthCm);
            def.Negative.UseSpanFraction = Negative.UseSpanFraction;
            def.Negative.IncludeEdges = Negative.IncludeEdges;
            // A divisor of 4 gives a fraction of 0.25. A divisor of zero or less also falls back
            // to 0.25.
            def.Negative.SpanFraction = Negative.SpanDivisor > 0 ? 1.0 / Negative.SpanDivisor : 0.25;
            // Runs after the shared negative fields above have been filled.
            Negative.FillDefinition(def.Negative);

            def.Temperature.Enabled = Temperature.Enabled;
            def.Temperature.BarType = Temperature.BarType?.BarType;
            def.Temperature.Spacing = Units.CmToFeet(Temperature.SpacingCm);

            def.Options.UseHostCover = Options.UseHostCover;
            // The single cover input feeds both the top and the bottom cover.
            def.Options.TopCover = Units.CmToFeet(Options.CoverCm);
            def.Options.BottomCover = Units.CmToFeet(Options.CoverCm);
            def.Options.EndCover = Units.CmToFeet(Options.EndCoverCm);
            def.Options.UnobscuredInView = Options.UnobscuredInView;

            def.Options.PartitionName = Options.PartitionName;

            return def;
        }

        // ---- solve -----------------------------------------------------------------

        private void Recompute()
        {
            if (_suspended) return;
            _suspended = true;
            try
            {
                // Old checks and issues are cleared first, so every exit below starts from empty
                // lists.
                Checks.Clear();
                Issues.Clear();
                OnPropertyChanged(nameof(HasIssues));

                // Geometry is null after a span mode change or after an earlier failed read.
                // Reading it here also regroups the strips.
                if (_geometry == null)
                {
                    _geometry = TryReadGeometry(out string readError);
                    if (_geometry == null)
                    {
                        Preview.Update(null, null);
                        ShowError(readError ?? "Could not read this floor.");
                        return;
                    }
                    // Chips are raised here only after a reread, because SelectedStrip raises them
                    // itself.
                    OnPropertyChanged(nameof(HostChips));
                }

                // Per-floor read failures are listed only with several floors; with one floor, a
                // failure has already stopped the solve above.
                if (_floors.Count > 1)
                    foreach (string issue in _readIssues)
                        Issues.Add(issue);

                // Supports are rebuilt from all strips using a throwaway definition. A fresh
                // definition is then built, so it includes whatever RebuildSupports changed in the
                // Negative panel.
                Negative.RebuildSupports(_strips, BuildDefinition());

                var def = BuildDefinition();
                IReadOnlyList<string> problems = def.Validate();
                // An invalid definition still gets a preview from ForCurrentSettings. When that
                // returns null, the layout and the preview are cleared.
                if (problems.Count > 0)
                {
                    foreach (string p in problems) Issues.Add(p);
                    SlabRebarDefinition display = ForCurrentSettings();
                    _layout = display == null ? null : SlabRebarSolver.Solve(_geometry, display);
                    Preview.Update(_layout, display);
                    Geometry.BrickSummary = DescribeBricks(_layout, display);
                    // Validation problems always block Generate, and the first problem becomes the
                    // status line.
                    HasErrors = true;
                    StatusMessage = problems[0];
                    return;
                }

                _layout = SlabRebarSolver.Solve(_geometry, def);
                foreach (CodeCheck c in _layout.Checks) Checks.Add(new CodeCheckRow(c));
                foreach (string w in _layout.Warnings) Issues.Add(w);

                Preview.Update(_layout, def);
                Geometry.BrickSummary = DescribeBricks(_layout, def);

                int failing = _layout.Checks.Count(c => !c.Passes);
                // Failing checks and warnings do not block Generate; only a layout with neither
                // bars nor bricks does.
                HasErrors = _layout.BarCount == 0 && _layout.Bricks.Count == 0;

                // For example, 2 failing checks and 1 warning read "2 failing + 1 warnings", and
                // no failures and no warnings read "all pass".
                string checks = failing > 0 && _layout.Warnings.Count > 0
                    ? $"{failing} failing + {_layout.Warnings.Count} warnings"
                    : failing > 0 ? $"{failing} failing checks"
                    : _layout.Warnings.Count > 0 ? $"{_layout.Warnings.Count} warnings"
                    : "all pass";
                string bricks = _layout.Bricks.Count > 0 ? $"{_layout.Bricks.Count} bricks + " : "";
                string strip = ManyStrips && _strip != null
                    ? $"{_strip.Name} ({_strips.Count}) · "
                    : "";

                // Traced with 120 bars in 8 runs, 40 bricks, 1 failing check and no warnings, this
                // gives "120 bars in 8 runs + 40 bricks + 1 failing checks". Without bricks, it
                // gives "120 bars in 8 runs all pass".
                StatusMessage = strip + (_layout.BarCount == 0 && _layout.Bricks.Count == 0
                    ? "Nothing to place with the current settings."
                    : _layout.BarCount == 0
                        ? $"{bricks}{checks}"
                        : $"{_layout.BarCount} bars in {_layout.Runs.Count} runs"
                          + (bricks.Length > 0 ? " + " + bricks : " ") + checks);
            }
            catch (Exception ex)
            {
                // Any exception from reading, rebuilding, validating or solving ends in an error
                // status, which disables Generate.
                Preview.Update(null, null);
                ShowError(ex.Message);
            }
            finally
            {
                // The flag is reset in finally so an exception cannot leave later changes ignored.
                // GenerateLabel is refreshed on every exit.
                _suspended = false;
                OnPropertyChanged(nameof(HasIssues));
                OnPropertyChanged(nameof(GenerateLabel));
            }
        }

        /// <summary>The current settings with unusable parts switched off, so a preview can
        /// be shown while the definition is invalid; null when none can be shown.</summary>
        private SlabRebarDefinition ForCurrentSettings()
        {
            // Works on a freshly built definition, so switching parts off here never touches the
            // panels.
            var def = BuildDefinition();
            if (def.Positive.BarType == null) def.Positive.Enabled = false;
            if (def.Temperature.BarType == null) def.Temperature.Enabled = false;
            foreach (SlabSupportNegative n in def.Negative.PerSupport)
                if (n.Problem != null || (n.BarType == null && n.ExtraBarType == null)) n.Enabled = false;
            // The shared negative settings are dropped only when there are no per-support rows and
            // the bar type is missing or a fixed length is zero or less.
            if (def.Negative.PerSupport.Count == 0 && (def.Negative.BarType == null
                || (!def.Negative.UseSpanFraction && def.Negative.Length <= 0)))
                def.Negative.Enabled = false;
            // When everything is off, positive bars are forced on with the first available bar
            // type so something can still be drawn. With no bar types at all there is no preview.
            if (!def.Positive.Enabled && !def.Negative.Enabled && !def.Temperature.Enabled
                && !def.Bricks.Enabled)
            {
                def.Positive.Enabled = true;
                def.Positive.BarType = Positive.AvailableBarTypes.FirstOrDefault()?.BarType;
                if (def.Positive.BarType == null) return null;
            }
            // If the pared-down copy still fails validation, null is returned and the caller
            // clears the preview.
            return def.Validate().Count == 0 ? def : null;
        }

        private string DescribeBricks(SlabLayout layout, SlabRebarDefinition def)
        {
            if (_geometry == null || def == null) return "";
            // The brick height is derived by the definition from the slab thickness.
            double height = def.BrickHeight(_geometry.Thickness);
            string geometry = $"{Geometry.BrickLengthCm} × {Geometry.BrickWidthCm} × " +
                              $"{Units.FeetToCm(height):0.#} cm around a {Units.FeetToCm(_geometry.Thickness):0.#} cm slab, " +
                              $"topping {Geometry.ToppingCm} cm";
            // Returns only the size line when bricks are off or when no layout was solved.
            if (!Geometry.PlaceBricks || layout == null) return geometry;

            int total = layout.Bricks.Count;
            int cut = layout.CutBrickCount;

            // The area comes from the current floor, and a missing parameter counts as 0. For
            // example, 1000 ft² is 92.9 m², so 500 bricks show about 5.4 per m².
            double area = (_floor.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED)?.AsDouble() ?? 0)
                          * 0.09290304; // ft² → m²
            // With no area or no bricks, the density note is left out.
            string check = area > 0 && total > 0
                ? $" (≈ {total / area:0.#} bricks per m² of floor)"
                : "";

            return geometry + Environment.NewLine
                 + $"{total} placed — {total - cut} whole, {cut} cut, spaced {Geometry.SupportClearanceCm} cm back from each rib{check}.";
        }

        // ---- inputs ----------------------------------------------------------------

        /// <summary>
        /// Read every loaded floor and group the ones that lie on the same supports into
        /// strips. One floor alone is its own strip.
        /// </summary>
        private SlabGeometry TryReadGeometry(out string error)
        {
            error = null;
            // Issues are rebuilt on every call. Failures are never cached, so each failing floor
            // is retried and reported again.
            _readIssues.Clear();

            var geometry = new List<SlabGeometry>();
            foreach (Floor floor in _floors)
            {
                long id = floor.Id.Value;
                if (!_read.TryGetValue(id, out SlabGeometry g))
                {
                    g = TryRead(floor, out string floorError);
                    if (g == null)
                    {
                        // With several floors each message names its floor id. With one floor the
                        // message stands alone, and a default is used when the reader gave none.
                        _readIssues.Add(_floors.Count > 1
                            ? $"Floor {id}: {floorError}" : floorError ?? "Could not read this floor.");
                        continue;
                    }
                    _read[id] = g;
                }
                geometry.Add(g);
            }

            // When no floor can be read, the strips are emptied and _strip is cleared, while
            // _floor keeps its last value.
            if (geometry.Count == 0)
            {
                error = _readIssues.FirstOrDefault() ?? "Could not read this floor.";
                _strips = new List<SlabStrip>();
                _strip = null;
                return null;
            }

            _strips = SlabStrip.Group(geometry);
            // Keeps editing the strip that holds the current floor, or falls back to the first
            // strip. Contains reads _floor, so _floor must be updated only after this line.
            _strip = _strips.FirstOrDefault(Contains) ?? _strips[0];
            _floor = _strip.Geometry.Floor;

            // One selection may group into several strips; the editing strip is a choice.
            OnPropertyChanged(nameof(Strips));
            OnPropertyChanged(nameof(ManyStrips));
            OnPropertyChanged(nameof(SelectedStrip));
            OnPropertyChanged(nameof(SpanMode));
            OnPropertyChanged(nameof(SpanLabel));
            OnPropertyChanged(nameof(HostSummary));
            return _strip.Geometry;
        }

        /// <summary>One floor, one geometry read. A read error is returned rather than
        /// thrown.</summary>
        private SlabGeometry TryRead(Floor floor, out string error)
        {
            error = null;
            try
            {
                // The probe carries only this floor's span mode, so each floor is read with its
                // own setting rather than the current floor's.
                SpanModeInfo mode = ModeFor(floor);
                var probe = new SlabRebarDefinition
                {
                    SpanDirectionOverride = mode.Direction,
                    UseShortestSpan = mode.Shortest,
                };
                return _reader.Read(floor, probe);
            }
            catch (Exception ex)
            {
                // Exceptions from the reader become the error text, so one unreadable floor does
                // not stop the others.
                error = ex.Message;
                return null;
            }
        }

        private void ShowError(string message)
        {
            // Checks are cleared but issues are kept, so listed read failures stay visible.
            // Setting HasErrors disables Generate.
            Checks.Clear();
            HasErrors = true;
            StatusMessage = message;
        }

        private string Section(Element e)
        {
            var type = _doc.GetElement(e.GetTypeId());
            // Returns the type name of the element's type, or "—" when the type or the parameter
            // is missing.
            return type?.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString() ?? "—";
        }

        // ---- commands --------------------------------------------------------------

        private void Generate() => CloseRequested?.Invoke(true);
        /// <summary>
        /// Generate is enabled exactly when HasErrors is false.
        /// </summary>
        private bool CanGenerate() => !_hasErrors;
        private void Cancel() => CloseRequested?.Invoke(false);

        /// <summary>
        /// Matches the current _floor's id against the strip's host ids.
        /// </summary>
        private bool Contains(SlabStrip strip) => strip.Hosts.Contains(_floor.Id.Value);
    }
}
