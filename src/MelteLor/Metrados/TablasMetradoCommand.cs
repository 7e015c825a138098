/*
 * Runs the takeoff command: after the license and document checks it counts steel, concrete and
 * formwork elements with TablasDeMetrado.Contar, asks the user which schedules to build, and
 * passes the chosen Opciones to TablasDeMetrado.Hacer inside one transaction. When
 * TablasDeMetrado.PesoNativo is true and steel or concrete is chosen, a template document is
 * opened first and closed afterwards, even when building fails. The returned Resultado feeds a
 * text report of totals, corrected types, adjusted counts, schedule names and warnings, with the
 * template warnings listed first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelteLor.Comun;
using Messages = Resources.Messages;

namespace MelteLor.Metrados;

[Transaction(TransactionMode.Manual)]
public class TablasMetradoCommand : ComandoSeguro
{
    private const string Titulo = "Tablas de metrado";

    protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        if (!LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true))
            return Result.Cancelled;

        UIDocument uidoc = commandData.Application.ActiveUIDocument;
        Document doc = ModoPrueba.Documento(commandData.Application);
        if (doc == null || doc.IsFamilyDocument)
        {
            message = Messages.ZU();
            return Result.Failed;
        }
        // uidoc is dropped when it shows a document other than the one returned by
        // ModoPrueba.Documento, so the later view switches only ever act on the document being
        // changed.
        if (uidoc != null && uidoc.Document != doc)
            uidoc = null;

        var (acero, concreto, encofrado) = TablasDeMetrado.Contar(doc);
        // With nothing to schedule the command reports and cancels before any form is shown.
        if (acero + concreto + encofrado == 0)
        {
            Informe.Mostrar(Messages.Bif(), Messages.BiG(), null);
            return Result.Cancelled;
        }

        var form = new Formulario(Messages.Bif(), Messages.Big()) { BotonAceptar = Messages.BiH() };
        form.Seccion(Messages.Z());
        // Each category's checkbox starts ticked only when that category has elements, and its
        // label then includes the count.
        form.SiNo(Messages.Ju(), acero > 0 ? string.Format(Messages.BiI(), acero) : Messages.Bih(), acero > 0);
        form.SiNo(Messages.Bii(), Messages.BiJ(), true);
        form.MostrarSi(Messages.Bii(), Messages.Ju(), Array.Empty<int>());
        if (TablasDeMetrado.PesoNativo)
        {
            form.SiNo(Messages.Bij(), Messages.BiK(), true);
            form.MostrarSi(Messages.Bij(), Messages.Ju(), Array.Empty<int>());
        }
        form.Seccion(Messages.ht());
        form.SiNo(Messages.Bik(), concreto > 0 ? string.Format(Messages.Bil(), concreto) : Messages.BiL(), concreto > 0);
        form.SiNo(Messages.BiM(), Messages.Bim(), false);
        form.MostrarSi(Messages.BiM(), Messages.Bik(), Array.Empty<int>());
        form.Nota(Messages.BiN());
        form.Seccion(Messages.aF());
        form.SiNo(Messages.jC(), encofrado > 0 ? string.Format(Messages.BiO(), encofrado) + Messages.Bio() : Messages.Bin(), encofrado > 0);
        if (!form.Mostrar(commandData.Application))
            return Result.Cancelled;

        // The steel, concrete and formwork flags are also ANDed with their counts, so a category
        // with zero elements is never built even if ticked; CorregirKgM stays false whenever
        // PesoNativo is false.
        var opciones = new TablasDeMetrado.Opciones
        {
            Acero = form.LeerSiNo(Messages.Ju()) && acero > 0,
            PorElemento = form.LeerSiNo(Messages.Bii()),
            CorregirKgM = TablasDeMetrado.PesoNativo && form.LeerSiNo(Messages.Bij()),
            Concreto = form.LeerSiNo(Messages.Bik()) && concreto > 0,
            ConcretoDetalle = form.LeerSiNo(Messages.BiM()),
            Encofrado = form.LeerSiNo(Messages.jC()) && encofrado > 0,
        };
        if (!opciones.Acero && !opciones.Concreto && !opciones.Encofrado)
        {
            Informe.Mostrar(Messages.Bif(), Messages.BiP(), null);
            return Result.Cancelled;
        }

        // Una tabla de metrado activa no se puede regenerar: se cambia a una vista imprimible.
        if (uidoc != null)
        {
            var tablaActiva = uidoc.ActiveView as ViewSchedule;
            if (tablaActiva != null && tablaActiva.Name.StartsWith(Messages.Bip(), StringComparison.Ordinal))
            {
                // The first non-template plan or 3D view that can be printed is used; a failed
                // switch is ignored and the command carries on.
                View vista = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                    .FirstOrDefault(IsPrintableView);
                if (vista != null)
                {
                    try { uidoc.ActiveView = vista; } catch { }
                }
            }
        }

        var avisosPlantilla = new List<string>();
        // The template is opened only when steel or concrete is chosen and PesoNativo holds; any
        // warnings from opening it go into avisosPlantilla.
        Document plantilla = (opciones.Acero || opciones.Concreto) && TablasDeMetrado.PesoNativo
            ? TablasDeMetrado.AbrirPlantilla(doc.Application, avisosPlantilla)
            : null;

        TablasDeMetrado.Resultado resultado;
        try
        {
            using (var t = new Transaction(doc, Messages.BiQ()))
            {
                FailureHandlingOptions fallos = t.GetFailureHandlingOptions();
                // The SinAvisos preprocessor is attached before Start so it applies to every
                // failure raised while the schedules are built.
                fallos.SetFailuresPreprocessor(new SinAvisos());
                t.SetFailureHandlingOptions(fallos);
                t.Start();
                try
                {
                    resultado = TablasDeMetrado.Hacer(doc, opciones, plantilla);
                }
                catch (Exception ex)
                {
                    // Any exception rolls back every change, puts the exception text into message
                    // and returns Failed; the finally block still closes the template.
                    t.RollBack();
                    message = Messages.Biq() + ex.Message;
                    return Result.Failed;
                }
                t.Commit();
            }
        }
        finally
        {
            // The template is closed without saving, and errors while closing are swallowed so
            // they cannot replace the command's own result.
            try { plantilla?.Close(false); } catch { }
        }

        resultado.Avisos.InsertRange(0, avisosPlantilla);
        if (resultado.Abrir != null && uidoc != null)
        {
            try { uidoc.ActiveView = resultado.Abrir; } catch { }
        }

        var informe = new StringBuilder();
        foreach (string total in resultado.Totales)
            informe.Append(total).Append('\n');

        // The combined concrete figure is added only when more than one total line starts with the
        // section name and ConcretoTotal has a value; with two such lines and a value of 12.5,
        // that value is formatted into the report.
        if (resultado.Totales.Count(StartsWithSectionName) > 1)
        {
            double? concretoTotal = resultado.ConcretoTotal;
            if (concretoTotal.HasValue)
                informe.Append(string.Format(Messages.BiR(), concretoTotal.Value));
        }

        // With corrected types the count is followed by the adjusted count when Ajustados is above
        // zero; adjusted elements alone get their own line.
        if (resultado.TiposCorregidos.Count > 0)
            informe.Append(string.Format(Messages.Bir(), resultado.TiposCorregidos.Count)
                + (resultado.Ajustados > 0 ? string.Format(Messages.Bis(), resultado.Ajustados) : Messages.BiS()));
        else if (resultado.Ajustados > 0)
            informe.Append(string.Format(Messages.BiT(), resultado.Ajustados));

        // Schedule names have the Bip prefix replaced by bu and are joined with the gX separator.
        informe.Append(Messages.Bit() + string.Join(Messages.gX(), resultado.Tablas.Select(ReplaceTableTitle)) + Messages.BiS());
        if (resultado.Leyenda.Length > 0)
            informe.Append(resultado.Leyenda).Append('\n');
        informe.Append(Messages.BiU());
        // This extra line is added only when steel schedules were built.
        if (opciones.Acero)
            informe.Append(Messages.Biu());
        informe.Append(Messages.BiV());

        // Corrected type names get the CDS prefix and come before the warnings in the detail list.
        Informe.Mostrar(Messages.Bif(), informe.ToString(),
            resultado.TiposCorregidos.Select(PrefixLabel).Concat(resultado.Avisos));
        return Result.Succeeded;
    }

    private static bool IsPrintableView(View view) =>
        !view.IsTemplate && (view is ViewPlan || view is View3D) && view.CanBePrinted;

    private static bool StartsWithSectionName(string text) =>
        text.StartsWith(Messages.ht(), StringComparison.Ordinal);

    private static string ReplaceTableTitle(string name) =>
        name.Replace(Messages.Bip(), Messages.bu());

    private static string PrefixLabel(string text) =>
        Messages.CDS() + text;
}
