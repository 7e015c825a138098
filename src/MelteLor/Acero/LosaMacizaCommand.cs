/*
 * Reinforces the selected solid floor slabs, or the ids given by ModoPrueba in test mode. Slabs
 * whose type name contains "compuesta" are set apart, and the user chooses how to treat them. A
 * form then collects bar types, spacings and direction, with a live 3D preview of the first
 * remaining slab. One transaction places reinforcement on each slab through MallaArea. Per-slab
 * problems are collected into sinAcero and motivos instead of stopping the loop, and conAcero
 * decides the final report and Result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;
using App.Icons;
using FloorRebar;
using Geometry;
using MelteLor.Comun;

namespace MelteLor.Acero
{
    [Transaction(TransactionMode.Manual)]
    public class LosaMacizaCommand : ComandoSeguro
    {
        private const string Titulo = "Acero en losa maciza";

        /// <summary>
        /// Forwards to the public overload, which needs only a UIApplication.
        /// </summary>
        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            return Ejecutar(commandData.Application, ref message);
        }

        public Result Ejecutar(UIApplication app, ref string message)
        {
            // Returns Cancelled if the licence check fails, if there is no valid project, if
            // nothing is selected or if the user declines. Returns Failed when no slab received
            // reinforcement for other reasons.
            if (!LicenseGate.IsCommandAllowed(app, GetType(), true)) return Result.Cancelled;
            var uiDoc = app.ActiveUIDocument;
            // The document comes through ModoPrueba rather than uiDoc, so uiDoc may be null while
            // doc is valid; the selection below then yields an empty list.
            var doc = ModoPrueba.Documento(app);
            if (doc == null || doc.IsFamilyDocument)
            {
                Aviso.Mostrar(Titulo, "No hay un proyecto activo válido. Abra un proyecto BIM y vuelva a ejecutar el comando.");
                return Result.Cancelled;
            }

            // OfType<Floor> drops every element that is not a Floor, including the nulls
            // GetElement returns for missing ids.
            var losas = (ModoPrueba.Activo
                ? (ModoPrueba.Seleccion ?? new List<ElementId>()).Select(doc.GetElement).ToList()
                : (uiDoc == null
                    ? new List<Element>()
                    : Seleccion.Elementos(uiDoc, "Seleccione las losas a reforzar", new[]
                    {
                        BuiltInCategory.OST_Floors,
                        BuiltInCategory.OST_StructuralFoundation
                    })))
                .OfType<Floor>().ToList();

            if (losas.Count == 0)
            {
                Aviso.Mostrar(Titulo, "Seleccione una o varias losas (piso o fundación) a las que se les colocará acero.");
                return Result.Cancelled;
            }

            // Aparte: las que son tapa de una viga compuesta.
            var compuestas = losas.Where(l => (doc.GetElement(l.GetTypeId())?.Name ?? "?").IndexOf("compuesta", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            // Outside test mode the user chooses by dialog. In test mode composite slabs are set
            // aside silently, and the else branch cancels only when every selected slab is
            // composite.
            if (compuestas.Count > 0 && !ModoPrueba.Activo)
            {
                Avance.Cerrar(); // ventana de avance: no tapar el aviso
                bool todas = compuestas.Count == losas.Count;
                // Shows at most three distinct type names, each in quotes.
                string nombres = string.Join(", ", compuestas
                    .Select(l => doc.GetElement(l.GetTypeId())?.Name ?? "?").Distinct().Take(3)
                    .Select(n => "\"" + n + "\""));
                var dlg = new TaskDialog("Acero en losa maciza")
                {
                    MainInstruction = todas
                        ? (losas.Count == 1 ? "Esta losa es tapa de una viga compuesta" : "Todas son tapas de una viga compuesta")
                        : $"{compuestas.Count} de {losas.Count} losas son tapas de una viga compuesta",
                    MainContent = "Se detectó el nombre típico: " + nombres + ".\n\n" +
                        "Su acero se halla con la captura del perfil compuesto y se ubica en los tramos de la viga " +
                        "(y solo en ellos, ignorando los huecos).",
                    AllowCancellation = true
                };
                dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink1,
                    todas ? "Usar el método de la viga compuesta" : "Usar el método de la viga compuesta para estas",
                    "Halla las barras en la sección del perfil compuesto completo.");
                dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink2,
                    todas ? "Seguir por el método estándar" : "Omitir estas losas");
                var r = dlg.Show();
                // Link 1 empties compuestas, so every selected slab continues into losasMacizas
                // and the loop below. Link 2 keeps them aside when some slabs are not composite.
                // Closing the dialog, or choosing link 2 when all slabs are composite, cancels.
                // Example: 3 slabs, 1 composite, link 2 reinforces 2 slabs and adds one report
                // line for the composite slab.
                if (r == TaskDialogResult.CommandLink1)
                    compuestas.Clear();
                else if (todas || r != TaskDialogResult.CommandLink2)
                    return Result.Cancelled;
            }
            else if (losas.Count == compuestas.Count)
            {
                Aviso.Mostrar(Titulo, "La(s) losa(s) seleccionada(s) es/son tapa(s) de una viga compuesta.\n\n" +
                    "Para esas use el comando «Acero en viga compuesta»: halla las barras con el método de la viga y " +
                    "las ubica en los tramos de la viga (y solo en ellos).");
                return Result.Cancelled;
            }

            // The count excludes the composite slabs still set aside.
            var f = new Formulario("Acero en losa maciza", $"{losas.Count - compuestas.Count} losa(s) maciza(s) seleccionada(s).");
            f.BotonAceptar = "Colocar";
            f.Seccion("Sentido");
            // Each label is also the key for reading the field later. The same strings appear in
            // the preview callback and after Mostrar, so a renamed label must be changed in all
            // three places.
            f.Barra("Bastón / superior en el sentido de la luz corta", "DRAREVIK-Acero-Bastones", doc, 0.95);
            f.Numero("Concentradores / superior en el sentido de la luz larga", "Separación entre barras superiores, en cm.", 20, "cm");
            f.Numero("Principales / inferior (abajo) en el sentido de la luz corta", "Separación entre barras, en cm.", 20, "cm");
            f.Seccion("Doble armado (opcional)");
            f.SiNo("Colocar barra inferior (abajo)", "Indique si colocará barra de acero en la cara inferior o no.", false);
            f.Barra("Inferior (abajo) en el sentido de la luz corta", "DRAREVIK-Acero-Bastones", doc, 0.95);
            f.Numero("Inferior (abajo) en el sentido de la luz larga", "Separación entre barras inferiores, en cm.", 25, "cm");
            f.Numero("Superior en el sentido de la luz larga", "Separación entre barras, en cm.", 25, "cm");
            // Index 0 takes the short span from the slab contour, 1 forces X and 2 forces Y. Both
            // the preview and the loop read it with the same switch.
            f.Opcion("Sentido", "El acero se halla a partir de la propia losa: la diagonal se lee del contorno. Si no la conoce, ajústelo con la vista previa en planta: la flecha marca el sentido de la luz corta.", new[]
            {
                "La diagonal de la losa (o la más próxima)",
                "Forzar a 0°: sentido X del proyecto",
                "Forzar a 90°: sentido Y del proyecto"
            }, 0, true);
            // At least one slab remains here, because every path where all slabs are composite and
            // compuestas was not cleared has already returned. Indexing [0] therefore finds an
            // element.
            var losasMacizas = losas.Except(compuestas).ToList();
            var vista = new FloorRebarSceneBuilder(doc, losasMacizas[0]);
            // Called with the current form values each time the preview is rebuilt. It returns the
            // scene for the first slab and a note to show.
            f.Vista3D(F =>
            {
                var barC = F.LeerElemento<RebarBarType>("Bastón / superior en el sentido de la luz corta");
                // With the checkbox off barCb is null, and both bottom-bar layers carry a null bar
                // type.
                var barCb = F.LeerSiNo("Colocar barra inferior (abajo)") ? F.LeerElemento<RebarBarType>("Inferior (abajo) en el sentido de la luz corta") : null;
                // Layer order: the two top layers with the main bar, then the two bottom ones.
                // This order must match the Capas built after the form closes.
                var capas = new MallaArea.Capas(new MallaArea.Capa(barC, F.LeerCmEnPies("Concentradores / superior en el sentido de la luz larga")), new MallaArea.Capa(barC, F.LeerCmEnPies("Principales / inferior (abajo) en el sentido de la luz corta")), new MallaArea.Capa(barCb, F.LeerCmEnPies("Inferior (abajo) en el sentido de la luz larga")), new MallaArea.Capa(barCb, F.LeerCmEnPies("Superior en el sentido de la luz larga")));
                // A preview slab without a contour falls back to the X direction.
                XYZ probe = F.LeerOpcion("Sentido") switch { 1 => XYZ.BasisX, 2 => XYZ.BasisY, _ => vista.Contorno != null ? MallaArea.LuzCorta(vista.Contorno) : XYZ.BasisX };
                string nota = (losasMacizas.Count > 1
                    ? $"Vista previa: {losasMacizas.Count} losas seleccionadas, una muestra de la primera."
                    : "Vista previa de la losa seleccionada.")
                    + " Si la dirección o el espaciado no coinciden, ajústelos; si es acertada la colocación será correcta.";
                return (vista.BuildFloorScene(probe, capas), nota);
            }, "Vista previa del acero", null, null);
            if (!f.Mostrar(app)) return Result.Cancelled;

            var bar = f.LeerElemento<RebarBarType>("Bastón / superior en el sentido de la luz corta");
            var barCb = f.LeerSiNo("Colocar barra inferior (abajo)") ? f.LeerElemento<RebarBarType>("Inferior (abajo) en el sentido de la luz corta") : null;
            // Only the main bar type is required; barCb may stay null.
            if (bar == null) { Aviso.Mostrar(Titulo, "Seleccione el tipo de barra para los bastones."); return Result.Cancelled; }
            var capasSel = new MallaArea.Capas(new MallaArea.Capa(bar, f.LeerCmEnPies("Concentradores / superior en el sentido de la luz larga")), new MallaArea.Capa(bar, f.LeerCmEnPies("Principales / inferior (abajo) en el sentido de la luz corta")), new MallaArea.Capa(barCb, f.LeerCmEnPies("Inferior (abajo) en el sentido de la luz larga")), new MallaArea.Capa(barCb, f.LeerCmEnPies("Superior en el sentido de la luz larga")));
            int orientacion = f.LeerOpcion("Sentido");
            var sinAcero = new List<string>();
            int conAcero = 0;
            var motivos = new List<string>();

            // One transaction covers every slab, and SinAvisos is installed as failures
            // preprocessor before Start. Exceptions are caught per slab, so Commit keeps whatever
            // the other slabs received.
            using (var trans = new Transaction(doc, "DRAREVIK Estructuras: acero de losa maciza"))
            {
                var fho = trans.GetFailureHandlingOptions();
                fho.SetFailuresPreprocessor(new SinAvisos());
                trans.SetFailureHandlingOptions(fho);
                trans.Start();

                foreach (var losa in losasMacizas)
                {
                    try
                    {
                        // The reason text "no admite acero." is compared literally when the final
                        // outcome is chosen.
                        if (!RebarHostData.IsValidHost(losa))
                        {
                            sinAcero.Add(string.Format("Losa {0}: no admite acero.", losa.Id));
                            motivos.Add("no admite acero.");
                            continue; // error aislado: se registra aparte y sigue
                        }
                        var contorno = MallaArea.ContornoLosa(doc, losa);
                        // Fewer than three curves cannot enclose an area.
                        if (contorno == null || contorno.Count < 3)
                        {
                            sinAcero.Add(string.Format("Losa {0}: sin contorno aprovechable.", losa.Id));
                            motivos.Add("sin contorno aprovechable.");
                            continue;
                        }

                        // u is the short-span direction used for the area reinforcement and for
                        // the span checks below.
                        var u = orientacion switch { 1 => XYZ.BasisX, 2 => XYZ.BasisY, _ => MallaArea.LuzCorta(contorno) };
                        var area = MallaArea.Crear(doc, losa, contorno, u, capasSel, "Losa maciza");
                        // The slab is counted as soon as the area exists, so the warnings that
                        // follow do not lower conAcero.
                        conAcero++;
                        // A non-null string from AvisoCortas is added to the report as a warning
                        // about short bars.
                        if (MallaArea.AvisoCortas($"Losa {losa.Id}", MallaArea.Cortas(doc, area, 0.984251968503937)) is string aviso)
                            sinAcero.Add(aviso);
                        // Rotates u by 90° in plan, (x, y) to (-y, x), giving the long-span axis.
                        // Example: u = (1,0,0) gives (0,1,0).
                        var vNorma = new XYZ(-u.Y, u.X, 0);
                        // All curve endpoints, projected on each axis to measure the slab's
                        // extent.
                        var uVerts = contorno.SelectMany(c => new[] { c.GetEndPoint(0), c.GetEndPoint(1) }).ToList();
                        foreach (var (nombre, eje) in new[] { ("L corta", u), ("L larga", vNorma) })
                        {
                            // The extent is the largest projection minus the smallest. Example:
                            // projections from 0 to 32.8 ft give 32.8 ft, about 10.00 m, which
                            // produces an over-limit line.
                            string huecoDir = LengthFormatter.FormatOverLimit(string.Format("Losa {0}: hueco en sentido {1}.", losa.Id, nombre),
                                uVerts.Max(v => v.DotProduct(eje)) - uVerts.Min(v => v.DotProduct(eje)));
                            if (huecoDir != null) sinAcero.Add(huecoDir);
                        }
                    }
                    catch (Exception ex) { sinAcero.Add(string.Format("Losa {0}: {1}", losa.Id, ex.Message)); motivos.Add(RegistroUso.MotivoDe(ex)); }
                }

                trans.Commit();
            }

            if (conAcero == 0)
            {
                // True only when there is at least one reason and every reason is the invalid-host
                // one. The report then points to another command, and the result is Cancelled
                // instead of Failed.
                bool todasApoyo = motivos.Count > 0 && motivos.All(m => m == "no admite acero.");
                // Records the most frequent reason, or "sin motivo" when motivos is empty. On a
                // tie, the first group encountered wins.
                UsageTracker.SetReason("Sin acero: " + (motivos.GroupBy(m => m).OrderByDescending(g => g.Count()).FirstOrDefault()?.Key ?? "sin motivo"));
                Informe.Mostrar(Titulo, "No se colocó acero en ninguna losa." + (todasApoyo ? "\n\nUse el comando «Acero en losa con apoyo»."
                        : "\n\nRevise el detalle de cada losa."),
                    compuestas.Count > 0
                        ? sinAcero.Append(string.Format("No se colocó: {0} son tapas de viga compuesta (comando específico).", compuestas.Count))
                        : sinAcero);
                return todasApoyo ? Result.Cancelled : Result.Failed;
            }
            if (compuestas.Count > 0) sinAcero.Add(string.Format("No se colocó: {0} son tapas de viga compuesta (comando específico).", compuestas.Count));
            // The summary shows the spacings as entered in the form, in cm, not the values
            // converted to feet.
            sinAcero.Add(string.Format("Bastones: {0}; principal superior: {1}; principal inferior: {2}.",
                bar.Name, f.LeerNumero("Concentradores / superior en el sentido de la luz larga"), f.LeerNumero("Principales / inferior (abajo) en el sentido de la luz corta"))
                + (barCb != null ? $"; inferior: {barCb.Name}, {f.LeerNumero("Inferior (abajo) en el sentido de la luz larga")}/{f.LeerNumero("Superior en el sentido de la luz larga")} cm." : "; sin barra inferior"));
            sinAcero.Add("Verifique en planta el sentido de la luz corta y su diagonal.");
            Informe.Mostrar(Titulo, string.Format("Se colocó acero en {0} losa(s).", conAcero), sinAcero);
            return conAcero > 0 ? Result.Succeeded : Result.Failed;
        }
    }
}
