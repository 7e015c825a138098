/*
 * Generates Revit rebar for a list of columns inside one transaction. Generate groups the columns
 * into stacks only to learn which ones sit at the bottom or top of a stack, then splits each
 * column into height segments. Each segment gets either sketch-driven bars from a separate service
 * or vertical bars plus tie sets drawn here. Vertical bars are placed in local U/V coordinates,
 * and XY distances between bar heads and feet in those coordinates decide whether a bar continues
 * into the column above, is cut under the slab, or anchors into the column below. Tie heights come
 * from a schedule of runs that is drawn either as one formula-spaced set or run by run. The tie
 * shape cached in _cercoPropio is the only state kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Geometry;
using ApplicationException = Autodesk.Revit.Exceptions.ApplicationException;

namespace MelteLor
{
    /// <summary>
    /// Dibuja el armado de columnas a partir de geometria leida desde Revit.
    ///
    /// El flujo completo es:
    ///   1. <see cref="ColumnStackAnalyzer"/> arma pilares apilados.
    ///   2. El longitudinal se resuelve en coordenadas locales con posiciones
    ///      conocidas para esquinas y caras, de modo que los traslapes se
    ///      detectan comparando coordenadas.
    ///   3. Todo ocurre dentro de una sola transaccion para que la operacion se
    ///      pueda deshacer de un solo paso.
    /// </summary>
    public sealed class RebarGenerationService
    {
        /// <summary>
        /// Length tolerance in Revit internal units (feet, as the Units.CmToFeet conversions show),
        /// used for degenerate lengths and boundary comparisons throughout.
        /// </summary>
        private const double Tolerance = 1e-06;

        private readonly Document _doc;

        /// <summary>
        /// Closed tie shape taken from the last tie drawn by curves on this instance;
        /// CreateTieRebar reuses it while it is still a valid object, so it can outlive a single
        /// Generate call.
        /// </summary>
        private RebarShape _cercoPropio;

        public RebarGenerationService(Document document)
        {
            _doc = document ?? throw new ArgumentNullException(nameof(document));
        }

        /// <summary>
        /// Validates the definition, then draws every column in input order inside one transaction;
        /// any exception rolls back everything created so far and is rethrown, so the model is
        /// never left half reinforced.
        /// </summary>
        public RebarGenerationResult Generate(
            IReadOnlyList<ColumnGeometry> columns,
            RebarDefinition definition,
            View3D presentationView = null)
        {
            if (columns == null) throw new ArgumentNullException(nameof(columns));
            if (definition == null) throw new ArgumentNullException(nameof(definition));

            // Every blocking message from the definition is joined into one exception, so the user
            // sees all problems at once and the model is not touched.
            var blockers = definition.Validate();
            if (blockers.Count > 0)
            {
                throw new InvalidOperationException(string.Join(Environment.NewLine, blockers));
            }

            var result = new RebarGenerationResult();
            // Stacks are used only to flag the first (lowest) and last (highest) column of each
            // stack; drawing itself still iterates the original list.
            var stacks = ColumnStackAnalyzer.BuildStacks(columns);
            var bottoms = new HashSet<ElementId>(stacks.Select(s => s.Columns[0].ColumnId));
            var tops = new HashSet<ElementId>(stacks.Select(s => s.Columns[s.Columns.Count - 1].ColumnId));

            using (var tx = new Transaction(_doc, "Generate column rebar"))
            {
                tx.Start();
                try
                {
                    foreach (var geometry in columns)
                    {
                        ProcessColumn(geometry, definition, presentationView, result,
                            bottoms.Contains(geometry.ColumnId),
                            tops.Contains(geometry.ColumnId));
                    }
                    tx.Commit();
                }
                catch
                {
                    // Rollback runs only while the transaction is still open, so a failure inside
                    // Commit that already ended it is simply rethrown.
                    if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
                    throw;
                }
            }
            return result;
        }

        // =====================================================================
        // Por pilar
        // =====================================================================
        private void ProcessColumn(
            ColumnGeometry geometry,
            RebarDefinition def,
            View3D view,
            RebarGenerationResult result,
            bool isBottomOfStack,
            bool isTopOfStack)
        {
            // A column missing from the model only adds a warning and is skipped; it does not
            // abort the whole run or count as processed.
            var element = _doc.GetElement(geometry.ColumnId);
            if (element == null)
            {
                result.Warnings.Add($"No se encontro el pilar {geometry.ColumnName} en el modelo.");
                return;
            }

            // A cover override from the options wins over the cover read from the column, and this
            // single value is used for validation and all drawing of the column.
            double cover = def.Options.CoverOverride ?? geometry.Cover;

            if (geometry.IsCircular)
            {
                // A hand-drawn sketch is rectangular, so a circular column with a sketch throws,
                // which rolls back the whole transaction.
                if (def.Sketch != null)
                {
                    throw new InvalidOperationException(
                        $"El pilar {geometry.ColumnName} es circular y no se puede dibujar " +
                        "copiando una seccion rectangular.");
                }
            }
            else
            {
                ValidateRectangularSketchMatch(geometry, element, def, cover);
            }

            DrawRebarForColumn(geometry, element, def, cover,
                view, result, isBottomOfStack, isTopOfStack);

            result.ColumnsProcessed += 1;
        }

        /// <summary>
        /// Checks a rectangular column against the definition. With a sketch, the real outline must
        /// be readable, have the same vertex count, and each vertex must lie within 0.1 cm of some
        /// sketch vertex (order does not matter); the cover must also match within 0.01 cm. Without
        /// a sketch, only four-sided outlines are accepted, and an outline that cannot be read is
        /// let through.
        /// </summary>
        private static void ValidateRectangularSketchMatch(
            ColumnGeometry geometry,
            Element element,
            RebarDefinition def,
            double cover)
        {
            IReadOnlyList<SectionPoint> actual = ColumnSectionOutline.TryRead(
                element, geometry, out string reason);

            if (def.Sketch != null)
            {
                if (actual == null) throw new InvalidOperationException(reason);

                IReadOnlyList<SectionPoint> reference = def.Sketch.Outline;
                if (actual.Count != reference.Count ||
                    actual.Any(p => !reference.Any(q => p.DistanceTo(q) < Units.CmToFeet(0.1))))
                {
                    throw new InvalidOperationException(
                        $"La seccion del pilar {geometry.ColumnName} no coincide con la que se " +
                        "uso al dibujar el cerco. Revise los niveles o use la evaluacion como " +
                        "disenador, que trabaja pilar por pilar.");
                }

                if (Math.Abs(def.Sketch.Cover - cover) > Units.CmToFeet(0.01))
                {
                    throw new InvalidOperationException(
                        "El recubrimiento del pilar no coincide con el del cerco dibujado a mano. " +
                        "Dibuje de nuevo el cerco o fije el recubrimiento manualmente.");
                }
                return;
            }

            // A null outline (unreadable) passes this check; only a readable outline with a count
            // other than four is rejected.
            if (actual != null && actual.Count != 4)
            {
                throw new InvalidOperationException(
                    $"El pilar {geometry.ColumnName} no es rectangular de cuatro lados. " +
                    "MelteLor solo arma directamente esas columnas; dibuje el cerco a mano para las demas.");
            }
        }

        // =====================================================================
        // Armadura por tramo (entre niveles donde cambian rebar o seccion)
        // =====================================================================
        private void DrawRebarForColumn(
            ColumnGeometry geometry,
            Element element,
            RebarDefinition def,
            double cover,
            View3D view,
            RebarGenerationResult result,
            bool isBottomOfStack,
            bool isTopOfStack)
        {
            // Each segment is drawn independently; the vertical layout and bar ends are recomputed
            // per segment from the same column data.
            var segments = BuildSegments(geometry, def.Options);
            for (int i = 0; i < segments.Count; i++)
            {
                var segment = segments[i];
                bool isLastSegment = i == segments.Count - 1;
                bool isFirstSegment = i == 0;
                // A bottom hook is allowed only on the first segment of the lowest column in a
                // stack, and, when BottomHookOnlyOnFoundation is set, only if a foundation element
                // is found under the column.
                bool bottomHook = isFirstSegment && isBottomOfStack &&
                    (!def.Longitudinal.BottomHookOnlyOnFoundation ||
                        FindBaseElement(_doc, geometry) != null);
                // A top hook is allowed only on the last segment of the highest column in a stack.
                bool topHook = isLastSegment && isTopOfStack;

                if (def.Sketch != null)
                {
                    DrawFormulaRebarForSegment(geometry, element, def, segment,
                        bottomHook, topHook, view, result);
                }
                else
                {
                    DrawLongitudinalForSegment(geometry, element, def, cover, segment,
                        isLastSegment, isFirstSegment, bottomHook, topHook, view, result);
                    DrawStirrupsForSegment(geometry, element, def, cover, segment, view, result);
                }
            }
        }

        /// <summary>
        /// Delegates one segment to SectionSketchRebarService with the tie schedule and the
        /// resolved hooks, then folds its counters and warnings into the shared result. An
        /// InvalidOperationException is rethrown with the column name added, keeping the original
        /// as inner exception so the transaction still rolls back.
        /// </summary>
        private void DrawFormulaRebarForSegment(
            ColumnGeometry geometry,
            Element element,
            RebarDefinition def,
            ColumnSegment segment,
            bool bottomHook,
            bool topHook,
            View3D view,
            RebarGenerationResult result)
        {
            SectionSketch sketch = def.Sketch;
            IReadOnlyList<StirrupRun> runs = BuildStirrupSchedule(geometry, def.Stirrups, segment);
            var generationOptions = new SectionSketchOptions
            {
                CreateLongitudinal = true,
                StartHook = def.Longitudinal.UseBottomHook && bottomHook
                    ? def.Longitudinal.BottomHookType : null,
                EndHook = def.Longitudinal.UseTopHook && topHook
                    ? def.Longitudinal.TopHookType : null,
                UnobscuredInView = def.Options.UnobscuredInView,
                PartitionName = def.Options.PartitionName ?? string.Empty
            };

            try
            {
                var sketchService = new SectionSketchRebarService(_doc);
                var gen = sketchService.Generate(
                    element,
                    sketch,
                    SectionSketchFactory.FrameFor(geometry, 0),
                    segment.Bottom,
                    segment.Top,
                    runs,
                    generationOptions,
                    view);

                result.CreatedRebarIds.AddRange(gen.CreatedRebarIds);
                result.Warnings.AddRange(gen.Warnings);
                result.LongitudinalBars += gen.LongitudinalBars;
                result.StirrupSets += gen.TieSets;
                result.StirrupPieces += gen.TiePieces;
            }
            catch (InvalidOperationException ex)
            {
                throw new InvalidOperationException(
                    $"No se pudo dibujar el cerco del pilar {geometry.ColumnName} " +
                    $"usando la seccion dibujada a mano: {ex.Message}", ex);
            }
        }

        // =====================================================================
        // Niveles como limites de seccion (columnas apiladas de distinto tamano)
        // =====================================================================
        public static IReadOnlyList<ColumnSegment> BuildSegments(
            ColumnGeometry geometry, RebarOptions options)
        {
            double bottom = options.BottomOverride ??
                (options.UseDetectedBoundaries ? geometry.ClearBottom : geometry.BaseElevation);
            double top = options.TopOverride ??
                (options.UseDetectedBoundaries ? geometry.ClearTop : geometry.TopElevation);

            // A zero or negative height throws instead of producing empty segments; the message
            // reports the height in centimetres.
            if (top - bottom < Tolerance)
            {
                throw new InvalidOperationException(
                    $"El pilar {geometry.ColumnName} tiene altura libre de " +
                    $"{Units.FeetToCm(top - bottom):0.0} cm.");
            }

            if (!options.SplitPerLevel || !geometry.IsMultiLevel)
            {
                return new[] { new ColumnSegment(bottom, top) };
            }

            var segments = new List<ColumnSegment>();
            double sectionStart = bottom;
            foreach (double level in geometry.IntermediateLevelElevations)
            {
                // Levels at or outside the range, within tolerance, are ignored so they cannot
                // create sliver segments.
                if (level <= bottom + Tolerance || level >= top - Tolerance) continue;
                // Duplicate or coincident levels only move sectionStart and never add a
                // zero-length segment.
                if (level - sectionStart > Tolerance)
                    segments.Add(new ColumnSegment(sectionStart, level));
                sectionStart = level;
            }
            if (top - sectionStart > Tolerance)
                segments.Add(new ColumnSegment(sectionStart, top));
            return segments;
        }

        // =====================================================================
        // Longitudinal: layout geometrico de esquinas y caras
        // =====================================================================

        private static readonly SectionCorner[] CornerOrder =
        {
            SectionCorner.TopRight, SectionCorner.TopLeft,
            SectionCorner.BottomLeft, SectionCorner.BottomRight
        };

        /// <summary>
        /// Face bars are appended after the four corners in this face order, so the list order is
        /// stable between calls.
        /// </summary>
        private static readonly SectionFace[] FaceOrder =
        {
            SectionFace.Front, SectionFace.Back, SectionFace.Left, SectionFace.Right
        };

        // Distancia del centro de la barra a la cara del pilar: recubrimiento,
        // estribo y media barra.
        private static double InnerAxis(RebarBarType barType, ref LayoutParameters input)
        {
            return input.cover + input.stirrupDiameter + barType.BarModelDiameter * 0.5;
        }

        /// <summary>
        /// Bundles cover and stirrup diameter for InnerAxis; the bar diameter varies per corner and
        /// face, so it is passed separately.
        /// </summary>
        private readonly struct LayoutParameters
        {
            public readonly double cover;
            public readonly double stirrupDiameter;
            public LayoutParameters(double c, double s) { cover = c; stirrupDiameter = s; }
        }

        /// <summary>
        /// Returns local (U, V) positions of every vertical bar: four corners first, then face
        /// bars, or an evenly spaced ring for circular columns. Corners sit at each corner bar's
        /// own inner axis. Face bars span between the two corner positions of their face, offset to
        /// the face bar's own axis depth. Throws when a corner has no bar type or the section is
        /// too small.
        /// </summary>
        public static IReadOnlyList<BarPlacement> SolveLongitudinalLayout(
            ColumnGeometry geometry,
            LongitudinalDefinition longitudinal,
            double stirrupDiameter,
            double cover)
        {
            var parameters = new LayoutParameters(cover, stirrupDiameter);
            if (geometry.IsCircular)
            {
                return SolveRadialLayout(geometry, longitudinal, stirrupDiameter, cover);
            }

            var list = new List<BarPlacement>();
            double halfW = geometry.Width * 0.5;
            double halfD = geometry.Depth * 0.5;
            var corners = new Dictionary<SectionCorner, BarPlacement>();

            foreach (SectionCorner corner in CornerOrder)
            {
                // Each corner may have its own bar type, so each corner's inset is computed
                // separately.
                RebarBarType barType = longitudinal.BarTypeForCorner(corner);
                if (barType == null)
                {
                    throw new InvalidOperationException($"No hay barra asignada a la esquina {corner}.");
                }

                double axis = InnerAxis(barType, ref parameters);
                double reachU = halfW - axis;
                double reachV = halfD - axis;
                // Example: a 40 cm wide column with a 5.8 cm inset leaves a reach of 20 - 5.8 =
                // 14.2 cm; a reach at or below zero means the bar cannot fit and the method
                // throws.
                if (reachU <= Tolerance || reachV <= Tolerance)
                {
                    throw new InvalidOperationException(
                        $"El pilar {Units.FeetToCm(geometry.Width):0.#} x {Units.FeetToCm(geometry.Depth):0.#} cm " +
                        $"no alcanza para barras con recubrimiento {Units.FeetToCm(cover):0.#} cm, " +
                        $"estribo {Units.FeetToCm(stirrupDiameter):0.#} cm y barra {Units.FeetToCm(barType.BarModelDiameter):0.#} cm.");
                }

                // Right corners take +U and top corners take +V, so corners land in their own
                // quadrant of the local system.
                double u = (corner == SectionCorner.TopRight || corner == SectionCorner.BottomRight) ? reachU : -reachU;
                double v = (corner == SectionCorner.TopRight || corner == SectionCorner.TopLeft) ? reachV : -reachV;

                var placement = new BarPlacement(u, v, barType, BarRole.Corner);
                corners[corner] = placement;
                list.Add(placement);
            }

            foreach (SectionFace face in FaceOrder)
            {
                int count = longitudinal.CountForFace(face);
                // Faces with no count, or with no bar type, are silently skipped, since corners
                // alone form a valid cage.
                if (count <= 0) continue;

                RebarBarType barType = longitudinal.BarTypeForFace(face);
                if (barType == null) continue;

                var pair = FaceCorners(face);
                // Corners are always present here because the first loop either filled all four or
                // threw.
                BarPlacement a = corners[pair.a];
                BarPlacement b = corners[pair.b];

                // Front and Back run along U at a fixed V; Left and Right run along V at a fixed
                // U.
                bool vertical = face == SectionFace.Front || face == SectionFace.Back;
                double axis = InnerAxis(barType, ref parameters);
                double fixedCoord = vertical
                    ? (face == SectionFace.Front ? 1 : -1) * (halfD - axis)
                    : (face == SectionFace.Right ? 1 : -1) * (halfW - axis);

                double first = vertical ? a.U : a.V;
                double last = vertical ? b.U : b.V;
                // The span between corners is divided into count + 1 equal gaps. Example: corners
                // at U = -14.2 and +14.2 cm with two bars give a step of 28.4 / 3 ≈ 9.47 cm,
                // placing bars at about -4.73 and +4.73 cm.
                double step = (last - first) / (count + 1);

                for (int i = 1; i <= count; i++)
                {
                    double coord = first + step * i;
                    list.Add(vertical
                        ? new BarPlacement(coord, fixedCoord, barType, BarRole.Face)
                        : new BarPlacement(fixedCoord, coord, barType, BarRole.Face));
                }
            }

            return list;
        }

        /// <summary>
        /// Places CircularBarCount corner-role bars evenly on a ring whose radius is the column
        /// radius minus cover, tie and half a bar, starting on the local +U axis and going
        /// counterclockwise. Example: radius 25 cm, cover 4, tie 1, bar 2 gives a ring of 19 cm;
        /// eight bars sit every 45°.
        /// </summary>
        private static IReadOnlyList<BarPlacement> SolveRadialLayout(
            ColumnGeometry geometry,
            LongitudinalDefinition longitudinal,
            double stirrupDiameter,
            double cover)
        {
            RebarBarType barType = longitudinal.CornerBarType;
            if (barType == null)
            {
                throw new InvalidOperationException("El pilar es circular: asigne el refuerzo a las esquinas/grupo centrado.");
            }

            int count = longitudinal.CircularBarCount;
            // Fewer than four bars throws before any geometry is computed.
            if (count < 4)
            {
                throw new InvalidOperationException(
                    $"Una columna circular necesita al menos {4} barras para definir la jaula; están configuradas {count}.");
            }

            double barDiameter = barType.BarModelDiameter;
            double tieAxis = geometry.Radius - cover - stirrupDiameter - barDiameter * 0.5;
            // The ring radius must exceed half a bar, so the ring is not collapsed onto the
            // centre.
            if (tieAxis <= barDiameter * 0.5 + Tolerance)
            {
                throw new InvalidOperationException(
                    $"La columna circular de {Units.FeetToCm(geometry.Diameter):0.#} cm no alcanza para " +
                    $"el recubrimiento {Units.FeetToCm(cover):0.#} cm, el estribo {Units.FeetToCm(stirrupDiameter):0.#} cm " +
                    $"y la barra {Units.FeetToCm(barDiameter):0.#} cm.");
            }

            double step = 2.0 * Math.PI / count;
            // The chord between neighbouring bar centres must exceed one bar diameter or the bars
            // would overlap. Example: ring 19 cm and 8 bars give 38 · sin(22.5°) ≈ 14.5 cm, which
            // passes for a 2 cm bar.
            double chord = 2.0 * tieAxis * Math.Sin(Math.PI / count);
            if (chord - barDiameter <= Tolerance)
            {
                throw new InvalidOperationException(
                    $"Con {count} barras de {Units.FeetToCm(barType.BarNominalDiameter):0.#} cm la separación " +
                    $"radial ({Units.FeetToCm(chord):0.#} cm) no permite colocar la jaula en el pilar de " +
                    $"{Units.FeetToCm(geometry.Diameter):0.#} cm.");
            }

            var list = new List<BarPlacement>(count);
            for (int i = 0; i < count; i++)
            {
                double angle = step * i;
                list.Add(new BarPlacement(
                    tieAxis * Math.Cos(angle),
                    tieAxis * Math.Sin(angle),
                    barType, BarRole.Corner));
            }
            return list;
        }

        /// <summary>
        /// Radio del eje del estribo de columna circular: cuánto cae el centro de la
        /// barra hacia adentro respecto de la superficie exterior.
        /// </summary>
        public static double CircularTieAxisRadius(ColumnGeometry geometry, double cover, double stirrupDiameter)
        {
            // Example: radius 25 cm, cover 4 cm, tie 1 cm gives 25 - 4 - 0.5 = 20.5 cm. This is
            // the tie's own centreline, unlike the bar ring in SolveRadialLayout, which also
            // subtracts the full tie and half a bar.
            return geometry.Radius - cover - stirrupDiameter * 0.5;
        }

        /// <summary>
        /// Maps each face to the two corners it spans, ordered from lower to higher coordinate
        /// along the face so the face-bar step in SolveLongitudinalLayout is positive.
        /// </summary>
        private static (SectionCorner a, SectionCorner b) FaceCorners(SectionFace face)
        {
            switch (face)
            {
                case SectionFace.Front: return (SectionCorner.TopLeft, SectionCorner.TopRight);
                case SectionFace.Back: return (SectionCorner.BottomLeft, SectionCorner.BottomRight);
                case SectionFace.Left: return (SectionCorner.BottomLeft, SectionCorner.TopLeft);
                default: return (SectionCorner.BottomRight, SectionCorner.TopRight);
            }
        }

        /// <summary>
        /// Direccion en planta hacia la que dobla la puntilla de una barra: a lo
        /// largo del eje local dominante de su posicion.
        /// </summary>
        public static (double, double) HookOffsetDirection(BarPlacement placement, HookBendDirection preference)
        {
            // Ties (|U| equal to |V|) count as U-dominant. Example: a bar at (10, -3) with Outward
            // returns (1, 0), and with Inward returns (-1, 0).
            bool alongU = Math.Abs(placement.U) >= Math.Abs(placement.V);
            double sign = preference == HookBendDirection.Inward ? -1.0 : 1.0;
            if (!alongU)
            {
                // Math.Sign of zero is zero, so a bar exactly on the dominant axis line gets a
                // zero direction.
                return (0.0, sign * Math.Sign(placement.V));
            }
            return (sign * Math.Sign(placement.U), 0.0);
        }

        /// <summary>
        /// En pilares circulares la puntilla dobla segun el radio de la barra; en
        /// los demas se usa la direccion del eje dominante.
        /// </summary>
        public static (double, double) HookOffsetDirection(
            ColumnGeometry geometry, BarPlacement placement, HookBendDirection preference)
        {
            if (geometry == null || !geometry.IsCircular)
            {
                return HookOffsetDirection(placement, preference);
            }

            // For circular columns the hook points along the bar's radius: a bar at (0, 19) with
            // Outward returns (0, 1).
            double radius = Math.Sqrt(placement.U * placement.U + placement.V * placement.V);
            // A bar at the centre has no radial direction, so the dominant-axis rule is used
            // instead.
            if (radius < Tolerance)
            {
                return HookOffsetDirection(placement, preference);
            }

            double sign = preference == HookBendDirection.Inward ? -1.0 : 1.0;
            return (sign * placement.U / radius, sign * placement.V / radius);
        }

        // =====================================================================
        // Cimentacion bajo el pilar
        // =====================================================================

        internal static Element FindBaseElement(Document doc, ColumnGeometry geometry)
        {
            return FindElementAtPoint(doc, geometry.PointAt(0, 0, geometry.BaseElevation), geometry.BaseElevation);
        }

        /// <summary>
        /// Searches structural foundation instances whose bounding box touches a box 5 cm each way
        /// in plan around the point, reaching from 300 cm below the base to 5 cm above it. A
        /// candidate must reach up to within 5 cm of the base and extend more than 10 cm below it;
        /// the one with the highest top wins, or null if none qualifies.
        /// </summary>
        internal static Element FindElementAtPoint(Document doc, XYZ point, double baseElevation)
        {
            double tolerance = Units.CmToFeet(5.0);
            var outline = new Outline(
                new XYZ(point.X - tolerance, point.Y - tolerance, baseElevation - Units.CmToFeet(300.0)),
                new XYZ(point.X + tolerance, point.Y + tolerance, baseElevation + tolerance));

            return new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_StructuralFoundation)
                .WhereElementIsNotElementType()
                .WherePasses(new BoundingBoxIntersectsFilter(outline))
                .Where(e =>
                {
                    BoundingBoxXYZ box = e.get_BoundingBox(null);
                    return box != null &&
                        box.Max.Z >= baseElevation - tolerance &&
                        box.Min.Z < baseElevation - Units.CmToFeet(10.0);
                })
                .OrderByDescending(e => e.get_BoundingBox(null).Max.Z)
                .FirstOrDefault();
        }

        /// <summary>
        /// Shortcut that finds the foundation under the column and computes the bar stop inside it;
        /// returns null when no foundation is found.
        /// </summary>
        internal static double? ComputeBarTopForColumn(
            Document doc, ColumnGeometry geometry, double barDiameter,
            RebarHookType hookType, RebarBarType barType)
        {
            return ComputeBarTopForElement(doc, FindBaseElement(doc, geometry), barDiameter, hookType, barType);
        }

        /// <summary>
        /// Cota hasta la que baja la barra dentro del elemento de apoyo: por encima
        /// de su recubrimiento inferior y de las dos capas de armado que ya aloja.
        /// </summary>
        internal static double? ComputeBarTopForElement(
            Document doc, Element element, double barDiameter,
            RebarHookType hookType, RebarBarType barType)
        {
            // A null element or one without a bounding box yields null, meaning no limit.
            BoundingBoxXYZ box = element?.get_BoundingBox(null);
            if (box == null) return null;

            // Default bottom cover of 7.5 cm, replaced by the element's bottom cover type when the
            // parameter points to a RebarCoverType.
            double cover = Units.CmToFeet(7.5);
            ElementId coverTypeId = element.get_Parameter(BuiltInParameter.CLEAR_COVER_BOTTOM)?.AsElementId();
            if (coverTypeId != null)
            {
                if (doc.GetElement(coverTypeId) is RebarCoverType coverType)
                {
                    cover = coverType.CoverDistance;
                }
            }

            // The largest model diameter among bars already hosted by the element; with no hosted
            // bars the column bar's own diameter is used, and a bar whose type cannot be resolved
            // counts as zero.
            double hostBarDiameter = new FilteredElementCollector(doc)
                .OfClass(typeof(Rebar))
                .Cast<Rebar>()
                .Where(r => r.GetHostId() == element.Id)
                .Select(r => (doc.GetElement(r.GetTypeId()) as RebarBarType)?.BarModelDiameter ?? 0.0)
                .DefaultIfEmpty(barDiameter)
                .Max();

            // Example: box bottom 0, cover 7.5 cm, host bars 1.6 cm, column bar 2 cm gives 7.5 +
            // 3.2 + 1.0 = 11.7 cm; a hook adds half the standard bend diameter plus another half
            // bar.
            double top = box.Min.Z + cover + 2.0 * hostBarDiameter + barDiameter / 2.0;
            if (hookType != null && barType != null)
            {
                top += barType.StandardHookBendDiameter / 2.0 + barDiameter / 2.0;
            }
            return top;
        }

        // =====================================================================
        // Traslapes entre pilares apilados
        // =====================================================================
        //
        // Una barra de abajo sigue hacia el pilar de arriba si su cabeza cae
        // dentro del nucleo de ese pilar. Si alguno de los dos es circular,
        // ademas se emparejan cabezas y pies por su posicion XY real. Nunca se
        // exige que todas las barras pasen.

        /// <summary>
        /// Tolerancia con la que una barra se busca en el pilar vecino.
        /// </summary>
        public static double SpliceTolerance(RebarBarType barType)
        {
            // Example: a 1.6 cm bar gives max(0.5, 0.8) = 0.8 cm; bars thinner than 1 cm fall back
            // to the 0.5 cm floor.
            return Math.Max(Units.CmToFeet(0.5), barType.BarModelDiameter * 0.5);
        }

        /// <summary>
        /// Tests whether a world point, taken to target's local U/V, lies inside the zone where a
        /// bar of this type can sit in target, widened by the splice tolerance. For circles, a
        /// non-positive allowed radius means nothing fits; for rectangles, each half-extent is
        /// checked separately.
        /// </summary>
        public static bool FitsInColumn(
            ColumnGeometry target, XYZ point, RebarBarType barType,
            double stirrupDiameter, double cover)
        {
            var (u, v) = target.ToLocal(point);
            double axisOffset = cover + stirrupDiameter + barType.BarModelDiameter * 0.5;
            double slack = SpliceTolerance(barType);

            if (target.IsCircular)
            {
                double allowed = target.Radius - axisOffset + slack;
                return allowed > 0 && u * u + v * v <= allowed * allowed;
            }

            double reachU = target.Width * 0.5 - axisOffset + slack;
            double reachV = target.Depth * 0.5 - axisOffset + slack;
            return Math.Abs(u) <= reachU && Math.Abs(v) <= reachV;
        }

        /// <summary>
        /// True when either column is circular; only then are heads and feet matched one to one.
        /// </summary>
        public static bool InvolvesCircle(ColumnGeometry lower, ColumnGeometry upper)
        {
            return lower.IsCircular || upper.IsCircular;
        }

        /// <summary>
        /// Por cada barra de <paramref name="lowerBars"/> indica si se prolonga
        /// dentro del pilar superior.
        /// </summary>
        public static bool[] ContinuingBars(
            ColumnGeometry lower,
            IReadOnlyList<BarPlacement> lowerBars,
            ColumnGeometry upper,
            IReadOnlyList<BarPlacement> upperBars,
            double stirrupDiameter,
            double? coverOverride)
        {
            // Both columns share the override when given; otherwise each uses its own cover for
            // its own core test.
            double upperCover = coverOverride ?? upper.Cover;
            double lowerCover = coverOverride ?? lower.Cover;

            // Cabezas de las barras de abajo, comparadas contra el nucleo del
            // pilar de arriba.
            var heads = lowerBars.Select(p => lower.PointAt(p.U, p.V, lower.TopElevation)).ToList();
            bool[] underUpper = new bool[lowerBars.Count];
            for (int i = 0; i < lowerBars.Count; i++)
            {
                underUpper[i] = FitsInColumn(upper, heads[i], lowerBars[i].BarType, stirrupDiameter, upperCover);
            }

            // Solo con un pilar circular y barras de arriba conocidas se
            // emparejan cabezas y pies una a una.
            if (!InvolvesCircle(lower, upper) || upperBars == null)
            {
                return underUpper;
            }

            var feet = upperBars.Select(p => upper.PointAt(p.U, p.V, upper.BaseElevation)).ToList();
            bool[] bindsToUpper = new bool[lowerBars.Count];
            for (int i = 0; i < lowerBars.Count; i++)
            {
                // Bars already outside the upper core can never bind, so they are skipped.
                if (!underUpper[i]) continue;
                for (int j = 0; j < upperBars.Count && !bindsToUpper[i]; j++)
                {
                    bindsToUpper[i] = Splices(i, j);
                }
            }

            bool exposeFeet = true;
            // The loop stops at the first upper foot that is neither owned nor inside the lower
            // core, because one such foot is enough to decide.
            for (int j = 0; j < upperBars.Count && exposeFeet; j++)
            {
                bool owned = false;
                for (int i = 0; i < lowerBars.Count && !owned; i++)
                {
                    owned = bindsToUpper[i] && Splices(i, j);
                }
                exposeFeet = owned || FitsInColumn(lower, feet[j], upperBars[j].BarType, stirrupDiameter, lowerCover);
            }

            for (int i = 0; i < lowerBars.Count; i++)
            {
                underUpper[i] = underUpper[i] && (bindsToUpper[i] || !exposeFeet);
            }
            return underUpper;

            // Two bars splice when their XY distance is within the larger of their two splice
            // tolerances; elevation is ignored by Distance.
            bool Splices(int lowerIndex, int upperIndex)
            {
                return Distance(heads[lowerIndex], feet[upperIndex]) <=
                    Math.Max(SpliceTolerance(lowerBars[lowerIndex].BarType), SpliceTolerance(upperBars[upperIndex].BarType));
            }
        }

        // =====================================================================
        // Qué hace cada barra vertical en sus dos extremos
        // =====================================================================
        //
        // Por cada barra: si sigue al pilar de arriba, si se corta bajo la losa
        // y si ancla en el pilar de abajo.
        public static IReadOnlyList<LongitudinalBarEnds> ResolveBarEnds(
            ColumnGeometry geometry,
            IReadOnlyList<BarPlacement> placements,
            RebarDefinition definition,
            double stirrupDiameter)
        {
            LongitudinalDefinition p = definition.Longitudinal;
            double? cover = definition.Options.CoverOverride;

            ColumnGeometry above = p.ExtendToUpperLevel ? geometry.ColumnAbove : null;
            ColumnGeometry below = p.ExtendToUpperLevel ? geometry.ColumnBelow : null;

            // ---- Hacia arriba --------------------------------------------
            bool[] continues = null;
            if (above != null)
            {
                IReadOnlyList<BarPlacement> upperBars = null;
                if (InvolvesCircle(geometry, above))
                {
                    // Si la jaula del pilar de arriba no se puede resolver, se
                    // compara solo contra su nucleo.
                    try
                    {
                        // An upper layout that throws leaves upperBars null, which makes
                        // ContinuingBars fall back to the plain core test.
                        upperBars = SolveLongitudinalLayout(above, p, stirrupDiameter,
                            cover ?? above.Cover);
                    }
                    catch (InvalidOperationException) { }
                }

                continues = ContinuingBars(
                    geometry, placements, above, upperBars, stirrupDiameter, cover);
            }

            // ---- Hacia abajo ---------------------------------------------
            List<(XYZ foot, double reach)> lowerFeet = null;
            if (below != null)
            {
                try
                {
                    double belowCover = cover ?? below.Cover;
                    // The lower column's layout uses the same longitudinal definition, so its cage
                    // is rebuilt here from that definition rather than read from the model.
                    IReadOnlyList<BarPlacement> lowerBars = SolveLongitudinalLayout(
                        below, p, stirrupDiameter, belowCover);
                    // Roles are swapped: the lower column's bars are tested for continuing up into
                    // this column.
                    bool[] goesUp = ContinuingBars(
                        below, lowerBars, geometry,
                        InvolvesCircle(below, geometry) ? placements : null,
                        stirrupDiameter, cover);

                    // Las barras de abajo que suben ocupan ya esa posicion.
                    lowerFeet = lowerBars
                        .Select((bar, i) => (bar, i))
                        .Where(x => goesUp[x.i])
                        .Select(x => (
                            below.PointAt(x.bar.U, x.bar.V, below.TopElevation),
                            SpliceTolerance(x.bar.BarType)))
                        .ToList();
                }
                catch (InvalidOperationException)
                {
                    // If the lower cage cannot be solved, no bar anchors below.
                    below = null;
                }
            }

            var result = new List<LongitudinalBarEnds>(placements.Count);
            for (int i = 0; i < placements.Count; i++)
            {
                BarPlacement bar = placements[i];
                bool continueAbove = false;
                bool cutUnderSlab = false;
                bool anchorAtJoint = false;

                if (above != null && continues != null)
                {
                    continueAbove = continues[i];
                    // Cut under the slab is set only when a column above exists and the bar does
                    // not continue into it.
                    cutUnderSlab = !continueAbove;
                }

                if (below != null && lowerFeet != null)
                {
                    // The foot is taken at the column's base elevation, matching the lower
                    // column's head elevation used in lowerFeet when the two columns meet.
                    XYZ foot = geometry.PointAt(bar.U, bar.V, geometry.BaseElevation);
                    double own = SpliceTolerance(bar.BarType);

                    // Se ancla en el nudo solo si otra barra de abajo no ocupa
                    // ya la misma posicion.
                    bool alreadyUsed = lowerFeet.Any(x => Distance(x.foot, foot) <= Math.Max(own, x.reach));

                    anchorAtJoint = !alreadyUsed &&
                        FitsInColumn(below, foot, bar.BarType, stirrupDiameter,
                            cover ?? below.Cover);
                }

                result.Add(new LongitudinalBarEnds(continueAbove, cutUnderSlab, anchorAtJoint));
            }
            return result;
        }

        /// <summary>
        /// Plan distance only; Z is ignored so heads and feet at the same joint compare directly.
        /// </summary>
        private static double Distance(XYZ a, XYZ b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        // =====================================================================
        // Longitudinal
        // =====================================================================
        private void DrawLongitudinalForSegment(
            ColumnGeometry geometry,
            Element element,
            RebarDefinition def,
            double cover,
            ColumnSegment segment,
            bool isLastSegment,
            bool isFirstSegment,
            bool bottomHook,
            bool topHook,
            View3D view,
            RebarGenerationResult result)
        {
            var longitudinal = def.Longitudinal;
            // A missing stirrup bar type counts as zero diameter, so bars move out toward the
            // cover line.
            double stirrupDiameter = def.Stirrups.BarType?.BarModelDiameter ?? 0;

            IReadOnlyList<BarPlacement> placements =
                SolveLongitudinalLayout(geometry, longitudinal, stirrupDiameter, cover);

            IReadOnlyList<LongitudinalBarEnds> barEnds =
                ResolveBarEnds(geometry, placements, def, stirrupDiameter);

            // The first segment starts one cover above the column base regardless of
            // segment.Bottom; later segments start at their segment bottom.
            double baseElevation = isFirstSegment ? geometry.BaseElevation + cover : segment.Bottom;
            bool useBottomHook = longitudinal.UseBottomHook && bottomHook;

            // En el primer tramo la barra baja hasta encima del armado de la
            // cimentacion que haya bajo el pilar.
            double? barTopLimit = isFirstSegment
                ? ComputeBarTopForColumn(_doc, geometry,
                    placements.Count > 0 ? placements.Max(pl => pl.BarType.BarModelDiameter) : 0,
                    useBottomHook ? longitudinal.BottomHookType : null,
                    placements.Count > 0 ? placements[0].BarType : null)
                : null;
            // The foundation stop only ever lowers the start, letting bars reach down into the
            // foundation; it never raises it.
            if (barTopLimit.HasValue && barTopLimit.Value < baseElevation)
            {
                baseElevation = barTopLimit.Value;
            }

            for (int i = 0; i < placements.Count; i++)
            {
                BarPlacement placement = placements[i];
                LongitudinalBarEnds barEnd = barEnds[i];
                // Lap length is a multiple of nominal diameter. Example: factor 40 and a 1.6 cm
                // bar give 64 cm.
                double lap = longitudinal.LapDiameterFactor * placement.BarType.BarNominalDiameter;

                // Intermediate segments follow the ExtendToUpperLevel flag; only the last segment
                // uses the per-bar continuity result.
                bool continueAbove = isLastSegment ? barEnd.ContinuesAbove : longitudinal.ExtendToUpperLevel;
                // A top hook needs a hook type, the last segment, a bar that does not continue,
                // and either the top of the stack or a cut under the slab.
                bool hookAtTop = longitudinal.UseTopHook && longitudinal.TopHookType != null &&
                    isLastSegment && !continueAbove && (topHook || barEnd.CutAtJoint);
                // Intermediate segments overlap the next by one lap when extending. The last
                // segment either runs one lap above the column top or stops one cover below it,
                // minus the hook reserve when hooked.
                double topElevation = !isLastSegment
                    ? (longitudinal.ExtendToUpperLevel ? segment.Top + lap : segment.Top)
                    : (continueAbove
                        ? geometry.TopElevation + lap
                        : geometry.TopElevation - cover - (hookAtTop ? HookReserve(placement.BarType) : 0));

                // Anchoring into the column below applies only in the first segment and only when
                // the column below exists.
                bool anchorAtBottom = isFirstSegment && barEnd.AnchorsBelow && geometry.ColumnBelow != null;
                double startElevation = baseElevation;
                if (anchorAtBottom)
                {
                    // La barra de este pilar baja dentro del pilar de abajo,
                    // el traslapo o hasta su arranque, lo que quede mas alto.
                    ColumnGeometry below = geometry.ColumnBelow;
                    double belowCover = def.Options.CoverOverride ?? below.Cover;
                    double nodeFace = below.BaseElevation + belowCover;
                    // Example: base 300 cm, lap 64 cm, lower column base 0, cover 4 gives max(236,
                    // 4) = 236 cm. The bar goes down one lap, but never below the lower column's
                    // base plus cover.
                    startElevation = Math.Max(
                        geometry.BaseElevation - lap,
                        nodeFace);
                }
                // A bar anchored into the column below gets no bottom hook.
                bool hookAtBottom = useBottomHook && !anchorAtBottom;

                var startXyz = geometry.PointAt(placement.U, placement.V, startElevation);
                var endXyz = geometry.PointAt(placement.U, placement.V, topElevation);
                // Zero-length bars are skipped without a warning.
                if (startXyz.DistanceTo(endXyz) < Tolerance) continue;

                var curves = new List<Curve> { Line.CreateBound(startXyz, endXyz) };
                // The returned normal sets the bar's plane, and the orientation sets which side of
                // that plane the hook turns to.
                XYZ normal = ResolveHookPlane(geometry, placement, longitudinal.BendDirection,
                    out RebarHookOrientation hookOrientation);

                ElementId hookAtStart = HookTypeFor(hookAtBottom, longitudinal.BottomHookType);
                ElementId hookAtEnd = HookTypeFor(hookAtTop, longitudinal.TopHookType);
                // Disposing the terminations data at the end of each bar releases it before the
                // next bar is created.
                using (var terminations = new BarTerminationsData(_doc))
                {
                    terminations.HookTypeIdAtStart = hookAtStart;
                    terminations.HookTypeIdAtEnd = hookAtEnd;
                    terminations.TerminationOrientationAtStart = hookOrientation;
                    terminations.TerminationOrientationAtEnd = hookOrientation;

                    Rebar createdBar = RebarFactory.CreateRebar(
                        _doc, RebarStyle.Standard, placement.BarType, element,
                        normal, curves, terminations, true, true);

                    // A failed bar adds a warning and the loop moves on to the next placement.
                    if (createdBar == null)
                    {
                        result.Warnings.Add(
                            $"No se pudo crear la barra longitudinal del pilar {geometry.ColumnName}.");
                        continue;
                    }

                    if (createdBar.IsRebarShapeDriven())
                    {
                        // Una barra es una sola pieza, no un conjunto.
                        createdBar.GetShapeDrivenAccessor().SetLayoutAsSingle();
                    }
                    ApplyPresentation(createdBar, def.Options, view);
                    result.CreatedRebarIds.Add(createdBar.Id);
                    result.LongitudinalBars += 1;
                }
            }
        }

        /// <summary>
        /// Normal del gancho y orientacion del terminado para UNA barra vertical.
        ///
        /// Circular: la puntilla dobla en el plano del radio de la barra.
        /// Rectangular: el plano sigue la cara mas cercana a la barra.
        /// </summary>
        private static XYZ ResolveHookPlane(
            ColumnGeometry geometry,
            BarPlacement placement,
            HookBendDirection preference,
            out RebarHookOrientation orientation)
        {
            // Circular: the plane is vertical and tangent to the ring. Its normal is Z crossed
            // with the radial direction, and the hook side is chosen by the sign of the radial
            // direction against the in-plane tangent.
            if (geometry.IsCircular)
            {
                (double du, double dv) = HookOffsetDirection(geometry, placement, preference);

                XYZ away = geometry.LocalSystem.BasisX * du + geometry.LocalSystem.BasisY * dv;
                XYZ normal = XYZ.BasisZ.CrossProduct(away);

                // A zero-length normal drops to the rectangular rule below.
                if (normal.GetLength() > Tolerance)
                {
                    normal = normal.Normalize();
                    XYZ tangent = normal.CrossProduct(geometry.LocalSystem.BasisZ);
                    orientation = away.DotProduct(tangent) > 0
                        ? RebarHookOrientation.Left
                        : RebarHookOrientation.Right;
                    return normal;
                }
            }

            // Rectangular: a U-dominant bar lies in the plane of local X and Z, so its normal is
            // local Y, and the reverse for V-dominant bars.
            XYZ along = Math.Abs(placement.U) >= Math.Abs(placement.V)
                ? geometry.LocalSystem.BasisY
                : geometry.LocalSystem.BasisX;
            XYZ up = geometry.LocalSystem.BasisZ;
            XYZ normalFallback = along.CrossProduct(up);

            (double u, double v) = HookOffsetDirection(placement, preference);
            XYZ a = geometry.LocalSystem.BasisX * u + geometry.LocalSystem.BasisY * v;
            // The hook turns Left when the chosen offset points along along × up, and Right
            // otherwise.
            orientation = a.DotProduct(normalFallback) > 0
                ? RebarHookOrientation.Left
                : RebarHookOrientation.Right;
            return along;
        }

        private static ElementId HookTypeFor(bool enabled, RebarHookType hookType)
        {
            // Returns InvalidElementId, meaning no hook, when disabled or when no hook type is
            // set.
            return enabled && hookType != null ? hookType.Id : ElementId.InvalidElementId;
        }

        /// <summary>
        /// Cuánto se reserva bajo la cara superior para la puntilla de una barra.
        /// </summary>
        private static double HookReserve(RebarBarType barType)
        {
            // Example: bend diameter 9.6 cm and bar 1.8 cm reserve 4.8 + 1.8 = 6.6 cm below the
            // top stop.
            return barType.StandardHookBendDiameter * 0.5 + barType.BarModelDiameter;
        }

        // =====================================================================
        // Programa de estribos
        // =====================================================================

        private static void AddEndJointConfinement(
            ColumnGeometry geometry,
            StirrupDefinition stirrups,
            ColumnSegment segment,
            List<StirrupZoneDefinition> zones,
            List<StirrupRun> runs)
        {
            if (!stirrups.ConfineEndJoints) return;

            // Spacing is the tightest among zones with at least two ties, otherwise the tightest
            // of any zone, otherwise the joint spacing; a non-positive result adds nothing.
            List<StirrupZoneDefinition> multiBarZones = zones.Where(z => z.Quantity >= 2).ToList();
            double spacing = multiBarZones.Count > 0
                ? multiBarZones.Min(z => z.Spacing)
                : (zones.Count > 0 ? zones.Min(z => z.Spacing) : stirrups.JointSpacing);
            if (spacing <= Tolerance) return;

            double endClearance = Units.CmToFeet(10.0);
            double matchTolerance = Units.CmToFeet(2.0);

            if (Math.Abs(segment.Top - geometry.ClearTop) < matchTolerance &&
                geometry.TopElevation - segment.Top > Units.CmToFeet(5.0))
            {
                double start = segment.Top - stirrups.StartOffset;
                if (runs.Count > 0)
                {
                    // The highest existing tie is the start of each run plus its count minus one
                    // spacings. If it sits less than half a spacing below the planned start, the
                    // new run starts one spacing above it so ties do not crowd.
                    double highest = runs.Max(r => r.StartElevation + (r.Count - 1) * r.Spacing);
                    if (highest > start - spacing * 0.5)
                    {
                        start = highest + spacing;
                    }
                }

                double limit = geometry.TopElevation - endClearance;
                if (limit >= start - Tolerance)
                {
                    // Example: start 275 cm, limit 310 cm, spacing 10 cm gives floor(3.5) + 1 = 4
                    // ties at 275, 285, 295 and 305 cm.
                    int count = (int)Math.Floor((limit - start) / spacing + Tolerance) + 1;
                    runs.Add(new StirrupRun
                    {
                        StartElevation = start,
                        Count = count,
                        Spacing = spacing,
                        Label = "Confinamiento superior"
                    });
                }
            }

            if (Math.Abs(segment.Bottom - geometry.ClearBottom) < matchTolerance &&
                segment.Bottom - geometry.BaseElevation > Units.CmToFeet(5.0))
            {
                double start = segment.Bottom + stirrups.StartOffset;
                if (runs.Count > 0)
                {
                    // Mirrors the top case: the lowest existing tie pushes the start down by one
                    // spacing when it is too close.
                    double lowest = runs.Min(r => r.StartElevation);
                    if (lowest < start + spacing * 0.5)
                    {
                        start = lowest - spacing;
                    }
                }

                double limit = geometry.BaseElevation + endClearance;
                if (start >= limit - Tolerance)
                {
                    // The count goes downward from start to the limit, so the run's StartElevation
                    // is its lowest tie.
                    int count = (int)Math.Floor((start - limit) / spacing + Tolerance) + 1;
                    runs.Add(new StirrupRun
                    {
                        StartElevation = start - (count - 1) * spacing,
                        Count = count,
                        Spacing = spacing,
                        Label = "Confinamiento inferior"
                    });
                }
            }
        }

        /// <summary>
        /// Builds the tie runs for one segment, ordered by start elevation. Explicit zones are
        /// stacked up from the bottom and optionally mirrored down from the top. The gap left
        /// between them becomes the free range. Joint zones are carved out of that range at joint
        /// spacing, and the remainder spacing fills what is left. End confinement is added last.
        /// </summary>
        public static IReadOnlyList<StirrupRun> BuildStirrupSchedule(
            ColumnGeometry geometry, StirrupDefinition stirrups, ColumnSegment segment)
        {
            var runs = new List<StirrupRun>();
            double bottom = segment.Bottom + stirrups.StartOffset;
            double top = segment.Top - stirrups.StartOffset;
            List<StirrupZoneDefinition> zones = stirrups.ExplicitZones.ToList();

            foreach (StirrupZoneDefinition zone in zones)
            {
                // Each zone starts one spacing above the current bottom. Example: segment 0 to 300
                // cm, offset 5 cm, zone of 5 ties at 10 cm gives ties 15 to 55 cm, and bottom
                // moves to 55 cm.
                double start = bottom + zone.Spacing;
                double end = start + (zone.Quantity - 1) * zone.Spacing;
                // The first zone that would pass the top stops the loop, and later zones are
                // skipped too.
                if (end > top + Tolerance) break;

                runs.Add(new StirrupRun
                {
                    StartElevation = start,
                    Count = zone.Quantity,
                    Spacing = zone.Spacing,
                    Label = "Zona inferior"
                });
                bottom = end;
            }

            if (stirrups.MirrorAtTop)
            {
                foreach (StirrupZoneDefinition zone in zones)
                {
                    // Mirrored zones hang down from top. Example: top 295 cm with 5 ties at 10 cm
                    // gives a start of 295 - 10 - 40 = 245 cm, ties 245 to 285 cm, and top moves
                    // to 245 cm.
                    double start = top - zone.Spacing - (zone.Quantity - 1) * zone.Spacing;
                    // A mirrored zone that would cross the bottom zones stops the loop.
                    if (start < bottom - Tolerance) break;

                    runs.Add(new StirrupRun
                    {
                        StartElevation = start,
                        Count = zone.Quantity,
                        Spacing = zone.Spacing,
                        Label = "Zona superior"
                    });
                    top = start;
                }
            }

            // One free interval between the bottom and top zones, or none when they meet or
            // overlap.
            var free = new List<(double, double)>();
            if (top - bottom > Tolerance)
            {
                free.Add((bottom, top));
            }

            if (stirrups.DensifyAtJoints && stirrups.JointSpacing > Tolerance)
            {
                foreach (var joint in geometry.Joints)
                {
                    double from = joint.Bottom - stirrups.JointExtension;
                    double to = joint.Top + stirrups.JointExtension;
                    foreach ((double, double) interval in free.ToList())
                    {
                        double low = Math.Max(from, interval.Item1);
                        double high = Math.Min(to, interval.Item2);
                        // Overlaps shorter than one joint spacing get no joint ties.
                        if (high - low < stirrups.JointSpacing) continue;

                        // Joint ties start at the overlap's low end and include both ends when
                        // they fall exactly. Example: an overlap of 40 cm at 10 cm spacing gives 5
                        // ties.
                        int count = (int)Math.Floor((high - low) / stirrups.JointSpacing) + 1;
                        runs.Add(new StirrupRun
                        {
                            StartElevation = low,
                            Count = count,
                            Spacing = stirrups.JointSpacing,
                            Label = "Nudo"
                        });
                    }
                    // The whole joint range is removed from the free list, even where it was too
                    // short to receive ties, so the remainder never fills it.
                    free = SubtractInterval(free, from, to);
                }
            }

            StirrupZoneDefinition remainder = stirrups.Remainder;
            if (remainder != null && remainder.Spacing > Tolerance)
            {
                foreach ((double, double) interval in free)
                {
                    // The remainder starts one spacing above each gap's low end and stops strictly
                    // below its high end, which may hold the first tie of the zone above. Example:
                    // gap 55 to 245 cm at 20 cm gives ceil(9.5) - 1 = 9 ties, from 75 to 235 cm.
                    int count = (int)Math.Ceiling((interval.Item2 - interval.Item1) / remainder.Spacing - Tolerance) - 1;
                    if (count > 0)
                    {
                        runs.Add(new StirrupRun
                        {
                            StartElevation = interval.Item1 + remainder.Spacing,
                            Count = count,
                            Spacing = remainder.Spacing,
                            Label = "Resto"
                        });
                    }
                }
            }

            AddEndJointConfinement(geometry, stirrups, segment, zones, runs);
            return runs.OrderBy(r => r.StartElevation).ToList();
        }

        /// <summary>
        /// Removes [from, to] from each interval and keeps the pieces on either side; pieces no
        /// longer than the tolerance are dropped. Example: (55, 245) minus (100, 150) gives (55,
        /// 100) and (150, 245).
        /// </summary>
        private static List<(double, double)> SubtractInterval(
            List<(double, double)> intervals, double from, double to)
        {
            var result = new List<(double, double)>();
            foreach ((double, double) interval in intervals)
            {
                // Intervals that do not overlap, within tolerance, are kept whole.
                if (to <= interval.Item1 + Tolerance || from >= interval.Item2 - Tolerance)
                {
                    result.Add(interval);
                    continue;
                }

                if (from - interval.Item1 > Tolerance)
                {
                    result.Add((interval.Item1, from));
                }
                if (interval.Item2 - to > Tolerance)
                {
                    result.Add((to, interval.Item2));
                }
            }
            return result;
        }

        // =====================================================================
        // Estribos
        // =====================================================================

        private void DrawStirrupsForSegment(
            ColumnGeometry geometry,
            Element element,
            RebarDefinition def,
            double cover,
            ColumnSegment segment,
            View3D view,
            RebarGenerationResult result)
        {
            StirrupDefinition stirrups = def.Stirrups;
            // A tie definition without a bar type draws no ties and adds no warning.
            if (stirrups.BarType == null) return;

            if (geometry.IsCircular)
            {
                DrawCircularStirrupsForSegment(geometry, element, def, cover, segment, view, result);
                return;
            }

            // The tie box is the section minus the cover on each side, centred on the column, with
            // its origin at the local (-width/2, -depth/2) corner.
            double width = geometry.Width - 2.0 * cover;
            double depth = geometry.Depth - 2.0 * cover;

            if (width <= Tolerance || depth <= Tolerance)
            {
                result.Warnings.Add($"El pilar {geometry.ColumnName} tiene un recubrimiento mayor que su seccion.");
                return;
            }

            IReadOnlyList<StirrupRun> runs = BuildStirrupSchedule(geometry, stirrups, segment);
            // An empty schedule leaves the segment without ties and adds a warning.
            if (runs.Count == 0)
            {
                result.Warnings.Add($"El pilar {geometry.ColumnName} no tiene estribos en este tramo.");
                return;
            }

            XYZ width2d = geometry.LocalSystem.BasisX * width;
            XYZ depth2d = geometry.LocalSystem.BasisY * depth;

            // The single formula-spaced tie is tried first; if it returns false, every run is
            // drawn separately below.
            if (def.Options.UseSingleStirrupSet &&
                TryDrawSingleFormulaTie(geometry, element, def, runs, width2d, depth2d,
                    width, depth, view, result))
            {
                return;
            }

            // Runs are merged by MergeAdjacentRuns before drawing, so one tie set is created per
            // merged run.
            foreach (StirrupRun run in StirrupLayoutTools.MergeAdjacentRuns(runs))
            {
                if (run.Count <= 0) continue;
                XYZ origin = geometry.PointAt(-width * 0.5, -depth * 0.5, run.StartElevation);

                Rebar rebar = CreateTieRebar(element, stirrups, origin, width2d, depth2d);
                if (rebar == null)
                {
                    result.Warnings.Add($"No se pudo crear el grupo de estribos \"{run.Label}\".");
                    continue;
                }

                if (!rebar.IsRebarShapeDriven())
                {
                    result.Warnings.Add("El estribo creado no es conducido por forma y no se pudo ajustar.");
                    continue;
                }

                var accessor = rebar.GetShapeDrivenAccessor();

                // Primero se acomoda la forma dentro del pilar y despues se
                // separan las repeticiones, en ese orden.
                accessor.ScaleToBox(origin, width2d, depth2d);
                ApplyStirrupLayout(accessor, run);
                ApplyPresentation(rebar, def.Options, view);

                result.CreatedRebarIds.Add(rebar.Id);
                result.StirrupSets += 1;
                // Pieces count each tie in the run, while sets count created rebar elements.
                result.StirrupPieces += run.Count;
            }
        }

        /// <summary>
        /// Intenta dibujar todos los estribos del pilar como una sola pieza con
        /// la formula del espaciamiento.
        ///
        /// Devuelve false, sin haber dejado nada a medio armar, cuando el
        /// espaciamiento no necesita formula o la forma no acepta arreglos.
        /// </summary>
        private bool TryDrawSingleFormulaTie(
            ColumnGeometry geometry,
            Element element,
            RebarDefinition def,
            IReadOnlyList<StirrupRun> runs,
            XYZ width2d,
            XYZ depth2d,
            double width,
            double depth,
            View3D view,
            RebarGenerationResult result)
        {
            // Each early false leaves nothing created. The only element created here is deleted
            // again if it is not shape driven.
            if (!StirrupLayoutTools.HayCustomSpacing) return false;

            CustomSpacingFormula.Layout layout = CustomSpacingFormula.Build(runs);
            if (layout == null) return false;

            if (!RevitExtensions.SupportsCustomSpacing(_doc, layout.Formula))
            {
                result.Warnings.Add(
                    $"La formula \"{layout.Formula}\" no esta disponible en el modelo. " +
                    "Se repite el estribo barra por barra.");
                return false;
            }

            // The single tie is placed at the layout's origin elevation, not at the first run's
            // start.
            XYZ origin = geometry.PointAt(-width * 0.5, -depth * 0.5, layout.OriginElevation);
            Rebar rebar = CreateTieRebar(element, def.Stirrups, origin, width2d, depth2d);
            if (rebar == null || !rebar.IsRebarShapeDriven())
            {
                if (rebar != null) _doc.Delete(rebar.Id);
                result.Warnings.Add("No se pudo crear el cerco con espaciamiento por formula; se repite barra por barra.");
                return false;
            }

            var accessor = rebar.GetShapeDrivenAccessor();

            // La forma primero se acomoda al pilar y luego se reparten las
            // vueltas.
            accessor.ScaleToBox(origin, width2d, depth2d);
            // Called with the layout's formula and array length after the shape is scaled, then
            // the counters take the layout's bar count.
            RevitExtensions.ThrowCustomSpacingUnsupported(
                accessor, layout.Formula, layout.ArrayLength, true, true, true);

            ApplyPresentation(rebar, def.Options, view);
            result.CreatedRebarIds.Add(rebar.Id);
            result.StirrupSets += 1;
            result.StirrupPieces += layout.BarCount;
            result.AppliedFormulas.Add(layout.Formula);
            return true;
        }

        /// <summary>
        /// Creates one closed tie in the plane of u and v at origin. A chosen shape wins. Without
        /// one, the shape cached from an earlier curve tie is reused. Otherwise four straight legs
        /// are drawn and hooked at both ends. Returns null when creation fails.
        /// </summary>
        private Rebar CreateTieRebar(
            Element host, StirrupDefinition stirrups, XYZ origin, XYZ u, XYZ v)
        {
            RebarBarType barType = stirrups.BarType;

            // Sin forma elegida se reutiliza la forma cerrada ya creada en esta
            // ejecucion; si no la hay, se dibuja el estribo por curvas.
            if (stirrups.Shape == null && _cercoPropio != null && _cercoPropio.IsValidObject)
            {
                return Rebar.CreateFromRebarShape(
                    _doc, _cercoPropio, barType,
                    host, origin, u.Normalize(), v.Normalize());
            }

            if (stirrups.Shape != null)
            {
                return Rebar.CreateFromRebarShape(
                    _doc, stirrups.Shape, barType,
                    host, origin, u.Normalize(), v.Normalize());
            }

            // Corners go p0 → p1 → p2 → p3 around the box, so the loop runs counterclockwise seen
            // from normal = u × v.
            XYZ p0 = origin;
            XYZ p1 = origin + u;
            XYZ p2 = origin + u + v;
            XYZ p3 = origin + v;

            IList<Curve> lines = new List<Curve>
            {
                Line.CreateBound(p0, p1), Line.CreateBound(p1, p2),
                Line.CreateBound(p2, p3), Line.CreateBound(p3, p0)
            };

            XYZ barDir = u.Normalize();
            XYZ normal = barDir.CrossProduct(v.Normalize());

            using (var terminations = new BarTerminationsData(_doc))
            {
                terminations.HookTypeIdAtStart = HookTypeFor(true, stirrups.HookType);
                terminations.HookTypeIdAtEnd = HookTypeFor(true, stirrups.HookType);
                RebarHookOrientation orientation = HookGeometry.Inward(lines, normal);
                terminations.TerminationOrientationAtStart = orientation;
                terminations.TerminationOrientationAtEnd = orientation;

                // Si la forma resultante no queda cerrada, se vuelve a crear
                // con la otra variante.
                Rebar stirrup = RebarFactory.CreateRebar(
                    _doc, RebarStyle.StirrupTie, barType, host, normal, lines, terminations, true, true);

                if (stirrup != null)
                {
                    // If the shape matched from the curves is not closed according to
                    // ShapeInfo.EsCerrada, the bar is deleted and recreated with the seventh
                    // argument set to false instead of true.
                    var shape = _doc.GetElement(stirrup.GetShapeId()) as RebarShape;
                    if (shape != null && !ShapeInfo.EsCerrada(shape))
                    {
                        _doc.Delete(stirrup.Id);
                        stirrup = RebarFactory.CreateRebar(
                            _doc, RebarStyle.StirrupTie, barType, host, normal, lines,
                            terminations, false, true);
                    }
                }

                if (stirrup != null)
                {
                    // Caches the shape of the successful curve tie, so the next tie without a
                    // chosen shape is created from it instead of from curves.
                    _cercoPropio = _doc.GetElement(stirrup.GetShapeId()) as RebarShape;
                }

                return stirrup;
            }
        }

        /// <summary>
        /// Draws circular ties for one segment. It first tries one formula-spaced tie, deleting it
        /// again if it is not shape driven. It then falls back to one tie per merged run. A null
        /// tie from either path adds a warning with the collected reasons and ends the segment.
        /// </summary>
        private void DrawCircularStirrupsForSegment(
            ColumnGeometry geometry,
            Element element,
            RebarDefinition def,
            double cover,
            ColumnSegment segment,
            View3D view,
            RebarGenerationResult result)
        {
            StirrupDefinition stirrups = def.Stirrups;
            double barDiameter = stirrups.BarType.BarModelDiameter;

            // The stirrup bar's own diameter is passed as the tie diameter, so the axis radius is
            // the tie centreline.
            double axisRadius = CircularTieAxisRadius(geometry, cover, barDiameter);

            // Example: axis radius 20.5 cm passes for a 1 cm tie; an axis radius at or below one
            // tie diameter adds a warning and draws nothing.
            if (axisRadius <= barDiameter + Tolerance)
            {
                result.Warnings.Add($"El pilar {geometry.ColumnName} es muy esbelto para el estribo circular.");
                return;
            }

            IReadOnlyList<StirrupRun> runs = BuildStirrupSchedule(geometry, stirrups, segment);
            if (runs.Count == 0)
            {
                result.Warnings.Add($"El pilar {geometry.ColumnName} no tiene estribos en este tramo.");
                return;
            }

            // Una sola pieza con la formula del espaciamiento cuando el modelo
            // la admite; si no, se repite el estribo por tramos.
            CustomSpacingFormula.Layout layout = null;
            if (def.Options.UseSingleStirrupSet &&
                StirrupLayoutTools.HayCustomSpacing)
            {
                layout = CustomSpacingFormula.Build(runs);
                if (layout != null &&
                    !RevitExtensions.SupportsCustomSpacing(_doc, layout.Formula))
                {
                    result.Warnings.Add(
                        $"La formula \"{layout.Formula}\" no esta disponible en el modelo. " +
                        "Se repite el estribo barra por barra.");
                    layout = null;
                }
            }

            if (layout != null)
            {
                string reason;
                Rebar single = CreateCircularTieRebar(geometry, element, stirrups,
                    axisRadius, layout.OriginElevation, out reason);
                // A failed single tie stops the segment here; the per-run fallback is not
                // attempted.
                if (single == null)
                {
                    ReportCircularTieFailure(geometry, reason, result);
                    return;
                }

                if (single.IsRebarShapeDriven())
                {
                    RevitExtensions.ThrowCustomSpacingUnsupported(
                        single.GetShapeDrivenAccessor(),
                        layout.Formula, layout.ArrayLength, true, true, true);

                    ApplyPresentation(single, def.Options, view);
                    result.CreatedRebarIds.Add(single.Id);
                    result.StirrupSets += 1;
                    result.StirrupPieces += layout.BarCount;
                    result.AppliedFormulas.Add(layout.Formula);
                    return;
                }

                // Si la forma no admite arreglos se descarta lo creado y cada
                // vuelta se dibuja por separado.
                _doc.Delete(single.Id);
                result.Warnings.Add("La forma del estribo no permite repartir las vueltas por formula.");
            }

            foreach (StirrupRun run in StirrupLayoutTools.MergeAdjacentRuns(runs))
            {
                if (run.Count <= 0) continue;

                string reason;
                Rebar rebar = CreateCircularTieRebar(geometry, element, stirrups,
                    axisRadius, run.StartElevation, out reason);
                if (rebar == null)
                {
                    ReportCircularTieFailure(geometry, reason, result);
                    // One failed run ends the segment; runs after it are not drawn.
                    return;
                }

                if (!rebar.IsRebarShapeDriven())
                {
                    result.Warnings.Add("El estribo circular no es conducido por forma, no se pudo ajustar.");
                    continue;
                }

                ApplyStirrupLayout(rebar.GetShapeDrivenAccessor(), run);
                ApplyPresentation(rebar, def.Options, view);

                result.CreatedRebarIds.Add(rebar.Id);
                result.StirrupSets += 1;
                result.StirrupPieces += run.Count;
            }
        }

        private static void ReportCircularTieFailure(
            ColumnGeometry geometry, string reason, RebarGenerationResult result)
        {
            result.Warnings.Add(
                $"No se pudo crear el estribo circular del pilar {geometry.ColumnName}" +
                (string.IsNullOrWhiteSpace(reason) ? string.Empty : $" ({reason})") +
                ". Revise el tipo de barra, el recubrimiento y el diametro del pilar.");
        }

        /// <summary>
        /// Tries, in order, the chosen shape if it is a closed lapped-circle tie, then every other
        /// such shape in the project sorted by name, then a ring drawn from two arcs. The first bar
        /// that follows the tie circle is returned with an empty reason. On total failure it
        /// returns null and joins every attempt's message into reason.
        /// </summary>
        private Rebar CreateCircularTieRebar(
            ColumnGeometry geometry,
            Element element,
            StirrupDefinition stirrups,
            double axisRadius,
            double elevation,
            out string reason)
        {
            RebarBarType barType = stirrups.BarType;
            XYZ center = geometry.PointAt(0, 0, elevation);
            XYZ basisX = geometry.LocalSystem.BasisX;
            XYZ basisY = geometry.LocalSystem.BasisY;

            // Orden de intentos: la forma elegida, las formas circulares del
            // proyecto y, por ultimo, un aro dibujado por curvas.
            var failures = new System.Collections.Generic.List<string>();

            RebarShape chosen = (stirrups.Shape != null && IsClosedTieShape(stirrups.Shape))
                ? stirrups.Shape
                : null;

            if (chosen != null)
            {
                Rebar attempt = TryCreatePanel(chosen, barType, element, center, basisX, basisY, axisRadius, failures);
                if (attempt != null)
                {
                    reason = string.Empty;
                    return attempt;
                }
            }

            // The chosen shape is excluded here so it is not tried twice.
            foreach (RebarShape found in new FilteredElementCollector(_doc)
                .OfClass(typeof(RebarShape)).Cast<RebarShape>()
                .Where(IsClosedTieShape)
                .Where(s => chosen == null || s.Id != chosen.Id)
                .OrderBy(s => s.Name))
            {
                Rebar attempt = TryCreatePanel(found, barType, element, center, basisX, basisY, axisRadius, failures);
                if (attempt != null)
                {
                    reason = string.Empty;
                    return attempt;
                }
            }

            // A summary note is appended unless a message with this exact prefix is already in the
            // list.
            if (!failures.Any(f => f.StartsWith("forma(s) disponible(s) revisada(s)", StringComparison.Ordinal)))
            {
                failures.Add("el proyecto no trae ninguna forma de barra del estilo panel/lazo que quepa en este pilar");
            }

            Rebar createdNt = TryCreateNt(barType, element, center, basisX, basisY, axisRadius, failures);
            if (createdNt != null)
            {
                reason = string.Empty;
                return createdNt;
            }

            reason = string.Join("; ", failures);
            return null;
        }

        private Rebar TryCreatePanel(
            RebarShape shape,
            RebarBarType barType,
            Element host,
            XYZ center,
            XYZ xAxis,
            XYZ yAxis,
            double axisRadius,
            System.Collections.Generic.List<string> failures)
        {
            Rebar rebar = null;
            try
            {
                // The box reaches the outer edge of the tie. Example: axis radius 20.5 cm and a 1
                // cm bar give a 42 cm square, with its origin 21 cm back along each local axis
                // from the centre.
                double fullWidth = 2.0 * axisRadius + barType.BarModelDiameter;

                // La caja se centra en el eje local del pilar.
                XYZ origin = center - xAxis * (fullWidth * 0.5) - yAxis * (fullWidth * 0.5);
                rebar = Rebar.CreateFromRebarShape(
                    _doc, shape, barType, host, origin, xAxis, yAxis);
                if (rebar == null)
                {
                    failures.Add($"\"{shape.Name}\" no se pudo instanciar");
                    return null;
                }

                if (rebar.IsRebarShapeDriven())
                {
                    rebar.GetShapeDrivenAccessor().ScaleToBox(origin, xAxis * fullWidth, yAxis * fullWidth);
                }

                // Se verifica que la vuelta quede sobre el eje del estribo; si
                // no, se descarta y se prueba otra forma.
                if (BarOnCircle(rebar, center, axisRadius, barType))
                {
                    return rebar;
                }

                // A bar that does not follow the circle is deleted before the next shape is tried,
                // so failed attempts leave nothing behind.
                _doc.Delete(rebar.Id);
                failures.Add($"\"{shape.Name}\" no acompaña la circunferencia del pilar");
            }
            catch (ApplicationException ex)
            {
                if (rebar != null && rebar.IsValidObject) _doc.Delete(rebar.Id);
                failures.Add($"\"{shape.Name}\" no se pudo dibujar: {ex.Message}");
            }

            return null;
        }

        private Rebar TryCreateNt(
            RebarBarType barType,
            Element host,
            XYZ center,
            XYZ xAxis,
            XYZ yAxis,
            double axisRadius,
            System.Collections.Generic.List<string> failures)
        {
            try
            {
                Plane plane = Plane.CreateByOriginAndBasis(center, xAxis, yAxis);
                // Two half arcs on the tie axis radius form the full ring in the column's local
                // plan.
                IList<Curve> best = new List<Curve>
                {
                    Arc.Create(plane, axisRadius, 0, Math.PI),
                    Arc.Create(plane, axisRadius, Math.PI, 2.0 * Math.PI)
                };

                XYZ normalVec = xAxis.CrossProduct(yAxis).Normalize();
                using (var terminations = new BarTerminationsData(_doc))
                {
                    // Both values of the seventh argument are tried, and the first bar that
                    // follows the circle is returned.
                    foreach (bool closeByRaising in new[] { true, false })
                    {
                        Rebar nt = RebarFactory.CreateRebar(
                            _doc, RebarStyle.StirrupTie, barType, host, normalVec, best, terminations,
                            closeByRaising, true);

                        if (nt == null)
                        {
                            failures.Add("Respaldo NT no se pudo crear");
                        }
                        else
                        {
                            if (BarOnCircle(nt, center, axisRadius, barType))
                            {
                                return nt;
                            }

                            // The name of the shape Revit matched is used in the failure message,
                            // or NT when none resolves.
                            string shapeName =
                                (_doc.GetElement(nt.GetShapeId()) as RebarShape)?.Name ?? "NT";
                            _doc.Delete(nt.Id);
                            failures.Add($"{shapeName} no acompaña la circunferencia del pilar");
                        }
                    }
                }
            }
            catch (ApplicationException ex)
            {
                failures.Add($"Respaldo NT no se pudo dibujar: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Indica si la vuelta creada acompaña la circunferencia: cada punto de
        /// su eje queda sobre el radio del estribo y a la cota del centro.
        /// </summary>
        private static bool BarOnCircle(
            Rebar rebar, XYZ center, double axisRadius, RebarBarType barType)
        {
            IList<Curve> centerline;
            try
            {
                // The centreline excludes hooks, so only the loop itself is tested.
                centerline = rebar.GetCenterlineCurves(
                    false, true, false, MultiplanarOption.IncludeAllMultiplanarCurves, 0);
            }
            catch (ApplicationException)
            {
                // Sin eje no puede juzgarse; se acepta.
                return true;
            }

            if (centerline == null || centerline.Count == 0)
            {
                return false;
            }

            // Example: a 1 cm tie allows 1.5 cm of deviation; thin bars keep at least 1 cm.
            double slack = Math.Max(Units.CmToFeet(1.0), barType.BarModelDiameter * 1.5);

            foreach (Curve pieza in centerline)
            {
                foreach (XYZ p in pieza.Tessellate())
                {
                    double dx = p.X - center.X;
                    double dy = p.Y - center.Y;
                    // Radial distance is measured in world X and Y, and the height against the
                    // centre's Z.
                    double radial = Math.Sqrt(dx * dx + dy * dy);

                    // One tessellated point outside the slack, radially or in height, rejects the
                    // bar.
                    if (Math.Abs(radial - axisRadius) > slack || Math.Abs(p.Z - center.Z) > slack)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Un estribo cerrado es una forma de estribo definida como circulo
        /// traslapado.
        /// </summary>
        private static bool IsClosedTieShape(RebarShape shape)
        {
            try
            {
                // Only shapes of StirrupTie style defined by an arc of type LappedCircle qualify;
                // any other definition, or a Revit API error while reading it, returns false.
                if (shape.RebarStyle == RebarStyle.StirrupTie &&
                    shape.GetRebarShapeDefinition() is RebarShapeDefinitionByArc arc)
                {
                    return arc.Type == RebarShapeDefinitionByArcType.LappedCircle;
                }
            }
            catch (ApplicationException)
            {
                return false;
            }

            return false;
        }

        // =====================================================================
        // Aplicación de layouts y presentación de los estribos
        // =====================================================================
        private static void ApplyStirrupLayout(
            RebarShapeDrivenAccessor accessor,
            StirrupRun run)
        {
            // A single tie uses a single layout, since a number-with-spacing layout needs more
            // than one bar; callers skip counts of zero or less.
            if (run.Count == 1)
            {
                accessor.SetLayoutAsSingle();
                return;
            }

            // The three true flags are passed unchanged for every multi-tie run.
            accessor.SetLayoutAsNumberWithSpacing(run.Count, run.Spacing, true, true, true);
        }

        private static void ApplyPresentation(Rebar rebar, RebarOptions options, View3D view)
        {
            // Templates are skipped, and a view that rejects the setting is ignored so
            // presentation never blocks creation.
            if (view != null && !view.IsTemplate)
            {
                try
                {
                    rebar.SetUnobscuredInView(view, options.UnobscuredInView);
                }
                catch (ApplicationException) { }
            }

            if (string.IsNullOrWhiteSpace(options.PartitionName)) return;

            // The parameter is found by its exact localised name and set only when it exists, is
            // writable and holds text; otherwise the partition is quietly left unset.
            Parameter partitionParameter = rebar.LookupParameter("Partición");
            if (partitionParameter != null && !partitionParameter.IsReadOnly &&
                partitionParameter.StorageType == StorageType.String)
            {
                partitionParameter.Set(options.PartitionName);
            }
        }
    }
}
