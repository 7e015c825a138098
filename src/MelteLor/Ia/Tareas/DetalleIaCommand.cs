/*
 * Turns a user-chosen element and an attached sketch photo into a new drafting view of detail
 * lines, filled regions, circles and text notes. A dialog runs the AI request, which gets a
 * prompt, a short text description of the element and a JSON schema, and keeps the JSON reply.
 * Once the dialog is accepted, one transaction creates the view and draws each array of the reply
 * in turn. Coordinates in the reply are read as centimetres and converted to feet by P. A failure
 * on one item is added to the report and the next item is still drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelteLor.Comun;
using MelteLor.Ia.Nube;

namespace MelteLor.Ia.Tareas;

/// Foto de un croquis -> detalle constructivo en una vista de dibujo 2D (lineas,
/// regiones rellenas, circulos y textos) generado con ayuda de la IA.
[Transaction(TransactionMode.Manual)]
public class DetalleIaCommand : ComandoSeguro
{
    /// <summary>
    /// Feet per centimetre, because Revit's internal length unit is the foot: 30.48 cm becomes 1 ft
    /// and 10 cm becomes about 0.328 ft.
    /// </summary>
    private const double PiesPorCm = 1.0 / 30.48;

    private const string Sistema =
        @"Eres un dibujante técnico de ingeniería civil en Perú. Conviertes croquis de detalles constructivos hechos a mano en dibujos CAD limpios: líneas rectas, ortogonales cuando corresponde, medidas coherentes y textos claros.";

    protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // The command stops as Cancelled when the gate refuses it, before any document access.
        if (!global::App.Icons.LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true)) return Result.Cancelled;
        var uiApp = commandData.Application;
        var uiDoc = uiApp.ActiveUIDocument;
        if (uiDoc == null) { message = Resources.Messages.ZU(); return Result.Failed; }
        Document doc = uiDoc.Document;

        // Elemento del que se hara el detalle.
        Element sel;
        try
        {
            // Only the first selected element is used; pressing Esc raises the cancellation
            // exception caught below, which also ends as Cancelled.
            var elems = Seleccion.Elementos(uiDoc, Resources.Messages.BOo());
            if (elems.Count == 0) return Result.Cancelled;
            sel = elems[0];
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }

        // Tipo de vista de dibujo disponible.
        var dft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                    .FirstOrDefault(v => v.ViewFamily == ViewFamily.Drafting);
        if (dft == null)
        {
            TaskDialog.Show(Resources.Messages.BOP(), Resources.Messages.Biw());
            return Result.Cancelled;
        }

        // Escala del plano y nombre del detalle.
        var cboEscala = new System.Windows.Controls.ComboBox { Margin = new System.Windows.Thickness(0, 4, 0, 8) };
        int[] escalas = new[] { 5, 10, 20, 25, 50 };
        foreach (var e in escalas) cboEscala.Items.Add(Resources.Messages.BOp() + e);
        cboEscala.SelectedIndex = 1;   // 1:10 por defecto
        var txtNombre = new System.Windows.Controls.TextBox
        {
            Text = Resources.Messages.BOQ() + Rotulo(sel), Margin = new System.Windows.Thickness(0, 4, 0, 0)
        };

        // Contexto del detalle: el tipo del elemento ayuda a Claude a dibujar el corte
        // que toca (viga, muro, escalera...).
        string contexto = Contexto(sel);

        // Filled in by the async callback, which runs while the dialog is open; the drawing code
        // below reads only this captured reply.
        JsonObject? leido = null;
        var ven = new VentanaTareaIa(Resources.Messages.BOP(),
            Resources.Messages.BOq() + Rotulo(sel) + Resources.Messages.ge(),
            2, false,
            async (arch, ct) =>
            {
                var r = await ClienteIa.LeerConClaude(Resources.Messages.Chh(), 2, Sistema,
                    Envolver(contexto),
                    new[] { arch }, Resources.Messages.Chi(), Resources.Messages.ChJ(), Esquema(), ct,
                    maxTokens: 16000);
                // The reply is stored before it is checked, so an empty reply is still kept; the
                // dialog's result decides whether drawing goes ahead.
                leido = r;
                // Only the lines array and the filled-region array are counted, so a reply holding
                // only circles or texts still yields the message on the next line. The callback
                // returns null when at least one of the two arrays has entries.
                int total = ((r[Resources.Messages.BAI()] as JsonArray)?.Count ?? 0)
                          + ((r[Resources.Messages.BOu()] as JsonArray)?.Count ?? 0);
                return total == 0 ? Resources.Messages.Chj() : null;
            }, Resources.Messages.BOR());
        ven.Extras.Children.Add(new System.Windows.Controls.TextBlock { Text = Resources.Messages.BGS() });
        ven.Extras.Children.Add(cboEscala);
        ven.Extras.Children.Add(new System.Windows.Controls.TextBlock { Text = Resources.Messages.BOr() });
        ven.Extras.Children.Add(txtNombre);
        // Drawing needs both an accepted dialog and a stored reply; without either, nothing is
        // written to the document.
        if (!ven.Mostrar(uiApp.MainWindowHandle) || leido == null) return Result.Cancelled;

        var reporte = new List<string>();
        int lineas = 0, regiones = 0, textos = 0;
        ViewDrafting vista;

        using (var tx = new Transaction(doc, Resources.Messages.BOS()))
        {
            tx.Start();
            var opts = tx.GetFailureHandlingOptions();
            // The preprocessor is installed before any element is created, so it covers every
            // failure raised in this transaction.
            opts.SetFailuresPreprocessor(new SinAvisos());
            tx.SetFailureHandlingOptions(opts);

            vista = ViewDrafting.Create(doc, dft.Id);
            // A SelectedIndex of -1 is clamped to 0 and gives scale 5 instead of an out-of-range
            // index.
            vista.Scale = escalas[Math.Max(0, cboEscala.SelectedIndex)];
            try
            {
                // A blank name falls back to a resource default. A failed rename is only reported,
                // and the view keeps the name Revit gave it.
                vista.Name = NombreLibre(doc, string.IsNullOrWhiteSpace(txtNombre.Text)
                    ? Resources.Messages.BOs() : txtNombre.Text.Trim());
            }
            catch (Exception ex) { reporte.Add(Resources.Messages.BOT() + ex.Message); }

            var estilos = EstilosLinea(doc);

            // Lineas de dibujo.
            foreach (var J in (leido[Resources.Messages.BAI()] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
            {
                try
                {
                    var a = P(M(J, Resources.Messages.ahG()), M(J, Resources.Messages.ahg()));
                    var b = P(M(J, Resources.Messages.ahH()), M(J, Resources.Messages.ahh()));
                    // Segments shorter than 0.003 ft (about 0.09 cm) are skipped, because a bound
                    // line that short would be rejected.
                    if (a.DistanceTo(b) < 0.003) continue;
                    var curva = doc.Create.NewDetailCurve(vista, Line.CreateBound(a, b));
                    // Lines with no style field use the key from BOt(); if no style was found for
                    // the key, the curve keeps its default style.
                    if (estilos.TryGetValue(J[Resources.Messages.Xp()]?.GetValue<string>() ?? Resources.Messages.BOt(), out GraphicsStyle? gs))
                        ((CurveElement)curva).LineStyle = gs;
                    lineas++;
                }
                catch (Exception ex) { reporte.Add(Resources.Messages.BOU() + ex.Message); }
            }

            // Regiones rellenas.
            var filledTypes = new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().ToList();
            foreach (var J in (leido[Resources.Messages.BOu()] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
            {
                try
                {
                    var puntos = (J[Resources.Messages.jT()] as JsonArray)?.OfType<JsonArray>()
                                    .Select(a => P(M(a, 0), M(a, 1))).ToList() ?? new List<XYZ>();
                    // Drops each point within 0.003 ft of the point just before it in the raw
                    // list. The comparison is with the raw list, not with the last point kept.
                    var pts = puntos.Where((p, i) => i == 0 || p.DistanceTo(puntos[i - 1]) > 0.003).ToList();
                    // A polygon that repeats its first point at the end would otherwise make a
                    // zero-length closing edge on the next line.
                    if (pts.Count > 2 && pts[0].DistanceTo(pts[pts.Count - 1]) < 0.003) pts.RemoveAt(pts.Count - 1);   // cierre duplicado
                    if (pts.Count < 3) continue;
                    var bucle = new CurveLoop();
                    // The modulo closes the loop: with 4 points, the last edge runs from pts[3]
                    // back to pts[0].
                    for (int i = 0; i < pts.Count; i++) bucle.Append(Line.CreateBound(pts[i], pts[(i + 1) % pts.Count]));
                    var ft = ElegirFilled(filledTypes, J[Resources.Messages.wW()]?.GetValue<string>() ?? Resources.Messages.bu());
                    // ElegirFilled returns null only when the document has no filled region types
                    // at all.
                    if (ft == null) continue;   // no hay con que rellenar
                    FilledRegion.Create(doc, ft.Id, vista.Id, new List<CurveLoop> { bucle });
                    regiones++;
                }
                catch (Exception ex) { reporte.Add(Resources.Messages.BOV() + ex.Message); }
            }

            // A fill type for circles, chosen once. It is non-null whenever any filled region type
            // exists, so circles become filled regions in most documents.
            var anula = ElegirFilled(filledTypes, Resources.Messages.Ju());

            // Circulos: region rellena formada por dos medios arcos, o solo las
            // curvas si no hay tipo de relleno.
            foreach (var J in (leido[Resources.Messages.BcK()] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
            {
                try
                {
                    var c = P(M(J, Resources.Messages.JR()), M(J, Resources.Messages.uk()));
                    // The value read is halved to get the radius, with a floor of 0.3 cm. A value
                    // of 1.2 gives 0.6 cm, about 0.0197 ft; a value of 0.4 gives 0.2 cm, which is
                    // raised to 0.3 cm.
                    double r = Math.Max(0.3, M(J, Resources.Messages.iJ()) / 2) * PiesPorCm;
                    // Two half arcs, because a CurveLoop cannot be built from a single closed full
                    // circle; together they make the closed boundary.
                    var arco1 = Arc.Create(c, r, 0, Math.PI, XYZ.BasisX, XYZ.BasisY);
                    var arco2 = Arc.Create(c, r, Math.PI, Math.PI * 2, XYZ.BasisX, XYZ.BasisY);
                    if (anula != null)
                    {
                        var bucle = new CurveLoop();
                        bucle.Append(arco1); bucle.Append(arco2);
                        FilledRegion.Create(doc, anula.Id, vista.Id, new List<CurveLoop> { bucle });
                    }
                    else
                    {
                        doc.Create.NewDetailCurve(vista, arco1);
                        doc.Create.NewDetailCurve(vista, arco2);
                    }
                    // Circles are counted as regions even when only their curves were drawn.
                    regiones++;
                }
                catch (Exception ex) { reporte.Add(Resources.Messages.BOv() + ex.Message); }
            }

            // Textos de anotacion en el dibujo.
            var tipoTexto = doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
            foreach (var J in (leido[Resources.Messages.BOW()] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
            {
                try
                {
                    string texto = J[Resources.Messages.Xq()]?.GetValue<string>() ?? Resources.Messages.bu();
                    // Empty texts are skipped, as are all texts when the document has no default
                    // text note type.
                    if (texto.Length == 0 || tipoTexto == ElementId.InvalidElementId) continue;
                    TextNote.Create(doc, vista.Id, P(M(J, Resources.Messages.JR()), M(J, Resources.Messages.uk())), texto, tipoTexto);
                    textos++;
                }
                catch (Exception ex) { reporte.Add(Resources.Messages.BOw() + ex.Message); }
            }

            // Rotulo al pie del detalle con el origen del elemento.
            if (tipoTexto != ElementId.InvalidElementId)
            {
                try
                {
                    // The caption sits 15 cm below the lowest endpoint of the reply's lines. With
                    // no lines, minY stays 0 and the caption goes at y = -15 cm. Regions, circles
                    // and texts are not considered.
                    double minY = 0;
                    var todos = (leido[Resources.Messages.BAI()] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>();
                    var ys = todos.SelectMany(o => new[] { M(o, Resources.Messages.ahg()), M(o, Resources.Messages.ahh()) }).ToList();
                    if (ys.Count > 0) minY = ys.Min();
                    TextNote.Create(doc, vista.Id, P(0, minY - 15),
                        Resources.Messages.BOX() + Rotulo(sel) + Resources.Messages.BGx() + sel.Id.Value + Resources.Messages.Sc(), tipoTexto);
                }
                catch { }
            }

            // Elements created without an error are kept by the commit, even when other items
            // failed and were only reported.
            tx.Commit();
        }

        // Abrir el detalle para revisarlo.
        try { uiDoc.ActiveView = vista; } catch { }
        // The summary is formatted with the final view name and the three counters; the per-item
        // errors are passed with it.
        Informe.Mostrar(Resources.Messages.BOP(), string.Format(Resources.Messages.BOx(), vista.Name, lineas, regiones, textos)
            + Resources.Messages.BOY(), reporte);
        return Result.Succeeded;
    }

    /// <summary>
    /// Every drawing coordinate passes through here. Z is always 0, because drafting views are
    /// flat.
    /// </summary>
    private static XYZ P(double x, double y) => new XYZ(x * PiesPorCm, y * PiesPorCm, 0);
    private static double M(JsonObject o, string k)
    {
        // A missing key, a null or a non-numeric value all give 0, so a bad coordinate places the
        // point at the origin axis instead of failing the item.
        try { return o[k]?.GetValue<double>() ?? 0; } catch { return 0; }
    }
    private static double M(JsonArray a, int i)
    {
        // An index past the end of the array gives 0, so a point with one coordinate gets y = 0.
        try { return a.Count > i ? a[i]?.GetValue<double>() ?? 0 : 0; } catch { return 0; }
    }

    /// <summary>
    /// Category name, or a fallback when there is no category, joined to the type name; when no
    /// type element is found, the element's own name is used.
    /// </summary>
    private static string Rotulo(Element e)
    {
        string clase = e.Category?.Name ?? Resources.Messages.Hz();
        string tipo = e.Document.GetElement(e.GetTypeId())?.Name ?? e.Name;
        return clase + Resources.Messages.bv() + tipo;
    }

    /// <summary>
    /// Collects every view name and adds a numbered suffix from 2 upward until the name is unused.
    /// If the name is taken, the first try is the name with suffix 2, then 3, and so on.
    /// </summary>
    private static string NombreLibre(Document doc, string nombre)
    {
        var usados = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Select(v => v.Name));
        string n = nombre; int i = 2;
        while (usados.Contains(n)) { n = nombre + Resources.Messages.IJ() + i + Resources.Messages.Sc(); i++; }
        return n;
    }

    private static string Contexto(Element e)
    {
        // Invariant culture keeps the decimal separator fixed whatever the user's locale.
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        sb.AppendLine(Resources.Messages.iB() + Rotulo(e));
        // Wall width is converted from feet to centimetres: a 0.5 ft wall is reported as 15.24 cm.
        if (e is Wall w) sb.AppendLine(Resources.Messages.BOy()
            + (w.Width * 30.48).ToString(Resources.Messages.ic(), ci) + Resources.Messages.iE());
        // Passing null asks for the model bounding box. Its extent on each axis is reported in
        // centimetres; elements without a box give no size line.
        var bb = e.get_BoundingBox(null);
        if (bb != null)
        {
            var d = bb.Max - bb.Min;
            sb.AppendLine(string.Concat(Resources.Messages.BOZ(), (d.X * 30.48).ToString(Resources.Messages.Hp(), ci), Resources.Messages.BOz(), (d.Y * 30.48).ToString(Resources.Messages.Hp(), ci), Resources.Messages.BOz(), (d.Z * 30.48).ToString(Resources.Messages.Hp(), ci), Resources.Messages.BoA()));
        }
        return sb.ToString();
    }

    // Estilos de linea del documento, indexados por nombre de subcategoria estandar
    // (usados para asignar categoria a cada linea dibujada).
    private static Dictionary<string, GraphicsStyle> EstilosLinea(Document doc)
    {
        var r = new Dictionary<string, GraphicsStyle>();
        var lineStyles = doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
        if (lineStyles == null) return r;
        var subs = lineStyles.SubCategories.Cast<Category>().ToList();
        // For one canonical key, takes the first line subcategory whose name contains any of the
        // given words, ignoring case. Keys with no match are left out of the dictionary.
        void Get(string cat, string[] claves)
        {
            var sub = subs.FirstOrDefault(s => claves.Any(k => s.Name.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0));
            var gs = sub?.GetGraphicsStyle(GraphicsStyleType.Projection);
            if (gs != null) r[cat] = gs;
        }
        Get(Resources.Messages.aHM(), new[] { Resources.Messages.Boa(), Resources.Messages.BoB(), Resources.Messages.Bob() });
        Get(Resources.Messages.aLG(), new[] { Resources.Messages.aLG(), Resources.Messages.ayJ() });
        Get(Resources.Messages.BOt(), new[] { Resources.Messages.BOt(), Resources.Messages.BoC() });
        Get(Resources.Messages.Boc(), new[] { Resources.Messages.Boc(), Resources.Messages.BoD() });
        Get(Resources.Messages.aKX(), new[] { Resources.Messages.Ha(), Resources.Messages.Bod(), Resources.Messages.aKX() });
        return r;
    }

    // Tipo de relleno segun el material pedido; si no hay uno adecuado cae a un
    // tipo por defecto, y si no a cualquiera.
    private static FilledRegionType? ElegirFilled(List<FilledRegionType> tipos, string material)
    {
        if (tipos.Count == 0) return null;
        string[] claves;
        // A null material is treated as an empty string. It then matches no branch and takes the
        // final default list of keys.
        string m = (material ?? "").ToLowerInvariant();
        if (m == Resources.Messages.Bik()) claves = new[] { Resources.Messages.Bik(), Resources.Messages.acK(), Resources.Messages.alc() };
        else if (m == Resources.Messages.aDn()) claves = new[] { Resources.Messages.aDn(), Resources.Messages.js(), Resources.Messages.BoF(), Resources.Messages.Bof() };
        else if (m == Resources.Messages.aDb()) claves = new[] { Resources.Messages.aDb(), Resources.Messages.aDe(), Resources.Messages.aDc(), Resources.Messages.BoG() };
        else if (m == Resources.Messages.aDl()) claves = new[] { Resources.Messages.aDl(), Resources.Messages.aci(), Resources.Messages.Bog(), Resources.Messages.BoH() };
        else if (m == Resources.Messages.BoE()) claves = new[] { Resources.Messages.Boh(), Resources.Messages.BoI() };
        else if (m == Resources.Messages.aDH()) claves = new[] { Resources.Messages.aDH(), Resources.Messages.aDh() };
        else if (m == Resources.Messages.Boe()) claves = new[] { Resources.Messages.Boe(), Resources.Messages.Boi(), Resources.Messages.BoJ(), Resources.Messages.Boj(), Resources.Messages.BoK() };
        else if (m == Resources.Messages.Ju()) claves = new[] { Resources.Messages.Bok(), Resources.Messages.BoL(), Resources.Messages.Bol(), Resources.Messages.BoM(), Resources.Messages.Bom() };
        else claves = new[] { Resources.Messages.BoN(), Resources.Messages.Bok(), Resources.Messages.Bol() };
        // Three levels of fallback: the first type whose lowercase name contains a key, then the
        // first whose name contains BoN(), then the first type in the collector's order.
        return tipos.FirstOrDefault(f => claves.Any(k => f.Name.ToLowerInvariant().Contains(k))) ?? tipos.FirstOrDefault(f => f.Name.ToLowerInvariant().Contains(Resources.Messages.BoN())) ?? tipos[0];
    }

    /// <summary>
    /// Places the element description between two fixed resource texts before it goes to the model.
    /// </summary>
    private static string Envolver(string t) => Resources.Messages.Bon() + t + Resources.Messages.BoO();
    /// <summary>
    /// Parses the schema again on each call, so every request gets its own node that nothing else
    /// can change.
    /// </summary>
    private static JsonObject Esquema() => (JsonObject)
        JsonNode.Parse(Resources.Messages.Boo())!;
}
