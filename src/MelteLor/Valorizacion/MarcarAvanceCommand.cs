/*
 * Writes a progress number into the Calculo.Parametro parameter of tracked elements, or resets it
 * to 0 when unmarking. Tracked elements are instances, not types, whose category is in
 * Calculo.Categorias; the current selection is filtered by that rule, and if nothing remains the
 * user clicks elements in the view after the form. All writes, and the optional regeneration,
 * re-measurement and colour overrides, happen in one transaction. A report lists how many elements
 * changed, how many were moved from another number and how many could not take the parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using MelteLor.Comun;

namespace MelteLor.Valorizacion;

/// <summary>Marca en elementos seleccionados el número de avance (UU) a que pertenecen;
/// al desmarcar lo deja en 0.</summary>
[TransactionAttribute(TransactionMode.Manual)]
public class MarcarAvanceCommand : ComandoSeguro
{
    private const string Titulo = "Marcar avance";

    protected override Result Ejecutar(ExternalCommandData commandData, ref string message,
        ElementSet elements)
    {
        if (!LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true)) return Result.Cancelled;
        UIDocument? uidoc = ViewHelper.GetActiveDocument(commandData, ref message);
        if (uidoc == null) return Result.Failed;
        Document doc = uidoc.Document;
        // Category ids are stored as long so they compare directly with Category.Id.Value.
        HashSet<long> cats = new(Calculo.Categorias.Select(c => (long)c));

        // 1) Selección previa; si está vacía, se elige en el modelo
        List<Element> dest = uidoc.Selection.GetElementIds()
            .Select(doc.GetElement)
            .Where(e => e != null && IsTrackedElement(e, cats))
            .ToList();

        Formulario ui = new(Titulo, "Valorización")
        {
            BotonAceptar = "Marcar"
        };
        ui.Numero("UU", "Número de unidades de valorización", 1, "");
        ui.Opcion("Accion", "Acción", ["Marcar el avance indicado",
            "Desmarcar (quitar el avance)"], 0, true);
        ui.SiNo("Regenerar", "Actualizar la vista con los colores de avance",
            porDefecto: true);
        // The note reflects the selection filtered before the form opens.
        ui.Nota(dest.Count > 0
            ? $"Con {dest.Count} elementos seleccionados en el modelo."
            : "Sin elementos seleccionados: se elegirán clics en la vista.");
        if (!ui.Mostrar(commandData.Application)) return Result.Cancelled;

        // The number is rounded and kept at least 1: 2.6 gives 3, and 0 or a negative value gives
        // 1.
        int n = Math.Max(1, (int)Math.Round(ui.LeerNumero("UU")));
        bool desmarcar = ui.LeerOpcion("Accion") == 1;

        if (dest.Count == 0)
        {
            try
            {
                // Pressing Esc raises OperationCanceledException, which ends the command without
                // writing anything.
                dest = uidoc.Selection.PickObjects(ObjectType.Element,
                        new ElementSelectionFilter(e => IsTrackedElement(e, cats)),
                        desmarcar ? "Clics sobre los elementos a desmarcar del avance"
                                  : $"Clics sobre los elementos completos del UU N° {n}")
                    .Select(r => doc.GetElement(r))
                    .Where(e => e != null)
                    .ToList();
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
        }
        // An empty pick also cancels, so the transaction never opens with nothing to change.
        if (dest.Count == 0) return Result.Cancelled;

        int marcados = 0, cambiados = 0, bloqueados = 0;
        ResultadoMedicion? medirTras = null;
        using (Transaction t = new(doc, desmarcar ? "Quitar marca de avance"
            : $"Marcar avance UU N° {n}"))
        {
            t.Start();
            // The parameter is ensured inside the transaction before the lookup below reads it on
            // each element.
            Calculo.AsegurarParametro(doc);
            foreach (Element e in dest)
            {
                Parameter? p = e.LookupParameter(Calculo.Parametro);
                // Elements lacking the parameter or holding it read-only are counted as blocked
                // and skipped.
                if (p == null || p.IsReadOnly) { bloqueados++; continue; }
                int actual = p.AsInteger();
                int nuevo = desmarcar ? 0 : n;
                // Elements already at the target value are neither written nor counted.
                if (actual == nuevo) continue;
                // An element moved from another progress number counts both as changed and as
                // marked.
                if (actual > 0 && !desmarcar) cambiados++;
                p.Set(nuevo);
                marcados++;
            }
            if (ui.LeerSiNo("Regenerar"))
            {
                // Regeneration comes before Medir so the measurement runs on the updated document.
                doc.Regenerate();
                medirTras = Calculo.Medir(doc, Presupuesto.Cargar(doc));
                ViewHelper.ApplyOverrides(doc, uidoc.ActiveView, medirTras,
                    desmarcar ? Math.Max(1, medirTras.MaxN) : n);
            }
            t.Commit();
        }

        List<string> notas = [];
        if (cambiados > 0) notas.Add($"{cambiados} elementos estaban en otro avance y se reasignaron a \"{n}\".");
        if (bloqueados > 0) notas.Add($"{bloqueados} elementos no aceptan el parámetro {Calculo.Parametro} (familia del sistema, solo lectura).");
        Informe.Mostrar(Titulo,
            desmarcar ? $"Avance retirado a {marcados} elementos."
                : $"Avance N° {n} marcado en {marcados} elementos." +
                  "\nPara que los totales cuadren con las valorizaciones previas, los nuevos " +
                  "elementos del bloque deben ir con número mayor que el último avance ya exportado.",
            notas);
        return Result.Succeeded;
    }

    private static bool IsTrackedElement(Element e, HashSet<long> cats)
    {
        // Elements without a category and element types are rejected.
        return e.Category != null && cats.Contains(e.Category.Id.Value) && !(e is ElementType);
    }

    private sealed class ElementSelectionFilter : ISelectionFilter
    {
        private readonly Func<Element, bool> _filtro;

        public ElementSelectionFilter(Func<Element, bool> filtro)
        {
            _filtro = filtro;
        }

        public bool AllowElement(Element elem) => _filtro(elem);

        /// <summary>
        /// References are refused, so only whole elements can be picked.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position) => false;
    }
}
