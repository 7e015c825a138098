/*
 * Turns a model's reading of a drawn column or wall cross-section into reinforcement in a section
 * sketch. Ejecutar first rejects outlines the placer cannot handle. It then sends the outline,
 * cover, bar diameters and levels to the cloud client as cm text, retries once on an empty answer,
 * and maps each level to the first batch that names it. For each level, AplicarTanda aligns the
 * drawn outline to the sketch by quarter turns and mirroring, then lays out bar grids with closed
 * ties and cross-ties, bar runs along opposite faces, and loose bars snapped to the inset outline.
 * Warnings from all levels are merged into one report, usage is charged only when something was
 * applied, and the last answer and report are kept in static properties.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;              // TaskDialog
using MelteLor.Ia.Nube;

namespace MelteLor;

/// <summary>
/// Lee con el modelo el corte (sección transversal) de una columna o placa dibujado en el plano adjunto y
/// lo traduce a barras, estribos y grapas en el croquis de la sección: el modelo devuelve medidas en cm y
/// el ejecutor las lleva a la escena, las ajusta al contorno y descarta, con aviso, lo que no puede colocar.
/// </summary>
public static class CorteIa
{
    public const string Tarea = "corte_seccion";
    /// <summary>
    /// 30.48 is the exact number of centimetres in a foot. Every cm value from the model is divided
    /// by it on the way in, and every sketch length is multiplied by it on the way out.
    /// </summary>
    private const double CmPorPie = 30.48; // el modelo responde en cm; la escena trabaja en pies internos

    private const string Sistema =
        "Eres un ingeniero estructural peruano experto en leer planos de concreto armado (Norma E.060). " +
        "Lees cortes (secciones transversales) de columnas y placas: barras longitudinales dibujadas como " +
        "puntos, estribos cerrados, grapas (ganchos suplementarios) y notas como 6Ø3/4\", Ø3/8\"@.20, □Ø3/8\": " +
        "1@.05, 10@.10, Rto@.25 c/e. Eres preciso: cuentas cada barra y no inventas lo que no está dibujado o anotado.";

    /// <summary>true: no se muestra el diálogo con el informe al terminar.</summary>
    public static bool Silencioso { get; set; }

    /// <summary>Copia de la última respuesta del modelo; null mientras no haya ninguna.</summary>
    public static JsonObject? UltimaRespuesta { get; private set; }

    /// <summary>
    /// Replaced only at the end of a run that gets through; early returns with a failure message
    /// leave the previous report in place.
    /// </summary>
    public static string UltimoInforme { get; private set; } = Resources.Messages.bu();

    /// <summary>
    /// Pide el corte al modelo, lo aplica a la escena (o a cada nivel del destino) y arma el informe. Devuelve null
    /// si terminó bien, o el mensaje de la falla.
    /// </summary>
    public static async Task<string?> Ejecutar(SectionSketchViewModel vm, MelteLor.Ia.Nube.Adjunto archivo, CancellationToken ct)
    {
        var sk = vm.Sketch;
        // Fewer than three outline points cannot enclose a section, so nothing is sent to the
        // model.
        if (sk.Outline.Count < 3) return Resources.Messages.aYU();

        // Formas que no se saben armar se descartan antes de pedirle nada al modelo.
        var fueraDeAlcance = FueraDeAlcance(sk);
        // The model is never called on this path, so no meter is started and nothing is charged.
        if (fueraDeAlcance is not null) return MensajeFueraDeAlcance(fueraDeAlcance);

        var destinoVm = vm.DestinoIa;
        // Without a destination, or without levels, the list is empty: multiNivel is false and the
        // level loop below still runs once, for index 0.
        IReadOnlyList<NivelCorteIa> niveles = destinoVm?.Niveles ?? Array.Empty<NivelCorteIa>();
        bool multiNivel = niveles.Count > 1;
        var contexto = Contexto(vm, niveles);
        // The retry replaces this meter with a new one before its request, and the last meter
        // obtained is the one CobrarUso receives.
        var medidor = MelteLor.Ia.Nube.ClienteIa.Medir();

        // ConfigureAwait(true) resumes on the captured context, so the later sketch edits and the
        // dialog run there.
        var corte = await PedirCorte(Planteamiento(contexto, multiNivel), archivo, ct).ConfigureAwait(true);
        var tandas = LeerTandas(corte);
        // A missing flag counts as complete.
        bool completo = corte[Resources.Messages.aYu()]?.GetValue<bool>() ?? true;

        // Sin nada que dibujar en una respuesta que se dice completa: se vuelve a pedir una vez.
        if (tandas.Count == 0 && completo)
        {
            medidor = MelteLor.Ia.Nube.ClienteIa.Medir();
            // The retry appends an extra instruction to the same user message. There is only one
            // retry, so a second empty answer falls through to the failure return below.
            corte = await PedirCorte(Planteamiento(contexto, multiNivel) + Resources.Messages.aYV(), archivo, ct).ConfigureAwait(true);
            tandas = LeerTandas(corte);
            completo = corte[Resources.Messages.aYu()]?.GetValue<bool>() ?? true;
        }
        // Stored before the batch check, so the raw answer is kept even when no batch can be
        // drawn.
        UltimaRespuesta = (JsonObject)corte.DeepClone();
        // Notes returned by the model, with null entries and empty strings dropped. Later steps
        // append placement warnings to the same list, and only the first 14 reach the report.
        var frontera = (corte[Resources.Messages.aBy()] as JsonArray)?.Select(x => x?.GetValue<string>() ?? Resources.Messages.bu()).Where(x => x.Length > 0).ToList() ?? new List<string>();

        if (tandas.Count == 0)
        {
            var motivo = corte[Resources.Messages.aKf()]?.GetValue<string>() ?? Resources.Messages.bu();
            // The prefix depends on whether the answer called itself complete; the model's stated
            // reason follows it.
            return (completo ? Resources.Messages.aYW() : Resources.Messages.aYv()) + motivo + Resources.Messages.aYw();
        }

        // Cada nivel recibe la primera tanda que lo nombra.
        Dictionary<int, JsonObject> tandasPorNivel = new();
        if (multiNivel)
        {
            foreach (var t in tandas)
                foreach (var k in (t[Resources.Messages.aHG()] as JsonArray)?.Select(LeerEntero) ?? Enumerable.Empty<int>())
                {
                    if (k >= 0 && k < niveles.Count && !tandasPorNivel.ContainsKey(k))
                        tandasPorNivel[k] = t;
                }
        }
        // Without a destination the current level is index 0.
        int actual = destinoVm?.Actual ?? 0;
        // In a multi-level run where other levels were named but the current one was not, the
        // current level is reported and left unchanged. In single-level runs, or when no batch
        // names a valid level, the first batch goes to the current level.
        if (!tandasPorNivel.ContainsKey(actual))
        {
            if (multiNivel && tandasPorNivel.Count > 0)
                frontera.Add(Resources.Messages.aYX() + niveles[actual].Nombre + Resources.Messages.aYx());
            else tandasPorNivel[actual] = tandas[0];
        }
        // aplicados lists the levels that received reinforcement; whether it is empty decides
        // whether usage is charged.
        List<string> aplicados = new(), noExistentes = new();
        Dictionary<string, List<string>> resumenUnico = new();
        StringBuilder resumen = new();
        // Math.Max keeps one pass, for index 0, when there are no levels.
        for (int lvl = 0; lvl < Math.Max(1, niveles.Count); lvl++)
        {
            if (!tandasPorNivel.TryGetValue(lvl, out var tanda))
            {
                // Levels with no batch are listed only in multi-level runs; single-level runs
                // never reach this with a gap.
                if (multiNivel) noExistentes.Add(niveles[lvl].Nombre);
                continue;
            }
            // El nivel actual usa la vista abierta; los demás, el editor que prepara el destino.
            string? avisoNucleo = null;
            var vmL = lvl == actual ? vm : destinoVm?.Preparar(lvl, out avisoNucleo);
            if (vmL is null)
            {
                // A null editor from Preparar skips the level and turns its warning, or a default
                // text, into a note.
                frontera.Add(niveles[lvl].Nombre + Resources.Messages.aYY() + (avisoNucleo ?? Resources.Messages.aYy()) + Resources.Messages.GS());
                continue;
            }
            var resumenNivel = new StringBuilder();
            List<string> avisosNivel = new();
            // AplicarTanda fills resumenNivel inside the callback before the returned text reads
            // it, so these two steps must stay in this order.
            vmL.ReemplazarDesdeIa(boceto =>
            {
                AplicarTanda(boceto, vmL, tanda, avisosNivel, resumenNivel);
                var o = tanda[Resources.Messages.aBY()]?.GetValue<string>() ?? Resources.Messages.bu();
                return Resources.Messages.aYT() + (o.Length > 0 ? Resources.Messages.IJ() + o + Resources.Messages.Sc() : Resources.Messages.bu()) + Resources.Messages.gH() + resumenNivel + Resources.Messages.aYt();
            });
            // Warnings are deduplicated per level, then grouped across levels by their text. Each
            // text maps to the level names that produced it, with an empty name in single-level
            // runs.
            foreach (var a in avisosNivel.Distinct())
            {
                if (!resumenUnico.TryGetValue(a, out var lugares)) resumenUnico[a] = lugares = new();
                lugares.Add(multiNivel ? niveles[lvl].Nombre : Resources.Messages.bu());
            }
            // Only the current level's summary goes into the single-level report text.
            if (lvl == actual) resumen.Append(resumenNivel);
            aplicados.Add(multiNivel ? niveles[lvl].Nombre : Resources.Messages.aYZ());
        }
        foreach (var a in resumenUnico)
        {
            var conNombre = a.Value.Where(m => m.Length > 0).ToList(); // el aviso sin nivel no necesita decir de cuál
            // There are three forms: with no level names the warning stands alone; one name goes
            // before it; several names follow it, replaced by a fixed phrase when every level has
            // the warning. Example: the same warning on levels 2 and 3 of five gives the warning
            // followed by both names.
            frontera.Add(conNombre.Count == 0 ? a.Key :
                conNombre.Count == 1 ? conNombre[0] + Resources.Messages.gH() + a.Key :
                a.Key + Resources.Messages.IJ() + (conNombre.Count == niveles.Count ? Resources.Messages.aYz() : string.Join(Resources.Messages.gX(), conNombre)) + Resources.Messages.Sc());
        }

        // La armadura horizontal es común a la estructura: se toma de la tanda del nivel actual.
        var primera = tandasPorNivel.TryGetValue(actual, out var delActual) ? delActual : tandas[0];
        // The horizontal object is used only with a destination, a spacing of at least 5 and a
        // positive diameter. Both are read in cm with the same keys that give spacing and diameter
        // in face runs.
        if (destinoVm is not null && primera[Resources.Messages.aYs()] is JsonObject ho && LeerNumero(ho, Resources.Messages.iy()) >= 5 && LeerNumero(ho, Resources.Messages.iJ()) > 0)
        {
            destinoVm.Horizontal(LeerNumero(ho, Resources.Messages.iJ()), LeerNumero(ho, Resources.Messages.iy()));
            // Any batch whose horizontal values differ from the chosen ones by more than 0.5 in
            // spacing or 0.05 in diameter adds a note. Batches without the object are not
            // compared.
            if (tandas.Any(tt => tt[Resources.Messages.aYs()] is JsonObject otra
                && (Math.Abs(LeerNumero(otra, Resources.Messages.iy()) - LeerNumero(ho, Resources.Messages.iy())) > 0.5
                    || Math.Abs(LeerNumero(otra, Resources.Messages.iJ()) - LeerNumero(ho, Resources.Messages.iJ())) > 0.05)))
                frontera.Add(Resources.Messages.ayA());
        }
        // Called once, after every level has been handled.
        destinoVm?.Listo();
        // A false flag puts its note first, so it leads the report; a missing flag adds nothing.
        if (!(corte[Resources.Messages.aya()]?.GetValue<bool>() ?? true)) frontera.Insert(0, Resources.Messages.ayB());
        if (noExistentes.Count > 0) frontera.Add(Resources.Messages.ayb() + string.Join(Resources.Messages.gX(), noExistentes) + Resources.Messages.ayC());

        var informe = new StringBuilder();
        // Usage is charged only when at least one level got reinforcement. CancellationToken.None
        // keeps the run's token from cancelling the charge.
        int cobrado = aplicados.Count > 0 ? await MelteLor.Ia.Nube.ClienteIa.CobrarUso(Resources.Messages.Iu(), medidor, 25, CancellationToken.None).ConfigureAwait(true) : 0;
        // A multi-level report starts with the counts of batches, applied levels and levels; a
        // single-level report starts with the current level's summary.
        informe.Append(multiNivel ? string.Format(Resources.Messages.ayD(), tandas.Count, aplicados.Count, niveles.Count) : Resources.Messages.ayc() + resumen + Resources.Messages.GS());
        if (multiNivel)
        {
            foreach (var tt in tandas)
            {
                // Each batch is listed with the names of its levels, dropping indices outside the
                // level list.
                var NN = (tt[Resources.Messages.aHG()] as JsonArray)?.Select(LeerEntero).Where(i => i >= 0 && i < niveles.Count).Select(i => niveles[i].Nombre).ToList() ?? new List<string>();
                informe.Append(Resources.Messages.ayd() + (tt[Resources.Messages.aBY()]?.GetValue<string>() ?? Resources.Messages.ayE()) + Resources.Messages.adN() + (NN.Count > 0 ? string.Join(Resources.Messages.gX(), NN) : Resources.Messages.aye()));
            }
        }
        if (frontera.Count > 0) informe.Append(Resources.Messages.ayF() + string.Join(Resources.Messages.ayd(), frontera.Take(14)));
        informe.Append(cobrado > 0 ? string.Format(Resources.Messages.ayG(), cobrado) : Resources.Messages.ayf());
        UltimoInforme = informe.ToString();
        // The dialog appears only when not silent and the result is more than a plain single-level
        // run: several levels or at least one note.
        if (!Silencioso && (multiNivel || frontera.Count > 0)) TaskDialog.Show(Resources.Messages.ayg(), informe.ToString());
        return null;
    }

    /// <summary>Motivo por el que el contorno no se puede armar, o null si la forma es manejable.</summary>
    public static string? FueraDeAlcance(SectionSketch sk)
    {
        // Collinear and repeated vertices are removed from a copy first, so a rectangle drawn with
        // extra points on a side still counts as four corners.
        var pts = QuitarColineales(sk.Outline.ToList());
        int n = pts.Count;
        // After cleanup, fewer than four corners cannot make an orthogonal section.
        if (n < 4) return Resources.Messages.Ir();
        double du0 = pts[1].U - pts[0].U;
        double dv0 = pts[1].V - pts[0].V;
        double largo0 = Math.Sqrt(du0 * du0 + dv0 * dv0);
        // Each side is compared with the first side and rejected when both the cosine and the sine
        // of their angle exceed 0.02 in absolute value. Each side must therefore lie within about
        // 1.15° of parallel or perpendicular to the first. Cleanup removed zero-length sides, so
        // the division is defined.
        for (int k = 0; k < n; k++)
        {
            var a = pts[k];
            var b = pts[(k + 1) % n];
            double du = b.U - a.U;
            double dv = b.V - a.V;
            double largo = Math.Sqrt(du * du + dv * dv);
            double coseno = (du * du0 + dv * dv0) / (largo * largo0);
            double seno = (du * dv0 - dv * du0) / (largo * largo0);
            if (Math.Abs(coseno) > 0.02 && Math.Abs(seno) > 0.02) return Resources.Messages.IS(); // lado no ortogonal
        }
        // Every orthogonal outline with four or six corners, a rectangle or an L, is accepted.
        if (n == 4 || n == 6) return null;
        if (n == 8)
        {
            // Twice the signed area fixes the winding, so a turn whose cross product has the
            // opposite sign is concave whichever way the outline runs.
            double area2 = 0;
            for (int k = 0; k < n; k++)
                area2 += pts[k].U * pts[(k + 1) % n].V - pts[(k + 1) % n].U * pts[k].V;
            var concavos = new List<int>();
            for (int k = 0; k < n; k++)
            {
                var prev = pts[(k - 1 + n) % n];
                var cur = pts[k];
                var next = pts[(k + 1) % n];
                if (((cur.U - prev.U) * (next.V - cur.V) - (cur.V - prev.V) * (next.U - cur.U)) * area2 < 0)
                    concavos.Add(k);
            }
            if (concavos.Count == 2)
            {
                // entre counts the corners strictly between the two concave ones going forward,
                // and n - 2 - entre counts them the other way round. Example:
                // (0,0),(10,0),(10,2),(6,2),(6,8),(4,8),(4,2),(0,2) has concave corners 3 and 6,
                // so entre is 2 and menor is 2, and the outline is accepted. With the two concave
                // corners adjacent, menor is 0 and its own reason is returned.
                int entre = concavos[1] - concavos[0] - 1;
                int menor = Math.Min(entre, n - 2 - entre);
                if (menor == 2) return null;
                if (menor == 0) return Resources.Messages.Is();
            }
        }
        // Any other shape gets the general reason: eight corners with another concave layout, and
        // every outline with more corners.
        return Resources.Messages.IT();
    }

    public static string MensajeFueraDeAlcance(string motivo) =>
        Resources.Messages.It() + motivo + Resources.Messages.IU();

    private static List<SectionPoint> QuitarColineales(List<SectionPoint> pts)
    {
        // Removes one vertex per pass and restarts the scan until no vertex is dropped or only
        // three remain. A vertex goes when either adjacent side is shorter than 1e-6 or the
        // normalized cross product of its sides is under 0.001, which also catches a side that
        // turns straight back. The list passed in is changed and returned.
        bool cambio = true;
        while (cambio && pts.Count > 3)
        {
            cambio = false;
            for (int k = 0; k < pts.Count; k++)
            {
                var prev = pts[(k - 1 + pts.Count) % pts.Count];
                var cur = pts[k];
                var next = pts[(k + 1) % pts.Count];
                double du1 = cur.U - prev.U;
                double dv1 = cur.V - prev.V;
                double du2 = next.U - cur.U;
                double dv2 = next.V - cur.V;
                double l1 = Math.Sqrt(du1 * du1 + dv1 * dv1);
                double l2 = Math.Sqrt(du2 * du2 + dv2 * dv2);
                if (l1 < 1e-06 || l2 < 1e-06 || Math.Abs(du1 * dv2 - dv1 * du2) / (l1 * l2) < 0.001)
                {
                    pts.RemoveAt(k);
                    cambio = true;
                    break;
                }
            }
        }
        return pts;
    }

    /// <summary>
    /// Sends one request with the attached drawing and the answer schema from Esquema; the other
    /// arguments are the same on every call.
    /// </summary>
    private static Task<JsonObject> PedirCorte(string planteamiento, MelteLor.Ia.Nube.Adjunto archivo, CancellationToken ct) =>
        MelteLor.Ia.Nube.ClienteIa.LeerConClaude(Resources.Messages.Iu(), 0, Resources.Messages.IV(), planteamiento, new[] { archivo },
            Resources.Messages.Iv(), Resources.Messages.IW(), Esquema(), ct, 24000, null, Resources.Messages.Iw(), false, 10);

    /// <summary>Las tandas de la respuesta que traen algo que dibujar.</summary>
    private static List<JsonObject> LeerTandas(JsonObject corte) =>
        (corte[Resources.Messages.IX()] as JsonArray)?.OfType<JsonObject>()
            .Where(t => (t[Resources.Messages.ih()] as JsonArray)?.Count > 0
                || (t[Resources.Messages.iY()] as JsonArray)?.Count > 0
                || (t[Resources.Messages.JF()] as JsonArray)?.Count > 0)
            .ToList() ?? new List<JsonObject>();

    /// <summary>
    /// Single-level and multi-level requests differ only in the middle instruction.
    /// </summary>
    private static string Planteamiento(string contexto, bool multiNivel) =>
        Resources.Messages.Ix() + contexto + Resources.Messages.IY() + (multiNivel ? Resources.Messages.IZ() : Resources.Messages.Iy()) + Resources.Messages.Iz();

    /// <summary>El croquis que recibe el modelo, en cm: contorno, recubrimiento, diámetros disponibles y niveles.</summary>
    private static string Contexto(SectionSketchViewModel vm, IReadOnlyList<NivelCorteIa> niveles)
    {
        // Invariant culture keeps a decimal point in every number sent to the model, whatever the
        // user's locale.
        var ci = CultureInfo.InvariantCulture;
        var sk = vm.Sketch;
        var puntos = sk.Outline.Select(p => Resources.Messages.adg() + (p.U * CmPorPie).ToString(Resources.Messages.ic(), ci) + Resources.Messages.gX() + (p.V * CmPorPie).ToString(Resources.Messages.ic(), ci) + Resources.Messages.Sc());
        double uMin = sk.Outline.Min(p => p.U);
        double uMax = sk.Outline.Max(p => p.U);
        double vMin = sk.Outline.Min(p => p.V);
        double vMax = sk.Outline.Max(p => p.V);
        // The first label goes only to raw four-point outlines whose longer side is under 3.5
        // times the shorter. Example: 30 by 60 cm gives a ratio of 2 and the first label; 25 by
        // 100 cm gives 4 and the second.
        string forma = sk.Outline.Count == 4 && Math.Max(uMax - uMin, vMax - vMin) < 3.5 * Math.Min(uMax - uMin, vMax - vMin) ? Resources.Messages.ia() : Resources.Messages.iA();
        var s = new StringBuilder();
        s.AppendLine(Resources.Messages.iB() + forma);
        s.AppendLine(Resources.Messages.ib() + string.Join(Resources.Messages.gX(), puntos));
        s.AppendLine(Resources.Messages.iC() + (uMin * CmPorPie).ToString(Resources.Messages.ic(), ci) + Resources.Messages.iD() + (uMax * CmPorPie).ToString(Resources.Messages.ic(), ci)
            + Resources.Messages.id() + (vMin * CmPorPie).ToString(Resources.Messages.ic(), ci) + Resources.Messages.iD() + (vMax * CmPorPie).ToString(Resources.Messages.ic(), ci) + Resources.Messages.iE());
        s.AppendLine(Resources.Messages.ie() + (sk.Cover * CmPorPie).ToString(Resources.Messages.ic(), ci) + Resources.Messages.iE());
        // The diameters sent are the nominal ones, the same values TipoPorDiametro matches
        // against.
        s.AppendLine(Resources.Messages.iF() + string.Join(Resources.Messages.gX(), vm.AvailableBarTypes.Select(b => (b.NominalDiameter * CmPorPie).ToString(Resources.Messages.hw(), ci) + Resources.Messages.iE())));
        // The index, name and detail of each level are listed only in multi-level runs; the
        // model's level indices refer to this numbering.
        if (niveles.Count > 1)
        {
            s.AppendLine(Resources.Messages.@if());
            for (int k = 0; k < niveles.Count; k++)
                s.AppendLine(string.Format(Resources.Messages.iG(), k, niveles[k].Nombre, niveles[k].Detalle));
        }
        return s.ToString();
    }

    /// <summary>
    /// Parsed anew on each call, so every request gets its own JsonObject.
    /// </summary>
    private static JsonObject Esquema() =>
        (JsonObject)JsonNode.Parse(Resources.Messages.ig())!;

    /// <summary>Coloca en el croquis las barras, estribos y grapas de una tanda; los avisos van a <paramref name="avisos"/>.</summary>
    private static void AplicarTanda(SectionSketch sk, SectionSketchViewModel vm, JsonObject tanda, List<string> avisos, StringBuilder resumen)
    {
        // Batch coordinates are in the drawing's frame. aRevit maps them to the sketch, and
        // contorno is the sketch outline mapped back into that frame, so all snapping below is
        // done in drawing coordinates.
        var (aRevit, contorno) = Alinear(sk.Outline.ToList(), tanda[Resources.Messages.iH()] as JsonArray, avisos);
        var gancho = vm.TieHookType?.HookType;
        // Holds every bar placed or reused across the grids, face runs and loose bars of this
        // batch; its count is the batch total.
        var colocadas = new List<SketchBar>();
        int estribos = 0, grapas = 0;
        const double tolCara = 0.26246719160104987; // 8 cm

        // Reutiliza la barra ya colocada en ese punto; fuera del croquis no coloca nada.
        SketchBar? Colocar(double u, double v, BarTypeInfo tipo, SketchBarRole rol)
        {
            var punto = aRevit(new SectionPoint(u, v));
            // A bar closer than the larger of 1.5 diameters and the mean of both diameters plus a
            // fixed gap counts as the same bar. This keeps grids sharing an edge, and runs meeting
            // a grid, from stacking duplicates. The reuse check runs before the inside test.
            var existente = colocadas.FirstOrDefault(b => b.Position.DistanceTo(punto) < Math.Max(tipo.ModelDiameter * 1.5, (tipo.ModelDiameter + b.Diameter) / 2 + 0.08530183727034121));
            if (existente != null) return existente;
            if (!sk.Contains(punto)) return null;
            var nueva = sk.AddBar(punto.U, punto.V, tipo.BarType, rol);
            colocadas.Add(nueva);
            return nueva;
        }

        // The distinct outline coordinates serve as face lines; with an orthogonal outline, each
        // side lies on one of them.
        var lineasU = contorno.Select(p => p.U).Distinct().ToList();
        var lineasV = contorno.Select(p => p.V).Distinct().ToList();
        var cajas = new List<(double U0, double U1, double V0, double V1)>();
        var conteos = new List<(string Nombre, int Declaradas, int Colocadas)>();

        foreach (var grupo in (tanda[Resources.Messages.ih()] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
        {
            string nombre = grupo[Resources.Messages.iI()]?.GetValue<string>() ?? Resources.Messages.ii();
            var tipoBarra = TipoPorDiametro(vm.AvailableBarTypes, LeerNumero(grupo, Resources.Messages.iJ()));
            // A missing or zero tie diameter falls back to 0.953 cm before the lookup.
            var tipoEstribo = TipoPorDiametro(vm.AvailableBarTypes, LeerNumero(grupo, Resources.Messages.ij()) > 0 ? LeerNumero(grupo, Resources.Messages.ij()) : 0.953);
            // TipoPorDiametro returns null only when no bar types are available. The method then
            // leaves at once, without writing a summary line.
            if (tipoBarra == null)
            {
                avisos.Add(Resources.Messages.iK());
                return;
            }
            double dEstribo = tipoEstribo?.ModelDiameter ?? 0.031266404199475066; // Ø3/8"
            double u0 = LeerNumero(grupo, Resources.Messages.ik()) / CmPorPie;
            double u1 = LeerNumero(grupo, Resources.Messages.iL()) / CmPorPie;
            double v0 = LeerNumero(grupo, Resources.Messages.il()) / CmPorPie;
            double v1 = LeerNumero(grupo, Resources.Messages.iM()) / CmPorPie;
            // Corners may arrive in either order, so they are sorted to give u0 ≤ u1 and v0 ≤ v1.
            if (u0 > u1) (u0, u1) = (u1, u0);
            if (v0 > v1) (v0, v1) = (v1, v0);
            // The raw box, before insets, is kept for trimming the face runs later.
            cajas.Add((u0, u1, v0, v1));
            // These are the insets from an edge to the bar centres: at a face, cover plus tie plus
            // half a bar; inside the section, tie plus half a bar.
            double dCara = sk.Cover + dEstribo + tipoBarra.ModelDiameter / 2;
            double dInt = dEstribo + tipoBarra.ModelDiameter / 2;

            // Un borde pegado a una cara del contorno se mete por el recubrimiento; uno interior, solo por el estribo.
            double Ajustar(double x, List<double> lineas, int signo)
            {
                double cercana = lineas.OrderBy(l => Math.Abs(l - x)).FirstOrDefault();
                // Example with cover 4 cm, tie 1 cm and bar 2 cm: an edge 3 cm from a face line
                // moves onto it and then 6 cm inward, while an edge 20 cm from every face line
                // moves 2 cm inward. The sign points inward from each box edge.
                bool enCara = lineas.Count > 0 && Math.Abs(cercana - x) <= tolCara;
                return (enCara ? cercana : x) + signo * (enCara ? dCara : dInt);
            }

            double uA = Ajustar(u0, lineasU, 1);
            double uB = Ajustar(u1, lineasU, -1);
            double vA = Ajustar(v0, lineasV, 1);
            double vB = Ajustar(v1, lineasV, -1);
            var esquinas = new[] { new SectionPoint(uA, vA), new SectionPoint(uB, vA), new SectionPoint(uB, vB), new SectionPoint(uA, vB), new SectionPoint((uA + uB) / 2, (vA + vB) / 2) };
            // The box is dropped when its insets cross over, or when any corner or the centre
            // falls outside the sketch after mapping.
            if (uB < uA || vB < vA || esquinas.Any(p => !sk.Contains(aRevit(p))))
            {
                avisos.Add(nombre + Resources.Messages.im());
                continue;
            }

            // Row and column counts below one, including missing values read as -1, become one. A
            // span narrower than one bar diameter collapses to a single line of bars at its
            // middle.
            int filas = Math.Max(1, LeerEntero(grupo[Resources.Messages.iN()]));
            int columnas = Math.Max(1, LeerEntero(grupo[Resources.Messages.@in()]));
            if (uB - uA < tipoBarra.ModelDiameter) columnas = 1;
            if (vB - vA < tipoBarra.ModelDiameter) filas = 1;
            var malla = new SketchBar?[filas, columnas];
            for (int f = 0; f < filas; f++)
            {
                for (int c = 0; c < columnas; c++)
                {
                    // Only perimeter cells get bars; interior cells stay null. Example: 3 rows by
                    // 4 columns places 10 bars, the four corners with the corner role, with
                    // columns at uA, uA + span/3, uA + 2·span/3 and uB.
                    if (f == 0 || f == filas - 1 || c == 0 || c == columnas - 1)
                    {
                        double x = columnas == 1 ? (uA + uB) / 2 : uA + (uB - uA) * c / (columnas - 1);
                        double y = filas == 1 ? (vA + vB) / 2 : vA + (vB - vA) * f / (filas - 1);
                        bool esquina = (f == 0 || f == filas - 1) && (c == 0 || c == columnas - 1);
                        malla[f, c] = Colocar(x, y, tipoBarra, esquina ? SketchBarRole.Corner : SketchBarRole.Face);
                    }
                }
            }
            // Counts the filled cells, bars reused from another grid included, and stores the
            // count with the declared one for the check after all grids.
            int enMalla = malla.Cast<SketchBar?>().Count(b => b != null);
            conteos.Add((nombre, LeerEntero(grupo[Resources.Messages.iO()]), enMalla));
            var distribucion = ParseTieDistribution(grupo[Resources.Messages.io()]?.GetValue<string>());

            var estribosJson = (grupo[Resources.Messages.iP()] as JsonArray)?.OfType<JsonObject>().ToList() ?? new List<JsonObject>();
            // When no ties are listed, one tie around the whole grid is assumed.
            if (estribosJson.Count == 0)
            {
                estribosJson.Add(new JsonObject
                {
                    [Resources.Messages.ip()] = 0,
                    [Resources.Messages.iQ()] = filas - 1,
                    [Resources.Messages.iq()] = 0,
                    [Resources.Messages.iR()] = columnas - 1,
                });
            }
            // Holds the tie rectangles already used in this grid, as row and column ranges.
            var usados = new HashSet<(int, int, int, int)>();
            foreach (var estribo in estribosJson)
            {
                // Indices are clamped into the grid rather than rejected, then swapped into order.
                int f0 = Annotations.ValueHelpers.Clamp(LeerEntero(estribo[Resources.Messages.ip()]), 0, filas - 1);
                int f1 = Annotations.ValueHelpers.Clamp(LeerEntero(estribo[Resources.Messages.iQ()]), 0, filas - 1);
                int c0 = Annotations.ValueHelpers.Clamp(LeerEntero(estribo[Resources.Messages.iq()]), 0, columnas - 1);
                int c1 = Annotations.ValueHelpers.Clamp(LeerEntero(estribo[Resources.Messages.iR()]), 0, columnas - 1);
                if (f0 > f1) (f0, f1) = (f1, f0);
                if (c0 > c1) (c0, c1) = (c1, c0);
                // Un estribo repetido se achica una fila o columna por lado, si cabe.
                if (!usados.Add((f0, f1, c0, c1)))
                {
                    // Example: a repeated tie over rows 0–3 and columns 0–1 becomes rows 1–2. A
                    // repeated tie too narrow both ways, or one whose shrunk range is also taken,
                    // is reported and skipped.
                    if (f1 - f0 >= 3 && c1 - c0 >= 1)
                    {
                        f0++;
                        f1--;
                    }
                    else if (c1 - c0 >= 3 && f1 - f0 >= 1)
                    {
                        c0++;
                        c1--;
                    }
                    else
                    {
                        avisos.Add(nombre + Resources.Messages.ir());
                        continue;
                    }
                    if (!usados.Add((f0, f1, c0, c1)))
                    {
                        avisos.Add(nombre + Resources.Messages.ir());
                        continue;
                    }
                }
                // The walk runs along the first row left to right, down the last column, back
                // along the last row and up the first column, visiting each perimeter cell once.
                // Example: rows 0–2 and columns 0–1 give (0,0),(0,1),(1,1),(2,1),(2,0),(1,0).
                var recorrido = new List<(int Fila, int Columna)>();
                for (int c = c0; c <= c1; c++) recorrido.Add((f0, c));
                for (int f = f0 + 1; f <= f1; f++) recorrido.Add((f, c1));
                if (f1 > f0)
                    for (int c = c1 - 1; c >= c0; c--) recorrido.Add((f1, c));
                if (c1 > c0)
                    for (int f = f1 - 1; f > f0; f--) recorrido.Add((f, c0));
                // All four corners must hold bars, and the rectangle must span at least two rows
                // and two columns.
                if (malla[f0, c0] == null || malla[f0, c1] == null || malla[f1, c1] == null || malla[f1, c0] == null || f0 == f1 || c0 == c1)
                {
                    avisos.Add(nombre + Resources.Messages.iS());
                    continue;
                }
                // Empty cells are skipped and shared bars appear once, so the node count can fall
                // below the minimum for a closed tie.
                var nodos = recorrido.Select(r => malla[r.Fila, r.Columna]).Where(b => b != null).Select(b => b!.Id).Distinct().ToList();
                if (nodos.Count < SectionSketch.MinimumNodes(SketchTieKind.Closed))
                {
                    avisos.Add(nombre + Resources.Messages.@is());
                    continue;
                }
                // Each tie receives its own Clone of the parsed distribution. Without a pattern,
                // it gets an empty distribution only when the editor uses independent
                // distributions, and null otherwise.
                sk.AddTie(nodos, SketchTieKind.Closed, tipoEstribo?.BarType, gancho, Resources.Messages.iT() + nombre).Distribution =
                    distribucion != null ? Copiar(distribucion) : vm.IndependentTieDistributions ? new SketchTieDistribution() : null;
                estribos++;
            }

            foreach (var grapaJson in (grupo[Resources.Messages.it()] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
            {
                // Cross-tie ends are grid cells. Both must be inside the grid, hold bars, and be
                // different bars.
                int fa = LeerEntero(grapaJson[Resources.Messages.iU()]);
                int ca = LeerEntero(grapaJson[Resources.Messages.iu()]);
                int fb = LeerEntero(grapaJson[Resources.Messages.iV()]);
                int cb = LeerEntero(grapaJson[Resources.Messages.iv()]);
                if (fa < 0 || fa >= filas || fb < 0 || fb >= filas || ca < 0 || ca >= columnas || cb < 0 || cb >= columnas
                    || malla[fa, ca] == null || malla[fb, cb] == null || malla[fa, ca]!.Id == malla[fb, cb]!.Id)
                {
                    avisos.Add(nombre + Resources.Messages.iW());
                    continue;
                }
                var grapa = sk.AddTie(new List<int> { malla[fa, ca]!.Id, malla[fb, cb]!.Id }, SketchTieKind.Open, tipoEstribo?.BarType, gancho, Resources.Messages.iw() + nombre);
                // OppositeHooks is set on every cross-tie placed here and in the face runs.
                grapa.OppositeHooks = true;
                grapa.Distribution = distribucion != null ? Copiar(distribucion) : vm.IndependentTieDistributions ? new SketchTieDistribution() : null;
                grapas++;
            }
        }

        int total = colocadas.Count;
        // Mismatched grids are grouped by their declared number. A group is not reported when that
        // number equals the batch's total bars, since it then matches the whole section. Example:
        // two grids each declaring 12 with 8 placed give a total of 16, and one warning names both
        // grids with 12 and 16; with a total of 12 there is no warning.
        foreach (var grupo in conteos.Where(c => c.Declaradas > 0 && c.Declaradas != c.Colocadas).GroupBy(c => c.Declaradas))
        {
            if (grupo.Key != total)
            {
                avisos.Add(grupo.Count() == 1
                    ? string.Format(Resources.Messages.ix(), grupo.First().Nombre, grupo.Key, grupo.First().Colocadas)
                    : string.Format(Resources.Messages.iX(), string.Join(Resources.Messages.gX(), grupo.Select(c => c.Nombre)), grupo.Key, total));
            }
        }

        // Barras repartidas a lo largo de una cara, con grapas entre caras opuestas.
        foreach (var cara in (tanda[Resources.Messages.iY()] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
        {
            var tipo = TipoPorDiametro(vm.AvailableBarTypes, LeerNumero(cara, Resources.Messages.iJ()));
            double separacion = LeerNumero(cara, Resources.Messages.iy()) / CmPorPie;
            // The run is skipped when its diameter matches no type or its spacing is under 5 cm.
            if (tipo == null || separacion < 0.16404199475065617) // 5 cm
            {
                avisos.Add(Resources.Messages.iZ());
                continue;
            }
            var p1 = new SectionPoint(LeerNumero(cara, Resources.Messages.iz()) / CmPorPie, LeerNumero(cara, Resources.Messages.JA()) / CmPorPie);
            var p2 = new SectionPoint(LeerNumero(cara, Resources.Messages.Ja()) / CmPorPie, LeerNumero(cara, Resources.Messages.JB()) / CmPorPie);
            // The run's direction comes from its longer extent, and eje is the coordinate across
            // it. Bars go on both faces that cross the run's midpoint, one on either side of eje.
            bool vertical = Math.Abs(p2.V - p1.V) >= Math.Abs(p2.U - p1.U);
            double desde = vertical ? Math.Min(p1.V, p2.V) : Math.Min(p1.U, p2.U);
            double hasta = vertical ? Math.Max(p1.V, p2.V) : Math.Max(p1.U, p2.U);
            double eje = vertical ? (p1.U + p2.U) / 2 : (p1.V + p2.V) / 2;
            double medio = (desde + hasta) / 2;
            // Without faces on both sides at the midpoint, the run cannot be mirrored and is
            // skipped.
            if (!LimitesInteriores(contorno, vertical, eje, medio, out var menor, out var mayor))
            {
                avisos.Add(Resources.Messages.Jb());
                continue;
            }
            var tipoGrapa = TipoPorDiametro(vm.AvailableBarTypes, LeerNumero(cara, Resources.Messages.JC()) > 0 ? LeerNumero(cara, Resources.Messages.JC()) : LeerNumero(cara, Resources.Messages.iJ()));
            double dGrapa = tipoGrapa?.ModelDiameter ?? tipo.ModelDiameter;
            // The cross-tie diameter sets the inset from each face; when no cross-tie type
            // matches, the bar's own diameter is used.
            double recubrimiento = sk.Cover + dGrapa + tipo.ModelDiameter / 2;
            double caraA = menor + recubrimiento;
            double caraB = mayor - recubrimiento;
            // El tramo termina donde empiezan las mallas que lo cruzan.
            foreach (var caja in cajas)
            {
                // A grid whose raw box straddles the axis trims the run. A grid ending before the
                // midpoint moves the start to its end; one starting after it moves the end to its
                // start.
                if (vertical ? caja.U0 < eje && caja.U1 > eje : caja.V0 < eje && caja.V1 > eje)
                {
                    double inicio = vertical ? caja.V0 : caja.U0;
                    double fin = vertical ? caja.V1 : caja.U1;
                    if (fin <= medio && fin > desde) desde = fin;
                    if (inicio >= medio && inicio < hasta) hasta = inicio;
                }
            }
            double largo = hasta - desde;
            // Bars go at the interior stations only, leaving the ends free. Example: 105 cm at 20
            // cm gives round(5.25) = 5 spans of 21 cm, with stations at 21, 42, 63 and 84 cm.
            // Fewer than two spans leaves no station and is reported.
            int tramos = (int)Math.Round(largo / separacion);
            if (tramos < 2)
            {
                avisos.Add(Resources.Messages.Jc());
                continue;
            }
            double paso = largo / tramos;
            string modo = cara[Resources.Messages.it()]?.GetValue<string>() ?? Resources.Messages.HM();
            var distribucion = ParseTieDistribution(cara[Resources.Messages.JD()]?.GetValue<string>());
            for (int k = 1; k < tramos; k++)
            {
                double pos = desde + paso * k;
                var barraA = vertical ? Colocar(caraA, pos, tipo, SketchBarRole.Face) : Colocar(pos, caraA, tipo, SketchBarRole.Face);
                var barraB = vertical ? Colocar(caraB, pos, tipo, SketchBarRole.Face) : Colocar(pos, caraB, tipo, SketchBarRole.Face);
                // The run's mode decides the cross-ties: one mode ties every station, another only
                // odd stations, and any other value ties none. Both face bars must exist.
                if ((modo == Resources.Messages.Jd() || modo == Resources.Messages.JE() && k % 2 == 1) && barraA != null && barraB != null)
                {
                    var grapa = sk.AddTie(new List<int> { barraA.Id, barraB.Id }, SketchTieKind.Open, tipoGrapa?.BarType, gancho, Resources.Messages.Je());
                    grapa.OppositeHooks = true;
                    grapa.Distribution = distribucion != null ? Copiar(distribucion) : vm.IndependentTieDistributions ? new SketchTieDistribution() : null;
                    grapas++;
                }
            }
        }

        // Barras sueltas, llevadas a la esquina o cara interior más cercana.
        foreach (var suelta in (tanda[Resources.Messages.JF()] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
        {
            var tipo = TipoPorDiametro(vm.AvailableBarTypes, LeerNumero(suelta, Resources.Messages.iJ()));
            // Loose bars without a matching type are skipped silently. The others are snapped with
            // an inset that assumes a Ø3/8" tie.
            if (tipo != null)
            {
                double dEstribo = 0.031266404199475066; // Ø3/8"
                var punto = AjustarAlContorno(contorno, new SectionPoint(LeerNumero(suelta, Resources.Messages.Jf()) / CmPorPie, LeerNumero(suelta, Resources.Messages.JG()) / CmPorPie), sk.Cover + dEstribo + tipo.ModelDiameter / 2);
                // Null means the point fell outside the sketch after mapping; a nearby existing
                // bar is reused rather than reported.
                if (Colocar(punto.U, punto.V, tipo, SketchBarRole.Face) == null)
                    avisos.Add(Resources.Messages.Jg());
            }
        }
        // Writes one summary line per batch with the placed or reused bars, closed ties and
        // cross-ties.
        resumen.Append(string.Format(Resources.Messages.JH(), colocadas.Count, estribos, grapas));
    }

    /// <summary>
    /// Every tie receives the result of Clone, never the parsed instance itself.
    /// </summary>
    private static SketchTieDistribution Copiar(SketchTieDistribution distribucion) => distribucion.Clone();

    /// <summary>
    /// Busca el giro (en cuartos) y espejo que mejor superponen el contorno dibujado por el modelo al del croquis.
    /// Devuelve la transformación del dibujo a la escena y el contorno del croquis expresado en el dibujo.
    /// </summary>
    private static (Func<SectionPoint, SectionPoint>, List<SectionPoint>) Alinear(List<SectionPoint> contorno, JsonArray? dibujo, List<string> avisos)
    {
        // The drawn outline arrives as cm points. With fewer than three, the batch stays
        // unaligned, using the identity map and the sketch outline itself.
        var trazo = dibujo?.OfType<JsonObject>().Select(o => new SectionPoint(LeerNumero(o, Resources.Messages.TW()) / CmPorPie, LeerNumero(o, Resources.Messages.Tw()) / CmPorPie)).ToList() ?? new List<SectionPoint>();
        if (trazo.Count < 3) return (p => p, contorno);
        // Both centres are bounding-box centres, and the fit only rotates, mirrors and shifts;
        // there is no scaling.
        var origen = ComputeCenter(trazo);
        var destino = ComputeCenter(contorno);

        SectionPoint AEscena(SectionPoint p, int giro, bool espejo)
        {
            var r = RotateToQuadrant(new SectionPoint(p.U - origen.Item1, p.V - origen.Item2), giro, espejo);
            return new SectionPoint(r.U + destino.Item1, r.V + destino.Item2);
        }

        int mejorGiro = 0;
        bool mejorEspejo = false;
        double mejor = double.MaxValue;
        // Eight candidates are tried. An improvement must exceed 1e-9, so on a tie the earlier
        // candidate stays, starting with no turn and no mirror.
        for (int giro = 0; giro < 4; giro++)
        {
            foreach (var espejo in new[] { false, true })
            {
                double d = AverageOutlineDistance(trazo.Select(p => AEscena(p, giro, espejo)).ToList(), contorno);
                if (d < mejor - 1e-09)
                {
                    mejor = d;
                    mejorGiro = giro;
                    mejorEspejo = espejo;
                }
            }
        }
        // The score sums the mean distances in both directions, so half of it is reported. Above
        // 12 cm the fit is flagged but still used.
        if (mejor * CmPorPie > 12) avisos.Add(string.Format(Resources.Messages.Jh(), mejor * CmPorPie / 2));

        Func<SectionPoint, SectionPoint> aRevit = p => AEscena(p, mejorGiro, mejorEspejo);
        // Inverting the chosen map puts the sketch outline in drawing coordinates, where
        // AplicarTanda matches grid edges and face runs.
        var enDibujo = contorno.Select(p =>
        {
            var r = RotateFromQuadrant(new SectionPoint(p.U - destino.Item1, p.V - destino.Item2), mejorGiro, mejorEspejo);
            return new SectionPoint(r.U + origen.Item1, r.V + origen.Item2);
        }).ToList();
        return (aRevit, enDibujo);
    }

    /// <summary>Caras del contorno que cortan la recta por <paramref name="medio"/>, a cada lado de <paramref name="eje"/>.</summary>
    private static bool LimitesInteriores(List<SectionPoint> pts, bool vertical, double eje, double medio, out double menor, out double mayor)
    {
        // Only sides parallel to the run within 1e-6 whose span includes the midpoint count. menor
        // keeps the nearest such side below eje and mayor the nearest at or above it. Example: a
        // vertical run at U = 10 in a 0–30 by 0–100 outline gives menor 0 and mayor 30.
        menor = double.MinValue;
        mayor = double.MaxValue;
        for (int k = 0; k < pts.Count; k++)
        {
            var a = pts[k];
            var b = pts[(k + 1) % pts.Count];
            if (vertical)
            {
                if (Math.Abs(a.U - b.U) <= 1e-06 && medio >= Math.Min(a.V, b.V) - 1e-06 && medio <= Math.Max(a.V, b.V) + 1e-06)
                {
                    if (a.U < eje) menor = Math.Max(menor, a.U);
                    else mayor = Math.Min(mayor, a.U);
                }
            }
            else if (Math.Abs(a.V - b.V) <= 1e-06 && medio >= Math.Min(a.U, b.U) - 1e-06 && medio <= Math.Max(a.U, b.U) + 1e-06)
            {
                if (a.V < eje) menor = Math.Max(menor, a.V);
                else mayor = Math.Min(mayor, a.V);
            }
        }
        // Returns false when either side has no face or the two faces coincide.
        return menor > double.MinValue && mayor < double.MaxValue && mayor > menor;
    }

    /// <summary>Lleva el punto a la esquina convexa interior cercana, o si no a la cara interior más próxima.</summary>
    private static SectionPoint AjustarAlContorno(List<SectionPoint> contorno, SectionPoint objetivo, double desfase)
    {
        // The outline is inset by the full distance to the bar centres, so a snapped point already
        // sits at a bar position.
        var interior = Desfasar(contorno, desfase, out var convexas);
        double radioEsquina = 0.19685039370078738; // 6 cm
        // Example: an inset of 6 cm gives a face radius of 5.4 cm; smaller insets keep the 5 cm
        // floor.
        double radioCara = Math.Max(0.16404199475065617, desfase * 0.9);
        SectionPoint? esquina = null;
        double dEsquina = double.MaxValue;
        for (int k = 0; k < interior.Count; k++)
        {
            if (convexas[k])
            {
                double d = interior[k].DistanceTo(objetivo);
                if (d < dEsquina)
                {
                    dEsquina = d;
                    esquina = interior[k];
                }
            }
        }
        // A convex inner corner within 6 cm wins over any face.
        if (esquina.HasValue && dEsquina <= radioEsquina) return esquina.Value;

        var mejor = objetivo;
        double dMejor = double.MaxValue;
        for (int k = 0; k < interior.Count; k++)
        {
            var proyectado = ProyectarEnSegmento(interior[k], interior[(k + 1) % interior.Count], objetivo);
            double d = proyectado.DistanceTo(objetivo);
            if (d < dMejor)
            {
                dMejor = d;
                mejor = proyectado;
            }
        }
        // A point farther than the face radius from every inner side is returned unchanged.
        if (!(dMejor <= radioCara)) return objetivo;
        return mejor;
    }

    /// <summary>El contorno desplazado hacia adentro; <paramref name="convexas"/> marca sus vértices convexos.</summary>
    private static List<SectionPoint> Desfasar(List<SectionPoint> pts, double distancia, out bool[] convexas)
    {
        int n = pts.Count;
        double area2 = 0;
        for (int k = 0; k < n; k++)
        {
            var a = pts[k];
            var b = pts[(k + 1) % n];
            area2 += a.U * b.V - b.U * a.V;
        }
        // The winding sign turns each side's left normal into an inward one, whichever way the
        // outline runs.
        double sentido = area2 >= 0 ? 1 : -1;
        var direcciones = new (double, double)[n];
        var normales = new (double, double)[n];
        for (int k = 0; k < n; k++)
        {
            var a = pts[k];
            var b = pts[(k + 1) % n];
            double du = b.U - a.U;
            double dv = b.V - a.V;
            double largo = Math.Sqrt(du * du + dv * dv);
            // Zero-length sides get no normal, so they do not move their neighbours' corners.
            if (largo < 1e-09)
            {
                direcciones[k] = (1, 0);
                normales[k] = (0, 0);
            }
            else
            {
                du /= largo;
                dv /= largo;
                direcciones[k] = (du, dv);
                normales[k] = (-dv * sentido, du * sentido);
            }
        }
        var resultado = new List<SectionPoint>(n);
        convexas = new bool[n];
        for (int k = 0; k < n; k++)
        {
            int prev = (k - 1 + n) % n;
            var c = pts[k];
            double u1 = c.U + normales[prev].Item1 * distancia;
            double v1 = c.V + normales[prev].Item2 * distancia;
            double u2 = c.U + normales[k].Item1 * distancia;
            double v2 = c.V + normales[k].Item2 * distancia;
            // cruz is the turn between adjacent sides; combined with the winding sign, it marks
            // the convex corners.
            double cruz = direcciones[prev].Item1 * direcciones[k].Item2 - direcciones[prev].Item2 * direcciones[k].Item1;
            convexas[k] = cruz * sentido > 1e-09;
            // Parallel neighbours have no intersection, so the corner just moves along the next
            // side's normal.
            if (Math.Abs(cruz) < 1e-09)
            {
                resultado.Add(new SectionPoint(u2, v2));
            }
            else
            {
                // t gives the point where the two shifted side lines meet. Example: a
                // counter-clockwise square from 0 to 10, inset by 1, moves corner (0,0) to (1,1).
                double t = ((u2 - u1) * direcciones[k].Item2 - (v2 - v1) * direcciones[k].Item1) / cruz;
                resultado.Add(new SectionPoint(u1 + direcciones[prev].Item1 * t, v1 + direcciones[prev].Item2 * t));
            }
        }
        return resultado;
    }

    private static SectionPoint ProyectarEnSegmento(SectionPoint a, SectionPoint b, SectionPoint p)
    {
        double du = b.U - a.U;
        double dv = b.V - a.V;
        double largo2 = du * du + dv * dv;
        if (largo2 < 1e-12) return a;
        // The parameter is clamped to the segment, so points beyond an end snap to that end; a
        // degenerate segment returns its start.
        double t = Annotations.ValueHelpers.Clamp(((p.U - a.U) * du + (p.V - a.V) * dv) / largo2, 0d, 1d);
        return new SectionPoint(a.U + du * t, a.V + dv * t);
    }

    /// <summary>El tipo de barra de diámetro nominal más cercano (1.27 cm si no se indica).</summary>
    private static BarTypeInfo? TipoPorDiametro(IEnumerable<BarTypeInfo> tipos, double diametroCm)
    {
        if (diametroCm <= 0) diametroCm = 1.27;
        double pies = diametroCm / CmPorPie;
        // Returns null only when no types are given; on a tie the first type in list order wins.
        return tipos.OrderBy(t => Math.Abs(t.NominalDiameter - pies)).FirstOrDefault();
    }

    internal static SketchTieDistribution? ParseTieDistribution(string? spec)   // null si no es patrón
    {
        if (string.IsNullOrWhiteSpace(spec)) return null;
        var inv = CultureInfo.InvariantCulture;
        List<string> partes = new(); double sep = 0;
        // Pieces are split on commas after one substitution. A piece is used only when it has text
        // before '@'.
        foreach (var trozo in spec!.Replace(Resources.Messages.JI(), Resources.Messages.Ji()).Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var t = trozo.Trim().ToLowerInvariant().Replace(Resources.Messages.bv(), Resources.Messages.bu());
            int at = t.IndexOf('@');
            if (at <= 0) continue;
            var n = t.Substring(0, at);
            if (!double.TryParse(t.Substring(at + 1).Replace(Resources.Messages.hX(), Resources.Messages.bu()), NumberStyles.Float, inv, out var v)) continue;
            // Values under 1 are read as metres: ".20" gives 0.2 and becomes 20 cm, while "10@.10"
            // gives a count of 10 at 10 cm.
            if (v < 1) v *= 100; // el trabajo anota en cm
            // A piece whose count starts with the prefix from JJ sets the repeating spacing. A
            // plain integer count adds a count-and-spacing part, and anything else is ignored.
            if (n.StartsWith(Resources.Messages.JJ())) { sep = v; partes.Add(Resources.Messages.Jj() + v.ToString(Resources.Messages.ic(), inv)); continue; }
            if (int.TryParse(n, out var q)) partes.Add(q + Resources.Messages.JK() + v.ToString(Resources.Messages.ic(), inv));
        }
        if (partes.Count == 0) return null;
        // The pattern is fixed only when its single part is that spacing piece; otherwise it is
        // variable. The spacing defaults to 20 cm.
        var unica = partes.Count == 1 && sep > 0;
        return new SketchTieDistribution { Variable = !unica, Formula = string.Join(Resources.Messages.gX(), partes), SpacingCm = sep > 0 ? sep : 20, Mirror = true };
    }

    private static int LeerEntero(JsonNode? nodo)
    {
        // Missing or non-numeric nodes give -1, which the level and cross-tie checks reject and
        // the row and column counts raise to 1. Numbers are rounded, so 2.6 becomes 3.
        try { return nodo is null ? -1 : (int)Math.Round(nodo.GetValue<double>()); } catch { return -1; }
    }

    private static double LeerNumero(JsonObject o, string k)
    {
        // Missing or non-numeric values read as 0. A zero diameter then falls back in
        // TipoPorDiametro, and a zero spacing fails the 5 cm test.
        try { return o[k]?.GetValue<double>() ?? 0; } catch { return 0; }
    }

    internal static (double, double) ComputeCenter(IEnumerable<SectionPoint> pts)
    {
        var lista = pts.ToList();
        // Returns the midpoint of the bounding box, not the area centroid; for an L-shape the two
        // differ.
        return ((lista.Min(p => p.U) + lista.Max(p => p.U)) / 2, (lista.Min(p => p.V) + lista.Max(p => p.V)) / 2);
    }

    internal static SectionPoint RotateToQuadrant(SectionPoint p, int cuartos, bool espejo)
    {
        // Mirroring across the V axis comes first, then counter-clockwise quarter turns: (1,0)
        // with one turn gives (0,1).
        double u = espejo ? -p.U : p.U;
        double v = p.V;
        return cuartos switch
        {
            1 => new SectionPoint(-v, u),
            2 => new SectionPoint(-u, -v),
            3 => new SectionPoint(v, -u),
            _ => new SectionPoint(u, v),
        };
    }

    internal static SectionPoint RotateFromQuadrant(SectionPoint p, int cuartos, bool espejo)
    {
        // Undoes RotateToQuadrant by turning back first and mirroring last. With one turn and
        // mirroring, (1,0) goes to (0,-1) and comes back to (1,0).
        var r = cuartos switch
        {
            1 => new SectionPoint(p.V, -p.U),
            2 => new SectionPoint(-p.U, -p.V),
            3 => new SectionPoint(-p.V, p.U),
            _ => p,
        };
        if (!espejo) return r;
        return new SectionPoint(-r.U, r.V);
    }

    /// <summary>Distancia media entre dos contornos, sumada en ambos sentidos.</summary>
    internal static double AverageOutlineDistance(List<SectionPoint> contorno, List<SectionPoint> otro) =>
        contorno.Average(p => otro.Min(o => p.DistanceTo(o))) + otro.Average(q => contorno.Min(o => o.DistanceTo(q)));
}
