/*
 * Turns a batch of views into one new sheet each, inside a single transaction group. Ejecutar
 * chooses the views: the current selection, or else every printable plan, elevation, section or
 * detail view that no viewport shows yet, after a confirmation. It then reads the title block,
 * prefix, start number, digit count, capitalisation, ordering and zoom choices from one form, and
 * creates each sheet in its own transaction. CabeceraCajetin gives the usable rectangle that each
 * placed view is centred in and fitted to. Numbers already taken are skipped, a failing view is
 * rolled back and reported, and the group is discarded when no sheet was made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using App.Icons;
using static Resources;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelteLor.Comun;

namespace MelteLor.Documentacion
{
    /// <summary>
    /// Crea una lámina por cada vista (orden de aparición). Título, plantilla y numeración
    /// en serie se configuran en un solo cuadro; la escala puede ajustarse por vista para que quepa.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class PlanosLoteCommand : ComandoSeguro
    {
        private const string Titulo = "Láminas en lote";

        // Escalas recomendadas para ajustar el zoom de las láminas
        private static readonly int[] Escalas = { 20, 25, 50, 75, 100, 125, 150, 200, 250, 500 };

        protected override Result Ejecutar(ExternalCommandData commandData, ref string message,
            ElementSet elements)
        {
            // Ends with Cancelled, before the document is touched, when the gate rejects this
            // command.
            if (!LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true)) return Result.Cancelled;

            Autodesk.Revit.UI.UIDocument uidoc = commandData.Application.ActiveUIDocument;
            // Fails with a message when there is no active document or when the active document is
            // a family.
            if (uidoc == null || uidoc.Document.IsFamilyDocument) { message = Resources.Messages.ZU(); return Result.Failed; }
            Document doc = uidoc.Document;

            // ---- Vistas: SELECCIÓN previa o las que aún no están en ninguna lámina
            List<View> vistas = uidoc.Selection.GetElementIds()
                .Select(doc.GetElement).OfType<View>()
                .Where(v => !v.IsTemplate && !(v is ViewSheet)
                            && v.ViewType != ViewType.Undefined && v.ViewType != ViewType.ProjectBrowser
                            && v.ViewType != ViewType.SystemBrowser && v.ViewType != ViewType.Internal)
                .ToList();
            // When the selection holds no usable view, the batch falls back to every printable
            // view of the listed types that no viewport shows yet, sorted by name.
            if (vistas.Count == 0)
            {
                // Ids of every view already shown through a viewport on any sheet.
                var enLamina = new HashSet<ElementId>(
                    new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>().Select(v => v.ViewId));
                vistas = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                    .Where(v => !v.IsTemplate && v.CanBePrinted && !enLamina.Contains(v.Id) &&
                                (v.ViewType == ViewType.FloorPlan || v.ViewType == ViewType.CeilingPlan
                                 || v.ViewType == ViewType.Elevation || v.ViewType == ViewType.EngineeringPlan
                                 || v.ViewType == ViewType.AreaPlan || v.ViewType == ViewType.Section
                                 || v.ViewType == ViewType.Detail))
                    .OrderBy(v => v.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
                // Nothing is left to place, so the command informs the user and cancels without
                // opening the form.
                if (vistas.Count == 0)
                {
                    TaskDialog.Show(Resources.Messages.biy(), Resources.Messages.biZ());
                    return Result.Cancelled;
                }
                // Confirmación explícita: la lista de vistas va en contenido expandible.
                var aviso = new TaskDialog(Resources.Messages.biy())
                {
                    MainInstruction = Resources.Messages.biz(),
                    MainContent = string.Format(Resources.Messages.bJA(), vistas.Count),
                    ExpandedContent = string.Join(Resources.Messages.bV(), vistas.Select(v => Resources.Messages.BHy() + v.Name)),
                };
                // Only the first command link goes on; the second link or closing the dialog
                // cancels.
                aviso.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, string.Format(Messages.bJa(), vistas.Count));
                aviso.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, Messages.bJB(), Messages.bJb());
                if (aviso.Show() != TaskDialogResult.CommandLink1) return Result.Cancelled;
            }

            // Whether any title block type exists decides if the form offers a picker or only a
            // note, and whether sheets are later created with a title block at all.
            bool haySymbols = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks)
                              .WhereElementIsElementType().Any();

            Formulario dlg = new Formulario(Messages.biy(), string.Format(Messages.bJC(), vistas.Count, vistas.Count));
            // Todo el lote (cajetín, título, correlativo) se decide en un único cuadro.
            dlg.BotonAceptar = Messages.bdo();
            // The picker lists only family types whose category id equals OST_TitleBlocks.
            if (haySymbols)
                dlg.Tipo<FamilySymbol>(Messages.baQ(), Messages.baq(), doc,
                    s => s.Category != null && s.Category.Id.Value == (long)BuiltInCategory.OST_TitleBlocks,
                    Messages.aQS());
            else
                dlg.Nota(Messages.bJc());
            // Each field is registered under a key, and the Leer calls below must pass that same
            // key to read the value back.
            dlg.Cadena(Messages.BjT(), Messages.Bjt(), Messages.BZo(), true);
            dlg.Numero(Messages.HA(), Messages.bJD(), 1, Messages.bu());
            dlg.Numero(Messages.Bsb(), Messages.bJd(), 2, Messages.bu());
            dlg.Opcion(Messages.iI(), Messages.bJE(), new[] { Messages.bJe(), Messages.bJF() }, 1, true);
            dlg.SiNo(Messages.BSZ(), Messages.bJf(), true);
            dlg.Opcion(Messages.aTc(), Messages.bJG(), new[] { Messages.bJg(), Messages.bJH() }, 0, true);
            // Closing or cancelling the form ends the command with the document unchanged.
            if (!dlg.Mostrar(commandData.Application)) return Result.Cancelled;

            FamilySymbol titleBlock = haySymbols ? dlg.LeerTipo<FamilySymbol>(Messages.baQ()) : null;
            string prefijo = dlg.LeerCadena(Messages.BjT());
            // The start number is rounded to an integer, so 2.6 becomes 3.
            int num = (int)Math.Round(dlg.LeerNumero(Messages.HA()));
            // The digit count is rounded and clamped to 1..5, so 7 becomes 5 and 0 becomes 1; it
            // sets the width of the zero padding.
            int cifras = ValueHelpers.Clamp((int)Math.Round(dlg.LeerNumero(Messages.Bsb())), 1, 5);
            // Option index 1 means upper-case names, and zoom is on when its option index is 0.
            bool mayus = dlg.LeerOpcion(Messages.iI()) == 1;
            bool zoom = dlg.LeerOpcion(Messages.aTc()) == 0;
            // When ticked, the views are re-sorted by name ignoring case; otherwise the list keeps
            // the order it was built in.
            if (dlg.LeerSiNo(Messages.BSZ()))
                vistas = vistas.OrderBy(v => v.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

            // ---- Numeración previa EXCLUSIVA: números ya en uso no se aceptan
            var usados = new HashSet<string>(
                new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                    .Select(s => s.SheetNumber), StringComparer.CurrentCultureIgnoreCase);
            // Snapshot of views already on a sheet, taken before the loop. The sheet-number set
            // above ignores case, so "a101" counts as taken when "A101" exists.
            var yaEnLamina = new HashSet<ElementId>(
                new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>().Select(v => v.ViewId));

            var detalle = new List<string>();
            var creadas = new List<ViewSheet>();
            // The group holds the title block activation and every per-sheet transaction, so they
            // are merged into one undo step or discarded together.
            using (var grupo = new TransactionGroup(doc, Messages.bJh()))
            {
                grupo.Start();
                // El cajetín se activa en su propia transacción.
                if (titleBlock != null && !titleBlock.IsActive)
                {
                    // An inactive family symbol is activated once, before the loop, so every sheet
                    // can use it.
                    using (Transaction tAct = new Transaction(doc, Messages.bJI()))
                    {
                        tAct.Start(); titleBlock.Activate(); tAct.Commit();
                    }
                }

                foreach (View v in vistas)
                {
                    bool esPlanificacion = v is ViewSchedule;
                    // Views already on a sheet are skipped with a note, but schedules and legends
                    // are exempt from this check.
                    if (!esPlanificacion && v.ViewType != ViewType.Legend && yaEnLamina.Contains(v.Id))
                    {
                        detalle.Add(Messages.aAc() + v.Name + Messages.bJi());
                        continue;
                    }

                    // Siguiente número disponible con el prefijo indicado
                    string numero;
                    // Builds the prefix plus a zero-padded number and advances num until the
                    // result is unused. For example, prefix A, num 1 and cifras 2 give A01, or A02
                    // if A01 exists. Because num has already advanced, a number whose sheet later
                    // fails is not retried.
                    do { numero = prefijo + num.ToString(new string('0', cifras), System.Globalization.CultureInfo.InvariantCulture); num++; }
                    while (usados.Contains(numero));

                    using (Transaction t = new Transaction(doc,
                        Messages.bJJ() + numero))
                    {
                        t.Start();
                        // Los avisos de Revit se suprimen mientras se crea la lámina.
                        FailureHandlingOptions opciones = t.GetFailureHandlingOptions();
                        opciones.SetFailuresPreprocessor(new SinAvisos());
                        t.SetFailureHandlingOptions(opciones);
                        try
                        {
                            // With no title block type, the sheet is created from InvalidElementId
                            // and CabeceraCajetin falls back to its default size.
                            ViewSheet sheet = ViewSheet.Create(doc, titleBlock?.Id ?? ElementId.InvalidElementId);
                            sheet.SheetNumber = numero;
                            // If setting the name throws, the name is rebuilt from the view name
                            // and the sheet number wrapped in two resource strings.
                            try
                            {
                                // Título de lámina del proyecto, MAYÚSCULAS por defecto.
                                sheet.Name = mayus ? v.Name.ToUpper(System.Globalization.CultureInfo.CurrentCulture) : v.Name;
                            }
                            catch { sheet.Name = v.Name + Resources.Messages.IJ() + numero + Resources.Messages.Sc(); }
                            // Regenerates so the new title block instance has a bounding box
                            // before it is measured.
                            doc.Regenerate();

                            double x0, y0, x1, y1;
                            (x0, y0, x1, y1) = CabeceraCajetin(doc, sheet);
                            // Centre of the usable rectangle; schedules and viewports are both
                            // aligned on it.
                            XYZ centro = new XYZ((x0 + x1) / 2, (y0 + y1) / 2, 0);
                            string informeZoom = Messages.bu();

                            if (esPlanificacion)
                            {
                                // The schedule is first dropped at the top-left corner of the
                                // usable area. After regeneration it is moved by the offset
                                // between its box centre and the area centre, and it stays at the
                                // corner if no box is returned.
                                ScheduleSheetInstance colocada = ScheduleSheetInstance.Create(
                                    doc, sheet.Id, v.Id, new XYZ(x0, y1, 0));
                                doc.Regenerate();
                                BoundingBoxXYZ bbi = colocada.get_BoundingBox(sheet);
                                if (bbi != null)
                                    ElementTransformUtils.MoveElement(doc, colocada.Id, centro - (bbi.Min + bbi.Max) / 2);
                            }
                            else
                            {
                                // A view the API refuses for this sheet raises an exception, which
                                // the catch below turns into a rolled-back sheet and a report
                                // line.
                                if (!Viewport.CanAddViewToSheet(doc, sheet.Id, v.Id))
                                    throw new InvalidOperationException(
                                        Resources.Messages.bJj());
                                Viewport vp = Viewport.Create(doc, sheet.Id, v.Id, centro);
                                doc.Regenerate();
                                // Re-centres after regeneration, then measures the outline whose
                                // width and height drive both the fit search and the warning.
                                vp.SetBoxCenter(centro);
                                Outline o = vp.GetBoxOutline();
                                double w = o.MaximumPoint.X - o.MinimumPoint.X;
                                double h = o.MaximumPoint.Y - o.MinimumPoint.Y;

                                // Zoom: elige la menor escala recomendada con la que la vista cabe en el
                                // hueco (95 %); si ninguna cabe, conserva la escala actual.
                                if (zoom && v.ViewType != ViewType.Legend
                                    && !(v is View3D && ((View3D)v).IsPerspective) && w > 0 && h > 0)
                                {
                                    // Reached only for non-legend, non-perspective views with a
                                    // non-empty outline while zoom is on.
                                    int actual = v.Scale;
                                    // Keeps the smallest scale at which both sides fit within 95%
                                    // of the area. For example, w=1.0 at scale 100 in a 2.0-wide
                                    // area: 1:50 gives 2.0, which is over 1.9, but 1:75 gives
                                    // 1.33, so 75 is chosen. If nothing fits, the current scale is
                                    // kept; a view can also be enlarged, e.g. 1:100 to 1:50.
                                    int nueva = Escalas.Where(e => w * actual / e <= (x1 - x0) * 0.95
                                                                   && h * actual / e <= (y1 - y0) * 0.95)
                                                       .DefaultIfEmpty(actual).Min();
                                    if (nueva != actual)
                                    {
                                        try
                                        {
                                            // The scale belongs to the view itself, not only this
                                            // sheet; the outline is re-measured so the warning
                                            // below uses the new size.
                                            v.Scale = nueva;
                                            doc.Regenerate();
                                            vp.SetBoxCenter(centro);
                                            o = vp.GetBoxOutline();
                                            w = o.MaximumPoint.X - o.MinimumPoint.X;
                                            h = o.MaximumPoint.Y - o.MinimumPoint.Y;
                                            informeZoom = string.Format(Messages.bJK(), actual, nueva);
                                        }
                                        catch (Exception)
                                        {
                                            // If the scale cannot be set, the report notes the
                                            // unchanged scale and the old outline stays for the
                                            // fit check.
                                            informeZoom = string.Format(Messages.bJk(), actual);
                                        }
                                    }
                                }
                                // avisa si aún no cabe (vista demasiado grande)
                                if (w > x1 - x0 || h > y1 - y0)
                                    informeZoom += string.Format(Resources.Messages.bJL(), v.Scale);
                            }
                            // Only after commit is the number marked as used and the sheet
                            // counted.
                            t.Commit();
                            usados.Add(numero);
                            creadas.Add(sheet);
                            detalle.Add(numero + Messages.nx() + sheet.Name + informeZoom);
                        }
                        // Una vista que falle no debe abortar el lote: esa lámina queda sin crear y se anota.
                        catch (Exception ex)
                        {
                            // Rolling back discards the half-built sheet, and the loop continues
                            // with the next view.
                            t.RollBack();
                            detalle.Add(Messages.aAc() + v.Name + Resources.Messages.bJl() + ex.Message + Resources.Messages.Sc());
                        }
                    }
                }
                // Nada se conserva salvo que se haya creado al menos una lámina.
                if (creadas.Count == 0) grupo.RollBack(); else grupo.Assimilate();
            }
            // Switches to the first created sheet once the group is closed.
            if (creadas.Count > 0) uidoc.ActiveView = creadas[0];
            // The summary states the count plus the first and last sheet numbers, followed by one
            // detail line per view.
            Informe.Mostrar(Messages.biy(),
                creadas.Count == 0 ? Messages.bJm()
                : string.Format(Messages.bJM(), creadas.Count, creadas[0].SheetNumber,
                    creadas[creadas.Count - 1].SheetNumber),
                detalle);
            // Returns Cancelled, not Failed, when no sheet was created.
            return creadas.Count > 0 ? Result.Succeeded : Result.Cancelled;
        }

        // ============================================================
        // Geometría de cabecera
        // ============================================================
        /// <summary>Hueco útil de lámina: cajetín si lo hay, o una hoja A1 por defecto.</summary>
        private static (double x0, double y0, double x1, double y1) CabeceraCajetin(Document doc, ViewSheet sheet)
        {
            // Takes the first title block instance placed on this sheet.
            Element tb = new FilteredElementCollector(doc, sheet.Id).OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsNotElementType().FirstElement();
            BoundingBoxXYZ bb = tb == null ? null : tb.get_BoundingBox(sheet);
            double x0, y0, x1, y1;
            // A box 0.1 ft wide or less is treated as missing, and the default sheet size is used.
            if (bb != null && bb.Max.X - bb.Min.X > 0.1)
            {
                x0 = bb.Min.X; y0 = bb.Min.Y; x1 = bb.Max.X; y1 = bb.Max.Y;
            }
            else
            {
                // Sin cajetín: hoja A1 apaisada, en pies.
                x0 = 0; y0 = 0; x1 = 2.76; y1 = 1.95;
            }
            double w = x1 - x0, hh = y1 - y0;
            // The margin is 4% of the shorter side.
            double m = Math.Min(w, hh) * 0.04;
            bool apaisada = w >= hh;
            // Landscape sheets lose 16% of the width on the right, and portrait sheets lose 12% of
            // the height at the bottom. With the default 2.76 x 1.95, m is 0.078 and the result is
            // (0.078, 0.078, 2.2404, 1.872).
            return (x0 + m, y0 + m + (apaisada ? 0 : hh * 0.12), x1 - m - (apaisada ? w * 0.16 : 0), y1 - m);
        }

    }
}
