/*
 * Revit command that checks the licence gate and then shows the AI account window modally, owned
 * by Revit's main window.
 */
using System;
using System.Windows.Interop;
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelteLor.Comun;

namespace MelteLor.Ia.Nube
{
    /// <summary>Comando «Cuenta y créditos IA»: comprueba la licencia y abre la ventana de la cuenta de IA.</summary>
    [Transaction(TransactionMode.Manual)]
    public class CuentaIaCommand : ComandoSeguro
    {
        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // When the licence is refused, Cancelled is returned before any window is created.
            if (!LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true)) return Result.Cancelled;
            try
            {
                var v = new VentanaCuentaIa();
                IntPtr ventanaPadre = commandData.Application.MainWindowHandle;
                // Revit's main window is a native handle, so ownership is set through
                // WindowInteropHelper to keep the dialog above it.
                new WindowInteropHelper(v).Owner = ventanaPadre;
                v.ShowDialog();
                return Result.Succeeded;
            }
            catch (Exception ex) { message = ex.Message; return Result.Failed; }
        }
    }
}
