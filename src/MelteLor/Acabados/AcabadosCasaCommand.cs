/*
 * Runs a chosen set of finishing commands over the open project as one undoable unit, then reports
 * what each command returned. Ejecutar checks the document and builds seven ProcessStep entries.
 * It shows a yes/no dialog and runs the checked steps in array order inside a single
 * TransactionGroup. Each step evaluates its own Seleccion, runs through ModoPrueba.Correr, and has
 * its text output parsed by ResumirSalida into summary entries and names without layers. The final
 * report gathers these with skipped steps and elapsed seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Geometry;
using MelteLor;
using MelteLor.Comun;

namespace MelteLor.Acabados
{
    /// <summary>
    /// Manual mode lets the command open its own TransactionGroup instead of being wrapped in one
    /// by Revit.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class AcabadosCasaCommand : ComandoSeguro
    {
        private const string Titulo = "Acabados de toda la casa";

        protected override Autodesk.Revit.UI.Result Ejecutar(Autodesk.Revit.UI.ExternalCommandData commandData,
            ref string message, ElementSet elements)
        {
            // A failed license check returns Cancelled before the document is inspected.
            if (!LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true)) { return Autodesk.Revit.UI.Result.Cancelled; }
            var app = commandData.Application;
            var doc = app.ActiveUIDocument?.Document;
            // Family documents and the absence of an active document fail with a message instead
            // of cancelling.
            if (doc == null || doc.IsFamilyDocument)
            {
                message = Resources.Messages.SinProyecto();
                return Autodesk.Revit.UI.Result.Failed;
            }

            // Array order is run order. Steps 1 and 7 always get an empty id list. Steps 2 to 5
            // run on rooms and step 6 on walls and structure. Steps 2 and 5 share one command and
            // differ only in their values.
            var pasos = new[]
            {
                new ProcessStep(Resources.Messages.ClavePaso1(), Resources.Messages.NombrePaso1(), Resources.Messages.CortoPaso1(),
                    Resources.Messages.ComandoPaso1(), Resources.Messages.ValoresPaso1(),
                    d => new List<ElementId>()),
                new ProcessStep(Resources.Messages.ClavePaso2(), Resources.Messages.NombrePaso2(), Resources.Messages.CortoPaso2(),
                    Resources.Messages.ComandoPasos2Y5(), Resources.Messages.ValoresPaso2(),
                    Habitaciones),
                new ProcessStep(Resources.Messages.ClavePaso3(), Resources.Messages.NombrePaso3(), Resources.Messages.CortoPaso3(),
                    Resources.Messages.ComandoPaso3(), Resources.Messages.Vacio(),
                    Habitaciones),
                new ProcessStep(Resources.Messages.ClavePaso4(), Resources.Messages.NombrePaso4(), Resources.Messages.CortoPaso4(),
                    Resources.Messages.ComandoPaso4(), Resources.Messages.ValoresPaso4(),
                    Habitaciones),
                new ProcessStep(Resources.Messages.ClavePaso5(), Resources.Messages.NombrePaso5(), Resources.Messages.CortoPaso5(),
                    Resources.Messages.ComandoPasos2Y5(), Resources.Messages.ValoresPaso5(),
                    Habitaciones),
                new ProcessStep(Resources.Messages.ClavePaso6(), Resources.Messages.NombrePaso6(), Resources.Messages.CortoPaso6(),
                    Resources.Messages.ComandoPaso6(), Resources.Messages.Vacio(),
                    MurosYEstructura),
                new ProcessStep(Resources.Messages.ClavePaso7(), Resources.Messages.NombrePaso7(), Resources.Messages.CortoPaso7(),
                    Resources.Messages.ComandoPaso7(), Resources.Messages.Vacio(),
                    d => new List<ElementId>())
            };

            // These two counts only choose which note the dialog shows; they are taken once,
            // before any step changes the model.
            int muros = new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>()
                .Count(w => GeometryHelpers.IsSimpleWallType(w.WallType));
            int cotizados = new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>()
                .Count(Constructabilidad.Recortado);

            var f = new Formulario(Resources.Messages.TituloVentana(), Resources.Messages.Subtitulo());
            f.BotonAceptar = Resources.Messages.Aplicar();
            f.Seccion(Resources.Messages.CantidadesEn());
            // Each step's Clave is the dialog key that LeerSiNo reads back later, so keys must be
            // distinct; every box starts checked.
            foreach (var p in pasos) f.SiNo(p.Clave, p.Nombre, true);
            f.SiNo(Resources.Messages.AplicarAcabadosExterior(), Resources.Messages.AplicarFinalExterior(), true);
            // The note about trimmed walls takes precedence; the simple-wall note appears only
            // when no wall is trimmed.
            if (cotizados > 0) f.Nota(string.Format(Resources.Messages.NotaMurosSuministrados(), cotizados, cotizados) + Resources.Messages.NotaDirigeRevit());
            else if (muros > 0) f.Nota(Resources.Messages.NotaMurosCotizados());
            f.Nota(Resources.Messages.NotaPruebaCopia());
            // Closing the dialog without accepting cancels before anything is written.
            if (!f.Mostrar(app)) return Autodesk.Revit.UI.Result.Cancelled;

            // Leer en orden; el grupo de transacciones dura toda la cadena y se mueve entera con Ctrl+Z
            var aplicar = pasos.Where(p => f.LeerSiNo(p.Clave)).ToList();
            // With every step unchecked the command stops here, before the transaction group
            // exists, so nothing needs undoing.
            if (aplicar.Count == 0)
            {
                Aviso.Mostrar(Resources.Messages.TituloVentana(), Resources.Messages.Sin_opciones_seleccionadas());
                return Autodesk.Revit.UI.Result.Cancelled;
            }
            // These values are appended to every step's own values, so the exterior choice applies
            // to all steps alike.
            string extra = Resources.Messages.ValoresComunes() + (f.LeerSiNo(Resources.Messages.AplicarAcabadosExterior()) ? Resources.Messages.AcabadosExterior() : Resources.Messages.SoloAcabadosInterior());
            // In test mode, extra properties are forwarded too, except the exterior key, Codigo
            // and any step key, since the dialog already supplies those.
            if (ModoPrueba.Activo)
                extra += string.Concat(ModoPrueba.Valores
                    .Where(kv => kv.Key != Resources.Messages.AplicarAcabadosExterior() && kv.Key != Resources.Messages.Codigo()
                        && pasos.All(p => p.Clave != kv.Key))
                    .Select(kv => Resources.Messages.LineaPropiedad() + kv.Key + Resources.Messages.ConValor() + kv.Value));

            // Timing starts after the dialog closes, so the reported time excludes the user's
            // wait.
            var sw = Stopwatch.StartNew();
            var secciones = new List<string>();
            var nombresRetix = new List<string>();
            // If an exception leaves the loop, the group is disposed without Assimilate and Revit
            // rolls back every step already run.
            using (var grupo = new TransactionGroup(doc, Resources.Messages.GrupoAcabados()))
            {
                grupo.Start();
                foreach (var p in aplicar)
                {
                    // Selection runs just before each step, so it sees elements created or changed
                    // by earlier steps in the group.
                    var ids = p.Seleccion(doc);
                    // Steps 1 and 7 are exempt because their selection is always empty; any other
                    // step with no targets is reported as skipped instead of run.
                    if (p.Clave != Resources.Messages.ClavePaso1() && p.Clave != Resources.Messages.ClavePaso7() && ids.Count == 0)
                    {
                        // Ninguna ejecución de una herramienta real termina sin efecto en silencio
                        secciones.Add(Resources.Messages.PasoPrefijo() + p.Nombre + Resources.Messages.OmitidoSinObjetos()
                            + (p.Clave == Resources.Messages.ClavePaso6() ? Resources.Messages.DetalleOmitidoPaso6() : Resources.Messages.DetalleOmitido())
                            + Resources.Messages.CierreLinea());
                        continue;
                    }
                    // The command text, the step values plus the separator and shared extra, and
                    // the target ids go to the runner, whose text output is then parsed.
                    var res = ResumirSalida(ModoPrueba.Correr(app, p.Comando, p.Valores + Resources.Messages.SeparadorValores() + extra, ids));
                    string resumen = res.retornos;
                    var sinCapas = res.sinCapas;
                    // An empty summary means the command returned nothing notable, so the step is
                    // shown as complete.
                    secciones.Add(resumen.Length > 0 ? Resources.Messages.Puntos() + p.Corto + Resources.Messages.Separador() + resumen : Resources.Messages.Puntos() + p.Corto + Resources.Messages.CompletoFinalPunto());
                    // Each name is prefixed with the step's short name so the report shows which
                    // step produced it.
                    nombresRetix.AddRange(sinCapas.Select(n => p.Corto + Resources.Messages.SeparadorLista() + n));
                }
                // Assimilate merges all inner transactions into one undo entry.
                grupo.Assimilate();
            }

            // Sections are joined one per line, then total seconds are appended; the names without
            // layers go to the report as a separate list.
            Informe.Mostrar(Resources.Messages.TituloVentana(), string.Join(Environment.NewLine, secciones)
                + string.Format(Resources.Messages.Tiempo_total_0_1_s(), Environment.NewLine, Environment.NewLine, sw.Elapsed.TotalSeconds)
                + Resources.Messages.CantidadesOmitidas(), nombresRetix);
            return Autodesk.Revit.UI.Result.Succeeded;
        }

        /// <summary>Habitaciones colocadas del proyecto (con área y ubicación).</summary>
        private static IList<ElementId> Habitaciones(Document d) =>
            new FilteredElementCollector(d).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType()
                .OfType<SpatialElement>().Where(s => s.Area > 0 && s.Location != null).Select(s => s.Id).ToList();

        /// <summary>Muros, pilares estructurales, pilares y armazón estructural del proyecto.</summary>
        private static IList<ElementId> MurosYEstructura(Document d) =>
            new FilteredElementCollector(d).OfClass(typeof(Wall)).Select(e => e.Id)
                .Concat(new FilteredElementCollector(d).OfCategory(BuiltInCategory.OST_StructuralColumns).WhereElementIsNotElementType().Select(e => e.Id))
                .Concat(new FilteredElementCollector(d).OfCategory(BuiltInCategory.OST_Columns).WhereElementIsNotElementType().Select(e => e.Id))
                .Concat(new FilteredElementCollector(d).OfCategory(BuiltInCategory.OST_StructuralFraming).WhereElementIsNotElementType().Select(e => e.Id))
                .ToList();

        /// <summary>
        /// Extrae el resumen de retornos y la lista de elementos sin capas de la salida del comando.
        /// Soporta ambas versiones: retornos en un bloque separado y en la misma línea.
        /// </summary>
        private static (string retornos, List<string> sinCapas) ResumirSalida(string salida)
        {
            // Carriage returns are removed before splitting on line feeds, so CRLF and LF output
            // parse the same.
            var lineas = salida.Replace(Resources.Messages.RetornoCarro(), Resources.Messages.Vacio()).Split('\n');
            var retornos = new List<string>();
            var sinCapas = new List<string>();
            // Tracks whether the parser is inside a block opened by the block header; an inline
            // header or a total line closes it.
            bool enRetornos = false;
            foreach (var linea in lineas)
            {
                // The tests are ordered, and a line matching several prefixes is handled only by
                // the first one that accepts it.
                if (linea.StartsWith(Resources.Messages.RetornosPunto())) { enRetornos = true; continue; }
                if (linea.StartsWith(Resources.Messages.RetornoColon()))
                {
                    // The text after the first colon is kept; with no colon, IndexOf gives -1 and
                    // the whole line is kept.
                    retornos.Add(linea.Substring(linea.IndexOf(':') + 1).Trim());
                    enRetornos = false;
                    continue;
                }
                if (linea.StartsWith(Resources.Messages.RetornoPunto()) || linea.StartsWith(Resources.Messages.Retornos()))
                {
                    // Long lines are capped; a 450-character line keeps its first 300 characters
                    // plus the trim marker.
                    sinCapas.Add(linea.Length > 300 ? linea.Substring(0, 300) + Resources.Messages.RecortadoInforme() : linea);
                    continue;
                }
                // A total line ends the block and is itself dropped.
                if (linea.StartsWith(Resources.Messages.TotalPunto()) || linea.StartsWith(Resources.Messages.Total())) { enRetornos = false; continue; }
                // Blank lines inside the block are ignored.
                if (enRetornos && linea.Trim().Length > 0)
                {
                    // Marked lines lose their first two characters and become names; other lines,
                    // except those with the layer prefix, become summary entries.
                    if (linea.StartsWith(Resources.Messages.Guion())) sinCapas.Add(linea.Substring(2));
                    else if (!linea.StartsWith(Resources.Messages.TRetornoCapa())) retornos.Add(linea.Trim());
                }
            }
            // No entries gives an empty string, which the caller reports as complete.
            return (string.Join(Resources.Messages.SeparadorLista(), retornos), sinCapas);
        }

        /// <summary>
        /// Un paso del flujo de acabados de una casa: clave, nombres, comando, valores y
        /// la selección de elementos sobre la que se ejecuta.
        /// </summary>
        private sealed record ProcessStep(string Clave, string Nombre, string Corto, string Comando, string Valores,
            System.Func<Autodesk.Revit.DB.Document, System.Collections.Generic.IList<Autodesk.Revit.DB.ElementId>> Seleccion);
    }
}
