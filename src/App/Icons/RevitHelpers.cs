/*
 * Helpers called by both terrain commands. The precondition check runs before the import dialog
 * opens, the failure handling is set on the transaction before it starts, and the comment is
 * written on the new solid inside that same transaction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelteLor.Comun;
using MelteLor.Topografia;

namespace App.Icons
{
    /// <summary>
    /// Utilidades de interfaz compartidas por los comandos de terreno: comprobar tipos y
    /// niveles, silenciar los avisos y marcar el terreno con un comentario.
    /// </summary>
    internal static class RevitHelpers
    {
        /// <summary>Comprueba que el proyecto tiene tipos y niveles; si no, avisa y devuelve false.</summary>
        public static bool ValidarDatosIniciales(Document doc, string titulo)
        {
            // Types are checked first, so a project lacking both types and levels reports only the
            // missing types.
            if (TopoBuilder.Tipos(doc).Count == 0)
            {
                TaskDialog.Show(titulo, "El proyecto no tiene tipos de terreno (Toposolid).\n\n"
                    + "Comprueba que el proyecto se creó con la plantilla \"MelteLor - Topografía\".");
                return false;
            }
            if (TopoBuilder.Niveles(doc).Count == 0)
            {
                TaskDialog.Show(titulo, "El proyecto no tiene ningún nivel.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Asigna a la transacción el preprocesador de fallos que silencia los avisos.
        /// </summary>
        public static void ConfigurarTransaccion(Transaction transaccion)
        {
            // Both commands call this before Start, so the preprocessor is already in place when
            // Commit processes failures.
            FailureHandlingOptions opciones = transaccion.GetFailureHandlingOptions();
            opciones.SetFailuresPreprocessor(new SinAvisos());
            transaccion.SetFailureHandlingOptions(opciones);
        }

        public static void SetTextParameter(Element elemento, string descripcion)
        {
            Parameter comentario = elemento.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            // Elements without an instance Comments parameter, or whose parameter is read-only,
            // are left untouched and no error is raised.
            if (comentario != null && !comentario.IsReadOnly)
                comentario.Set(descripcion);
        }
    }
}
