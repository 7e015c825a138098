/*
 * Drives the dialog that sets up reinforcement for reinforced-concrete walls. It holds the form
 * state for vertical, horizontal and boundary-element bars, laps and end anchorage, and turns that
 * state into a PlacaRebarDefinition through BuildDefinition. Every change to a child view model
 * ends up in OnSelectionChanged. That method either validates the editable section sketch of every
 * placa, or solves a layout for the selected placa and refreshes the previews, summaries, checks,
 * status text and 3D scene. Sketches are kept per placa in a dictionary keyed by ElementId. They
 * are seeded from the solver, copied between matching placas of one stack, and handed out through
 * the IDestinoCorteIa members. The constructor measures once how far the bottom bars drop into
 * each supporting element.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using static MelteLor.Localization;
using Color = System.Windows.Media.Color;

namespace MelteLor
{
    /// <summary>
    /// ViewModel del diálogo para generar armado en placas (muros de
    /// hormigón armado). Expone las distribuciones vertical, horizontal y
    /// de bordes, sus empotramientos y traslapos, las opciones de
    /// generación, las vistas previas y el boceto de sección editable.
    /// </summary>
    public sealed class PlacaGeneratorViewModel : ObservableObject, IDestinoCorteIa
    {
        /// <summary>Factor pies → metros (las elevaciones internas están en pies).</summary>
        private const double PieM = 0.3048;

        private readonly Document _doc;
        private PlacaGeometry _selected;
        private string _statusMessage = string.Empty;
        private bool _hasErrors;
        /// <summary>
        /// Re-entrancy flag for OnSelectionChanged. A refresh writes child Summary properties, and
        /// those raise PropertyChanged, which would call back into the refresh.
        /// </summary>
        private bool _updating;
        /// <summary>
        /// Stack position of each placa, built once in the constructor. Every lookup treats a placa
        /// that is missing from the map as PlacaStackPosition.Single.
        /// </summary>
        private readonly Dictionary<ElementId, PlacaStackPosition> _positions;
        /// <summary>
        /// One sketch view model per placa, keyed by ElementId. Each stored entry is subscribed to
        /// SketchChanged, and every replacement unhooks the old entry first, so a discarded sketch
        /// can no longer trigger a refresh.
        /// </summary>
        private readonly Dictionary<ElementId, SectionSketchViewModel> _sketches;

        /// <summary>
        /// Bajada de empotramiento calculada por placa (pies); null si la
        /// placa no tiene un elemento de apoyo utilizable.
        /// </summary>
        private Dictionary<ElementId, double?> _bajadaPorPlaca;
        /// <summary>
        /// Smallest automatic drop in whole centimetres. It stays NaN unless the constructor finds
        /// a drop of at least 1 cm. ApplyBajadaOverride compares the user's value with it to tell
        /// an untouched field from an edited one.
        /// </summary>
        private double _bajadaAutoCm = double.NaN;
        /// <summary>
        /// Combined warning about uneven drops and unsupported placas. WithBajadaNote appends it to
        /// the status text.
        /// </summary>
        private string _avisoBajada = string.Empty;
        /// <summary>
        /// True when validation produced only norm-level warnings and no errors. It selects the
        /// amber StatusBrush.
        /// </summary>
        private bool _soloAvisos;

        /// <summary>Aplica el boceto editado a todas las placas del grupo.</summary>
        public void CopySketchToTargets(IReadOnlyList<PlacaGeometry> targets)
        {
            // There is nothing to copy unless sketch mode is on and the selected placa already has
            // a sketch.
            if (!UseSketch || Sketch == null)
            {
                CopySketchStatus = Strings.CopySketch_None;
                return;
            }

            // Copies stay within the stack that contains the selected placa. With no explicit
            // targets, a stack of one placa has no other placa to copy to.
            var stack = Stacks.FirstOrDefault(s => s.IndexOf(_selected) >= 0);
            if (stack == null || (targets == null && stack.Placas.Count < 2))
            {
                CopySketchStatus = Strings.CopySketch_NoTargets;
                return;
            }

            // Results are staged and committed only after every target passes. Any mismatch or
            // solve failure returns early without replacing any existing sketch.
            var staged = new Dictionary<ElementId, SectionSketchViewModel>();
            // Matching tolerance of 0.01 cm, converted to feet, used for both outline and node
            // matching.
            double tolerance = Units.CmToFeet(0.01);
            // Null targets mean the whole stack, including the selected placa, which the loop
            // below skips. Explicit targets must all belong to the same stack, otherwise nothing
            // is copied.
            var destinos = targets ?? stack.Placas;
            if (destinos.Any(i => !stack.Placas.Contains(i)))
            {
                CopySketchStatus = Strings.CopySketch_InvalidTargets;
                return;
            }
            foreach (var target in destinos.Where(i =>
                         i.ElementId != _selected.ElementId))
            {
                // A target accepts the copy only if its simplified outline matches the selected
                // one and its local X and Y axes point the same way. A dot product above 0.999999
                // means essentially parallel for unit axes. Without this, the sketch's U/V
                // coordinates would land in a different place on the target.
                bool sameOutline = PolygonsMatch(
                    target.Outline, _selected.Outline, tolerance);
                bool sameFrame =
                    target.LocalSystem.BasisX.DotProduct(
                        _selected.LocalSystem.BasisX) > 0.999999
                 && target.LocalSystem.BasisY.DotProduct(
                        _selected.LocalSystem.BasisY) > 0.999999;
                if (!sameOutline || !sameFrame)
                {
                    CopySketchStatus = Strings.CopySketch_Mismatch(target.Name);
                    return;
                }

                // The clone takes the global cover override when one is set, otherwise the
                // target's own cover. Its distributions are then solved with that cover.
                var targetSketch = Sketch.Sketch.Clone();
                targetSketch.Cover = Options.Build().CoverOverride ?? target.Cover;

                // Cada distribución se resuelve con las cotas y el
                // recubrimiento propios de la placa de destino.
                try
                {
                    foreach (var tie in targetSketch.Ties.Where(i =>
                                 i.Distribution != null))
                    {
                        tie.Distribution.Solve(target.BaseElevation,
                            target.TopElevation, targetSketch.Cover,
                            tie.BarType?.BarModelDiameter ?? 0);
                    }
                }
                catch (InvalidOperationException ex)
                {
                    CopySketchStatus = Strings.CopySketch_Failed(target.Name, ex.Message);
                    return;
                }

                // Maps each node index of the selected placa to a target node of the same kind at
                // the same position within tolerance. Nodes with no match are left out of the map.
                var nodeMap = new Dictionary<int, int>();
                foreach (var node in _selected.Nodes)
                {
                    var match = target.Nodes.FirstOrDefault(i =>
                        i.Kind == node.Kind
                     && i.Position.DistanceTo(node.Position) < tolerance);
                    if (match != null) nodeMap[node.Index] = match.Index;
                }
                // Ties without their own distribution follow the boundary-element schedule of a
                // node index; negative keys mean the horizontal distribution and are ignored here.
                // The cloned tie keeps its key, so the target must have the matching node at the
                // very same index. For example, key 2 passes only if source node 2 matched target
                // node 2.
                foreach (int scheduleNode in targetSketch.Ties
                    .Where(i => i.Distribution == null)
                    .Select(i => i.ScheduleKey)
                    .Where(k => k >= 0).Distinct())
                {
                    if (!nodeMap.TryGetValue(scheduleNode, out int mapped) ||
                        mapped != scheduleNode)
                    {
                        CopySketchStatus = Strings.CopySketch_TieSchedule;
                        return;
                    }
                }
                // Configured like a sketch seeded by BuildSketchFor, except that the schedule
                // choices are copied from the source sketch instead of being rebuilt from the
                // target's layout.
                var viewModel = new SectionSketchViewModel(targetSketch,
                    BarTypeInfo.LoadAll(_doc), HookTypeInfo.LoadAll(_doc, RebarStyle.StirrupTie));
                viewModel.IndependentTieDistributions = true;
                viewModel.ResetToAutomaticCommand = ReseedSketchCommand;
                viewModel.DestinoIa = this;
                viewModel.Schedules.Clear();
                foreach (var item in Sketch.Schedules)
                {
                    viewModel.Schedules.Add(item);
                }
                viewModel.Schedule = viewModel.Schedules.FirstOrDefault();
                staged[target.ElementId] = viewModel;
            }
            // Commit step: each staged sketch replaces the old one, and the SketchChanged
            // subscription moves from the old view model to the new one.
            foreach (var kv in staged)
            {
                if (_sketches.TryGetValue(kv.Key, out var old))
                    old.SketchChanged -= OnSelectionChanged;
                kv.Value.SketchChanged += OnSelectionChanged;
                _sketches[kv.Key] = kv.Value;
            }
            // The count is the number of destinations. When the whole stack was used, that count
            // includes the selected placa.
            CopySketchStatus = Strings.CopySketch_Done(destinos.Count);
            OnSelectionChanged();
        }

        /// <summary>
        /// Igualdad de contornos independiente del punto de partida y del
        /// sentido de recorrido.
        /// </summary>
        internal static bool PolygonsMatch(IReadOnlyList<XYZ> a,
            IReadOnlyList<XYZ> b, double tol)
        {
            // Both outlines are simplified first, so extra collinear or repeated points don't
            // change the vertex count.
            var sa = SimplifyPolygon(a);
            var sb = SimplifyPolygon(b);
            if (sa.Count != sb.Count) return false;
            // Every vertex of each polygon must lie within tol of some vertex of the other,
            // checked in both directions. Order is never compared, so a rectangle listed from
            // another corner, or traversed in reverse, still matches.
            return sa.All(p2 => sb.Any(q => p2.DistanceTo(q) < tol))
                && sb.All(p2 => sa.Any(q => p2.DistanceTo(q) < tol));
        }

        /// <summary>Elimina puntos repetidos y vértices colineales del
        /// contorno, sin bajar de tres vértices.</summary>
        internal static List<XYZ> SimplifyPolygon(IReadOnlyList<XYZ> inputPoints)
        {
            // Works on a copy; the caller's list is not changed.
            var points = inputPoints.ToList();
            bool changed = true;
            // Removes at most one vertex per pass and then rescans, because indices and neighbours
            // shift after a removal. It stops when three points remain or when a full pass removes
            // nothing.
            while (changed && points.Count > 3)
            {
                changed = false;
                for (int i = 0; i < points.Count; i++)
                {
                    var previous = points[(i - 1 + points.Count) % points.Count];
                    var current = points[i];
                    var next = points[(i + 1) % points.Count];
                    var incoming = current - previous;
                    var outgoing = next - current;
                    // A vertex is removed when either adjacent edge is shorter than 1e-6 (a
                    // repeated point), or when the cross product of the two unit edge directions
                    // is below 1e-4. The second test catches both straight-through points and
                    // back-tracking spikes. For example, a rectangle with an extra midpoint on one
                    // side drops from five points to four.
                    if (incoming.GetLength() < 1e-6
                     || outgoing.GetLength() < 1e-6
                     || incoming.Normalize().CrossProduct(
                            outgoing.Normalize()).GetLength() < 1e-4)
                    {
                        points.RemoveAt(i);
                        changed = true;
                        break;
                    }
                }
            }

            return points;
        }

        /// <summary>Reconstruye el boceto de la placa seleccionada a su armado automático.</summary>
        private void ResetSelectedSketch()
        {
            // Rebuilds from the current form state and discards any edits in the selected placa's
            // sketch. Callers then notify Sketch and refresh.
            BuildSketchFor(_selected);
            OnPropertyChanged(nameof(Sketch));
            OnSelectionChanged();
        }

        /// <summary>
        /// Reconstruye el boceto de toda placa del grupo que aún no lo tenga,
        /// para que la vista y la generación usen siempre el mismo armado.
        /// </summary>
        private void EnsureSketches()
        {
            // A placa whose sketch fails with InvalidOperationException or ArgumentException is
            // left without one. RefreshPreviewCore then reports that not every placa has a sketch.
            foreach (var placa in Placas)
            {
                if (!_sketches.ContainsKey(placa.ElementId))
                {
                    try { BuildSketchFor(placa); }
                    catch (Exception ex) when (
                        ex is InvalidOperationException or ArgumentException) { }
                }
            }
        }

        private SectionSketchViewModel BuildSketchFor(PlacaGeometry placa)
        {
            // The seed definition comes from the current form. Its sketch map is cleared, so the
            // layout is solved from form values alone and not from sketches already stored.
            var base_ = BuildDefinition();
            base_.Sketches.Clear();
            var position = _positions.TryGetValue(placa.ElementId, out var p)
                ? p : PlacaStackPosition.Single;
            // Placas outside any stack are solved as a single level.
            var layout = PlacaRebarSolver.Solve(placa, base_, position);
            var sketch = SectionSketchFactory.ForPlaca(placa, base_, layout);
            sketch.MemberKind = SketchMemberKind.Placa;

            var vm = new SectionSketchViewModel(sketch,
                BarTypeInfo.LoadAll(_doc), HookTypeInfo.LoadAll(_doc, RebarStyle.StirrupTie));
            vm.IndependentTieDistributions = true;
            vm.ResetToAutomaticCommand = ReseedSketchCommand;
            vm.DestinoIa = this;
            vm.Schedules.Clear();
            // Choice -1 is the fixed horizontal distribution. Each boundary element then gets a
            // choice keyed by its node index and labelled one-based, so node index 0 shows as 1.
            vm.Schedules.Add(new SketchScheduleChoice(-1, Strings.PlacaScheduleHorizontalFixed));
            for (int i = 0; i < layout.BoundaryElements.Count; i++)
            {
                var boundary = layout.BoundaryElements[i];
                vm.Schedules.Add(new SketchScheduleChoice(
                    boundary.NodeIndex,
                    Strings.ScheduleNodeFormat(boundary.NodeIndex + 1)));
            }
            // A new sketch starts on the horizontal choice.
            vm.Schedule = vm.Schedules[0];

            // Replacing the entry unhooks the previous view model, so only the current sketch
            // refreshes the dialog.
            if (_sketches.TryGetValue(placa.ElementId,
                    out var old)) old.SketchChanged -= OnSelectionChanged;
            vm.SketchChanged += OnSelectionChanged;
            _sketches[placa.ElementId] = vm;
            return vm;
        }

        /// <summary>Boceto de cada placa del grupo (para pruebas).</summary>
        internal IReadOnlyDictionary<ElementId, SectionSketchViewModel> SketchesParaPruebas => _sketches;

        /// <summary>Stack viga-muro-fundación de la placa seleccionada (null si no hay ninguno).</summary>
        private PlacaStack StackOfSelected =>
            Stacks.FirstOrDefault(s => s.IndexOf(_selected) >= 0);

        /// <summary>Niveles del stack: nombre del nivel de Revit y rango de cotas.</summary>
        IReadOnlyList<NivelCorteIa> IDestinoCorteIa.Niveles
        {
            get
            {
                // Only a real stack yields levels. A lone placa, or one outside every stack,
                // returns an empty list.
                var stack = StackOfSelected;
                if (stack == null || !stack.IsStack) return Array.Empty<NivelCorteIa>();
                var ci = System.Globalization.CultureInfo.InvariantCulture;
                return stack.Placas.Select((p, i) =>
                {
                    string nombre = string.Empty;
                    try
                    {
                        // Walls read their base constraint, other elements their family base
                        // level. Any exception during the lookup is swallowed, leaving the name
                        // empty for the fallback below.
                        var element = _doc.GetElement(p.ElementId);
                        var levelId = element is Wall
                            ? element.get_Parameter(
                                BuiltInParameter.WALL_BASE_CONSTRAINT)?.AsElementId()
                            : element?.get_Parameter(
                                BuiltInParameter.FAMILY_BASE_LEVEL_PARAM)?.AsElementId();
                        if (levelId is { } id
                            && _doc.GetElement(id) is Level lvl)
                            nombre = lvl.Name;
                    }
                    catch { }
                    // Fallback: the placa level whose elevation is closest to the placa base, else
                    // a generic prefix plus the one-based position.
                    if (nombre.Length == 0)
                        nombre = p.Levels.Count > 0
                            ? p.Levels.OrderBy(l => Math.Abs(
                                l.Elevation - p.BaseElevation)).First().Name
                            : Strings.CorteIa_LevelPrefix + (i + 1);
                    // Label with the stack position and base/top elevations in metres, one
                    // decimal, invariant culture. For example, a base of 10 ft gives 3.048 m,
                    // shown as "3.0".
                    return new NivelCorteIa(nombre, $"{i + 1}/{stack.Placas.Count} " +
                        (p.BaseElevation * PieM).ToString("0.0", ci) + " a " +
                        (p.TopElevation * PieM).ToString("0.0", ci) + " m");
                }).ToList();
            }
        }

        /// <summary>
        /// Clamped to 0 when there is no stack or the selected placa is not found in it.
        /// </summary>
        int IDestinoCorteIa.Actual =>
            Math.Max(0, StackOfSelected?.IndexOf(Selected) ?? 0);

        SectionSketchViewModel IDestinoCorteIa.Preparar(int indice, out string motivo)
        {
            motivo = null;
            var stack = StackOfSelected;
            // Index must address a placa of the selected placa's stack.
            if (stack == null || indice < 0 || indice >= stack.Placas.Count)
            { motivo = Strings.CorteIa_OutOfRange; return null; }
            var objetivo = stack.Placas[indice];
            // Uses a 1 cm tolerance and a 0.9999 axis threshold, both looser than those in
            // CopySketchToTargets.
            double tolerancia = Units.CmToFeet(1);
            bool misma = PolygonsMatch(objetivo.Outline, Selected.Outline, tolerancia);
            bool mismoMarco = objetivo.LocalSystem.BasisX.DotProduct(Selected.LocalSystem.BasisX) > 0.9999 &&
                              objetivo.LocalSystem.BasisY.DotProduct(Selected.LocalSystem.BasisY) > 0.9999;
            if (!misma || !mismoMarco)
            { motivo = Strings.CorteIa_DontMatch; return null; }
            // Preparing switches the dialog into sketch mode. The UseSketch setter seeds the
            // selected placa's sketch and refreshes.
            if (!UseSketch) UseSketch = true;
            // An existing sketch is reused as is, so edits are kept; only its DestinoIa is set
            // again.
            if (_sketches.TryGetValue(objetivo.ElementId, out var existente))
            { existente.DestinoIa = this; return existente; }
            try { return BuildSketchFor(objetivo); }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
            { motivo = ex.Message; return null; }
        }

        void IDestinoCorteIa.Horizontal(double diametroCm, double separacionCm)
        {
            Horizontal.Enabled = true;
            // Picks the bar type whose nominal diameter, converted from feet to cm with 30.48, is
            // closest to the request. For example, asking for 1.2 cm with types of 1.0 and 1.27 cm
            // chooses 1.27 (difference 0.07 against 0.2).
            var barra = Horizontal.AvailableBarTypes
                .OrderBy(t => Math.Abs(t.NominalDiameter * 30.48 - diametroCm))
                .FirstOrDefault();
            if (barra != null) Horizontal.BarType = barra;
            Horizontal.SpacingCm = separacionCm;
        }

        void IDestinoCorteIa.Listo()
        {
            // Forces bindings to re-read Sketch and runs a full refresh after a caller finishes
            // editing through this interface.
            OnPropertyChanged(nameof(Sketch));
            OnSelectionChanged();
        }

        /// <exception cref="ArgumentNullException"><paramref name="doc"/> es nulo.</exception>
        /// <exception cref="ArgumentException"><paramref name="placas"/> es nulo o vacío.</exception>
        public PlacaGeneratorViewModel(Document doc, IReadOnlyList<PlacaGeometry> placas)
        {
            // Collections are created first because handlers and refresh code read them.
            _sketches = new Dictionary<ElementId, SectionSketchViewModel>();
            Anchorage = new PlacaEndAnchorageViewModel();
            BoundaryElements = new ObservableCollection<BoundaryElementViewModel>();
            Checks = new ObservableCollection<CodeCheckRow>();
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
            if (placas == null || placas.Count == 0)
                throw new ArgumentException(Strings.PlacaNotNull, nameof(placas));

            Placas = placas;
            _selected = placas[0];

            // Bar and hook types are loaded once and shared by both distributions and all boundary
            // rows.
            var barTypes = BarTypeInfo.LoadAll(doc);
            var hookTypes = HookTypeInfo.LoadAll(doc, RebarStyle.StirrupTie);
            Vertical = new DistributedRunViewModel(Strings.PlacaVerticalTitle,
                Strings.PlacaVerticalDesc, barTypes, hookTypes, supportsHooks: false);
            Horizontal = new DistributedRunViewModel(Strings.PlacaHorizontalTitle,
                Strings.PlacaHorizontalDesc, barTypes, hookTypes, supportsHooks: true);
            Options = new PlacaOptionsViewModel(placas);
            Lap = new LapViewModel();
            // Stacks and positions must exist before boundary rows are loaded and before any
            // refresh, because the solver calls look positions up.
            Stacks = PlacaStackAnalyzer.BuildStacks(placas);
            _positions = PlacaStackAnalyzer.BuildPositionMap(Stacks);
            Preview = new PlacaPreviewViewModel();
            LoadBoundaryElements(barTypes, hookTypes);

            GenerateCommand = new RelayCommand(Confirm, CanConfirm);
            ReseedSketchCommand = new RelayCommand(ResetSelectedSketch);
            CopySketchToStackCommand = new RelayCommand(CopySketchToSelectedStack);
            CancelCommand = new RelayCommand(Cancel);

            // Bajada del fondo: se calcula hasta el elemento de apoyo de
            // cada placa inferior (o suelta) del grupo.
            try
            {
                // Uses the diameter of the default vertical bar, or 0 when there is none.
                var barDefault = Vertical.BarType;
                double mainDiameter = barDefault?.BarType?.BarModelDiameter ?? 0;
                var autoCm = new Dictionary<ElementId, double?>();
                var bajadas = new List<(string Name, double Cm)>();
                var sinFundacion = new List<string>();
                foreach (var placa in placas)
                {
                    // Only stack bottoms and loose placas are measured. A placa higher in a stack
                    // sits on another placa.
                    if (_positions.TryGetValue(placa.ElementId, out var pos) && !pos.IsBottom)
                        continue;
                    // The element found at the local origin, at base elevation, is taken as the
                    // support.
                    var anchor = placa.PointAt(XYZ.Zero, placa.BaseElevation);
                    var foundation = RebarGenerationService.FindElementAtPoint(doc, anchor, placa.BaseElevation);
                    var embedment = RebarGenerationService.ComputeBarTopForElement(doc,
                        foundation, mainDiameter, (RebarHookType)null, (RebarBarType)null);
                    if (embedment != null)
                    {
                        // Drop = ClearBottom + Cover − embedment, clamped at zero and floored to
                        // whole centimetres. For example, 0.5 ft gives 15.24 cm, so 15 cm is kept
                        // and stored back in feet.
                        double verticalCover = Math.Max(0,
                            placa.ClearBottom + placa.Cover - embedment.Value);
                        double cm = Math.Floor(Units.FeetToCm(verticalCover));
                        autoCm[placa.ElementId] = Units.CmToFeet(cm);
                        bajadas.Add((placa.Name, cm));
                    }
                    else
                    {
                        // Sin elemento de apoyo utilizable bajo la placa.
                        autoCm[placa.ElementId] = null;
                        sinFundacion.Add(placa.Name);
                    }
                }

                // The smallest drop governs the shared field. Nothing is applied unless some drop
                // reaches 1 cm, so all-zero drops leave bottom anchorage as configured. Example:
                // drops of 15 and 20 cm set the field to 15, and the 5 cm spread, being over 2,
                // adds a warning that lists both.
                if (bajadas.Count > 0)
                {
                    double bajadaMax = bajadas.Max(v => v.Cm);
                    double governing = bajadas.Min(v => v.Cm);
                    if (bajadaMax >= 1)
                    {
                        _bajadaPorPlaca = autoCm;
                        _bajadaAutoCm = governing;
                        Anchorage.BottomEnabled = true;
                        Anchorage.EmbedmentCm = _bajadaAutoCm;
                        var mensajes = new List<string>();
                        // Bajadas distintas entre placas: se avisa con el detalle.
                        if (bajadaMax - governing > 2)
                            mensajes.Add(Strings.PlacaBajadaFondo + string.Join(", ",
                                bajadas.Take(6).Select(v => string.Format(
                                    Strings.PlacaBajadaFondoCm, v.Name,
                                    v.Cm)))
                                + (bajadas.Count > 6 ? " …" : "") + Strings.PlacaBajadaFondoFin);
                        if (sinFundacion.Count > 0)
                            mensajes.Add(Strings.PlacaBajadaSinSoporte + string.Join(", ",
                                sinFundacion.Take(6))
                                + (sinFundacion.Count > 6 ? " …" : "") + Strings.PlacaBajadaSinSoporteFin);
                        // At most six names are listed per warning, with an ellipsis after them.
                        _avisoBajada = string.Join("  •  ", mensajes);
                    }
                }
            }
            catch (Exception)
            {
                // El cálculo de bajada es asistido: si falla, queda la bajada manual.
            }

            // Subscribing happens once all children exist. The first refresh runs in form mode
            // because UseSketch is still false.
            SubscribeChanges();
            OnSelectionChanged();
            try
            {
                // Turning on sketch mode seeds the selected placa's sketch. If seeding throws, the
                // half-registered sketch is removed and the backing field is reset directly rather
                // than through the setter. Bindings are notified, the reason is shown, and the
                // form-mode preview is recomputed.
                UseSketch = true;
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
            {
                _sketches.Remove(_selected.ElementId);
                _useSketch = false;
                OnPropertyChanged(nameof(UseSketch));
                OnPropertyChanged(nameof(Sketch));
                CopySketchStatus = Strings.SketchMode_FormOnly + ex.Message;
                OnSelectionChanged();
            }
        }

        /// <summary>Se dispara cuando el generador quiere cerrarse (Generar/Cancelar).</summary>
        public event Action<bool> CloseRequested;

        // ------------------------------------------------------------------
        // Datos de presentación
        // ------------------------------------------------------------------

        /// <summary>Placas sobre las que generar (una o varias; generación por lote).</summary>
        public IReadOnlyList<PlacaGeometry> Placas { get; }

        /// <summary>Armado de la distribución principal (vertical).</summary>
        public DistributedRunViewModel Vertical { get; }

        /// <summary>Armado de la distribución secundaria (horizontal).</summary>
        public DistributedRunViewModel Horizontal { get; }

        /// <summary>Opciones generales de generación.</summary>
        public PlacaOptionsViewModel Options { get; }

        /// <summary>Ajustes compartidos de traslapo.</summary>
        public LapViewModel Lap { get; }

        /// <summary>Empotramientos y cabezas de los extremos libres de las placas.</summary>
        public PlacaEndAnchorageViewModel Anchorage { get; }

        /// <summary>Stacks viga-muro-fundación detectados entre las placas.</summary>
        public IReadOnlyList<PlacaStack> Stacks { get; }

        /// <summary>Vistas previas de planta y elevación.</summary>
        public PlacaPreviewViewModel Preview { get; }

        /// <summary>Armados de cada elemento de borde de la placa seleccionada.</summary>
        public ObservableCollection<BoundaryElementViewModel> BoundaryElements { get; }

        /// <summary>Comprobaciones del código de la placa seleccionada.</summary>
        public ObservableCollection<CodeCheckRow> Checks { get; }

        /// <summary>Comando de generación.</summary>
        public RelayCommand GenerateCommand { get; }

        /// <summary>Comando para cerrar sin generar.</summary>
        public RelayCommand CancelCommand { get; }

        // ------------------------------------------------------------------
        // Propiedades enlazadas
        // ------------------------------------------------------------------

        /// <summary>Indica que se generan varias placas a la vez (lote).</summary>
        public bool HasMultiple => Placas.Count > 1;

        /// <summary>Placa cuyo plano se está dibujando (cambia al generar sobre varias placas).</summary>
        public PlacaGeometry Selected
        {
            get => _selected;
            set
            {
                // Nothing happens unless the value really changes.
                if (!Set(ref _selected, value)) return;
                OnPropertyChanged(nameof(HostSummary));
                OnPropertyChanged(nameof(HostChips));
                RefrescarEscena3D();
                OnPropertyChanged(nameof(StackSummary));
                OnPropertyChanged(nameof(StackIssues));
                OnPropertyChanged(nameof(HasStackIssues));
                // In sketch mode, a newly selected placa without a sketch is seeded before Sketch
                // is announced.
                if (UseSketch && !_sketches.ContainsKey(_selected.ElementId)) ResetSelectedSketch();
                OnPropertyChanged(nameof(Sketch));
                OnSelectionChanged();
            }
        }

        /// <summary>
        /// Posición de la placa seleccionada dentro de su stack (viga/muro/
        /// fundación). Una placa suelta se trata como nivel único.
        /// </summary>
        public PlacaStackPosition PositionOfSelected =>
            _positions.TryGetValue(_selected.ElementId, out var p)
                ? p
                : PlacaStackPosition.Single;

        /// <summary>Conexión viga-muro-fundación de la placa seleccionada.</summary>
        public string StackSummary
        {
            get
            {
                var stack = Stacks.FirstOrDefault(i => i.IndexOf(_selected) >= 0);
                // The below/above wording depends on whether the placa is the bottom or top of its
                // stack. Arguments are the axis label, the placa count, the one-based index, then
                // below and above.
                if (stack == null || !stack.IsStack) return Strings.PlacaStackNone;
                int index = stack.IndexOf(_selected);
                var position = PositionOfSelected;
                string above = position.IsTop ? Strings.PlacaStackAbove : Strings.PlacaContinuaAbove;
                string below = position.IsBottom ? Strings.PlacaStackBelow : Strings.PlacaContinuaBelow;
                return string.Format(CultureInfo.CurrentCulture, Strings.PlacaStackFormat,
                    stack.AxisLabel, stack.Placas.Count, index + 1, below, above);
            }
        }

        /// <summary>Avisos de coherencia del stack de la placa seleccionada (vacío si todo encaja).</summary>
        public IReadOnlyList<string> StackIssues
        {
            get
            {
                var stack = Stacks.FirstOrDefault(i => i.IndexOf(_selected) >= 0);
                if (stack == null || !stack.IsStack) return Array.Empty<string>();
                // Each issue is prefixed as an error or a warning. The stack is analysed again on
                // every read.
                return PlacaStackAnalyzer.Analyze(stack).Issues
                    .Select(i => (i.IsError ? Strings.PlacaStackError : Strings.PlacaStackWarning) + i.Message).ToList();
            }
        }

        /// <summary>True si el stack tiene algún aviso de coherencia.</summary>
        public bool HasStackIssues => StackIssues.Count > 0;

        /// <summary>Resumen de la placa seleccionada (o del lote).</summary>
        public string HostSummary => Placas.Count == 1
            ? _selected.Describe()
            : string.Format(CultureInfo.CurrentCulture, Strings.PlacaLoteFormat,
                Placas.Count, _selected.Name);

        /// <summary>Datos del muro seleccionado como chips.</summary>
        public IReadOnlyList<InfoChip> HostChips => new List<InfoChip>
        {
            new InfoChip(Strings.PlacaChipShape, _selected.Shape),
            new InfoChip(Strings.PlacaChipThickness,
                string.Format(CultureInfo.CurrentCulture, Strings.cm, Units.FeetToCm(_selected.Thickness))),
            new InfoChip(Strings.PlacaChipLength,
                string.Format(CultureInfo.CurrentCulture, Strings.cm, Units.FeetToCm(_selected.DevelopedLength))),
            new InfoChip(Strings.PlacaChipVertices, _selected.Nodes.Count.ToString()),
            new InfoChip(Strings.PlacaChipCover,
                string.Format(CultureInfo.CurrentCulture, Strings.cm, Units.FeetToCm(_selected.Cover))),
        };

        /// <summary>Mensaje de estado/validación mostrado al usuario.</summary>
        public string StatusMessage
        {
            get => _statusMessage;
            private set => Set(ref _statusMessage, value);
        }

        /// <summary>Indica si hay errores de validación (impide generar).</summary>
        public bool HasErrors
        {
            get => _hasErrors;
            private set
            {
                // Refreshes the brush and the Generate command's CanExecute, which reads
                // _hasErrors, only on a real change.
                if (!Set(ref _hasErrors, value)) return;
                OnPropertyChanged(nameof(StatusBrush));
                GenerateCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>Verde sin avisos, ámbar con solo avisos de norma, rojo con errores.</summary>
        public Brush StatusBrush => !_hasErrors
            ? (_soloAvisos
                ? new SolidColorBrush(Color.FromRgb(0xE0, 0xA2, 0x3B))
                : new SolidColorBrush(Color.FromRgb(0x4E, 0xC9, 0xB0)))
            : new SolidColorBrush(Color.FromRgb(0xD1, 0x69, 0x69));

        private static bool EsSoloNorma(string message) => SectionSketchGeometry.EsSoloNorma(message);

        // ------------------------------------------------------------------
        // Construcción de los armados por elemento de borde
        // ------------------------------------------------------------------

        private void LoadBoundaryElements(IReadOnlyList<BarTypeInfo> barTypes,
            IReadOnlyList<HookTypeInfo> hookTypes)
        {
            // Old rows are unhooked before clearing. Rows come only from the selected placa's
            // nodes, and a node whose default definition is null gets no row.
            foreach (var row in BoundaryElements) row.PropertyChanged -= OnChildPropertyChanged;
            BoundaryElements.Clear();
            var defaults = PlacaRebarDefinition.CreateDefault(_doc, _selected);
            foreach (var node in _selected.Nodes)
            {
                var definition = defaults.For(node.Index);
                if (definition == null) continue;
                var row = new BoundaryElementViewModel(node, definition, barTypes, hookTypes);
                row.PropertyChanged += OnChildPropertyChanged;
                BoundaryElements.Add(row);
            }
        }

        private void SubscribeChanges()
        {
            // Any property change in any child leads to a full refresh through
            // OnChildPropertyChanged.
            Vertical.PropertyChanged += OnChildPropertyChanged;
            Horizontal.PropertyChanged += OnChildPropertyChanged;
            Options.PropertyChanged += OnChildPropertyChanged;
            Lap.PropertyChanged += OnChildPropertyChanged;
            Anchorage.PropertyChanged += OnChildPropertyChanged;
            Preview.Section.PropertyChanged += OnChildPropertyChanged;
            Preview.Elevation.PropertyChanged += OnChildPropertyChanged;
        }

        private void OnChildPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnSelectionChanged();
        }

        // ------------------------------------------------------------------
        // Boceto de sección (destino del armado)
        // ------------------------------------------------------------------

        private bool _useSketch;

        /// <summary>
        /// True: el armado se define con el boceto de sección editable de
        /// cada placa, sembrado a partir de su geometría real.
        /// </summary>
        public bool UseSketch
        {
            get => _useSketch;
            set
            {
                if (!Set(ref _useSketch, value)) return;
                // Turning the mode on seeds a missing sketch. Turning it off keeps every stored
                // sketch for later.
                if (value && !_sketches.ContainsKey(_selected.ElementId)) ResetSelectedSketch();
                OnPropertyChanged(nameof(Sketch));
                RefrescarEscena3D();
                OnSelectionChanged();
            }
        }

        /// <summary>Muestra la configuración detallada del armado.</summary>
        private bool _showConfiguration;
        public bool ShowConfiguration
        {
            get => _showConfiguration;
            set => Set(ref _showConfiguration, value);
        }

        /// <summary>Boceto de la placa seleccionada (null si no hay ninguno).</summary>
        public SectionSketchViewModel Sketch
        {
            // Always reflects the current selection; a placa without a sketch yields null.
            get => _sketches.TryGetValue(_selected.ElementId, out var s) ? s : null;
        }

        /// <summary>Reconstruir la placa seleccionada a su armado automático.</summary>
        public RelayCommand ReseedSketchCommand { get; }

        /// <summary>Copia el boceto de la placa seleccionada a las demás del mismo stack.</summary>
        public RelayCommand CopySketchToStackCommand { get; }

        private string _copySketchStatus = string.Empty;
        public string CopySketchStatus
        {
            get => _copySketchStatus;
            private set => Set(ref _copySketchStatus, value);
        }

        /// <summary>
        /// A null target list means every placa of the selected stack.
        /// </summary>
        private void CopySketchToSelectedStack() => CopySketchToTargets(null);

        /// <summary>
        /// Construye la definición completa de la placa a partir del estado de
        /// la vista.
        /// </summary>
        public PlacaRebarDefinition BuildDefinition()
        {
            var definition = new PlacaRebarDefinition
            {
                Vertical = Vertical.Build(),
                Horizontal = Horizontal.Build(),
                HorizontalHookType = Horizontal.HookType?.HookType,
                Lap = Lap.Build(),
                Anchorage = ApplyBajadaOverride(Anchorage.Build()),
                Options = Options.Build(),
            };
            // The boundary rows built for the selected placa go into the definition.
            foreach (var row in BoundaryElements) definition.BoundaryElements.Add(row.Build());
            // In sketch mode, each placa's live sketch first gets its cover updated, then a Clone
            // is stored under its id. Placas without a sketch are simply absent from the map.
            if (UseSketch)
            {
                foreach (var placa in Placas)
                    if (_sketches.TryGetValue(placa.ElementId,
                            out var vm))
                    {
                        vm.Sketch.Cover = definition.Options.CoverOverride ?? placa.Cover;
                        definition.Sketches[placa.ElementId] = vm.Sketch.Clone();
                    }
            }
            return definition;
        }

        /// <summary>
        /// Aplica la bajada calculada por placa al fondo de la definición. Si
        /// el usuario cambió la bajada, cada placa usa la menor entre la suya
        /// y la indicada.
        /// </summary>
        private PlacaEndAnchorage ApplyBajadaOverride(PlacaEndAnchorage anchorage)
        {
            // Nothing to apply when no automatic drops were found or bottom anchorage is off.
            if (_bajadaPorPlaca == null || !anchorage.BottomEnabled) return anchorage;
            // The field counts as untouched while it stays within 0.05 cm of the automatic value.
            bool auto = Math.Abs(Anchorage.EmbedmentCm - _bajadaAutoCm) < 0.05;
            var map = new Dictionary<ElementId, double?>();
            // An untouched field keeps each placa's own drop. An edited one caps each drop at the
            // user's value; placas without support stay null. Example: own drops of 15 and 20 cm
            // with an input of 18 give 15 and 18.
            foreach (var kv in _bajadaPorPlaca)
                map[kv.Key] = kv.Value is double v
                    ? (auto ? v : Math.Min(anchorage.Embedment, v))
                    : null;
            anchorage.EmbedmentPorPlaca = map;
            return anchorage;
        }

        private string WithBajadaNote(string message)
        {
            // The note is appended only while it exists and bottom anchorage is on.
            return string.IsNullOrEmpty(_avisoBajada) || !Anchorage.BottomEnabled
                ? message
                : message + Strings.PlacaBoundarySummaryEslogan + _avisoBajada;
        }

        // ------------------------------------------------------------------
        // Vista previa y resumen
        // ------------------------------------------------------------------

        /// <summary>
        /// Recalcula la vista previa y los resúmenes a partir del estado
        /// actual de la vista.
        /// </summary>
        private void OnSelectionChanged()
        {
            // An inner refresh is ignored while one is running. The flag is released in finally,
            // so an exception cannot leave refresh disabled.
            if (_updating) return;
            _updating = true;
            try
            {
                RefreshPreviewCore();
            }
            finally
            {
                _updating = false;
            }
            // The 3D scene is rebuilt outside the guarded section.
            RefrescarEscena3D();
        }

        private void RefreshPreviewCore()
        {
            // Sketches are ensured before BuildDefinition, so every placa that can have one
            // appears in the definition.
            if (UseSketch) EnsureSketches();
            var checkedDefinition = BuildDefinition();

            if (UseSketch)
            {
                if (Placas.Any(p => !checkedDefinition.Sketches.ContainsKey(p.ElementId)))
                {
                    Fail(Strings.VigaSketchNothing);
                    return;
                }
                var messages = Placas.SelectMany(placa =>
                        SectionSketchGeometry.Validate(checkedDefinition.Sketches[placa.ElementId])
                            .Select(m => HasMultiple ? placa.Name + Strings.NameSeparator + m : m))
                    .ToList();
                messages.AddRange(checkedDefinition.Anchorage.Validate());
                // Ties without their own distribution use shared distributions: a negative key
                // needs Horizontal on, and any other key needs an enabled boundary element at that
                // node. The `!= true` test treats a missing boundary element as disabled. The
                // message is added once per tie.
                foreach (var tie in checkedDefinition.Sketches.Values.SelectMany(s => s.Ties))
                {
                    if (tie.Distribution != null) continue;
                    if (tie.ScheduleKey < 0 && !checkedDefinition.Horizontal.Enabled)
                        messages.Add(Strings.PlacaSketchHorizontalOff);
                    if (tie.ScheduleKey >= 0
                        && checkedDefinition.For(tie.ScheduleKey)?.Enabled != true)
                        messages.Add(Strings.PlacaSketchBoundaryOff + (tie.ScheduleKey + 1));
                }
                // Each distributed tie is solved against its own placa's heights and cover. A
                // failure becomes a message prefixed with the placa name.
                foreach (var placa in Placas)
                {
                    var sk = checkedDefinition.Sketches[placa.ElementId];
                    foreach (var tie in sk.Ties.Where(t => t.Distribution != null))
                    {
                        try
                        {
                            tie.Distribution.Solve(placa.BaseElevation, placa.TopElevation,
                                sk.Cover, tie.BarType?.BarModelDiameter ?? 0);
                        }
                        catch (InvalidOperationException ex)
                        {
                            messages.Add(placa.Name + Strings.NameSeparator + ex.Message);
                        }
                    }
                }
                // Sketch mode leaves the section and elevation previews and the summaries
                // untouched. It only rebuilds the live sketch and clears Checks.
                Sketch?.Rebuild();
                Checks.Clear();
                // Messages that EsSoloNorma accepts are warnings; every other message is an error
                // and blocks generation.
                var errors = messages.Where(m => !EsSoloNorma(m)).ToList();
                int aviso = messages.Count - errors.Count;
                _soloAvisos = errors.Count == 0 && aviso > 0;
                HasErrors = errors.Count > 0;
                // Raised here because the HasErrors setter only notifies when its value changes,
                // while _soloAvisos may have changed anyway.
                OnPropertyChanged(nameof(StatusBrush));
                // Status shows the first error; failing that, the warning count plus the first
                // warning; failing that, the OK text. The drop note is added to the last two.
                StatusMessage = errors.FirstOrDefault()
                    ?? WithBajadaNote(aviso > 0
                        ? string.Format(CultureInfo.CurrentCulture, Strings.PlacaSketchWarnings, aviso)
                            + messages.First(EsSoloNorma)
                        : Strings.PlacaSketchOk);
                return;
            }

            // In form mode only the first validation message is shown.
            var order = checkedDefinition.Validate();
            if (order.Count > 0)
            {
                Fail(order[0]);
                return;
            }

            try
            {
                // Only the selected placa is solved; the other placas of a batch are not solved
                // here.
                var layout = PlacaRebarSolver.Solve(_selected, checkedDefinition, PositionOfSelected);

                Preview.Section.Update(_selected, layout);
                Preview.Elevation.Update(_selected, layout);

                Vertical.Summary = checkedDefinition.Vertical.Enabled
                    ? string.Format(CultureInfo.CurrentCulture, Strings.PlacaVerticalSummary,
                        layout.DistributedVerticalCount,
                        Units.FeetToCm(checkedDefinition.Vertical.Spacing))
                    : Strings.PlacaDistributionOff;
                Horizontal.Summary = checkedDefinition.Horizontal.Enabled
                    ? string.Format(CultureInfo.CurrentCulture, Strings.PlacaHorizontalSummary,
                        layout.HorizontalElevations.Count,
                        Units.FeetToCm(checkedDefinition.Horizontal.Spacing))
                    : Strings.PlacaDistributionOff;
                Lap.Summary = FormatLap(checkedDefinition, layout);

                RefreshBoundarySummaries(layout);
                RefreshChecks(layout);
                Preview.QuantitySummary = BuildQuantitySummary(layout);

                HasErrors = false;
                // Failing checks are warnings and do not block generation. One warning gets its
                // own text, several get count plus text, and none gives the bar counts.
                int advertencias = layout.Checks.Count(c => !c.Passes);
                string s8 = advertencias == 1 ? Strings.PlacaCheckWarning
                    : advertencias > 1 ? advertencias + Strings.PlacaChecksWarnings
                    : string.Format(CultureInfo.CurrentCulture,
                        Strings.PlacaArmadoResumen, layout.DistributedVerticalCount,
                        layout.HorizontalElevations.Count, layout.BoundaryElements.Count);
                StatusMessage = WithBajadaNote(s8);
            }
            catch (InvalidOperationException ex)
            {
                Fail(ex.Message);
            }
        }

        private void RefreshBoundarySummaries(PlacaLayout layout)
        {
            for (int i = 0; i < BoundaryElements.Count; i++)
            {
                var row = BoundaryElements[i];
                // Rows are matched to the layout by node index. A row with no boundary element in
                // the layout shows the distribution as off.
                var boundary = layout.BoundaryElements.FirstOrDefault(b => b.NodeIndex == row.NodeIndex);
                row.Summary = boundary == null ? Strings.PlacaDistributionOff :
                    string.Format(CultureInfo.CurrentCulture, Strings.PlacaBoundarySummary,
                        boundary.BarPositions.Count,
                        boundary.TieLoops.Count,
                        boundary.CrossTies.Count,
                        boundary.TieElevations.Count,
                        boundary.DescribeSchedule(),
                        Units.FeetToCm(boundary.SupportedBarSpacing),
                        boundary.TieLoops.Count == 1 ? Strings.PlacaShapeSingle : Strings.PlacaShapePlural,
                        boundary.CrossTies.Count == 1 ? Strings.PlacaHorizSingle : Strings.PlacaHorizPlural);
            }
        }

        private void RefreshChecks(PlacaLayout layout)
        {
            Checks.Clear();
            foreach (var check in layout.Checks) Checks.Add(new CodeCheckRow(check));
        }

        private string FormatLap(PlacaRebarDefinition effective, PlacaLayout layout)
        {
            if (!effective.Lap.Enabled) return Strings.PlacaLapDisabled;
            // A placa at the top of its stack shows the no-lap text instead of lengths.
            if (layout.Position.IsTop) return Strings.PlacaLapNoFirst;

            var parts = new List<string>();
            if (effective.Vertical.Enabled && layout.DistributedLap > 0)
                parts.Add(string.Format(CultureInfo.CurrentCulture, Strings.PlacaLapVertical,
                    Units.FeetToCm(layout.DistributedLap)));
            // Casting to nullable with DefaultIfEmpty makes Max return null, and so 0, when there
            // are no boundary elements.
            double boundaryLap = layout.BoundaryElements
                .Select(b => (double?)b.LapLength)
                .DefaultIfEmpty()
                .Max() ?? 0;
            if (boundaryLap > 0)
                parts.Add(string.Format(CultureInfo.CurrentCulture, Strings.PlacaLapBoundary,
                    Units.FeetToCm(boundaryLap)));

            return parts.Count == 0
                ? Strings.PlacaLapNone
                : Strings.PlacaLapTraslapos + string.Join(Strings.PlacaBoundarySummaryEslogan, parts);
        }

        private void Fail(string message)
        {
            // Clears every preview and summary and sets HasErrors, which disables Generate.
            Preview.Section.Update(null, null);
            Preview.Elevation.Update(null, null);
            Preview.QuantitySummary = string.Empty;
            Checks.Clear();
            Vertical.Summary = string.Empty;
            Horizontal.Summary = string.Empty;
            HasErrors = true;
            StatusMessage = message;
        }

        /// <summary>
        /// Longitudes de acero (m) de barras verticales, horizontales y
        /// estribos de borde de una placa, y total del lote.
        /// </summary>
        private string BuildQuantitySummary(PlacaLayout layout)
        {
            // Every vertical bar spans BarTop − BarBottom. Horizontal loops and boundary tie loops
            // contribute perimeter × number of elevations. Lengths are converted feet → cm → m.
            // Example: 20 bars over 10 ft give 200 ft, which is 6096 cm, shown as 60.96 m.
            double span = layout.BarTop - layout.BarBottom;
            double mainLength = (layout.DistributedVerticalCount + layout.BoundaryBarCount) * span;
            double horizontalLength = LoopLength(layout.OffsetLoopHorizontal) * layout.HorizontalElevations.Count;
            double boundaryLength = layout.BoundaryElements.Sum(b =>
                b.TieLoops.Sum(loop => LoopLength(loop.Corners)) * b.TieElevations.Count);
            double stirrupLength = mainLength + horizontalLength + boundaryLength;

            string result = string.Format(CultureInfo.CurrentCulture, Strings.PlacaQtyStirrups,
                Units.FeetToCm(mainLength) / 100.0,
                Units.FeetToCm(horizontalLength) / 100.0,
                Units.FeetToCm(boundaryLength) / 100.0,
                Units.FeetToCm(stirrupLength) / 100.0);
            // The batch total is the selected placa's total multiplied by the number of placas.
            if (Placas.Count > 1)
                result += string.Format(CultureInfo.CurrentCulture, Strings.PlacaQtyBatch,
                    Placas.Count, Units.FeetToCm(stirrupLength) * Placas.Count / 100.0);
            return result;
        }

        private static double LoopLength(IReadOnlyList<XYZ> loop)
        {
            double total = 0;
            // The wrap-around index adds the closing edge. A unit square measures 4, an empty loop
            // 0 and a single point 0.
            for (int i = 0; i < loop.Count; i++) total += loop[i].DistanceTo(loop[(i + 1) % loop.Count]);
            return total;
        }

        /// <summary>Boceto de una placa del grupo (null si aún no tiene).</summary>
        public SectionSketchViewModel SketchFor(PlacaGeometry placa)
            => _sketches.TryGetValue(placa.ElementId, out var sk) ? sk : null;

        /// <summary>Nivel de Revit de la placa y su cota de base en metros.</summary>
        public string LevelLabel(PlacaGeometry placa)
        {
            var e = _doc.GetElement(placa.ElementId);
            // Uses the element's LevelId; the elevation is formatted in the current culture.
            var lvl = e == null ? (Element)null : _doc.GetElement(e.LevelId) as Level;
            return (lvl?.Name ?? Strings.NoLevel) + Strings.LevelElevationPrefix + (placa.BaseElevation * PieM).ToString("0.0")
                + Strings.MetersSuffix;
        }

        /// <summary>Tramos de la distribución en altura de un estribo o grapa del boceto en la placa indicada.</summary>
        public IReadOnlyList<StirrupRun> TieRuns(PlacaGeometry placa, SketchTie tie)
        {
            var sketch = SketchFor(placa)?.Sketch;
            // A tie with its own distribution is solved directly, with the sketch cover when a
            // sketch exists, otherwise the placa cover.
            if (tie.Distribution != null)
                return tie.Distribution.Solve(placa.BaseElevation, placa.TopElevation,
                    sketch?.Cover ?? placa.Cover, tie.BarType?.BarModelDiameter ?? 0);
            // Other ties need a full layout for this placa, solved from the current definition.
            var def = BuildDefinition();
            var position = _positions.TryGetValue(placa.ElementId, out var p)
                ? p : PlacaStackPosition.Single;
            var layout = PlacaRebarSolver.Solve(placa, def, position);
            if (tie.ScheduleKey >= 0)
                return layout.BoundaryElements.FirstOrDefault(b => b.NodeIndex == tie.ScheduleKey)
                    ?.TieRuns ?? Array.Empty<StirrupRun>();
            // A horizontal tie becomes one run: the first horizontal elevation, the elevation
            // count and the horizontal spacing.
            if (layout.HorizontalElevations.Count == 0) return Array.Empty<StirrupRun>();
            return new[] { new StirrupRun
            {
                StartElevation = layout.HorizontalElevations[0],
                Count = layout.HorizontalElevations.Count,
                Spacing = def.Horizontal.Spacing,
            } };
        }

        // ------------------------------------------------------------------
        // Diagrama 3D en vivo
        // ------------------------------------------------------------------

        private bool _ver3D;

        /// <summary>Muestra la vista 3D en vivo.</summary>
        public bool Ver3D
        {
            get => _ver3D;
            // Turning the view on builds the scene immediately.
            set { if (Set(ref _ver3D, value)) RefrescarEscena3D(); }
        }

        private Visor3DEscena _escena3D;

        /// <summary>Escena 3D de las placas del stack seleccionado.</summary>
        public Visor3DEscena Escena3D
        {
            get => _escena3D;
            private set => Set(ref _escena3D, value);
        }

        private string _estado3D = string.Empty;

        /// <summary>Estado o motivo de la vista 3D.</summary>
        public string Estado3D
        {
            get => _estado3D;
            private set => Set(ref _estado3D, value);
        }

        /// <summary>Reconstruye la vista 3D si está activa.</summary>
        public void RefrescarEscena3D()
        {
            // No work is done while the 3D view is off. Any exception leaves an empty scene and
            // shows its message.
            if (!_ver3D) return;
            try
            {
                Escena3D = BuildEscena3D(out string i);
                Estado3D = i;
            }
            catch (Exception ex)
            {
                Escena3D = new Visor3DEscena();
                Estado3D = Strings.PlacaDirecta3dError + ex.Message;
            }
        }

        private Visor3DEscena BuildEscena3D(out string motivo)
        {
            var escena = new Visor3DEscena();
            var errores = new List<string>();
            // Draws the whole stack of the selected placa, or the placa alone when it is in no
            // stack.
            var objetivo = Stacks.FirstOrDefault(s => s.IndexOf(_selected) >= 0)
                ?.Placas ?? new[] { _selected };
            foreach (var placa in objetivo)
            {
                var vm = SketchFor(placa);
                // Only placas with a sketch are drawn, so with no sketches at all the scene stays
                // empty.
                if (vm == null) continue;
                var boceto = vm.Sketch;
                double z1 = placa.BaseElevation * PieM, z2 = placa.TopElevation * PieM;
                bool esta = placa.ElementId == _selected.ElementId;

                // Concrete prism extruded from the sketch outline between base and top; the
                // selected placa is drawn more opaque.
                escena.Prismas.Add(new Visor3DPrisma
                {
                    Contorno = boceto.Outline.Select(p => new System.Windows.Point(
                        p.U * PieM, p.V * PieM)).ToList(),
                    ZMin = z1, ZMax = z2,
                    Color = ColorConcretoPlaca,
                    Opacidad = esta ? 0.20 : 0.10,
                    Capa = Visor3DCapa.Concreto,
                });
                foreach (var b in boceto.Bars)
                {
                    // A bar without a type uses a fixed default diameter. The radius never drops
                    // below 0.005 m.
                    double d = b.BarType?.BarModelDiameter ?? 0.0525;
                    escena.Tubos.Add(new Visor3DTubo
                    {
                        Puntos = new[]
                        {
                            new System.Windows.Media.Media3D.Point3D(
                                b.HorizontalPosition * PieM, b.VerticalPosition * PieM, z1),
                            new System.Windows.Media.Media3D.Point3D(
                                b.HorizontalPosition * PieM, b.VerticalPosition * PieM, z2),
                        },
                        Radio = Math.Max(0.005, d * PieM / 2),
                        Color = b.Role == SketchBarRole.Boundary
                            ? ColorBarraEsquina : ColorBarraCara,
                        Capa = Visor3DCapa.Barras,
                    });
                }
                foreach (var tie in boceto.Ties)
                {
                    // Resolves the tie's node ids to bars and drops ids that don't resolve. A tie
                    // is drawn only when at least two bars remain.
                    var puntos = tie.NodeIds.Select(boceto.FindBar)
                        .Where(b => b != null).Select(b => b).ToList();
                    if (puntos.Count >= 2)
                    {
                        IReadOnlyList<StirrupRun> recorrido;
                        // A tie whose runs cannot be computed is recorded as an error and skipped.
                        try { recorrido = TieRuns(placa, tie); }
                        catch (Exception ex)
                        {
                            errores.Add((string.IsNullOrEmpty(tie.Label)
                                ? Strings.TiePrefix + tie.Id : tie.Label) + Strings.NameSeparator + ex.Message);
                            continue;
                        }
                        double r = Math.Max(0.004,
                            (tie.BarType?.BarModelDiameter ?? 0.0313) * PieM / 2);
                        bool cerrado = tie.Kind == SketchTieKind.Closed;
                        var color = cerrado ? ColorEstribo : ColorGrapa;
                        // Each run draws at least one ring even when Count is 0, and at most 2000.
                        // Ring height is start + i × spacing, so a start of 1 ft with 0.5 ft
                        // spacing puts ring 2 at 2 ft, which is 0.6096 m.
                        foreach (var tramo in recorrido)
                            for (int i = 0; i < Math.Max(1, tramo.Count) && i < 2000; i++)
                            {
                                double z = (tramo.StartElevation + i * tramo.Spacing) * PieM;
                                escena.Tubos.Add(new Visor3DTubo
                                {
                                    Puntos = puntos.Select(b => new System.Windows.Media.Media3D.Point3D(
                                        b.HorizontalPosition * PieM, b.VerticalPosition * PieM, z)).ToList(),
                                    Cerrado = cerrado && puntos.Count > 2,
                                    Radio = r,
                                    Color = color,
                                    Capa = Visor3DCapa.Estribos,
                                });
                            }
                    }
                }
            }
            // An empty scene puts the no-sketch reason first.
            if (escena.Vacia) errores.Insert(0, Strings.PlacaDirecta3dNoBocetos);
            // Reasons are deduplicated and at most three are shown.
            motivo = string.Join(Strings.PlacaBoundarySummaryEslogan, errores.Distinct().Take(3));
            return escena;
        }

        /// <summary>
        /// Layer colours: concrete, corner bars (BoundaryCorner role), other bars, closed ties, and
        /// the remaining tie kinds.
        /// </summary>
        private static readonly Color ColorConcretoPlaca = Color.FromRgb(0x9A, 0xA3, 0xAE);
        private static readonly Color ColorBarraEsquina = Color.FromRgb(0xF2, 0xA0, 0x2B);
        private static readonly Color ColorBarraCara = Color.FromRgb(0x8F, 0xCF, 0xF0);
        private static readonly Color ColorEstribo = Color.FromRgb(0x3C, 0xC8, 0xB0);
        private static readonly Color ColorGrapa = Color.FromRgb(0xD8, 0x84, 0xD8);

        private void Confirm()
        {
            // True tells the owner to close and generate; Cancel sends false.
            CloseRequested?.Invoke(true);
        }

        private bool CanConfirm()
        {
            // Generation is allowed exactly while the last refresh found no blocking error.
            return !_hasErrors;
        }

        private void Cancel()
        {
            CloseRequested?.Invoke(false);
        }
    }
}
