/*
 * For every beam mark whose straight framing members host rebar, the command draws a side
 * elevation of one aligned run, an optional cross-section and an optional text note, and it can
 * also build a stirrup schedule and lay the views out on new sheets. Ejecutar first collects rebar
 * by host and picks the mark parameter with FindMostCommonParameter and Codigo. AgruparVigas then
 * reduces each mark to one run (BeamGroup) and a form collects the options. Everything else
 * happens in one transaction: earlier generated views and sheets are removed, views are created by
 * CrearVistaLat and CrearVistaSec, and note text comes from TextoNota and CodigosEstribos. The
 * order matters because CodigosEstribos fills the shared codigos dictionary and each
 * BeamGroup.CodigosEstribo list, and both must be complete before ColocarEnLaminas and
 * ColocarCuadro read them to place the views and the per-sheet schedules.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using static Resources;
using MelteLor.Comun;
using MelteLor.Instalaciones;
using Annotations;
using App.Icons;
using Geometry;

namespace MelteLor.Documentacion;

/// <summary>Genera, para cada despiece de viga con armadura, una vista en alzado con todo su
/// acero y, si se pide, una sección transversal, una nota con el resumen del armado y un cuadro
/// de estribos. Las vistas se reparten en láminas con el cajetín elegido. Las vistas, láminas y
/// cuadros creados en ejecuciones anteriores se eliminan antes.</summary>
[Transaction(TransactionMode.Manual)]
public partial class ElevacionesVigasCommand : ComandoSeguro
{
    /// <summary>
    /// Dimensions parsed from type names and numbers written into notes use the invariant culture,
    /// so the decimal separator never depends on the user's locale.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    private const string Titulo = "Elevaciones de vigas";
    private const string Prefijo = "PB VIGA ";
    // 1 metro en pies.
    private const double PiesPorMetro = 3.280839895013123;
    // 1 milímetro en pies.
    private const double Mm = 0.0032808398950131233;
    private const string PrefijoCuadro = "PB Cuadro de estribos ";
    /// <summary>
    /// These two note lines go under every stirrup schedule. TamanoCuadro also counts them when it
    /// estimates the schedule size, so adding a note enlarges the space reserved on each sheet.
    /// </summary>
    private static readonly string[] NotasCuadro = new[] { Messages.bBP(), Messages.bBp() };

    /// <summary>Tramo de vigas alineadas de un mismo despiece que se dibuja en una vista.</summary>
    private sealed class BeamGroup
    {
        public string Codigo = Messages.bu();
        public List<FamilyInstance> Vigas { get; } = new List<FamilyInstance>();
        public XYZ Inicio = XYZ.Zero; // en planta, sobre el eje de las vigas del tramo
        public XYZ Dir = XYZ.BasisX; // horizontal
        /// <summary>
        /// Length of the run along Dir in feet, measured from the smallest to the largest
        /// projection of all beam endpoints, so gaps between beams are included.
        /// </summary>
        public double Largo;
        /// <summary>
        /// Zmin and Zmax come from the beams' bounding boxes, so they enclose the whole depth of
        /// the run and not only its location lines.
        /// </summary>
        public double Zmin;
        public double Zmax;
        /// <summary>
        /// Ancho and Alto are read in metres from the first beam's type name when the pattern
        /// matches; otherwise they take a fixed width and the bounding-box height.
        /// </summary>
        public double Ancho;
        public double Alto;
        /// <summary>
        /// Rise per foot of plan distance along Dir, taken from the first beam's axis. ZIntercept
        /// is the axis Z at plan position 0 (Inicio). Both stay 0 when that beam has no plan extent
        /// along Dir.
        /// </summary>
        public double Pendiente;
        public double ZIntercept;
        public string Seccion = Messages.bu();
        public List<string> CodigosEstribo { get; } = new List<string>(); // en orden de aparición
        /// <summary>
        /// Reference level of the run's first beam; null when the parameter is missing or does not
        /// resolve to a Level.
        /// </summary>
        public Level Nivel;
    }

    /// <summary>Un código de estribo del cuadro.</summary>
    private sealed class StirrupCode
    {
        /// <summary>
        /// 1-based number given in the order codes are first created across all marks; schedule
        /// rows are sorted by it.
        /// </summary>
        public int Numero;
        public string Codigo = Messages.bu();
        public string Tipo = Messages.bu();
        public string Descripcion = Messages.bu();
    }

    /// <summary>Zona útil de una lámina y lo que ya ocupan sus vistas.</summary>
    private sealed class SheetSlot
    {
        /// <summary>
        /// Numero is the sheet's ordinal in this run. LeftX, BottomY, SlotWidth and SlotHeight
        /// describe the title-block frame in sheet coordinates, in feet.
        /// </summary>
        public int Numero;
        public double LeftX;
        public double BottomY;
        public double SlotWidth;
        public double SlotHeight;
        /// <summary>
        /// Rectangles stored as (xmin, ymin, xmax, ymax) in sheet coordinates, one per placed
        /// viewport. BuscarHueco must keep the schedule clear of them.
        /// </summary>
        public List<(double, double, double, double)> Ocupado { get; } = new List<(double, double, double, double)>();
        /// <summary>
        /// Stirrup codes used by the views on this sheet. ColocarCuadro reads this list to choose
        /// which schedule rows the sheet gets.
        /// </summary>
        public List<string> Codigos = new List<string>();
    }

    /// <summary>
    /// The fixed order is: gather beams, then the form, then one transaction that deletes, creates
    /// and places, then the report. The method returns Cancelled when the license check fails, no
    /// beam qualifies or no elevation view type exists, and Failed when the document is unusable or
    /// the commit does not succeed.
    /// </summary>
    protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        UIApplication uiapp = commandData.Application;
        if (!LicenseGate.IsCommandAllowed(uiapp, GetType(), true))
            return Result.Cancelled;
        Document doc = ModoPrueba.Documento(uiapp);
        // A family document is rejected because it has no project framing, rebar or sheets to work
        // with.
        if (doc == null || doc.IsFamilyDocument)
        {
            message = Messages.ZU();
            return Result.Failed;
        }

        // === 1) recopilar las vigas con acero y agruparlas ===
        List<Rebar> armadura = new FilteredElementCollector(doc).OfClass(typeof(Rebar)).Cast<Rebar>().ToList();
        // Rebar is keyed by host id. Any framing element missing from this dictionary hosts no
        // rebar, and later steps use that to tell reinforced beams from bare ones.
        Dictionary<ElementId, List<Rebar>> porHost = armadura.GroupBy(r => r.GetHostId()).ToDictionary(g => g.Key, g => g.ToList());
        // Only framing instances located by a straight Line and hosting at least one rebar
        // qualify; curved or point-located members are never drawn.
        List<FamilyInstance> vigas = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralFraming).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Where(inst => porHost.ContainsKey(inst.Id) && inst.Location is LocationCurve c && c.Curve is Line).ToList();
        if (vigas.Count == 0)
        {
            Aviso.Mostrar(Messages.baj(), Messages.baK());
            return Result.Cancelled;
        }
        // Parámetro que diferencia despieces de viga; si no, el tipo de la viga.
        string param = FindMostCommonParameter(vigas);
        // The count is taken before bare beams are added, so the form reports only reinforced
        // beams.
        int vigasTotales = vigas.Count;
        if (param != null)
        {
            // Se añaden las vigas sin acero que comparten código con alguna armada.
            HashSet<string> codigosConAcero = vigas.Select(v => Codigo(v, param)).ToHashSet(StringComparer.Ordinal);
            HashSet<ElementId> ids = vigas.Select(v => v.Id).ToHashSet();
            // Bare beams of a reinforced mark join the list so the drawn run can include them, and
            // the id set stops a beam from being added twice. This only happens when a mark
            // parameter was found; when grouping by type name, bare beams are left out.
            vigas.AddRange(new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralFraming).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                .Where(inst => !ids.Contains(inst.Id) && inst.Location is LocationCurve c && c.Curve is Line && codigosConAcero.Contains(Codigo(inst, param))));
        }

        // === 2) estado previo y opciones ===
        List<FamilySymbol> cajetines = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsElementType().Cast<FamilySymbol>().ToList();
        // Number of placed instances per title-block type, used further down to preselect the type
        // used most often.
        Dictionary<ElementId, int> usoCaj = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType()
            .GroupBy(e => e.GetTypeId()).ToDictionary(g => g.Key, g => g.Count());
        // A sheet is treated as generated by this command when it holds a viewport of a view whose
        // name starts with the ByI prefix. Such sheets are excluded from the list of sheets
        // offered as a template.
        HashSet<ElementId> propias = new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>()
            .Where(p => doc.GetElement(p.ViewId) is View vista && vista.Name.StartsWith(Messages.ByI(), StringComparison.Ordinal))
            .Select(p => p.SheetId).ToHashSet();
        // Sheets offered as a source of sheet parameters, excluding placeholders, sorted by number
        // with ordinal comparison.
        List<ViewSheet> proyecto = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet))
            .Cast<ViewSheet>().Where(s => !s.IsPlaceholder && !propias.Contains(s.Id))
            .OrderBy(s => s.SheetNumber, StringComparer.Ordinal).ToList();
        // Grouping runs before the form so the dialog can state the exact number of marks.
        List<BeamGroup> despieces = AgruparVigas(doc, vigas, param, porHost);

        var f = new Formulario(Messages.baj(), string.Format(Messages.bak(), vigasTotales, despieces.Count) + (param != null ? Messages.bal() + param + Messages.ajT() : Messages.baL()) + Messages.baM());
        f.BotonAceptar = Messages.Bzp();
        // The option index chosen here maps to a scale through the array a few lines below: 0
        // gives 1:25, 1 gives 1:20 and 2 gives 1:50.
        f.Opcion(Messages.aTc(), Messages.bam(), new[] { Messages.Bzq(), Messages.BzQ(), Messages.Byz() }, 0, true);
        f.SiNo(Messages.baN(), Messages.ban(), true);
        f.SiNo(Messages.baO(), Messages.bao(), true);
        f.SiNo(Messages.BGV(), Messages.baP(), true);
        f.MostrarSi(Messages.BGV(), Messages.baO(), new[] { 1 });
        bool hayCajetines = cajetines.Count > 0;
        f.SiNo(Messages.jj(), Messages.bap(), hayCajetines);
        if (hayCajetines)
        {
            // The preselected title block is the type with the most instances. OrderByDescending
            // is stable, so a tie goes to the first type in collector order.
            f.Lista(Messages.baQ(), Messages.baq(), cajetines.Cast<Element>().ToList(), Enumerable.Range(0, cajetines.Count).OrderByDescending(n => CollectionExtensions.GetValueOrDefault(usoCaj, cajetines[n].Id)).First());
            f.MostrarSi(Messages.baQ(), Messages.jj(), new[] { 1 });
            List<string> opcionesCaj = new List<string> { Messages.BHw() };
            opcionesCaj.AddRange(proyecto.Select(s => s.SheetNumber + Messages.Bql() + s.Name));
            // FindIndex returns -1 when no sheet name matches, so the suggestion becomes 0, the
            // leading entry added above. A match at index i becomes i + 1 because of that leading
            // entry.
            int sugerido = proyecto.FindIndex(s => s.Name.IndexOf(Messages.alN(), StringComparison.OrdinalIgnoreCase) >= 0) + 1;
            f.Opcion(Messages.abh(), Messages.baR(), opcionesCaj, Math.Max(0, sugerido), false);
            f.MostrarSi(Messages.abh(), Messages.jj(), new[] { 1 });
        }
        if (!f.Mostrar(uiapp))
            return Result.Cancelled;
        // Clamp keeps a bad option index inside the array; for example, index 2 yields scale 50.
        int escala = new[] { 25, 20, 50 }[ValueHelpers.Clamp(f.LeerOpcion(Messages.aTc()), 0, 2)];
        bool incluirSeccion = f.LeerSiNo(Messages.baN());
        bool incluirNota = f.LeerSiNo(Messages.baO());
        // Stirrup codes are written inside the note, so they are only produced when the note is
        // enabled.
        bool incluirEstribos = incluirNota && f.LeerSiNo(Messages.BGV());
        bool cuadroEn = hayCajetines && f.LeerSiNo(Messages.jj());
        // Without any title-block types no sheets can be made, and cajetin stays null.
        FamilySymbol cajetin = cuadroEn ? cajetines[ValueHelpers.Clamp(f.LeerOpcion(Messages.baQ()), 0, cajetines.Count - 1)] : null;
        ViewSheet hojaSugerida = null;
        if (cuadroEn)
        {
            int k = f.LeerOpcion(Messages.abh());
            // Entry 0 is the leading non-sheet option, so k maps to proyecto[k - 1] and any other
            // value leaves no template sheet.
            hojaSugerida = k > 0 && k <= proyecto.Count ? proyecto[k - 1] : null;
        }
        // The first elevation view family type is used to create both the side views and the
        // cross-sections.
        var tb = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(v => v.ViewFamily == ViewFamily.Elevation);
        if (tb == null)
        {
            Aviso.Mostrar(Messages.baj(), Messages.Byv());
            return Result.Cancelled;
        }

        // === 3) crear vistas, colocarlas y (si procede) el cuadro de estribos ===
        List<string> informe = new List<string>();
        // One entry per mark, in the sorted order from AgruparVigas; Sec is null when sections are
        // off.
        var vistas = new List<(BeamGroup Viga, ViewSection Lat, ViewSection Sec)>();
        var hojasAjustar = new List<ViewSheet>();
        // This dictionary is shared by every mark. Its key joins the stirrup type text and the
        // spacing description, so identical stirrup patterns in different beams reuse one code
        // number.
        var codigos = new Dictionary<string, StirrupCode>(StringComparer.Ordinal);
        var avisos = new List<string>();
        using (Transaction tr = new Transaction(doc, Messages.bar()))
        {
            // The failure preprocessor is attached before Start, so failures reported while this
            // transaction commits go through SinAvisos.
            var opt = tr.GetFailureHandlingOptions();
            opt.SetFailuresPreprocessor(new SinAvisos());
            tr.SetFailureHandlingOptions(opt);
            tr.Start();
            // The note type is fetched or created inside the transaction because creating it can
            // duplicate a type.
            TextNoteType tnt = TipoNotaInforme(doc);
            // Earlier views are found by the same ByI name prefix that CrearVistaLat and
            // CrearVistaSec give to new views, so each run replaces the output of the one before.
            List<ElementId> viejas = new FilteredElementCollector(doc).OfClass(typeof(ViewSection))
                .Cast<ViewSection>().Where(v => !v.IsTemplate && v.Name.StartsWith(Messages.ByI(), StringComparison.Ordinal)).Select(v => v.Id).ToList();
            List<ElementId> ocupadas = new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>().Where(p => viejas.Contains(p.ViewId)).Select(p => p.SheetId).Distinct().ToList();
            // A sheet holding one of those views is deleted only if its name also starts with CeZ.
            // Other sheets are kept and only lose the viewports of the deleted views.
            ocupadas = ocupadas.Where(id => doc.GetElement(id) is ViewSheet s && s.Name.StartsWith(Messages.CeZ(), StringComparison.Ordinal)).ToList();
            ViewPruner.PruneCopies(doc, ocupadas.Concat(viejas), avisos);
            // Earlier stirrup schedule drafting views are matched by a pattern built around the
            // escaped ByL text, the same text ColocarCuadro puts into schedule names.
            List<ElementId> planIds = new FilteredElementCollector(doc).OfClass(typeof(ViewDrafting)).Cast<ViewDrafting>().Where(v => !v.IsTemplate && System.Text.RegularExpressions.Regex.IsMatch(v.Name, Messages.s() + Regex.Escape(Messages.ByL()) + Messages.Cex())).Select(v => v.Id).ToList();
            ViewPruner.PruneCopies(doc, planIds, avisos);

            foreach (BeamGroup despiece in despieces)
            {
                // Collects the rebar of every beam in the run; bare beams contribute an empty
                // list.
                List<Rebar> bars = despiece.Vigas.SelectMany(v => porHost.TryGetValue(v.Id, out List<Rebar> propiasBarras) ? propiasBarras : new List<Rebar>()).ToList();
                ViewSection vLat = CrearVistaLat(doc, tb, despiece, escala);
                foreach (Rebar bar in bars)
                {
                    // SetUnobscuredInView can throw for some bars. The exception is swallowed so
                    // one bar cannot stop the view from being made.
                    try { bar.SetUnobscuredInView(vLat, true); } catch (Exception) { }
                }
                ViewSection vSec = null;
                if (incluirSeccion)
                {
                    vSec = CrearVistaSec(doc, tb, despiece);
                    foreach (Rebar bar in bars)
                    {
                        try { bar.SetUnobscuredInView(vSec, true); } catch (Exception) { }
                    }
                }
                if (incluirNota)
                {
                    // CodigosEstribos must run before layout: besides returning the note text, it
                    // fills codigos and despiece.CodigosEstribo, which ColocarEnLaminas reads.
                    // When stirrups are off, TextoNota describes stirrups by spacing instead.
                    string codigosEstribos = incluirEstribos ? CodigosEstribos(doc, despiece, bars, vLat, codigos) : null;
                    string texto = TextoNota(doc, despiece, bars, codigosEstribos);
                    // The note is anchored at whichever end of the run lies further left in the
                    // view (the smaller projection on RightDirection). It sits below Zmin by a
                    // fixed offset plus 3 mm of paper at the chosen scale; for example, at 1:50
                    // that adds 150 mm in model units.
                    XYZ fin = despiece.Inicio + despiece.Dir * despiece.Largo;
                    XYZ punto = (fin.DotProduct(vLat.RightDirection) < despiece.Inicio.DotProduct(vLat.RightDirection) ? fin : despiece.Inicio)
                        + new XYZ(0, 0, despiece.Zmin - 1.3123359580052494 - escala * 3 * Mm);
                    TextNote.Create(doc, vLat.Id, punto, texto, new TextNoteOptions(tnt.Id) { HorizontalAlignment = HorizontalTextAlignment.Left });
                }
                vistas.Add((despiece, vLat, vSec));
            }

            // Regeneration makes the new views and notes current, so the viewport outlines
            // measured during layout reflect their real extent.
            doc.Regenerate();
            List<StirrupCode> cuadro = codigos.Values.OrderBy(c => c.Numero).ToList();
            // With sheets, each sheet gets its own schedule inside ColocarEnLaminas. Without
            // sheets, a single drafting view listing every code is created and left unplaced, and
            // a failure there only adds a warning.
            if (cuadroEn && cajetin != null)
                hojasAjustar = ColocarEnLaminas(doc, cajetin, hojaSugerida, vistas, incluirEstribos ? cuadro : null, avisos);
            else if (incluirEstribos && cuadro.Count > 0)
            {
                try { CrearCuadro(doc, Messages.baS(), cuadro); }
                catch (Exception ex) { avisos.Add(Messages.bas() + ex.Message); }
            }
            // On a failed commit, informe is still empty at this point, so the report carries only
            // its title text.
            if (tr.Commit() != TransactionStatus.Committed)
            {
                Informe.Mostrar(Messages.baj(), Messages.BzT(), informe);
                return Result.Failed;
            }
        }

        // The report names at most 30 marks and appends Hl when there are more.
        informe.Add(string.Format(Messages.baT(), vistas.Count, escala) + (incluirSeccion ? Messages.bat() : Messages.bu()) + Messages.gH() + string.Join(Messages.gX(), vistas.Select(v => v.Viga.Codigo).Take(30)) + (vistas.Count > 30 ? Messages.Hl() : Messages.bu()));
        if (hojasAjustar.Count > 0)
            informe.Add(string.Format(Messages.baU(), hojasAjustar.Count, string.Join(Messages.gX(), hojasAjustar.Select(h => h.SheetNumber))));
        if (incluirEstribos)
        {
            List<string> usados = codigos.Values.OrderBy(c => c.Numero).Select(c => c.Codigo).ToList();
            // Counted after the commit: drafting views whose names start with ByL, which includes
            // the schedules ColocarCuadro created on sheets.
            int tablas = new FilteredElementCollector(doc).OfClass(typeof(ViewDrafting)).Cast<ViewDrafting>().Count(v => !v.IsTemplate && v.Name.StartsWith(Messages.ByL(), StringComparison.Ordinal));
            informe.Add(usados.Count == 0 ? Messages.baW() : string.Format(Messages.bau(), usados.Count, string.Join(Messages.gX(), usados.Take(20)), usados.Count > 20 ? Messages.Hl() : Messages.bu()) + (hojasAjustar.Count > 0 ? string.Format(Messages.bav(), tablas) : Messages.baV()));
            informe.AddRange(avisos);
        }
        informe.Add(Messages.baw());

        // In test mode the report is logged instead of switching the active view.
        if (ModoPrueba.Activo)
            ModoPrueba.Registrar(Messages.baX() + string.Join(Messages.aTX(), informe));
        else
        {
            ViewSheet primera = hojasAjustar.FirstOrDefault();
            if (primera != null)
            {
                // Activating the first new sheet may throw; the failure is ignored and the report
                // is still shown.
                try { uiapp.ActiveUIDocument.ActiveView = primera; } catch (Exception) { }
            }
        }
        Informe.Mostrar(Messages.baj(), Messages.bax(), informe);
        return Result.Succeeded;
    }

    /// <summary>Nombre del parámetro de texto cuyo valor tiene forma de código de despiece en al
    /// menos la mitad de las vigas; si no lo hay, null (se despieza por el tipo de familia).</summary>
    private static string FindMostCommonParameter(List<FamilyInstance> vigas)
    {
        Dictionary<string, int> cuenta = new Dictionary<string, int>();
        foreach (var inst in vigas)
        {
            foreach (Parameter p in inst.Parameters)
            {
                if (p.StorageType != StorageType.String)
                    continue;
                string s = p.AsString();
                if (s != null && Regex.IsMatch(s.Trim(), Messages.baY()))
                    cuenta[p.Definition.Name] = CollectionExtensions.GetValueOrDefault(cuenta, p.Definition.Name) + 1;
            }
        }
        var mejor = cuenta.OrderByDescending(kv => kv.Value).FirstOrDefault();
        return mejor.Value >= vigas.Count * 0.5 ? mejor.Key : null;
    }

    /// <summary>Código de despiece de una viga: el valor del parámetro indicado (si no está vacío) o
    /// el nombre del tipo de familia.</summary>
    private static string Codigo(FamilyInstance inst, string param)
    {
        // Trimming means surrounding spaces never split a mark. A blank or missing value falls
        // back to the type name, so such a beam can share a group with beams whose parameter
        // equals that type name.
        string v = param == null ? null : inst.LookupParameter(param)?.AsString()?.Trim();
        return string.IsNullOrWhiteSpace(v) ? inst.Symbol.Name : v;
    }

    /// <summary>Agrupa las vigas por código y, para cada código, toma el nivel más bajo con acero
    /// y en él la fila de vigas alineadas más larga; el tramo se orienta de Oeste a Este (o de Sur a
    /// Norte si es vertical).</summary>
    private static List<BeamGroup> AgruparVigas(Document doc, List<FamilyInstance> vigas, string param, Dictionary<ElementId, List<Rebar>> porHost)
    {
        var lista = new List<BeamGroup>();
        // Codes are sorted with a custom comparer. When both codes match baZ, it compares group 1
        // ordinally, then group 2 as an integer, then group 3. This makes the number part sort 2
        // before 10, where plain ordinal order would put "10" first. If either code does not
        // match, the comparison is fully ordinal.
        foreach (var grupo in vigas.GroupBy(v => Codigo(v, param)).OrderBy(g => g.Key, Comparer<string>.Create((a, b2) =>
        {
            Match ma = Regex.Match(a, Messages.baZ()), mb = Regex.Match(b2, Messages.baZ());
            if (ma.Success && mb.Success)
            {
                int c0 = string.CompareOrdinal(ma.Groups[1].Value, mb.Groups[1].Value);
                if (c0 != 0) return c0;
                c0 = int.Parse(ma.Groups[2].Value).CompareTo(int.Parse(mb.Groups[2].Value));
                return c0 == 0 ? string.CompareOrdinal(ma.Groups[3].Value, mb.Groups[3].Value) : c0;
            }
            return string.CompareOrdinal(a, b2);
        })))
        {
            // Niveles redondeados a 0,5 m; se dibuja el más bajo que tenga acero.
            List<IGrouping<double, FamilyInstance>> niveles = grupo.GroupBy(v => Math.Round(((LocationCurve)v.Location).Curve.GetEndPoint(0).Z / 1.6404199475065615)).OrderBy(g => g.Key).ToList();
            // The lowest level bucket holding a reinforced beam is used, and the first bucket is
            // the fallback.
            IGrouping<double, FamilyInstance> nivel = niveles.FirstOrDefault(g => g.Any(v => porHost.ContainsKey(v.Id))) ?? niveles.First();
            var filas = new List<List<FamilyInstance>>();
            // Each beam joins the first row whose first beam lies on the same line per MismaRecta;
            // it is compared only against that first beam, never against later members.
            foreach (FamilyInstance viga in nivel.ToList())
            {
                Line l = (Line)((LocationCurve)viga.Location).Curve;
                List<FamilyInstance> fila = filas.FirstOrDefault(fl => MismaRecta((Line)((LocationCurve)fl[0].Location).Curve, l));
                if (fila == null)
                    filas.Add(new List<FamilyInstance> { viga });
                else
                    fila.Add(viga);
            }
            // Rows with no reinforced beam are dropped. Each remaining row is trimmed by Enfilar
            // to its reinforced beams plus the bare beams that chain to them.
            List<List<FamilyInstance>> armadas = filas.Where(fl => fl.Any(v => porHost.ContainsKey(v.Id))).Select(fl => Enfilar(fl, v => porHost.ContainsKey(v.Id))).ToList();
            // The run drawn is the row with the largest summed axis length. If no row has rebar,
            // all rows compete instead.
            List<FamilyInstance> tramo = (armadas.Count > 0 ? armadas : filas).OrderByDescending(fl => fl.Sum(v => ((LocationCurve)v.Location).Curve.Length)).First();

            var l0 = (Line)((LocationCurve)tramo[0].Location).Curve;
            var dir = new XYZ(l0.Direction.X, l0.Direction.Y, 0).Normalize();
            // The plan direction is flipped so that X is positive, or Y is positive when X is
            // nearly zero. A run is therefore always measured from its western or southern end.
            if (dir.X < -1e-6 || (Math.Abs(dir.X) <= 1e-6 && dir.Y < 0))
                dir = dir.Negate();
            // Every endpoint is projected onto the flat direction from the first beam's start. Dir
            // has no Z component, so heights do not affect the extent, and the minimum and maximum
            // give the run's ends.
            List<double> extremos = tramo.SelectMany(v => new[] { ((LocationCurve)v.Location).Curve.GetEndPoint(0), ((LocationCurve)v.Location).Curve.GetEndPoint(1) }).Select(p => (p - l0.GetEndPoint(0)).DotProduct(dir)).ToList();
            var inicio = l0.GetEndPoint(0) + dir * extremos.Min();
            var cajas = tramo.Select(v => v.get_BoundingBox(null)).Where(b => b != null).ToList();
            var mo = Regex.Match(tramo[0].Symbol.Name, Messages.bay());
            // Width and height come from the type name's two captured numbers, read as metres with
            // a comma treated as a decimal point. Without a match, the width is a fixed value and
            // the height is the bounding-box span.
            double ancho = mo.Success ? double.Parse(mo.Groups[1].Value.Replace(',', '.'), Inv) * PiesPorMetro : 0.8202099737532808;
            double alto = mo.Success ? double.Parse(mo.Groups[2].Value.Replace(',', '.'), Inv) * PiesPorMetro : cajas.Max(b => b.Max.Z) - cajas.Min(b => b.Min.Z);
            // Inicio is flattened to Z 0 so later projections use plan positions only. Seccion
            // joins the two parsed numbers with JR and otherwise keeps its default value, which is
            // what later code compares against.
            var desp = new BeamGroup { Codigo = grupo.Key, Inicio = new XYZ(inicio.X, inicio.Y, 0), Dir = dir, Largo = extremos.Max() - extremos.Min(), Zmin = cajas.Min(b => b.Min.Z), Zmax = cajas.Max(b => b.Max.Z), Ancho = ancho, Alto = alto, Seccion = mo.Success ? mo.Groups[1].Value.Replace(',', '.') + Messages.JR() + mo.Groups[2].Value.Replace(',', '.') : Messages.bu(), Nivel = doc.GetElement(tramo[0].get_Parameter(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM)?.AsElementId() ?? ElementId.InvalidElementId) as Level };
            // The slope is derived from the first beam only. sv0 and sv1 are its endpoint
            // positions along Dir. For example, s = 2 ft at z = 10 ft and s = 12 ft at z = 11 ft
            // give Pendiente 0.1 and ZIntercept 10 − 0.1·2 = 9.8.
            double sv0 = (new XYZ(l0.GetEndPoint(0).X, l0.GetEndPoint(0).Y, 0) - desp.Inicio).DotProduct(dir);
            double sv1 = (new XYZ(l0.GetEndPoint(1).X, l0.GetEndPoint(1).Y, 0) - desp.Inicio).DotProduct(dir);
            if (Math.Abs(sv1 - sv0) > 1e-6)
            {
                desp.Pendiente = (l0.GetEndPoint(1).Z - l0.GetEndPoint(0).Z) / (sv1 - sv0);
                desp.ZIntercept = l0.GetEndPoint(0).Z - desp.Pendiente * sv0;
            }
            desp.Vigas.AddRange(tramo);
            lista.Add(desp);
        }
        return lista;
    }

    /// <summary>De una fila de vigas alineadas se quedan las armadas y las que, con una holgura de
    /// 1 m, solapan con alguna ya incluida, en el orden original.</summary>
    private static List<FamilyInstance> Enfilar(List<FamilyInstance> fila, Func<FamilyInstance, bool> armada)
    {
        Line l0 = (Line)((LocationCurve)fila[0].Location).Curve;
        XYZ dir = new XYZ(l0.Direction.X, l0.Direction.Y, 0).Normalize();
        double hueco = PiesPorMetro;

        (double, double) Alcance(FamilyInstance v)
        {
            // Spans are measured along the flat direction of the row's first beam from that beam's
            // start, so heights are ignored.
            Curve c = ((LocationCurve)v.Location).Curve;
            double a0 = (c.GetEndPoint(0) - l0.GetEndPoint(0)).DotProduct(dir);
            double a1 = (c.GetEndPoint(1) - l0.GetEndPoint(0)).DotProduct(dir);
            return (Math.Min(a0, a1), Math.Max(a0, a1));
        }

        List<FamilyInstance> dentro = fila.Where(armada).ToList();
        List<FamilyInstance> fuera = fila.Where(v => !armada(v)).ToList();
        bool cambio = dentro.Count > 0;
        while (cambio)
        {
            cambio = false;
            foreach (FamilyInstance v in fuera.ToList())
            {
                var t = Alcance(v);
                if (dentro.Any(w =>
                {
                    var o = Alcance(w);
                    return t.Item1 <= o.Item2 + hueco && o.Item1 <= t.Item2 + hueco;
                }))
                {
                    dentro.Add(v);
                    fuera.Remove(v);
                    cambio = true;
                }
            }
        }
        // Filtering the original row keeps the input order rather than the order in which beams
        // were added.
        return fila.Where(dentro.Contains).ToList();
    }

    /// <summary>Dos ejes en planta son paralelos (±2°) y están sobre la misma recta (±10 cm).</summary>
    private static bool MismaRecta(Line a, Line b)
    {
        XYZ p = new XYZ(a.Direction.X, a.Direction.Y, 0);
        XYZ q = new XYZ(b.Direction.X, b.Direction.Y, 0);
        if (p.GetLength() < 1e-6 || q.GetLength() < 1e-6)
            return false;
        p = p.Normalize();
        q = q.Normalize();
        if (Math.Abs(p.DotProduct(q)) < Math.Cos(0.03490658503988659))
            return false;
        XYZ r = b.GetEndPoint(0) - a.GetEndPoint(0);
        r = new XYZ(r.X, r.Y, 0);
        // The cross product with the unit direction gives the perpendicular plan distance from b's
        // start to a's line; b's other end is not checked.
        return r.CrossProduct(p).GetLength() < 0.32808398950131235;
    }

    /// <summary>Vista en alzado lateral del tramo, mirando la cara de la viga.</summary>
    private static ViewSection CrearVistaLat(Document doc, ViewFamilyType tipo, BeamGroup g, int escala)
    {
        XYZ arriba = XYZ.BasisZ;
        XYZ lado = g.Dir.CrossProduct(arriba).Normalize();
        double margen = 1.9685039370078736;
        XYZ origen = g.Inicio + g.Dir * (g.Largo / 2) + new XYZ(0, 0, (g.Zmin + g.Zmax) / 2) - lado * (g.Ancho / 2 + 0.4921259842519684);
        Transform t = Transform.Identity;
        t.Origin = origen;
        t.BasisX = g.Dir.Negate();
        t.BasisY = arriba;
        t.BasisZ = lado.Negate();
        // Along the run, the crop box covers half the length plus a margin on each side.
        // Vertically it reaches further below the beam than above it.
        BoundingBoxXYZ caja = new BoundingBoxXYZ
        {
            Transform = t,
            Min = new XYZ(-g.Largo / 2 - margen, -(g.Zmax - g.Zmin) / 2 - 1.3123359580052494, -(g.Ancho + 0.9842519685039368)),
            Max = new XYZ(g.Largo / 2 + margen, (g.Zmax - g.Zmin) / 2 + 0.9842519685039368, 0)
        };
        ViewSection vista = ViewSection.CreateSection(doc, tipo.Id, caja);
        // The view template is cleared so the scale, detail level and display style set next are
        // not governed by a template.
        if (vista.ViewTemplateId != ElementId.InvalidElementId)
            vista.ViewTemplateId = ElementId.InvalidElementId;
        // The name starts with the ByI prefix, which later runs use to find and delete this view.
        // The section text is added only when Seccion differs from its default.
        vista.Name = ElevacionesCommand.UniqueViewName(doc, Messages.ByI() + g.Codigo + (g.Seccion != Messages.bu() ? Messages.IJ() + g.Seccion + Messages.Sc() : Messages.bu()));
        vista.Scale = escala;
        vista.DetailLevel = ViewDetailLevel.Fine;
        vista.DisplayStyle = DisplayStyle.HLR;
        vista.CropBoxVisible = false;
        AjustarVista(vista);
        return vista;
    }

    /// <summary>Sección transversal por el centro de la viga más larga del tramo.</summary>
    private static ViewSection CrearVistaSec(Document doc, ViewFamilyType tipo, BeamGroup g)
    {
        XYZ centro = ((Line)((LocationCurve)g.Vigas.OrderByDescending(v => ((LocationCurve)v.Location).Curve.Length).First().Location).Curve).Evaluate(0.5, true);
        Transform t = Transform.Identity;
        XYZ d = g.Dir;
        XYZ lado = XYZ.BasisZ.CrossProduct(d).Normalize();
        t.Origin = new XYZ(centro.X, centro.Y, (g.Zmin + g.Zmax) / 2) + d * 0.05 * PiesPorMetro;
        t.BasisX = lado;
        t.BasisY = XYZ.BasisZ;
        t.BasisZ = d;
        // Widths below the same fixed value used as the fallback width in AgruparVigas are raised
        // to it before the clearance is added.
        double semi = Math.Max(g.Ancho, 0.8202099737532808) / 2 + 0.8202099737532808;
        BoundingBoxXYZ caja = new BoundingBoxXYZ
        {
            Transform = t,
            Min = new XYZ(-semi - 1.9685039370078736, -(g.Zmax - g.Zmin) / 2 - 0.6561679790026247, -0.4921259842519684),
            Max = new XYZ(semi + 1.9685039370078736, (g.Zmax - g.Zmin) / 2 + 0.6561679790026247, 0)
        };
        ViewSection vista = ViewSection.CreateSection(doc, tipo.Id, caja);
        if (vista.ViewTemplateId != ElementId.InvalidElementId)
            vista.ViewTemplateId = ElementId.InvalidElementId;
        vista.Name = ElevacionesCommand.UniqueViewName(doc, Messages.ByI() + g.Codigo + Messages.baz());
        // Sections always use 1:20, whatever scale was chosen for the elevations.
        vista.Scale = 20;
        vista.DetailLevel = ViewDetailLevel.Fine;
        vista.CropBoxVisible = false;
        AjustarVista(vista);
        return vista;
    }

    /// <summary>Texto de la nota bajo el alzado: cabecera, armado superior, inferior, de piel y
    /// estribos (por códigos del cuadro o por separaciones).</summary>
    private static string TextoNota(Document doc, BeamGroup g, List<Rebar> barras, string codigosEstribos = null)
    {
        var sup = new List<(int, string, string)>();
        var inf = new List<(int, string, string)>();
        var piel = new List<(int, string, string)>();
        // A run counts as inclined when its slope exceeds 1%.
        bool inclinada = Math.Abs(g.Pendiente) > 0.01;
        // Vertical depth of a sloped section: for slope m the vertical depth is Alto·√(1+m²), so
        // Alto 0.5 at m = 0.1 gives about 0.5025.
        double canto = g.Alto * Math.Sqrt(1 + g.Pendiente * g.Pendiente);
        var estribos = new List<(double Pos, int Num, double Sep, string Diam)>();

        // Plan position of a point along the run, with height dropped.
        double Proyectar(XYZ p) => (new XYZ(p.X, p.Y, 0) - g.Inicio).DotProduct(g.Dir);

        foreach (Rebar bar in barras)
        {
            IList<Curve> curvas;
            try
            {
                // Only bar position 0 of each set is read here; bar.Quantity supplies the count.
                // Bars whose centerline cannot be read are skipped.
                curvas = bar.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeAllMultiplanarCurves, 0);
            }
            catch (Exception)
            {
                continue;
            }
            if (curvas.Count == 0)
                continue;
            RebarBarType tipo = doc.GetElement(bar.GetTypeId()) as RebarBarType;
            string diam = tipo != null ? RotulosRedCommand.FormatDiameter(tipo.BarModelDiameter) : Messages.nw();
            Line recta = curvas.OfType<Line>().OrderByDescending(c => c.Length).FirstOrDefault();
            // A bar counts as longitudinal when its longest straight segment lies within about 26°
            // of the run in plan (|cos| > 0.9) and is longer than 1.5 times the depth; for Alto
            // 0.5 m the segment must exceed 0.75 m.
            bool longitudinal = recta != null && Math.Abs(new XYZ(recta.Direction.X, recta.Direction.Y, 0).DotProduct(g.Dir)) > 0.9 && recta.Length > 1.5 * g.Alto;
            int cantidad = Math.Max(1, bar.Quantity);
            if (longitudinal)
            {
                double zMedio = recta.Evaluate(0.5, true).Z;
                double s0 = (recta.GetEndPoint(0) - g.Inicio).DotProduct(g.Dir);
                double largo = Math.Abs((recta.GetEndPoint(1) - g.Inicio).DotProduct(g.Dir) - s0);
                double factor = Math.Sqrt(1 + g.Pendiente * g.Pendiente);
                // A bar covering at least 90% of the run gets the full-length label aXs. Otherwise
                // its along-slope length in metres is printed; for example, 6 m in plan at slope
                // 0.1 gives 6.03.
                string largoTxt = largo >= 0.9 * g.Largo ? Messages.aXs() : string.Format(Inv, Messages.bBA(), largo * factor / PiesPorMetro);
                double altura;
                // Relative height runs from 0 at the bottom to 1 at the top. Sloped runs measure
                // it from the axis Z at the bar's plan position divided by the vertical depth;
                // level runs use Zmin and Zmax. Values above 0.66 go to the top list, below 0.33
                // to the bottom list, and the rest to the side list; for example, a bar 0.4 below
                // the axis with a depth of 0.5 gives 0.2, so it goes to the bottom list.
                if (inclinada)
                {
                    XYZ medio = recta.Evaluate(0.5, true);
                    double s = (new XYZ(medio.X, medio.Y, 0) - g.Inicio).DotProduct(g.Dir);
                    double zEje = g.ZIntercept + g.Pendiente * s;
                    altura = 1 - (zEje - zMedio) / Math.Max(1e-6, canto);
                }
                else
                {
                    altura = (zMedio - g.Zmin) / Math.Max(1e-6, g.Zmax - g.Zmin);
                }
                (altura > 0.66 ? sup : altura < 0.33 ? inf : piel).Add((cantidad, diam, largoTxt));
            }
            else
            {
                RebarShape forma = doc.GetElement(bar.GetShapeId()) as RebarShape;
                // Non-longitudinal bars are kept only if their shape has the StirrupTie style;
                // everything else is left out of the note.
                if (forma == null || forma.RebarStyle != RebarStyle.StirrupTie)
                    continue;
                double pos = (curvas[0].GetEndPoint(0) - g.Inicio).DotProduct(g.Dir);
                double sep = 0;
                BoundingBoxXYZ caja = bar.get_BoundingBox(null);
                // For a set, the plan extent comes from projecting the bounding-box corners, and
                // the spacing is (extent − bar diameter) / (count − 1). For example, an extent of
                // 2.02 with a diameter of 0.02 and 11 bars gives 0.2. A shape-driven set replaces
                // that spacing with its array length divided by (count − 1).
                if (cantidad > 1 && caja != null)
                {
                    List<double> proy = new[] { caja.Min, caja.Max, new XYZ(caja.Min.X, caja.Max.Y, 0), new XYZ(caja.Max.X, caja.Min.Y, 0) }.Select(p => Proyectar(p)).ToList();
                    double d = tipo?.BarModelDiameter ?? 0;
                    sep = Math.Max(0, proy.Max() - proy.Min() - d) / (cantidad - 1);
                    pos = proy.Min();
                    try
                    {
                        if (bar.IsRebarShapeDriven())
                            sep = bar.GetShapeDrivenAccessor().ArrayLength / (cantidad - 1);
                    }
                    catch (Exception) { }
                }
                estribos.Add((pos, cantidad, sep, diam));
            }
        }

        // The header joins the mark, the section when Seccion differs from its default, the level
        // name, the along-slope length in metres (formatted, then comma replaced by a dot) and,
        // for inclined runs, the slope in percent: Pendiente 0.05 prints 5.
        List<string> lineas = new List<string>
        {
            string.Concat(new[]
            {
                Messages.bBa(),
                g.Codigo,
                g.Seccion != Messages.bu() ? Messages.IJ() + g.Seccion + Messages.Sc() : Messages.bu(),
                g.Nivel != null ? Messages.Hm() + g.Nivel.Name : Messages.bu(),
                string.Format(Messages.bBB(), g.Largo * Math.Sqrt(1 + g.Pendiente * g.Pendiente) / PiesPorMetro).Replace(',', '.'),
                inclinada ? string.Format(Inv, Messages.bBb(), Math.Abs(g.Pendiente) * 100) : Messages.bu()
            }),
            Messages.bBC() + ResumenBarras(sup),
            Messages.bBc() + ResumenBarras(inf)
        };
        if (piel.Count > 0)
            lineas.Add(Messages.bBD() + ResumenBarras(piel));
        if (codigosEstribos != null)
            lineas.Add(Messages.gG() + codigosEstribos + Messages.bBd());
        else if (estribos.Count > 0)
        {
            var orden = estribos.OrderBy(e => e.Pos).ToList();
            // One diameter is printed for all stirrups: the most frequent. Each set then lists its
            // count and spacing, and single bars print akd.
            string diamComun = orden.GroupBy(e => e.Diam).OrderByDescending(gr => gr.Count()).First().Key;
            lineas.Add(Messages.bBE() + diamComun + Messages.gH() + string.Join(Messages.gX(), orden.Select(e => e.Num != 1 ? string.Format(Inv, Messages.Cey(), e.Num, e.Sep / PiesPorMetro) : Messages.akd())));
        }
        lineas.Add(Messages.bBe());
        return string.Join(Messages.PG(), lineas);
    }

    /// <summary>
    /// A text note type named bBF is reused whenever it exists, so changes made to it by hand
    /// survive later runs. Otherwise the default text note type, or the first one found, is
    /// duplicated under that name with a 2.5 mm text size and its background parameter set to 1.
    /// </summary>
    private static TextNoteType TipoNotaInforme(Document doc)
    {
        List<TextNoteType> tipos = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().ToList();
        TextNoteType tipo = tipos.FirstOrDefault(t => t.Name == Messages.bBF());
        if (tipo != null)
            return tipo;
        TextNoteType nuevo = (TextNoteType)((doc.GetElement(doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType)) as TextNoteType) ?? tipos.First()).Duplicate(Messages.bBF());
        nuevo.get_Parameter(BuiltInParameter.TEXT_SIZE)?.Set(0.008202099737532808); // 2,5 mm
        Parameter fondo = nuevo.get_Parameter(BuiltInParameter.TEXT_BACKGROUND);
        if (fondo == null)
            return nuevo;
        fondo.Set(1);
        return nuevo;
    }

    /// <summary>Asigna a los estribos de cada vano un código del cuadro (reutilizando los ya
    /// creados) y devuelve el texto con los códigos por vano, o null si no hay estribos.</summary>
    private static string CodigosEstribos(Document doc, BeamGroup g, List<Rebar> barras, View vista, Dictionary<string, StirrupCode> codigos)
    {
        double tol = 0.03280839895013123;
        var estribos = new List<(double Pos, string Forma, string Diam)>();
        foreach (Rebar bar in barras)
        {
            RebarShape forma = doc.GetElement(bar.GetShapeId()) as RebarShape;
            if (forma == null || forma.RebarStyle != RebarStyle.StirrupTie)
                continue;
            RebarBarType tipo = doc.GetElement(bar.GetTypeId()) as RebarBarType;
            string diam = tipo != null ? RotulosRedCommand.FormatDiameter(tipo.BarModelDiameter) : Messages.nw();
            string descripcion = FormaEstribo(doc, bar);
            // Each position of the set contributes one stirrup, located at the midpoint of its
            // longest centerline projected on the run axis.
            foreach (RebarPositionTools.BarPosition posicion in RebarPositionTools.EnumerateBarPositions(bar))
            {
                Line linea = RebarPositionTools.GetLongestCenterline(posicion);
                // Positions whose longest line runs within about 46° of the run in plan (|cos| >
                // 0.7) are skipped, because a stirrup's legs lie across the beam.
                if (linea == null || Math.Abs(new XYZ(linea.Direction.X, linea.Direction.Y, 0).DotProduct(g.Dir)) > 0.7)
                    continue;
                estribos.Add(((linea.Evaluate(0.5, true) - g.Inicio).DotProduct(g.Dir), descripcion, diam));
            }
        }
        if (estribos.Count == 0)
            return null;

        // If Vanos finds no span, one span is made that covers both the run and every stirrup.
        List<(double, double)> tramos = Vanos(doc, g, estribos.Select(e => e.Pos).ToList());
        if (tramos.Count == 0)
            tramos.Add((Math.Min(0, estribos.Min(e => e.Pos)), Math.Max(g.Largo, estribos.Max(e => e.Pos))));
        // CrearVistaLat sets the view's X basis to −Dir, so this test decides whether increasing
        // axis position runs right-to-left in the view. Spans are then sorted as they appear left
        // to right.
        bool invertido = g.Dir.DotProduct(vista.RightDirection) < 0;
        tramos = (invertido ? tramos.OrderByDescending(t => t.Item1) : tramos.OrderBy(t => t.Item1)).ToList();
        // Converts plan distances along the axis into along-slope distances.
        double factor = Math.Sqrt(1 + g.Pendiente * g.Pendiente);

        List<string> porTramo = new List<string>();
        foreach (var (ini, fin) in tramos)
        {
            List<string> enTramo = new List<string>();
            // Stirrups are grouped by shape text and diameter within a span widened by tol. Shapes
            // starting with bBi (closed or four-segment ones, per FormaEstribo) come first, then
            // the rest in ordinal shape and diameter order.
            foreach (var grupo in estribos.Where(e => e.Pos >= ini - tol && e.Pos <= fin + tol)
                .GroupBy(e => (e.Forma, e.Diam))
                .OrderBy(gr => gr.Key.Forma.StartsWith(Messages.bBi(), StringComparison.Ordinal) ? 0 : 1)
                .ThenBy(gr => gr.Key.Forma, StringComparer.Ordinal)
                .ThenBy(gr => gr.Key.Diam, StringComparer.Ordinal)
                .ToList())
            {
                // Estribos a menos de 15 mm se cuentan como ramas de una misma posición.
                List<double> posiciones = new List<double>();
                List<int> ramas = new List<int>();
                foreach (double p in grupo.Select(e => e.Pos).OrderBy(p => p))
                {
                    // Consecutive sorted positions at most 15 mm apart add a leg to the previous
                    // position instead of starting a new one.
                    if (posiciones.Count > 0 && p - posiciones[posiciones.Count - 1] <= 0.049212598425196846)
                        ramas[ramas.Count - 1]++;
                    else
                    {
                        posiciones.Add(p);
                        ramas.Add(1);
                    }
                }
                // The most frequent leg count is taken, with ties going to the larger count; for
                // example, leg counts [2, 2, 1] give 2.
                int ramasComun = ramas.GroupBy(k => k).OrderByDescending(gr => gr.Count()).ThenByDescending(gr => gr.Key).First().Key;
                string desdeIni = Separaciones(posiciones.Select(p => p - ini).ToList(), factor);
                // Distances from the span's end are re-sorted ascending so that Separaciones reads
                // both sides from the support toward the middle.
                string desdeFin = Separaciones(posiciones.Select(p => fin - p).OrderBy(d => d).ToList(), factor);
                string izq = invertido ? desdeFin : desdeIni;
                string der = invertido ? desdeIni : desdeFin;
                // When both sides give the same pattern it is printed once with the bBg suffix;
                // otherwise the left and right patterns are printed separately in view order.
                string descripcion = Messages.Un() + grupo.Key.Diam + Messages.gH() + (izq == der ? izq + Messages.bBg() : izq + Messages.bBf() + der + Messages.bBG());
                string tipoTxt = grupo.Key.Forma + (ramasComun >= 2 ? string.Format(Messages.bBH(), ramasComun) : Messages.bu());
                // The key joins the type text and the description, so two beams with the same
                // shape, diameter, legs and spacing get the same code.
                string clave = tipoTxt + Messages.nK() + descripcion;
                if (!codigos.TryGetValue(clave, out StirrupCode codigo))
                {
                    // New codes are numbered codigos.Count + 1, so numbering is global across
                    // every mark processed in this run; the third distinct pattern gets number 3.
                    codigo = new StirrupCode { Numero = codigos.Count + 1, Codigo = string.Format(Messages.bBh(), codigos.Count + 1), Tipo = tipoTxt, Descripcion = descripcion };
                    codigos[clave] = codigo;
                }
                if (!enTramo.Contains(codigo.Codigo))
                    enTramo.Add(codigo.Codigo);
                // The run records its codes in first-use order, and ColocarEnLaminas unions them
                // into each sheet's code list.
                if (!g.CodigosEstribo.Contains(codigo.Codigo))
                    g.CodigosEstribo.Add(codigo.Codigo);
            }
            if (enTramo.Count > 0)
                porTramo.Add(string.Join(Messages.SY(), enTramo));
        }
        if (porTramo.Count == 0)
            return null;
        // If every span has identical text, it is printed once without span numbers.
        if (porTramo.Distinct().Count() == 1)
            return porTramo[0];
        // Spans with identical text are merged, listing their 1-based left-to-right numbers with
        // the last one joined by adG. For example, spans A, B, A produce one entry for A with
        // spans 1 and 3, and one for B with span 2.
        return string.Join(Messages.Hm(), porTramo.Select((texto, i) => (Texto: texto, Vano: i + 1)).GroupBy(x => x.Texto).Select(gr =>
        {
            List<string> vanos = gr.Select(x => x.Vano.ToString(Inv)).ToList();
            string enumeracion = vanos.Count == 1 ? vanos[0] : string.Join(Messages.gX(), vanos.Take(vanos.Count - 1)) + Messages.adG() + vanos[vanos.Count - 1];
            return gr.Key + Messages.IJ() + (vanos.Count == 1 ? Messages.ayO() : Messages.awc()) + Messages.bv() + enumeracion + Messages.Sc();
        }));
    }

    /// <summary>Forma del estribo (cerrado, recto, abierto...) y ángulos de sus ganchos.</summary>
    private static string FormaEstribo(Document doc, Rebar bar)
    {
        int segmentos = 0;
        bool cerrado = false;
        try
        {
            if ((doc.GetElement(bar.GetShapeId()) as RebarShape)?.GetRebarShapeDefinition() is RebarShapeDefinitionBySegments def)
                segmentos = def.NumberOfSegments;
        }
        catch (Exception) { }
        try
        {
            IList<Curve> curvas = bar.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeAllMultiplanarCurves, 0);
            if (segmentos == 0)
                segmentos = curvas.OfType<Line>().Count();
            // With at least three curves, the shape counts as closed when the first curve's start
            // lies within a small distance of the last curve's end.
            if (curvas.Count >= 3)
                cerrado = curvas[0].GetEndPoint(0).DistanceTo(curvas[curvas.Count - 1].GetEndPoint(1)) < 0.09842519685039369;
        }
        catch (Exception) { }
        // Four or more segments, or a closed loop, give bBi. One segment gives Je, two or three
        // give bBI, and zero gives BDz.
        string forma = segmentos >= 4 || cerrado ? Messages.bBi() : segmentos == 1 ? Messages.Je() : segmentos >= 2 ? Messages.bBI() : Messages.BDz();
        List<int> ganchos = new List<int>();
        for (int extremo = 0; extremo < 2; extremo++)
        {
            try
            {
                // Hook angles are converted from radians to whole degrees. An end without a hook
                // type resolves to no element and adds nothing.
                if (doc.GetElement(bar.GetHookTypeId(extremo)) is RebarHookType gancho)
                    ganchos.Add((int)Math.Round(gancho.HookAngle * 180 / Math.PI));
            }
            catch (Exception) { }
        }
        // The text depends on the hooks found: none, one, two equal, or two different with the
        // larger angle first.
        string ganchoTxt = ganchos.Count == 0 ? Messages.bBk()
            : ganchos.Count == 1 ? string.Format(Messages.bBK(), ganchos[0])
            : ganchos[0] == ganchos[1] ? string.Format(Messages.bBj(), ganchos[0])
            : string.Format(Messages.bBJ(), Math.Max(ganchos[0], ganchos[1]), Math.Min(ganchos[0], ganchos[1]));
        return forma + Messages.bv() + ganchoTxt;
    }

    /// <summary>Vanos libres del tramo (a lo largo del eje): las piezas sólidas de las vigas menos
    /// los apoyos (pilares, muros estructurales y cimentaciones) que cortan el eje; solo quedan los
    /// de más de 10 cm que contienen algún estribo.</summary>
    private static List<(double, double)> Vanos(Document doc, BeamGroup g, List<double> posiciones)
    {
        double tol = 0.03280839895013123;
        // perp is the plan normal to the run, and eje is the run line's offset along it; a support
        // must straddle that offset to cut the run.
        XYZ perp = new XYZ(-g.Dir.Y, g.Dir.X, 0);
        double eje = g.Inicio.DotProduct(perp);

        double Eje(XYZ p) => (p - g.Inicio).DotProduct(g.Dir);

        List<(double, double)> vanos = new List<(double, double)>();
        foreach (FamilyInstance viga in g.Vigas)
        {
            foreach (List<XYZ> pieza in PiezasSolidas(viga))
                vanos.Add((pieza.Min(p => Eje(p)), pieza.Max(p => Eje(p))));
        }
        // Without readable solid geometry, the whole run becomes a single span.
        if (vanos.Count == 0)
            vanos.Add((0, g.Largo));
        vanos = Fusionar(vanos, tol, posiciones);

        List<BoundingBoxXYZ> cajas = g.Vigas.Select(v => v.get_BoundingBox(null)).Where(b => b != null).ToList();
        if (cajas.Count > 0)
        {
            // The search zone is the union of the beams' bounding boxes grown by 0.05 m on every
            // side.
            XYZ holgura = new XYZ(0.05, 0.05, 0.05) * PiesPorMetro;
            Outline zona = new Outline(
                new XYZ(cajas.Min(b => b.Min.X), cajas.Min(b => b.Min.Y), cajas.Min(b => b.Min.Z)) - holgura,
                new XYZ(cajas.Max(b => b.Max.X), cajas.Max(b => b.Max.Y), cajas.Max(b => b.Max.Z)) + holgura);
            var categorias = new List<BuiltInCategory> { BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_Walls, BuiltInCategory.OST_StructuralFoundation };
            foreach (Element apoyo in new FilteredElementCollector(doc).WherePasses(new ElementMulticategoryFilter(categorias)).WhereElementIsNotElementType().WherePasses(new BoundingBoxIntersectsFilter(zona)))
            {
                // Walls are considered only when their structural-significance parameter equals 1.
                if (apoyo is Wall muro && muro.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT)?.AsInteger() != 1)
                    continue;
                BoundingBoxXYZ caja = apoyo.get_BoundingBox(null);
                if (caja == null)
                    continue;
                // Only plan corners matter, because both Dir and perp are flat, so two corners are
                // given Z 0.
                XYZ[] esquinas = { caja.Min, caja.Max, new XYZ(caja.Min.X, caja.Max.Y, 0), new XYZ(caja.Max.X, caja.Min.Y, 0) };
                if (eje < esquinas.Min(p => p.DotProduct(perp)) - tol || eje > esquinas.Max(p => p.DotProduct(perp)) + tol)
                    continue;
                double s0 = esquinas.Min(p => Eje(p));
                double s1 = esquinas.Max(p => Eje(p));
                // A support with a stirrup strictly inside its extent along the axis does not
                // split the span, so stirrups running through a column keep the span whole.
                if (!posiciones.Any(p => p > s0 + tol && p < s1 - tol))
                    vanos = Recortar(vanos, s0, s1);
            }
        }
        // Only spans longer than 10 cm that contain at least one stirrup (within tol) are kept.
        return vanos.Where(x => x.Item2 - x.Item1 > 0.32808398950131235 && posiciones.Any(p => p >= x.Item1 - tol && p <= x.Item2 + tol)).ToList();
    }

    /// <summary>Puntos de las aristas de cada sólido de la geometría del elemento.</summary>
    private static List<List<XYZ>> PiezasSolidas(Element elemento)
    {
        var piezas = new List<List<XYZ>>();

        // Recurses into nested instance geometry and keeps only solids with a non-negligible
        // volume, collecting the tessellated points of their edges.
        void Recoger(GeometryElement geometria)
        {
            if (geometria == null)
                return;
            foreach (GeometryObject obj in geometria)
            {
                if (obj is Solid solido && solido.Volume > 1e-9)
                {
                    List<XYZ> puntos = new List<XYZ>();
                    foreach (Edge arista in solido.Edges)
                        puntos.AddRange(arista.Tessellate());
                    if (puntos.Count > 0)
                        piezas.Add(puntos);
                }
                else if (obj is GeometryInstance instancia)
                {
                    Recoger(instancia.GetInstanceGeometry());
                }
            }
        }

        // Any geometry exception leaves the list empty, which makes Vanos fall back to the whole
        // run.
        try
        {
            Recoger(elemento.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }));
        }
        catch (Exception) { }
        return piezas;
    }

    /// <summary>Une intervalos que se tocan (con tolerancia) o cuyo hueco contiene estribos.</summary>
    private static List<(double, double)> Fusionar(List<(double, double)> lista, double tol, List<double> posiciones)
    {
        var res = new List<(double, double)>();
        foreach (var x in lista.OrderBy(v => v.Item1))
        {
            double fin = res.Count > 0 ? res[res.Count - 1].Item2 : 0;
            if (res.Count > 0 && (x.Item1 <= fin + tol || posiciones.Any(p => p > fin + tol && p < x.Item1 - tol)))
            {
                res[res.Count - 1] = (res[res.Count - 1].Item1, Math.Max(fin, x.Item2));
                continue;
            }
            res.Add(x);
        }
        return res;
    }

    /// <summary>Resta el intervalo [s0, s1] de cada intervalo de la lista.</summary>
    private static List<(double, double)> Recortar(List<(double, double)> vanos, double s0, double s1)
    {
        var res = new List<(double, double)>();
        foreach (var (a0, a1) in vanos)
        {
            if (s1 <= a0 || s0 >= a1)
                res.Add((a0, a1));
            else
            {
                if (s0 > a0)
                    res.Add((a0, s0));
                if (s1 < a1)
                    res.Add((s1, a1));
            }
        }
        return res;
    }

    /// <summary>Distancias desde un extremo hasta la mitad del vano: primer estribo y grupos de
    /// separación constante (±6 mm).</summary>
    private static string Separaciones(List<double> n, double factor)
    {
        // Negative distances are clamped to 0, scaled by the slope factor and converted to metres
        // with the JO format.
        string Metros(double d) => (Math.Max(0, d) * factor / PiesPorMetro).ToString(Messages.JO(), Inv);

        if (n.Count == 0)
            return Messages.zp();
        // The first distance is printed on its own. Then runs of equal steps (within 6 mm) are
        // printed until a run crosses the middle, which prints only its step, or starts past it.
        // For example, in metres, [0.05, 0.15, 0.25, 0.35, 0.55, 0.75, 0.95, 1.05 … 1.35] has its
        // middle at 0.70; it gives the first 0.05, then 3 steps of 0.10, then 0.20, because that
        // run goes from 0.35 to 0.95 and so crosses 0.70.
        double mitad = (n[0] + n[n.Count - 1]) / 2;
        List<string> partes = new List<string> { Messages.bBL() + Metros(n[0]) };
        int i = 0;
        while (i + 1 < n.Count)
        {
            double paso = n[i + 1] - n[i];
            int k = 1;
            while (i + k + 1 < n.Count && Math.Abs(n[i + k + 1] - n[i + k] - paso) < 0.01968503937007874)
                k++;
            if (n[i] < mitad && n[i + k] > mitad)
            {
                partes.Add(Messages.Jj() + Metros(paso));
                break;
            }
            if (n[i] >= mitad)
                break;
            partes.Add(string.Format(Messages.bBl(), k, Metros(paso)));
            i += k;
        }
        return string.Join(Messages.gX(), partes);
    }

    /// <summary>
    /// Returns the rows whose code is in the given set, in Numero order, so each sheet's schedule
    /// keeps the global numbering.
    /// </summary>
    private static List<StirrupCode> FiltrarCodigos(List<StirrupCode> filas, ICollection<string> codigos)
    {
        return filas.Where(c => codigos.Contains(c.Codigo)).OrderBy(c => c.Numero).ToList();
    }

    /// <summary>Anchos de columna del cuadro de estribos, en mm de papel.</summary>
    private static double[] AnchosCuadro(List<StirrupCode> filas)
    {
        // Columns are the code (20 mm), the type (at least 32 mm, or about 1.9 mm per character
        // plus 6) and the description (at least 80 mm, or 1.9 mm per character plus 8). A
        // 50-character description therefore gives 103 mm.
        return new[]
        {
            20d,
            Math.Max(32d, filas.Select(c => c.Tipo.Length).DefaultIfEmpty(0).Max() * 1.9 + 6),
            Math.Max(80d, filas.Select(c => c.Descripcion.Length).DefaultIfEmpty(0).Max() * 1.9 + 8)
        };
    }

    /// <summary>Tamaño aproximado del cuadro en la lámina, en pies.</summary>
    private static (double, double) TamanoCuadro(List<StirrupCode> filas)
    {
        // The width is the larger of the column sum and the longest note at 1.3 mm per character.
        // The height allows 7 mm per row including the header, plus fixed margins and 4.5 mm per
        // note: 4 codes and 2 notes give 10 + 35 + 5 + 9 + 3 = 62 mm.
        double ancho = Math.Max(AnchosCuadro(filas).Sum(), NotasCuadro.Max(s => s.Length) * 1.3);
        double alto = 10 + 7 * (filas.Count + 1) + 5 + 4.5 * NotasCuadro.Length + 3;
        return (ancho * Mm, alto * Mm);
    }

    private static ViewDrafting CrearCuadro(Document doc, string nombre, List<StirrupCode> codigos)
    {
        // The header row is flagged true and is followed by one row per code. Tabla returns a y
        // value that places the notes under the table.
        ViewDrafting vista = TablaDibujo.Vista(doc, nombre);
        var filas = new List<(string[], bool)> { (new[] { Messages.BzF(), Messages.bBM(), Messages.Bzg() }, true) };
        filas.AddRange(codigos.Select(c => (new[] { c.Codigo, c.Tipo, c.Descripcion }, false)));
        double y = TablaDibujo.Tabla(doc, vista, Messages.bBm(), filas, AnchosCuadro(codigos), 0, 0, 7);
        TablaDibujo.Notas(doc, vista, NotasCuadro, 0, y);
        return vista;
    }

    /// <summary>
    /// The tuple order (xmin, ymin, xmax, ymax) matches the Ocupado rectangles that BuscarHueco
    /// tests.
    /// </summary>
    private static (double, double, double, double) Rectangulo(XYZ centro, double ancho, double alto)
    {
        return (centro.X - ancho / 2, centro.Y - alto / 2, centro.X + ancho / 2, centro.Y + alto / 2);
    }

    /// <summary>Centro de un hueco libre del tamaño dado en la zona de la lámina, buscando desde la
    /// esquina superior derecha; null si no cabe.</summary>
    private static XYZ BuscarHueco(SheetSlot hueco, List<(double, double, double, double)> ocupado, (double, double) tam)
    {
        // The search zone starts a fixed inset from the left edge and ends at 84% of the width.
        // Vertically it runs from 16% of the height up to the top minus a margin, the same 84% and
        // 16% limits that ColocarEnLaminas uses.
        double paso = 0.016404199475065617;
        double margen = 0.016404199475065617;
        double margenInferior = 0.03937007874015748;
        double xMin = hueco.LeftX + 0.06561679790026247;
        double xMax = hueco.LeftX + hueco.SlotWidth * 0.84;
        double yMin = hueco.BottomY + hueco.SlotHeight * 0.16;
        double yMax = hueco.BottomY + hueco.SlotHeight - 0.08202099737532809;
        // Candidates are scanned in fixed steps from the right edge leftwards and, for each x,
        // from the top downwards. The first rectangle separated from every occupied rectangle on
        // at least one side is returned, with a larger gap required below an occupied rectangle
        // than on its other sides.
        for (double x = xMax; x - tam.Item1 >= xMin - 1e-9; x -= paso)
        {
            for (double y = yMax; y - tam.Item2 >= yMin - 1e-9; y -= paso)
            {
                double x0 = x - tam.Item1;
                double y0 = y - tam.Item2;
                bool libre = true;
                foreach (var r in ocupado)
                {
                    if (!(x <= r.Item1 - margen) && !(x0 >= r.Item3 + margen) && !(y <= r.Item2 - margenInferior) && !(y0 >= r.Item4 + margen))
                    {
                        libre = false;
                        break;
                    }
                }
                if (libre)
                    return new XYZ(x - tam.Item1 / 2, y - tam.Item2 / 2, 0);
            }
        }
        return null;
    }

    /// <summary>Coloca en la lámina el cuadro con los códigos de estribo de sus vistas.</summary>
    private static void ColocarCuadro(Document doc, ViewSheet hoja, SheetSlot hueco, List<StirrupCode> cuadro, List<string> avisos)
    {
        // A sheet whose views use no stirrup codes gets no schedule.
        List<StirrupCode> filas = FiltrarCodigos(cuadro, hueco.Codigos);
        if (filas.Count == 0)
            return;
        // The name combines ByL with the sheet ordinal; the next run's cleanup in Ejecutar matches
        // it by its ByL text.
        ViewDrafting tabla = CrearCuadro(doc, string.Format(Messages.aUj(), Messages.ByL(), hueco.Numero), filas);
        if (!Viewport.CanAddViewToSheet(doc, hoja.Id, tabla.Id))
        {
            avisos?.Add(Messages.bBN() + hoja.SheetNumber + Messages.bBn() + tabla.Name + Messages.ajT());
            return;
        }
        // The schedule is first placed at the zone centre only so that its real outline can be
        // measured after regeneration; it is then moved.
        Viewport vp = Viewport.Create(doc, hoja.Id, tabla.Id, new XYZ(hueco.LeftX + hueco.SlotWidth / 2, hueco.BottomY + hueco.SlotHeight / 2, 0));
        try
        {
            TipoSinTitulo(doc, vp);
        }
        catch (Exception) { }
        doc.Regenerate();
        Outline caja = vp.GetBoxOutline();
        var tam = (caja.MaximumPoint.X - caja.MinimumPoint.X, caja.MaximumPoint.Y - caja.MinimumPoint.Y);
        XYZ centro = BuscarHueco(hueco, hueco.Ocupado, tam);
        if (centro == null)
        {
            // If nothing fits, the schedule is pinned to the top-right of the zone, possibly
            // overlapping views, and a warning is recorded.
            centro = new XYZ(hueco.LeftX + hueco.SlotWidth * 0.84 - tam.Item1 / 2, hueco.BottomY + hueco.SlotHeight - 0.08202099737532809 - tam.Item2 / 2, 0);
            avisos?.Add(Messages.bBN() + hoja.SheetNumber + Messages.bBO());
        }
        vp.SetBoxCenter(centro);
    }

    /// <summary>Pone al viewport un tipo sin título (lo crea si no existe).</summary>
    private static void TipoSinTitulo(Document doc, Viewport vp)
    {
        // GetValidTypes is searched by name, and FirstOrDefault yields null when no type is called
        // aRH.
        ElementId tipoId = vp.GetValidTypes().FirstOrDefault(id => doc.GetElement(id)?.Name == Messages.aRH());
        if (tipoId == null)
        {
            if (!(doc.GetElement(vp.GetTypeId()) is ElementType actual))
                return;
            // The new type copies the viewport's current type, and its label is switched off when
            // that parameter can be written. Later runs find it by name and reuse it.
            ElementType nuevo = actual.Duplicate(Messages.aRH());
            Parameter titulo = nuevo.get_Parameter(BuiltInParameter.VIEWPORT_ATTR_SHOW_LABEL);
            if (titulo != null && !titulo.IsReadOnly)
                titulo.Set(0);
            tipoId = nuevo.Id;
        }
        if (vp.GetTypeId() != tipoId)
            vp.ChangeTypeId(tipoId);
    }

    /// <summary>Reparte las vistas en láminas nuevas de arriba abajo; si se da el cuadro de
    /// estribos, deja sitio para él y lo coloca en cada lámina.</summary>
    private static List<ViewSheet> ColocarEnLaminas(Document doc, FamilySymbol cajetin, ViewSheet modelo, List<(BeamGroup Viga, ViewSection Lat, ViewSection Sec)> vistas, List<StirrupCode> cuadro = null, List<string> avisos = null)
    {
        List<ViewSheet> hojas = new List<ViewSheet>();
        // When Item1 is null, sheet numbers use the bBQ format with the counter alone.
        string raiz = LaminasISCommand.SplitDocumentTitle(doc.Title).Item1;
        ViewSheet hoja = null;
        // These values describe the current sheet's frame and vertical cursor; NuevaHoja resets
        // them and the placement loop reads and advances y.
        double x0 = 0, y0 = 0, ancho = 0, alto = 0, y = 0;
        int n = 0;
        var porHoja = new Dictionary<ElementId, SheetSlot>();

        // The sheet is regenerated before measuring so its title-block bounding box is available
        // in sheet coordinates. If it is missing, a 1189 × 841 mm frame at the origin is assumed.
        ViewSheet NuevaHoja()
        {
            ViewSheet nueva = ViewSheet.Create(doc, cajetin.Id);
            doc.Regenerate();
            BoundingBoxXYZ marco = new FilteredElementCollector(doc, nueva.Id).OfCategory(BuiltInCategory.OST_TitleBlocks).FirstElement()?.get_BoundingBox(nueva);
            ancho = marco != null ? marco.Max.X - marco.Min.X : 3.9009186351706036; // 1189 mm
            alto = marco != null ? marco.Max.Y - marco.Min.Y : 2.759186351706037; // 841 mm
            x0 = marco?.Min.X ?? 0;
            y0 = marco?.Min.Y ?? 0;
            y = y0 + alto - 0.08202099737532809;
            n++;
            // Sheet parameters are copied from the template sheet only while that sheet still
            // exists, because the cleanup earlier in the transaction may have deleted elements.
            if (modelo != null && modelo.IsValidObject)
                LaminasISCommand.CopySheetParameters(doc, modelo, nueva);
            HashSet<string> numeros = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .Where(s => s.Id != nueva.Id).Select(s => s.SheetNumber).ToHashSet(StringComparer.OrdinalIgnoreCase);
            string numero = Messages.bu();
            // The first free number is taken, starting at the sheet ordinal and comparing
            // case-insensitively; for example, with n = 3 and number 3 already used, 4 is tried
            // next.
            for (int k = n; k < n + 500; k++)
            {
                numero = raiz != null ? string.Format(Messages.bBq(), raiz, k) : string.Format(Messages.bBQ(), k);
                if (!numeros.Contains(numero))
                    break;
            }
            nueva.SheetNumber = numero;
            nueva.Name = string.Format(Messages.bBR(), n);
            hojas.Add(nueva);
            porHoja[nueva.Id] = new SheetSlot { Numero = n, LeftX = x0, BottomY = y0, SlotWidth = ancho, SlotHeight = alto };
            return nueva;
        }

        foreach (var (despiece, lat, sec) in vistas)
        {
            if (hoja == null)
                hoja = NuevaHoja();
            // The loop repeats only through the continue below, which moves the view to a new
            // sheet.
            for (int intento = 0; ; intento++)
            {
                // The elevation is first dropped at 40% of the width at the cursor height, then
                // regenerated so its outline can be measured.
                Viewport vp = Viewport.Create(doc, hoja.Id, lat.Id, new XYZ(x0 + ancho * 0.4, y, 0));
                doc.Regenerate();
                Outline caja = vp.GetBoxOutline();
                double altoVp = caja.MaximumPoint.Y - caja.MinimumPoint.Y;
                double anchoVp = caja.MaximumPoint.X - caja.MinimumPoint.X;
                // A view that would reach below 16% of the frame height moves to a new sheet, but
                // only if the cursor has already moved down from the top. On a fresh sheet y
                // equals the top minus a smaller margin, so an oversized view stays there instead
                // of opening sheet after sheet.
                if (y - altoVp < y0 + alto * 0.16 && hoja != null && n > 0 && y < y0 + alto - 0.09842519685039369)
                {
                    doc.Delete(vp.Id);
                    hoja = NuevaHoja();
                    vp = Viewport.Create(doc, hoja.Id, lat.Id, new XYZ(x0 + ancho * 0.4, y, 0));
                    doc.Regenerate();
                    caja = vp.GetBoxOutline();
                    altoVp = caja.MaximumPoint.Y - caja.MinimumPoint.Y;
                    anchoVp = caja.MaximumPoint.X - caja.MinimumPoint.X;
                }
                // The elevation is left-aligned at a fixed inset and hung from the cursor.
                double cx = x0 + 0.06561679790026247 + anchoVp / 2;
                vp.SetBoxCenter(new XYZ(cx, y - altoVp / 2, 0));
                double extra = 0;
                Viewport vpSec = null;
                (double, double, double, double)? rectSec = null;
                if (sec != null)
                {
                    try
                    {
                        // The section is placed to the right of the elevation when it fits inside
                        // 84% of the width. Otherwise it goes under the elevation, right-aligned
                        // to it and capped at that limit, and its height is added to the cursor
                        // advance. If placement throws, the section is simply missing from that
                        // sheet.
                        Viewport vs = Viewport.Create(doc, hoja.Id, sec.Id, new XYZ(cx + anchoVp / 2 + 0.19685039370078738, y - altoVp / 2, 0));
                        vpSec = vs;
                        doc.Regenerate();
                        Outline cajaSec = vs.GetBoxOutline();
                        double anchoSec = cajaSec.MaximumPoint.X - cajaSec.MinimumPoint.X;
                        double altoSec = cajaSec.MaximumPoint.Y - cajaSec.MinimumPoint.Y;
                        double limite = x0 + ancho * 0.84;
                        XYZ centroSec;
                        if (cx + anchoVp / 2 + 0.049212598425196846 + anchoSec <= limite)
                        {
                            vs.SetBoxCenter(centroSec = new XYZ(cx + anchoVp / 2 + 0.049212598425196846 + anchoSec / 2, y - altoVp / 2, 0));
                        }
                        else
                        {
                            // No cabe a la derecha: debajo del alzado.
                            vs.SetBoxCenter(centroSec = new XYZ(Math.Min(cx + anchoVp / 2, limite) - anchoSec / 2, y - altoVp - 0.013123359580052493 - altoSec / 2, 0));
                            extra = altoSec + 0.013123359580052493;
                        }
                        rectSec = Rectangulo(centroSec, anchoSec, altoSec);
                    }
                    catch (Exception) { }
                }
                if (cuadro != null)
                {
                    SheetSlot hueco = porHoja[hoja.Id];
                    var ocupa = new List<(double, double, double, double)> { Rectangulo(new XYZ(cx, y - altoVp / 2, 0), anchoVp, altoVp) };
                    if (rectSec.HasValue)
                        ocupa.Add(rectSec.Value);
                    // The sheet's code list is extended with this beam's codes before the fit
                    // test, so the test sizes the schedule that would really be needed.
                    List<string> codigos = hueco.Codigos.Union(despiece.CodigosEstribo).ToList();
                    if (intento == 0 && hueco.Ocupado.Count > 0 && codigos.Count > 0)
                    {
                        // Si con esta viga el cuadro ya no cabe pero en una lámina vacía sí, se pasa a otra.
                        var tam = TamanoCuadro(FiltrarCodigos(cuadro, codigos));
                        // On the first attempt at a sheet that already holds views, the test asks
                        // whether the schedule still fits with the new view added. If it does not
                        // but would fit on an empty sheet, both viewports are deleted and the beam
                        // is retried on a new sheet. The retry skips this test, so it cannot
                        // bounce again.
                        if (BuscarHueco(hueco, hueco.Ocupado.Concat(ocupa).ToList(), tam) == null && BuscarHueco(hueco, new List<(double, double, double, double)>(), tam) != null)
                        {
                            var borrar = new List<ElementId> { vp.Id };
                            if (vpSec != null && vpSec.IsValidObject)
                                borrar.Add(vpSec.Id);
                            doc.Delete(borrar);
                            hoja = NuevaHoja();
                            continue;
                        }
                    }
                    hueco.Ocupado.AddRange(ocupa);
                    hueco.Codigos = codigos;
                }
                // The cursor moves down by the elevation height, any section placed below it and a
                // fixed gap.
                y -= altoVp + extra + 0.03937007874015748;
                break;
            }
        }

        // Schedules are placed after all views, so each sheet's Ocupado and Codigos are final; a
        // failure on one sheet only adds a warning.
        if (cuadro != null)
        {
            foreach (ViewSheet hojaCuadro in hojas)
            {
                try
                {
                    ColocarCuadro(doc, hojaCuadro, porHoja[hojaCuadro.Id], cuadro, avisos);
                }
                catch (Exception ex)
                {
                    avisos?.Add(Messages.bBN() + hojaCuadro.SheetNumber + Messages.bBo() + ex.Message + Messages.GS());
                }
            }
        }
        return hojas;
    }

    /// <summary>Resumen de barras longitudinales agrupadas por diámetro y longitud; las corridas
    /// primero.</summary>
    internal static string ResumenBarras(List<(int, string, string)> barras)
    {
        // An empty list gives zp.
        if (barras.Count == 0)
            return Messages.zp();
        // Bars are grouped by diameter and length text and their quantities summed, with
        // full-length (aXs) groups first; for example, 2 and 3 bars of the same diameter, both
        // full length, give one entry of 5.
        return string.Join(Messages.SY(), barras.GroupBy(x => (x.Item2, x.Item3))
            .OrderBy(g => g.Key.Item2 == Messages.aXs() ? 0 : 1)
            .Select(g => string.Format(Messages.CeY(), g.Sum(x => x.Item1), g.Key.Item1, g.Key.Item2)));
    }
}
