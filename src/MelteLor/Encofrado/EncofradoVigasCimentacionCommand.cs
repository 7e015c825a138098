/*
 * Asks for foundation beams, a formwork thickness, a level and a wall type, then draws formwork
 * walls around the bottom outline of each beam in one transaction, the same way as the footings
 * (EncofradoZapatasCommand.CrearEncofradoZapata), and reports what it did.
 */
using System;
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
    /// Encofrado Vigas de cimentación — muros de encofrado en los costados y extremos de las vigas
    /// de cimentación seleccionadas, con formato NTP 399.006.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class EncofradoVigasCimentacionCommand : ComandoSeguro
    {
        private const string Titulo = "Encofrado de vigas de cimentación";

        /// <summary>
        /// Gate order: licence check, then the active document, then the selection. A licence
        /// refusal or a cancelled or empty pick returns Cancelled, and only a missing document
        /// returns Failed.
        /// </summary>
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
            IList<Element> vigas;
            try
            {
                // Both foundation and framing elements can be picked; they all go to Pedir
                // together, with TipoVigasCim as the preselected wall type.
                vigas = Seleccion.Elementos(uIDocument, Titulo, new BuiltInCategory[] { BuiltInCategory.OST_StructuralFoundation, BuiltInCategory.OST_StructuralFraming });
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            // An empty selection ends here, before the form is shown or the document is touched.
            return vigas.Count == 0 ? Result.Cancelled : Pedir(commandData, uIDocument.Document, vigas, Titulo, FormworkTools.TipoVigasCim);
        }

        /// <summary>
        /// Formulario (grosor, nivel, tipo de muro), generación e informe; lo comparten las vigas de
        /// cimentación y los pilares/placas.
        /// </summary>
        internal static Result Pedir(ExternalCommandData commandData, Document document, IList<Element> elementos, string titulo, string tipo)
        {
            // This runs before the form is built, so the type field below and its existence
            // predicate see the document as ApplyFormworkTypes leaves it.
            FormworkTools.ApplyFormworkTypes(document);
            Formulario formulario = new Formulario(titulo, Resources.Messages.FootingFormworkDescription());
            formulario.BotonAceptar = Resources.Messages.CreateButton();
            // Starts at 2.0; the value read back from this field by LeerCmEnPies is what Generar
            // receives as grosor.
            formulario.Numero(Resources.Messages.ThicknessField(), Resources.Messages.ThicknessLabel(), 2.0, Resources.Messages.ThicknessHint());
            formulario.Nivel(Resources.Messages.LevelField(), Resources.Messages.LevelLabel(), document, false, null);
            formulario.Tipo<WallType>(Resources.Messages.WallTypeField(), Resources.Messages.WallTypeLabel(), document, FormworkTools.MakeWallTypeExistsPredicate(document), tipo);
            if (!formulario.Mostrar(commandData.Application))
            {
                return Result.Cancelled;
            }
            double grosor = formulario.LeerCmEnPies(Resources.Messages.ThicknessField());
            Level level = formulario.LeerNivel(Resources.Messages.LevelField());
            WallType wallType = formulario.LeerTipo<WallType>(Resources.Messages.WallTypeField());
            // If either field has no value, a message is shown and nothing is generated, so no
            // transaction is opened.
            if (level == null || wallType == null)
            {
                Informe.Mostrar(titulo, Resources.Messages.LevelOrTypeMissing(), null);
                return Result.Cancelled;
            }
            List<string> informe = new List<string>();
            // The summary puts the number of walls created next to the number of elements picked,
            // and informe carries the per-element errors into the report.
            int muros = Generar(document, elementos, grosor, level, wallType, informe);
            Informe.Mostrar(titulo, FormworkTools.BuildNoteText(muros.ToString() + Resources.Messages.WallsInSuffix() + elementos.Count.ToString(), muros, informe), informe);
            return Result.Succeeded;
        }

        /// <summary>En una transacción, los muros de encofrado de cada elemento; devuelve cuántos creó.</summary>
        public static int Generar(Document document, IList<Element> elementos, double grosor, Level level, WallType wallType, List<string> informe)
        {
            int muros = 0;
            Options opciones = FormworkTools.CreateGeometryOptions();
            // The transaction takes this class's Titulo even when Pedir was called with the
            // pilares/placas title.
            using (Transaction transaction = new Transaction(document, Titulo))
            {
                transaction.Start();
                FormworkTools.SuppressWarnings(transaction);
                foreach (Element element in elementos)
                {
                    // When TryNumberPreviousElement returns true, the element gets no new walls
                    // here; it receives the thickness and the wall type id to make that decision.
                    if (FormworkTools.TryNumberPreviousElement(document, element, grosor, informe, wallType.Id))
                    {
                        continue;
                    }
                    // The try is per element, so one element's exception is logged to informe and
                    // the loop goes on with the rest.
                    try
                    {
                        // CrearEncofradoZapata returns how many walls it made for this element,
                        // and that count is added to the running total; the level's elevation is
                        // read again for each element.
                        muros += EncofradoZapatasCommand.CrearEncofradoZapata(document, element, opciones, grosor, level, wallType, FormworkTools.GetElevation(level), informe);
                    }
                    catch (Exception ex)
                    {
                        informe.Add(Resources.Messages.ElementPrefix() + element.Id.Value.ToString() + Resources.Messages.ErrorSeparator() + ex.Message);
                    }
                }
                // The commit runs after the loop even when some elements were logged as errors, so
                // the walls made for the other elements stay.
                transaction.Commit();
            }
            return muros;
        }
    }
}
