/*
 * Drives an interactive cross-section sketch editor. It holds one mutable SectionSketch, turns
 * pointer clicks, commands and property edits into changes to its bars and ties, and redraws the
 * result into observable preview collections for the view. Every edit follows the same path:
 * PushUndo stores a clone of the sketch and clears redo, the change is applied in place, then
 * Commit sets the status, refreshes the undo and redo commands, calls Rebuild and raises
 * SketchChanged. Rebuild recomputes the scale and screen origin from the viewport, zoom and pan,
 * so the screen/section conversions reflect the last Rebuild. The selection, the pending tie
 * nodes, the row start and the mirror source are shared by the pointer handlers and the property
 * setters. SyncSelection copies the selected item's values into those setters under the _syncing
 * flag so they don't write back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Annotations;
using Autodesk.Revit.DB.Structure;
using Messages = Resources.Messages;

namespace MelteLor
{
    /// <summary>
    /// Property setters use the bool returned by the inherited Set to run their side effects
    /// (applying to the selection, Rebuild) only when Set reports a change.
    /// </summary>
    public sealed class SectionSketchViewModel : ObservableObject
    {
        /// <summary>
        /// Replaced as a whole by Undo and Redo, so a reference to this sketch or to its bars and
        /// ties held across an edit may no longer be the one being shown.
        /// </summary>
        private SectionSketch _sketch;
        /// <summary>
        /// Screen pixels left around the outline when fitting it. If either viewport dimension is
        /// under twice this value, Rebuild draws nothing.
        /// </summary>
        private const double Margin = 46;
        /// <summary>
        /// Smallest screen-pixel reach, measured from a bar's centre, at which a click still hits
        /// that bar.
        /// </summary>
        private const double PickRadius = 11;

        /// <summary>
        /// Invoked at the end of every Commit, including the end of a bar drag. Zoom, pan and plain
        /// selection changes don't invoke it.
        /// </summary>
        private System.Action _sketchChanged;

        public event System.Action SketchChanged
        {
            add { _sketchChanged += value; }
            remove { _sketchChanged -= value; }
        }

        /// <summary>
        /// Invoked by SelectTie, by a click in select mode, by deleting the selected tie and by
        /// ShowProblem when it selects a tie.
        /// </summary>
        private System.Action _tieSelectionChanged;

        public event System.Action TieSelectionChanged
        {
            add { _tieSelectionChanged += value; }
            remove { _tieSelectionChanged -= value; }
        }
        /// <summary>
        /// Each entry is a full SectionSketch.Clone taken before an edit. Nothing in this class
        /// limits how many entries these stacks hold.
        /// </summary>
        private readonly System.Collections.Generic.Stack<SectionSketch> _undo = new System.Collections.Generic.Stack<SectionSketch>();
        private readonly System.Collections.Generic.Stack<SectionSketch> _redo = new System.Collections.Generic.Stack<SectionSketch>();

        /// <summary>
        /// Screen pixels per section unit. Section values come from Units.CmToFeet, so these are
        /// pixels per foot. Rebuild sets it to the fit scale times _zoom, and the value 1 holds
        /// only until the first Rebuild with a usable viewport.
        /// </summary>
        private double _scale = 1;
        /// <summary>
        /// Kept in the range 1 to 24 by Zoom. At 1 the outline just fits the viewport.
        /// </summary>
        private double _zoom = 1;
        private double _viewportWidth;
        private double _viewportHeight;
        /// <summary>
        /// Screen position of section point (0,0). Screen Y grows downward while section V grows
        /// upward, hence the subtraction in ToScreenY.
        /// </summary>
        private double _originX;
        private double _originY;
        /// <summary>
        /// Set only while drawing a tie that already has a pending node; BuildRubber draws the
        /// rubber-band line to it.
        /// </summary>
        private Point? _cursor;
        /// <summary>
        /// Pan offsets in screen pixels that Rebuild adds to the centred origin.
        /// </summary>
        private double _panX;
        private double _panY;
        private int? _selectedBar;
        private int? _selectedTie;
        private int? _hoverBar;
        /// <summary>
        /// True from a select-mode press on a bar until PointerUp; while true, PointerMove moves
        /// that bar.
        /// </summary>
        private bool _dragging;
        /// <summary>
        /// Clone taken on a select-mode press on a bar; it goes onto the undo stack only when the
        /// bar actually moves.
        /// </summary>
        private SectionSketch _dragSnapshot;
        private SketchBarRole _role = SketchBarRole.Face;
        private BarTypeInfo _barType;
        private BarTypeInfo _tieBarType;
        private HookTypeInfo _tieHookType;
        /// <summary>
        /// First click of a two-click row in AddRow mode; cleared on completion and on every mode
        /// change.
        /// </summary>
        private SectionPoint? _rowStart;
        /// <summary>
        /// Id of the bar picked as the mirror source in MirrorRow mode. While it is set, the next
        /// click chooses the target height.
        /// </summary>
        private int? _mirrorRowBar;
        /// <summary>
        /// Grid step in centimetres used by Snap. A value of 0.01 or less turns grid rounding off.
        /// </summary>
        private double _snapCm = 0.5;
        private bool _snapToCover = true;
        private string _status = string.Empty;
        private string _cursorText = string.Empty;
        private SketchScheduleChoice _schedule;
        /// <summary>
        /// Bar count for AddRowAt and AddFaceAt. Both reject values outside 2 to 100; the lower
        /// bound also keeps the RowCount - 1 divisor from being zero.
        /// </summary>
        private int _rowCount = 4;
        private SketchTiePattern _pattern = SketchTiePattern.Closed;
        private IDestinoCorteIa _destinoIa;
        /// <summary>
        /// Null when a perimeter tie can be added. Rebuild refreshes it from SectionSketchFactory,
        /// and it gates PerimeterTieCommand.
        /// </summary>
        private string _perimeterProblem;
        /// <summary>
        /// True while SyncSelection pushes the selected item's values into the setters.
        /// ApplyToSelectedBar and ApplyToSelectedTie return early while it is set, so syncing
        /// neither edits the sketch nor adds undo entries.
        /// </summary>
        private bool _syncing;
        private IReadOnlyList<SketchProblem> _problemDetails = Array.Empty<SketchProblem>();
        /// <summary>
        /// Bar and tie ids named by the latest validation. BuildBars and BuildTies draw problem
        /// highlights around them.
        /// </summary>
        private readonly HashSet<int> _flaggedBars = new HashSet<int>();
        private readonly HashSet<int> _flaggedTies = new HashSet<int>();

        public int RowCount
        {
            get { return _rowCount; }
            set { Set(ref _rowCount, value); }
        }

        public ObservableCollection<SketchScheduleChoice> Schedules { get; } = new ObservableCollection<SketchScheduleChoice>();

        public SketchScheduleChoice Schedule
        {
            get { return _schedule; }
            set
            {
                // A null choice stores key -1, the same key as the "Sin lista" entry added in the
                // constructor. The selection code clears one id whenever it sets the other, so
                // only one of the two calls below normally finds something to edit.
                if (!Set(ref _schedule, value)) return;
                int key = value?.Key ?? -1;
                ApplyToSelectedTie(t => t.ScheduleKey != key, t => t.ScheduleKey = key, "Lista " + (value == null ? "ninguna" : "«" + value.Name + "»") + ".");
                ApplyToSelectedBar(b => b.ScheduleKey != key, b => b.ScheduleKey = key, "Lista " + (value == null ? "ninguna" : "«" + value.Name + "»") + ".");
            }
        }

        public RelayCommand ApplySelectionCommand { get; }
        public RelayCommand FlipHooksCommand { get; }
        public RelayCommand PatternCommand { get; }

        public SketchTiePattern Pattern
        {
            get { return _pattern; }
            // Always goes through SetPattern, which edits a selected tie even when the pattern
            // value itself hasn't changed.
            set { SetPattern(value); }
        }

        public bool PatternIsOpen { get { return _pattern != SketchTiePattern.Closed; } }
        public bool KeepChaining { get; set; }

        private void SetPattern(SketchTiePattern pattern)
        {
            // The dependent labels are refreshed only when the stored pattern actually changes.
            if (Set(ref _pattern, pattern, Messages.BcU()))
            {
                OnPropertyChanged(nameof(PatternIsOpen));
                OnPropertyChanged(nameof(PatternName));
                OnPropertyChanged(nameof(ModeHint));
            }
            // In select mode with a tie selected, the pattern is written to that tie as one
            // undoable step. Otherwise it only becomes the default for the next tie drawn.
            SketchTie tie = _mode == SketchMode.Select ? _sketch.Ties.FirstOrDefault(TieSelected) : null;
            if (tie == null) { Status = PatternName + " para el próximo estribo. Espacio lo cierra al trazarlo."; Rebuild(); return; }
            (SketchTieKind kind, bool flip, bool opposite) = PatternValues(pattern);
            PushUndo();
            tie.Kind = kind; tie.FlipHooks = flip; tie.OppositeHooks = opposite;
            Commit(PatternName + " en el estribo.");
        }

        /// <summary>(Kind, FlipHooks, OppositeHooks) que cada patrón aplica a un estribo.</summary>
        private static (SketchTieKind Kind, bool Flip, bool Opposite) PatternValues(SketchTiePattern m)
        {
            switch (m)
            {
                case SketchTiePattern.Closed: return (SketchTieKind.Closed, false, false);
                case SketchTiePattern.C: return (SketchTieKind.Open, false, false);
                case SketchTiePattern.CMirrored: return (SketchTieKind.Open, true, false);
                case SketchTiePattern.Z: return (SketchTieKind.Open, false, true);
                default: return (SketchTieKind.Open, true, true);
            }
        }

        private void ApplyPattern(object parameter)
        {
            SketchTiePattern m;
            // The command parameter is parsed by its text, so the string "Z" selects
            // SketchTiePattern.Z. Null or unparseable parameters do nothing.
            if (parameter == null || !Enum.TryParse(parameter.ToString(), out m)) return;
            SetPattern(m);
        }

        public string PatternName
        {
            get
            {
                switch (_pattern)
                {
                    case SketchTiePattern.Closed: return "Cerrado";
                    case SketchTiePattern.C: return "C";
                    case SketchTiePattern.CMirrored: return "C espejo";
                    case SketchTiePattern.Z: return "Z";
                    default: return "Z espejo";
                }
            }
        }
        private SketchMode _mode = SketchMode.Select;

        /// <summary>
        /// Rebuild clears and refills all of these collections except Rubber, which BuildRubber
        /// manages on pointer moves.
        /// </summary>
        public ObservableCollection<PreviewPolygon> Concrete { get; } = new ObservableCollection<PreviewPolygon>();
        public ObservableCollection<PreviewPolygon> CoverLine { get; } = new ObservableCollection<PreviewPolygon>();
        public ObservableCollection<PreviewPath> Ties { get; } = new ObservableCollection<PreviewPath>();
        public ObservableCollection<PreviewLine> Pending { get; } = new ObservableCollection<PreviewLine>();
        public ObservableCollection<PreviewLine> Rubber { get; } = new ObservableCollection<PreviewLine>();
        public ObservableCollection<PreviewBar> Bars { get; } = new ObservableCollection<PreviewBar>();
        public ObservableCollection<PreviewText> Labels { get; } = new ObservableCollection<PreviewText>();
        public ObservableCollection<string> Problems { get; } = new ObservableCollection<string>();
        public ObservableCollection<ProblemItem> ProblemGroups { get; } = new ObservableCollection<ProblemItem>();
        public string ProblemsLabel
        {
            get
            {
                // Empty when there are no problems; otherwise the count joined to the singular or
                // plural form by Plural.
                return Problems.Count == 0 ? string.Empty : Plural(Problems.Count, Messages.Bdo(), Messages.aBy());
            }
        }
        public bool HasProblems { get { return Problems.Count > 0; } }
        /// <summary>
        /// Bar ids of the tie being drawn, in click order. Cleared when the tie is finished or
        /// discarded, and on Clear, Undo, Redo and ReemplazarDesdeIa.
        /// </summary>
        public List<int> PendingNodes { get; } = new List<int>();
        public IReadOnlyList<SketchBarRole> Roles { get; } = new[] { SketchBarRole.Corner, SketchBarRole.Face, SketchBarRole.Boundary };

        /// <summary>
        /// Passing null for the type lists throws when the ObservableCollection copies are built.
        /// The default bar and tie types are those whose diameters are closest to 1.59 cm and 0.95
        /// cm. The tie hook is chosen by HookTypeInfo.Preferred from the two name candidates.
        /// </summary>
        public SectionSketchViewModel(SectionSketch sketch, IReadOnlyList<BarTypeInfo> barTypes, IReadOnlyList<HookTypeInfo> tieHookTypes)
        {
            _sketch = sketch ?? throw new ArgumentNullException(nameof(sketch));
            AvailableBarTypes = new ObservableCollection<BarTypeInfo>(barTypes);
            AvailableHookTypes = new ObservableCollection<HookTypeInfo>(tieHookTypes);
            _barType = BarTypeInfo.ClosestTo(barTypes, Units.CmToFeet(1.59));
            _tieBarType = BarTypeInfo.ClosestTo(barTypes, Units.CmToFeet(0.95));
            _tieHookType = HookTypeInfo.Preferred(tieHookTypes, new[] { "135", "á¸”â€”â€œ3/800" });

            // Commit re-evaluates the undo and redo predicates. Rebuild re-evaluates the tie and
            // perimeter commands, because pending nodes and the perimeter problem change with each
            // redraw.
            UndoCommand = new RelayCommand(Undo, () => _undo.Count > 0);
            RedoCommand = new RelayCommand(Redo, () => _redo.Count > 0);
            // These thresholds only enable the buttons. FinishTie also checks
            // SectionSketch.MinimumNodes and silently returns if the count is below it.
            CloseTieCommand = new RelayCommand(() => FinishTie(SketchTieKind.Closed), () => PendingNodes.Count >= 3);
            OpenTieCommand = new RelayCommand(() => FinishTie(SketchTieKind.Open), () => PendingNodes.Count >= 2);
            CancelTieCommand = new RelayCommand(DiscardPending, () => PendingNodes.Count > 0);
            ClearCommand = new RelayCommand(Clear);
            PerimeterTieCommand = new RelayCommand(AddPerimeterTie, () => _perimeterProblem == null);
            ApplySelectionCommand = new RelayCommand(ApplySelection);
            FlipHooksCommand = new RelayCommand(FlipSelectedHooks);
            PatternCommand = new RelayCommand(ApplyPattern, _ => true);

            // Key -1 means no schedule. Setting Schedule here runs before the self-subscription
            // below and while nothing is selected, so it edits nothing.
            Schedules.Add(new SketchScheduleChoice(-1, "Sin lista"));
            Schedule = Schedules[0];
            PropertyChanged += OnOwnPropertyChanged;
            // Even without a viewport size this Rebuild computes _perimeterProblem and raises
            // notifications. Drawing waits until both viewport dimensions exceed 2 * Margin.
            Rebuild();
        }

        public ICommand ResetToAutomaticCommand { get; set; }

        /// <summary>
        /// When true, ties created by FinishTie or AddPerimeterTie get a fresh
        /// SketchTieDistribution of their own.
        /// </summary>
        public bool IndependentTieDistributions { get; set; }

        public IDestinoCorteIa DestinoIa
        {
            get { return _destinoIa; }
            set { _destinoIa = value; }
        }

        public int? SelectedTieId { get { return _selectedTie; } }

        public bool StudioTieProperties
        {
            // && binds tighter than ||, so this is DrawTie mode, or select mode with a tie
            // selected.
            get { return Mode == SketchMode.DrawTie || Mode == SketchMode.Select && _selectedTie.HasValue; }
        }

        public bool StudioBarProperties
        {
            // Shown in AddBar, AddRow, MirrorRow and AddFace, or in select mode with a bar
            // selected. It is never shown in Erase mode or whenever the tie panel is shown.
            get { return !StudioTieProperties && Mode != SketchMode.Erase && (Mode != SketchMode.Select || _selectedBar.HasValue); }
        }

        public bool StudioRowProperties
        {
            get { return Mode == SketchMode.AddRow || Mode == SketchMode.MirrorRow || Mode == SketchMode.AddFace; }
        }

        public bool StudioTracing { get { return Mode == SketchMode.DrawTie; } }

        public string StudioIdleText
        {
            get
            {
                if (Mode == SketchMode.Erase) return Messages.BcY();
                // The idle text appears only in Erase mode, or in select mode with nothing
                // selected.
                if (Mode != SketchMode.Select || _selectedBar.HasValue || _selectedTie.HasValue) return string.Empty;
                return Messages.Bcx();
            }
        }

        public string PerimeterTieHint { get { return _perimeterProblem ?? Messages.Bcy(); } }

        public bool StudioSnapProperties
        {
            get { return Mode == SketchMode.AddBar || Mode == SketchMode.Select && _selectedBar.HasValue; }
        }

        public bool MoreModeActive
        {
            get { return Mode == SketchMode.AddBar || Mode == SketchMode.AddRow || Mode == SketchMode.MirrorRow || Mode == SketchMode.Erase; }
        }

        public string MoreModeLabel
        {
            get
            {
                switch (Mode)
                {
                    case SketchMode.AddBar: return Messages.BcZ();
                    case SketchMode.AddRow: return Messages.Bcz();
                    case SketchMode.MirrorRow: return Messages.BDA();
                    case SketchMode.Erase: return Messages.BDa();
                    default: return Messages.BDB();
                }
            }
        }

        /// <summary>
        /// Clears any bar selection. Unlike a click, it doesn't call SyncSelection, so the type,
        /// hook and schedule properties keep their current values.
        /// </summary>
        public void SelectTie(int? id)
        {
            _selectedTie = id; _selectedBar = null;
            Rebuild();
            _tieSelectionChanged?.Invoke();
        }

        /// <summary>
        /// An unknown id returns without adding an undo entry. The tie receives
        /// distribution.Clone() rather than the argument itself.
        /// </summary>
        public void SetTieDistribution(int id, SketchTieDistribution distribution)
        {
            SketchTie tie = _sketch.Ties.FirstOrDefault(t => t.Id == id);
            if (tie == null) return;
            PushUndo();
            tie.Distribution = distribution.Clone();
            Commit(Messages.BDb());
        }

        public SectionSketch Sketch { get { return _sketch; } }

        public ObservableCollection<BarTypeInfo> AvailableBarTypes { get; }
        public ObservableCollection<HookTypeInfo> AvailableHookTypes { get; }

        public RelayCommand UndoCommand { get; }
        public RelayCommand RedoCommand { get; }
        public RelayCommand CloseTieCommand { get; }
        public RelayCommand OpenTieCommand { get; }
        public RelayCommand CancelTieCommand { get; }
        public RelayCommand ClearCommand { get; }
        public RelayCommand PerimeterTieCommand { get; }

        public SketchMode Mode
        {
            get { return _mode; }
            set
            {
                // Everything below runs only on a real mode change. Reselecting the current mode
                // keeps the pending tie, the row start and the mirror pick.
                if (!Set(ref _mode, value)) return;
                // Leaving tie drawing drops the unfinished tie, because PendingNodes only has
                // meaning in DrawTie mode.
                if (_mode != SketchMode.DrawTie) DiscardPending();
                _rowStart = null;
                _mirrorRowBar = null;
                // Clearing Status lets StatusLine fall back to the new mode's hint.
                Status = string.Empty;
                OnPropertyChanged(nameof(ModeHint));
                Rebuild();
            }
        }

        public string ModeHint
        {
            get
            {
                switch (_mode)
                {
                    case SketchMode.AddBar: return Messages.BDc();
                    case SketchMode.AddRow: return Messages.BDD();
                    // The hint switches after the first MirrorRow click, which is why MirrorRowAt
                    // raises ModeHint itself.
                    case SketchMode.MirrorRow: return _mirrorRowBar.HasValue ? Messages.BDd() : Messages.BDE();
                    case SketchMode.AddFace: return Messages.BDe();
                    case SketchMode.DrawTie: return PatternIsOpen ? Messages.BDf() : Messages.BDF();
                    case SketchMode.Erase: return Messages.BDG();
                    default: return Messages.BDg();
                }
            }
        }

        public BarTypeInfo BarType
        {
            get { return _barType; }
            set
            {
                // Bars are compared by type Id, so picking an equal type causes no edit and no
                // undo entry. A null value stores a null bar type on the selected bar.
                if (Set(ref _barType, value))
                    ApplyToSelectedBar(b => b.BarType?.Id != value?.BarType.Id, b => b.BarType = value?.BarType, Messages.BDH());
            }
        }

        public BarTypeInfo TieBarType
        {
            get { return _tieBarType; }
            set
            {
                if (!Set(ref _tieBarType, value)) return;
                // The hook texts depend on both the tie bar and the hook type, so they are
                // refreshed whenever either one changes.
                RaiseHookProperties();
                ApplyToSelectedTie(t => t.BarType?.Id != value?.BarType.Id, t => t.BarType = value?.BarType, Messages.BDh());
            }
        }

        public HookTypeInfo TieHookType
        {
            get { return _tieHookType; }
            set
            {
                if (!Set(ref _tieHookType, value)) return;
                RaiseHookProperties();
                ApplyToSelectedTie(t => t.HookType?.Id != value?.HookType?.Id, t => t.HookType = value?.HookType, Messages.BDI());
            }
        }

        private void RaiseHookProperties()
        {
            // The three names raised here come from Messages resources.
            OnPropertyChanged(Messages.BDi());
            OnPropertyChanged(Messages.BDJ());
            OnPropertyChanged(Messages.BDj());
        }

        /// <summary>
        /// Applies a panel change to the selected bar as one undoable step. It does nothing while
        /// syncing, outside select mode, without a selection, or when differs reports the value
        /// already matches. PushUndo runs before apply so the snapshot holds the old value.
        /// </summary>
        private void ApplyToSelectedBar(Func<SketchBar, bool> differs, Action<SketchBar> apply, string message)
        {
            if (_syncing || _mode != SketchMode.Select || !_selectedBar.HasValue) return;
            SketchBar bar = _sketch.FindBar(_selectedBar.Value);
            if (bar == null || !differs(bar)) return;
            PushUndo();
            apply(bar);
            Commit(message);
        }

        private void ApplyToSelectedTie(Func<SketchTie, bool> differs, Action<SketchTie> apply, string message)
        {
            if (_syncing || _mode != SketchMode.Select || !_selectedTie.HasValue) return;
            // The id is copied into a local because the lambda below is evaluated after the
            // nullable field has been read.
            int id = _selectedTie.Value;
            SketchTie tie = _sketch.Ties.FirstOrDefault(t => t.Id == id);
            if (tie == null || !differs(tie)) return;
            PushUndo();
            apply(tie);
            Commit(message);
        }

        /// <summary>
        /// The hook's straight extension is StraightLineMultiplier times the bar's model diameter.
        /// For example, a multiplier of 6 on a 0.95 cm bar gives 5.7 cm. A warning text from
        /// Messages is appended when that length is below the required one.
        /// </summary>
        public string HookSummary
        {
            get
            {
                RebarHookType hook = _tieHookType?.HookType;
                RebarBarType bar = _tieBarType?.BarType;
                if (hook == null || bar == null) return string.Empty;
                double extension = hook.StraightLineMultiplier * bar.BarModelDiameter;
                double required = SectionSketchGeometry.TieHookExtensionRequired(hook, bar, out string _);
                return string.Format(CultureInfo.InvariantCulture, Messages.BDK(), Units.FeetToCm(extension), extension < required ? Messages.BDk() : string.Empty);
            }
        }

        public string HookDetail
        {
            get
            {
                RebarHookType hook = _tieHookType?.HookType;
                RebarBarType bar = _tieBarType?.BarType;
                if (hook == null || bar == null) return Messages.BDL();
                double extension = hook.StraightLineMultiplier * bar.BarModelDiameter;
                double required = SectionSketchGeometry.TieHookExtensionRequired(hook, bar, out string rule);
                // A required length of 0 means no requirement applies, so only the extension is
                // reported. Otherwise the extension, the required length and the rule text are all
                // shown.
                string text = required > 0
                    ? string.Format(CultureInfo.InvariantCulture, Messages.BDM(), Units.FeetToCm(extension), Units.FeetToCm(required), rule)
                    : string.Format(CultureInfo.InvariantCulture, Messages.BDl(), Units.FeetToCm(extension));
                // A hook that IsSeismicTieHook rejects gets an extra note appended.
                if (!SectionSketchGeometry.IsSeismicTieHook(hook)) text += Messages.BDm();
                return text;
            }
        }

        /// <summary>
        /// True only when a requirement exists and the extension falls short. For example, a 7.5 cm
        /// requirement against a 5.7 cm extension gives true.
        /// </summary>
        public bool HookTooShort
        {
            get
            {
                RebarHookType hook = _tieHookType?.HookType;
                RebarBarType bar = _tieBarType?.BarType;
                if (hook == null || bar == null) return false;
                double required = SectionSketchGeometry.TieHookExtensionRequired(hook, bar, out string _);
                return required > 0 && hook.StraightLineMultiplier * bar.BarModelDiameter < required;
            }
        }

        public SketchBarRole Role
        {
            get { return _role; }
            set
            {
                if (Set(ref _role, value))
                    ApplyToSelectedBar(b => b.Role != value, b => b.Role = value, Messages.BDn());
            }
        }

        public double SnapCm
        {
            get { return _snapCm; }
            // A new snap step changes where bars land, so the previews are rebuilt.
            set { if (Set(ref _snapCm, value)) Rebuild(); }
        }

        public bool SnapToCover
        {
            get { return _snapToCover; }
            set { if (Set(ref _snapToCover, value)) Rebuild(); }
        }

        public string Status
        {
            get { return _status; }
            // Private: Status changes only through edits and Commit. OnOwnPropertyChanged forwards
            // its changes to a dependent property.
            private set { Set(ref _status, value); }
        }

        public string CursorText
        {
            get { return _cursorText; }
            private set { Set(ref _cursorText, value); }
        }

        /// <summary>
        /// Set by the view on resize. Each change rebuilds, because the fit scale and origin depend
        /// on both dimensions.
        /// </summary>
        public double ViewportWidth
        {
            get { return _viewportWidth; }
            set { if (Set(ref _viewportWidth, value)) Rebuild(); }
        }

        public double ViewportHeight
        {
            get { return _viewportHeight; }
            set { if (Set(ref _viewportHeight, value)) Rebuild(); }
        }

        /// <summary>
        /// p is in canvas pixels. In each editing mode the click goes to that mode's handler; only
        /// select mode is handled inline.
        /// </summary>
        public void PointerDown(Point p)
        {
            switch (_mode)
            {
                case SketchMode.AddBar: AddBarAt(p); return;
                case SketchMode.AddRow: AddRowAt(p); return;
                case SketchMode.MirrorRow: MirrorRowAt(p); return;
                case SketchMode.AddFace: AddFaceAt(p); return;
                case SketchMode.DrawTie: AddTieNodeAt(p); return;
                case SketchMode.Erase: EraseAt(p); return;
                default:
                    // A bar hit takes priority, and a tie is looked for only when no bar is under
                    // the pointer.
                    _selectedBar = HitBar(p)?.Id;
                    _selectedTie = _selectedBar.HasValue ? null : HitTie(p)?.Id;
                    _dragging = _selectedBar.HasValue;
                    // The snapshot is taken on press and stored on the first real move, so the
                    // whole drag becomes one undo step, which PointerUp commits.
                    _dragSnapshot = _dragging ? _sketch.Clone() : null;
                    SyncSelection();
                    _tieSelectionChanged?.Invoke();
                    Rebuild();
                    return;
            }
        }

        /// <summary>
        /// Copies the selected bar's or tie's values into the panel properties. _syncing stops the
        /// setters from writing the values back. finally resets the flag even if a setter throws. A
        /// type missing from the available lists ends up as null in the panel.
        /// </summary>
        private void SyncSelection()
        {
            _syncing = true;
            try
            {
                if (_selectedBar.HasValue)
                {
                    SketchBar bar = _sketch.FindBar(_selectedBar.Value);
                    if (bar != null)
                    {
                        BarType = AvailableBarTypes.FirstOrDefault(t => t.BarType.Id == bar.BarType?.Id);
                        Role = bar.Role;
                    }
                }
                if (_selectedTie.HasValue)
                {
                    int selectedTie = _selectedTie.Value;
                    SketchTie tie = _sketch.Ties.FirstOrDefault(t => t.Id == selectedTie);
                    if (tie != null)
                    {
                        TieBarType = AvailableBarTypes.FirstOrDefault(t => t.BarType.Id == tie.BarType?.Id);
                        TieHookType = AvailableHookTypes.FirstOrDefault(h => h.HookType?.Id == tie.HookType?.Id);
                        Schedule = Schedules.FirstOrDefault(s => s.Key == tie.ScheduleKey);
                    }
                }
            }
            finally
            {
                _syncing = false;
            }
        }

        public void PointerMove(Point p)
        {
            // Hover is computed before the drag branch so it reflects the pointer's position
            // before any bar moves.
            int? hover = HitBar(p)?.Id;
            if (_dragging && _selectedBar.HasValue && _mode == SketchMode.Select)
            {
                SketchBar bar = _sketch.FindBar(_selectedBar.Value);
                if (bar != null)
                {
                    // The dragged bar snaps using its own diameter and is moved in place; the
                    // snapshot taken by PointerDown becomes the undo entry on the first real move.
                    SectionPoint snapped = Snap(ToSection(p), bar.Diameter);
                    if (_dragSnapshot != null && (snapped.U != bar.HorizontalPosition || snapped.V != bar.VerticalPosition))
                    {
                        _undo.Push(_dragSnapshot);
                        _redo.Clear();
                        _dragSnapshot = null;
                    }
                    bar.HorizontalPosition = snapped.U;
                    bar.VerticalPosition = snapped.V;
                    Rebuild();
                }
                return;
            }
            // The rubber-band cursor is kept only while a tie is being drawn and already has a
            // node.
            _cursor = _mode == SketchMode.DrawTie && PendingNodes.Count > 0 ? p : (Point?)null;
            BuildRubber();
            // A full Rebuild runs only when the hovered bar changes, not on every move.
            if (hover != _hoverBar)
            {
                _hoverBar = hover;
                Rebuild();
            }
            CursorText = ToSection(p).ToString();
        }

        /// <summary>
        /// Commit(null) keeps the current status but refreshes undo and raises SketchChanged once
        /// per finished drag.
        /// </summary>
        public void PointerUp()
        {
            if (!_dragging) return;
            _dragging = false;
            if (_dragSnapshot != null)
            {
                _dragSnapshot = null;
                return;
            }
            Commit(null);
        }

        public void PointerDoubleClick(Point p)
        {
            if (_mode != SketchMode.DrawTie || PendingNodes.Count < 2) return;
            // Ignores the pattern: three or more nodes make a closed tie, exactly two an open one.
            FinishTie(PendingNodes.Count >= 3 ? SketchTieKind.Closed : SketchTieKind.Open);
        }

        /// <summary>
        /// Writes every current panel value onto the selected bar and tie in one undo step, whether
        /// or not the values differ. This covers changes the setters skipped, for example values
        /// changed while not in select mode.
        /// </summary>
        private void ApplySelection()
        {
            SketchBar bar = _selectedBar.HasValue ? _sketch.FindBar(_selectedBar.Value) : null;
            SketchTie tie = _sketch.Ties.FirstOrDefault(TieSelected);
            if (bar == null && tie == null)
            {
                Status = Messages.BDp();
                return;
            }
            PushUndo();
            if (bar != null)
            {
                bar.BarType = BarType?.BarType;
                bar.Role = Role;
                bar.ScheduleKey = Schedule?.Key ?? -1;
            }
            if (tie != null)
            {
                tie.BarType = TieBarType?.BarType;
                tie.HookType = TieHookType?.HookType;
                tie.ScheduleKey = Schedule?.Key ?? -1;
            }
            Commit(Messages.BDQ());
        }

        /// <summary>
        /// Takes two clicks: the first stores the row start, the second places RowCount evenly
        /// spaced bars from start to end, both ends included. For example, with RowCount 4 from U 0
        /// to U 0.3 the bars land at U 0, 0.1, 0.2 and 0.3.
        /// </summary>
        private void AddRowAt(Point p)
        {
            if (RowCount < 2 || RowCount > 100)
            {
                Status = Messages.BDq();
                return;
            }
            SectionPoint point = Snap(ToSection(p), BarType?.ModelDiameter ?? 0);
            if (!_sketch.Contains(point))
            {
                Status = Messages.BDR();
                return;
            }
            if (!_rowStart.HasValue)
            {
                _rowStart = point;
                Status = Messages.BDr();
                return;
            }
            SectionPoint start = _rowStart.Value;
            // A second click within 0.2 cm of the start is ignored, and the start stays in place
            // for another try.
            if (start.DistanceTo(point) < Units.CmToFeet(0.2)) return;
            List<SectionPoint> row = Enumerable.Range(0, RowCount)
                .Select(i => new SectionPoint(
                    start.U + (point.U - start.U) * i / (RowCount - 1),
                    start.V + (point.V - start.V) * i / (RowCount - 1)))
                .ToList();
            // All positions are checked before PushUndo, so a row that leaves the outline adds no
            // undo entry.
            if (row.Any(q => !_sketch.Contains(q)))
            {
                Status = Messages.BDS();
                return;
            }
            PushUndo();
            foreach (SectionPoint q in row)
            {
                // A position within 0.2 cm of an existing bar is skipped, so repeating a row
                // doesn't stack duplicates.
                if (!_sketch.Bars.Any(b => b.Position.DistanceTo(q) < Units.CmToFeet(0.2)))
                    _sketch.AddBar(q.U, q.V, BarType?.BarType, Role).ScheduleKey = Schedule?.Key ?? -1;
            }
            _rowStart = null;
            Commit(Messages.BDs());
        }

        /// <summary>
        /// The first click picks a bar of the source row. The second click supplies only a height:
        /// SectionRowMirror.Plan receives target.V, and the snap uses the largest diameter in the
        /// source row.
        /// </summary>
        private void MirrorRowAt(Point p)
        {
            if (!_mirrorRowBar.HasValue)
            {
                SketchBar picked = HitBar(p);
                if (picked == null)
                {
                    Status = Messages.BDT();
                    return;
                }
                _mirrorRowBar = picked.Id;
                _selectedBar = picked.Id;
                _selectedTie = null;
                OnPropertyChanged(nameof(ModeHint));
                Status = Messages.BDt();
                Rebuild();
                return;
            }
            SketchBar source = _sketch.FindBar(_mirrorRowBar.Value);
            // The source can vanish, for example after an undo; in that case the pick is reset and
            // nothing else happens.
            if (source == null)
            {
                _mirrorRowBar = null;
                OnPropertyChanged(nameof(ModeHint));
                return;
            }
            IReadOnlyList<SketchBar> row = SectionRowMirror.SourceRow(_sketch, source.Id);
            SectionPoint target = Snap(ToSection(p), row.Max(b => b.Diameter));
            IReadOnlyList<SketchBar> plan = SectionRowMirror.Plan(_sketch, source.Id, target.V, out string problem);
            // An empty plan shows the planner's problem text and keeps the source pick, so another
            // height can be tried.
            if (plan.Count == 0)
            {
                Status = problem;
                return;
            }
            PushUndo();
            // Each copy keeps the planned bar's type, role and schedule key instead of the current
            // panel values.
            foreach (SketchBar bar in plan)
                _sketch.AddBar(bar.HorizontalPosition, bar.VerticalPosition, bar.BarType, bar.Role).ScheduleKey = bar.ScheduleKey;
            _mirrorRowBar = null;
            _selectedBar = null;
            OnPropertyChanged(nameof(ModeHint));
            Commit(plan.Count + Messages.BDU());
        }

        private void AddBarAt(Point p)
        {
            // A missing bar type snaps with diameter 0, which places the bar centre exactly at the
            // cover target.
            double diameter = _barType?.ModelDiameter ?? 0;
            SectionPoint point = Snap(ToSection(p), diameter);
            if (!_sketch.Contains(point))
            {
                Status = Messages.BDR();
                return;
            }
            PushUndo();
            _sketch.AddBar(point.U, point.V, _barType?.BarType, _role).ScheduleKey = Schedule?.Key ?? -1;
            Commit(Messages.BDu());
        }

        /// <summary>
        /// Adds the clicked bar to the pending tie. Clicks that hit no bar only set a status
        /// message.
        /// </summary>
        private void AddTieNodeAt(Point p)
        {
            SketchBar bar = HitBar(p);
            if (bar == null)
            {
                Status = Messages.BDV();
                return;
            }
            // Clicking the first node again closes the loop. For example, with pending [5, 7, 9],
            // a click on bar 5 finishes a closed tie, provided MinimumNodes(Closed) is met.
            if (!PatternIsOpen && PendingNodes.Count >= 2 && PendingNodes[0] == bar.Id)
            {
                if (PendingNodes.Count < SectionSketch.MinimumNodes(SketchTieKind.Closed))
                {
                    Status = Messages.BDv();
                    return;
                }
                FinishTie(SketchTieKind.Closed);
                return;
            }
            // Clicking the last node again looks for a different bar within reach of the same
            // point, which lets nearly coincident bars be chained. If there is none, a message
            // explains this.
            if (PendingNodes.Count > 0 && PendingNodes[PendingNodes.Count - 1] == bar.Id)
            {
                SketchBar other = HitBar(p, bar.Id);
                if (other == null)
                {
                    Status = Messages.BDW();
                    return;
                }
                bar = other;
            }
            PendingNodes.Add(bar.Id);
            // With an open pattern the tie is complete after two nodes, unless KeepChaining allows
            // more.
            if (PatternIsOpen && PendingNodes.Count == 2 && !KeepChaining)
            {
                FinishTie(SketchTieKind.Open);
                return;
            }
            Status = PendingNodes.Count == 1
                ? Messages.BDY()
                : string.Format(Messages.BDw(), PendingNodes.Count, PatternIsOpen ? Messages.BDx() : Messages.BDX());
            Rebuild();
        }

        /// <summary>
        /// Finishes the pending tie as the pattern dictates. With too few nodes it shows a message
        /// and keeps the nodes so drawing can continue.
        /// </summary>
        public void FinishCurrentTie()
        {
            if (_mode != SketchMode.DrawTie || PendingNodes.Count == 0) return;
            SketchTieKind kind = PatternIsOpen ? SketchTieKind.Open : SketchTieKind.Closed;
            if (PendingNodes.Count < SectionSketch.MinimumNodes(kind))
            {
                Status = kind == SketchTieKind.Closed ? Messages.BDv() : Messages.BDy();
                return;
            }
            FinishTie(kind);
        }

        public void CancelCurrentTie()
        {
            if (PendingNodes.Count == 0) return;
            DiscardPending();
            Status = Messages.BDZ();
        }

        /// <summary>
        /// Fewer nodes than MinimumNodes(kind) return silently. The new tie takes the current tie
        /// bar, hook and schedule and becomes the selection.
        /// </summary>
        private void FinishTie(SketchTieKind kind)
        {
            if (PendingNodes.Count < SectionSketch.MinimumNodes(kind)) return;
            PushUndo();
            SketchTie tie = _sketch.AddTie(PendingNodes, kind, _tieBarType?.BarType, _tieHookType?.HookType, kind == SketchTieKind.Closed ? Messages.BDz() : Messages.Je());
            tie.ScheduleKey = Schedule?.Key ?? -1;
            if (IndependentTieDistributions) tie.Distribution = new SketchTieDistribution();
            _selectedTie = tie.Id;
            _selectedBar = null;
            // An open tie takes its hook flags from the pattern, and the Closed pattern maps to C.
            // So a two-node double-click under the Closed pattern gives an open tie with both
            // flags false.
            if (kind == SketchTieKind.Open)
            {
                (SketchTieKind _, bool flip, bool opposite) = PatternValues(_pattern == SketchTiePattern.Closed ? SketchTiePattern.C : _pattern);
                tie.FlipHooks = flip;
                tie.OppositeHooks = opposite;
            }
            // Cleared only after AddTie has been given the populated list.
            PendingNodes.Clear();
            _cursor = null;
            Commit(kind == SketchTieKind.Closed ? Messages.Bda() : Messages.BdA());
        }

        private void DiscardPending()
        {
            if (PendingNodes.Count == 0) return;
            PendingNodes.Clear();
            _cursor = null;
            Rebuild();
        }

        /// <summary>
        /// Keeps the section point under the anchor fixed. Each notch multiplies the zoom by 1.18,
        /// so 2 notches from 1 give about 1.392, and the result is clamped to the range 1 to 24.
        /// </summary>
        public void Zoom(Point anchor, int notches)
        {
            if (notches == 0) return;
            SectionPoint before = ToSection(anchor);
            _zoom = ValueHelpers.Clamp(_zoom * Math.Pow(1.18, notches), 1.0, 24.0);
            // Back at the lower limit the pan is dropped, so the outline returns to its centred
            // fit. The tolerance absorbs rounding in the repeated multiplication.
            if (_zoom <= 1.000000001)
            {
                _panX = 0;
                _panY = 0;
                Rebuild();
                return;
            }
            // This first Rebuild applies the new scale. The anchor's section point then drifts,
            // and the pan is shifted by that drift converted to pixels. V is negated because
            // screen Y runs opposite to section V.
            Rebuild();
            SectionPoint after = ToSection(anchor);
            _panX += (after.U - before.U) * _scale;
            _panY -= (after.V - before.V) * _scale;
            Rebuild();
        }

        /// <summary>
        /// delta is in screen pixels and is not limited.
        /// </summary>
        public void Pan(Vector delta)
        {
            _panX += delta.X;
            _panY += delta.Y;
            Rebuild();
        }

        public void ResetView()
        {
            _zoom = 1;
            _panX = 0;
            _panY = 0;
            Rebuild();
        }

        /// <summary>
        /// A bar under the pointer is erased before any tie; a miss on both does nothing and adds
        /// no undo entry.
        /// </summary>
        private void EraseAt(Point p)
        {
            SketchBar bar = HitBar(p);
            if (bar != null)
            {
                PushUndo();
                _sketch.RemoveBar(bar.Id);
                Commit(Messages.BdB());
                return;
            }
            SketchTie tie = HitTie(p);
            if (tie == null) return;
            PushUndo();
            _sketch.RemoveTie(tie.Id);
            Commit(Messages.Bdb());
        }

        /// <summary>
        /// Works only in select mode. An id whose item no longer exists, for example after an undo,
        /// is ignored.
        /// </summary>
        public void DeleteSelection()
        {
            if (_mode != SketchMode.Select) return;
            if (_selectedBar.HasValue && _sketch.FindBar(_selectedBar.Value) != null)
            {
                PushUndo();
                _sketch.RemoveBar(_selectedBar.Value);
                _selectedBar = null;
                Commit(Messages.BdB());
                return;
            }
            if (_selectedTie.HasValue)
            {
                int tieId = _selectedTie.Value;
                if (_sketch.Ties.Any(t => t.Id == tieId))
                {
                    PushUndo();
                    _sketch.RemoveTie(tieId);
                    _selectedTie = null;
                    Commit(Messages.Bdb());
                    _tieSelectionChanged?.Invoke();
                }
            }
        }

        private void AddPerimeterTie()
        {
            PushUndo();
            // The PerimeterTieCommand predicate keeps this from running while _perimeterProblem is
            // set. A null result reports the stored problem, or a Messages text.
            SketchTie tie = SectionSketchFactory.AddPerimeterTie(_sketch, _tieBarType?.BarType, _tieHookType?.HookType);
            if (tie != null)
            {
                tie.ScheduleKey = Schedule?.Key ?? -1;
                if (IndependentTieDistributions) tie.Distribution = new SketchTieDistribution();
            }
            Commit(tie != null ? Messages.BdC() : _perimeterProblem ?? Messages.Bdc());
        }

        /// <summary>
        /// Empties the bars and ties, then lets llenar fill the same sketch object. Its returned
        /// text becomes the status, and a single Undo restores the previous contents.
        /// </summary>
        public void ReemplazarDesdeIa(Func<SectionSketch, string> llenar)
        {
            PushUndo();
            _sketch.Ties.Clear();
            _sketch.Bars.Clear();
            PendingNodes.Clear();
            string message = llenar(_sketch);
            Commit(message);
        }

        /// <summary>
        /// Removes only bars and ties; the outline and cover stay.
        /// </summary>
        private void Clear()
        {
            PushUndo();
            _sketch.Ties.Clear();
            _sketch.Bars.Clear();
            PendingNodes.Clear();
            Commit(Messages.BdD());
        }

        /// <summary>
        /// Any new edit discards the redo history.
        /// </summary>
        private void PushUndo()
        {
            _undo.Push(_sketch.Clone());
            _redo.Clear();
        }

        private void Commit(string message)
        {
            // Only the first character is upper-cased, so "lista «A»." becomes "Lista «A».". A
            // null or empty message leaves the current status.
            if (!string.IsNullOrEmpty(message))
                Status = char.ToUpper(message[0]) + message.Substring(1);
            UndoCommand.RaiseCanExecuteChanged();
            RedoCommand.RaiseCanExecuteChanged();
            Rebuild();
            // Raised after Rebuild, so listeners see previews and problems that are already up to
            // date.
            _sketchChanged?.Invoke();
        }

        /// <summary>
        /// The current state moves to redo and a stored clone replaces _sketch. Pending nodes are
        /// dropped because their ids may not exist in the restored sketch.
        /// </summary>
        private void Undo()
        {
            if (_undo.Count == 0) return;
            _redo.Push(_sketch.Clone());
            _sketch = _undo.Pop();
            PendingNodes.Clear();
            Commit(Messages.Bdd());
        }

        private void Redo()
        {
            if (_redo.Count == 0) return;
            _undo.Push(_sketch.Clone());
            _sketch = _redo.Pop();
            PendingNodes.Clear();
            Commit(Messages.BdE());
        }

        /// <summary>
        /// Screen to section using the last Rebuild's origin and scale. For example, origin (100,
        /// 300), scale 200 and pixel (140, 260) give (0.2, 0.2).
        /// </summary>
        private SectionPoint ToSection(Point p)
        {
            return new SectionPoint((p.X - _originX) / _scale, (_originY - p.Y) / _scale);
        }

        private double ToScreenX(double u)
        {
            return _originX + u * _scale;
        }

        private double ToScreenY(double v)
        {
            return _originY - v * _scale;
        }

        private Point ToScreen(SectionPoint point)
        {
            return new Point(ToScreenX(point.U), ToScreenY(point.V));
        }

        /// <summary>
        /// Rounds to the grid first, then optionally pulls the point onto the cover line, so the
        /// cover step may leave it off the grid.
        /// </summary>
        private SectionPoint Snap(SectionPoint raw, double barDiameter)
        {
            double u = raw.U;
            double v = raw.V;
            if (_snapCm > 0.01)
            {
                double step = Units.CmToFeet(_snapCm);
                u = Math.Round(u / step) * step;
                v = Math.Round(v / step) * step;
            }
            if (!_snapToCover) return new SectionPoint(u, v);
            SectionPoint point = new SectionPoint(u, v);
            // The cover line is where a bar of this diameter sits just inside the tie. For
            // example, with a 4 cm cover, a 0.95 cm tie and a 1.59 cm bar, the line lies 5.745 cm
            // from the edge.
            double target = _sketch.Cover + (_tieBarType?.ModelDiameter ?? 0) + barDiameter / 2;
            double tolerance = Units.CmToFeet(2);
            // Cover snapping applies only to points inside the outline within 2 cm of the target
            // distance; all other points keep the grid result.
            if (Math.Abs(_sketch.DistanceToEdge(point) - target) > tolerance || !_sketch.Contains(point)) return point;
            // Each pass pushes the point away from its closest boundary point until it reaches the
            // target distance. Points already deeper than the target stop at once (push <= 0).
            // Several passes handle corners, where moving off one edge can bring the point nearer
            // another.
            for (int i = 0; i < 4; i++)
            {
                (double distance, SectionPoint closest) = _sketch.ClosestOnBoundary(point);
                double push = target - distance;
                if (push <= 1e-9) break;
                double du = point.U - closest.U;
                double dv = point.V - closest.V;
                double length = Math.Sqrt(du * du + dv * dv);
                if (length < 1e-9) break;
                point = new SectionPoint(point.U + du / length * push, point.V + dv / length * push);
            }
            return point;
        }

        /// <summary>
        /// Places RowCount bars along the outline edge nearest the click, which must lie within 14
        /// px of it. Every bar is inset by cover plus half the bar diameter, both along the edge
        /// and toward the inside.
        /// </summary>
        private void AddFaceAt(Point p)
        {
            int? edge = HitEdge(p);
            if (!edge.HasValue)
            {
                Status = Messages.Bde();
                return;
            }
            int count = RowCount;
            if (count < 2 || count > 100)
            {
                Status = Messages.BdF();
                return;
            }
            SectionPoint a = _sketch.Outline[edge.Value];
            SectionPoint b = _sketch.Outline[(edge.Value + 1) % _sketch.Outline.Count];
            double du = b.U - a.U;
            double dv = b.V - a.V;
            double length = Math.Sqrt(du * du + dv * dv);
            if (length < 1e-9) return;
            double tu = du / length;
            double tv = dv / length;
            // The left normal (-tv, tu) points inward for a counterclockwise outline (positive
            // signed area) and is flipped otherwise. For example, the edge (0,0)→(1,0) of a
            // counterclockwise outline has inward normal (0,1).
            double side = SignedArea() >= 0 ? 1 : -1;
            double nu = -tv * side;
            double nv = tu * side;
            double diameter = _barType?.ModelDiameter ?? 0;
            double inset = _sketch.Cover + diameter / 2;
            double first = inset;
            double last = length - inset;
            // The edge must be longer than twice the inset; otherwise no bar fits between the two
            // ends.
            if (last - first < 1e-9)
            {
                Status = Messages.Bdf();
                return;
            }
            PushUndo();
            int added = 0;
            int skipped = 0;
            for (int i = 0; i < count; i++)
            {
                double s = first + (last - first) * i / (count - 1);
                SectionPoint point = new SectionPoint(a.U + tu * s + nu * inset, a.V + tv * s + nv * inset);
                // A position that would overlap an existing bar is skipped and counted, while the
                // other bars are still placed.
                if (OverlapsBar(point, diameter))
                {
                    skipped++;
                }
                else
                {
                    // The two end bars get the Corner role and the ones between get Face.
                    _sketch.AddBar(point.U, point.V, _barType?.BarType, i == 0 || i == count - 1 ? SketchBarRole.Corner : SketchBarRole.Face);
                    added++;
                }
            }
            Commit(skipped == 0
                ? added + Messages.Bdh()
                : string.Format(Messages.BdG(), added, skipped == 1 ? Messages.BdH() : skipped + Messages.Bdg()));
        }

        /// <summary>
        /// Two circles overlap when their centres are closer than the sum of the radii.
        /// </summary>
        private bool OverlapsBar(SectionPoint point, double diameter)
        {
            foreach (SketchBar bar in _sketch.Bars)
            {
                if (point.DistanceTo(bar.Position) < (bar.Diameter + diameter) / 2) return true;
            }
            return false;
        }

        /// <summary>
        /// Shoelace sum, equal to twice the signed area. Only its sign is used: positive means
        /// counterclockwise with U to the right and V up.
        /// </summary>
        private double SignedArea()
        {
            double area = 0;
            for (int i = 0; i < _sketch.Outline.Count; i++)
            {
                SectionPoint a = _sketch.Outline[i];
                SectionPoint b = _sketch.Outline[(i + 1) % _sketch.Outline.Count];
                area += a.U * b.V - b.U * a.V;
            }
            return area;
        }

        /// <summary>
        /// Works in screen pixels and includes the closing edge from the last outline point back to
        /// the first. It returns the closest edge under 14 px, or null.
        /// </summary>
        private int? HitEdge(Point p)
        {
            int? edge = null;
            double best = 14;
            for (int i = 0; i < _sketch.Outline.Count; i++)
            {
                SectionPoint a = _sketch.Outline[i];
                SectionPoint b = _sketch.Outline[(i + 1) % _sketch.Outline.Count];
                double distance = DistanceToSegment(p, ToScreen(a), ToScreen(b));
                if (distance < best)
                {
                    best = distance;
                    edge = i;
                }
            }
            return edge;
        }

        private SketchBar HitBar(Point p)
        {
            return HitBar(p, null);
        }

        /// <summary>
        /// Returns the bar whose centre is nearest to p among those within reach. Reach is the
        /// larger of PickRadius and the drawn radius plus 4 px, so a bar drawn 30 px wide is hit up
        /// to 19 px away, and a small bar up to 11 px away.
        /// </summary>
        private SketchBar HitBar(Point p, int? exclude)
        {
            SketchBar best = null;
            double bestDistance = double.MaxValue;
            foreach (SketchBar bar in _sketch.Bars)
            {
                if (exclude.HasValue && bar.Id == exclude.Value) continue;
                double dx = ToScreenX(bar.HorizontalPosition) - p.X;
                double dy = ToScreenY(bar.VerticalPosition) - p.Y;
                double distance = Math.Sqrt(dx * dx + dy * dy);
                double reach = Math.Max(PickRadius, Math.Max(7, bar.Diameter * _scale) / 2 + 4);
                if (distance <= reach && distance < bestDistance)
                {
                    best = bar;
                    bestDistance = distance;
                }
            }
            return best;
        }

        /// <summary>
        /// Returns the first tie in list order that passes within 8.8 px, not the nearest one.
        /// Closed ties also test the segment from the last centreline point back to the first.
        /// </summary>
        private SketchTie HitTie(Point p)
        {
            foreach (SketchTie tie in _sketch.Ties)
            {
                IReadOnlyList<SectionPoint> line = SectionSketchDetail.Centreline(_sketch, tie);
                int segments = tie.Kind == SketchTieKind.Closed ? line.Count : line.Count - 1;
                for (int i = 0; i < segments && line.Count > 1; i++)
                {
                    SectionPoint a = line[i];
                    SectionPoint b = line[(i + 1) % line.Count];
                    if (DistanceToSegment(p, ToScreen(a), ToScreen(b)) <= 8.8) return tie;
                }
            }
            return null;
        }

        /// <summary>
        /// Projects p onto the segment, clamping the parameter to [0, 1] so points beyond an end
        /// measure to that end. A zero-length segment falls back to the distance to a.
        /// </summary>
        private static double DistanceToSegment(Point p, Point a, Point b)
        {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double lengthSquared = dx * dx + dy * dy;
            if (lengthSquared < 1e-9) return (p - a).Length;
            double t = ValueHelpers.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lengthSquared, 0.0, 1.0);
            return (p - new Point(a.X + t * dx, a.Y + t * dy)).Length;
        }

        public void Rebuild()
        {
            // These names come from Messages and are raised on every Rebuild, even when the
            // viewport is too small to draw.
            OnPropertyChanged(Messages.BdI());
            OnPropertyChanged(Messages.Bdi());
            OnPropertyChanged(Messages.BdJ());
            OnPropertyChanged(Messages.Bdj());
            OnPropertyChanged(Messages.BdK());
            OnPropertyChanged(Messages.Bdk());
            OnPropertyChanged(Messages.BdL());
            OnPropertyChanged(Messages.Bdl());
            _perimeterProblem = SectionSketchFactory.PerimeterTieProblem(_sketch);
            OnPropertyChanged(Messages.BdM());
            Concrete.Clear();
            CoverLine.Clear();
            Ties.Clear();
            Pending.Clear();
            Bars.Clear();
            Labels.Clear();
            Problems.Clear();
            // Below this size the collections stay empty and _scale and the origin keep their
            // previous values.
            if (_viewportWidth < 2 * Margin || _viewportHeight < 2 * Margin) return;

            double minU = _sketch.Outline.Min(p => p.U);
            double maxU = _sketch.Outline.Max(p => p.U);
            double minV = _sketch.Outline.Min(p => p.V);
            double maxV = _sketch.Outline.Max(p => p.V);
            // The floor keeps a degenerate outline from dividing by zero.
            double width = Math.Max(maxU - minU, 1e-6);
            double height = Math.Max(maxV - minV, 1e-6);
            // The smaller axis scale fits the outline. For example, a 600 by 400 viewport leaves
            // 508 by 308 px; for a 0.8 by 1.6 section, min(635, 192.5) gives a fit of 192.5.
            double fit = Math.Min((_viewportWidth - 2 * Margin) / width, (_viewportHeight - 2 * Margin) / height);
            _scale = fit * _zoom;
            // These centre the outline's bounding box in the viewport and then add the pan. The Y
            // origin places minV at the bottom edge of the centred box.
            _originX = (_viewportWidth - width * _scale) / 2 - minU * _scale + _panX;
            _originY = (_viewportHeight + height * _scale) / 2 + minV * _scale + _panY;

            Concrete.Add(new PreviewPolygon
            {
                Points = new PointCollection(_sketch.Outline.Select(ToScreen)),
                Fill = PreviewBrushes.Concrete,
                Stroke = PreviewBrushes.ConcreteEdge,
                StrokeThickness = 1.8,
                ToolTip = Messages.Bdm(),
                ZIndex = 0
            });
            // Validation runs before the ties and bars are built, because those steps read the
            // flagged id sets.
            ValidateProblems();
            BuildTies();
            BuildPending();
            BuildBars();
            foreach (SketchProblem problem in _problemDetails) Problems.Add(problem.Text);
            BuildProblemGroups();
            OnPropertyChanged(Messages.avv());
            CloseTieCommand.RaiseCanExecuteChanged();
            OpenTieCommand.RaiseCanExecuteChanged();
            CancelTieCommand.RaiseCanExecuteChanged();
            PerimeterTieCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Draws up to three strokes per tie: a wide problem halo, a selection halo, and the tie
        /// itself at its scaled bar diameter with a 1.5 px minimum. Ties with fewer than two nodes
        /// are skipped.
        /// </summary>
        private void BuildTies()
        {
            foreach (SketchTie tie in _sketch.Ties)
            {
                if (tie.NodeIds.Count < 2) continue;
                bool selected = tie.Id == _selectedTie;
                Brush stroke = tie.Kind == SketchTieKind.Closed ? PreviewBrushes.Stirrup : PreviewBrushes.StirrupJoint;
                System.Windows.Media.Geometry geometry = SectionSketchDetail.Draw(_sketch, tie, ToScreen, _scale);
                double thickness = Math.Max(1.5, (tie.BarType?.BarModelDiameter ?? 0) * _scale);
                if (_flaggedTies.Contains(tie.Id))
                    Ties.Add(new PreviewPath { Data = geometry, Stroke = PreviewBrushes.Problem, StrokeThickness = thickness + 6 });
                if (selected)
                    Ties.Add(new PreviewPath { Data = geometry, Stroke = PreviewBrushes.Dimension, StrokeThickness = thickness + 4 });
                Ties.Add(new PreviewPath { Data = geometry, Stroke = stroke, StrokeThickness = thickness });
            }
        }

        /// <summary>
        /// Dashed segments join consecutive pending nodes; a pair is skipped if either bar is
        /// missing.
        /// </summary>
        private void BuildPending()
        {
            if (PendingNodes.Count == 0) return;
            for (int i = 0; i < PendingNodes.Count - 1; i++)
            {
                SketchBar from = _sketch.FindBar(PendingNodes[i]);
                SketchBar to = _sketch.FindBar(PendingNodes[i + 1]);
                if (from == null || to == null) continue;
                Pending.Add(new PreviewLine
                {
                    Left = ToScreenX(from.HorizontalPosition),
                    Top = ToScreenY(from.VerticalPosition),
                    DeltaX = ToScreenX(to.HorizontalPosition) - ToScreenX(from.HorizontalPosition),
                    DeltaY = ToScreenY(to.VerticalPosition) - ToScreenY(from.VerticalPosition),
                    Stroke = PreviewBrushes.Hook,
                    StrokeThickness = 2.4,
                    DashArray = new DoubleCollection(new double[] { 4, 3 }),
                    ZIndex = 7
                });
            }
        }

        /// <summary>
        /// Draws the dashed line from the last pending node to the cursor and snaps its end to a
        /// hovered bar. When the line would close the loop on the first node, it switches to the
        /// stirrup colour and a thicker stroke.
        /// </summary>
        private void BuildRubber()
        {
            if (Rubber.Count > 0) Rubber.Clear();
            if (!_cursor.HasValue || PendingNodes.Count == 0) return;
            Point cursor = _cursor.Value;
            SketchBar last = _sketch.FindBar(PendingNodes[PendingNodes.Count - 1]);
            if (last == null) return;
            SketchBar target = HitBar(cursor);
            double x = target != null ? ToScreenX(target.HorizontalPosition) : cursor.X;
            double y = target != null ? ToScreenY(target.VerticalPosition) : cursor.Y;
            bool closes = target != null && PendingNodes.Count >= 2 && PendingNodes[0] == target.Id;
            Rubber.Add(new PreviewLine
            {
                Left = ToScreenX(last.HorizontalPosition),
                Top = ToScreenY(last.VerticalPosition),
                DeltaX = x - ToScreenX(last.HorizontalPosition),
                DeltaY = y - ToScreenY(last.VerticalPosition),
                Stroke = closes ? PreviewBrushes.Stirrup : PreviewBrushes.Dimension,
                StrokeThickness = closes ? 2.4 : 1.4,
                DashArray = new DoubleCollection(new double[] { 2, 3 }),
                ZIndex = 7
            });
        }

        /// <summary>
        /// Bars are drawn at least 7 px wide. A bar in the pending tie takes the hook colour
        /// instead of its role colour. A problem ring goes into the Ties collection. Selected or
        /// hovered bars are raised and labelled with their coordinates.
        /// </summary>
        private void BuildBars()
        {
            foreach (SketchBar bar in _sketch.Bars)
            {
                double size = Math.Max(7, bar.Diameter * _scale);
                bool selected = bar.Id == _selectedBar;
                bool hovered = bar.Id == _hoverBar;
                Brush fill;
                if (PendingNodes.Contains(bar.Id))
                {
                    fill = PreviewBrushes.Hook;
                }
                else
                {
                    switch (bar.Role)
                    {
                        case SketchBarRole.Corner: fill = PreviewBrushes.BarCorner; break;
                        case SketchBarRole.Boundary: fill = PreviewBrushes.Boundary; break;
                        default: fill = PreviewBrushes.BarFace; break;
                    }
                }
                double x = ToScreenX(bar.HorizontalPosition);
                double y = ToScreenY(bar.VerticalPosition);
                if (_flaggedBars.Contains(bar.Id))
                {
                    Ties.Add(new PreviewPath
                    {
                        Data = new EllipseGeometry(new Point(x, y), size / 2 + 4, size / 2 + 4),
                        Stroke = PreviewBrushes.Problem,
                        StrokeThickness = 2
                    });
                }
                Bars.Add(new PreviewBar
                {
                    Left = x - size / 2,
                    Top = y - size / 2,
                    Diameter = size,
                    Fill = fill,
                    ToolTip = string.Format(Messages.BdN(), bar.Id, bar.BarType?.Name ?? Messages.Bdn(), bar.Position),
                    ZIndex = selected || hovered ? 9 : 8
                });
                if (selected || hovered)
                {
                    Labels.Add(new PreviewText
                    {
                        Left = x + 10,
                        Top = y - 20,
                        Text = bar.Position.ToString(),
                        Fill = PreviewBrushes.Dimension,
                        ZIndex = 10
                    });
                }
            }
        }

        /// <summary>
        /// Bar count, closed-tie count and open-tie count, each written through Plural. A zero tie
        /// count uses its own Messages text instead.
        /// </summary>
        public string Summary
        {
            get
            {
                int closed = _sketch.Ties.Count(t => t.Kind == SketchTieKind.Closed);
                int open = _sketch.Ties.Count(t => t.Kind == SketchTieKind.Open);
                return Plural(_sketch.Bars.Count, Messages.Bck(), Messages.BcK())
                    + Messages.Hm() + (closed == 0 ? Messages.gx() : Plural(closed, Messages.BdO(), Messages.iP()))
                    + Messages.Hm() + (open == 0 ? Messages.RE() : Plural(open, Messages.BBq(), Messages.it()));
            }
        }

        private static string Plural(int count, string singular, string plural)
        {
            // The singular form is used only when count is exactly 1; 0 takes the plural.
            return count + Messages.bv() + (count == 1 ? singular : plural);
        }

        /// <summary>
        /// Refreshes the problem list and the highlight sets from
        /// SectionSketchGeometry.ValidateDetailed. Both bars of a pair problem are flagged.
        /// </summary>
        private void ValidateProblems()
        {
            _problemDetails = SectionSketchGeometry.ValidateDetailed(_sketch);
            _flaggedBars.Clear();
            _flaggedTies.Clear();
            foreach (SketchProblem problem in _problemDetails)
            {
                if (problem.BarId.HasValue) _flaggedBars.Add(problem.BarId.Value);
                if (problem.OtherBarId.HasValue) _flaggedBars.Add(problem.OtherBarId.Value);
                if (problem.TieId.HasValue) _flaggedTies.Add(problem.TieId.Value);
            }
        }

        private void BuildProblemGroups()
        {
            ProblemGroups.Clear();
            // Problems whose texts become equal after the Messages regex replacement are merged
            // into one entry. Three such problems show the first text with a suffix carrying the
            // count 2.
            foreach (IGrouping<string, SketchProblem> group in _problemDetails.GroupBy(p => Regex.Replace(p.Text, Messages.CDh(), Messages.aal())))
            {
                SketchProblem first = group.First();
                int more = group.Count() - 1;
                ProblemGroups.Add(new ProblemItem(more == 0 ? first.Text : first.Text + Messages.BdP() + more + Messages.axO(), first));
            }
            OnPropertyChanged(Messages.Bdp());
            OnPropertyChanged(Messages.BdQ());
        }

        /// <summary>
        /// Selects the problem's bar, or else its tie, and centres the view on it. A tie is centred
        /// on the average of its node positions. Status takes the item's text.
        /// </summary>
        public void ShowProblem(ProblemItem item)
        {
            SketchProblem problem = item.Problem;
            SectionPoint? focus = null;
            SketchBar bar = problem.BarId.HasValue ? _sketch.FindBar(problem.BarId.Value) : null;
            if (bar != null)
            {
                // Setting Mode rebuilds when it changes, so the origin used below for centring is
                // up to date.
                Mode = SketchMode.Select;
                _selectedBar = bar.Id;
                _selectedTie = null;
                focus = bar.Position;
            }
            else if (problem.TieId.HasValue)
            {
                int tieId = problem.TieId.Value;
                SketchTie tie = _sketch.Ties.FirstOrDefault(t => t.Id == tieId);
                if (tie != null)
                {
                    Mode = SketchMode.Select;
                    _selectedTie = tie.Id;
                    _selectedBar = null;
                    List<SketchBar> nodes = tie.NodeIds.Select(id => _sketch.FindBar(id)).OfType<SketchBar>().ToList();
                    if (nodes.Count > 0)
                        focus = new SectionPoint(nodes.Average(b => b.HorizontalPosition), nodes.Average(b => b.VerticalPosition));
                    _tieSelectionChanged?.Invoke();
                }
            }
            if (focus.HasValue)
            {
                // Adding the offset from the item's current screen position to the viewport centre
                // moves that point to the centre on the next Rebuild.
                _panX += _viewportWidth / 2 - ToScreenX(focus.Value.U);
                _panY += _viewportHeight / 2 - ToScreenY(focus.Value.V);
            }
            SyncSelection();
            Status = item.Text;
            Rebuild();
        }

        public string StatusLine
        {
            get
            {
                if (!string.IsNullOrEmpty(_status)) return _status;
                // Falls back to the mode hint only when there is no idle text, so the two texts
                // never compete.
                return string.IsNullOrEmpty(StudioIdleText) ? ModeHint : string.Empty;
            }
        }

        private bool TieSelected(SketchTie tie)
        {
            return tie.Id == _selectedTie;
        }

        /// <summary>
        /// Toggles hook flipping on the selected tie as one undo step; with no tie selected it does
        /// nothing.
        /// </summary>
        private void FlipSelectedHooks()
        {
            SketchTie tie = _sketch.Ties.FirstOrDefault(TieSelected);
            if (tie == null) return;
            PushUndo();
            tie.FlipHooks = !tie.FlipHooks;
            Commit(Messages.Bdq());
        }

        private void OnOwnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            string name = e.PropertyName;
            // Forwards changes of Status, ModeHint and the property named by Messages.Bdl() to the
            // name from Messages.BdR(), so the computed text built from them is refreshed.
            if (name == nameof(Status) || name == nameof(ModeHint) || name == Messages.Bdl())
                OnPropertyChanged(Messages.BdR());
        }
    }
}
