/*
 * Places wall reinforcement in Revit for a set of plate geometries inside one transaction, so a
 * failure on any plate rolls back every plate. Generate validates the input, groups the plates
 * into vertical stacks, and hands each plate with its stack position to ProcessOne. ProcessOne
 * either follows the plate's section sketch or builds vertical, horizontal and boundary bars from
 * a solved layout. Each created bar goes through ApplyView, and its id and counts are added to the
 * shared PlacaRebarResult. Boundary ties with several spacing runs are arrayed, laid out by a
 * spacing formula, or copied piece by piece in CreateTieRuns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Geometry;

namespace MelteLor
{
    /// <summary>
    /// Genera las armaduras de las placas en Revit: verticales, horizontales,
    /// elementos de borde y, si la placa tiene croquis de sección, las barras y
    /// estribantes dibujadas en él.
    /// </summary>
    public sealed class PlacaRebarService
    {
        /// <summary>
        /// Distance threshold used to reject zero-length bars, zero-length edges and near-zero
        /// spacings, and to recognise horizontal segments.
        /// </summary>
        private const double Tolerance = 1e-6;

        private readonly Document _doc;

        /// <summary>
        /// The document is required and is used for every element lookup, transaction and
        /// regeneration, so a null argument is rejected at once.
        /// </summary>
        public PlacaRebarService(Document document)
        {
            _doc = document ?? throw new ArgumentNullException(nameof(document));
        }

        /// <param name="presentationView">
        ///   Vista usada únicamente para <c>SetUnobscuredInView</c> (visibilidad).
        ///   No afecta a la posición: la geometría vive en las placas.
        /// </param>
        public PlacaRebarResult Generate(
            IReadOnlyList<PlacaGeometry> placas,
            PlacaRebarDefinition definition,
            View3D presentationView = null)
        {
            if (placas == null)
                throw new ArgumentNullException(nameof(placas));
            if (definition == null)
                throw new ArgumentNullException(nameof(definition));

            // Si la placa está en «sketch», su armado lo da el croquis: mezclar
            // los dos tipos en la misma actualización acabaría armándola dos
            // veces.
            if (definition.Sketches.Count > 0 && placas.Any(g => !definition.Sketches.ContainsKey(g.ElementId)))
                throw new InvalidOperationException(Resources.Messages.PlaquetasRebar_SketchesNecesitanTodas);

            // Validation failures are joined into one message, one per line, and abort the call
            // before the transaction starts.
            IReadOnlyList<string> messages = definition.Validate();
            if (messages.Count > 0)
                throw new InvalidOperationException(string.Join(Environment.NewLine, messages));

            PlacaRebarResult result = new PlacaRebarResult();

            // Stacks and the position map are built from all the plates together, so a plate's
            // position (bottom, top, single) depends on the other plates passed in the same call.
            IReadOnlyList<PlacaStack> stacks = PlacaStackAnalyzer.BuildStacks(placas);

            var positions = PlacaStackAnalyzer.BuildPositionMap(stacks);

            // Stack issues are only reported as warnings when laps are enabled. They never stop
            // generation.
            if (definition.Lap.Enabled)
            {
                foreach (PlacaStackReport report in PlacaStackAnalyzer.Analyze(stacks))
                    foreach (var issue in report.Issues)
                        result.Warnings.Add(issue.Message);
            }

            result.Stacks.AddRange(stacks);

            // A single transaction covers every plate. Exceptions thrown from ProcessOne for a
            // grouped, locked or badly sketched plate undo the bars already created for earlier
            // plates.
            using (var transaction = new Transaction(_doc, Resources.Messages.PlaquetasRebar_TransactionName))
            {
                transaction.Start();
                try
                {
                    foreach (var geometry in placas)
                    {
                        // A plate missing from the position map is treated as a standalone plate,
                        // with no stack above or below it.
                        PlacaStackPosition position = positions.TryGetValue(geometry.ElementId, out PlacaStackPosition p)
                            ? p
                            : PlacaStackPosition.Single;

                        ProcessOne(geometry, definition, position, presentationView, result);
                    }

                    // A commit that returns any status other than Committed is turned into an
                    // exception, which the catch below turns into a rollback if the transaction is
                    // still open.
                    var status = transaction.Commit();
                    if (status != TransactionStatus.Committed)
                        throw new InvalidOperationException(Resources.Messages.PlaquetasRebar_Transaccion_ValidadaNoSeGuardo);
                }
                catch
                {
                    // Rollback is only attempted on a transaction that started and has not ended,
                    // since the failed-commit path may already have closed it. The original
                    // exception is rethrown either way.
                    if (transaction.HasStarted() && !transaction.HasEnded())
                        transaction.RollBack();
                    throw;
                }
            }

            return result;
        }

        /// <summary>
        /// Processes one plate and counts it in PlacasProcessed only when bars were attempted.
        /// Missing or invalid hosts only add a warning, while grouped or checked-out hosts throw
        /// and abort the whole call.
        /// </summary>
        private void ProcessOne(
            PlacaGeometry placa,
            PlacaRebarDefinition definition,
            PlacaStackPosition position,
            View3D view,
            PlacaRebarResult result)
        {
            Element host = _doc.GetElement(placa.ElementId);
            if (host == null)
            {
                result.Warnings.Add(Resources.Messages.PlaquetasRebar_Placa + placa.Name + Resources.Messages.PlaquetasRebar_Placa_NoEncontrada);
                return;
            }

            if (host.GroupId != ElementId.InvalidElementId)
                throw new InvalidOperationException(Resources.Messages.PlaquetasRebar_Placa_DentroDeGrupo);

            // In a workshared model, a plate owned by another user cannot be modified, so the run
            // stops instead of leaving that plate half reinforced.
            if (_doc.IsWorkshared
                && WorksharingUtils.GetCheckoutStatus(_doc, host.Id) == CheckoutStatus.OwnedByOtherUser)
            {
                throw new InvalidOperationException(Resources.Messages.PlaquetasRebar_Placa_OtroUsuario);
            }

            RebarHostData hostData = RebarHostData.GetRebarHostData(host);
            if (hostData == null || !hostData.IsValidHost())
            {
                result.Warnings.Add(Resources.Messages.PlaquetasRebar_Placa + placa.Name + Resources.Messages.PlaquetasRebar_Placa_NoEsHostValido);
                return;
            }

            // Sketch path: the section sketch replaces math solving and
            // outline tracking with a direct mapping onto the plate.
            if (definition.Sketches.TryGetValue(placa.ElementId, out SectionSketch sketch))
            {
                // A solved layout is only needed when some tie has no distribution of its own,
                // because those ties take their elevations from the layout. When every tie has a
                // distribution, layout is null and ProcessWithSketch never reads it.
                PlacaLayout fallback = sketch.Ties.Any(t => t.Distribution == null)
                    ? PlacaRebarSolver.Solve(placa, definition, position)
                    : null;
                ProcessWithSketch(placa, definition, fallback, position, host, sketch, view, result);
                result.PlacasProcessed++;
                return;
            }

            // Without a sketch, the solver decides positions and elevations. Its checks are copied
            // into the result before any bar is created.
            PlacaLayout layout = PlacaRebarSolver.Solve(placa, definition, position);
            result.Checks.AddRange(layout.Checks);

            // Vertical bars skip positions owned by boundary elements, which CreateBoundaryBars
            // then places, so the order here does not create duplicates.
            CreateVerticalBars(placa, definition, layout, host, view, result);
            CreateHorizontalBars(placa, definition, layout, host, view, result);
            CreateBoundaryBars(placa, definition, layout, host, view, result);

            result.PlacasProcessed++;
        }

        /// <summary>
        /// Builds the bars and ties drawn in the section sketch. Each tie is generated alone, from
        /// a clone of the sketch, through SectionSketchRebarService. Any tie that cannot be laid
        /// out as requested throws, which rolls back the whole call.
        /// </summary>
        private void ProcessWithSketch(
            PlacaGeometry placa,
            PlacaRebarDefinition definition,
            PlacaLayout layout,
            PlacaStackPosition position,
            Element host,
            SectionSketch sketch,
            View3D view,
            PlacaRebarResult result)
        {
            IReadOnlyList<string> problems = SectionSketchGeometry.ValidateBlocking(sketch);
            if (problems.Count > 0)
                throw new InvalidOperationException(string.Join(Environment.NewLine, problems));

            // The section frame sits at the plate's local origin at elevation zero and uses the
            // plate's local X and Y, so sketch coordinates map straight onto the plate.
            var frame = new SectionFrame(placa.PointAt(XYZ.Zero, 0), placa.LocalSystem.BasisX, placa.LocalSystem.BasisY);
            var service = new SectionSketchRebarService(_doc);

            // An explicit cover override wins over the plate's own cover for the sketch path.
            double cover = definition.Options.CoverOverride ?? placa.Cover;
            // Cover is only taken off at the true bottom or top of a stack. For example, with a
            // base at 0 and a cover of 0.1, a bottom plate starts its bars at 0.1, while a plate
            // resting on another starts at 0.
            double z0 = (definition.Options.UseDetectedBoundaries ? placa.ClearBottom : placa.BaseElevation) + (position.IsBottom ? cover : 0.0);
            double z1 = (definition.Options.UseDetectedBoundaries ? placa.ClearTop : placa.TopElevation) - (position.IsTop ? cover : 0.0);

            foreach (var bar in sketch.Bars)
            {
                // Bars of a plate that is not the top of its stack run past its top by the lap
                // length of their bar type, into the plate above. For example, a top at 3.0 with a
                // lap of 0.5 gives 3.5.
                double top = position.IsTop ? z1 : placa.TopElevation + definition.Lap.LengthFor(bar.BarType);
                Rebar rebar = CreateVertical(
                    placa, bar.BarType, new XYZ(bar.HorizontalPosition, bar.VerticalPosition, 0.0),
                    z0, top, host,
                    definition.Anchorage.ParaPlaca(placa.ElementId), position);
                // In the sketch path, a bar that cannot be created aborts the run instead of
                // becoming a warning, because the drawn sketch is meant to be built exactly.
                if (rebar == null)
                    throw new InvalidOperationException(Resources.Messages.PlaquetasRebar_Sketch_Barra_NoGenerada + bar.Id);

                ApplyView(rebar, definition.Options, view);
                result.CreatedRebarIds.Add(rebar.Id);
                // Sketch bars are counted as boundary or vertical by their role, matching the
                // counters of the non-sketch path.
                if (bar.Role == SketchBarRole.Boundary)
                    result.BoundaryBars++;
                else
                    result.VerticalBars++;
            }

            foreach (var tie in sketch.Ties)
            {
                // Working on a clone keeps the sketch being enumerated untouched. Keeping only the
                // current tie means service.Generate builds that tie and nothing else.
                SectionSketch local = sketch.Clone();
                local.Ties.RemoveAll(t => t.Id != tie.Id);

                // Longitudinal bars were already created above from sketch.Bars, so the service is
                // told to create ties only.
                var options = new SectionSketchOptions
                {
                    CreateLongitudinal = false,
                    UnobscuredInView = definition.Options.UnobscuredInView,
                    PartitionName = definition.Options.PartitionName ?? string.Empty
                };

                IReadOnlyList<StirrupRun> runs;
                if (tie.Distribution != null)
                {
                    // Esta estribante sigue su propia pista (la distribución),
                    // y no la del nudo de donde arranca: varias estribantes
                    // pueden nacer del mismo sitio y cada una seguir la suya.
                    IReadOnlyList<StirrupRun> ownRuns = tie.Distribution.Solve(
                        placa.BaseElevation,
                        placa.TopElevation,
                        sketch.Cover,
                        tie.BarType?.BarModelDiameter ?? 0.0);

                    CustomSpacingFormula.Layout custom = CustomSpacingFormula.Build(ownRuns);

                    // The service places a single tie at the first elevation of the tie's own
                    // runs. The ApplyTieLayout callback then spreads it, so that one tie set is
                    // produced per tie.
                    runs = new[] { new StirrupRun { StartElevation = ownRuns[0].StartElevation, Count = 1 } };
                    options.ApplyTieLayout = r =>
                    {
                        var pieces = new List<Rebar> { r };
                        // The spacing formula is only used when it could be built and custom
                        // spacing is available. Otherwise, several runs become copies, and a
                        // single run becomes a plain array or a single piece.
                        if (custom != null && StirrupLayoutTools.HayCustomSpacing)
                        {
                            using (var accessor = r.GetShapeDrivenAccessor())
                                RevitExtensions.ThrowCustomSpacingUnsupported(accessor, custom.Formula, custom.ArrayLength, true, true, true);
                        }
                        else if (ownRuns.Count > 1)
                        {
                            List<Rebar> copies = StirrupLayoutTools.CreateStirrupRebars(
                                _doc, r, ownRuns, options.CreateTieAt);
                            options.TieLayoutCopies.AddRange(copies);
                            pieces.AddRange(copies);
                        }
                        else
                        {
                            using (var accessor = r.GetShapeDrivenAccessor())
                            {
                                // An array is only set when there are at least two ties and a real
                                // spacing. For example, a count of 1 or a spacing below Tolerance
                                // leaves one piece.
                                if (ownRuns[0].Count > 1 && ownRuns[0].Spacing > PlacaRebarService.Tolerance)
                                    accessor.SetLayoutAsNumberWithSpacing(ownRuns[0].Count, ownRuns[0].Spacing, true, true, true);
                                else
                                    accessor.SetLayoutAsSingle();
                            }
                        }

                        // The document is regenerated before NumberOfBarPositions is read, so the
                        // counts reflect the layout just applied.
                        _doc.Regenerate();
                        // The expected total is the sum over the normalized runs. For example,
                        // runs of 5 and 3 expect 8 positions across the original and its copies,
                        // and any other total throws.
                        int expected = StirrupLayoutTools.NormalizeRuns(ownRuns).Sum(run => run.Count);
                        int produced = pieces.Sum(p => p.NumberOfBarPositions);
                        if (produced != expected)
                            throw new InvalidOperationException(
                                Resources.Messages.PlaquetasRebar_Sketch_EstribanteNoSeRepartantes
                                + tie.Id + Resources.Messages.PlaquetasRebar_Sketch_EstribanteEsperadas
                                + expected + Resources.Messages.PlaquetasRebar_Sketch_EstribanteSalieron
                                + produced + Resources.Messages.PlaquetasRebar_Sketch_CrearPiezaRepetida);
                    };
                }
                else if (tie.ScheduleKey >= 0)
                {
                    // ScheduleKey is matched against the zero-based node index of the layout's
                    // boundary elements. The message shows it plus one.
                    var boundary = layout.BoundaryElements.FirstOrDefault(b => b.NodeIndex == tie.ScheduleKey);
                    if (boundary == null)
                        throw new InvalidOperationException(Resources.Messages.PlaquetasRebar_Sketch_EstribanteSinNudo + (tie.ScheduleKey + 1));
                    if (boundary.TieRuns.Count == 0)
                        throw new InvalidOperationException(Resources.Messages.PlaquetasRebar_Sketch_EstribanteSinElevaciones);

                    // As with distributed ties, one tie is placed at the first boundary run and
                    // CreateTieRuns arrays or copies it. The copies are collected in
                    // TieLayoutCopies.
                    runs = new[] { new StirrupRun { StartElevation = boundary.TieRuns[0].StartElevation, Count = 1 } };
                    options.ApplyTieLayout = r => options.TieLayoutCopies.AddRange(CreateTieRuns(r, boundary, tie.Label, result, options.CreateTieAt));
                }
                else
                {
                    if (layout.HorizontalElevations.Count == 0)
                        throw new InvalidOperationException(Resources.Messages.PlaquetasRebar_Sketch_SinElevacionesDistribucion);

                    // Ties with neither a distribution nor a schedule key follow the horizontal
                    // elevations: they start at the first one, use as many as the layout has, and
                    // take the horizontal spacing.
                    runs = new[] { new StirrupRun { StartElevation = layout.HorizontalElevations[0], Count = layout.HorizontalElevations.Count, Spacing = definition.Horizontal.Spacing } };
                }

                SectionSketchResult sketchResult = service.Generate(
                    host, local, frame, z0, z1, runs, options, view);

                // A distributed tie must come back as exactly one set with no warnings. Anything
                // else is treated as a failed tie, not a partial success.
                if (tie.Distribution != null && (sketchResult.TieSets != 1 || sketchResult.Warnings.Count > 0))
                {
                    throw new InvalidOperationException(
                        Resources.Messages.PlaquetasRebar_Sketch_EstribanteNoHayUna + tie.Id + Resources.Messages.PlaquetasRebar_Sketch_EstribanteResultado
                        + string.Join(Environment.NewLine, sketchResult.Warnings));
                }

                result.CreatedRebarIds.AddRange(sketchResult.CreatedRebarIds);
                result.Warnings.AddRange(sketchResult.Warnings);

                // Open ties count as cross ties. Closed ties with a schedule key count as boundary
                // ties, and the rest count as horizontal ties.
                if (tie.Kind == SketchTieKind.Open)
                {
                    result.CrossTieSets += sketchResult.TieSets;
                    result.CrossTiePieces += sketchResult.TiePieces;
                }
                else if (tie.ScheduleKey >= 0)
                {
                    result.BoundaryTieSets += sketchResult.TieSets;
                    result.BoundaryTiePieces += sketchResult.TiePieces;
                }
                else
                {
                    result.HorizontalSets += sketchResult.TieSets;
                    result.HorizontalPieces += sketchResult.TiePieces;
                }
            }
        }

        #region Verticales

        /// <summary>
        /// Creates one standalone bar per vertical position that is not owned by a boundary
        /// element. A bar that cannot be created adds a warning and the loop moves on.
        /// </summary>
        private void CreateVerticalBars(
            PlacaGeometry placa,
            PlacaRebarDefinition definition,
            PlacaLayout layout,
            Element host,
            View3D view,
            PlacaRebarResult result)
        {
            if (!definition.Vertical.Enabled || definition.Vertical.BarType == null)
                return;

            foreach (VerticalBarPlacement bar in layout.VerticalBars)
            {
                // Las de borde las genera el bloque de borde, ya desplazadas a
                // su nodo; aquí quedarían encima, en el origen de la placa.
                if (bar.InBoundaryElement)
                    continue;

                Rebar rebar = CreateVertical(
                    placa,
                    definition.Vertical.BarType,
                    bar.Position,
                    layout.BarBottom,
                    layout.BarTop,
                    host,
                    definition.Anchorage.ParaPlaca(placa.ElementId),
                    layout.Position);

                if (rebar == null)
                {
                    result.Warnings.Add(
                        Resources.Messages.PlaquetasRebar_Barra_NoGenerada + placa.Name + Resources.Messages.PlaquetasRebar_Barra_SinLine);
                    continue;
                }

                ApplyView(rebar, definition.Options, view);
                result.CreatedRebarIds.Add(rebar.Id);
                result.VerticalBars++;
            }
        }

        /// <summary>
        /// Una vertical sobre su eje, siguiendo el camino del anclaje y sin
        /// ganchos.
        /// </summary>
        private Rebar CreateVertical(
            PlacaGeometry placa,
            RebarBarType barType,
            XYZ position,
            double bottom,
            double top,
            Element host,
            PlacaEndAnchorage anchorage,
            PlacaStackPosition stackPosition)
        {
            IReadOnlyList<XYZ> path = anchorage.Path(
                position, bottom, top, stackPosition,
                placa.Outline, placa.Cover);
            IReadOnlyList<XYZ> local = path
                .Select(p => placa.PointAt(new XYZ(p.X, p.Y, 0.0), p.Z))
                .ToList();

            // Only the two ends are compared, so a path that folds back onto its start is rejected
            // as having no length.
            XYZ start = local[0];
            XYZ end = local[local.Count - 1];
            if (start.DistanceTo(end) < Tolerance)
                return null;

            IList<Curve> curves = new List<Curve>();
            // Consecutive path points become chained straight segments: a path of n points gives n
            // - 1 lines.
            for (int i = 1; i < local.Count; i++)
                curves.Add(Line.CreateBound(local[i - 1], local[i]));

            XYZ hookNormal = placa.LocalSystem.BasisX;
            // A path with more than two points has a horizontal leg. First throws if no segment
            // has a Z change below Tolerance.
            if (path.Count > 2)
            {
                // Con pata la barra se hace en U: el ganchete cae sobre el eje
                // del agarre y lo pisa, así que se apunta perpendicular a él.
                Curve grip = curves.First(c => Math.Abs((c.GetEndPoint(1) - c.GetEndPoint(0)).Z) < Tolerance);
                // The cross product of the grip direction with Z is horizontal and perpendicular
                // to it. For example, a grip along +X gives (0, -1, 0).
                hookNormal = (grip.GetEndPoint(1) - grip.GetEndPoint(0))
                    .CrossProduct(XYZ.BasisZ).Normalize();
            }

            using (BarTerminationsData termination = new BarTerminationsData(_doc))
            {
                termination.HookTypeIdAtStart = ElementId.InvalidElementId;
                termination.HookTypeIdAtEnd = ElementId.InvalidElementId;

                Rebar rebar = RebarFactory.CreateRebar(
                    _doc, RebarStyle.Standard, barType, host, hookNormal, curves, termination,
                    true, true);

                // No varía entre las verticales de su mismo tipo: una sola
                // pieza estándar las explica todas.
                if (rebar != null && rebar.IsRebarShapeDriven())
                    rebar.GetShapeDrivenAccessor().SetLayoutAsSingle();

                return rebar;
            }
        }

        #endregion

        #region Horizontales

        /// <summary>
        /// Creates one tie loop at the first horizontal elevation and arrays it over all elevations
        /// with the horizontal spacing, so the whole run is a single set.
        /// </summary>
        private void CreateHorizontalBars(
            PlacaGeometry placa,
            PlacaRebarDefinition definition,
            PlacaLayout layout,
            Element host,
            View3D view,
            PlacaRebarResult result)
        {
            if (!definition.Horizontal.Enabled || definition.Horizontal.BarType == null)
                return;

            // A set needs at least one elevation and a closed loop of three or more points.
            // Anything less is skipped without a warning.
            if (layout.HorizontalElevations.Count == 0 || layout.OffsetLoopHorizontal.Count < 3)
                return;

            double elevation = layout.HorizontalElevations[0];
            IList<Curve> curves = ToPlacaCurves(placa, layout.OffsetLoopHorizontal, elevation);

            if (curves == null)
            {
                result.Warnings.Add(Resources.Messages.PlaquetasRebar_Horizontal_NoSePuedeCrear + placa.Name + Resources.Messages.PlaquetasRebar_Horizontal_SinContorno);
                return;
            }

            Rebar rebar;
            using (BarTerminationsData termination = new BarTerminationsData(_doc))
            {
                // A hook whose style is not StirrupTie is dropped with a warning, and the loop is
                // created without hooks.
                ElementId hook = ResolveHook(definition.HorizontalHookType, RebarStyle.StirrupTie,
                    Resources.Messages.PlaquetasRebar_HookHorizontal + placa.Name, result);

                termination.HookTypeIdAtStart = hook;
                termination.HookTypeIdAtEnd = hook;

                // Both ends use the same orientation, computed from the loop curves about the
                // vertical axis.
                RebarHookOrientation orientation = HookGeometry.Inward(curves, XYZ.BasisZ);
                termination.TerminationOrientationAtStart = orientation;
                termination.TerminationOrientationAtEnd = orientation;

                rebar = RebarFactory.CreateRebar(
                    _doc, RebarStyle.StirrupTie, definition.Horizontal.BarType, host, XYZ.BasisZ, curves, termination,
                    true, true);
            }

            if (rebar == null)
            {
                result.Warnings.Add(Resources.Messages.PlaquetasRebar_Horizontal_NoGenerada + placa.Name + Resources.Messages.PlaquetasRebar_Barra_SinLine);
                return;
            }

            // Arraying only happens for shape-driven bars with more than one elevation. For
            // example, 12 elevations at a spacing of 0.2 give one set of 12 pieces.
            if (rebar.IsRebarShapeDriven() && layout.HorizontalElevations.Count > 1)
            {
                rebar.GetShapeDrivenAccessor().SetLayoutAsNumberWithSpacing(
                    layout.HorizontalElevations.Count,
                    definition.Horizontal.Spacing,
                    true, true, true);
            }

            ApplyView(rebar, definition.Options, view);
            result.CreatedRebarIds.Add(rebar.Id);
            result.HorizontalSets++;
            // Pieces are counted from the layout's elevation count, not from the created rebar.
            result.HorizontalPieces += layout.HorizontalElevations.Count;
        }

        #endregion

        #region Borde

        /// <summary>
        /// For each boundary element that has a definition, creates longitudinal bars, then closed
        /// ties, then cross ties. Cross ties are only attempted when the element has a tie bar type
        /// and at least one tie elevation.
        /// </summary>
        private void CreateBoundaryBars(
            PlacaGeometry placa,
            PlacaRebarDefinition definition,
            PlacaLayout layout,
            Element host,
            View3D view,
            PlacaRebarResult result)
        {
            foreach (BoundaryElementLayout element in layout.BoundaryElements)
            {
                // Elements without a definition for their node index are skipped entirely.
                // Messages show the node index plus one.
                BoundaryElementDefinition be = definition.For(element.NodeIndex);
                if (be == null)
                    continue;

                if (be.LongitudinalBarType != null)
                {
                    foreach (XYZ position in element.BarPositions)
                    {
                        Rebar rebar = CreateVertical(
                            placa,
                            be.LongitudinalBarType,
                            position,
                            element.BarBottom,
                            element.BarTop,
                            host,
                            definition.Anchorage.ParaPlaca(placa.ElementId),
                            layout.Position);

                        if (rebar == null)
                        {
                            result.Warnings.Add(string.Format(
                                Resources.Messages.PlaquetasRebar_Borde_BarraVertical_NoGenerada,
                                element.NodeIndex + 1, placa.Name));
                            continue;
                        }

                        ApplyView(rebar, definition.Options, view);
                        result.CreatedRebarIds.Add(rebar.Id);
                        result.BoundaryBars++;
                    }
                }

                if (be.TieBarType != null && element.TieElevations.Count > 0)
                {
                    double elevation = element.TieElevations[0];

                    // Perimetral y horquillas: su propio schedule, con su
                    // propia cuenta. Son las barras que aguantan la armadura
                    // vertical de la placa, las que pintan en los planos.
                    foreach (TieLoopLayout tie in element.TieLoops)
                    {
                        // The loop shape is checked at the first elevation before the hook is
                        // resolved, so a degenerate loop only gives its own warning.
                        if (ToPlacaCurves(placa, tie.Corners, elevation) == null)
                        {
                            result.Warnings.Add(string.Format(
                                Resources.Messages.PlaquetasRebar_Borde_CercoForma_NoSePuedeCrear, element.NodeIndex + 1, placa.Name));
                            continue;
                        }

                        ElementId hookId = ResolveHook(be.TieHookType, RebarStyle.StirrupTie, Resources.Messages.PlaquetasRebar_HookCerco + (element.NodeIndex + 1), result);

                        // CreateLineAt captures this loop and its hook, so CreateTieRuns can build
                        // identical copies at other elevations.
                        Rebar CreateLineAt(double z)
                        {
                            IList<Curve> c = ToPlacaCurves(placa, tie.Corners, z);
                            if (c == null)
                                return null;

                            using (BarTerminationsData t = new BarTerminationsData(_doc))
                            {
                                t.HookTypeIdAtStart = hookId;
                                t.HookTypeIdAtEnd = hookId;

                                RebarHookOrientation orientation = HookGeometry.Inward(c, XYZ.BasisZ);
                                t.TerminationOrientationAtStart = orientation;
                                t.TerminationOrientationAtEnd = orientation;

                                return RebarFactory.CreateRebar(
                                    _doc, RebarStyle.StirrupTie, be.TieBarType, host, XYZ.BasisZ, c, t,
                                    true, true);
                            }
                        }

                        Rebar rebar = CreateLineAt(elevation);

                        if (rebar == null)
                        {
                            result.Warnings.Add(string.Format(
                                Resources.Messages.PlaquetasRebar_Borde_CercoForma_NoGenerado, element.NodeIndex + 1, placa.Name));
                            continue;
                        }

                        // CreateTieRuns may array the piece in place or return copies at later
                        // runs. Each copy is a separate rebar, so it is counted as its own set.
                        List<Rebar> copies = CreateTieRuns(
                            rebar, element, Resources.Messages.PlaquetasRebar_Barra_Cerco + (element.NodeIndex + 1), result,
                            run => CreateLineAt(run.StartElevation));
                        ApplyView(rebar, definition.Options, view);
                        result.CreatedRebarIds.Add(rebar.Id);
                        result.BoundaryTieSets++;

                        foreach (Rebar copy in copies)
                        {
                            ApplyView(copy, definition.Options, view);
                            result.CreatedRebarIds.Add(copy.Id);
                            result.BoundaryTieSets++;
                        }

                        // Pieces are counted once per tie elevation of the element, whether the
                        // ties ended up as one array or as several copies.
                        result.BoundaryTiePieces += element.TieElevations.Count;
                    }

                    RebarBarType crossBar = be.EffectiveCrossTieBarType;
                    if (crossBar == null)
                        continue;

                    // Las grapas salen en cada elevación del cerco.
                    foreach (CrossTieLayout cross in element.CrossTies)
                    {
                        XYZ a = placa.PointAt(cross.Start, elevation);
                        XYZ b = placa.PointAt(cross.End, elevation);

                        // Cross ties whose ends coincide at the first elevation are skipped
                        // silently.
                        if (a.DistanceTo(b) < Tolerance)
                            continue;

                        ElementId hookId = ResolveHook(be.EffectiveCrossTieHookType, RebarStyle.StirrupTie, Resources.Messages.PlaquetasRebar_HookGrapa + (element.NodeIndex + 1), result);

                        Rebar CreateLineAt(double z)
                        {
                            IList<Curve> c = new List<Curve> { Line.CreateBound(
                                placa.PointAt(cross.Start, z),
                                placa.PointAt(cross.End, z)) };

                            using (BarTerminationsData t = new BarTerminationsData(_doc))
                            {
                                t.HookTypeIdAtStart = hookId;
                                t.HookTypeIdAtEnd = hookId;
                                // Cross ties are single straight segments, so both hooks use a
                                // fixed Left orientation instead of one derived from a loop.
                                t.TerminationOrientationAtStart = RebarHookOrientation.Left;
                                t.TerminationOrientationAtEnd = RebarHookOrientation.Left;

                                return RebarFactory.CreateRebar(
                                    _doc, RebarStyle.StirrupTie, crossBar, host, XYZ.BasisZ, c, t,
                                    true, true);
                            }
                        }

                        Rebar rebar = CreateLineAt(elevation);

                        if (rebar == null)
                        {
                            result.Warnings.Add(string.Format(
                                Resources.Messages.PlaquetasRebar_Borde_Grapa_NoGenerada, element.NodeIndex + 1, placa.Name));
                            continue;
                        }

                        List<Rebar> copies = CreateTieRuns(
                            rebar, element, Resources.Messages.PlaquetasRebar_HookGrapa + (element.NodeIndex + 1), result,
                            run => CreateLineAt(run.StartElevation));

                        ApplyView(rebar, definition.Options, view);
                        result.CreatedRebarIds.Add(rebar.Id);
                        result.CrossTieSets++;

                        foreach (Rebar copy in copies)
                        {
                            ApplyView(copy, definition.Options, view);
                            result.CreatedRebarIds.Add(copy.Id);
                            result.CrossTieSets++;
                        }

                        result.CrossTiePieces += element.TieElevations.Count;
                    }
                }
            }
        }

        /// <summary>
        /// Copias de una estribante de borde, a las alturas siguientes del
        /// array.
        /// </summary>
        private static List<Rebar> CreateTieRuns(
            Rebar rebar,
            BoundaryElementLayout element,
            string contextLabel,
            PlacaRebarResult result,
            Func<StirrupRun, Rebar> createAt)
        {
            var copies = new List<Rebar>();
            // A rebar that is not shape driven, or an element with no runs, keeps the piece as
            // created.
            if (!rebar.IsRebarShapeDriven() || element.TieRuns.Count == 0)
                return copies;

            RebarShapeDrivenAccessor accessor = rebar.GetShapeDrivenAccessor();

            // A single run is a plain array. For example, Count 6 with Spacing 0.15 gives six ties
            // in the same rebar, while Count 1 leaves one tie.
            if (element.TieRuns.Count == 1)
            {
                StirrupRun run = element.TieRuns[0];
                if (run.Count > 1)
                    accessor.SetLayoutAsNumberWithSpacing(run.Count, run.Spacing, true, true, true);
                return copies;
            }

            // La formula setea arbol y layout de un solo viaje: a diferencia
            // de los arrays escalonados no hay sumas que el redondeo del motor
            // pueda desajustar. Donde no aplica, copias de la pieza.
            CustomSpacingFormula.Layout custom = StirrupLayoutTools.HayCustomSpacing
                ? CustomSpacingFormula.Build(element.TieRuns)
                : null;
            if (custom != null)
            {
                try
                {
                    // A Revit ApplicationException from applying the formula falls through to
                    // building copies.
                    RevitExtensions.ThrowCustomSpacingUnsupported(accessor, custom.Formula, custom.ArrayLength, true, true, true);
                    return copies;
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException)
                {
                    // Se cae al reparto por copias.
                }
            }

            try
            {
                // Any failure while copying is reported as a warning with the context label. The
                // original piece stays in place with its existing layout.
                return StirrupLayoutTools.CreateStirrupRebars(rebar.Document, rebar, element.TieRuns, createAt);
            }
            catch (Exception ex)
            {
                result.Warnings.Add(string.Format(
                    Resources.Messages.PlaquetasRebar_Borde_CercoForma_CustomSpacingFallback, contextLabel, ex.Message));
                return copies;
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Turns plate-local corners at one elevation into a closed loop of lines. It returns null
        /// for fewer than three corners or for any zero-length edge.
        /// </summary>
        private static IList<Curve> ToPlacaCurves(PlacaGeometry placa, IReadOnlyList<XYZ> corners, double elevation)
        {
            if (corners.Count < 3)
                return null;

            var local = corners.Select(p => placa.PointAt(p, elevation)).ToList();
            var curves = new List<Curve>();
            for (int i = 0; i < local.Count; i++)
            {
                XYZ a = local[i];
                // The modulo closes the loop: with 4 corners, the last line runs from corner 3
                // back to corner 0.
                XYZ b = local[(i + 1) % local.Count];

                if (a.DistanceTo(b) < Tolerance)
                    return null;

                curves.Add(Line.CreateBound(a, b));
            }

            return curves;
        }

        /// <summary>
        /// Hook resuelto para un estilo; el que no encaja se descarta con un
        /// aviso y la barra queda sin gancho.
        /// </summary>
        private static ElementId ResolveHook(RebarHookType hook, RebarStyle style, string label, PlacaRebarResult result)
        {
            if (hook == null)
                return ElementId.InvalidElementId;

            if (hook.Style != style)
            {
                result.Warnings.Add(string.Format(
                    Resources.Messages.PlaquetasRebar_Hook_NoValido, hook.Name, hook.Style, label));
                return ElementId.InvalidElementId;
            }

            return hook.Id;
        }

        /// <summary>
        /// Runs for every created bar. Visibility is only set for a non-template view, and a view
        /// that rejects it is ignored.
        /// </summary>
        private void ApplyView(Rebar rebar, PlacaRebarOptions options, View3D view)
        {
            if (view != null && !view.IsTemplate)
            {
                try { rebar.SetUnobscuredInView(view, options.UnobscuredInView); }
                catch (Autodesk.Revit.Exceptions.ApplicationException) { /* La categoría no se ve en esta vista. */ }
            }

            // The partition is only written when a name is given and the parameter exists, is
            // writable and stores text. Otherwise it is silently skipped.
            if (!string.IsNullOrWhiteSpace(options.PartitionName))
            {
                Parameter param = rebar.LookupParameter(Resources.Messages.PlaquetasRebar_ParametroPartition);
                if (param != null && !param.IsReadOnly && param.StorageType == StorageType.String)
                    param.Set(options.PartitionName);
            }
        }

        #endregion
    }
}
