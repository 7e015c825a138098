/*
 * Turns a floor-plan sketch into Revit walls, doors and windows in one pass. Ejecutar collects the
 * levels and basic wall types and shows a task window where the user picks the level, wall type,
 * height and whether openings are read; that window runs a single AI read that fills a JSON object
 * shaped by PiezasWorkingSet. After a confirmation dialog, every wall is created inside one
 * transaction and the document is regenerated. The door and window requests then go to
 * InsertarHuecos, which hosts each opening on a wall created earlier, matched by its index in the
 * JSON wall array. Failures on single elements are collected into a list and shown in the final
 * report instead of stopping the transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Text.Json.Nodes;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Annotations;
using App.Icons;
using MelteLor.Comun;
using MelteLor.Ia.Nube;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;

namespace MelteLor.Ia.Tareas;

/// <summary>
/// Croquis de planta dibujado a mano o mostrado en foto/PDF → muros, puertas y
/// ventanas en Revit. Una sola llamada a Claude con un esquema fijo.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class CroquisModeloCommand : ComandoSeguro
{
    /// <summary>
    /// Feet per metre. The JSON is in metres and Revit lengths are in feet, so every coordinate,
    /// height and width is multiplied by this; for example, the 2.60 m default height becomes about
    /// 8.53 ft.
    /// </summary>
    private const double PiesPorM = 3.280839895013123;

    private const string Sistema =
        "Eres un arquitecto peruano que pasa croquis de plantas dibujadas a mano " +
        "a un modelo BIM. Lees las cotas anotadas (en metros) y respetas las " +
        "medidas escritas por encima de lo que parezca el dibujo.";

    /// <summary>
    /// Passed as the instruction of the AI read. Its rules fix the metre coordinate frame, the
    /// wall-as-axis convention and the 0-based wall index that InsertarHuecos later relies on.
    /// </summary>
    private const string Instruccion =
        "Lee la planta dibujada a mano y regístrala con la herramienta.\n" +
        "Reglas:\n" +
        "1. Sistema de coordenadas en METROS: origen (0,0) en la esquina inferior izquierda del edificio, x hacia la derecha, y hacia arriba del dibujo.\n" +
        "2. Cada muro como el EJE del muro, de (x1,y1) a (x2,y2). Muros rectos; une los extremos en las esquinas (mismas coordenadas) para que se conecten. No dupliques muros.\n" +
        "3. Usa las cotas escritas. Si una medida falta, dedúcela del resto y dilo en 'avisos'.\n" +
        "4. Puertas y ventanas: índice del muro (base 0), distancia desde el inicio del muro (x1,y1) al CENTRO del vano, y ancho. Ventanas con antepecho si se indica (por defecto 0.90 m en dormitorios y sala, 1.80 en baños).\n" +
        "5. 'ambientes': nombre de cada espacio si está escrito (sala, cocina, dormitorio...).";

    protected override Result Ejecutar(ExternalCommandData commandData,
        ref string message, ElementSet elements)
    {
        if (!LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true)) return Result.Cancelled;

        var uiapp = commandData.Application;
        var uidoc = uiapp.ActiveUIDocument;
        if (uidoc == null) { message = Resources.Messages.ZU(); return Result.Failed; }
        var doc = uidoc.Document;

        // Levels are sorted by elevation and wall types are restricted to the Basic kind and
        // sorted by name. Both lists are later indexed by the combo boxes' SelectedIndex, so their
        // order must match the order in which items are added.
        var levels = new FilteredElementCollector(doc).OfClass(typeof(Level))
            .Cast<Level>().OrderBy(l => l.Elevation).ToList();
        var walls = new FilteredElementCollector(doc).OfClass(typeof(WallType))
            .Cast<WallType>().Where(w => w.Kind == WallKind.Basic).OrderBy(w => w.Name).ToList();

        if (levels.Count == 0 || walls.Count == 0)
        {
            TaskDialog.Show(Resources.Messages.aIW(), Resources.Messages.BOD());
            return Result.Cancelled;
        }

        var cbNivel = new ComboBox { Margin = new Thickness(0, 4, 0, 8) };
        foreach (var l in levels) cbNivel.Items.Add(l.Name);
        // If the active view has no generating level, or its level is not in the list, the index
        // becomes 0 (or -1 from FindIndex), and Math.Max below turns either case into the lowest
        // level.
        int iNivel = doc.ActiveView?.GenLevel is Level vivo
            ? levels.FindIndex(l => l.Id == vivo.Id) : 0;
        cbNivel.SelectedIndex = Math.Max(0, iNivel);

        var cbTipo = new ComboBox { Margin = new Thickness(0, 4, 0, 8) };
        foreach (var w in walls) cbTipo.Items.Add(w.Name);
        // Preselects the first type whose name contains either resource text; when none matches,
        // FindIndex gives -1 and the first type is used.
        int iTipo = walls.FindIndex(t => t.Name.IndexOf(Resources.Messages.Cdt(), StringComparison.Ordinal) >= 0
                                      || t.Name.ToLowerInvariant().Contains(Resources.Messages.aDb()));
        cbTipo.SelectedIndex = Math.Max(0, iTipo);

        var txtAlto = new TextBox { Text = Resources.Messages.BOd(), Margin = new Thickness(0, 4, 0, 8),
            Width = 90, HorizontalAlignment = HorizontalAlignment.Left };
        var chkVentanas = new CheckBox { Content = Resources.Messages.BOE(), IsChecked = true,
            Margin = new Thickness(0, 4, 0, 0) };

        // Set inside the async callback and read only after the window closes, so it stays null if
        // the read never ran or was cancelled.
        JsonObject? leido = null;
        var vt = new VentanaTareaIa(
            Resources.Messages.aIW(),
            Resources.Messages.BOe(),
            3,
            true,
            async (a, ct) =>
            {
                leido = await ClienteIa.LeerConClaude(
                    "meltelor_revit_croquis_modelo", 3,
                    Resources.Messages.ChF(),
                    "Lees la geometría solo de lo dibujado y de las cotas anotadas; sin inventar. " +
                    "Usas el sistema de coordenadas de la herramienta (metros, origen en la esquina inferior izquierda).",
                    new[] { a }, Instruccion, "BIM_Croquis_Modelo",
                    PiezasWorkingSet(), ct);

                // Returns null when the read holds a non-empty array under that key, and otherwise
                // returns a message string.
                return ((JsonNode?)leido?[Resources.Messages.aHf()] as JsonArray)?.Count > 0 ? null
                    : Resources.Messages.ChH();
            },
            Resources.Messages.BOF())
        {
            Extras =
            {
                Children =
                {
                    new TextBlock { Text = Resources.Messages.yx() },
                    cbNivel,
                    new TextBlock { Text = Resources.Messages.BOf() },
                    cbTipo,
                    new TextBlock { Text = Resources.Messages.BOG() },
                    txtAlto,
                    chkVentanas,
                },
            },
        };

        // Stops without touching the model when the window is dismissed or no JSON was obtained.
        if (!vt.Mostrar(uiapp.MainWindowHandle) || leido == null) return Result.Cancelled;

        // Math.Max guards against SelectedIndex being -1 when nothing is selected.
        Level nivel = levels[Math.Max(0, cbNivel.SelectedIndex)];
        WallType tipo = walls[Math.Max(0, cbTipo.SelectedIndex)];
        // A decimal comma is accepted, so "2,8" parses as 2.8. Empty, non-numeric, zero or
        // negative input falls back to 2.60 m.
        double alto = double.TryParse(txtAlto.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double a2) && a2 > 0 ? a2 : 2.60;
        bool reconocerVanos = chkVentanas.IsChecked == true;

        // A missing or non-array key becomes an empty list, and entries that are not JSON objects
        // are dropped.
        var muros = (leido![Resources.Messages.aHf()] as JsonArray)?.OfType<JsonObject>().ToList() ?? new();
        // When openings are switched off, both opening lists stay empty, so InsertarHuecos returns
        // 0 at once.
        var huecos = reconocerVanos ? (leido![Resources.Messages.ahj()] as JsonArray)?.OfType<JsonObject>().ToList() ?? new() : new();
        var ventanas = reconocerVanos ? (leido![Resources.Messages.ahK()] as JsonArray)?.OfType<JsonObject>().ToList() ?? new() : new();

        var confirma = new TaskDialog(Resources.Messages.aIW())
        {
            MainInstruction = string.Format(Resources.Messages.BOg(), muros.Count, huecos.Count, ventanas.Count),
            MainContent = string.Format(Resources.Messages.BOH(), nivel.Name, tipo.Name, alto)
                        + leido[Resources.Messages.aKf()]?.GetValue<string>(),
            CommonButtons = TaskDialogCommonButtons.Ok | TaskDialogCommonButtons.Cancel,
        };
        if (confirma.Show() != TaskDialogResult.Ok) return Result.Cancelled;

        var errores = new List<string>();
        int nMuros = 0, nPuertas = 0, nVentanas = 0;

        // Walls, doors and windows share one transaction, so the whole result is committed
        // together.
        using (var trans = new Transaction(doc, Resources.Messages.BOh()))
        {
            trans.Start();
            var fh = trans.GetFailureHandlingOptions();
            // The SinAvisos preprocessor is attached before any element is created, so it applies
            // to every creation below.
            fh.SetFailuresPreprocessor(new SinAvisos());
            trans.SetFailureHandlingOptions(fh);

            // Keyed by the wall's position in the JSON array rather than by creation count.
            // Skipped or failed walls leave gaps, and an opening that points to a gap is reported
            // instead of being hosted.
            var murosCreados = new Dictionary<int, Wall>();
            for (int k = 0; k < muros.Count; k++)
            {
                try
                {
                    var m = muros[k];
                    var p0 = new XYZ(Metros(m, Resources.Messages.ahG()) * PiesPorM, Metros(m, Resources.Messages.ahg()) * PiesPorM, 0);
                    var p1 = new XYZ(Metros(m, Resources.Messages.ahH()) * PiesPorM, Metros(m, Resources.Messages.ahh()) * PiesPorM, 0);
                    // 0.3 ft is about 0.09 m; shorter segments are skipped and never enter
                    // murosCreados.
                    if (p0.DistanceTo(p1) < 0.3) continue; // muros demasiado cortos: ruido del trazo
                    // The line lies at z=0 and the level id gives its base. The height is in feet,
                    // with no base offset, no flip and a non-structural wall.
                    var wall = Wall.Create(doc, Line.CreateBound(p0, p1), tipo.Id, nivel.Id,
                        alto * PiesPorM, 0, false, false);
                    murosCreados[k] = wall;
                    nMuros++;
                }
                catch (Exception ex)
                {
                    // k + 1 gives the report a 1-based wall number.
                    errores.Add(string.Format(Resources.Messages.BOI(), k + 1, ex.Message));
                }
            }
            // Regenerates so the new walls have computed geometry before doors and windows are
            // hosted on them.
            doc.Regenerate();

            // Doors pass a default sill of 0, so their sill is set to 0 where the parameter is
            // writable. Windows pass -1, which keeps the family's own sill unless the JSON
            // supplies a positive value.
            nPuertas = InsertarHuecos(doc, nivel, huecos, murosCreados, muros,
                BuiltInCategory.OST_Doors, 0,
                errores, Resources.Messages.BOi());
            nVentanas = InsertarHuecos(doc, nivel, ventanas, murosCreados, muros,
                BuiltInCategory.OST_Windows, -1,
                errores, Resources.Messages.BOJ());

            trans.Commit();
        }

        Informe.Mostrar(Resources.Messages.aIW(),
            string.Format(Resources.Messages.BOj(), nMuros, nPuertas, nVentanas, nivel.Name)
            + Resources.Messages.BOK(), errores);
        return Result.Succeeded;
    }

    /// <summary>
    /// Inserta huecos (puertas o ventanas) en los muros creados, con la familia de
    /// ancho más cercano al pedido. 'antepechoDefecto' negativo deja el antepecho
    /// de la familia.
    /// </summary>
    private static int InsertarHuecos(Document doc, Level nivel, List<JsonObject> peticiones,
        Dictionary<int, Wall> murosCreados, List<JsonObject> geometria,
        BuiltInCategory categoria, double antepechoDefecto,
        List<string> errores, string etq)
    {
        // No requests means no family lookup and no error entry.
        if (peticiones.Count == 0) return 0;

        var familias = new FilteredElementCollector(doc).OfCategory(categoria)
            .OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().ToList();
        if (familias.Count == 0)
        {
            errores.Add(Resources.Messages.BOk() + etq.ToLowerInvariant()
                        + Resources.Messages.BOL());
            return 0;
        }

        int n = 0;
        foreach (var h in peticiones)
        {
            try
            {
                // The wall index may arrive as a non-integer number and is rounded, so 1.6 selects
                // wall 2. A missing index reads as 0.
                int im = (int)Math.Round(Metros(h, Resources.Messages.BOl()));
                if (!murosCreados.TryGetValue(im, out Wall? host))
                {
                    errores.Add(string.Format(Resources.Messages.BOM(), etq, im + 1));
                    continue;
                }
                // Any key found in murosCreados is a valid index into geometria, because both come
                // from the same loop over the same list.
                var g = geometria[im];
                var p0 = new XYZ(Metros(g, Resources.Messages.ahG()) * PiesPorM, Metros(g, Resources.Messages.ahg()) * PiesPorM, nivel.ProjectElevation);
                var p1 = new XYZ(Metros(g, Resources.Messages.ahH()) * PiesPorM, Metros(g, Resources.Messages.ahh()) * PiesPorM, nivel.ProjectElevation);
                double longM = p0.DistanceTo(p1);
                // Keeps the opening centre at least 0.10 ft from each end of the wall. For
                // example, a 4 m wall (13.12 ft) with a requested 5 m (16.40 ft) is clamped to
                // 13.02 ft. When the wall is shorter than 0.20 ft, both bounds become 0.10.
                double dist = ValueHelpers.Clamp(Metros(h, Resources.Messages.BOm()) * PiesPorM, 0.10,
                                         Math.Max(0.10, longM - 0.10));
                var pos = p0 + (p1 - p0).Normalize() * dist;

                double anchoPies = Metros(h, Resources.Messages.BON()) * PiesPorM;
                // Picks the symbol whose width is nearest the request; ties keep collector order.
                // For example, 0.9 m is 2.95 ft, so a 3.0 ft type beats a 2.5 ft one.
                var simbolo = familias.OrderBy(s => Math.Abs(AnchoFamilia(s) - anchoPies)).First();
                // A symbol must be active before an instance of it can be placed.
                if (!simbolo.IsActive) simbolo.Activate();
                var inst = doc.Create.NewFamilyInstance(pos, simbolo, host, nivel, StructuralType.NonStructural);

                // Ventanas: antepecho del JSON si viene; si no, el valor por defecto.
                double antM = Metros(h, Resources.Messages.BOn());
                // For windows, a positive sill in the JSON wins; a zero or missing sill falls back
                // to the default. For doors, the default is always used.
                double ante = (categoria == BuiltInCategory.OST_Windows && antM > 0)
                    ? antM : antepechoDefecto;
                var pSill = inst.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM);
                // A negative value leaves the family's sill untouched. Missing or read-only
                // parameters are skipped without an error.
                if (ante >= 0 && pSill != null && !pSill.IsReadOnly)
                    pSill.Set(ante * PiesPorM);
                n++;
            }
            catch (Exception ex)
            {
                errores.Add(etq + Resources.Messages.gH() + ex.Message);
            }
        }
        return n;
    }

    /// <summary>Ancho nominal de una familia de ventana/puerta (Width, en pies).</summary>
    private static double AnchoFamilia(FamilySymbol f)
    {
        // Tries door width, then window width, then generic width, then two named parameters. A
        // non-double value or no match gives 3.0 ft, which still lets the nearest-width ordering
        // run.
        var p = f.get_Parameter(BuiltInParameter.DOOR_WIDTH)
             ?? f.get_Parameter(BuiltInParameter.WINDOW_WIDTH)
             ?? f.get_Parameter(BuiltInParameter.GENERIC_WIDTH)
             ?? f.LookupParameter(Resources.Messages.GM()) ?? f.LookupParameter(Resources.Messages.Gl());
        return p != null && p.StorageType == StorageType.Double ? p.AsDouble() : 3.0;
    }

    private static double Metros(JsonObject o, string clave)
    {
        // A missing key or JSON null gives 0.0, and a value that is not a number throws inside
        // GetValue and is caught as 0.0. A missing coordinate therefore lands on the origin.
        try { return o[clave]?.GetValue<double>() ?? 0.0; } catch { return 0.0; }
    }

    /// <summary>Esquema de piezas para el croquis: muros como líneas [x1,y1,x2,y2];
    /// puertas y ventanas por distancia a lo largo del muro, con antepecho en ventanas.</summary>
    private static JsonObject PiezasWorkingSet()
    {
        // Raw string literal describing the expected fields: walls as x1,y1 to x2,y2, and doors
        // and windows as a distance along their wall, with width and sill for windows. It is
        // parsed into a fresh JsonObject on every call.
        const string ws = """
{
  "muros":   {"campo":"muros",   "pieza":"muro",
              "posicion":{"de":["x1","y1"],"a":["x2","y2"],"nota":"muro recto como linea: x1,y1 inicio y x2,y2 fin, en METROS sobre el plano del nivel (origen en la esquina inferior izquierda del edificio, x hacia la derecha, y hacia arriba del croquis). Une los extremos en las esquinas con las MISMAS coordenadas"},
              "desde_origen_metros":true},
  "puertas": {"campo":"puertas", "pieza":"puerta",
              "posicion":{"campo":"distancia","nota":"distancia al CENTRO del vano desde el inicio (x1,y1) del muro indicado por muro_index (base 0), en METROS, medida a lo largo del muro"},
              "desde_origen_metros":true},
  "ventanas":{"campo":"ventanas","pieza":"ventana",
              "posicion":{"campo":"distancia","nota":"distancia al CENTRO del vano desde el inicio (x1,y1) del muro indicado por muro_index (base 0), en METROS, medida a lo largo del muro"},
              "tamano_herramienta":{"campo":"ancho","unidad":"metros"},
              "antepecho":{"campo":"antepecho","unidad":"metros"},
              "desde_origen_metros":true}
}
""";
        return (JsonObject)JsonNode.Parse(ws)!;
    }
}
