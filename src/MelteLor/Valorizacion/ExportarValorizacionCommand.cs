/*
 * Exports the valuation of one progress number using the budget stored in the model, and stops
 * early when none is stored. The model is measured once; that measurement sets the form's default
 * number and is reused for the export and for colouring the view. Exportador writes the file to
 * its default path for that number, then the view may be recoloured and the file opened, and a
 * report shows current and cumulative totals with any warnings.
 */
using System;
using System.IO;
using System.Linq;
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelteLor.Comun;

namespace MelteLor.Valorizacion;

/// <summary>Exporta la valorización de la UU indicada.</summary>
[TransactionAttribute(TransactionMode.Manual)]
public class ExportarValorizacionCommand : ComandoSeguro
{
    private const string Titulo = "Exportar valorización";

    protected override Result Ejecutar(ExternalCommandData commandData, ref string message,
        ElementSet elements)
    {
        if (!LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true)) return Result.Cancelled;
        UIDocument? uidoc = ViewHelper.GetActiveDocument(commandData, ref message);
        if (uidoc == null) return Result.Failed;
        Document doc = uidoc.Document;

        Presupuesto? pres = Presupuesto.Cargar(doc);
        if (pres == null)
        {
            TaskDialog.Show(Titulo, "Aún no hay un presupuesto en el modelo.\n"
                + "Cargue el arreglo de partidas y selecciónelas con «Presupuesto y partidas».");
            return Result.Cancelled;
        }
        ResultadoMedicion med = Calculo.Medir(doc, pres);

        Formulario ui = new(Titulo, Resources.Messages.TituloFormulario())
        {
            BotonAceptar = "Exportar"
        };
        // The default is the highest progress number marked in the model, or 1 when nothing is
        // marked.
        ui.Numero("UU", "N.° de unidad de valorización (UU)", Math.Max(1, med.MaxN), "");
        ui.SiNo("Regenerar", Resources.Messages.RegenerarColores(),
            porDefecto: true);
        ui.SiNo("Abrir", Resources.Messages.AbrirTrasExportar(), true);
        if (med.MaxN == 0)
            ui.Nota(Resources.Messages.SinAvance());
        if (!ui.Mostrar(commandData.Application)) return Result.Cancelled;

        // Rounded and kept at least 1, as when marking.
        int n = Math.Max(1, (int)Math.Round(ui.LeerNumero("UU")));
        string ruta = Exportador.RutaPorDefecto(doc, n);
        Exportador.Resumen res;
        try
        {
            res = Exportador.Exportar(doc, pres, med, n, ruta);
        }
        catch (IOException ex)
        {
            // A locked output file sets Revit's message and returns Failed; nothing has been
            // changed in the model at this point.
            message = Resources.Messages.ArchivoAbierto() + ex.Message;
            return Result.Failed;
        }

        // Colouring needs its own transaction because the overrides change the view; it reuses the
        // earlier measurement without re-measuring.
        if (ui.LeerSiNo("Regenerar"))
        {
            using Transaction t = new(doc, Resources.Messages.TransaccionColores());
            t.Start();
            ViewHelper.ApplyOverrides(doc, uidoc.ActiveView, med, n);
            t.Commit();
        }
        if (ui.LeerSiNo("Abrir"))
        {
            // Shell execution opens the file with its associated program; any failure is ignored
            // because the report already shows the path.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ruta) { UseShellExecute = true }); }
            catch { /* sin aplicación asociada: el aviso indica la ruta */ }
        }

        Informe.Mostrar(Titulo,
            string.Format(Resources.Messages.ResumenExportacion(), n, res.Actual, res.Acumulado)
            + (res.PresupuestoModelado > 0
                ? string.Format(Resources.Messages.ModeladoDelCosto(), res.Acumulado / res.PresupuestoModelado * 100) : "")
            + string.Format(Resources.Messages.PartidasMedidas(), res.PartidasMedidas, pres.Hojas.Count())
            + Resources.Messages.RutaArchivo()
            + ruta
            + (res.Avisos.Count > 0 ? string.Format(Resources.Messages.SinPartidaEnArreglo(), res.Avisos.Count) : ""),
            res.Avisos);
        return Result.Succeeded;
    }
}
