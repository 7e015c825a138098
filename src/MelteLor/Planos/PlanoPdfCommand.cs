/*
 * Extraer plano PDF (ribbon "meltelor.ia.plano"). Its ribbon text is TerrenoMapaCommand's word for
 * word, but that command builds terrain from a map grid, not from a PDF, so it is not this one.
 * The first commit holds no body for this command: only the class its ribbon entry names, with
 * the licence gate like its siblings.
 */
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelteLor.Comun;

namespace MelteLor.Planos
{
    [Transaction(TransactionMode.Manual)]
    public class PlanoPdfCommand : ComandoSeguro
    {
        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true)) return Result.Cancelled;
            // Sin cuerpo en el primer commit.
            return Result.Cancelled;
        }
    }
}
