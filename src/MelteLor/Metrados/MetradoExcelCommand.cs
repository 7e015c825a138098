/*
 * Runs a read-only quantity takeoff. After a license check and a project-document check, it asks
 * the user for a scope and whether to open the file, then turns that scope into element ids (null
 * for the whole project). Those ids go to MetradoServicio.Calcular, and the result is exported to
 * the default path before a summary is shown. Any error sets message and returns Failed, while a
 * cancelled dialog or an empty result returns Cancelled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelteLor.Comun;

namespace MelteLor.Metrados
{
    [Transaction(TransactionMode.ReadOnly)]
    public class MetradoExcelCommand : ComandoSeguro
    {
        private const string Titulo = "Metrado a Excel";

        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true)) return Result.Cancelled;

            var uiDoc = commandData.Application.ActiveUIDocument;
            // A missing active document and a family document are both refused with a message.
            if (uiDoc == null || uiDoc.Document.IsFamilyDocument)
            {
                message = "Abre un proyecto o vista en el modelo.";
                return Result.Failed;
            }

            var doc = uiDoc.Document;
            var selectedIds = uiDoc.Selection.GetElementIds();

            var form = new Formulario(Titulo, "")
            {
                BotonAceptar = "Calcular"
            };
            var ambitos = new List<string>
            {
                "Proyecto completo",
                "Solo la vista activa"
            };
            // The selection option exists only when something is selected, so index 2 is valid
            // only then, and it becomes the default in that case.
            if (selectedIds.Count > 0)
                ambitos.Add("Solo los " + selectedIds.Count + " elementos seleccionados");
            form.Opcion("Ámbito", "Sobre qué elementos hacer el metrado", ambitos, selectedIds.Count > 0 ? 2 : 0, true);
            form.SiNo("Abrir", "¿Abrir el Excel al terminar?", true);
            form.Nota("Se buscan los refuerzos (barras Rebar) y se leen sus propiedades: Diámetro, Número de barras y Longitud. Los concretos y encofrados incluyen sus huecos y las barras metidas dentro.");
            if (!form.Mostrar(commandData.Application)) return Result.Cancelled;

            // Clamping keeps ambitos[ambito] in range for the export later. For example, with no
            // selection there are two options, so a read index of 2 becomes 1.
            int ambito = Math.Min(form.LeerOpcion("Ámbito"), ambitos.Count - 1);
            ICollection<ElementId> ids;
            switch (ambito)
            {
                // Collects only instances, not element types, from the active view.
                case 1: ids = new FilteredElementCollector(doc, uiDoc.ActiveView.Id).WhereElementIsNotElementType().ToElementIds(); break;
                case 2: ids = selectedIds; break;
                // Index 0 passes null to Calcular to mean the whole project.
                default: ids = null; break;
            }

            MetradoServicio.Resultado resultado;
            try { resultado = MetradoServicio.Calcular(doc, ids); }
            catch (Exception ex)
            {
                message = "No se pudo calcular el metrado: " + ex.Message;
                return Result.Failed;
            }

            // When no category has rows, no file is written and the user gets a hint instead.
            if (resultado.Concreto.Count == 0 && resultado.Acero.Count == 0 && resultado.Encofrado.Count == 0)
            {
                TaskDialog.Show(Titulo,
                    "No se encontraron refuerzos (barras Rebar) ni sólidos de concreto en el ámbito elegido. ¿El modelo ya tiene el acero?");
                return Result.Cancelled;
            }

            string ruta = MetradoServicio.RutaPorDefecto(doc);
            try { MetradoServicio.Exportar(resultado, ruta, doc.Title, ambitos[ambito]); }
            catch (Exception ex)
            {
                message = "No se pudo escribir el Excel: " + ex.Message;
                return Result.Failed;
            }

            if (form.LeerSiNo("Abrir"))
            {
                // UseShellExecute opens the file with its associated program, and a failure here
                // is ignored because the file is already saved.
                try { Process.Start(new ProcessStartInfo(ruta) { UseShellExecute = true }); }
                catch { /* si no se puede abrir, el Excel queda en la carpeta indicada */ }
            }

            // The formwork total appears only when it has rows, and the warnings go both as a
            // count and as the list.
            Informe.Mostrar(Titulo,
                "Metrado calculado:\n" +
                resultado.TotalConcreto + "\n" +
                resultado.TotalAcero +
                (resultado.Encofrado.Count > 0 ? "\n" + resultado.TotalEncofrado : "") +
                "\n\nExcel: " + ruta +
                (resultado.Avisos.Count > 0 ? "\n\nAvisos del cálculo: " + resultado.Avisos.Count : ""),
                resultado.Avisos);
            return Result.Succeeded;
        }
    }
}
