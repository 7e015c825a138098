/*
 * Turns the chosen Revit curve elements into pipe runs and backs the WPF dialog that drives it.
 * Property setters store each choice and call Recompute, which rebuilds Issues and Notes from a
 * fresh PipeRunDefinition and refreshes the commands without touching the model. Work that reads
 * or changes the model is posted through MepRequestPump, where Ensure requires the original
 * document to still be the active one. RefreshPreview then reanalyses the network and rebuilds
 * branches, free ends, diagnostics and overlays. Edits to the selected lines and tolerance changes
 * are debounced by a timer before reanalysis. Preview, generation, correction and profiles all
 * read settings through BuildDefinition.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Threading;
using App.Icons;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IB = MelteLor.Instalaciones;

namespace MelteLor;

/// <summary>
/// Dispose must be called to unhook the DocumentChanged handler added by the constructor and to
/// clear the overlay; until then the handler stays subscribed to the application.
/// </summary>
public sealed class PipeGeneratorViewModel : ObservableObject, IDisposable
{
    /// <summary>Diámetro deseado si el catálogo de la obra lo permite.</summary>
    private const double PreferredDiameterMm = 100.0;
    /// <summary>
    /// Every request that needs a UIApplication goes through Post as a lambda, and those lambdas
    /// also update the bound collections and call Recompute.
    /// </summary>
    private readonly MepRequestPump _pump;
    /// <summary>
    /// Taken from the active document at construction; Ensure compares every later request against
    /// it.
    /// </summary>
    private readonly Document _document;

    /// <summary>Nivel del cero real de coordenadas (ver CajasRegistroCommand.GetLevelOffset).</summary>
    private readonly double _cero;
    /// <summary>
    /// Set first in Dispose so that OnModelChanged ignores events and Ensure throws for requests
    /// that are still queued.
    /// </summary>
    private bool _disposed;

    private bool _connectCrossings;
    /// <summary>
    /// Proposal held between ProposeCorrection and ApplyCorrection; InvalidateCorrection nulls it,
    /// and ApplyCorrection runs only while it is still the same instance.
    /// </summary>
    private MepCorrectionProposal? _correction;
    /// <summary>
    /// Single-shot debounce: each trigger restarts it, so only the last of several triggers within
    /// the Debounce interval reaches Reanalyze.
    /// </summary>
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Replaced as a whole by Adopt and Reread; deleted ids stay in the list and ReadLines skips
    /// them.
    /// </summary>
    private List<ElementId> _lineIds;
    private PipeSystemInfo? _system;
    private PipeTypeInfo? _pipeType;
    private PipeSizeInfo? _size;
    private PipeLevelInfo? _level;
    private bool _useCustomDiameter;
    private bool _deleteSourceLines;
    private bool _applySlope;
    /// <summary>
    /// Becomes true the first time the user changes ApplySlope; from then on changing System no
    /// longer overwrites the slope choice.
    /// </summary>
    private bool _slopeTouched;
    private NetworkEndInfo? _outlet;
    /// <summary>
    /// While true, the Outlet setter ignores writes, so no assignment made while FreeEnds is
    /// cleared and refilled can replace the outlet being restored or trigger Recompute.
    /// </summary>
    private bool _rebuildingOutlets;
    private bool _useCustomOutletInvert;
    /// <summary>
    /// Metres relative to _cero; RefreshPreview recomputes it from the outlet point unless a custom
    /// invert is in use.
    /// </summary>
    private double _outletInvertM;
    private NetworkDiagnostic? _selected;
    private bool _busy;
    /// <summary>
    /// Result of the last Analyze; null until the first RefreshPreview, and while it is null
    /// Recompute skips the fitting check.
    /// </summary>
    private PipeNetworkSummary? _summary;
    /// <summary>
    /// Recompute returns immediately while this is true; only the constructor sets it.
    /// </summary>
    private bool _suspended;
    private readonly OverlayPainter _highlighter = new();
    private double _customDiameterMm = 100.0;
    /// <summary>
    /// Stored in millimetres; BuildDefinition clamps negative values of this and the alignment
    /// shift to zero before converting them to feet.
    /// </summary>
    private double _joinToleranceMm = 5.0;
    private double _maxAlignmentShiftMm = 25.0;
    private bool _createFittings = true;
    private bool _alignThroughRuns = true;
    private double _slopePercent = 1.0;
    private bool _showMarkers = true;
    private bool _paintLines = true;
    private string _status = string.Empty;

    /// <summary>
    /// Documento de trabajo del generador.
    /// </summary>
    public Document SourceDocument => _document;

    /// <summary>
    /// Returns the active UIDocument only when this instance is not disposed, the document is still
    /// valid and it is the active one; otherwise it throws, which aborts the posted request.
    /// </summary>
    private UIDocument Ensure(UIApplication app)
    {
        if (_disposed || !_document.IsValidObject
            || app.ActiveUIDocument is null || !app.ActiveUIDocument.Document.Equals(_document))
            throw new InvalidOperationException("El documento original ya no está disponible.");
        return app.ActiveUIDocument;
    }

    /// <summary>Tramos creados a partir de componentes inseparables de la misma red.</summary>
    public ObservableCollection<MepBranch> Branches { get; } = new();

    /// <summary>
    /// Renombrar, alinear o eliminar elementos obliga a recalcular la red.
    /// </summary>
    /// <remarks>
    /// Los IDs quedan rotos si se borra una línea; no deben usarse más.
    /// Solo comprobamos datos baratos dentro del evento: analizar la red delante
    /// del usuario haría fallar Revit y desconectaría el complemento.
    /// </remarks>
    private void OnModelChanged(object? sender, Autodesk.Revit.DB.Events.DocumentChangedEventArgs e)
    {
        // DocumentChanged fires for every open document, so events from other documents are
        // dropped here.
        if (_disposed || !e.GetDocument().Equals(_document))
            return;

        // Reacts only when a modified or deleted id is one of the selected lines; changes
        // elsewhere in the model leave the analysis untouched.
        var changed = e.GetModifiedElementIds().Concat(e.GetDeletedElementIds());
        if (!changed.Any(_lineIds.Contains))
            return;

        // The proposal and the preview describe the old geometry, so they are dropped at once,
        // while the costly reanalysis is deferred by restarting the timer.
        InvalidateCorrection();
        PreviewLines.Clear();
        PreviewRows.Clear();
        Status = "El modelo ha cambiado. Releyendo la selección…";
        _timer.Stop();
        _timer.Start();
    }

    /// <summary>
    /// Líneas de la vista previa del trazado.
    /// </summary>
    public ObservableCollection<MepPreviewLine> PreviewLines { get; } = new();
    /// <summary>
    /// Text rows of the preview, always cleared together with PreviewLines.
    /// </summary>
    public ObservableCollection<string> PreviewRows { get; } = new();

    /// <summary>
    /// Passed to the planner as the correction radius; changing it discards any pending proposal.
    /// </summary>
    private double _correctionRadiusMm = 600.0;

    /// <summary>Apertura máxima para abrir una derivación sin volver a cortar.</summary>
    public double CorrectionRadiusMm
    {
        get => _correctionRadiusMm;
        set
        {
            if (Set(ref _correctionRadiusMm, value))
                InvalidateCorrection();
        }
    }

    /// <summary>
    /// Does nothing when there is no proposal, so CorrectionSummary keeps its text until a proposal
    /// actually becomes stale.
    /// </summary>
    private void InvalidateCorrection()
    {
        if (_correction is null) return;
        _correction = null;
        CorrectionSummary = "El modelo ha cambiado después de la propuesta.";
        ApplyCorrectionCommand?.RaiseCanExecuteChanged();
    }
    private string _correctionSummary = string.Empty;

    public string CorrectionSummary
    {
        get => _correctionSummary;
        private set => Set(ref _correctionSummary, value);
    }

    public RelayCommand PreviewCommand { get; }
    public RelayCommand ProposeCorrectionCommand { get; }
    public RelayCommand ApplyCorrectionCommand { get; }
    public RelayCommand SaveProfileCommand { get; }
    public RelayCommand LoadProfileCommand { get; }

    /// <summary>
    /// With more than one branch, slopes are configured and validated per branch instead of through
    /// one global value.
    /// </summary>
    public bool HasMultipleBranches => Branches.Count > 1;
    public bool HasSingleBranch => !HasMultipleBranches;

    public ObservableCollection<PipeSizeInfo> Sizes { get; } = new();
    public ObservableCollection<NetworkEndInfo> FreeEnds { get; } = new();
    public ObservableCollection<NetworkDiagnostic> Diagnostics { get; } = new();
    public ObservableCollection<string> Notes { get; } = new();
    public ObservableCollection<string> Report { get; } = new();
    public ObservableCollection<string> Issues { get; } = new();

    public PipeGeneratorViewModel(UIApplication app, MepRequestPump pump, IReadOnlyList<CurveElement> lines)
    {
        // The three arguments are checked before anything subscribes to events or reads the model.
        if (app is null) throw new ArgumentNullException(nameof(app));
        _pump = pump ?? throw new ArgumentNullException(nameof(pump));
        if (lines is null) throw new ArgumentNullException(nameof(lines));
        _lineIds = lines.Select(l => l.Id).ToList();

        // The document taken here is the one Ensure later requires to remain active.
        var doc = app.ActiveUIDocument.Document;
        _document = doc;
        _cero = IB.CajasRegistroCommand.GetLevelOffset(doc);
        // Subscribed on the Application, so the handler filters by document; Dispose removes it
        // through the pump.
        _document.Application.DocumentChanged += OnModelChanged;
        Systems = PipeSystemInfo.LoadAll(doc);
        PipeTypes = PipeTypeInfo.LoadAll(doc);
        Levels = PipeLevelInfo.LoadAll(doc);

        // The fields below are written directly rather than through their setters, and the flag
        // stops Recompute from running before the commands exist.
        _suspended = true;
        _system = Systems.FirstOrDefault();
        _pipeType = PipeTypes.FirstOrDefault();

        // Nivel por defecto: el que quede justo por debajo del centro de las líneas.
        _level = PipeLevelInfo.Below(Levels, MedianLevelElevation(doc));
        // Con saneamiento, aplicar pendiente es lo normal; con agua no.
        _applySlope = IsSanitary(_system);
        // Fills Sizes and selects the catalogue size closest to the preferred diameter.
        RefreshSizes(doc);
        _suspended = false;

        // Created only after the initial state, because the tick handler reanalyses with the
        // current fields.
        _timer = new DispatcherTimer { Interval = Debounce };
        _timer.Tick += OnTimerTick;

        GenerateCommand = new RelayCommand(Generate, CanGenerate);
        RereadCommand = new RelayCommand(Reread, () => !Busy);
        ClearMarkersCommand = new RelayCommand(ClearMarkers);
        CloseCommand = new RelayCommand(Close);
        ZoomToSelectedCommand = new RelayCommand(ZoomToSelected, () => Selected is not null);
        PreviewCommand = new RelayCommand(PreviewPlan, CanPreview);
        // Correction and profile saving are offered only while Recompute has found no Issues and
        // nothing is running.
        ProposeCorrectionCommand = new RelayCommand(ProposeCorrection, () => Issues.Count == 0 && !Busy);
        ApplyCorrectionCommand = new RelayCommand(ApplyCorrection, () => _correction is not null && !Busy);
        SaveProfileCommand = new RelayCommand(SaveProfile, () => !Busy && Issues.Count == 0);
        LoadProfileCommand = new RelayCommand(LoadProfile, () => !Busy);
        // Assigning replaces any earlier handler on the pump; failures surface only as the Status
        // text.
        _pump.Failed = message =>
        {
            Status = message;
        };

        // Runs synchronously with the application passed in rather than through the pump, so the
        // first analysis exists before the window is shown.
        RefreshPreview(app.ActiveUIDocument);

        // First Recompute, after the flag is cleared and the commands exist; RefreshPreview never
        // calls it itself.
        Recompute();
    }

    /// <summary>Pedido de cerrar la ventana; lo atiende el gestor de ventanas.</summary>
    public event Action? CloseRequested;

    /// <summary>
    /// Recoge líneas adicionales sin cerrar la ventana.
    /// </summary>
    /// <remarks>
    /// El estado de selección depende de Revit. Cerrar primero y pedir el trazado
    /// después convierte la herramienta en un trámite largo y menos fiable.
    /// </remarks>
    public void Adopt(IReadOnlyList<CurveElement> lines)
    {
        // A null or empty list is ignored and the current selection is kept.
        if (lines is null || lines.Count == 0) return;
        _lineIds = lines.Select(l => l.Id).ToList();
        OnPropertyChanged(nameof(LineSummary));
        Status = $"{_lineIds.Count} líneas cargadas.";
        // Analysis is posted through the pump because it needs the document.
        Reanalyze();
    }

    public IReadOnlyList<PipeSystemInfo> Systems { get; }
    public IReadOnlyList<PipeTypeInfo> PipeTypes { get; }
    public IReadOnlyList<PipeLevelInfo> Levels { get; }

    public bool HasNotes => Notes.Count > 0;
    public bool HasReport => Report.Count > 0;
    public bool HasIssues => Issues.Count > 0;
    public bool HasDiagnostics => Diagnostics.Count > 0;
    public bool NoDiagnostics => Diagnostics.Count == 0;

    public RelayCommand GenerateCommand { get; }
    public RelayCommand RereadCommand { get; }
    public RelayCommand ClearMarkersCommand { get; }
    public RelayCommand CloseCommand { get; }
    public RelayCommand ZoomToSelectedCommand { get; }

    public bool Busy
    {
        get => _busy;
        private set
        {
            // Set returns false when the value does not change, so repeated assignments raise no
            // CanExecute notifications.
            if (!Set(ref _busy, value)) return;
            GenerateCommand.RaiseCanExecuteChanged();
            RereadCommand.RaiseCanExecuteChanged();
            PreviewCommand.RaiseCanExecuteChanged();
            ProposeCorrectionCommand.RaiseCanExecuteChanged();
            ApplyCorrectionCommand.RaiseCanExecuteChanged();
        }
    }

    public string Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    public NetworkDiagnostic? Selected
    {
        get => _selected;
        set
        {
            // Selecting a diagnostic immediately zooms to it and selects its elements; clearing
            // the selection does nothing in the model.
            if (!Set(ref _selected, value)) return;
            ZoomToSelectedCommand.RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(SelectedDetail));

            if (value is not null) ZoomToSelected();
        }
    }

    /// <summary>Detalle del elemento seleccionado, para una línea dentro del panel.</summary>
    public string SelectedDetail => _selected?.Detail ?? string.Empty;

    /// <summary>
    /// Si está marcado, los conflictos se pintan delante del usuario.
    /// </summary>
    public bool ShowMarkers
    {
        get => _showMarkers;
        set
        {
            // Toggling either flag repaints or clears the overlay through the pump without
            // reanalysing.
            if (Set(ref _showMarkers, value)) RefreshMarkers();
        }
    }

    public bool PaintLines
    {
        get => _paintLines;
        set { if (Set(ref _paintLines, value)) RefreshMarkers(); }
    }

    // ---- sistema -------------------------------------------------------

    public PipeSystemInfo? System
    {
        get => _system;
        set
        {
            if (!Set(ref _system, value)) return;
            // Until the user touches ApplySlope, the slope follows the system: choosing a sanitary
            // system turns it on and any other system turns it off.
            if (!_slopeTouched)
            {
                _applySlope = IsSanitary(_system);
                OnPropertyChanged(nameof(ApplySlope));
            }
            Recompute();
        }
    }

    public PipeTypeInfo? PipeType
    {
        get => _pipeType;
        set
        {
            if (!Set(ref _pipeType, value)) return;
            // The size catalogue depends on the type and is read from the document, so the refresh
            // is posted and Recompute follows once Sizes is filled.
            _pump.Post("comprobar la compatibilidad de los racores", app =>
            {
                RefreshSizes(Ensure(app).Document);
                Recompute();
            });
        }
    }

    public PipeSizeInfo? Size
    {
        get => _size;
        set { if (Set(ref _size, value)) Recompute(); }
    }

    public PipeLevelInfo? Level
    {
        get => _level;
        set { if (Set(ref _level, value)) Recompute(); }
    }

    /// <summary>Permite un diámetro ajeno al catálogo de la obra.</summary>
    public bool UseCustomDiameter
    {
        get => _useCustomDiameter;
        set
        {
            // UseCatalogDiameter is derived from this flag and must be notified with it.
            if (!Set(ref _useCustomDiameter, value)) return;
            OnPropertyChanged(nameof(UseCatalogDiameter));
            Recompute();
        }
    }

    public bool UseCatalogDiameter => !_useCustomDiameter;

    public double CustomDiameterMm
    {
        get => _customDiameterMm;
        set { if (Set(ref _customDiameterMm, value)) Recompute(); }
    }

    public double JoinToleranceMm
    {
        get => _joinToleranceMm;
        set
        {
            // The tolerance can change which lines join, so it triggers a debounced full
            // reanalysis instead of a plain Recompute.
            if (!Set(ref _joinToleranceMm, value)) return;
            OnPropertyChanged(nameof(ToleranceCaption));
            _timer.Stop();
            _timer.Start();
        }
    }
    /// <summary>
    /// Example: 5 shows as "Existente ±5 mm" and 2.5 as "Existente ±2.5 mm".
    /// </summary>
    public string ToleranceCaption => $"Existente ±{_joinToleranceMm:0.#} mm";

    public double MaxAlignmentShiftMm
    {
        get => _maxAlignmentShiftMm;
        set { if (Set(ref _maxAlignmentShiftMm, value)) Recompute(); }
    }

    public bool CreateFittings
    {
        get => _createFittings;
        set { if (Set(ref _createFittings, value)) Recompute(); }
    }

    public bool ConnectCrossings
    {
        get => _connectCrossings;
        // Crossing connections change the network shape, so the network is reanalysed rather than
        // only revalidated.
        set { if (Set(ref _connectCrossings, value)) Reanalyze(); }
    }

    public bool AlignThroughRuns
    {
        get => _alignThroughRuns;
        set { if (Set(ref _alignThroughRuns, value)) Recompute(); }
    }

    public bool DeleteSourceLines
    {
        get => _deleteSourceLines;
        set { if (Set(ref _deleteSourceLines, value)) Recompute(); }
    }

    // ---- pendiente -----------------------------------------------------

    public bool ApplySlope
    {
        get => _applySlope;
        set
        {
            if (!Set(ref _applySlope, value)) return;
            // Marked only when the value actually changed, so a binding that writes back the same
            // value leaves System in control.
            _slopeTouched = true;
            Recompute();
        }
    }

    public double SlopePercent
    {
        get => _slopePercent;
        set { if (Set(ref _slopePercent, value)) Recompute(); }
    }

    /// <summary>Punto de desagüe por el que arranca la pendiente.</summary>
    public NetworkEndInfo? Outlet
    {
        get => _outlet;
        set
        {
            // Writes made while FreeEnds is being rebuilt are ignored; RefreshPreview sets _outlet
            // directly instead.
            if (_rebuildingOutlets) return;
            if (!Set(ref _outlet, value)) return;
            Recompute();
            RefreshMarkers();
        }
    }

    public bool UseCustomOutletInvert
    {
        get => _useCustomOutletInvert;
        set { if (Set(ref _useCustomOutletInvert, value)) Recompute(); }
    }

    /// <summary>
    /// Cota del fondo en el punto de desagüe, en metros; signo libre.
    /// </summary>
    public double OutletInvertM
    {
        get => _outletInvertM;
        set { if (Set(ref _outletInvertM, value)) Recompute(); }
    }

    /// <summary>
    /// Example: one id reads "1 línea seleccionada", three ids read "3 líneas seleccionadas".
    /// </summary>
    public string LineSummary =>
        $"{_lineIds.Count} línea{(_lineIds.Count == 1 ? " seleccionada" : "s seleccionadas")}";

    public string NetworkSummary => _summary?.Describe() ?? string.Empty;

    /// <summary>Texto humano del diámetro resultante (mm, pendiente).</summary>
    public string DiameterSummary
    {
        get
        {
            // EffectiveDiameter is 0 when the catalogue has no size and no custom diameter is
            // used, which gives the no-catalogue message.
            double mm = Units.FeetToMm(EffectiveDiameter());
            if (mm <= 0) return "Diámetro: sin catálogo disponible.";
            if (!_applySlope) return $"Diámetro: {mm:0.#} mm.";
            return $"Diámetro: {mm:0.#} mm · pendiente {_slopePercent:0.#} %.";
        }
    }

    /// <summary>
    /// Snapshot of every setting used by Analyze, Validate, the route runs, the planner and
    /// ProfileStore; missing choices become InvalidElementId.
    /// </summary>
    public PipeRunDefinition BuildDefinition()
    {
        return new PipeRunDefinition
        {
            SystemTypeId = _system?.Id ?? ElementId.InvalidElementId,
            PipeTypeId = _pipeType?.Id ?? ElementId.InvalidElementId,
            LevelId = _level?.Id ?? ElementId.InvalidElementId,
            Diameter = EffectiveDiameter(),
            JoinTolerance = Units.MmToFeet(Math.Max(0, _joinToleranceMm)),
            MaxAlignmentShift = Units.MmToFeet(Math.Max(0, _maxAlignmentShiftMm)),
            CreateFittings = _createFittings,
            AlignThroughRuns = _alignThroughRuns,
            DeleteSourceLines = _deleteSourceLines,
            Slope = BuildSlope(),
            ConnectCrossings = _connectCrossings,
            // Cada manguito baja lo suyo; un único valor arrastraría los demás.
            BranchSlopes = Branches.Count > 1
                ? Branches.ToDictionary(b => b.Key, b => b.Settings())
                : new Dictionary<string, SlopeSettings>(),
        };
    }

    /// <summary>
    /// Configuración de pendiente a partir del punto de desagüe elegido.
    /// </summary>
    private SlopeSettings? BuildSlope()
    {
        // No slope settings without an outlet, even if slope is enabled; CheckSlope reports that
        // case as an issue.
        if (!_applySlope || _outlet is null) return null;
        // A custom invert in metres becomes a centre elevation in feet: invert plus _cero plus
        // half the diameter. Example: -0.5 m with a 110 mm pipe gives about -1.640 + 0.180 ft,
        // plus _cero.
        return new SlopeSettings
        {
            Percent = _slopePercent,
            Outlet = _outlet.Point,
            OutletElevation = _useCustomOutletInvert
                ? Units.MmToFeet(_outletInvertM * 1000.0) + _cero + EffectiveDiameter() / 2.0
                : (double?)null,
        };
    }

    // ---- trabajo con el modelo ----------------------------------------

    private static readonly TimeSpan Debounce = TimeSpan.FromMilliseconds(220);

    /// <summary>
    /// Stopping the timer first makes it fire once per burst of changes.
    /// </summary>
    private void OnTimerTick(object? sender, EventArgs e)
    {
        _timer.Stop();
        Reanalyze();
    }

    /// <summary>Vuelve a analizar la red con los parámetros actuales.</summary>
    private void Reanalyze()
    {
        // Busy stays true until the posted request has run, because it is cleared only in the
        // lambda's finally block.
        Busy = true;
        _pump.Post("analizar la red", app =>
        {
            try
            {
                RefreshPreview(Ensure(app));
                Recompute();
            }
            finally { Busy = false; }
        });
    }

    /// <summary>
    /// Generation and preview both require no Issues and no running request.
    /// </summary>
    private bool CanGenerate() => Issues.Count == 0 && !_busy;

    private bool CanPreview() => Issues.Count == 0 && !_busy;

    /// <summary>
    /// The analysis is redone inside the request against the current model, so generation never
    /// runs on settings that were only valid when the button was pressed.
    /// </summary>
    private void Generate()
    {
        Busy = true;
        _pump.Post("generar la instalación", app =>
        {
            try
            {
                var uiDoc = Ensure(app);
                if (uiDoc is null) return;
                // RefreshPreview repaints the markers, so the overlay is cleared again after the
                // checks and before the model is changed.
                _highlighter.ClearOverlay(uiDoc);
                RefreshPreview(uiDoc);
                Recompute();
                // Any issue aborts the request with all issue texts joined into one message; the
                // finally block still resets Busy.
                if (Issues.Count > 0)
                    throw new InvalidOperationException(string.Join(Environment.NewLine, Issues));
                _highlighter.ClearOverlay(uiDoc);

                var lines = ReadLines(uiDoc.Document);
                if (lines.Count == 0)
                {
                    Status = "Seleccione las líneas antes de comprobar el plan.";
                    return;
                }

                // dryRun false is the only call in the dialog that creates pipes from the lines.
                var result = new MepManagedRoute(uiDoc.Document).Run(lines, BuildDefinition(), preview: false).Result;
                Status = DescribeResult(result);
                // Si quedan tubos sin unir, se seleccionan esos para revisarlos.
                var selection = result.UnjoinedPipeIds.Count > 0 ? result.UnjoinedPipeIds : result.PipeIds;
                if (selection.Count > 0) uiDoc.Selection.SetElementIds(selection);
                ShowResult(result);
                Diagnostics.Clear();
                foreach (var diagnostic in result.Diagnostics) Diagnostics.Add(diagnostic);
                OnPropertyChanged(nameof(HasDiagnostics));
                OnPropertyChanged(nameof(NoDiagnostics));
                RefreshMarkers(Diagnostics, uiDoc);
            }
            finally { Busy = false; }
        });
    }

    private void Reread()
    {
        Busy = true;
        _pump.Post("releer la selección", app =>
        {
            try
            {
                var uiDoc = Ensure(app);
                if (uiDoc is null) return;
                // allowPipes lets existing pipes in the current selection count alongside lines;
                // ids the filter rejects are dropped.
                var filter = new RoutingLineSelectionFilter(uiDoc.Document);
                var ids = uiDoc.Selection.GetElementIds().Where(id => filter.AllowElement(uiDoc.Document.GetElement(id))).ToList();
                // If the filter leaves nothing, the previous _lineIds are kept, but the preview is
                // still refreshed.
                if (ids.Count > 0)
                {
                    _lineIds = ids;
                    Status = "Leídas " + ids.Count + " líneas.";
                }
                else
                    Status = "Seleccione las líneas de esta herramienta.";
                OnPropertyChanged(nameof(LineSummary));
                RefreshPreview(uiDoc);

                Recompute();
            }
            finally { Busy = false; }
        });
    }

    private void ClearMarkers()
    {
        // Only the overlay is cleared; diagnostics and the ShowMarkers setting stay as they are.
        _pump.Post("limpiar las marcas", app => _highlighter.ClearOverlay(Ensure(app)));
    }

    private void Close()
    {
        CloseRequested?.Invoke();
    }

    private void ZoomToSelected()
    {
        // Captured so that changing the selection before the request runs does not change which
        // point is zoomed.
        var target = _selected;
        if (target is null) return;
        _pump.Post("localizar el detalle", app =>
        {
            var uiDoc = Ensure(app); if (uiDoc is null) return;
            OverlayPainter.ZoomTo(uiDoc, target.Point);
            if (target.Elements.Count > 0)
                uiDoc.Selection.SetElementIds(target.Elements.ToList());
        });
    }

    /// <summary>
    /// Lee las líneas, calcula la red y actualiza diagnósticos y vista previa.
    /// </summary>
    private void RefreshPreview(UIDocument? uiDoc)
    {
        // Reads the lines, analyses them with the current definition and rebuilds all
        // analysis-dependent state; callers are expected to follow with Recompute.
        if (uiDoc is null) return;
        var doc = uiDoc.Document;
        var lines = ReadLines(doc);

        // Kept so the same outlet can be found again after FreeEnds is rebuilt.
        var previousOutlet = _outlet;
        // BuildDefinition still sees the previous Branches here, so per-branch slopes from the
        // last analysis go into this one.
        _summary = new MepPipeGeneratorService(doc).Analyze(lines, BuildDefinition());

        // La BranchKey depende de la geometría (crucetas). Al cambiar la
        // tolerancia puede no existir el manguito antiguo; si existe, se
        // conservan su pendiente y su desagüe.
        var previousBySlope = Branches.ToDictionary(b => b.Key);
        Branches.Clear();
        foreach (var branch in _summary.Branches)
        {
            if (previousBySlope.TryGetValue(branch.Key, out var old))
            {
                branch.Percent = old.Percent;
                if (old.Outlet is not null)
                    branch.Outlet = branch.Outlets.FirstOrDefault(e =>
                        e.SourceId == old.Outlet.SourceId
                        && e.Point.DistanceTo(old.Outlet.Point) < 1e-6);
            }
            // Any change on a branch triggers Recompute, and choosing a branch outlet also makes
            // it the global outlet and repaints the markers.
            branch.PropertyChanged += (_, m) =>
            {
                if (m.PropertyName == nameof(MepBranch.Outlet) && branch.Outlet is not null)
                {
                    _outlet = branch.Outlet;
                    OnPropertyChanged(nameof(Outlet));
                    RefreshMarkers();
                }
                Recompute();
            };
            Branches.Add(branch);
        }

        _rebuildingOutlets = true;
        try
        {
            FreeEnds.Clear();
            foreach (var end in _summary.FreeEnds) FreeEnds.Add(end);

            // Rehacer la lista deja el elemento antiguo sin nadie que lo reconozca:
            // se busca el mismo extremo y, si no había ninguno, se toma el más bajo.
            _outlet = previousOutlet is null
                ? FreeEnds.OrderBy(e => e.Point.Z).FirstOrDefault()
                : FreeEnds.FirstOrDefault(e => e.SourceId == previousOutlet.SourceId
                    && e.Point.DistanceTo(previousOutlet.Point) < 1e-6);
        }
        finally { _rebuildingOutlets = false; }

        // Invert derived from the outlet: centre Z minus half the diameter minus _cero, converted
        // from feet to metres; a custom invert is left as typed.
        if (_outlet is not null && !_useCustomOutletInvert)
            _outletInvertM = Units.FeetToMm(_outlet.Point.Z - EffectiveDiameter() / 2.0 - _cero) / 1000.0;

        Diagnostics.Clear();
        // Sorted by severity, highest first, then by smallest gap.
        foreach (var d in _summary.Diagnostics.OrderByDescending(d => d.Severity).ThenBy(d => d.GapMm))
            Diagnostics.Add(d);

        // These fields were written directly, so their bindings are notified explicitly.
        OnPropertyChanged(nameof(Outlet));
        OnPropertyChanged(nameof(OutletInvertM));
        OnPropertyChanged(nameof(NetworkSummary));
        OnPropertyChanged(nameof(HasMultipleBranches));
        OnPropertyChanged(nameof(HasSingleBranch));
        OnPropertyChanged(nameof(LineSummary));
        OnPropertyChanged(nameof(HasDiagnostics));
        OnPropertyChanged(nameof(NoDiagnostics));

        // uiDoc is available here, so markers are painted directly instead of being posted.
        RefreshMarkers(Diagnostics, uiDoc);
    }

    private void RefreshMarkers()
    {
        _pump.Post("preparar la herramienta", app =>
        {
            var uiDoc = Ensure(app);
            if (uiDoc is not null) RefreshMarkers(Diagnostics, uiDoc);
        });
    }

    /// <summary>
    /// Without a UIDocument the call posts itself back through the pump; with markers off the
    /// overlay is cleared instead of painted.
    /// </summary>
    private void RefreshMarkers(IReadOnlyList<NetworkDiagnostic> diagnostics, UIDocument? uiDoc = null)
    {
        if (uiDoc is null)
        {
            _pump.Post("preparar la herramienta", app =>
            {
                var current = Ensure(app);
                if (current is not null) RefreshMarkers(diagnostics, current);
            });
            return;
        }
        if (!_showMarkers)
        {
            _highlighter.ClearOverlay(uiDoc);
            return;
        }
        _highlighter.Show(uiDoc, diagnostics, _outlet, _paintLines);
    }

    /// <summary>
    /// Resolves ids in selection order; deleted ids and elements that are not CurveElement are
    /// skipped, so the result may be shorter or empty.
    /// </summary>
    private List<CurveElement> ReadLines(Document doc)
    {
        var result = new List<CurveElement>();
        foreach (var id in _lineIds)
            if (doc.GetElement(id) is CurveElement line) result.Add(line);
        return result;
    }

    /// <summary>El saneamiento es el sistema que pide pendiente por defecto.</summary>
    private static bool IsSanitary(PipeSystemInfo? system)
        => system is not null && system.Classification == MEPSystemClassification.Sanitary;

    /// <summary>
    /// Result in feet: the custom value when enabled, otherwise the selected catalogue size, or 0
    /// without one.
    /// </summary>
    private double EffectiveDiameter()
        => _useCustomDiameter ? Units.MmToFeet(_customDiameterMm) : (_size?.Diameter ?? 0.0);

    /// <summary>Elevación media de las líneas, en unidades internas.</summary>
    private double MedianLevelElevation(Document doc)
    {
        // Averages both endpoints of straight lines only; other curves are skipped and no lines
        // gives 0.0. Example: Z values 3, 3, 5, 5 give 4.
        var values = new List<double>();
        foreach (var line in ReadLines(doc))
            if (line.GeometryCurve is Line l)
            {
                values.Add(l.GetEndPoint(0).Z);
                values.Add(l.GetEndPoint(1).Z);
            }
        return values.Count == 0 ? 0.0 : values.Average();
    }

    /// <summary>
    /// Lee los diámetros que acepta el tipo y elige el comercial más próximo a 100 mm.
    /// </summary>
    private void RefreshSizes(Document doc)
    {
        // Without a pipe type, Sizes stays empty and Size becomes null, which Recompute reports as
        // a missing catalogue.
        Sizes.Clear();
        if (_pipeType is null)
        {
            _size = null;
            OnPropertyChanged(nameof(Size));
            return;
        }
        foreach (var entry in PipeSizeInfo.LoadFor(doc, _pipeType.Id)) Sizes.Add(entry);
        double target = Units.MmToFeet(PreferredDiameterMm);
        // The closest size to the preferred diameter wins; with 90 and 110 mm equally close, the
        // one listed first in the catalogue is kept.
        _size = Sizes.OrderBy(d => Math.Abs(d.Diameter - target)).FirstOrDefault();
        OnPropertyChanged(nameof(Size));
    }

    private void ShowResult(PipeRunResult result)
    {
        Report.Clear();
        Report.Add(DescribeResult(result));
        OnPropertyChanged(nameof(HasReport));
    }

    private static string DescribeResult(PipeRunResult result)
    {
        // A rollback or any error is reported as no change, even if ids were returned.
        if (result.RolledBack || result.Errors.Count > 0)
            return "No se realizó ningún cambio.";
        return $"{result.PipeIds.Count} tubos · {result.FittingIds.Count} racores";
    }

    /// <summary>
    /// Revalida la selección, el diámetro y los valores numéricos.
    /// </summary>
    /// <remarks>
    /// Esta ventana no toca Revit por sí misma. Todo lo que podría ser problemático
    /// -cambios de clasificación, catálogos vacíos, geometría incompatible- sale
    /// de aquí como advertencia visible antes de pulsar "Generar".
    /// </remarks>
    private void Recompute()
    {
        if (_suspended) return;
        // Any settings change can make a pending correction inapplicable, so it is discarded
        // first.
        InvalidateCorrection();

        Issues.Clear();
        Notes.Clear();
        PreviewLines.Clear();
        PreviewRows.Clear();

        var definition = BuildDefinition();
        // Definition validation runs first, then the dialog's own checks add their reasons to the
        // same Issues list.
        foreach (var reason in definition.Validate()) Issues.Add(reason);

        if (_lineIds.Count == 0)
            Issues.Add("Debe haber al menos una línea a generar.");

        if (_useCustomDiameter)
            Notes.Add("Diámetro personalizado; no será un elemento comercial.");
        else if (Sizes.Count == 0)
            Issues.Add("El tipo elegido no tiene diámetros en este proyecto.");

        CheckSlope(definition);
        // Per-branch slope settings are validated only with slope enabled and several branches,
        // each reason prefixed with the branch name.
        if (_applySlope && Branches.Count > 1)
            foreach (var branch in Branches)
                foreach (var reason in branch.Settings().Validate())
                    Issues.Add($"{branch.Name}: " + reason);

        if (!_createFittings)
            Issues.Add("Está elegido no generar los racores; el resultado puede no ser una installation válida.");

        // Maps each fitting kind the analysed network needs to a capability of the chosen type;
        // kinds outside the four listed are treated as allowed.
        if (_pipeType is not null && _createFittings && _summary is not null)
        {
            var missing = new List<string>();
            foreach (var kind in _summary.RequiredFittings)
            {
                bool allowed = kind switch
                {
                    RoutingPreferenceRuleGroupType.Elbows => _pipeType.CanMakeElbows,
                    RoutingPreferenceRuleGroupType.Junctions => _pipeType.CanMakeTees,
                    RoutingPreferenceRuleGroupType.Crosses => _pipeType.CanMakeCrosses,
                    RoutingPreferenceRuleGroupType.Unions => _pipeType.CanMakeUnions,
                    _ => true,
                };
                if (!allowed) missing.Add(kind == RoutingPreferenceRuleGroupType.Elbows ? "codos"
                    : kind == RoutingPreferenceRuleGroupType.Junctions ? "derivaciones"
                    : kind == RoutingPreferenceRuleGroupType.Crosses ? "crucetas" : "uniones");
            }
            if (missing.Count > 0)
                Issues.Add("El tipo «" + _pipeType.DisplayName + "» no permite generarlos por software: "
                    + string.Join(", ", missing) + ". Autodesk elimina la pieza; se dejan los tramos sin conectar "
                    + "y longitudes de cálculo. Pulse «Proponer corrección» o cree racores nativos.");
        }
        if (!_createFittings)
            Notes.Add("Sin racores los tubos quedarán unidos por ID, pero no será una pieza colocada con racores.");
        if (_deleteSourceLines) Notes.Add("Las líneas monolínea se eliminarán solo al pulsar «Generar».");
        // Issues and Notes were rebuilt without change notifications from this class, so the
        // derived flags and the commands are refreshed at the end.
        OnPropertyChanged(nameof(HasIssues));
        OnPropertyChanged(nameof(HasNotes));
        OnPropertyChanged(nameof(DiameterSummary));

        GenerateCommand.RaiseCanExecuteChanged();
        PreviewCommand.RaiseCanExecuteChanged();
        ProposeCorrectionCommand.RaiseCanExecuteChanged();
        SaveProfileCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Checks run in a fixed order: missing outlet stops further checks, then the slope settings
    /// are validated, then a slope below the diameter's minimum only adds a note.
    /// </summary>
    private void CheckSlope(PipeRunDefinition definition)
    {
        if (!_applySlope)
        {
            // En el saneamiento, sin pendiente genera solo "procedimiento": elemento,
            // sistema, diámetro, nivel y ubicación son correctos, pero el sumidero
            // queda cogido por la cota media y no vierte a ningún sitio. Y no avisa
            // en ningún momento.
            //
            // En agua es al revés: el caso normal es la acometida o el ramal sin
            // pendiente, y una nota por cada ejecución es un mensaje que acaba
            // ignorándose. Por eso aquí no se dice nada.
            if (IsSanitary(_system))
                Notes.Add("Sin pendiente, el tramo lo decide solo la cota del nivel, y puede coincidir con la del sumidero.");
            return;
        }
        // The message depends on whether the network has free ends at all.
        if (_outlet is null)
        {
            Issues.Add(FreeEnds.Count == 0
                ? "No hay ningún extremo libre por el que arrancar la pendiente."
                : "Elija por qué punto desagua la red.");
            return;
        }

        if (definition.Slope is { } settings)
            foreach (var reason in settings.Validate()) Issues.Add(reason);

        double minimum = SlopeSettings.MinimumPercentFor(EffectiveDiameter());
        // The 1e-9 margin keeps a slope equal to the minimum from producing the note.
        if (_slopePercent < minimum - 1e-9)
            Notes.Add($"La pendiente {_slopePercent:0.#} % es inferior al mínimo razonable ({minimum:0.#} %) para un Ø{Units.FeetToMm(EffectiveDiameter()):0.#} mm.");
    }

    public void Dispose()
    {
        // The flag is set before anything else so queued requests fail in Ensure and late events
        // are ignored.
        _disposed = true;
        _timer.Stop();
        // Unsubscribing and clearing the overlay need the application, so they are posted like any
        // other model work.
        _pump.Post("cerrar la herramienta", app =>
        {
            app.Application.DocumentChanged -= OnModelChanged;
            if (_document.IsValidObject) _highlighter.ClearOverlay(new UIDocument(_document));
        });
    }

    // ---- vista previa --------------------------------------------------

    private void PreviewPlan()
    {
        // Same pre-checks as generation, but the route runs with dryRun true and only the preview,
        // diagnostics and status change.
        Busy = true;
        _pump.Post("comprobar la generación", app =>
        {
            try
            {
                var uiDoc = Ensure(app);
                _highlighter.ClearOverlay(uiDoc);
                RefreshPreview(uiDoc);
                Recompute();
                if (Issues.Count > 0)
                    throw new InvalidOperationException(string.Join(Environment.NewLine, Issues));
                _highlighter.ClearOverlay(uiDoc);

                var lines = ReadLines(uiDoc.Document);

                var service = new MepManagedRoute(uiDoc.Document);
                var preview = service.Run(lines, BuildDefinition(), preview: true);

                PreviewLines.Clear();
                PreviewRows.Clear();
                Diagnostics.Clear();
                // Projects the dry-run segments into preview lines for the dialog.
                foreach (var line in MepPreviewLine.Project(preview.Segments))
                    PreviewLines.Add(line);
                foreach (var diagnostic in preview.Result.Diagnostics) Diagnostics.Add(diagnostic);

                // A clean result needs no errors and no rollback; the text states that the model
                // was not modified.
                Status = preview.Result.Errors.Count == 0 && !preview.Result.RolledBack
                    ? "Comprobación correcta. No se ha modificado el modelo."
                    : "Hay errores: corrija la selección o la configuración antes de generar.";
                RefreshMarkers(Diagnostics, uiDoc);
                OnPropertyChanged(nameof(HasDiagnostics));
                OnPropertyChanged(nameof(NoDiagnostics));
            }
            finally
            {
                Busy = false;
            }
        });
    }

    private void ProposeCorrection()
    {
        Busy = true;
        _pump.Post("proponer la corrección", app =>
        {
            // Declared outside the try so the catch block can still read the planner's Original
            // and LastAttempt diagnostics.
            MepCorrectionPlanner? planner = null;
            try
            {
                // La geometría se lee en el trabajo diferido; aplicar con un dato
                // capturado al pulsar sería un corte usado por error.
                var uiDoc = Ensure(app);
                RefreshPreview(uiDoc);
                Recompute();
                if (Issues.Count > 0)
                    throw new InvalidOperationException(string.Join(Environment.NewLine, Issues));
                _highlighter.ClearOverlay(uiDoc);
                planner = new MepCorrectionPlanner(uiDoc.Document);
                // The proposal is stored in _correction, which ApplyCorrection compares by
                // reference before applying.
                var proposal = planner.Propose(ReadLines(uiDoc.Document), BuildDefinition(), CorrectionRadiusMm);
                _correction = proposal;

                PreviewLines.Clear();
                // Source lines that take part in any conflict are drawn with the proposed segments
                // so both can be compared.
                var affected = proposal.Conflicts.SelectMany(c => c.Elements).ToHashSet();
                var preview = MepPreviewLine.Project(ReadLines(uiDoc.Document).Where(component => affected.Contains(component.Id)).Select(component => new MepPreviewSegment(component.GeometryCurve.GetEndPoint(0), component.GeometryCurve.GetEndPoint(1), "Resultado propuesto", false, true)).Concat(proposal.Preview.Segments).ToList());
                foreach (var line in preview) PreviewLines.Add(line);
                Diagnostics.Clear();
                foreach (var diagnostic in proposal.Conflicts) Diagnostics.Add(diagnostic);
                OnPropertyChanged(nameof(HasDiagnostics));
                OnPropertyChanged(nameof(NoDiagnostics));
                RefreshMarkers(Diagnostics, uiDoc);
                CorrectionSummary = proposal.Summary;
                Status = "Propuesta preparada. Compruebe el impacto antes de aplicar.";
            }
            catch (InvalidOperationException ex)
            {
                CorrectionSummary = ex.Message;
                Status = "Todavía faltan datos para proponer una corrección.";
                Diagnostics.Clear();
                foreach (var diagnostic in (planner?.Original?.Result.Diagnostics ?? new List<NetworkDiagnostic>())
                    .Concat(planner?.LastAttempt?.Result.Diagnostics ?? new List<NetworkDiagnostic>()))
                    if (!Diagnostics.Any(item => item.Title == diagnostic.Title
                        && item.Point.DistanceTo(diagnostic.Point) < 1e-6))
                        Diagnostics.Add(diagnostic);
                OnPropertyChanged(nameof(HasDiagnostics));
                OnPropertyChanged(nameof(NoDiagnostics));
                RefreshMarkers(Diagnostics, Ensure(app));
            }
            finally { Busy = false; }
        });
    }

    private void ApplyCorrection()
    {
        // Captured when the command runs; the request checks that no newer proposal or
        // invalidation has replaced it.
        var proposal = _correction;
        if (proposal is null) return;
        Busy = true;
        _pump.Post("aplicar la corrección aprobada", app =>
        {
            try
            {
                // Si la propuesta se ha invalidado o sustituido desde que se pulsó,
                // no se aplica.
                if (!ReferenceEquals(_correction, proposal))
                    throw new InvalidOperationException("El modelo ha cambiado; se vuelve a proponer la corrección.");
                var document = Ensure(app);
                _highlighter.ClearOverlay(document);

                var result = new MepCorrectionPlanner(document.Document).Apply(
                    ReadLines(document.Document), BuildDefinition(), proposal).Result;
                ShowResult(result);
                Status = DescribeResult(result);
                Diagnostics.Clear();
                foreach (var diagnostic in result.Diagnostics) Diagnostics.Add(diagnostic);
                OnPropertyChanged(nameof(HasDiagnostics));
                OnPropertyChanged(nameof(NoDiagnostics));
                RefreshMarkers(Diagnostics, document);
                if (result.PipeIds.Count > 0) document.Selection.SetElementIds(result.PipeIds);
                // Cleared after the attempt whether or not it succeeded, so the same proposal
                // cannot be applied twice.
                _correction = null;
                CorrectionSummary = result.Errors.Count == 0 && !result.RolledBack
                    ? "Propuesta aplicada."
                    : "No se aplicó la propuesta.";
            }
            finally { Busy = false; }
        });
    }

    // ---- perfiles proyecto --------------------------------------------

    private void SaveProfile()
    {
        _pump.Post("guardar el perfil", app =>
        {
            var doc = Ensure(app).Document;
            // Stores the current definition in the project through ProfileStore.
            ProfileStore.SaveProfile(doc, BuildDefinition());
        });
    }

    private void LoadProfile()
    {
        _pump.Post("leer el perfil", app => LoadProfile(Ensure(app).Document));
    }

    /// <summary>
    /// Lee el perfil compartido del sistema elegido, si ya existe en el proyecto.
    /// </summary>
    private void LoadProfile(Document doc)
    {
        // Without a system there is nothing to look up, and the method returns without a status
        // message.
        if (_system is null) return;
        var profile = ProfileStore.FindProfile(doc, _system.Id);
        if (profile is null)
        {
            Status = "No hay ningún perfil guardado para este sistema.";
            return;
        }

        // El tipo se reencuentra por su identidad persistente; un ElementId
        // guardado hoy puede apuntar mañana a otro elemento.
        _pipeType = PipeTypes.FirstOrDefault(t => doc.GetElement(t.Id)?.UniqueId == profile.PipeType);
        RefreshSizes(doc);
        // The nearest catalogue size is selected, but custom mode is also switched on with the
        // profile's exact diameter, so EffectiveDiameter uses the saved value.
        _size = Sizes.OrderBy(d => Math.Abs(d.Diameter - profile.Diameter)).FirstOrDefault();
        _customDiameterMm = Units.FeetToMm(profile.Diameter);
        _useCustomDiameter = true;
        _applySlope = profile.Slope;
        _slopePercent = profile.Percent;

        // Recalcular directamente desde código no avisa a la interfaz: hay que
        // decirle qué campos han cambiado, o las casillas conservan los datos
        // viejos aunque el estado ya es el bueno.
        foreach (var name in new[] { nameof(PipeType), nameof(Size), nameof(CustomDiameterMm),
            nameof(UseCustomDiameter), nameof(UseCatalogDiameter), nameof(ApplySlope), nameof(SlopePercent) })
            OnPropertyChanged(name);
        // Runs after the notifications so Issues reflect the loaded profile.
        Recompute();
        Status = "Perfil cargado.";
    }
}
