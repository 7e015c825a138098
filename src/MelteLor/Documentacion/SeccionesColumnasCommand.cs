/*
 * Builds one plan view per reinforced column type and level range, draws that column's bars and
 * ties in it with a label, and can lay the views out on title-block sheets. Ejecutar indexes all
 * rebar by host and keeps only columns that host some. It collects every near-vertical bar once
 * through LineaVertical and hands both to Localizar, which groups columns by code and level and
 * uses DescribeEstribos to build Tarjeta records. After the dialog, a single transaction deletes
 * earlier generated views and sheets, then creates and decorates one plan per Tarjeta with
 * CreaPlano, DibujaColumna and a text note, and optionally runs CreaHojasVista. Reading and
 * drawing share the same porHost dictionary and vertical-bar list.
 */
namespace MelteLor.Documentacion;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MelteLor.Comun;
using Messages = global::Resources.Messages;

[Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
public partial class SeccionesColumnasCommand : Comun.ComandoSeguro
{
    private const string Titulo = "Secciones de columnas y placas";
    /// <summary>
    /// Name prefix that marks views made by this command: views carrying it are deleted and rebuilt
    /// on every run, and sheets showing them are kept out of the template-sheet choices.
    /// </summary>
    private const string Prefijo = "PB COL ";
    /// <summary>
    /// Feet per metre, since Revit stores lengths in feet; DescribeEstribos divides the tie spacing
    /// by this before formatting it.
    /// </summary>
    private const double F = 3.280839895013123;
    /// <summary>
    /// Feet per millimetre (F / 1000); turns the user's margin in millimetres into model feet when
    /// the label is offset.
    /// </summary>
    private const double Mm = 0.0032808398950131233;
    /// <summary>
    /// Passed to string.Format for the spacing so its decimal separator does not depend on the
    /// machine's locale.
    /// </summary>
    private static readonly CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Runs the whole command. It returns Cancelled when the gate refuses, no column hosts rebar,
    /// the dialog is closed or no plan view type exists. It returns Failed for a missing or family
    /// document, or when the commit does not succeed.
    /// </summary>
    protected override Autodesk.Revit.UI.Result Ejecutar(Autodesk.Revit.UI.ExternalCommandData commandData,
        ref string message, Autodesk.Revit.DB.ElementSet elements)
    {
        var uiapp = commandData.Application;
        if (!global::App.Icons.LicenseGate.IsCommandAllowed(uiapp, GetType(), true))
        {
            return Autodesk.Revit.UI.Result.Cancelled;
        }

        // The document comes from ModoPrueba rather than straight from uiapp; null or a family
        // document ends the command with a project-only message.
        var doc = Comun.ModoPrueba.Documento(uiapp);
        if (doc == null || doc.IsFamilyDocument) { message = Messages.SoloProyecto(); return Autodesk.Revit.UI.Result.Failed; }

        // Every rebar in the model is indexed by host id once; Localizar, DescribeEstribos and
        // DibujaColumna all read their host lists from this dictionary.
        var porHost = new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Structure.Rebar))
            .Cast<Autodesk.Revit.DB.Structure.Rebar>().GroupBy(r => r.GetHostId()).ToDictionary(g => g.Key, g => g.ToList());

        // Only columns that host at least one rebar are kept, which is what lets the later
        // porHost[c.Id] indexer lookups never miss.
        var columnas = new Autodesk.Revit.DB.FilteredElementCollector(doc)
            .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_StructuralColumns)
            .OfClass(typeof(Autodesk.Revit.DB.FamilyInstance)).Cast<Autodesk.Revit.DB.FamilyInstance>()
            .Where(f => porHost.ContainsKey(f.Id)).ToList();   // solo las que tienen armaduras que leer
        if (columnas.Count == 0) { Comun.Aviso.Mostrar(Messages.SeccionesTitulo(), Messages.SeccionesSinColumnas()); return Autodesk.Revit.UI.Result.Cancelled; }

        // Null when no string parameter holds a code-like value on at least half the columns;
        // grouping then falls back to the family type name.
        var param = DetectarParametroCodigoCol(columnas);   // parámetro que identifica el tipo en planos
        // All title-block types offered in the dialog; usoCaj below counts placed instances per
        // type so the most used one can be preselected.
        var cajetines = new Autodesk.Revit.DB.FilteredElementCollector(doc)
            .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_TitleBlocks)
            .WhereElementIsElementType().Cast<Autodesk.Revit.DB.FamilySymbol>().ToList();
        var usoCaj = new Autodesk.Revit.DB.FilteredElementCollector(doc)
            .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType()
            .GroupBy(e => e.GetTypeId()).ToDictionary(g => g.Key, g => g.Count());
        // Sheets that already show one of this command's views; excluding them keeps a generated
        // sheet from being offered as the template for new ones.
        var propias = new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Viewport)).Cast<Autodesk.Revit.DB.Viewport>()
            .Where(vp => doc.GetElement(vp.ViewId) is Autodesk.Revit.DB.View vw && vw.Name.StartsWith(Prefijo, StringComparison.Ordinal)).Select(vp => vp.SheetId).ToHashSet();
        // Candidate template sheets in ordinal number order; the dialog index is this list's index
        // plus one, because entry 0 means a new blank sheet.
        var hojasModelo = new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.ViewSheet)).Cast<Autodesk.Revit.DB.ViewSheet>()
            .Where(h => !h.IsPlaceholder && !propias.Contains(h.Id)).OrderBy(h => h.SheetNumber, StringComparer.Ordinal).ToList();
        // Near-vertical bars from the whole model, not only those hosted by a column, paired with
        // their longest straight centreline; a bar counts for a column by geometry alone, whatever
        // hosts it.
        var verticales = new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Structure.Rebar)).Cast<Autodesk.Revit.DB.Structure.Rebar>()
            .Select(r => (r, V: LineaVertical(r))).Where(x => x.V != null).Select(x => (x.r, x.V!)).ToList();

        // Each Tarjeta is one code over a run of consecutive levels with identical reinforcement,
        // so several Tarjetas can share a code; hence the distinct count below.
        var tarjetas = Localizar(doc, columnas, porHost, param, verticales);
        int dist = tarjetas.Select(t => t.Codigo).Distinct().Count();
        string lectura = string.Format(Messages.SeccionesLectura(), columnas.Count, dist);
        lectura += param == null ? Messages.SeccionesLecturaTipoNombre()
            : Messages.SeccionesLecturaTipoMarca() + param + Messages.SeccionesLecturaTipoMarcaFin();
        var form = new Formulario(Messages.SeccionesTitulo(), lectura + "\n" + string.Format(Messages.SeccionesDetectadas(), tarjetas.Count))
            { BotonAceptar = Messages.PlanoPlantilla() };
        // The order of these labels must stay aligned with the margenes array read after the
        // dialog, so that choice 3 gives 25 mm and choice 0 gives no margin.
        form.Opcion(Messages.PlanoLibertad(), Messages.SeccionesMargen(),
            new[] { Messages.PlanoMuy(), Messages.Margen20(), Messages.Margen15(), Messages.PlanoPoco(), Messages.Margen10() }, 0, true);
        // The sheets option defaults to yes only when the model has a title block type to use.
        form.SiNo(Messages.SeccionesLaminas(), Messages.SeccionesLaminasQ(), cajetines.Count > 0);
        if (cajetines.Count > 0)
        {
            // Preselects the title-block type with the most placed instances; on equal counts the
            // stable OrderByDescending keeps list order, so the earliest type wins.
            form.Lista(Messages.PlanoCajetin(), Messages.PlanoCajetinQ(), cajetines.Cast<Autodesk.Revit.DB.Element>().ToList(),
                Enumerable.Range(0, cajetines.Count).OrderByDescending(i => CollectionExtensions.GetValueOrDefault(usoCaj, cajetines[i].Id)).First());
            form.MostrarSi(Messages.PlanoCajetin(), Messages.SeccionesLaminas(), 1);
            var opciones = new List<string> { Messages.PlanoHojaNueva() };
            opciones.AddRange(hojasModelo.Select(h => h.SheetNumber + " — " + h.Name));
            // por defecto, la hoja de la lista de cuadros (como referencia); si no → "nueva"
            int defModelo = hojasModelo.FindIndex(h => h.Name.IndexOf(Messages.CuadroNombre(), StringComparison.OrdinalIgnoreCase) >= 0) + 1;
            form.Opcion(Messages.PlanoAlRotulo(), Messages.SeccionesModeloQ(), opciones, Math.Max(0, defModelo), false);
            form.MostrarSi(Messages.PlanoAlRotulo(), Messages.SeccionesLaminas(), 1);
        }
        if (!form.Mostrar(uiapp)) return Autodesk.Revit.UI.Result.Cancelled;

        // Indexed by the margin choice; Clamp keeps an out-of-range reading inside the array, and
        // choice 3, for example, yields 25 mm.
        int[] margenes = { 0, 20, 15, 25, 10 };
        int margenMm = margenes[global::Annotations.ValueHelpers.Clamp(form.LeerOpcion(Messages.PlanoLibertad()), 0, 4)];
        // Sheets are made only when a title block exists, whatever the form returns for this
        // option.
        bool porLaminas = cajetines.Count > 0 && form.LeerSiNo(Messages.SeccionesLaminas());
        var cajetin = porLaminas ? cajetines[global::Annotations.ValueHelpers.Clamp(form.LeerOpcion(Messages.PlanoCajetin()), 0, cajetines.Count - 1)] : null;
        // Choice 0 means a new blank sheet; choices 1 to Count select hojasModelo[iRot - 1], whose
        // parameters are copied onto every new sheet.
        int iRot = porLaminas ? form.LeerOpcion(Messages.PlanoAlRotulo()) : 0;
        var modelo = (porLaminas && iRot > 0 && iRot <= hojasModelo.Count) ? hojasModelo[iRot - 1] : null;

        // The first floor-plan or structural-plan view type; every section view is created from
        // it.
        var vft = new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.ViewFamilyType)).Cast<Autodesk.Revit.DB.ViewFamilyType>()
            .FirstOrDefault(t => t.ViewFamily == Autodesk.Revit.DB.ViewFamily.FloorPlan || t.ViewFamily == Autodesk.Revit.DB.ViewFamily.StructuralPlan);
        if (vft == null) { Comun.Aviso.Mostrar(Messages.SeccionesTitulo(), Messages.SeccionesSinTipoVista()); return Autodesk.Revit.UI.Result.Cancelled; }

        var planos = new List<(Tarjeta Tarjeta, Autodesk.Revit.DB.ViewPlan Plano)>();
        var creadas = new List<Autodesk.Revit.DB.ViewSheet>();
        using (var t = new Autodesk.Revit.DB.Transaction(doc, Messages.SeccionesTransaccion()))
        {
            // Installs the SinAvisos preprocessor on this transaction's handling options before it
            // starts, so it covers deletions and view creation alike.
            var opc = t.GetFailureHandlingOptions(); opc.SetFailuresPreprocessor(new SinAvisos()); t.SetFailureHandlingOptions(opc);
            t.Start();

            // Views from the previous run are found by prefix, templates excluded; sheets showing
            // them are deleted only if their own name starts with the generated-sheet prefix.
            var viejas = new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.ViewPlan)).Cast<Autodesk.Revit.DB.ViewPlan>()
                .Where(v => !v.IsTemplate && v.Name.StartsWith(Prefijo, StringComparison.Ordinal)).Select(v => v.Id).ToList();
            var enHojas = new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Viewport)).Cast<Autodesk.Revit.DB.Viewport>()
                .Where(vp => viejas.Contains(vp.ViewId)).Select(vp => vp.SheetId).Distinct().ToList();
            enHojas = enHojas.Where(id => doc.GetElement(id) is Autodesk.Revit.DB.ViewSheet hs && hs.Name.StartsWith(Messages.SecPrefijoHoja(), StringComparison.Ordinal)).ToList();
            global::Geometry.ViewPruner.PruneCopies(doc, enHojas.Concat(viejas), null);

            // The label text type is found or created once per run and then reused for every note.
            var txType = AseguraEtiqueta(doc);
            foreach (var tj in tarjetas)
            {
                // CreaPlano can return null; that Tarjeta then gets no view, no label and no sheet
                // slot.
                var plano = CreaPlano(doc, vft, tj, margenMm);
                if (plano == null) continue;
                // Regenerates so the new view's contents are current before the rebar visible in
                // it is collected.
                doc.Regenerate();
                var armaduras = new Autodesk.Revit.DB.FilteredElementCollector(doc, plano.Id).OfClass(typeof(Autodesk.Revit.DB.Structure.Rebar)).ToElementIds();
                // Model rebar is hidden because DibujaColumna redraws the cut as detail geometry;
                // a failure to hide is ignored so drawing still proceeds.
                if (armaduras.Count > 0) try { plano.HideElements(armaduras); } catch { }   // ocultar las armaduras del modelo (nosotros las dibujamos encima)
                // Draws from the Tarjeta's sample column at the lowest level's elevation, the same
                // Z the label uses.
                DibujaColumna(doc, plano, tj.Muestra, porHost[tj.Muestra.Id], verticales, tj.Niveles[0].ProjectElevation);
                // etiqueta de "sección": código + nivel + armado
                var bb = tj.Muestra.get_BoundingBox(null);
                // The label sits at the left edge below the column's box, lowered by a fixed
                // offset plus three times the margin; a 20 mm margin adds 60 * Mm feet.
                var pt = new Autodesk.Revit.DB.XYZ(bb.Min.X, bb.Min.Y - 0.39370078740157477 - margenMm * 3 * Mm, tj.Niveles[0].ProjectElevation);
                // The text is the code, the level or level range, then the longitudinal and tie
                // descriptions joined by separators.
                var texto = tj.Codigo + Messages.EtiquetaNivel() + Nivel(tj.Niveles) + Messages.EtiquetaSep() + tj.Longitudinal + Messages.EtiquetaSep() + tj.Estribos;
                // A failure to create one note is swallowed, so the remaining views are still
                // built.
                try { Autodesk.Revit.DB.TextNote.Create(doc, plano.Id, pt, texto,
                    new Autodesk.Revit.DB.TextNoteOptions(txType.Id) { HorizontalAlignment = Autodesk.Revit.DB.HorizontalTextAlignment.Left }); } catch { }
                planos.Add((tj, plano));
            }
            // Regenerates before the views are placed so the viewport outlines measured by
            // CreaHojasVista reflect their new content.
            doc.Regenerate();
            if (porLaminas && cajetin != null)
                creadas = CreaHojasVista(doc, cajetin, modelo,
                    planos.Select(e => (Autodesk.Revit.DB.View)e.Plano).ToList());
            if (t.Commit() != Autodesk.Revit.DB.TransactionStatus.Committed)
            { Comun.Informe.Mostrar(Messages.SeccionesTitulo(), Messages.GenEntorno(), null); return Autodesk.Revit.UI.Result.Failed; }
        }

        // The report names at most 25 code and level pairs, then appends an ellipsis marker when
        // more views were made.
        var lineas = new List<string>
        {
            string.Format(Messages.SecRecaba(), planos.Count) + (margenMm > 0 ? string.Format(Messages.GenMargenMm(), margenMm) : Messages.PlanoSinMargen()) + Messages.ListaInicio()
                + string.Join(Messages.PcPunto(), planos.Select(p => p.Tarjeta.Codigo + Messages.Guion() + Nivel(p.Tarjeta.Niveles) + Messages.GuionFin()).Take(25))
                + (planos.Count > 25 ? Messages.PuntosSuspensivos() : Messages.Vacio()),
        };
        // The sheet line is added only when sheets were created, listing their numbers.
        if (creadas.Count > 0) lineas.Add(string.Format(Messages.SecListaLam(), creadas.Count, string.Join(Messages.PcPunto(), creadas.Select(h => h.SheetNumber))));
        lineas.Add(Messages.SecTitulos());
        // In test mode the same report lines are also recorded through ModoPrueba.
        if (Comun.ModoPrueba.Activo) Comun.ModoPrueba.Registrar(Messages.SecCapAdj() + string.Join(Messages.GenCloseQ(), lineas));
        Comun.Informe.Mostrar(Messages.SeccionesTitulo(), Messages.SecTitVistas(), lineas);
        return Autodesk.Revit.UI.Result.Succeeded;
    }

    // ─── parámetro que identifica el TIPO de columna en planos (como la tabla de columnas) ───
    private static string? DetectarParametroCodigoCol(List<Autodesk.Revit.DB.FamilyInstance> columnas)
    {
        // Counts, per parameter name, how many parameters across all columns hold a string
        // matching the code pattern.
        var conteo = new Dictionary<string, int>();
        foreach (var c in columnas)
            foreach (Autodesk.Revit.DB.Parameter p in c.Parameters)
                if (p.Definition is not Autodesk.Revit.DB.InternalDefinition id || id.BuiltInParameter != Autodesk.Revit.DB.BuiltInParameter.COLUMN_LOCATION_MARK)
                    if (p.StorageType == Autodesk.Revit.DB.StorageType.String)
                    {
                        var v = p.AsString();
                        // Values are trimmed before the pattern test, and null strings never
                        // count.
                        if (v != null && System.Text.RegularExpressions.Regex.IsMatch(v.Trim(), Messages.SeccionesPatronCodigo()))
                            conteo[p.Definition.Name] = CollectionExtensions.GetValueOrDefault(conteo, p.Definition.Name) + 1;
                    }
        // The highest count wins; equal counts go to the name PrioridadNombreParametro scores higher,
        // with type-identifier-like names scoring 2 and mark names 1.
        var mejor = conteo.OrderByDescending(kv => kv.Value).ThenByDescending(kv => PrioridadNombreParametro(kv.Key)).FirstOrDefault();
        // With 10 columns, a parameter matched 5 times is chosen and one matched 4 times gives
        // null; with no candidate the default pair has a null key, so the result is null.
        return mejor.Value >= columnas.Count * 0.5 ? mejor.Key : null;   // lo rellena al menos la mitad → es el identificador del tipo
    }
    /// <summary>0 genérico · 1 nombre de marca · 2 suena a identificador de tipo</summary>
    internal static int PrioridadNombreParametro(string n) => n.IndexOf(Messages.PeTipId(), StringComparison.OrdinalIgnoreCase) >= 0
        ? 2
        : (n.Equals(Messages.PeMark(), StringComparison.OrdinalIgnoreCase) || n.Equals(Messages.PeMarca(), StringComparison.OrdinalIgnoreCase)) ? 1 : 0;

    // ─── sección LOCAL de una columna a partir de sus armaduras ───
    private static string Nivel(List<Autodesk.Revit.DB.Level> niveles)
        => niveles.Count == 1 ? niveles[0].Name : niveles[0].Name + Messages.NivelRango() + niveles[niveles.Count - 1].Name;
    /// <summary>
    /// Reads bar position 0 and returns its longest straight centreline segment when that segment
    /// is near vertical, otherwise null; any API exception also yields null.
    /// </summary>
    private static Autodesk.Revit.DB.Line? LineaVertical(Autodesk.Revit.DB.Structure.Rebar r)
    {
        // línea central del recorrido: línea recta más larga. Se acepta si está dentro de ~25° de la vertical
        try
        {
            var lin = r.GetCenterlineCurves(false, false, false, Autodesk.Revit.DB.Structure.MultiplanarOption.IncludeAllMultiplanarCurves, 0)
                .OfType<Autodesk.Revit.DB.Line>().OrderByDescending(l => l.Length).FirstOrDefault();
            // Direction is a unit vector, so an absolute Z above 0.9 accepts lines within about
            // 25.8° of vertical, pointing either up or down.
            return lin != null && Math.Abs(lin.Direction.Z) > 0.9 ? lin : null;
        }
        catch { return null; }
    }
    /// <summary>
    /// Returns Tarjetas ordered ordinally by code, and by level elevation within each code.
    /// </summary>
    private static List<Tarjeta> Localizar(Autodesk.Revit.DB.Document doc, List<Autodesk.Revit.DB.FamilyInstance> columnas,
        Dictionary<Autodesk.Revit.DB.ElementId, List<Autodesk.Revit.DB.Structure.Rebar>> porHost, string? param,
        List<(Autodesk.Revit.DB.Structure.Rebar r, Autodesk.Revit.DB.Line V)> verticales)
    {
        var tarjetas = new List<Tarjeta>();
        // The code is the detected parameter's trimmed value; when param is null or the value is
        // empty, the family type name is used instead.
        foreach (var g in columnas.GroupBy(c => (string?)(param != null ? c.LookupParameter(param)?.AsString()?.Trim() : null) is { Length: > 0 } v ? v : c.Symbol.Name).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            var perfiles = new List<(Autodesk.Revit.DB.Level Nivel, Autodesk.Revit.DB.FamilyInstance Col, string Firma, string Longitudinal, string Estribos)>();
            // Levels whose id does not resolve to a Level are dropped. At each level every column
            // is described and the most frequent signature wins, with its first column as the
            // sample; ties go to the signature seen first.
            foreach (var p in g.GroupBy(c => c.LevelId).Select(gn => (Nivel: doc.GetElement(gn.Key) as Autodesk.Revit.DB.Level, Cols: gn.ToList()))
                .Where(x => x.Nivel != null).OrderBy(x => x.Nivel!.ProjectElevation))
            {
                // en cada nivel manda la descripción más repetida entre sus columnas
                var q = p.Cols.Select(c => (Col: c, Desc: DescribeEstribos(doc, c, porHost[c.Id], verticales))).ToList()
                    .GroupBy(x => x.Desc.Longitudinal + Messages.FirmaSep() + x.Desc.Estribos).OrderByDescending(x => x.Count()).First().First();
                perfiles.Add((p.Nivel!, q.Col, q.Desc.Longitudinal + Messages.FirmaSep() + q.Desc.Estribos, q.Desc.Longitudinal, q.Desc.Estribos));
            }
            // Levels L1, L2, L3 with signatures A, A, B give two Tarjetas, A for L1 to L2 and B
            // for L3; a repeat after a change (A, B, A) gives three.
            Tarjeta? cur = null;   // niveles consecutivos con el mismo armado → una tarjeta con rango
            foreach (var p in perfiles)
            {
                if (cur == null || cur.Firma != p.Firma)
                { cur = new Tarjeta { Codigo = g.Key, Muestra = p.Col, Firma = p.Firma, Longitudinal = p.Longitudinal, Estribos = p.Estribos }; tarjetas.Add(cur); }
                cur.Niveles.Add(p.Nivel);
            }
        }
        return tarjetas;
    }
    /// <summary>
    /// Describes one column: longitudinals come from the model-wide vertical list by position, ties
    /// only from bars the column hosts. If the column has no bounding box, the longitudinal text is
    /// the no-reinforcement message.
    /// </summary>
    private static (string Longitudinal, string Estribos) DescribeEstribos(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.FamilyInstance c,
        List<Autodesk.Revit.DB.Structure.Rebar> host, List<(Autodesk.Revit.DB.Structure.Rebar r, Autodesk.Revit.DB.Line V)> verticales)
    {
        // Longitudinales: las barras verticales cuyo eje cruza el corte medio de la sección y cuyo punto medio cae DENTRO de ella.
        var longs = new Dictionary<string, int>();
        var bbL = c.get_BoundingBox(null);
        if (bbL != null)
        {
            // cotaCara is the mid-height of the column's box; m is a 2 cm tolerance added around
            // the box in plan.
            double cotaCara = (bbL.Min.Z + bbL.Max.Z) / 2, m = 0.06561679790026247;
            foreach (var x in verticales)
            {
                var r = x.r;
                var p0 = x.V.GetEndPoint(0);
                var p1 = x.V.GetEndPoint(1);
                // A bar qualifies only if its Z range contains mid-height; a bar ending exactly at
                // that height still counts.
                if (Math.Min(p0.Z, p1.Z) > cotaCara || Math.Max(p0.Z, p1.Z) < cotaCara) continue;      // cruza la cara de esta sección
                var medio = x.V.Evaluate(0.5, true);
                // The plan test uses the midpoint of the bar's vertical line, which for a vertical
                // bar is effectively its XY position.
                if (medio.X < bbL.Min.X - m || medio.X > bbL.Max.X + m || medio.Y < bbL.Min.Y - m || medio.Y > bbL.Max.Y + m) continue;   // y está DENTRO de la sección
                string dn = doc.GetElement(r.GetTypeId()) is Autodesk.Revit.DB.Structure.RebarBarType rbt ? MelteLor.Instalaciones.RotulosRedCommand.FormatDiameter(rbt.BarModelDiameter) : Messages.RotuloSinDiametro();
                // Counts bars, not sets: a set with Quantity 4 adds 4, and Math.Max makes a set
                // reporting 0 still count once.
                longs[dn] = CollectionExtensions.GetValueOrDefault(longs, dn) + Math.Max(1, r.Quantity);                                          // contado en UNIDADES
            }
        }
        // Estribos: las barras del anfitrión que no van en vertical y tienen forma de estribo.
        var trozos = new List<(double cota, int n, double paso, string nom)>();
        foreach (var r in host)
        {
            IList<Autodesk.Revit.DB.Curve> curvas;
            try { curvas = r.GetCenterlineCurves(false, false, false, Autodesk.Revit.DB.Structure.MultiplanarOption.IncludeAllMultiplanarCurves, 0); }
            catch { continue; }
            if (curvas.Count == 0) continue;
            string dn = doc.GetElement(r.GetTypeId()) is Autodesk.Revit.DB.Structure.RebarBarType rbt ? MelteLor.Instalaciones.RotulosRedCommand.FormatDiameter(rbt.BarModelDiameter) : Messages.RotuloSinDiametro();
            int n = Math.Max(1, r.Quantity);
            // A hosted bar whose longest straight segment is vertical is skipped, even if its
            // shape has the stirrup style.
            var lin = curvas.OfType<Autodesk.Revit.DB.Line>().OrderByDescending(l => l.Length).FirstOrDefault();
            if (lin != null && Math.Abs(lin.Direction.Z) > 0.9) continue;   // las verticales son longitudinales, no estribos
            var shape = doc.GetElement(r.GetShapeId()) as Autodesk.Revit.DB.Structure.RebarShape;
            if (shape == null || shape.RebarStyle != Autodesk.Revit.DB.Structure.RebarStyle.StirrupTie) continue;
            var bb = r.get_BoundingBox(null);
            // The start height is the bottom of the set's box, or the first curve's start point
            // when no box is available.
            double cota = bb?.Min.Z ?? curvas[0].GetEndPoint(0).Z;   // altura donde arranca el estribado
            double paso = 0;
            // Spacing is length divided by gaps: 11 ties over an array length L give L / 10.
            // Non-shape-driven sets use box height instead; a single bar and any API error leave
            // 0.
            if (n > 1)
                try { paso = r.IsRebarShapeDriven() ? r.GetShapeDrivenAccessor().ArrayLength / (n - 1) : (bb != null ? (bb.Max.Z - bb.Min.Z) / (n - 1) : 0); } catch { }
            trozos.Add((cota, n, paso, dn));
        }
        // Diameters are listed by bar count, largest first.
        string longT = longs.Count != 0
            ? Messages.SecLongPrefijo() + string.Join(Messages.PcMas(), longs.OrderByDescending(kv => kv.Value).Select(kv => string.Format(Messages.SecLongFormato(), kv.Value, kv.Key)))
            : Messages.CcSinArmadura();
        string eTroz = Messages.SecSinEstribos();
        if (trozos.Count > 0)
        {
            // un trozo por cota de arranque (redondeada a 2 cm): el que más barras tiene; ordenados de abajo arriba
            var agrup = trozos.GroupBy(x => Math.Round(x.cota / 0.06561679790026247))
                .Select(g2 => g2.OrderByDescending(x => x.n).First()).OrderBy(x => x.cota).ToList();
            // The dominant diameter is counted over buckets, not bars, and on equal counts the
            // lowest bucket's diameter wins.
            string dom = agrup.GroupBy(x => x.nom).OrderByDescending(x => x.Count()).First().Key;   // Ø más repetido
            // Each bucket prints its count and its spacing divided by F in the invariant culture;
            // a one-bar bucket prints the approximate-spacing message instead.
            eTroz = Messages.SecEstribosPrefijo() + dom + Messages.ListaInicio()
                + string.Join(Messages.PcPunto(), agrup.Select(x => x.n == 1 ? Messages.PcUnaPasoAprox() : string.Format(Inv, Messages.SecPasoNEnCm(), x.n, x.paso / F)));
        }
        return (longT, eTroz);   // longitudinales / estribos de esta sección
    }

    /// <summary>
    /// Draws into v the cut of column c at its mid-height: discs for vertical bars inside the
    /// column and outlines of ties near that height. All geometry is flattened to zPlano so it lies
    /// in the view's level plane.
    /// </summary>
    private static void DibujaColumna(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.View v, Autodesk.Revit.DB.FamilyInstance c,
        List<Autodesk.Revit.DB.Structure.Rebar> host, List<(Autodesk.Revit.DB.Structure.Rebar r, Autodesk.Revit.DB.Line V)> verticales, double zPlano)
    {
        var bb = c.get_BoundingBox(null);
        if (bb == null) return;
        double cota = (bb.Min.Z + bb.Max.Z) / 2;   // corte horizontal MEDIO de la columna
        double m = 0.06561679790026247;
        Autodesk.Revit.DB.XYZ Aplano(Autodesk.Revit.DB.XYZ p) => new(p.X, p.Y, zPlano);
        // The first filled-region type with a solid foreground pattern; when none exists, discs
        // are drawn as two detail arcs.
        var relleno = new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.FilledRegionType)).Cast<Autodesk.Revit.DB.FilledRegionType>()
            .FirstOrDefault(tf => doc.GetElement(tf.ForegroundPatternId) is Autodesk.Revit.DB.FillPatternElement fp && fp.GetFillPattern().IsSolidFill);

        // 1) barras VERTICALES que cruzan el corte: un disco por barra (relleno sólido si hay tipo, si no dos arcos)
        foreach (var tripla in verticales)
        {
            var r = tripla.r;
            var rb = r.get_BoundingBox(null); if (rb == null) continue;
            if (rb.Min.Z > cota || rb.Max.Z < cota) continue;
            // Unlike DescribeEstribos, this uses the set's whole bounding box, so a set must lie
            // entirely inside the column box plus m to be drawn.
            if (rb.Min.X < bb.Min.X - m || rb.Max.X > bb.Max.X + m || rb.Min.Y < bb.Min.Y - m || rb.Max.Y > bb.Max.Y + m) continue;   // DENTRO de la sección (no de otra columna/nivel que solo se solape)
            // The radius is half the bar type's model diameter, with a fallback when the type is
            // missing and a floor for very thin bars.
            double rad = Math.Max((doc.GetElement(r.GetTypeId()) as Autodesk.Revit.DB.Structure.RebarBarType)?.BarModelDiameter ?? 0.052493438320209966, 0.026246719160104983) / 2;
            // Each bar position is drawn on its own; a reported count of 0 still tries position 0.
            for (int b = 0; b < Math.Max(1, r.NumberOfBarPositions); b++)
            {
                Autodesk.Revit.DB.Line? lin;
                try { lin = r.GetCenterlineCurves(false, true, true, Autodesk.Revit.DB.Structure.MultiplanarOption.IncludeAllMultiplanarCurves, b)
                        .OfType<Autodesk.Revit.DB.Line>().OrderByDescending(l => l.Length).FirstOrDefault(); } catch { continue; }
                if (lin == null || Math.Abs(lin.Direction.Z) < 0.9) continue;   // solo verticales
                var ctr = Aplano(lin.GetEndPoint(0));
                try
                {
                    // Two half-circles, +X to -X through +Y and back through -Y, close a full
                    // loop, as CurveLoop needs for the filled region.
                    var s1 = Autodesk.Revit.DB.Arc.Create(ctr + Autodesk.Revit.DB.XYZ.BasisX * rad, ctr - Autodesk.Revit.DB.XYZ.BasisX * rad, ctr + Autodesk.Revit.DB.XYZ.BasisY * rad);
                    var s2 = Autodesk.Revit.DB.Arc.Create(ctr - Autodesk.Revit.DB.XYZ.BasisX * rad, ctr + Autodesk.Revit.DB.XYZ.BasisX * rad, ctr - Autodesk.Revit.DB.XYZ.BasisY * rad);
                    if (relleno != null)
                        Autodesk.Revit.DB.FilledRegion.Create(doc, relleno.Id, v.Id, new List<Autodesk.Revit.DB.CurveLoop> { Autodesk.Revit.DB.CurveLoop.Create(new List<Autodesk.Revit.DB.Curve> { s1, s2 }) });
                    else { doc.Create.NewDetailCurve(v, s1); doc.Create.NewDetailCurve(v, s2); }
                }
                catch { }
            }
        }
        // 2) estribos que alcanzan el corte medio: de cada uno se recorren todas las posiciones de barra,
        //    se queda la más próxima en Z al corte y sus tramos se proyectan al plano de la vista.
        foreach (var r in host)
        {
            if (doc.GetElement(r.GetShapeId()) is not Autodesk.Revit.DB.Structure.RebarShape sh || sh.RebarStyle != Autodesk.Revit.DB.Structure.RebarStyle.StirrupTie) continue;
            // A tie set whose box ends within a fixed tolerance of the cut height is still drawn,
            // using its nearest position.
            var rb = r.get_BoundingBox(null); if (rb == null || rb.Min.Z - 0.16404199475065617 > cota || rb.Max.Z + 0.16404199475065617 < cota) continue;
            IList<Autodesk.Revit.DB.Curve>? curvas = null;
            double mejor = double.MaxValue;
            // Picks the bar position whose curves lie closest in Z to the cut.
            for (int p = 0; p < Math.Max(1, r.NumberOfBarPositions); p++)
            {
                IList<Autodesk.Revit.DB.Curve> tramos;
                try { tramos = r.GetCenterlineCurves(false, false, false, Autodesk.Revit.DB.Structure.MultiplanarOption.IncludeOnlyPlanarCurves, p); } catch { continue; }
                if (tramos.Count == 0) continue;
                // A position's height is the mean start Z of its segments, which equals their
                // common height for a planar tie.
                double zMedia = tramos.Average(t => t.GetEndPoint(0).Z);
                if (Math.Abs(zMedia - cota) < mejor) { mejor = Math.Abs(zMedia - cota); curvas = tramos; }
            }
            if (curvas == null) continue;
            foreach (var raw in curvas)
            {
                try
                {
                    // Lines and arcs are rebuilt at zPlano, an arc through its start, end and
                    // parametric midpoint; other curve kinds are dropped.
                    Autodesk.Revit.DB.Curve? tr = raw is Autodesk.Revit.DB.Line l
                        ? Autodesk.Revit.DB.Line.CreateBound(Aplano(l.GetEndPoint(0)), Aplano(l.GetEndPoint(1)))
                        : raw is Autodesk.Revit.DB.Arc a ? Autodesk.Revit.DB.Arc.Create(Aplano(a.GetEndPoint(0)), Aplano(a.GetEndPoint(1)), Aplano(a.Evaluate(0.5, true))) : null;
                    // Segments at or below the short-curve tolerance, such as those collapsed by
                    // flattening, are not drawn.
                    if (tr != null && tr.Length > doc.Application.ShortCurveTolerance) doc.Create.NewDetailCurve(v, tr);
                }
                catch { }
            }
        }
    }
    /// <summary>
    /// Returns the text type named PlanoEtiqueta, creating it on first use by duplicating the
    /// default text type (or the first one) with a fixed size and box setting; later runs reuse it
    /// as it stands, so it must run inside the open transaction.
    /// </summary>
    private static Autodesk.Revit.DB.TextNoteType AseguraEtiqueta(Autodesk.Revit.DB.Document doc)
    {
        var tipos = new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.TextNoteType)).Cast<Autodesk.Revit.DB.TextNoteType>().ToList();
        var propia = tipos.FirstOrDefault(t => t.Name == Messages.PlanoEtiqueta());
        if (propia != null) return propia;
        var baseTipo = doc.GetElement(doc.GetDefaultElementTypeId(Autodesk.Revit.DB.ElementTypeGroup.TextNoteType)) as Autodesk.Revit.DB.TextNoteType ?? tipos.First();
        var nuevo = (Autodesk.Revit.DB.TextNoteType)baseTipo.Duplicate(Messages.PlanoEtiqueta());
        nuevo.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.TEXT_SIZE)?.Set(0.008202099737532808);
        nuevo.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.TEXT_BOX_VISIBILITY)?.Set(1);
        return nuevo;
    }

    /// <summary>
    /// One output view: its code, the sample column that gets drawn, the levels it covers lowest
    /// first, and the signature used to merge levels.
    /// </summary>
    private sealed class Tarjeta
    {
        public string Codigo = Messages.Vacio();
        public Autodesk.Revit.DB.FamilyInstance? Muestra;
        public List<Autodesk.Revit.DB.Level> Niveles { get; } = new();
        public string Firma = Messages.Vacio(), Longitudinal = Messages.Vacio(), Estribos = Messages.Vacio();
    }
    #region hojas con cajetín para las vistas
    /// <summary>
    /// Places views left to right in rows from each sheet's top-left and starts a new sheet when
    /// one will not fit; returns the sheets in creation order.
    /// </summary>
    private static System.Collections.Generic.List<Autodesk.Revit.DB.ViewSheet> CreaHojasVista(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.FamilySymbol cajetin,
        Autodesk.Revit.DB.ViewSheet? modelo,
        System.Collections.Generic.List<Autodesk.Revit.DB.View> vistas)
    {
        var hojas = new System.Collections.Generic.List<Autodesk.Revit.DB.ViewSheet>();
        // Only the first tuple element derived from the document title is used, as the
        // sheet-number root; when it is null, numbers use the SecVistaNum format.
        var (raiz, _, _, _) = MelteLor.Documentacion.LaminasISCommand.SplitDocumentTitle(doc.Title);
        // State shared by Nueva and the placement loop: the current sheet, its origin and size,
        // the cursor, the current row's height and the sheet counter.
        Autodesk.Revit.DB.ViewSheet? hoja = null; double x0 = 0, y0 = 0, W = 0, H = 0, x = 0, y = 0, altoFila = 0; int n = 0;

        // Creates a sheet and regenerates so its title block has a box, then resets the cursor to
        // a 2 cm inset from the top-left; fixed default sizes apply when no box is found.
        void Nueva() {
            hoja = Autodesk.Revit.DB.ViewSheet.Create(doc, cajetin.Id); doc.Regenerate();
            var tb = new Autodesk.Revit.DB.FilteredElementCollector(doc, hoja.Id).OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_TitleBlocks).FirstElement();
            var bb = tb?.get_BoundingBox(hoja);
            W = bb?.Max.X - bb?.Min.X ?? 3.9009186351706036; H = bb?.Max.Y - bb?.Min.Y ?? 2.759186351706037;
            x0 = bb?.Min.X ?? 0; y0 = bb?.Min.Y ?? 0; x = x0 + 0.06561679790026247; y = y0 + H - 0.06561679790026247; altoFila = 0;
            // Template parameters are copied before the number and name are set, so the copied
            // values are overwritten by the generated ones.
            if (modelo != null && modelo.IsValidObject) MelteLor.Documentacion.LaminasISCommand.CopySheetParameters(doc, modelo, hoja);
            // Existing sheet numbers, excluding the new sheet, compared case-insensitively.
            var existentes = new System.Collections.Generic.HashSet<string>(new Autodesk.Revit.DB.FilteredElementCollector(doc)
                .OfClass(typeof(Autodesk.Revit.DB.ViewSheet)).Cast<Autodesk.Revit.DB.ViewSheet>().Where(j => j.Id != hoja.Id).Select(j => j.SheetNumber), System.StringComparer.OrdinalIgnoreCase);
            string num = Messages.Vacio(); int k = ++n;
            // k counts sheets made so far; candidates k, k+1 and onward are tried for up to 500
            // values, so if numbers 3 and 4 are taken the third sheet gets 5. If all are taken,
            // the last candidate stays.
            for (int intento = k; intento < k + 500; intento++) { num = raiz != null ? string.Format(Messages.RedNums(), raiz, intento) : string.Format(Messages.SecVistaNum(), intento); if (!existentes.Contains(num)) break; }
            hoja.SheetNumber = num; hoja.Name = string.Format(Messages.SecNombreVista(), k);
            hojas.Add(hoja);
        }
        foreach (var v in vistas)
        {
            if (hoja == null) Nueva();
            // The viewport is first placed at the cursor only so it can be measured; it is
            // recentred below.
            var vp = Autodesk.Revit.DB.Viewport.Create(doc, hoja.Id, v.Id, new Autodesk.Revit.DB.XYZ(x, y, 0));
            var dim = Dim(vp); // (ancho, alto, cx, cy) en pies
            // Wraps to a new row when the view would pass 84% of the sheet width and is not
            // already at the row start, dropping below the tallest view in the row plus a gap.
            if (x + dim.Item1 > x0 + W * 0.84 && x > x0 + 0.06561679790026247 + 1e-6) { x = x0 + 0.06561679790026247; y -= altoFila + 0.03937007874015748; altoFila = 0; }
            // When the bottom would fall under 16% of the height, the viewport moves to a new
            // sheet; the test is false at the first row's start with no row height yet, so the
            // first view of a sheet always stays.
            if (y - dim.Item2 < y0 + H * 0.16 && altoFila > 0 || y - dim.Item2 < y0 + H * 0.16 && x > x0 + 0.06561679790026247 + 1e-6
                || y - dim.Item2 < y0 + H * 0.16 && y < y0 + H - 0.06561679790026247 - 1e-6)
            { doc.Delete(vp.Id); Nueva(); vp = Autodesk.Revit.DB.Viewport.Create(doc, hoja.Id, v.Id, new Autodesk.Revit.DB.XYZ(x, y, 0)); dim = Dim(vp); }
            // The centre offsets from Dim put the outline's top-left corner, label included,
            // exactly at the cursor.
            vp.SetBoxCenter(new Autodesk.Revit.DB.XYZ(x + dim.Item3, y - dim.Item4, 0));
            // Advances the cursor by the width plus a gap and keeps the tallest height seen in
            // this row.
            x += dim.Item1 + 0.049212598425196846; altoFila = System.Math.Max(altoFila, dim.Item2);

            (double, double, double, double) Dim(Autodesk.Revit.DB.Viewport vp)
            {
                // Regenerates so the outlines reflect the viewport just created; the box is
                // widened by the label outline when one can be read.
                doc.Regenerate(); var o = vp.GetBoxOutline(); double xi = o.MinimumPoint.X, xf = o.MaximumPoint.X, yi = o.MinimumPoint.Y, yf = o.MaximumPoint.Y;
                try { var lb = vp.GetLabelOutline(); xi = System.Math.Min(xi, lb.MinimumPoint.X); xf = System.Math.Max(xf, lb.MaximumPoint.X); yi = System.Math.Min(yi, lb.MinimumPoint.Y); yf = System.Math.Max(yf, lb.MaximumPoint.Y); } catch { }
                // Returns width, height, and the centre's distance from the left edge and from the
                // top edge.
                var c = vp.GetBoxCenter(); return (xf - xi, yf - yi, c.X - xi, yf - c.Y);
            }
        }
        return hojas;
    }
    #endregion
}
