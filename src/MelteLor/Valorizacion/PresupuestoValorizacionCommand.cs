/*
 * Lets the user keep the budget already stored in the model or import a new .csv/.xlsx one, then
 * measures the model and builds one line per class|measure key found there. Each line that has
 * candidate items gets a dropdown preselected from the stored assignment, while lines without
 * candidates are only listed in a note. After saving, each choice is stored in pres.Asignacion as
 * an index into Partidas, or -1 for none. The budget is then saved and the progress parameter
 * ensured in one transaction, and a report shows how much of the direct cost the chosen items
 * cover.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using MelteLor.Comun;

namespace MelteLor.Valorizacion;

/// <summary>Presupuesto y partidas: cargar el arreglo (.csv/.xlsx), seleccionar la partida
/// de cada línea medida en el modelo y guardar todo.</summary>
[TransactionAttribute(TransactionMode.Manual)]
public class PresupuestoValorizacionCommand : ComandoSeguro
{
    private const string Titulo = "Presupuesto y partidas";

    protected override Result Ejecutar(ExternalCommandData commandData, ref string message,
        ElementSet elements)
    {
        if (!LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true)) return Result.Cancelled;
        UIDocument? uidoc = ViewHelper.GetActiveDocument(commandData, ref message);
        if (uidoc == null) return Result.Failed;
        Document doc = uidoc.Document;

        Presupuesto? pres = Presupuesto.Cargar(doc);
        // Import is the default only when no budget is stored; otherwise the dialog below decides.
        bool importar = pres == null;
        if (pres != null)
        {
            TaskDialog eleccion = new(Titulo)
            {
                MainInstruction = "Ya hay un presupuesto en el modelo",
                MainContent = $"{pres.Archivo} · {pres.Hojas.Count()} partidas · importado {pres.Importado}.\n¿Usar el cargado o importar uno nuevo?",
                CommonButtons = TaskDialogCommonButtons.Cancel
            };
            eleccion.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Usar el cargado");
            eleccion.AddCommandLink(TaskDialogCommandLinkId.CommandLink2,
                "Importar olvidando el anterior",
                "Se reemplaza el presupuesto; las asignaciones se reconectan por código/descripción.");
            TaskDialogResult r = eleccion.Show();
            // CommandLink2 forces a new import and CommandLink1 keeps the stored budget; Cancel or
            // closing the dialog ends the command without changes.
            if (r == TaskDialogResult.CommandLink2) importar = true;
            else if (r != TaskDialogResult.CommandLink1) return Result.Cancelled;
        }
        if (importar)
        {
            OpenFileDialog ofd = new()
            {
                Title = "Importar el arreglo de partidas",
                Filter = "Arreglo de partidas (*.csv)|*.csv|Hojas de cálculo (*.xlsx)|*.xlsx"
            };
            if (ofd.ShowDialog() != true) return Result.Cancelled;
            string ext = Path.GetExtension(ofd.FileName).ToLowerInvariant();
            // The dialog filter does not stop a typed file name, so these extensions are refused
            // here before any import is attempted.
            if (ext == ".xlsm" || ext == ".xls")
            {
                TaskDialog.Show(Titulo, "Formato no soportado. Use .xlsx o CSV.");
                return Result.Cancelled;
            }
            try
            {
                pres = Presupuesto.Importar(ofd.FileName);
            }
            catch (IOException ex)
            {
                // IOException is caught before the general handler so a locked file gets its own
                // message; every import error cancels and leaves the model untouched.
                TaskDialog.Show(Titulo, "El arreglo de partidas está abierto en otro programa:\n" + ex.Message);
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                TaskDialog.Show(Titulo, ex.Message);
                return Result.Cancelled;
            }
        }

        ResultadoMedicion med = Calculo.Medir(doc, pres);
        // Measurements sharing a key are summed, e.g. two entries of 3.5 and 2.0 under the same
        // class|measure key give 5.5.
        Dictionary<string, double> enModelo = med.Mediciones
            .GroupBy(m => m.Clave).ToDictionary(g => g.Key, g => g.Sum(m => m.Valor));
        Dictionary<string, List<int>> candidatas = pres.Candidatas();
        // Maps each class id to its position in Clasificador.Clases so lines follow that order;
        // classes not in the list sort last with 99.
        Dictionary<string, int> orden = Clasificador.Clases
            .Select((c, i) => (c.Id, i)).ToDictionary(x => x.Id, x => x.i);
        // Within a class, lines go count, length, then area; a measure missing from this array
        // gets IndexOf -1 and sorts first.
        string[] medidas = [Clasificador.Cantidad, Clasificador.Longitud, Clasificador.Area];

        // Una línea por clave clase|medida que existe en el modelo
        List<string> lineas = (enModelo.Keys
            .OrderBy(k => orden.TryGetValue(k.Split('|')[0], out int o) ? o : 99)
            .ThenBy(k => Array.IndexOf(medidas, k.Split('|')[1]))).ToList();

        Formulario ui = new(Titulo, $"Partidas del arreglo: {pres.Archivo} ({pres.Hojas.Count()})")
        {
            Ancho = 720,
            BotonAceptar = "Guardar"
        };
        List<(string clave, List<int> cand)> conOpciones = [];
        List<string> sinCandidatas = [];
        foreach (string clave in lineas)
        {
            string[] pz = clave.Split('|');
            string nombre = Clasificador.NombreClase(pz[0]) + " · " + Clasificador.NombreMedida(pz[1]);
            // Keys with no candidate items get no dropdown and need no choice; they only appear in
            // the note with their modelled value and unit.
            if (!candidatas.TryGetValue(clave, out List<int>? cand))
            {
                sinCandidatas.Add($"{nombre} = {enModelo[clave]} {Clasificador.Unidad(pz[1])}");
                continue;
            }
            // Option 0 means no item, so dropdown option k maps to cand[k-1].
            List<string> opciones = ["— Ninguna (revisar en Guía) —"];
            opciones.AddRange(cand.Select(i => pres.Partidas[i].Codigo + "   "
                + ViewHelper.Truncate(pres.Partidas[i].Descripcion.Trim(), 60)));
            // Example: cand [4, 9, 12] with stored item 9 preselects option 2; a stored item
            // missing from cand, or none, selects option 0.
            int sel = pres.Asignacion.TryGetValue(clave, out int a) && cand.Contains(a)
                ? cand.IndexOf(a) + 1 : 0;
            ui.Opcion(clave, nombre, opciones, sel, true);
            conOpciones.Add((clave, cand));
        }
        if (sinCandidatas.Count > 0)
            ui.Nota("Sin partida candidata en el modelo (no requieren selección): "
                + string.Join(" · ", sinCandidatas) + ".");
        if (conOpciones.Count == 0) ui.Nota("En este modelo no hay líneas que seleccionar.");
        if (!ui.Mostrar(commandData.Application)) return Result.Cancelled;

        foreach ((string clave, List<int> cand) in conOpciones)
        {
            int op = ui.LeerOpcion(clave);
            // Option 3 with cand [4, 9, 12] stores item 12; option 0 or an out-of-range value
            // stores -1. Keys not shown in the form keep their previous assignment.
            pres.Asignacion[clave] = (op <= 0 || op > cand.Count) ? -1 : cand[op - 1];
        }

        using (Transaction t = new(doc, "Presupuesto y partidas"))
        {
            t.Start();
            pres.Guardar(doc);
            // The parameter is created only when missing, in the same transaction as the save, so
            // both are committed together.
            if (!Calculo.ParametroListo(doc)) Calculo.AsegurarParametro(doc);
            t.Commit();
        }

        // Only assignments for keys present in this model and not -1 count, and the set keeps an
        // item chosen for two lines from being counted twice.
        HashSet<int> enUso = new(pres.Asignacion.Where(a => enModelo.ContainsKey(a.Key) && a.Value >= 0)
            .Select(a => a.Value));
        // The percentage is shown only when the total is above zero, e.g. 250,000 modelled of
        // 1,000,000 gives 25.0 %.
        double total = pres.Hojas.Sum(p => p.Parcial);
        double modelado = enUso.Sum(i => pres.Partidas[i].Parcial);
        Informe.Mostrar(Titulo,
            $"Presupuesto cargado: {pres.Hojas.Count()} partidas (hoja: {pres.Hoja}).\n"
            + $"Elementos seleccionados sobre el modelo para {enUso.Count} partidas."
            + (total > 0 ? $"\nModelado: {modelado / total * 100:0.0} % del costo directo ({modelado:N2} de {total:N2})." : "")
            + "\n\nAsigne el total acumulado a avance con «Valorización» (Anotar).",
            med.Avisos);
        return Result.Succeeded;
    }
}
