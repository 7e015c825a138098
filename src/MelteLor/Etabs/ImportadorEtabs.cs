/*
 * Imports a parsed model into a Revit document in a fixed order. It first scans existing instances
 * for marked comments so that earlier imports are skipped and their plan positions recalled. It
 * then optionally turns plate groups into columns and creates column section types. After that it
 * runs each enabled category through ImportBatch inside one TransactionGroup, which Assimilate
 * merges into a single undo entry. ImportBatch tries a category in one transaction and, if that
 * commit fails, retries each item in its own transaction. All counts and warnings build up in a
 * shared Resultado, and failures are gathered by a FailureCollector rather than shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Messages = global::Resources.Messages;

namespace MelteLor.Etabs
{
    /// <summary>
    /// Importa en Revit un modelo de ETABS: niveles, ejes, columnas, vigas, diagonales, placas, muros, losas y aberturas.
    /// </summary>
    public static partial class ImportadorEtabs
    {
        /// <summary>Las cotas y los ejes vienen en el modelo en metros; Revit trabaja en pies.</summary>
        private const double FeetPerMeter = 3.280839895013123;

        /// <summary>Marca del comentario con el que quedan marcados los elementos creados al importar.</summary>
        private const string Marca = "ETABS: ";

        /// <summary>
        /// Prefijo del comentario que marca con su archivo los elementos creados al importar.
        /// </summary>
        private const string MarcaArchivo = "ETABS[";

        /// <summary>
        /// Tolerancia vertical, en pies.
        /// </summary>
        private const double HolguraSitio = 0.9842519685039368;

        /// <summary>
        /// Accepts either the plain mark or the per-file mark. Null gives false, and the ordinal
        /// comparison means a mark in a different letter case does not match.
        /// </summary>
        private static bool IsEtabsLabel(string? t) => t != null
            && (t.StartsWith(Marca, StringComparison.Ordinal) || t.StartsWith(MarcaArchivo, StringComparison.Ordinal));

        /// <summary>
        /// Pasa un comentario con la marca por archivo a la marca antigua; cualquier otro queda tal cual.
        /// </summary>
        private static string NormalizeLabel(string t)
        {
            // Only per-file marks are rewritten. Plain-mark and unmarked comments pass through
            // unchanged, which lets ExtractLabelName treat both mark forms alike.
            if (!t.StartsWith(MarcaArchivo, StringComparison.Ordinal)) return t;

            // The file name ends at the first "] ". If no such text is found, the comment is
            // returned whole.
            int c = t.IndexOf("] ", StringComparison.Ordinal);
            return c >= 0 ? Marca + t.Substring(c + 2) : t;
        }

        /// <summary>El comentario sin la marca, si la lleva; en caso contrario, tal cual.</summary>
        private static string ExtractLabelName(string t)
        {
            // Normalizing first strips a per-file mark the same way as the plain one.
            string sd = NormalizeLabel(t);
            // A comment without either mark comes back whole, so it can still serve as a placement
            // key.
            return sd.StartsWith(Marca, StringComparison.Ordinal) ? sd.Substring(Marca.Length) : sd;
        }

        /// <summary>Centro en planta de un elemento, en pies; <c>null</c> si no tiene localización.</summary>
        private static XYZ? GetElementCenter(Element el)
        {
            // Reading Location or evaluating a curve can throw. Any exception falls through to the
            // bounding box instead of aborting the caller's scan of the document.
            try
            {
                // Z is always zeroed, so centers are compared in plan only.
                if (el.Location is LocationPoint p) return new XYZ(p.Point.X, p.Point.Y, 0);
                // Only bound curves are evaluated. Parameter 0.5 with normalized set to true is
                // the curve's midpoint.
                if (el.Location is LocationCurve c && c.Curve is { IsBound: true } k)
                {
                    XYZ m = k.Evaluate(0.5, true);
                    return new XYZ(m.X, m.Y, 0);
                }
            }
            catch (Exception)
            {
                // Sin más datos.
            }

            // This is the fallback for elements with no point location or bound curve. A null view
            // asks for the model bounding box, and a missing box gives null so that no placement
            // is stored.
            var bb = el.get_BoundingBox(null);
            return bb == null ? null : new XYZ((bb.Min.X + bb.Max.X) / 2, (bb.Min.Y + bb.Max.Y) / 2, 0);
        }

        /// <summary>Centro en planta del rectángulo que envuelve unos puntos en metros, en pies.</summary>
        private static XYZ PuntoMedio(List<(double x, double y)> pts)
            => new XYZ(
                (pts.Min(p => p.x) + pts.Max(p => p.x)) / 2 * FeetPerMeter,
                (pts.Min(p => p.y) + pts.Max(p => p.y)) / 2 * FeetPerMeter,
                0);

        /// <summary>Importa el modelo en el documento y devuelve lo creado junto con los avisos.</summary>
        public static Resultado Importar(Document doc, LectorE2k.Modelo m, Opciones op)
        {
            // One ImportRun carries the document, model, options, result and name resolver,
            // so every step delegate passed below shares the same state.
            var t = new ImportRun();
            t.doc = doc;
            t.Model = m;
            t.Options = op;
            t.Result = new Resultado();
            t.NameResolver = new ImportContext();

            // A null model file name is replaced by a placeholder message before Path.GetFileName
            // drops any folder. For example, a path ending in model.e2k gives the prefix
            // "ETABS[model.e2k] ".
            string archivo = Path.GetFileName(t.Model.Archivo ?? Messages.NoFileName());
            // An empty file name leaves Prefijo unset.
            if (archivo.Length > 0)
            {
                t.NameResolver.Prefijo = MarcaArchivo + archivo + "] ";
            }
            t.NameResolver.Cero = MelteLor.Instalaciones.CajasRegistroCommand.GetLevelOffset(t.doc);

            // Scans every instance once, before any transaction. Each marked comment is recorded
            // in Hechos, and its plan center is stored under the name with the mark stripped.
            foreach (Element el in new FilteredElementCollector(t.doc).WhereElementIsNotElementType())
            {
                string? comentario = el.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString();
                if (comentario != null && IsEtabsLabel(comentario))
                {
                    // The raw comment, including any per-file mark, is what goes into Hechos.
                    t.NameResolver.Hechos.Add(comentario);
                    XYZ? centro = GetElementCenter(el);
                    if (centro != null)
                    {
                        // Placements are keyed by the bare name, so items saved under either mark
                        // form share one key.
                        t.NameResolver.AddPlacement(ExtractLabelName(comentario), centro);
                    }
                }
            }

            // In plate-as-column mode, each plate group is first tried as one element. Groups that
            // are not a single plate, or whose import returns false, are split into columns queued
            // in PlacasPilar for the plates step below.
            if (t.Options.Placas && t.Options.PlacasComoPilar)
            {
                foreach (List<LectorE2k.Placa> grupo in LectorE2k.GruposDePlacas(t.Model.Placas))
                {
                    if (!LectorE2k.EsUnaPlaca(grupo) || !ImportPlateGroup(t.doc, grupo, t.NameResolver, t.Result))
                    {
                        t.NameResolver.PlacasPilar.AddRange(LectorE2k.PlacasComoColumnas(grupo));
                    }
                }
            }

            if (t.Options.Columnas)
            {
                // Only contour sections are kept, and they are deduplicated by section name. This
                // imports each section once even when many columns share it.
                IEnumerable<LectorE2k.SeccionPortico> secciones = t.Model.Columnas
                    .Select(DelegateCache.Instance.GetColumnSection)
                    .Where(DelegateCache.Instance.IsContourSection);
                foreach (LectorE2k.SeccionPortico seccion in Enumerable.DistinctBy(secciones, DelegateCache.Instance.GetSectionName))
                {
                    ImportFrameSection(t.doc, seccion, t.NameResolver, t.Result);
                }
            }

            // Every step below commits or fails on its own transaction. Assimilate later merges
            // all of them into one undo entry.
            using (var grupo = new TransactionGroup(t.doc, Messages.ImportGroupName()))
            {
                grupo.Start();
                // The preparation step runs before any element batch. A failed commit here only
                // adds a warning, and the batches still run.
                RunInTransaction(t.doc, Messages.PreparationStep(), t.Result, t.ImportAll);

                if (t.Options.Columnas)
                {
                    // Each ImportBatch call passes a key for duplicate detection, a label for
                    // messages, a creator, a counter and an optional plan point.
                    ImportBatch<LectorE2k.Columna>(t.doc, Messages.ColumnsStep(), t.Model.Columnas, t.ColumnKey,
                        DelegateCache.Instance.BuildColumnLabel, t.CanImportColumn, t.AddColumnCount, t.NameResolver, t.Result,
                        DelegateCache.Instance.BuildColumnPoint);
                }
                // Runs only when plate groups were split into columns above.
                if (t.NameResolver.PlacasPilar.Count > 0)
                {
                    ImportBatch<LectorE2k.Columna>(t.doc, Messages.PlatesStep(), t.NameResolver.PlacasPilar, t.ColumnLookupKey,
                        DelegateCache.Instance.BuildColumnLabelShort, t.IsColumnValid, t.AddPlateCount, t.NameResolver, t.Result,
                        DelegateCache.Instance.BuildColumnPointAlt);
                }
                // Runs only when the resolver holds queued shaped plates.
                if (t.NameResolver.PlacasForma.Count > 0)
                {
                    ImportBatch<PlacedForm>(t.doc, Messages.PlatesStep(), t.NameResolver.PlacasForma, t.WallKey,
                        DelegateCache.Instance.BuildPointItemLabel, t.CanImportWall, t.AddWallPlateCount, t.NameResolver, t.Result,
                        DelegateCache.Instance.BuildPointItemPoint);
                }
                if (t.Options.Vigas)
                {
                    ImportBatch<LectorE2k.Viga>(t.doc, Messages.BeamsStep(), t.Model.Vigas, t.BeamKey,
                        DelegateCache.Instance.BuildBeamLabel, t.CanImportBeam, t.AddBeamCount, t.NameResolver, t.Result,
                        DelegateCache.Instance.BuildBeamPoint);
                }
                if (t.Options.Diagonales)
                {
                    ImportBatch<LectorE2k.Viga>(t.doc, Messages.BracesStep(), t.Model.Diagonales, t.BeamLookupKey,
                        DelegateCache.Instance.BuildBeamLabelAlt, t.CanImportBrace, t.AddDiagonalCount, t.NameResolver, t.Result,
                        DelegateCache.Instance.BuildBeamPointAlt);
                }
                // Plates are imported this way only when they were not turned into columns, so the
                // two plate modes never both run.
                if (t.Options.Placas && !t.Options.PlacasComoPilar)
                {
                    ImportBatch<LectorE2k.Placa>(t.doc, Messages.PlatesStep(), t.Model.Placas, t.PlateKey,
                        DelegateCache.Instance.BuildPlateLabel, t.CanImportPlate, t.AddPlateTotal, t.NameResolver, t.Result,
                        DelegateCache.Instance.BuildPlatePoint);
                }
                if (t.Options.Muros)
                {
                    ImportBatch<LectorE2k.Placa>(t.doc, Messages.WallsStep(), t.Model.Muros, t.PlateLookupKey,
                        DelegateCache.Instance.BuildPlateLabelAlt, t.CanImportWallPlate, t.AddWallCount, t.NameResolver, t.Result,
                        DelegateCache.Instance.BuildPlatePointAlt);
                }
                if (t.Options.Losas)
                {
                    // LosaContext wraps the shared context so the opening check can use the slab
                    // map built next.
                    var losa = new LosaContext();
                    losa.Context = t;
                    ImportBatch<LectorE2k.Losa>(losa.Context.doc, Messages.SlabsStep(), losa.Context.Model.Losas, losa.Context.SlabKey,
                        DelegateCache.Instance.BuildSlabLabel, losa.Context.CanImportSlab, losa.Context.AddSlabCount,
                        losa.Context.NameResolver, losa.Context.Result, DelegateCache.Instance.BuildSlabPoint);

                    // Floors are collected after the slab batch commits, so slabs just created are
                    // included. Floors are keyed by their name, and on duplicates the first one
                    // found wins.
                    losa.losas = new FilteredElementCollector(losa.Context.doc).OfClass(typeof(Floor)).Cast<Floor>()
                        .Select(DelegateCache.Instance.PairFloorWithName)
                        .Where(DelegateCache.Instance.HasEtabsLabel)
                        .GroupBy(DelegateCache.Instance.GetFloorEntryName, StringComparer.Ordinal)
                        .ToDictionary(g => g.Key, g => g.First().Item1, StringComparer.Ordinal);

                    // Openings are filtered through IsOpeningOnSlab against that map, and no plan
                    // point is passed for them.
                    ImportBatch<LectorE2k.Abertura>(losa.Context.doc, Messages.OpeningsStep(), losa.Context.Model.Aberturas, losa.Context.OpeningKey,
                        DelegateCache.Instance.BuildOpeningLabel, losa.IsOpeningOnSlab, losa.Context.AddOpeningCount,
                        losa.Context.NameResolver, losa.Context.Result, null);
                }

                // Sections are handled last, after every element batch.
                MelteLor.Comun.Avance.Paso(Messages.FinishingProgress());
                RunInTransaction(t.doc, Messages.FinalStep(), t.Result, t.ImportSections);
                // After Assimilate, the rest only adds warnings to Resultado and does not touch
                // the document.
                grupo.Assimilate();

                if (t.NameResolver.PlacasForma.Count > 0)
                {
                    // The warning joins the number of shaped plates with the number of their
                    // distinct names.
                    t.Result.Avisos.Add(string.Format(Messages.ShapedPlatesWarning(), t.NameResolver.PlacasForma.Count)
                        + string.Format(Messages.ShapedPlateNamesWarning(), t.NameResolver.NombresForma.Count));
                }
                if (t.Options.Vigas && t.Options.Losas)
                {
                    // Counts matching beams in the whole model, not only the ones created in this
                    // run.
                    int sobreLosa = t.Model.Vigas.Count(t.IsConcreteBeamOnSlab);
                    if (sobreLosa > 0)
                    {
                        t.Result.Avisos.Add(string.Format(Messages.BeamsOnSlabsWarning(), sobreLosa) + Messages.BeamsOnSlabsHint());
                    }
                }
                if (t.Result.Uniones > 0)
                {
                    t.Result.Avisos.Add(string.Format(Messages.JoinsWarning(), t.Result.Uniones));
                }
                if (t.Result.Separados > 0)
                {
                    t.Result.Avisos.Add(string.Format(Messages.SeparatedWarning(), t.Result.Separados));
                }
                if (t.Result.Repetidos > 0)
                {
                    // The repeats warning is inserted at index 0 so it appears first.
                    t.Result.Avisos.Insert(0, string.Format(Messages.RepeatedWarning(), t.Result.Repetidos) + Messages.RepeatedHint());
                }
                return t.Result;
            }
        }

        /// <summary>Abre una transacción que recoge sus fallos en lugar de mostrarlos.</summary>
        private static (Transaction, FailureCollector) StartTransaction(Document doc, string nombre)
        {
            // Revit shows the transaction name with the prefix, which is also the label used for
            // undo.
            var tx = new Transaction(doc, Messages.TransactionPrefix() + nombre);
            var fallos = new FailureCollector();
            FailureHandlingOptions opciones = tx.GetFailureHandlingOptions();
            // FailureCollector acts as the preprocessor, so failures are recorded in Errores and
            // Separados instead of reaching the user.
            opciones.SetFailuresPreprocessor(fallos);
            // Clearing after rollback drops the failure messages of a rolled-back transaction.
            opciones.SetClearAfterRollback(true);
            tx.SetFailureHandlingOptions(opciones);
            // The transaction is returned already started, and the caller must commit it and
            // dispose it.
            tx.Start();
            return (tx, fallos);
        }

        private static void RunInTransaction(Document doc, string nombre, Resultado r, Action accion)
        {
            var (tx, fallos) = StartTransaction(doc, nombre);
            using (tx)
            {
                accion();
                // A failed commit adds one warning with the step name and its distinct errors.
                // Exceptions from accion are not caught here, so they propagate and disposing
                // rolls the step back.
                if (tx.Commit() != TransactionStatus.Committed)
                {
                    r.Avisos.Add(nombre + Messages.FailedSeparator() + string.Join(Messages.ListSeparator(), fallos.Errores.Distinct()) + Messages.FailedClose());
                }
            }
        }

        /// <summary>
        /// Crea en una sola transacción los elementos aún no importados; si no se confirma, los reintenta uno a uno.
        /// </summary>
        private static void ImportBatch<T>(Document doc, string nombre, List<T> items, Func<T, string> clave, Func<T, string> etiqueta,
            Func<T, bool> crear, Action<int> contar, ImportContext c, Resultado r, Func<T, XYZ>? lugar = null)
        {
            var lote = new BatchItems<T>();
            lote.Resolver = c;
            lote.clave = clave;
            lote.lugar = lugar;
            // Items rejected by IsPending count as repeats. For example, 12 columns with 3 already
            // present give Repetidos += 3 and leave 9 pending.
            List<T> pendientes = items.Where(lote.IsPending).ToList();
            r.Repetidos += items.Count - pendientes.Count;
            // With nothing pending, no transaction is opened and contar is never called.
            if (pendientes.Count == 0) return;

            var errores = new List<string>();
            int hechos = 0;
            int n = 0;
            var (tx, fallos) = StartTransaction(doc, nombre);
            using (tx)
            {
                foreach (T item in pendientes)
                {
                    // The test uses n before the increment, so progress appears at items 1, 11, 21
                    // and so on.
                    if (n++ % 10 == 0)
                    {
                        MelteLor.Comun.Avance.Paso(string.Format(Messages.BatchProgress(), nombre, n, pendientes.Count));
                    }
                    try
                    {
                        if (crear(item)) hechos++;
                    }
                    catch (Exception ex) when (!(ex is OperationCanceledException))
                    {
                        // Cancellation is excluded from the filter so it escapes and stops the
                        // import. Other exceptions become warnings tagged with the item label, and
                        // the loop continues.
                        errores.Add(etiqueta(item) + Messages.ErrorSeparator() + ex.Message);
                    }
                }

                // On success every pending key is marked done, including items whose creator
                // returned false or threw, so a rerun does not retry them.
                if (tx.Commit() == TransactionStatus.Committed)
                {
                    r.Separados += fallos.Separados;
                    contar(hechos);
                    r.Avisos.AddRange(errores);
                    foreach (T item in pendientes)
                    {
                        lote.Resolver.Hechos.Add(lote.clave(item));
                    }
                    return;
                }
            }

            // The batch commit failed and everything in it was rolled back. Counts restart and
            // each item is retried in its own transaction.
            hechos = 0;
            // Cruzadas is emptied so entries from the rolled-back pass do not carry into the
            // retries.
            lote.Resolver.Cruzadas.Clear();
            foreach (T item in pendientes)
            {
                var (txItem, fallosItem) = StartTransaction(doc, etiqueta(item));
                using (txItem)
                {
                    string? error = null;
                    bool creado = false;
                    MelteLor.Comun.Avance.Paso(nombre + Messages.ItemProgressOpen() + etiqueta(item) + Messages.ItemProgressClose());
                    try
                    {
                        creado = crear(item);
                    }
                    catch (Exception ex) when (!(ex is OperationCanceledException))
                    {
                        error = ex.Message;
                    }

                    // An item is marked done only when its own transaction commits. An item that
                    // threw but still committed is marked done and also warned about.
                    if (txItem.Commit() == TransactionStatus.Committed)
                    {
                        if (creado) hechos++;
                        lote.Resolver.Hechos.Add(lote.clave(item));
                        r.Separados += fallosItem.Separados;
                    }
                    else if (error == null)
                    {
                        // The commit failed without an exception, so the collector's distinct
                        // failure messages become the warning.
                        error = string.Join(Messages.ListSeparator(), fallosItem.Errores.Distinct());
                    }

                    if (error != null)
                    {
                        r.Avisos.Add(etiqueta(item) + Messages.ErrorSeparator() + error);
                    }
                }
            }
            // Only items whose creator returned true and whose transaction committed are counted.
            contar(hechos);
        }

        /// <summary>Reutiliza los niveles que ya están a la cota de cada piso y crea los que faltan, con su vista en planta.</summary>
        private static void ImportLevels(Document doc, LectorE2k.Modelo m, Opciones op, ImportContext c, Resultado r)
        {
            // All levels are loaded once. New levels are appended to this list so later stories at
            // the same height reuse them.
            List<Level> niveles = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ToList();
            // Name clashes are checked case-insensitively, so names differing only in letter case
            // count as taken.
            var nombres = new HashSet<string>(niveles.Select(DelegateCache.Instance.GetLevelName), StringComparer.OrdinalIgnoreCase);
            ViewFamilyType? tipoVista = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(DelegateCache.Instance.IsViewFamilyMatch);

            foreach (LectorE2k.Piso piso in m.Pisos)
            {
                var cota = new LevelByElevation();
                cota.Elevation = c.ToFeetWithOffset(piso.Cota);
                Level? nivel = niveles.FirstOrDefault(cota.MatchesElevation);
                if (nivel != null)
                {
                    // A level already at this height is reused and mapped under the story name. No
                    // plan view is made for it, and it is counted apart from new levels.
                    c.Niveles[piso.Nombre] = nivel;
                    r.NivelesUsados++;
                    continue;
                }

                nivel = Level.Create(doc, cota.Elevation);
                // If ProjectElevation misses the requested height by more than 1e-6 ft, Elevation
                // is shifted by the gap. For example, requested 10 with ProjectElevation 11 lowers
                // Elevation by 1.
                if (Math.Abs(nivel.ProjectElevation - cota.Elevation) > 1e-6)
                {
                    nivel.Elevation += cota.Elevation - nivel.ProjectElevation;
                }

                // A taken name gets the duplicate suffix only once. A clash with a name that
                // already has that suffix makes the rename throw.
                string nombre = nombres.Contains(piso.Nombre) ? piso.Nombre + Messages.DuplicateLevelSuffix() : piso.Nombre;
                // A rename failure is ignored. The level keeps Revit's default name but is still
                // mapped and counted as new.
                try
                {
                    nivel.Name = nombre;
                    nombres.Add(nombre);
                }
                catch
                {
                }

                niveles.Add(nivel);
                c.Niveles[piso.Nombre] = nivel;
                r.NivelesNuevos++;

                if (op.VistasPlanta && tipoVista != null)
                {
                    try
                    {
                        // The view takes the level's actual name, which is the default one if
                        // renaming failed. Errors creating or naming the view are ignored.
                        ViewPlan.Create(doc, tipoVista.Id, nivel.Id).Name = Messages.PlanViewPrefix() + nivel.Name;
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>Crea los ejes que faltan y avisa de los existentes que no coinciden con el modelo.</summary>
        private static void ImportGrids(Document doc, LectorE2k.Modelo m, Resultado r)
        {
            // Existing grids are grouped by name case-insensitively, and the first grid of each
            // name is kept.
            Dictionary<string, Grid> ejes = new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>()
                .GroupBy(DelegateCache.Instance.GetGridName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            foreach (LectorE2k.Eje eje in m.Ejes)
            {
                // Grid endpoints arrive in meters and are converted to feet with zero height.
                var p1 = new XYZ(eje.X1 * FeetPerMeter, eje.Y1 * FeetPerMeter, 0);
                var p2 = new XYZ(eje.X2 * FeetPerMeter, eje.Y2 * FeetPerMeter, 0);
                // Axes shorter than 0.1 ft are skipped without a warning.
                if (p1.DistanceTo(p2) < 0.1) continue;

                // An existing grid is never moved or recreated, only checked for offset.
                if (ejes.TryGetValue(eje.Nombre, out Grid existente))
                {
                    if (existente.Curve is Line linea)
                    {
                        // Projecting the first endpoint onto the unbounded grid line gives its
                        // perpendicular offset in feet. The warning reports that offset in meters.
                        IntersectionResult proyeccion = Line.CreateUnbound(linea.Origin, linea.Direction).Project(p1);
                        if (proyeccion != null && proyeccion.Distance > 0.06561679790026247)
                        {
                            r.Avisos.Add(string.Format(Messages.GridOffsetWarning(), eje.Nombre, proyeccion.Distance / FeetPerMeter));
                        }
                    }
                }
                else if (!string.IsNullOrWhiteSpace(eje.Nombre))
                {
                    try
                    {
                        // Both creation and naming happen inside the outer try, so a failure in
                        // Grid.Create becomes a single warning.
                        Grid nuevo = Grid.Create(doc, Line.CreateBound(p1, p2));
                        try
                        {
                            nuevo.Name = eje.Nombre;
                        }
                        catch (Exception ex)
                        {
                            // A grid whose name cannot be set is deleted so no unnamed grid stays
                            // behind. Only the first line of the error message is kept.
                            doc.Delete(nuevo.Id);
                            r.Avisos.Add(Messages.GridPrefix() + eje.Nombre + Messages.GridNameOpen() + ex.Message.Split('\n')[0].Trim() + Messages.GridNameClose());
                            continue;
                        }
                        // Registering the new grid makes a later axis with the same name count as
                        // existing, and that later axis is only checked for offset.
                        ejes[eje.Nombre] = nuevo;
                        r.Ejes++;
                    }
                    catch (Exception ex)
                    {
                        r.Avisos.Add(Messages.GridPrefix() + eje.Nombre + Messages.ErrorSeparator() + ex.Message);
                    }
                }
            }
        }
    }
}
