/*
 * Backs the network slope dialog. Every edited property is stored first, and then one of two
 * things happens: the pipe network is analysed again (Refresh), or only the issue and note lists
 * are rebuilt (RefreshAdvisories). Refresh runs MepNetworkSlopeService.Analyze on the definition
 * that BuildDefinition builds from the current fields, refills FreeEnds and picks the outlet
 * again. RefreshAdvisories checks that same definition and adds the analysis's blocking problems.
 * After construction, only a change of join tolerance triggers a new analysis. Apply is enabled
 * only while Issues is empty, and closing is signalled through CloseRequested.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using MelteLor.Instalaciones;

namespace MelteLor;

/// <summary>
/// ViewModel del diálogo de pendientes. La vista sólo enlaza propiedades y el
/// análisis de la red se delega a <see cref="MepNetworkSlopeService"/>, de modo
/// que la lista de extremos libres y las advertencias se actualizan en vivo.
/// </summary>
public sealed class NetworkSlopeViewModel : ObservableObject
{
    private readonly Document _doc;
    private readonly IReadOnlyList<Pipe> _pipes;

    public NetworkSlopeViewModel(Document doc, IReadOnlyList<Pipe> pipes)
    {
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        _pipes = pipes ?? throw new ArgumentNullException(nameof(pipes));
        // While _suspended is set, RefreshAdvisories returns at once. The starting slope is the
        // minimum for the smallest diameter in the selection, so the below-minimum note does not
        // appear at first.
        _suspended = true;
        _slopePercent = SlopeSettings.MinimumPercentFor(MinDiameter);
        _suspended = false;

        ApplyCommand = new RelayCommand(_ => RequestClose(true), _ => CanExecuteApply());
        CancelCommand = new RelayCommand(_ => RequestClose(false));

        // Refresh must run first: it sets _summary, fills FreeEnds and picks the outlet, and
        // RefreshAdvisories reads all three.
        Refresh();
        RefreshAdvisories();
    }

    /// <summary>
    /// Cierre solicitado: `true` aplica, `false` cancela. Lo escucha la
    /// ventana para fijar su `DialogResult`.
    /// </summary>
    public event Action<bool>? CloseRequested;

    /// <summary>Extremos libres de la red según el último análisis.</summary>
    public ObservableCollection<NetworkEndInfo> FreeEnds { get; } = new();

    /// <summary>Avisos informativos, que no impiden aplicar.</summary>
    public ObservableCollection<string> Notes { get; } = new();

    /// <summary>Problemas que hay que resolver antes de aplicar.</summary>
    public ObservableCollection<string> Issues { get; } = new();

    /// <summary>
    /// These flags are derived from the collections, and collection changes do not raise these
    /// names, so RefreshAdvisories raises them by hand at its end.
    /// </summary>
    public bool HasNotes => Notes.Count > 0;
    public bool HasIssues => Issues.Count > 0;
    public RelayCommand ApplyCommand { get; }
    public RelayCommand CancelCommand { get; }

    /// <summary>Pendiente elegida, en porcentaje.</summary>
    public double SlopePercent
    {
        get => _slopePercent;
        set { if (Set(ref _slopePercent, value)) RefreshAdvisories(); }
    }

    /// <summary>Extremo libre elegido como salida de la red.</summary>
    public NetworkEndInfo? Outlet
    {
        get => _outlet;
        // Picking another outlet works out the invert again from that end's point, unless the user
        // chose a custom invert, which is then kept.
        set { if (Set(ref _outlet, value)) { if (!_useCustomOutletInvert) RecomputeOutletInvert(); RefreshAdvisories(); } }
    }

    public bool UseCustomOutletInvert
    {
        get => _useCustomOutletInvert;
        set { if (Set(ref _useCustomOutletInvert, value)) RefreshAdvisories(); }
    }

    /// <summary>Nivel de la media caña a la salida, en metros.</summary>
    public double OutletInvertM
    {
        get => _outletInvertM;
        set { if (Set(ref _outletInvertM, value)) RefreshAdvisories(); }
    }

    /// <summary>
    /// Tolerancia de unión entre extremos, en milímetros.
    /// </summary>
    public double JoinToleranceMm
    {
        get => _joinToleranceMm;
        set
        {
            // Set returns false when the value is unchanged, so the analysis runs only on a real
            // change. The tolerance reaches the analysis through BuildDefinition, so the free-end
            // list can change.
            if (!Set(ref _joinToleranceMm, value)) return;
            Refresh();
            RefreshAdvisories();
        }
    }

    public bool RebuildFittings
    {
        get => _rebuildFittings;
        set { if (Set(ref _rebuildFittings, value)) RefreshAdvisories(); }
    }

    public bool AlignThroughRuns
    {
        get => _alignThroughRuns;
        set { if (Set(ref _alignThroughRuns, value)) RefreshAdvisories(); }
    }

    /// <summary>
    /// Diameters are held in feet and shown in whole millimetres; an empty selection reads "0 a 0
    /// mm".
    /// </summary>
    public string PipeSummary => $"{_pipes.Count} {(_pipes.Count == 1 ? "tramo" : "tramos")}" +
        $"   ·   Diámetro: {Units.FeetToMm(MinDiameter):0} a {Units.FeetToMm(MaxDiameter):0} mm";

    /// <summary>
    /// This is empty until an analysis succeeds, because Refresh leaves _summary null when the
    /// analysis throws.
    /// </summary>
    public string NetworkSummary => _summary?.Describe() ?? string.Empty;

    /// <summary>Traduce el estado de la ventana a la configuración del comando.</summary>
    public NetworkSlopeDefinition BuildDefinition()
        => new()
        {
            Slope = new SlopeSettings
            {
                Percent = _slopePercent,
                Outlet = _outlet?.Point,
                OutletElevation = _useCustomOutletInvert && _outlet != null
                    ? Units.MmToFeet(_outletInvertM * 1000.0) + CajasRegistroCommand.GetLevelOffset(_doc) + OutletBranchDiameter / 2.0
                    : null,
            },
            JoinTolerance = Units.MmToFeet(Math.Max(0.0, _joinToleranceMm)),
            RebuildFittings = _rebuildFittings,
            AlignThroughRuns = _alignThroughRuns,
        };

    private double MinDiameter
    {
        get
        {
            double min = double.MaxValue;
            foreach (var p in _pipes) min = Math.Min(min, DiameterFeet(p));
            // The search starts from double.MaxValue so that any pipe lowers it. With no pipes
            // that value survives, and 0 is returned instead.
            return min == double.MaxValue ? 0.0 : min;
        }
    }

    private double MaxDiameter
    {
        get
        {
            double max = 0.0;
            foreach (var p in _pipes) max = Math.Max(max, DiameterFeet(p));
            return max;
        }
    }

    /// <summary>
    /// Diámetro del tramo conectado a la salida (o el máximo de la red si no
    /// hay salida elegida todavía).
    /// </summary>
    private double OutletBranchDiameter
    {
        get
        {
            // With no outlet chosen yet, the largest diameter in the network stands in for the
            // branch.
            if (_outlet == null) return MaxDiameter;
            Pipe? branch = null;
            double best = double.MaxValue;
            foreach (var pipe in _pipes)
            {
                // Only pipes located by a straight line take part. The branch is the pipe whose
                // nearer end is closest to the outlet point; the strict comparison keeps the first
                // pipe when two are equally close.
                if (pipe.Location is not LocationCurve { Curve: Line line }) continue;
                double d = Math.Min(line.GetEndPoint(0).DistanceTo(_outlet.Point),
                                    line.GetEndPoint(1).DistanceTo(_outlet.Point));
                if (d < best) { best = d; branch = pipe; }
            }
            // If no pipe is a straight line, MaxDiameter is used instead.
            return branch == null ? MaxDiameter : DiameterFeet(branch);
        }
    }

    /// <summary>
    /// A pipe without the diameter parameter counts as 0, which pulls MinDiameter down to 0.
    /// </summary>
    private static double DiameterFeet(Pipe pipe)
        => pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM)?.AsDouble() ?? 0.0;

    /// <summary>Recalcula el nivel de la media caña a la salida, en metros, desde el extremo elegido.</summary>
    private void RecomputeOutletInvert()
    {
        if (_outlet == null) return;
        // Example: outlet Z = 10 ft, branch diameter 0.5 ft, level offset 2 ft gives an invert of
        // 10 − 0.25 − 2 = 7.75 ft, which is stored in metres. BuildDefinition does the reverse,
        // adding the offset and half the diameter back to reach 10 ft.
        double invert = _outlet.Point.Z - OutletBranchDiameter / 2.0
                      - CajasRegistroCommand.GetLevelOffset(_doc);
        // The value goes to the field directly, not through the property, so no RefreshAdvisories
        // runs here. Callers run it themselves, and the view is notified by hand.
        _outletInvertM = Units.FeetToMm(invert) / 1000.0;
        OnPropertyChanged(nameof(OutletInvertM));
    }

    private double _slopePercent = 1.0;
    private NetworkEndInfo? _outlet;
    private bool _useCustomOutletInvert;
    private double _outletInvertM;
    private double _joinToleranceMm = 2.0;
    private bool _rebuildFittings = true;
    private bool _alignThroughRuns = true;
    private PipeNetworkSummary? _summary;
    private bool _suspended;

    /// <summary>
    /// Vuelve a analizar la red prevista, repuebla la lista de extremos libres
    /// y elige como salida el extremo más próximo a la salida anterior (o el
    /// más bajo si no la había).
    /// </summary>
    private void Refresh()
    {
        // Both are cleared before analysing, so a failed analysis leaves no ends or summary from
        // the previous run.
        FreeEnds.Clear();
        _summary = null;

        try
        {
            // BuildDefinition reads _outlet, which at this point still holds the previous choice.
            _summary = new MepNetworkSlopeService(_doc).Analyze(_pipes, BuildDefinition());
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            // Sin análisis no se rellenan los extremos libres ni queda salida elegida.
            _outlet = null;
            // The fields were set directly, so the view is told by hand.
            OnPropertyChanged(nameof(Outlet));
            OnPropertyChanged(nameof(NetworkSummary));
            return;
        }

        foreach (var end in _summary.FreeEnds)
            FreeEnds.Add(end);

        // With a previous outlet, the new free end closest to it takes its place; for example, an
        // end 1 mm away replaces an outlet that moved slightly. With no previous outlet, the
        // lowest end by Z is picked. An empty FreeEnds gives null.
        _outlet = _outlet is not null
            ? FreeEnds.OrderBy(e => e.Point.DistanceTo(_outlet.Point)).FirstOrDefault()
            : FreeEnds.OrderBy(e => e.Point.Z).FirstOrDefault();

        // El nivel de la media caña a la salida depende del tramo en que queda
        // ese extremo (su diámetro).
        if (!_useCustomOutletInvert) RecomputeOutletInvert();

        OnPropertyChanged(nameof(Outlet));
        OnPropertyChanged(nameof(NetworkSummary));
        OnPropertyChanged(nameof(FreeEnds));
    }

    private void RefreshAdvisories()
    {
        if (_suspended) return;

        Issues.Clear();
        Notes.Clear();

        // Issues collect three things: the definition's own checks, the blocking problems from the
        // analysis, and the no-free-ends case. Any one of them disables Apply.
        foreach (var issue in BuildDefinition().Validate())
            Issues.Add(issue);

        if (_summary is not null)
        {
            foreach (var issue in _summary.Blocking)
                Issues.Add(issue);
        }

        // This issue also appears after a failed analysis, because Refresh then leaves FreeEnds
        // empty and _outlet null.
        if (_outlet == null && FreeEnds.Count == 0)
            Issues.Add("No quedan extremos libres: cada tubo del conjunto está " +
                       "entroncado con algún accesorio y no se puede fijar una salida.");

        // Pendiente mínima exigible con el diámetro menor de la red.
        double minimum = SlopeSettings.MinimumPercentFor(MinDiameter);
        // The 1e-9 margin stops a slope equal to the minimum, apart from rounding, from raising
        // the note; a minimum of 1.0 with a slope of 0.9999999999 adds nothing.
        if (_slopePercent < minimum - 1e-9)
        {
            Notes.Add($"Con tubos de ≥ {Units.FeetToMm(MinDiameter):0} mm el mínimo " +
                      $"admisible es {minimum:0.#} % (EHE, artículo 9.2); se aplicarán {_slopePercent:0.#} %.");
        }

        // One of these two notes is always added, so HasNotes is true after every run.
        Notes.Add(RebuildFittings
            ? "Los codos se reconstruyen con la media caña recomputada en ambos extremos; la existencia de las cornetas se conserva."
            : "Las bocas de los codos quedarán con altura variable; marca cada tramo afectado en la exportación (status='unbuildable').");

        // A note is added when there are more than six free ends; a null _summary skips it.
        if (_summary is { FreeEnds.Count: > 6 })
            Notes.Add($"La red tiene {_summary.FreeEnds.Count} tramos libres; " +
                      $"revisa la lista y deja libre sólo el punto de salida " +
                      $"(la upstream-most-by-Z).");

        OnPropertyChanged(nameof(HasNotes));
        OnPropertyChanged(nameof(HasIssues));
        // RelayCommand only re-checks CanExecuteApply when asked, so the Apply button needs this
        // call after the issues change.
        ApplyCommand.RaiseCanExecuteChanged();
    }
    private void RequestClose(bool apply) => CloseRequested?.Invoke(apply);
    /// <summary>
    /// Apply is blocked only by Issues; Notes never block.
    /// </summary>
    private bool CanExecuteApply() => Issues.Count == 0;
}
