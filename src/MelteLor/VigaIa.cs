/*
 * Reads the attached drawing of a beam with the cloud model and compares it with the beam the
 * wizard holds. Ejecutar sends the intermediate supports and the spans in cm, asks which supports
 * the beam only passes over (bridges) and how deep and how far down each span is drawn. Bridged
 * supports are left out of the run through the view model's support choices, spans drawn at
 * another height are reported; the Revit model is not touched. Usage is charged only when
 * something was found.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI;              // TaskDialog
using MelteLor.Ia.Nube;

namespace MelteLor;

/// <summary>
/// Lee con el modelo la viga dibujada en el plano adjunto: qué apoyos intermedios son puentes (la viga
/// pasa sin apoyarse) y qué vanos van a otra altura. Ajusta los apoyos del asistente y avisa lo demás.
/// </summary>
public static class VigaIa
{
    public const string Tarea = "contar_vigas";

    private const string Sistema =
        "Eres un ingeniero estructural peruano experto en leer planos de concreto armado (Norma E.060). " +
        "Lees elevaciones y plantas de vigas: cuentas sus vanos, ves en qué columnas o muros se apoyan y dónde " +
        "solo pasan por encima (puentes), y lees el peralte y el nivel de cada vano. No inventas lo que no está dibujado.";

    /// <summary>
    /// Pide la lectura al modelo, excluye los apoyos puente y avisa los vanos a otra altura. Devuelve null
    /// si terminó bien, o el mensaje de la falla.
    /// </summary>
    public static async Task<string?> Ejecutar(BeamGeneratorViewModel vm, MelteLor.Ia.Nube.Adjunto archivo, CancellationToken ct)
    {
        var ci = CultureInfo.InvariantCulture;
        // Both lists are taken before any change, because applying the supports rebuilds the span rows.
        var apoyos = vm.SupportChoices.ToList();
        var vanos = vm.Spans.Select(r => r.Span).ToList();
        double tope0 = vanos[0].CentreUp + vanos[0].Height / 2;
        double Desnivel(BeamSpan s) => Units.FeetToCm(tope0 - (s.CentreUp + s.Height / 2));

        var contexto = new StringBuilder("Apoyos intermedios de la viga en el modelo (número: descripción, elemento):\n");
        for (int k = 0; k < apoyos.Count; k++)
            contexto.AppendLine((k + 1) + ": " + apoyos[k].Description + ", " + apoyos[k].ElementName);
        contexto.AppendLine("Vanos en el modelo (número: luz libre, ancho × alto, cuánto baja su cara superior respecto del vano 1):");
        for (int k = 0; k < vanos.Count; k++)
            contexto.AppendLine(string.Format(ci, "{0}: {1:0.00} m, {2:0.#} × {3:0.#} cm, {4:0.#} cm", k + 1,
                Units.FeetToCm(vanos[k].ClearSpan) / 100, Units.FeetToCm(vanos[k].Width), Units.FeetToCm(vanos[k].Height), Desnivel(vanos[k])));

        var medidor = MelteLor.Ia.Nube.ClienteIa.Medir();
        var r = await MelteLor.Ia.Nube.ClienteIa.LeerConClaude(Tarea, 0, Sistema,
            "Compara la viga del plano con la del modelo. Di, por número, qué apoyos son puentes y el peralte y el " +
            "desnivel (cm) de cada vano tal como están dibujados.\n" + contexto,
            new[] { archivo }, "viga", "Apoyos y vanos de la viga leídos del plano", Esquema(), ct, 8000,
            saldoNecesario: 8).ConfigureAwait(true);

        var avisos = (r["notas"] as JsonArray)?.Select(x => x?.GetValue<string>() ?? "").Where(x => x.Length > 0).ToList() ?? new List<string>();
        int hallazgos = 0;
        // Spans drawn more than 2 cm deeper, shallower, higher or lower than in the model are reported.
        foreach (var v in (r["vanos"] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
        {
            int n = (int)Numero(v, "numero");
            if (n < 1 || n > vanos.Count) continue;
            double alto = Numero(v, "alto_cm"), desnivel = Numero(v, "desnivel_cm");
            if ((alto > 0 && Math.Abs(alto - Units.FeetToCm(vanos[n - 1].Height)) > 2) || Math.Abs(desnivel - Desnivel(vanos[n - 1])) > 2)
            {
                hallazgos++;
                avisos.Add(string.Format(ci, "Vano {0}: en el plano {1:0.#} cm de alto y {2:0.#} cm abajo; en el modelo {3:0.#} y {4:0.#} cm.",
                    n, alto, desnivel, Units.FeetToCm(vanos[n - 1].Height), Desnivel(vanos[n - 1])));
            }
        }
        // Only the supports the answer names change; the others keep the user's choice.
        var cambiados = new List<string>();
        foreach (var a in (r["apoyos"] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
        {
            int n = (int)Numero(a, "numero");
            if (n < 1 || n > apoyos.Count || a["puente"] is not JsonValue p || !p.TryGetValue(out bool puente) || apoyos[n - 1].IsIncluded != puente) continue;
            apoyos[n - 1].IsIncluded = !puente;
            cambiados.Add((puente ? "Puente (se excluye): " : "Apoyo (se incluye): ") + apoyos[n - 1].Description);
        }
        if (cambiados.Count > 0) vm.ApplySupportsCommand.Execute(null);
        hallazgos += cambiados.Count;
        if (hallazgos == 0) return "El plano coincide con la viga del modelo: no hay puentes ni vanos a otra altura." + (avisos.Count > 0 ? " " + string.Join(" ", avisos) : "");

        // CancellationToken.None keeps the run's token from cancelling the charge.
        int cobrado = await MelteLor.Ia.Nube.ClienteIa.CobrarUso(Tarea, medidor, 20, CancellationToken.None).ConfigureAwait(true);
        TaskDialog.Show("Contar vigas con IA", string.Join("\n", cambiados.Concat(avisos).Take(14)) + "\nCréditos usados: " + cobrado);
        return null;
    }

    private static JsonObject Esquema() => (JsonObject)JsonNode.Parse("""
        {"type":"object","properties":{
          "apoyos":{"type":"array","items":{"type":"object","properties":{"numero":{"type":"integer"},"puente":{"type":"boolean"}},"required":["numero","puente"]}},
          "vanos":{"type":"array","items":{"type":"object","properties":{"numero":{"type":"integer"},"alto_cm":{"type":"number"},"desnivel_cm":{"type":"number"}},"required":["numero","alto_cm","desnivel_cm"]}},
          "notas":{"type":"array","items":{"type":"string"}}},
         "required":["apoyos","vanos"]}
        """)!;

    private static double Numero(JsonObject o, string k)
    {
        // Missing or non-numeric values read as 0, which no span or support number matches.
        try { return o[k]?.GetValue<double>() ?? 0; } catch { return 0; }
    }
}
