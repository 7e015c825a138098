/*
 * Asks for formwork walls and floors, then for structural framing or foundation elements, and
 * drops any element from the second pick that was also in the first. It then joins the formwork to
 * the remaining elements in one transaction. The joining, and the counts of joins and inverted
 * joins, come from FormworkTools.JoinWithObstacles, which receives bounding boxes computed
 * beforehand. The result is shown as a summary with report lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Geometry;
using MelteLor.Comun;

namespace MelteLor.Encofrado
{
    /// <summary>
    /// Unir Encofrados — une los muros y suelos de encofrado seleccionados con las vigas y
    /// zapatas de cimentación seleccionadas (descartando las que ya son encofrado) y muestra
    /// un resumen de las uniones realizadas.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class UnirEncofradosCommand : ComandoSeguro
    {
        private const string Titulo = "Unir encofrados con vigas de cimentación";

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
            Document document = uIDocument.Document;
            IList<Element> encofrados;
            IList<Element> vigas;
            try
            {
                encofrados = MelteLor.Comun.Seleccion.Elementos(uIDocument, Resources.Messages.SelectFormworkPrompt(), new BuiltInCategory[]
                {
                    BuiltInCategory.OST_Walls,
                    BuiltInCategory.OST_Floors
                });
                // An empty first pick stops the command before the second prompt appears.
                if (encofrados.Count == 0)
                {
                    return Result.Cancelled;
                }
                vigas = MelteLor.Comun.Seleccion.Elementos(uIDocument, Resources.Messages.SelectBeamsPrompt(), new BuiltInCategory[]
                {
                    BuiltInCategory.OST_StructuralFraming,
                    BuiltInCategory.OST_StructuralFoundation
                });
                if (vigas.Count == 0)
                {
                    return Result.Cancelled;
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            // Ids of the first pick; any element also picked as a beam is removed so it is not
            // joined to itself.
            HashSet<ElementId> idsEnc = new HashSet<ElementId>(from e in encofrados
                                                               select e.Id);
            List<Element> vigasFiltradas = (from e in vigas
                                            where !idsEnc.Contains(e.Id)
                                            select e).ToList<Element>();
            // Each remaining element is paired with its bounding box once, before the transaction,
            // and only these pairs are passed to the join step.
            List<ValueTuple<Element, BoundingBoxXYZ>> bounds = FormworkTools.GetBoundingBoxes(vigasFiltradas);
            FormworkTools.JoinReport resultado;
            using (Transaction transaction = new Transaction(document, Resources.Messages.JoinFormworkTransaction()))
            {
                transaction.Start();
                FormworkTools.SuppressWarnings(transaction);
                // All joins happen in one committed transaction, and the returned report carries
                // the Uniones and Invertidas counts used in the summary.
                resultado = FormworkTools.JoinWithObstacles(document, encofrados, bounds);
                transaction.Commit();
            }
            List<string> informe = new List<string>();
            // The beam count passed here is the number of bounding-box pairs, which is what the
            // join step worked with.
            FormworkTools.AppendReportLines(informe, resultado, bounds.Count);
            // The summary gives joins made, the formwork count and the filtered beam count, then
            // the number of inverted joins.
            MelteLor.Comun.Informe.Mostrar(Resources.Messages.JoinFormworkTitle(), resultado.Uniones.ToString() + Resources.Messages.JoinsBetweenSuffix() + encofrados.Count.ToString() + Resources.Messages.FormworkAndSuffix() + vigasFiltradas.Count.ToString() + Resources.Messages.BeamsInvertedSuffix() + resultado.Invertidas.ToString() + Resources.Messages.InvertedSuffix(), informe);
            return Result.Succeeded;
        }
    }
}
