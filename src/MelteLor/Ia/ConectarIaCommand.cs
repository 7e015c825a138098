/*
 * Toggles the embedded assistant server each time it runs. After the licence check, a running
 * server is stopped and a stopped one is started, and a dialog reports the new state.
 * BridgeServer.Activo holds that state, so the same button both connects and disconnects.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Icons;
using MelteLor.Comun;

namespace MelteLor.Ia
{
    /// <summary>Conecta/desconecta la IA embebida (servidor HTTP-MCP).</summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class ConectarIaCommand : ComandoSeguro
    {
        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // When the licence check refuses, the command returns Cancelled instead of Failed, so
            // no error message is set.
            if (!LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true))
            {
                return Result.Cancelled;
            }

            try
            {
                if (BridgeServer.Activo)
                {
                    BridgeServer.Stop();
                    TaskDialog.Show("MelteLor IA", "La IA se ha desconectado.");
                    return Result.Succeeded;
                }

                // StartServer returns the address, which is shown at the top of the dialog body.
                string url = BridgeServer.StartServer();
                var dlg = new TaskDialog("MelteLor IA")
                {
                    MainInstruction = "La IA está conectada a este Revit",
                    MainContent = url + "\n\nVe al panel lateral (ventana amarilla de la derecha), escribe en el cajetín y pulsa Enviar. " +
                                  "La app externa queda disponible a la vez. Pulsa IA de nuevo para desconectar.",
                    FooterText = "Pedir confirmación: Revit muestra el cuadro Permitir al ejecutar una herramienta que modifica el modelo."
                };
                dlg.Show();
                return Result.Succeeded;
            }
            catch (System.Exception ex)
            {
                // Any exception from starting or stopping comes back through message, which Revit
                // shows with the Failed result.
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
