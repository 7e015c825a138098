/*
 * Asks for structural columns and walls used as placas, then draws formwork walls around the
 * outline of each one over its full height, through the same form and generation as the
 * foundation beams (EncofradoVigasCimentacionCommand.Pedir).
 */
using System.Collections.Generic;
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Geometry;
using MelteLor.Comun;

namespace MelteLor.Encofrado
{
    /// <summary>
    /// Encofrado Pilares/Placas — muros de encofrado alrededor de los pilares y placas
    /// seleccionados, con formato NTP 399.006.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class EncofradoPilaresPlacasCommand : ComandoSeguro
    {
        private const string Titulo = "Encofrado de pilares/placas";

        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true))
            {
                return Result.Cancelled;
            }
            UIDocument uIDocument = FormworkTools.GetActiveUIDocument(commandData, ref message);
            if (uIDocument == null)
            {
                return Result.Failed;
            }
            IList<Element> pilares;
            try
            {
                pilares = Seleccion.Elementos(uIDocument, Titulo, new BuiltInCategory[] { BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_Walls });
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            return pilares.Count == 0 ? Result.Cancelled : EncofradoVigasCimentacionCommand.Pedir(commandData, uIDocument.Document, pilares, Titulo, FormworkTools.TipoColumnas);
        }
    }
}
