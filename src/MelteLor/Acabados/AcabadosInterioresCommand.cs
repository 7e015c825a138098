/*
 * Tabla de acabados interiores (ribbon "meltelor.acabados.int"). The first commit holds no body for this command: only the
 * class its ribbon entry names, with the licence gate like its siblings.
 */
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelteLor.Comun;

namespace MelteLor.Acabados
{
    [Transaction(TransactionMode.Manual)]
    public class AcabadosInterioresCommand : ComandoSeguro
    {
        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true)) return Result.Cancelled;
            // Sin cuerpo en el primer commit.
            return Result.Cancelled;
        }
    }
}
