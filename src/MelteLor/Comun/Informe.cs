/*
 * The closing report of a command: a summary and, folded below it, the detail lines. In test mode
 * the summary and the lines are only registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.UI;

namespace MelteLor.Comun
{
    /// <summary>Informe final: resumen y, plegadas, las líneas de detalle.</summary>
    public static class Informe
    {
        public static void Mostrar(string titulo, string texto, IEnumerable<string>? lineas = null)
        {
            var detalle = (lineas ?? Enumerable.Empty<string>()).ToList();
            if (ModoPrueba.Activo)
            {
                ModoPrueba.Registrar(titulo + ": " + texto);
                foreach (var l in detalle) ModoPrueba.Registrar(l);
                return;
            }
            new TaskDialog(titulo)
            {
                MainInstruction = titulo,
                MainContent = texto,
                ExpandedContent = string.Join(Environment.NewLine, detalle),
                CommonButtons = TaskDialogCommonButtons.Close,
                DefaultButton = TaskDialogResult.Close
            }.Show();
        }
    }
}
