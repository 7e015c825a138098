/*
 * Command helpers for the Revit UI: they check for an open project document, shorten display text,
 * and colour a view's measured elements by valuation period against the current one.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelteLor.Valorizacion;

namespace App.Icons
{
    internal static class ViewHelper
    {
        /// <summary>Documento activo del comando; null si no hay uno o es una familia.</summary>
        public static UIDocument GetActiveDocument(ExternalCommandData cd, ref string msg)
        {
            // A family document is rejected just like a missing one, and msg carries the reason
            // back to the command.
            UIDocument uidoc = cd.Application.ActiveUIDocument;
            if (uidoc == null || uidoc.Document.IsFamilyDocument)
            {
                msg = "Abra un documento de proyecto.";
                return null;
            }
            return uidoc;
        }

        public static string Truncate(string texto, int max)
        {
            // Keeps max-1 characters plus an ellipsis, so the result is exactly max long: with max
            // 10, a 15-character text becomes 9 characters and "…". texto must not be null.
            if (texto.Length > max) return texto.Substring(0, max - 1) + "…";
            return texto;
        }

        /// <summary>
        /// Colorea en la vista los elementos medidos: gris los de periodos anteriores, verde los del
        /// periodo actual, azul los posteriores y sin cambios los no valorizados. Devuelve cuántos
        /// elementos tienen periodo.
        /// </summary>
        public static int ApplyOverrides(Document doc, View vista, ResultadoMedicion resultado, int actual)
        {
            // Without a solid drafting fill pattern, the overrides only colour projection lines.
            FillPatternElement solido = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
                .FirstOrDefault(f => f.GetFillPattern().IsSolidFill && f.GetFillPattern().Target == FillPatternTarget.Drafting);
            OverrideGraphicSettings anterior = CrearOverride(170, 170, 170, solido);
            OverrideGraphicSettings vigente = CrearOverride(46, 160, 90, solido);
            OverrideGraphicSettings posterior = CrearOverride(70, 120, 200, solido);
            var vacio = new OverrideGraphicSettings();
            int n = 0;
            // Measurements are deduplicated by element id, keeping the first one per element,
            // because a view holds one override per element.
            foreach (Medicion m in resultado.Mediciones.GroupBy(x => x.Element.Id).Select(g => g.First()))
            {
                try
                {
                    // Number 0 applies an empty override, clearing any earlier colour. With actual
                    // 3, periods 1 and 2 turn grey, 3 green, and 4 or later blue. Changing the
                    // view requires an open transaction.
                    vista.SetElementOverrides(m.Element.Id,
                        m.Number == 0 ? vacio : m.Number < actual ? anterior : m.Number == actual ? vigente : posterior);
                    // The count rises only after the override succeeds; an element that throws is
                    // skipped so the rest still get coloured.
                    if (m.Number > 0) n++;
                }
                catch { }
            }
            return n;
        }

        /// <summary>
        /// The same colour goes to the surface and cut foreground patterns and to projection lines.
        /// </summary>
        static OverrideGraphicSettings CrearOverride(byte r, byte g, byte b, FillPatternElement solido)
        {
            var ogs = new OverrideGraphicSettings();
            var color = new Color(r, g, b);
            if (solido != null)
            {
                ogs.SetSurfaceForegroundPatternId(solido.Id).SetSurfaceForegroundPatternColor(color);
                ogs.SetCutForegroundPatternId(solido.Id).SetCutForegroundPatternColor(color);
            }
            ogs.SetProjectionLineColor(color);
            return ogs;
        }
    }
}
