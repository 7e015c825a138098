/*
 * Resolves reinforcing meshes for foundations and creates them as Revit rebar. SolveMesh and
 * SolveAll only calculate: from FoundationGeometry and the definition they return centred bar sets
 * (elevation, count, first offset, length), which the preview can draw as well. Generate validates
 * the definition and then calls CreateOne for each foundation. CreateOne solves the sets again and
 * passes each one to CreateSet, which builds one curve-based rebar and lays it out by count and
 * spacing. Everything runs in one transaction that rolls back on any exception, while a missing
 * foundation, an empty solve or a rebar that fails to build only adds a warning.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace MelteLor
{
    /// <summary>
    /// Calcula la malla resuelta de una cimentación, genera las barras y las crea en una
    /// transacción atómica.
    ///
    /// <para>Las barras se crean a partir de curvas con el propio elemento como host. El
    /// orden de la malla se fija después con
    /// <c>ShapeDrivenAccessor.SetLayoutAsNumberWithSpacing</c>.</para>
    /// </summary>
    public sealed class FoundationRebarService
    {
        // Tolerancia para escalares en pies.
        private const double Tolerance = 1e-6;

        /// <summary>
        /// Document used to look up foundations and to open the transaction.
        /// </summary>
        private readonly Document _doc;

        public FoundationRebarService(Document document)
        {
            _doc = document ?? throw new ArgumentNullException(nameof(document));
        }

        /// <summary>
        /// Calcula la malla de un sentido de una capa sobre un elemento, sin tocar Revit.
        /// Es la misma matemática que usa la creación: la
        /// previsualización y la creación real no pueden divergir.
        /// <para>Lanza si los recubrimientos no dejan sitio a la barra.</para>
        /// </summary>
        public static MeshBarSet SolveMesh(FoundationGeometry geometry,
                                           FoundationRebarDefinition definition,
                                           MeshLayer layer, MeshDirection direction)
        {
            var mesh = definition.Mesh(layer);
            // A disabled layer or direction returns null rather than throwing, so SolveAll can
            // simply skip it.
            if (!mesh.Enabled) return null;

            var run = mesh.Run(direction);
            // Spacing at or below tolerance counts as disabled, which also keeps the count
            // division below away from zero.
            if (!run.Enabled || run.BarType == null || run.Spacing <= Tolerance) return null;

            // 1) Recubrimientos y cotas.
            var coverBottom = definition.Options.CoverBottomOverride ?? geometry.CoverBottom;
            // Each cover takes the option override when it has a value and otherwise uses the
            // foundation's own cover.
            var coverTop    = definition.Options.CoverTopOverride ?? geometry.CoverTop;
            var coverSides  = definition.Options.CoverSidesOverride ?? geometry.CoverSides;
            var barDiameter = run.BarType.BarModelDiameter;

            // 2) Cota de la capa: el recubrimiento de diseño y, si hay dos sentidos,
            //    el diámetro de la barra que va por debajo/encima (la primera).
            //    Estratificado por `OuterDirection`.
            var otherDirection = direction == MeshDirection.X ? MeshDirection.Y : MeshDirection.X;
            // Diameter of the crossing bar, used only when that run is enabled and has a bar type;
            // otherwise 0.
            var outerDiameter = mesh.Run(otherDirection).Enabled
                && mesh.Run(otherDirection).BarType != null
                ? mesh.Run(otherDirection).BarType.BarModelDiameter
                : 0.0;

            // The outer direction rests directly on the cover, and the inner direction is moved
            // inward by the outer bar's diameter.
            var offsetFromFace = mesh.OuterDirection == direction ? 0.0 : outerDiameter;

            // For example, a bottom layer with cover 0.25, an outer bar of 0.05 and an inner bar
            // of 0.04 puts the inner centreline at bottom + 0.25 + 0.05 + 0.02 = bottom + 0.32 ft.
            var centerlineElevation = layer == MeshLayer.Bottom
                ? geometry.BottomElevation + coverBottom + offsetFromFace + barDiameter * 0.5
                : geometry.TopElevation - coverTop - offsetFromFace - barDiameter * 0.5;

            // 3) Luz libre de la propia barra, entre el recubrimiento de canto y arranque.
            var alongLength = geometry.LengthAlong(direction);
            // For example, a 10 ft side with 0.25 ft side cover gives a 9.5 ft bar running from
            // -4.75 to +4.75 around the centre.
            var barLength   = alongLength - 2.0 * coverSides;
            if (barLength <= Tolerance)
                throw new InvalidOperationException(
                    "La cimentación es demasiado estrecha para el recubrimiento lateral " +
                    $"({Units.FeetToCm(coverSides):0.#} cm por arista) en su lado de " +
                    $"{Units.FeetToCm(alongLength):0.#} cm ({direction}).");

            // 4) Número de barras y primer offset.
            var acrossSpan = geometry.SpanAcross(direction);
            // Room left for bar centres across the span: each side loses the cover plus half a
            // bar.
            var availableSpan = acrossSpan - 2.0 * (coverSides + barDiameter * 0.5);
            // A span that is slightly negative, within tolerance, is still accepted and yields a
            // single bar.
            if (availableSpan < -Tolerance)
                throw new InvalidOperationException(
                    $"La luz ({Units.FeetToCm(acrossSpan):0.#} cm) no alcanza para una barra; " +
                    "revise el recubrimiento lateral o la dirección que se corta.");

            // For example, an available span of 1.45 with spacing 0.5 gives floor(2.9) + 1 = 3
            // bars; the added tolerance keeps exact multiples such as 1.5/0.5 from rounding down
            // to one bar fewer.
            int count = availableSpan <= Tolerance
                ? 1
                : (int)Math.Floor(availableSpan / run.Spacing + Tolerance) + 1;

            // Centres the group on 0; 3 bars at 0.5 give a first offset of -0.5, so the bars sit
            // at -0.5, 0 and 0.5.
            double startOffset = -((count - 1) * run.Spacing) * 0.5;

            // StartCoordinate is -barLength/2, so the bar length is centred as well.
            return new MeshBarSet
            {
                Layer = layer,
                Direction = direction,
                BarType = run.BarType,
                Elevation = centerlineElevation,
                FirstOffset = startOffset,
                Spacing = run.Spacing,
                Count = count,
                StartCoordinate = -barLength * 0.5,
                BarLength = barLength,
                UseHooks = run.UseHooks,
                HookType = run.HookType
            };
        }

        /// <summary>
        /// Resuelve todos los sentidos/capas habilitados de una cimentación. Un sentido
        /// deshabilitado simplemente se omite.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<MeshBarSet> SolveAll(
            FoundationGeometry geometry, FoundationRebarDefinition definition)
        {
            var result = new System.Collections.Generic.List<MeshBarSet>();
            // Order is bottom then top, and within each layer the outer then the inner direction;
            // creation and preview both follow this order.
            foreach (var layer in new[] { MeshLayer.Bottom, MeshLayer.Top })
            {
                var outer = definition.Mesh(layer).OuterDirection;
                var inner = outer == MeshDirection.X ? MeshDirection.Y : MeshDirection.X;
                foreach (var direction in new[] { outer, inner })
                {
                    var set = SolveMesh(geometry, definition, layer, direction);
                    if (set != null) result.Add(set);
                }
            }
            return result;
        }

        /// <summary>
        /// Genera la malla sobre las cimentaciones indicadas, envuelto en una transacción
        /// atómica: ante un error se deshace todo y nunca se deja la cimentación con
        /// barras a medias.
        /// </summary>
        public FoundationRebarResult Generate(IReadOnlyList<FoundationGeometry> foundations,
                                              FoundationRebarDefinition definition,
                                              View3D presentationView = null)
        {
            if (foundations == null) throw new ArgumentNullException(nameof(foundations));
            if (definition == null) throw new ArgumentNullException(nameof(definition));

            // Validation runs before the transaction opens, so an invalid definition throws with
            // the model untouched, one issue per line.
            var issues = definition.Validate();
            if (issues.Count > 0)
                throw new InvalidOperationException(string.Join(Environment.NewLine, issues));

            var result = new FoundationRebarResult();

            // One transaction covers every foundation, so a failure on any of them also undoes the
            // ones already created.
            using (var transaction = new Transaction(_doc, "AL-2 A205 Refuerzo Cimentación"))
            {
                transaction.Start();
                try
                {
                    foreach (var geometry in foundations)
                        CreateOne(geometry, definition, presentationView, result);
                    transaction.Commit();
                }
                catch
                {
                    // The state is checked before rolling back, and the original exception is
                    // rethrown to the caller.
                    if (transaction.HasStarted() && !transaction.HasEnded())
                        transaction.RollBack();
                    throw;
                }
            }
            return result;
        }

        private void CreateOne(FoundationGeometry geometry,
                               FoundationRebarDefinition definition,
                               View3D view,
                               FoundationRebarResult result)
        {
            // The element is looked up again by id; a missing one only adds a warning and the
            // remaining foundations continue.
            var foundation = _doc.GetElement(geometry.FoundationId);
            if (foundation == null)
            {
                result.Warnings.Add($"La cimentación {geometry.Name} ya no existe en el documento.");
                return;
            }

            // SolveAll can throw for a foundation that is too narrow, and that exception rolls
            // back the whole Generate.
            var sets = SolveAll(geometry, definition);
            if (sets.Count == 0)
            {
                result.Warnings.Add($"La cimentación {geometry.Name} no tiene ninguna capa o sentido habilitado.");
                return;
            }

            foreach (var set in sets)
                CreateSet(geometry, foundation, set, definition, view, result);

            // Counts only foundations that got as far as creating sets; the warning paths above
            // are not counted.
            result.FoundationsProcessed++;
        }

        private void CreateSet(FoundationGeometry geometry, Element foundation,
                               MeshBarSet set, FoundationRebarDefinition definition,
                               View3D view, FoundationRebarResult result)
        {
            // Curva recta del tamaño de una barra y una sola capa.
            var barAxis = geometry.DirectionOf(set.Direction);
            // Bars are spread along the local axis perpendicular to themselves: X bars along
            // BasisY, Y bars along BasisX.
            var spacingAxis = set.Direction == MeshDirection.X
                ? geometry.LocalSystem.BasisY
                : geometry.LocalSystem.BasisX;

            double x, y;
            // First bar start in local x/y: the along coordinate is StartCoordinate and the across
            // coordinate is FirstOffset, swapped for Y bars. For example, X bars give (-4.75,
            // -0.5).
            if (set.Direction == MeshDirection.X)
            {
                var along = set.StartCoordinate;
                var across = set.FirstOffset;
                x = along; y = across;
            }
            else
            {
                var across = set.FirstOffset;
                var along = set.StartCoordinate;
                x = across; y = along;
            }
            double endX, endY;
            // The end point moves BarLength along the bar and keeps the same across offset.
            if (set.Direction == MeshDirection.X)
            {
                var across = set.FirstOffset;
                var along = set.StartCoordinate + set.BarLength;
                endX = along; endY = across;
            }
            else
            {
                var across = set.FirstOffset;
                var along = set.StartCoordinate + set.BarLength;
                endX = across; endY = along;
            }

            var start = geometry.PointAt(x, y, set.Elevation);
            var end = geometry.PointAt(endX, endY, set.Elevation);
            var curve = Line.CreateBound(start, end);

            // Only the first bar of the set is modelled as a curve; the others come from the
            // layout applied after creation.
            var curves = new List<Curve> { curve };

            // The orientation compares spacing×bar with the face normal (up for the bottom layer,
            // down for the top): a positive dot product gives Left, otherwise Right.
            var normal = spacingAxis.CrossProduct(barAxis);
            var faceNormal = set.Layer == MeshLayer.Bottom ? XYZ.BasisZ : -XYZ.BasisZ;
            var orientation = normal.DotProduct(faceNormal) > 0
                ? RebarHookOrientation.Left
                : RebarHookOrientation.Right;
            // An invalid id at both ends means the bar is created without hooks.
            var ganchoId = set.UseHooks && set.HookType != null
                ? set.HookType.Id
                : ElementId.InvalidElementId;

            Rebar rebar;
            using (var terminations = new BarTerminationsData(_doc))
            {
                terminations.HookTypeIdAtStart = ganchoId;
                terminations.HookTypeIdAtEnd = ganchoId;
                terminations.TerminationOrientationAtStart = orientation;
                terminations.TerminationOrientationAtEnd = orientation;

                rebar = global::Annotations.RebarFactory.CreateRebar(
                    _doc, RebarStyle.Standard, set.BarType, foundation,
                    spacingAxis, curves, terminations,
                    true, true);
            }
            // A null result adds a warning and skips only this set; the transaction continues.
            if (rebar == null)
            {
                result.Warnings.Add($"Revit no pudo generar la barra {set.Describe()}");
                return;
            }
            // Only shape-driven rebar with more than one bar gets a layout of Count positions at
            // Spacing, on the normal side, keeping the first and last bars.
            if (rebar.IsRebarShapeDriven() && set.Count > 1)
            {
                var accessor = rebar.GetShapeDrivenAccessor();
                accessor.SetLayoutAsNumberWithSpacing(set.Count, set.Spacing, true, true, true);
            }
            // Presentation runs before the totals, and the set's count and steel length are added
            // to the result.
            FoundationRebarService.ApplyPresentation(rebar, definition.Options, view);
            result.CreatedRebarIds.Add(rebar.Id);
            result.BarSets++;
            result.TotalBars += set.Count;
            result.TotalSteelLength += set.TotalSteelLength;
        }

        /// <summary>
        /// Lo no esencial por barra, tolerante a fallos concretos: la visibilidad sin
        /// obstrucción se omite en vistas plantilla y se ignoran los errores de la API al
        /// aplicarla; la partición solo se aplica si el proyecto trae el parámetro.
        /// </summary>
        private static void ApplyPresentation(Rebar rebar, FoundationRebarOptions options, View3D view)
        {
            // Template views are skipped, and a Revit API failure here is swallowed so that it
            // cannot roll back the rebar already created.
            if (view != null && !view.IsTemplate)
            {
                try { rebar.SetUnobscuredInView(view, options.UnobscuredInView); }
                catch (Autodesk.Revit.Exceptions.ApplicationException) { }
            }
            // An empty or whitespace partition name leaves the parameter untouched.
            if (string.IsNullOrWhiteSpace(options.PartitionName)) return;

            // The parameter is looked up by name and set only when it exists, is writable and
            // stores text.
            var p = rebar.LookupParameter("Nombre de partición");
            if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String)
                p.Set(options.PartitionName);
        }
    }
}
