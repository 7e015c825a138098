/*
 * Builds plumbing sheets inside one transaction group. After some checks and a settings form, it
 * can run CajasRegistroCommand, then prunes isometric views and iso-only sheets left by earlier
 * runs. It runs LaminasISCommand and finds the sheets it made by comparing sheet ids before and
 * after. The text output of the called commands is split into lines and sorted into report and
 * error lists. ProcesarHoja then works each new sheet, titling its plan viewports and, if asked,
 * fitting one section-boxed isometric per plan under the plans or onto an extra sheet.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Geometry;
using MelteLor.Comun;
using MelteLor.Instalaciones;
using Messages = Resources.Messages;

namespace MelteLor.Documentacion
{
    /// <summary>
    /// "Planos sanitarios": lanza el laminado de la instalación sanitaria y, en
    /// cada lámina nueva, añade por cada planta una vista isométrica de las
    /// tuberías recortada a ese nivel. Si las isométricas no caben debajo de
    /// las plantas, se colocan en una lámina adicional.
    /// </summary>
    [TransactionAttribute(TransactionMode.Manual)]
    public partial class PlanosSanitariosCommand : ComandoSeguro
    {
        private const string Titulo = "Planos sanitarios";
        private const string PrefijoPlanta = "PB IS ";
        private const string Prefijo3D = "PB IS 3D ";
        private const string FiltroNegro = "MelteLor IS - tuberías en negro";
        /// <summary>
        /// Mm is feet per millimetre (one foot is 304.8 mm), so 12 * Mm is a 12 mm gap expressed in
        /// the internal foot units.
        /// </summary>
        private const double Mm = 1.0 / 304.8; // las longitudes en pies
        /// <summary>
        /// Multiplying by F turns metres into feet, so 0.5 * F is half a metre and 3.2 * F is 3.2
        /// metres in the level arithmetic of ProcesarHoja.
        /// </summary>
        private const double F = 3.280839895013123; // metros a pies

        /// <summary>
        /// Returns Cancelled when the licence gate refuses, when the model has no pipes or title
        /// block types, when the form is dismissed, or when no new sheets appear. Returns Failed
        /// for a missing or family document, and Succeeded otherwise.
        /// </summary>
        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiapp = commandData.Application;
            if (!LicenseGate.IsCommandAllowed(uiapp, GetType(), true))
            {
                return Result.Cancelled;
            }
            Document doc = ModoPrueba.Documento(uiapp);
            if (doc == null || doc.IsFamilyDocument)
            {
                message = Messages.ZU();
                return Result.Failed;
            }
            // The pipe count both stops the command on an empty model and is shown in the form
            // text.
            int maxTuberias = new FilteredElementCollector(doc).OfClass(typeof(Pipe)).GetElementCount();
            if (maxTuberias == 0)
            {
                Aviso.Mostrar(Messages.bJN(), Messages.bJn());
                return Result.Cancelled;
            }
            // Only title block types are counted; without any, no sheet could be given a frame, so
            // the command stops before any change.
            if (new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsElementType().GetElementCount() == 0)
            {
                Aviso.Mostrar(Messages.bJN(), Messages.bJO());
                return Result.Cancelled;
            }

            Formulario ventana = new Formulario(Messages.bJN(), string.Format(Messages.bJo(), maxTuberias) + Messages.bJP());
            ventana.BotonAceptar = Messages.bdo();
            ventana.Opcion(Messages.aTc(), Messages.bJp(),
                new[] { Messages.Byz(), Messages.BZA(), Messages.BZa(), Messages.bGz() }, 0, true);
            ventana.SiNo(Messages.bJQ(), Messages.bJq(), true);
            ventana.SiNo(Messages.aKb(), Messages.bJR(), true);
            ventana.SiNo(Messages.BVY(), Messages.bJr(), true);
            ventana.Opcion(Messages.BNh(), Messages.BNI(),
                new[] { Messages.bJS(), Messages.bJs() }, 0, true);
            ventana.MostrarSi(Messages.BNh(), Messages.BVY(), new[] { 1 });
            ventana.SiNo(Messages.bIa(), Messages.bJT(), true);
            if (!ventana.Mostrar(uiapp))
            {
                return Result.Cancelled;
            }
            // Each setting is read back with the same key it was registered under in the form
            // above.
            int sistema = ventana.LeerOpcion(Messages.aTc());
            bool regenerar = ventana.LeerSiNo(Messages.bJQ());
            bool colocar = ventana.LeerSiNo(Messages.aKb());
            bool iso3d = ventana.LeerSiNo(Messages.BVY());
            bool ponerCajas = ventana.LeerSiNo(Messages.bIa());
            int vistasCaras = ventana.LeerOpcion(Messages.BNh());

            List<string> informe = new List<string>();
            List<string> errores = new List<string>();
            List<ViewSheet> hojas = new List<ViewSheet>();

            // The stopwatch covers the whole transaction group, and its seconds appear in the
            // final report.
            Stopwatch cronometro = Stopwatch.StartNew();
            // Every step below runs inside this group, so Assimilate at the end merges it into one
            // undo step and RollBack throws all of it away.
            using (TransactionGroup grupo = new TransactionGroup(doc, Messages.bJt()))
            {
                grupo.Start();
                if (ponerCajas)
                {
                    // LeerBloque returns the line after the Messages.bJU() marker in the command's
                    // output. A null result falls back to Messages.bu(), and the entry is only
                    // reported when the text is not empty.
                    string aut = LeerBloque(ModoPrueba.Correr(uiapp, typeof(CajasRegistroCommand).FullName, Messages.bu(), new List<ElementId>()), Messages.bJU()) ?? Messages.bu();
                    if (aut.Length > 0)
                    {
                        informe.Add(Messages.bJu() + aut);
                    }
                }

                // Las isométricas de pasadas anteriores y las láminas que solo
                // contienen isométricas se depuran antes de volver a laminar.
                using (Transaction trans = new Transaction(doc, Messages.bJV()))
                {
                    trans.Start();
                    // Previous isometrics are found by the same Messages.bjD() name prefix that
                    // ProcesarHoja gives to new ones, so each run replaces rather than adds to
                    // them.
                    HashSet<ElementId> isos = new HashSet<ElementId>(from View3D c in new FilteredElementCollector(doc).OfClass(typeof(View3D))
                                                                     where !c.IsTemplate && c.Name.StartsWith(Messages.bjD(), StringComparison.Ordinal)
                                                                     select c.Id);
                    // A sheet is pruned only if it has at least one viewport and every viewport
                    // shows one of those isometrics; sheets that mix plans and isometrics are
                    // kept.
                    List<ElementId> plantas = (from ViewSheet h in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet))
                                               where h.GetAllViewports().Count > 0 && h.GetAllViewports().All(delegate (ElementId id)
                                               { return doc.GetElement(id) is Viewport v && isos.Contains(v.ViewId); })
                                               select h.Id).ToList<ElementId>();
                    ViewPruner.PruneCopies(doc, plantas.Concat(isos), errores);
                    trans.Commit();
                }

                // Snapshot of sheet ids taken before the layout command, so that the sheets it
                // creates can be picked out afterwards.
                HashSet<ElementId> antesEco = new HashSet<ElementId>((from Element v in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet))
                                                                      select v.Id));
                // The chosen system index, the 3D flag and the faces option are formatted into the
                // argument string passed to LaminasISCommand.
                string sanitario = ModoPrueba.Correr(uiapp, typeof(LaminasISCommand).FullName, string.Format(Messages.bJv(), sistema, iso3d, vistasCaras), new List<ElementId>());
                // Only sheets absent from the snapshot count as new, sorted by sheet number with
                // ordinal comparison, so numeric order is not used: "10" sorts before "9".
                hojas = (from ViewSheet h in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet))
                         where !antesEco.Contains(h.Id)
                         select h).OrderBy(h => h.SheetNumber, StringComparer.Ordinal).ToList<ViewSheet>();
                foreach (string linea in sanitario.Replace(Messages.PG(), Messages.bu()).Split(new char[]
                {
                    '\n'
                }))
                {
                    // Lines with the Messages.IN() prefix lose their first two characters. They go
                    // to errores if they contain Messages.ByV() or Messages.bJW(), and to informe
                    // otherwise.
                    if (linea.StartsWith(Messages.IN(), StringComparison.Ordinal))
                    {
                        (linea.IndexOf(Messages.ByV(), StringComparison.Ordinal) >= 0 || linea.IndexOf(Messages.bJW(), StringComparison.Ordinal) >= 0 ? errores : informe).Add(linea.Substring(2));
                    }
                    else if (linea.StartsWith(Messages.bJw(), StringComparison.Ordinal) || linea.StartsWith(Messages.bdH(), StringComparison.Ordinal))
                    {
                        errores.Add(linea);
                    }
                }
                // No new sheets means nothing to decorate, so the group is rolled back; this also
                // undoes the pruning and the boxes step.
                if (hojas.Count == 0)
                {
                    grupo.RollBack();
                    Informe.Mostrar(Messages.bJN(), Messages.bJX(), errores.Count > 0 ? errores : informe);
                    return Result.Cancelled;
                }

                // With neither option set, the new sheets are left exactly as the layout command
                // made them.
                if (regenerar || colocar)
                {
                    Avance.Abrir(uiapp, Messages.bJN(), hojas.Count);
                    using (Transaction trans = new Transaction(doc, Messages.bJx()))
                    {
                        FailureHandlingOptions avFallo = trans.GetFailureHandlingOptions();
                        // The SinAvisos preprocessor is attached before Start so that it governs
                        // the failures raised when this transaction commits.
                        avFallo.SetFailuresPreprocessor(new SinAvisos());
                        trans.SetFailureHandlingOptions(avFallo);
                        trans.Start();
                        int hechos = 0;
                        foreach (ViewSheet hoja in hojas)
                        {
                            Avance.Paso(Messages.bJY() + hoja.SheetNumber + Messages.Hl());
                            // hechos sums the isometrics placed on all sheets and is reported as a
                            // count out of the number of sheets.
                            hechos += ProcesarHoja(doc, hoja, regenerar, colocar, errores);
                        }
                        // A commit that does not end Committed is only recorded as an error; the
                        // group is still assimilated below.
                        if (trans.Commit() != TransactionStatus.Committed)
                        {
                            errores.Add(Messages.bJy());
                        }
                        else if (regenerar)
                        {
                            informe.Add(string.Format(Messages.bJZ(), hechos, hojas.Count));
                        }
                        Avance.Cerrar();
                    }
                }
                grupo.Assimilate();
            }
            if (ModoPrueba.Activo)
            {
                // In test mode the report and errors are also written to the test log as one
                // joined string.
                ModoPrueba.Registrar(Messages.bJz() + string.Join(Messages.aTX(), informe.Concat(errores)));
            }
            Informe.Mostrar(Messages.bJN(), string.Format(Messages.bjA(), hojas.Count, cronometro.Elapsed.TotalSeconds, string.Join(Messages.gX(), from ViewSheet h in hojas
                                                                                                                                                  select h.SheetNumber)), informe.Concat(errores).Concat(new string[]
            {
                Messages.bja()
            }));
            if (!ModoPrueba.Activo)
            {
                try
                {
                    // hojas is not empty here, because an empty list returned earlier. Failure to
                    // switch the active view is ignored, since the sheets are already committed.
                    uiapp.ActiveUIDocument.ActiveView = hojas[0];
                }
                catch (Exception)
                {
                }
            }
            return Result.Succeeded;
        }

        /// <summary>
        /// Busca en la salida de otro comando la línea que empieza por la marca
        /// y devuelve la línea siguiente.
        /// </summary>
        /// <returns>
        /// La línea que sigue a la marca, recortada, o null si no la hay.
        /// </returns>
        private static string? LeerBloque(string e, string f)
        {
            // Lines are split on '\n' after the Messages.PG() replacement, the same way Ejecutar
            // splits the layout output.
            string[] source = e.Replace(Messages.PG(), Messages.bu()).Split(new char[]
            {
                '\n'
            });
            int num = Array.FindIndex<string>(source, l => l.StartsWith(f, StringComparison.Ordinal));
            // A marker found on the last line has no following line, so it is treated the same as
            // no marker.
            if (num < 0 || num + 1 >= source.Length)
            {
                return null;
            }
            return source[num + 1].Trim();
        }

        /// <summary>
        /// Para cada planta sanitaria colocada en la hoja crea una vista
        /// isométrica recortada a su nivel y la coloca debajo de las plantas; si
        /// no hay sitio, la coloca en rejilla en una lámina nueva que copia los
        /// datos de la original.
        /// </summary>
        /// <returns>El número de isométricas colocadas.</returns>
        private static int ProcesarHoja(Document doc, ViewSheet hoja, bool regenerar, bool colocar, List<string> errores)
        {
            // Only viewports whose view is a plan named with the Messages.ByN() prefix take part.
            // They are ordered left to right by box centre, and that order sets the column and
            // grid order of the isometrics.
            var viewports = (from Viewport v in new FilteredElementCollector(doc, hoja.Id).OfClass(typeof(Viewport))
                             select new
                             {
                                 vp = v,
                                 planta = doc.GetElement(v.ViewId) as ViewPlan
                             } into x
                             where x.planta != null && x.planta.Name.StartsWith(Messages.ByN(), StringComparison.Ordinal)
                             orderby x.vp.GetBoxCenter().X
                             select x).ToList();
            if (viewports.Count == 0)
            {
                return 0;
            }
            // The filter is looked up by its exact name; if it is absent, InvalidElementId turns
            // off both its removal from the plans and its exclusion from the isometrics.
            ElementId filtro = (from Element e in new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement))
                                where e.Name == Messages.bgl()
                                select e).FirstOrDefault<Element>()?.Id ?? ElementId.InvalidElementId;

            foreach (var X in viewports)
            {
                ViewPlan pl = X.planta;
                // When placing, the filter is removed from each plan, and a plan that refuses is
                // skipped silently.
                if (colocar && filtro != ElementId.InvalidElementId)
                {
                    try
                    {
                        if (pl.IsFilterApplied(filtro))
                        {
                            pl.RemoveFilter(filtro);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                try
                {
                    // The plan's view description is set from its name via TituloEnHoja with
                    // Messages.aOO(), whether or not isometrics are then made.
                    pl.get_Parameter(BuiltInParameter.VIEW_DESCRIPTION)?.Set(TituloEnHoja(pl.Name, Messages.aOO()));
                }
                catch (Exception)
                {
                }
            }
            // Without regeneration, only the titles and filters above are changed and no
            // isometrics are counted.
            if (!regenerar)
            {
                return 0;
            }
            // The first three-dimensional view family type is used for every isometric; if there
            // is none, the sheet gets an error and no views.
            ViewFamilyType? viewFamilyType = (from ViewFamilyType v in new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType))
                                              where v.ViewFamily == ViewFamily.ThreeDimensional
                                              select v).FirstOrDefault<ViewFamilyType>();
            if (viewFamilyType == null)
            {
                errores.Add(Messages.bjB());
                return 0;
            }
            doc.Regenerate();

            // El cajetín da el tamaño de la hoja; sin él se toma un A0 apaisado.
            Element? cajetin = new FilteredElementCollector(doc, hoja.Id).OfCategory(BuiltInCategory.OST_TitleBlocks).FirstElement();
            BoundingBoxXYZ? caja = cajetin?.get_BoundingBox(hoja);
            // With no title block, the sheet is taken as 1189 by 841 mm with its origin at zero.
            double ancho = caja != null ? caja.Max.X - caja.Min.X : 1189 * Mm;
            double alto = caja != null ? caja.Max.Y - caja.Min.Y : 841 * Mm;
            double x0 = caja?.Min.X ?? 0.0;
            double y0 = caja?.Min.Y ?? 0.0;
            // Plans sit in a band starting at 17% of the height, and nothing goes above 97%. On
            // the A0 default with 300 mm tall plans: band 142.97 mm, top 815.77 mm, gap 815.77 −
            // 142.97 − 300 − 12 = 360.8 mm.
            double bandaInf = y0 + 0.17 * alto;
            double techo = y0 + 0.97 * alto;
            // The tallest plan viewport sets the height reserved for the plan row.
            double altPlantas = (from X in viewports
                                 select X.vp.GetBoxOutline().MaximumPoint.Y - X.vp.GetBoxOutline().MinimumPoint.Y).Max();
            double hueco = techo - bandaInf - altPlantas - 12 * Mm;
            List<double> lPlanosX = (from X in viewports
                                     select X.vp.GetBoxCenter().X).ToList<double>();
            List<Level> niveles = (from Level L in new FilteredElementCollector(doc).OfClass(typeof(Level))
                                   orderby L.ProjectElevation
                                   select L).ToList<Level>();
            // The gap must be at least 22% of the sheet height; in the example, 360.8 mm against
            // 0.22 × 841 = 185.02 mm, so the isometrics stay on this sheet.
            bool hay = hueco >= 0.22 * alto;
            ViewSheet destino = hoja;
            List<double>? filasY = null;
            double yIso;
            double paso;
            double altoMax;

            if (hay)
            {
                // Las plantas bajan a la banda inferior y las isométricas ocupan
                // el hueco que queda encima, en las mismas columnas.
                double yPlantas = bandaInf + altPlantas / 2;
                for (int i2 = 0; i2 < viewports.Count; i2++)
                {
                    viewports[i2].vp.SetBoxCenter(new XYZ(lPlanosX[i2], yPlantas, 0.0));
                }
                // The isometric row is centred in the gap, 12 mm above the top of the plans:
                // 142.97 + 300 + 12 + 180.4 = 635.37 mm in the example.
                yIso = bandaInf + altPlantas + 12 * Mm + hueco / 2;
                altoMax = hueco;
                // Column width is the mean spacing between the first and last plan centres, so
                // plans at 200, 500 and 800 mm give 300 mm; a single plan gets 70% of the sheet
                // width.
                paso = lPlanosX.Count > 1 ? (lPlanosX[lPlanosX.Count - 1] - lPlanosX[0]) / (lPlanosX.Count - 1) : 0.7 * ancho;
            }
            else
            {
                // The extra sheet reuses the original's title block type, or none if the original
                // had no title block.
                destino = ViewSheet.Create(doc, cajetin != null ? cajetin.GetTypeId() : ElementId.InvalidElementId);
                try
                {
                    LaminasISCommand.CopySheetParameters(doc, hoja, destino);
                }
                catch (Exception)
                {
                }
                HashSet<string> numeros = new HashSet<string>(from ViewSheet h in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet))
                                                              select h.SheetNumber);
                // Tries the Messages.bjb() suffix, then the suffix followed by 2 to 49. A number
                // that is taken or rejected moves on to the next; if all fail, the sheet keeps the
                // number it was created with.
                for (int n = 1; n < 50; n++)
                {
                    string numero = hoja.SheetNumber + (n == 1 ? Messages.bjb() : Messages.bjb() + n.ToString());
                    if (!numeros.Contains(numero))
                    {
                        try
                        {
                            destino.SheetNumber = numero;
                        }
                        catch (Exception)
                        {
                            continue;
                        }
                        break;
                    }
                }
                try
                {
                    destino.Name = hoja.Name.Replace(Messages.bjC(), Messages.bjc());
                }
                catch (Exception)
                {
                }
                doc.Regenerate();
                // Three or more plans go in two rows, fewer in one: 5 plans give 3 columns and (5
                // + 2) / 3 = 2 rows, while 2 plans give 2 columns and 1 row.
                int cols = viewports.Count >= 3 ? (viewports.Count + 1) / 2 : viewports.Count;
                int filas = (viewports.Count + cols - 1) / cols;
                // On the A0 default with 3 columns and 2 rows, each cell is 0.76 × 1189 / 3 =
                // 301.21 mm wide and 0.76 × 841 / 2 = 319.58 mm tall.
                paso = ancho * 0.76 / cols;
                altoMax = 0.76 * alto / filas;
                // Column centres start 20 mm in from the sheet's left edge; index i goes to column
                // i % cols.
                lPlanosX = Enumerable.Range(0, viewports.Count).Select(i3 => x0 + 20 * Mm + paso * (i3 % cols + 0.5)).ToList();
                // Row i / cols is counted from the top, so index 0 lands at row factor filas −
                // 0.5, which is the top-left cell, and the grid fills down and to the right.
                filasY = Enumerable.Range(0, viewports.Count).Select(i3 => y0 + 0.19 * alto + altoMax * (filas - 1 - i3 / cols + 0.5)).ToList();
                yIso = filasY[0];
            }

            int hechos = 0;
            for (int i = 0; i < viewports.Count; i++)
            {
                ViewPlan planta = viewports[i].planta;
                try
                {
                    // Plans with no associated level cannot be cut to a storey and are skipped
                    // without an error.
                    Level nivel = planta.GenLevel;
                    if (nivel == null)
                    {
                        continue;
                    }
                    BoundingBoxXYZ recorte = planta.CropBox;
                    // The crop box corners are moved to model coordinates through its transform,
                    // and the min and max are taken per axis below, because the transformed
                    // corners need not be ordered.
                    XYZ p1 = recorte.Transform.OfPoint(recorte.Min);
                    XYZ p2 = recorte.Transform.OfPoint(recorte.Max);
                    // The cut starts at least one metre below the level and goes deeper if the
                    // plan's view depth offset does: an offset of −0.3 m still gives −1 m.
                    double fondo = -1 * F;
                    try
                    {
                        fondo = Math.Min(fondo, planta.GetViewRange().GetOffset(PlanViewPlane.ViewDepthPlane));
                    }
                    catch (Exception)
                    {
                    }
                    // The upper limit is the first level more than half a metre higher, minus 50
                    // mm. Without one, the limit is 3.2 m above the level, and levels closer than
                    // half a metre are not treated as the storey above.
                    Level? superior = niveles.FirstOrDefault(L => L.ProjectElevation > nivel.ProjectElevation + 0.5 * F);
                    double zMin = nivel.ProjectElevation + fondo;
                    double zMax = superior != null ? superior.ProjectElevation - 50 * Mm : nivel.ProjectElevation + 3.2 * F;
                    BoundingBoxXYZ seccion = new BoundingBoxXYZ
                    {
                        Min = new XYZ(Math.Min(p1.X, p2.X), Math.Min(p1.Y, p2.Y), zMin),
                        Max = new XYZ(Math.Max(p1.X, p2.X), Math.Max(p1.Y, p2.Y), zMax)
                    };
                    View3D item = View3D.CreateIsometric(doc, viewFamilyType.Id);
                    // The template is cleared so that the section box, detail level, display style
                    // and filters set below are not governed by a template.
                    if (item.ViewTemplateId != ElementId.InvalidElementId)
                    {
                        item.ViewTemplateId = ElementId.InvalidElementId;
                    }
                    // The name joins the Messages.bjD() prefix with the plan name minus its
                    // Messages.ByN() prefix; Ejecutar uses that same prefix to find these views on
                    // a later run.
                    item.Name = ElevacionesCommand.UniqueViewName(doc, Messages.bjD() + planta.Name.Substring(Messages.ByN().Length));
                    try
                    {
                        item.get_Parameter(BuiltInParameter.VIEW_DESCRIPTION)?.Set(TituloEnHoja(planta.Name, Messages.bjd()));
                    }
                    catch (Exception)
                    {
                    }
                    item.SetSectionBox(seccion);
                    item.DetailLevel = ViewDetailLevel.Fine;
                    item.DisplayStyle = DisplayStyle.HLR;
                    PrepararIso(doc, item);
                    // Each plan filter is copied with its visibility and overrides, except the
                    // filter removed from the plans when placing. Filters the 3D view rejects are
                    // skipped.
                    foreach (ElementId f in planta.GetFilters())
                    {
                        if (!colocar || f != filtro)
                        {
                            try
                            {
                                item.AddFilter(f);
                                item.SetFilterVisibility(f, planta.GetFilterVisibility(f));
                                item.SetFilterOverrides(f, planta.GetFilterOverrides(f));
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    // Regenerating first lets the pipe collector see the section box just applied.
                    doc.Regenerate();
                    // An isometric with no pipe inside its box, or one the sheet cannot take, is
                    // deleted and reported instead of placed.
                    if (!new FilteredElementCollector(doc, item.Id).OfCategory(BuiltInCategory.OST_PipeCurves).Any() || !Viewport.CanAddViewToSheet(doc, destino.Id, item.Id))
                    {
                        errores.Add(Messages.bBN() + hoja.SheetNumber + Messages.bjE() + planta.Name + Messages.bje());
                        doc.Delete(item.Id);
                        continue;
                    }
                    // Se prueba de la escala de la planta hacia arriba hasta que
                    // la isométrica cabe en su celda.
                    Viewport? viewport = null;
                    // With a plan at 1:100 the candidates are 100, 125, … 500, since Distinct
                    // removes the duplicate 100; a 1:60 plan starts at 60. If nothing fits, the
                    // view ends at the last scale tried.
                    foreach (int escalon in new int[] { planta.Scale, 75, 100, 125, 150, 200, 250, 300, 400, 500 }
                                            .Where(e => e >= planta.Scale)
                                            .Distinct<int>())
                    {
                        item.Scale = escalon;
                        if (viewport == null)
                        {
                            // The viewport is created once, at the first scale, and takes the type
                            // of the plan's viewport. Later scales only change the view and are
                            // measured again.
                            viewport = Viewport.Create(doc, destino.Id, item.Id, new XYZ(lPlanosX[i], filasY?[i] ?? yIso, 0.0));
                            if (viewport == null)
                            {
                                break;
                            }
                            try
                            {
                                viewport.ChangeTypeId(viewports[i].vp.GetTypeId());
                            }
                            catch (Exception)
                            {
                            }
                        }
                        doc.Regenerate();
                        Outline obj = viewport.GetBoxOutline();
                        // It fits when its height is within the cell height and its width within
                        // 98% of the column width.
                        if (obj.MaximumPoint.Y - obj.MinimumPoint.Y <= altoMax && obj.MaximumPoint.X - obj.MinimumPoint.X <= paso * 0.98)
                        {
                            break;
                        }
                    }
                    if (viewport == null)
                    {
                        doc.Delete(item.Id);
                        continue;
                    }
                    // Recentred after the last scale change, because the outline moves when the
                    // scale does.
                    viewport.SetBoxCenter(new XYZ(lPlanosX[i], filasY?[i] ?? yIso, 0.0));
                    hechos++;
                }
                catch (Exception ex)
                {
                    // Any failure for one plan is recorded with the sheet and plan names, and the
                    // loop goes on to the next plan.
                    errores.Add(Messages.bBN() + hoja.SheetNumber + Messages.bjE() + planta.Name + Messages.bjF() + ex.Message + Messages.GS());
                }
            }
            // La lámina adicional se borra si no llegó a recibir ninguna isométrica.
            if (!hay)
            {
                if (hechos == 0)
                {
                    try
                    {
                        doc.Delete(destino.Id);
                    }
                    catch (Exception)
                    {
                    }
                }
                else
                {
                    // When the extra sheet was kept, a line naming the original sheet, the count
                    // and the new sheet's number and name is added to errores.
                    errores.Add(string.Format(Messages.bjf(), new object[]
                    {
                        hoja.SheetNumber,
                        hechos,
                        destino.SheetNumber,
                        destino.Name
                    }));
                }
            }
            // Only isometrics whose viewport was created and recentred are counted.
            return hechos;
        }

        /// <summary>
        /// Título en lámina para una vista de estos planos, a partir del nombre
        /// de la planta sin su prefijo.
        /// </summary>
        private static string TituloEnHoja(string e, string f)
        {
            // The Messages.ByN() prefix is dropped if present. Then, with the Messages.Bql()
            // separator at index 4, the text from index 7 onward comes first, followed by
            // Messages.Hm(), f, Messages.bv() and the first four characters.
            string str = e.StartsWith(Messages.ByN(), StringComparison.Ordinal) ? e.Substring(Messages.ByN().Length) : e;
            int num = str.IndexOf(Messages.Bql(), StringComparison.Ordinal);
            // A separator that is missing or at index 0 leaves the name whole, after f and
            // Messages.bv().
            if (num <= 0)
            {
                return f + Messages.bv() + str;
            }
            return str.Substring(num + 3) + Messages.Hm() + f + Messages.bv() + str.Substring(0, num);
        }
    }
}
