/*
 * Creates a Toposolid from survey points read through PointImportWindow, following the same
 * licence, project, transaction and reporting steps as the map command. UbicacionTerreno.AInterno
 * converts the file points into model coordinates before the transaction opens, using the chosen
 * reference, placement, elevation and level. The solid is then tagged with the file name, selected
 * and summarised with its point count and elevation range.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Icons;
using Geometry;
using MelteLor.Comun;

namespace MelteLor.Topografia
{
    [Transaction(TransactionMode.Manual)]
    public class TerrenoPuntosCommand : ComandoSeguro
    {
        private const string Titulo = "Terreno desde puntos";

        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true))
                return Result.Cancelled;

            UIDocument uidoc = FormworkTools.GetActiveUIDocument(commandData, ref message);
            if (uidoc == null) return Result.Failed;
            Document doc = uidoc.Document;
            if (!RevitHelpers.ValidarDatosIniciales(doc, Titulo)) return Result.Cancelled;

            PointImportWindow dialogo = new PointImportWindow(doc, commandData.Application.MainWindowHandle);
            // Fewer than three points cancel before any conversion, as do a closed dialog and a
            // missing type or level.
            if (dialogo.ShowDialog() != true || dialogo.Tipo == null || dialogo.Nivel == null
                || dialogo.Puntos.Count < 3)
                return Result.Cancelled;

            try
            {
                IList<XYZ> puntos = UbicacionTerreno.AInterno(doc,
                    dialogo.Puntos, dialogo.Referencia, dialogo.Ubicacion, dialogo.Cota, dialogo.Nivel);

                Toposolid topo;
                using (Transaction trans = new Transaction(doc, Titulo))
                {
                    RevitHelpers.ConfigurarTransaccion(trans);
                    trans.Start();
                    topo = TopoBuilder.CrearDesdePuntos(doc, puntos, dialogo.Tipo.Id, dialogo.Nivel.Id);
                    // GetFileName drops the folder, so the comment holds only the file name.
                    RevitHelpers.SetTextParameter(topo, "Importado de puntos: " + System.IO.Path.GetFileName(dialogo.Archivo));
                    trans.Commit();
                }

                uidoc.Selection.SetElementIds(new List<ElementId> { topo.Id });
                // The elevation range shown comes from the points as read from the file, before
                // conversion, while the count is that of the converted points.
                TaskDialog.Show(Titulo, string.Format(CultureInfo.CurrentCulture,
                    "Terreno creado: {0} puntos. Cotas de {1:F2} a {2:F2} m.",
                    puntos.Count,
                    dialogo.Puntos.Min(p => p.Cota), dialogo.Puntos.Max(p => p.Cota))
                    + (TopoBuilder.AvisoGrosor != null ? "\n\n" + TopoBuilder.AvisoGrosor : ""));
                return Result.Succeeded;
            }
            catch (Exception ex) when (ex is ArgumentException
                || ex is InvalidOperationException || ex is Autodesk.Revit.Exceptions.ApplicationException)
            {
                // Exceptions outside the three filtered types are not caught here and leave the
                // method unhandled.
                message = "No se pudo crear el terreno: " + ex.Message;
                return Result.Failed;
            }
        }
    }
}
