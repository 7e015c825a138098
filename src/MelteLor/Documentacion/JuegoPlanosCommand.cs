/*
 * Runs a chosen set of documentation steps on a project model and reports how each one went. A
 * dialog lists the steps and two follow-up options. The selected steps run, in catalogue order,
 * inside one transaction group that is merged into a single undo entry. The set of new sheets is
 * worked out by comparing sheet ids from before and after the run, and it feeds the optional
 * reorder step and the first view opened. Each step's text output goes through Repartir, which
 * splits it into a summary part and a detail part.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelteLor.Comun;
using Messages = Resources.Messages;

namespace MelteLor.Documentacion;

/// <summary>
/// Juego de planos: ejecuta los pasos de documentación elegidos en una sola
/// entrada del deshacer y muestra un informe con el resultado de cada paso.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class JuegoPlanosCommand : ComandoSeguro
{
    private const string Titulo = "Juego de planos de arquitectura";

    private sealed record CommandStep(
        string Clave,
        string Nombre,
        string Corto,
        string Comando,
        string Valores);

    protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        UIApplication uiApp = commandData.Application;
        if (!LicenseGate.IsCommandAllowed(uiApp, GetType(), true)) return Result.Cancelled;
        Document? doc = ModoPrueba.Documento(uiApp);
        if (doc == null || doc.IsFamilyDocument) { message = Messages.EjecutarEnModeloProyecto; return Result.Failed; }

        // Only rooms with a positive area are counted, so rooms that are unplaced or not enclosed
        // do not count. When the count is zero, the carpentry step gets an extra label suffix and
        // a note, and its checkbox starts unchecked.
        int nRecintos = new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_Rooms)
            .WhereElementIsNotElementType()
            .OfType<SpatialElement>()
            .Count(r => r.Area > 0);

        CommandStep[] catalogo =
        [
            new(Messages.JuegoPlanosClaveMetraje, Messages.JuegoPlanosNombreMetraje, Messages.JuegoPlanosCortoMetraje, Messages.JuegoPlanosComandoMetraje, Messages.JuegoPlanosValores),
            new(Messages.JuegoPlanosClaveApilar, Messages.JuegoPlanosNombreApilar, Messages.JuegoPlanosCortoApilar, Messages.JuegoPlanosComandoApilar, Messages.JuegoPlanosValores),
            new(Messages.JuegoPlanosClaveCotasExt, Messages.JuegoPlanosNombreCotasExt, Messages.JuegoPlanosCortoCotasExt, Messages.JuegoPlanosComandoCotasExt, Messages.JuegoPlanosValores),
            new(Messages.JuegoPlanosClaveNumeracion, Messages.JuegoPlanosNombreNumeracion, Messages.JuegoPlanosCortoNumeracion, Messages.JuegoPlanosComandoNumeracion, Messages.JuegoPlanosValores),
            new(Messages.JuegoPlanosClaveCarpinteria2p, Messages.JuegoPlanosNombreCarpinteria2p + (nRecintos == 0 ? Messages.JuegoPlanosNombreCarpinteria2pExtra : Messages.Vacio()), Messages.JuegoPlanosCortoCarpinteria2p, Messages.JuegoPlanosComandoCarpinteria2p, Messages.JuegoPlanosValores),
            new(Messages.JuegoPlanosClaveTextos, Messages.JuegoPlanosNombreTextos, Messages.JuegoPlanosCortoTextos, Messages.JuegoPlanosComandoTextos, Messages.JuegoPlanosValores),
            new(Messages.JuegoPlanosClaveMedicion, Messages.JuegoPlanosNombreMedicion, Messages.JuegoPlanosCortoMedicion, Messages.JuegoPlanosComandoMedicion, Messages.JuegoPlanosValores),
            new(Messages.JuegoPlanosClaveLaminas, Messages.JuegoPlanosNombreLaminas, Messages.JuegoPlanosCortoLaminas, Messages.JuegoPlanosComandoLaminas, Messages.JuegoPlanosValores),
        ];

        Formulario form = new(Messages.JuegoPlanosTitulo, Messages.JuegoPlanosIntroduccion) { BotonAceptar = Messages.JuegoPlanosBotonAceptar };
        form.Seccion(Messages.JuegoPlanosSeccionJuego);
        foreach (CommandStep s in catalogo)
            form.SiNo(s.Clave, s.Nombre, s.Clave != Messages.JuegoPlanosClaveCarpinteria2p || nRecintos > 0);
        form.Seccion(Messages.JuegoPlanosSeccionOpciones);
        form.SiNo(Messages.JuegoPlanosOpReordenar, Messages.JuegoPlanosNombreReordenar, true);
        form.SiNo(Messages.JuegoPlanosOpCocinas, Messages.JuegoPlanosNombreCocinas, true);
        if (nRecintos == 0) form.Nota(Messages.JuegoPlanosNotaRecintos);
        form.Nota(Messages.JuegoPlanosNotaCancelacion);
        if (!form.Mostrar(uiApp)) return Result.Cancelled;

        // LeerSiNo is read only after Mostrar returned true, so cancelling the dialog never runs a
        // step.
        List<CommandStep> hacer = catalogo.Where(s => form.LeerSiNo(s.Clave)).ToList();
        if (hacer.Count == 0) { Aviso.Mostrar(Messages.JuegoPlanosTitulo, Messages.JuegoPlanosNoSeleccionada); return Result.Cancelled; }

        // Láminas ya existentes antes de empezar.
        HashSet<ElementId> existentes = new FilteredElementCollector(doc)
            .OfClass(typeof(ViewSheet))
            .Select(v => v.Id)
            .ToHashSet();

        // The timer starts after the dialog closes. It is read when the report is built, so the
        // time covers the steps and both follow-up options but not the user's choices.
        Stopwatch sw = Stopwatch.StartNew();
        List<string> resumenes = [];
        List<string> detalle = [];

        // Cada paso va en su propia transacción; al final el grupo se asimila
        // en una sola entrada del deshacer.
        using (TransactionGroup grupo = new(doc, Messages.JuegoPlanosGrupoDeshacer))
        {
            // The group must be started before the first step runs. If an exception escapes before
            // Assimilate, the using block disposes the group without merging it.
            grupo.Start();

            foreach (CommandStep s in hacer)
            {
                (string estado, List<string> lineas) = Repartir(ModoPrueba.Correr(uiApp, s.Comando, s.Valores, []));
                // A step whose output has no status text is still listed, followed by the fixed
                // JuegoPlanosCorto text instead of an empty status.
                resumenes.Add(estado.Length > 0 ? Messages.JuegoPlanosPrefijoResumen + s.Corto + Messages.JuegoPlanosSeparadorResumen + estado : Messages.JuegoPlanosPrefijoResumen + s.Corto + Messages.JuegoPlanosCorto);
                detalle.AddRange(lineas.Select(l => s.Corto + Messages.JuegoPlanosSeparadorDetalle + l));
            }

            // The reorder and kitchen-label steps below run after this point, outside the group.
            grupo.Assimilate();
        }

        // Qué láminas corresponden a cada paso.
        Dictionary<string, string[]> laminasDe = new()
        {
            [Messages.JuegoPlanosClaveMetraje] = [Messages.JuegoPlanosLaminaMetraje],
            [Messages.JuegoPlanosClaveApilar] = [Messages.JuegoPlanosLaminaApilar],
            [Messages.JuegoPlanosClaveCotasExt] = [Messages.JuegoPlanosLaminaCotasExt],
            [Messages.JuegoPlanosClaveNumeracion] = [Messages.JuegoPlanosLaminaNumeracion],
            [Messages.JuegoPlanosClaveCarpinteria2p] = [Messages.JuegoPlanosLaminaCarpinteria2p],
            [Messages.JuegoPlanosClaveTextos] = [Messages.JuegoPlanosLaminaTextos],
            [Messages.JuegoPlanosClaveMedicion] = [Messages.JuegoPlanosLaminaMedicion],
            [Messages.JuegoPlanosClaveLaminas] = [Messages.JuegoPlanosLaminaLaminas, Messages.JuegoPlanosLaminaLaminasExtra],
        };
        // This holds the sheet names that the selected steps are expected to produce. A step key
        // with no entry in laminasDe adds nothing.
        HashSet<string> nombres = hacer.SelectMany(s => laminasDe.TryGetValue(s.Clave, out string[]? n) ? n : Array.Empty<string>()).ToHashSet();

        // A sheet is counted as new if its id was not present before, or if its name matches an
        // expected name even though it already existed. Placeholder sheets are left out. Ordinal
        // sorting compares character by character, so "A10" comes before "A2".
        List<ViewSheet> nuevas = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet))
            .Cast<ViewSheet>().Where(v => !v.IsPlaceholder && (!existentes.Contains(v.Id) || nombres.Contains(v.Name)))
            .OrderBy(v => v.SheetNumber, StringComparer.Ordinal).ToList();
        // If no sheets qualify, the line holds only the prefix text.
        resumenes.Add(Messages.JuegoPlanosLineaLaminasNuevas + string.Join(Messages.JuegoPlanosSeparadorLaminas, nuevas.Select(v => v.SheetNumber)));

        // Only the collected sheet ids are passed to the reorder command, and it is skipped when
        // the list is empty.
        if (form.LeerSiNo(Messages.JuegoPlanosOpReordenar) && nuevas.Count > 0)
        {
            (string estado, List<string> lineas) = Repartir(ModoPrueba.Correr(uiApp, Messages.JuegoPlanosComandoReordenar, Messages.JuegoPlanosValoresReordenar, nuevas.Select(v => v.Id).ToList()));
            resumenes.Add(estado.Length > 0 ? Messages.JuegoPlanosResumenReordenar + estado : Messages.JuegoPlanosReordenarSinCambios);
            detalle.AddRange(lineas.Select(l => Messages.JuegoPlanosPrefijoReordenar + l));
        }

        // The kitchen-label step runs whether or not any sheets were created.
        if (form.LeerSiNo(Messages.JuegoPlanosOpCocinas))
        {
            (string estado, List<string> lineas) = Repartir(ModoPrueba.Correr(uiApp, Messages.JuegoPlanosComandoRotulosCocina, Messages.JuegoPlanosValoresRotulosCocina, []));
            resumenes.Add(estado.Length > 0 ? Messages.JuegoPlanosResumenCocinas + estado : Messages.JuegoPlanosCocinasSinCambios);
            detalle.AddRange(lineas.Select(l => Messages.JuegoPlanosPrefijoCocinas + l));
        }

        // The format string gets two line breaks and then the elapsed time in seconds as a double.
        Informe.Mostrar(Messages.JuegoPlanosTitulo,
            string.Join(Environment.NewLine, resumenes) + string.Format(Messages.JuegoPlanosInformeTiempo, Environment.NewLine, Environment.NewLine, sw.Elapsed.TotalSeconds),
            detalle);

        // In test mode the active view stays as it is. If activation throws, the error is
        // swallowed, so the command still returns Succeeded.
        if (!ModoPrueba.Activo)
            if (nuevas.FirstOrDefault() is ViewSheet primera)
                try { uiApp.ActiveUIDocument.ActiveView = primera; } catch (Exception) { }

        return Result.Succeeded;
    }

    // Reparte el resultado de un paso: (resumen, detalle).
    private static (string Estado, List<string> Detalle) Repartir(string salida)
    {
        List<string> estado = [];
        List<string> detalle = [];
        // dentro is true between a start marker and the next end marker, status line or result
        // line. Plain lines count only while it is true.
        bool dentro = false;
        foreach (string linea in salida.Replace(Messages.RetornoCarro(), Messages.Vacio()).Split('\n'))
        {
            if (linea.StartsWith(Messages.MarcaInicio)) { dentro = true; continue; }
            // Status lines, and warning or error lines, are kept even outside a block. A warning
            // longer than 300 characters is cut to 300 and followed by Elipsis.
            if (linea.StartsWith(Messages.MarcaEstado))
            {
                // The text after the first colon is kept. With no colon, IndexOf gives -1, so
                // Substring(0) keeps the whole line.
                estado.Add(linea.Substring(linea.IndexOf(':') + 1).Trim());
                dentro = false;
            }
            else if (linea.StartsWith(Messages.PrefijoAviso) || linea.StartsWith(Messages.PrefijoError)) { detalle.Add(linea.Length > 300 ? linea.Substring(0, 300) + Messages.Elipsis() : linea); }
            else if (linea.StartsWith(Messages.MarcaFin) || linea.StartsWith(Messages.MarcaFinAlterna))
            { dentro = false; continue; }
            else
            {
                // The separator must appear after index 0. Text starting two characters past it
                // becomes status, and the block ends. If no separator is found, the line falls
                // through to the block checks.
                if (linea.StartsWith(Messages.PrefijoResultado)) { int p = linea.IndexOf(Messages.SeparadorResultado, StringComparison.Ordinal); if (p > 0) { estado.Add(linea.Substring(p + 2).Trim()); dentro = false; continue; } }
                if (dentro && linea.Trim().Length > 0)
                {
                    // Inside a block, detail-prefixed lines lose their first two characters.
                    // Ignored-prefix lines are dropped, and any other non-blank line becomes a
                    // status part.
                    if (linea.StartsWith(Messages.PrefijoDetalle)) detalle.Add(linea.Substring(2));
                    else if (!linea.StartsWith(Messages.PrefijoIgnorado)) estado.Add(linea.Trim());
                }
            }
        }
        // With no status parts the result is an empty string. Callers test its length to pick the
        // "no changes" messages.
        return (string.Join(Messages.JuegoPlanosSeparadorDetalle, estado), detalle);
    }
}
