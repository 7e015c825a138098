/*
 * A short notice to the user. In test mode it is only registered.
 */
using Autodesk.Revit.UI;

namespace MelteLor.Comun
{
    /// <summary>Aviso breve con un botón Cerrar.</summary>
    public static class Aviso
    {
        public static void Mostrar(string titulo, string texto)
        {
            if (ModoPrueba.Activo) { ModoPrueba.Registrar(titulo + ": " + texto); return; }
            new TaskDialog(titulo) { MainInstruction = texto, CommonButtons = TaskDialogCommonButtons.Close, DefaultButton = TaskDialogResult.Close }.Show();
        }
    }
}
