/*
 * The ribbon names this command (App.cs, a dimmed entry) but the first commit holds no body for
 * it: the class carries the licence gate like its siblings and nothing more, so the ribbon can
 * name it and Revit can create it.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelteLor.Comun;

namespace MelteLor.Documentacion
{
    /// <summary>
    /// Codificar planos: asigna a cada plano de lámina su número y nombre (Sheet Number / Sheet Name) desde una tabla editable, sin alterar los planos del lote.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CodificarLaminasCommand : ComandoSeguro
    {
        /// <summary>
        /// Returns Cancelled when the licence gate refuses; past the gate there is no job in the
        /// source to run, so it returns Cancelled as well and changes nothing.
        /// </summary>
        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!global::App.Icons.LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true)) return Result.Cancelled;
            return Result.Cancelled;
        }
    }
}
