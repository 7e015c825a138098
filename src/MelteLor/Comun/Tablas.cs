/*
 * Builds Revit schedules for one category and lays them out on a single sheet that the add-in
 * marks as its own. Crear resolves each requested column to a schedulable field, then applies
 * grouping, totals and an optional level filter. EnLamina reuses the marked sheet or creates one
 * with a free number, clears the schedules already placed, and stacks the new ones in columns
 * within the title block. If the project has no title block, it draws a frame instead.
 * LaminaPropia, EnsureStandardSheets and NumeroLibre find sheets by their stored mark, name or
 * number, so running the command again updates a sheet instead of duplicating it.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using static Resources;

namespace MelteLor.Comun;

/// <summary>Tablas de datos generadas por Revit y apiladas en la lámina «Volumetría».</summary>
public static class Tablas
{
    /// <summary>Una columna de una tabla: encabezado y parámetro Revit asociado. Los
    /// campos sin parámetro se añaden por nombre.</summary>
    /// <param name="Agrupar">La columna agrupa las filas.</param>
    /// <param name="Total">La columna acumula el total de la tabla.</param>
    /// <param name="AnchoMm">Ancho de la columna en mm; 0 = ancho automático de Revit.</param>
    public sealed record Campo(string Encabezado, BuiltInParameter Parametro = BuiltInParameter.INVALID,
        string? Nombre = null, bool Agrupar = false, bool Oculto = false, bool Total = false, double AnchoMm = 0);

    /// <summary>Crea (o recrea) la planificación de una categoría con los campos indicados.</summary>
    /// <param name="detallar">true = una línea por elemento; false = filas resumidas por campos.</param>
    /// <param name="nivel">Si se indica, filtra la planificación a un nivel.</param>
    public static ViewSchedule Crear(Document doc, BuiltInCategory cat, string nombre,
        IList<Campo> campos, bool detallar, ElementId? nivel = null, BuiltInParameter paramNivel = BuiltInParameter.INVALID)
    {
        // Any non-template schedule with the same name is deleted first, so the new one can take
        // that name and repeated runs replace the schedule instead of adding copies.
        var previa = new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule))
            .Cast<ViewSchedule>().FirstOrDefault(v => !v.IsTemplate && v.Name == nombre);
        if (previa is not null) doc.Delete(previa.Id);

        var tabla = ViewSchedule.CreateSchedule(doc, new ElementId(cat));
        tabla.Name = nombre;
        var def = tabla.Definition;

        var camposDisponibles = def.GetSchedulableFields();
        var directos = new List<(Campo C, ScheduleField F)>();
        foreach (var c in campos)
        {
            SchedulableField? sf = null;
            // Each column is resolved in one of three ways. A column with no parameter whose name
            // equals the resource string maps to the Count field. A column with a parameter
            // matches by parameter id. Any other column matches by field name, ignoring case.
            if (c.Parametro == BuiltInParameter.INVALID && c.Nombre == Messages.aal())
                sf = camposDisponibles.FirstOrDefault(f => f.FieldType == ScheduleFieldType.Count);
            else if (c.Parametro != BuiltInParameter.INVALID)
                sf = camposDisponibles.FirstOrDefault(f => f.ParameterId.Value == (long)c.Parametro);
            else
                sf = camposDisponibles.FirstOrDefault(f => f.GetName(doc).Equals(c.Nombre, System.StringComparison.OrdinalIgnoreCase));
            // Columns that cannot be matched are skipped silently, so the schedule can end up with
            // fewer columns than requested.
            if (sf is null) continue;

            var sfield = def.AddField(sf);
            sfield.ColumnHeading = c.Encabezado;
            sfield.IsHidden = c.Oculto;
            // Failures setting width or totals are swallowed, so a field that rejects the setting
            // keeps Revit's default. For example, 50 mm becomes 50 / 304.8 ≈ 0.164 ft.
            if (c.AnchoMm > 0) { try { sfield.SheetColumnWidth = c.AnchoMm / 304.8; } catch { } }  // mm → pies
            if (c.Total) { try { sfield.DisplayType = ScheduleFieldDisplayType.Totals; } catch { } }
            // Only added fields are recorded, and the grouping, grand total and level filter below
            // depend solely on this list.
            directos.Add((c, sfield));
        }

        // Las columnas que agrupan ordenan y agrupan las filas, en el orden de los campos.
        foreach (var (_, F) in directos.Where(f => f.C.Agrupar))
            def.AddSortGroupField(new ScheduleSortGroupField(F.FieldId, ScheduleSortOrder.Ascending));

        def.IsItemized = detallar;
        // The grand total is shown only when at least one added column totals, and it gets a title
        // row but no element count.
        def.ShowGrandTotal = directos.Any(f => f.C.Total);
        if (def.ShowGrandTotal)
        {
            def.ShowGrandTotalTitle = true;
            def.ShowGrandTotalCount = false;
        }

        // The level filter applies only when both a level and the parameter holding it are given.
        if (nivel is not null && paramNivel != BuiltInParameter.INVALID)
        {
            var fNivel = camposDisponibles.FirstOrDefault(f => f.ParameterId.Value == (long)paramNivel);
            if (fNivel is not null)
            {
                // If a requested column already uses that parameter, it is reused. Otherwise the
                // default tuple has a null F, so the field is added just for filtering. In both
                // cases the field is then hidden.
                var sf = directos.FirstOrDefault(f => f.C.Parametro == paramNivel).F ?? def.AddField(fNivel);
                sf.IsHidden = true;   // solo para filtrar: no se ve la columna
                def.AddFilter(new ScheduleFilter(sf.FieldId, ScheduleFilterType.Equal, nivel));
            }
        }
        return tabla;
    }

    /// <summary>
    /// Coloca las tablas en una única lámina «Volumetría», una debajo de otra;
    /// si no caben, sigue en una columna a la derecha.
    /// </summary>
    public static ViewSheet EnLamina(Document doc, string numero, string nombre, IList<ViewSchedule> tablas)
    {
        // The add-in's existing sheet is reused before a new one is created.
        var lamina = LaminaPropia(doc, numero, nombre);
        if (lamina is null)
        {
            // Sorting on a bool in descending order puts title blocks whose name contains the
            // resource string first. If there is no title block at all, the sheet is created
            // without one.
            var caja = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsElementType().Cast<FamilySymbol>()
                .OrderByDescending(s => s.Name.IndexOf(Messages.aQS(), System.StringComparison.OrdinalIgnoreCase) >= 0).FirstOrDefault();
            var libre = NumeroLibre(doc, numero);                       // número libre de la serie
            lamina = ViewSheet.Create(doc, caja?.Id ?? ElementId.InvalidElementId);
            // The number is changed only when a free one was found and Revit assigned a different
            // one.
            if (libre is not null && lamina.SheetNumber != libre) lamina.SheetNumber = libre;
        }
        lamina.Name = nombre;
        // The mark lets LaminaPropia find this sheet later even if its number is changed.
        Ubicacion.LaminaVolumetria.StoreSheetTag(lamina, ApplyNumberPrefix(numero));   // robusto aunque no se conserve el número

        // Quita las tablas ya colocadas (la de revisiones del cajetín se queda).
        foreach (var r in new FilteredElementCollector(doc, lamina.Id).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>().ToList())
            if (!r.IsTitleblockRevisionSchedule) doc.Delete(r.Id);
        // The regeneration applies the deletions before the title block is measured and the new
        // schedules are placed.
        doc.Regenerate();

        // Espacio útil dentro del cajetín.
        var cajetin = new FilteredElementCollector(doc, lamina.Id).OfCategory(BuiltInCategory.OST_TitleBlocks).FirstElement();
        var bb = cajetin?.get_BoundingBox(lamina);
        // These offsets are in feet inside the title block bounds. When there is no title block,
        // they are overwritten below.
        double x = bb is null ? 0.06 : bb.Min.X + 0.06;
        double yTop = bb is null ? 1.9 : bb.Max.Y - 0.06;
        double yMin = bb is null ? 0.15 : bb.Min.Y + 0.15;
        if (bb is null)
        {
            // With no title block, any curves, text and filled regions left from a frame drawn on
            // an earlier run are removed before drawing again.
            var viejas = new FilteredElementCollector(doc, lamina.Id).WhereElementIsNotElementType()
                .Where(e => e.OwnerViewId == lamina.Id && (e is CurveElement || e is TextElement || e is FilledRegion)).Select(e => e.Id).ToList();
            if (viejas.Count > 0) doc.Delete(viejas);
            // Marco propio donde no hay cajetín del proyecto.
            var m = new Ubicacion.LaminaVolumetria.SheetDrawer(doc, lamina);
            m.DrawRectangle(10, 10, 831, 584); m.DrawRectangle(12, 12, 829, 582);
            m.DrawLine(620, 12, 620, 582);                 // tabla derecha de identificación
            m.DrawLine(620, 120, 829, 120);
            // Tabla superior de identificación.
            string eq = MelteLor.Documentacion.ElevacionesCommand.CleanProjectInfo(doc.ProjectInformation?.Name);
            Ubicacion.LaminaVolumetria.DrawTitleBlock(m, 620, 829, 12, 120, eq, nombre, Messages.zp(), Messages.aUE(), lamina.SheetNumber);
            // The frame is drawn in millimetres, so the layout limits are converted to feet. For
            // example, 576 mm × (1 / 304.8) ≈ 1.89 ft.
            double p = 1.0 / 304.8; x = 18 * p; yTop = 576 * p; yMin = 18 * p;
        }
        double curX = x, curY = yTop, maxAnchoFila = 0;
        foreach (var tabla in tablas)
        {
            var inst = ScheduleSheetInstance.Create(doc, lamina.Id, tabla.Id, new XYZ(curX, curY, 0));
            // Regeneration is needed before the new instance's bounding box can be read.
            doc.Regenerate();
            var bbox = inst.get_BoundingBox(lamina);
            // An instance without a bounding box is left where it is, and the cursor does not
            // advance.
            if (bbox is null) continue;
            var alto = bbox.Max.Y - bbox.Min.Y;
            var ancho = bbox.Max.X - bbox.Min.X;
            // A new column starts only if this one already holds a table (curY < yTop). A table
            // taller than the whole space therefore stays at the top instead of moving right
            // forever.
            if (curY - alto < yMin && curY < yTop)
            {
                // no cabe: empieza una columna a la derecha
                curX += maxAnchoFila + 0.050;
                curY = yTop;
                maxAnchoFila = 0;
                // The move is relative, so the offset from the placed point to the new column's
                // top is computed.
                ElementTransformUtils.MoveElement(doc, inst.Id, new XYZ(curX, curY, 0) - inst.Point);
            }
            // Each table leaves a gap of 0.03 ft below it, and the column's width tracks its
            // widest table for the next shift right.
            curY -= alto + 0.030;
            maxAnchoFila = System.Math.Max(maxAnchoFila, ancho);
        }
        return lamina;
    }

    /// <summary>La lámina propia de Volumetría (la que crea el plugin); null si no existe.</summary>
    /// <remarks>Identificación por su marca y, en su defecto, por nombre y número.</remarks>
    public static ViewSheet? LaminaPropia(Document doc, string numero, string nombre)
    {
        // A sheet carrying the mark always wins, whatever its current name or number.
        var propia = Ubicacion.LaminaVolumetria.FindSheetByKey(doc, ApplyNumberPrefix(numero));
        if (propia is not null) return propia;

        // Sin marca propia: la del mismo nombre, con el mismo número o la siguiente del mismo bloque numérico.
        var viejas = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet))
            .Cast<ViewSheet>().Where(v => !v.IsPlaceholder && v.Name == nombre).ToList();
        // Unmarked sheets are only considered if they have exactly the given name, and one with
        // the same number is preferred.
        if (viejas.FirstOrDefault(v => v.SheetNumber == numero) is { } propia2) return propia2;

        // For example, with number "V-100" and same-named sheets "V-101" and "V-103", the lowest
        // number above 100 with the same prefix is chosen, so "V-101" is returned. When the number
        // has no trailing digits (n0 = -1), nothing matches.
        var (pref, n0) = SplitNumber(numero);      // tolerancia: hojas del mismo bloque numérico
        return viejas.Select(v => (v, SplitNumber(v.SheetNumber)))
            .Where(v => n0 >= 0 && v.Item2.Item1 == pref && v.Item2.Item2 > n0)
            .OrderBy(v => v.Item2.Item2).Select(v => v.Item1).FirstOrDefault();
    }

    /// <summary>La marca con la que se identifica la lámina propia del número dado.</summary>
    internal static string ApplyNumberPrefix(string d) => Messages.aUe() + d;

    /// <summary>Vuelve a marcar como propias las láminas conocidas que han perdido la marca:
    /// busca por número (y nombre, si se indica) una hoja real sin marca. Devuelve
    /// cuántas ha recuperado.</summary>
    internal static int EnsureStandardSheets(Document d)
    {
        // Counts the sheets that were given a mark in this call.
        int n = 0;
        // Número, nombre (null = cualquiera) y marca de cada lámina conocida.
        var viejas = new[] { (Messages.aUF(), Messages.aUf(), ApplyNumberPrefix(Messages.aUF())),
                             (Messages.aUG(), Messages.aUg(), ApplyNumberPrefix(Messages.aUG())),
                             (Messages.aUH(), Messages.aUh(), ApplyNumberPrefix(Messages.aUH())),
                             (Messages.aUI(), Messages.aUi(), Messages.aUJ()),
                             (Messages.apT(), (string?)null, Messages.adi()) };
        // The candidates are listed once, but each key is still looked up separately against the
        // marked sheets.
        var hojas = new FilteredElementCollector(d).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
            .Where(s => !s.IsPlaceholder).ToList();   // hojas reales: las vacías (placeholder) no cuentan como candidatas
        foreach (var (num, nom, clave) in viejas)
        {
            // A key that is already in use is never reassigned, so no two sheets share a mark.
            if (Ubicacion.LaminaVolumetria.FindSheetByKey(d, clave) is not null) continue;      // ya marcada
            var h = hojas.FirstOrDefault(s => s.SheetNumber == num && (nom is null || s.Name == nom));
            // Only a sheet with no mark is tagged, so a sheet that belongs to another key is left
            // alone.
            if (h is not null && Ubicacion.LaminaVolumetria.IsUntagged(h)) { Ubicacion.LaminaVolumetria.StoreSheetTag(h, clave); n++; }
        }
        return n;
    }

    /// <summary>El número dado si está libre; si no, el siguiente libre bajo el mismo prefijo
    /// (sustitución evidente para el usuario). Null si no hay hueco.</summary>
    public static string? NumeroLibre(Document doc, string numero)
    {
        // Comparison ignores case, so "a-100" counts as used when "A-100" exists.
        var usados = UsedSheetNumbers(doc);
        if (!usados.Contains(numero)) return numero;
        var (prefijo, desde) = SplitNumber(numero);
        // -1 = no se extrajo bloque numérico: no hay base de la que seguir.
        return desde < 0 ? null : NumeroLibre(doc, prefijo, desde + 1);
    }

    /// <summary>El primer número con el prefijo dado que no esté en uso en el proyecto desde `desde`.</summary>
    public static string? NumeroLibre(Document doc, string prefijo, int desde)
    {
        // The set is rebuilt on every call, so it reflects sheets created just before.
        var usados = UsedSheetNumbers(doc);
        // The search is capped at 999 and starts at 0 or above. If every candidate is taken, the
        // result is null.
        for (int i = System.Math.Max(0, desde); i <= 999; i++)
        {
            // The candidate is built from the resource format string with the prefix and the
            // counter.
            var c = string.Format(Messages.aUj(), prefijo, i);
            if (!usados.Contains(c)) return c;
        }
        return null;
    }

    /// <summary>Números de lámina ya usados en el proyecto.</summary>
    private static HashSet<string> UsedSheetNumbers(Document d) => new(
        new FilteredElementCollector(d).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Select(s => s.SheetNumber),
        System.StringComparer.OrdinalIgnoreCase);

    /// <summary>Separa el prefijo del número final («A-201» → «A-»+201); -1 si no hay número.</summary>
    private static (string Pref, int N) SplitNumber(string d)
    {
        // The scan walks back over the trailing digits. "A-201" stops at index 2, giving ("A-",
        // 201), and "201" gives ("", 201).
        int i = d.Length;
        while (i > 0 && char.IsDigit(d[i - 1])) i--;
        // A number with no trailing digits, or with too many digits to fit an int, gives -1.
        return (d.Substring(0, i), i < d.Length && int.TryParse(d.Substring(i), out var n) ? n : -1);
    }
}
