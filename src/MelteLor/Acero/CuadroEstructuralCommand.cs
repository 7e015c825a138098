/*
 * Cuadro estructural (ribbon "meltelor.acero.cuadroestruct"). The first commit holds no body for this command: only the
 * class its ribbon entry names, with the licence gate like its siblings.
 */
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelteLor.Comun;

namespace MelteLor.Acero
{
    [Transaction(TransactionMode.Manual)]
    public class CuadroEstructuralCommand : ComandoSeguro
    {
        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true)) return Result.Cancelled;
            // Sin cuerpo en el primer commit.
            return Result.Cancelled;
        }
    }
}
