/*
 * Creates a Toposolid from a map elevation grid chosen in TerrainImportWindow. It first runs the
 * licence check, finds the active document and confirms the project has terrain types and levels.
 * The dialog then supplies the grid, type, level, placement and elevation.
 * TopoBuilder.PuntosDesdeMalla turns the grid into model points before any transaction opens, and
 * TopoBuilder.CrearDesdePuntos builds the solid inside one transaction that also tags it and can
 * update the site location. The new solid is then selected and a summary dialog reports the grid,
 * the elevation range and the UTM reference.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Icons;
using Geometry;
using MelteLor.Comun;

namespace MelteLor.Topografia
{
    [Transaction(TransactionMode.Manual)]
    public class TerrenoMapaCommand : ComandoSeguro
    {
        private const string Titulo = "Terreno desde mapa";

        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true))
                return Result.Cancelled;

            UIDocument uidoc = FormworkTools.GetActiveUIDocument(commandData, ref message);
            if (uidoc == null) return Result.Failed;
            Document doc = uidoc.Document;
            if (!RevitHelpers.ValidarDatosIniciales(doc, Titulo)) return Result.Cancelled;

            TerrainImportWindow dialogo = new TerrainImportWindow(doc, commandData.Application.MainWindowHandle);
            // ShowDialog returns a nullable bool, so comparing with true treats both false and
            // null as a cancel. A missing grid, type or level also cancels rather than failing.
            if (dialogo.ShowDialog() != true || dialogo.Malla == null
                || dialogo.Tipo == null || dialogo.Nivel == null)
                return Result.Cancelled;

            MallaElevacion malla = dialogo.Malla;
            try
            {
                // Points are computed outside the transaction, so a bad grid or placement throws
                // before the model is touched.
                IList<XYZ> puntos = TopoBuilder.PuntosDesdeMalla(
                    doc, malla, dialogo.Ubicacion, dialogo.Cota, dialogo.Nivel);

                Toposolid topo;
                // If anything throws before Commit, disposing the started transaction rolls it
                // back, so neither a partial solid nor a site change remains.
                using (Transaction trans = new Transaction(doc, "Generar terreno desde mapa"))
                {
                    RevitHelpers.ConfigurarTransaccion(trans);
                    trans.Start();
                    topo = TopoBuilder.CrearDesdePuntos(doc, puntos, dialogo.Tipo.Id, dialogo.Nivel.Id);
                    RevitHelpers.SetTextParameter(topo, string.Format(CultureInfo.InvariantCulture,
                        "Importado del mapa: malla {0} m, extensión {1:F4},{2:F4}",
                        malla.PasoMetros, malla.Rectangulo.LatitudCentro, malla.Rectangulo.LongitudCentro));

                    // Opcional: situar el modelo en la ubicación del mapa.
                    if (dialogo.GuardarUbicacion)
                    {
                        SiteLocation sitio = doc.SiteLocation;
                        // SiteLocation stores angles in radians while the grid centre is in
                        // degrees. For example, a centre latitude of 40 becomes 40 × π / 180 ≈
                        // 0.698.
                        sitio.Latitude = malla.Rectangulo.LatitudCentro * Math.PI / 180.0;
                        sitio.Longitude = malla.Rectangulo.LongitudCentro * Math.PI / 180.0;
                        // Any failure computing the time zone is swallowed, so the location change
                        // still commits and keeps the previous time zone.
                        try { sitio.TimeZone = SunAndShadowSettings.CalculateTimeZone(sitio.Latitude, sitio.Longitude); }
                        catch { /* huso no disponible; dejar el existente */ }
                    }
                    trans.Commit();
                }

                // Selection is set after Commit, once the new element id belongs to the committed
                // document.
                uidoc.Selection.SetElementIds(new List<ElementId> { topo.Id });

                PuntoUtm esquina = malla.CentroUtm();
                TaskDialog dlg = new TaskDialog(Titulo);
                dlg.MainInstruction = "Terreno creado";
                dlg.MainContent = string.Format(CultureInfo.CurrentCulture,
                    @"Malla de {2} × {3} ({0} puntos, paso {1} m).
Cotas: {4:F2} a {5:F2} m (cara: {6}).
Referencia UTM: zona {7}, E {8:F2} · N {9:F2}.",
                    puntos.Count, malla.PasoMetros,
                    DialogHelper.FormatDistance(malla.Rectangulo.AnchoMetros),
                    DialogHelper.FormatDistance(malla.Rectangulo.AltoMetros),
                    malla.AlturaMinima, malla.AlturaMaxima, malla.AlturaCentro,
                    esquina.ZonaTexto, esquina.Este, esquina.Norte)
                    + (TopoBuilder.AvisoGrosor != null
                        ? "\n\n" + TopoBuilder.AvisoGrosor
                        : "");
                dlg.FooterText = "El terreno NO va georreferenciado: solo fija la extensión "
                    + "para que el render de Forma se alinee con el mapa.";
                dlg.CommonButtons = TaskDialogCommonButtons.Close;
                dlg.Show();

                return Result.Succeeded;
            }
            catch (Exception ex) when (ex is ArgumentException
                || ex is InvalidOperationException || ex is Autodesk.Revit.Exceptions.ApplicationException)
            {
                // Only argument, invalid-operation and Revit API exceptions become a failed result
                // with this message. Any other exception type passes out of the method.
                message = "No se pudo crear el terreno: " + ex.Message;
                return Result.Failed;
            }
        }
    }
}
