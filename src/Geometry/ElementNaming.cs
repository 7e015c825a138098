/*
 * Produces readable labels for elements: the trimmed instance mark when present, otherwise a mark
 * pulled by regex from the type name of structural framing or columns. It also compares names
 * after the same text substitution on both sides, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace Geometry
{
    /// <summary>Etiquetas legibles de elementos: la marca de la instancia o, si falta, la marca deducida del nombre del tipo.</summary>
    internal static class ElementNaming
    {
        private static readonly Regex Viga = new Regex(Resources.Messages.aSl(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Unlike Viga, this pattern is matched case-sensitively.
        /// </summary>
        private static readonly Regex Columna = new Regex(Resources.Messages.aSM(), RegexOptions.CultureInvariant);

        internal static bool ContainsName(IEnumerable<string> nombres, string nombre)
        {
            // The same replacement is applied to both sides, so names that differ only in the WW()
            // text or in letter case count as equal; an empty list gives false.
            string buscado = nombre.Replace(Resources.Messages.WW(), Resources.Messages.bu());
            return nombres.Any(n => string.Equals(n.Replace(Resources.Messages.WW(), Resources.Messages.bu()), buscado, StringComparison.OrdinalIgnoreCase));
        }

        internal static string GetElementLabel(Element elemento)
        {
            string marca = elemento.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString()?.Trim() ?? Resources.Messages.bu();
            if (marca.Length > 0) return marca;
            // Falls back to the type mark and, when that is null, to the bu() text, so the result
            // is never null.
            return GetTypeMark(elemento) ?? Resources.Messages.bu();
        }

        /// <summary>Marca tomada del nombre del tipo, solo para vigas y columnas estructurales; null si no se reconoce.</summary>
        internal static string GetTypeMark(Element elemento)
        {
            string tipo = (elemento.Document.GetElement(elemento.GetTypeId()) as ElementType)?.Name ?? Resources.Messages.bu();
            if (tipo.Length == 0) return null;
            long categoria = elemento.Category?.Id.Value ?? 0L;
            Match coincidencia;
            if (categoria == (long)BuiltInCategory.OST_StructuralFraming) coincidencia = Viga.Match(tipo);
            else if (categoria == (long)BuiltInCategory.OST_StructuralColumns) coincidencia = Columna.Match(tipo);
            else return null;
            if (!coincidencia.Success) return null;
            // Both patterns need a first capture group; its value is trimmed and cleaned before
            // return.
            return Limpiar(coincidencia.Groups[1].Value);
        }

        private static string Limpiar(string texto)
        {
            return Regex.Replace(texto.Trim(), Resources.Messages.aSL(), Resources.Messages.bu());
        }
    }
}
