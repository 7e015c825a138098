/*
 * Builds one annotated section view per stair flight. BuildStairSection turns a run's unrolled
 * geometry into a StairFlight with a tread list, a representative going and riser, and base and
 * arrival levels. CreateSheetView frames a section box around that flight and its landings, hides
 * categories through HideNonEssentialCategories, and places marks, rebar labels and a data note.
 * It collects every annotation's extent in cajas and fits the crop box to them with SetCropBox.
 * DeleteOldViews removes views and text notes from earlier runs so that repeated runs do not pile
 * up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Architecture;
using MelteLor.Comun;
using MelteLor.Ubicacion;

namespace MelteLor.Documentacion
{
    public partial class LaminaEscalerasCommand : ComandoSeguro
    {
        // -----------------------------------------------------------------
        private static StairFlight BuildStairSection(Stairs esc, StairsRun run, StairEntry plantilla,
                                      List<string> avisos)
        {
            var seccion = new SectionFactory();
            // A null geometry ends this flight: a warning goes into avisos, using diag when it has
            // text and a fallback message otherwise, and the caller receives null.
            global::Geometry.SpiralStairGeometry contorno = global::Geometry.SpiralStairGeometry.Create(run, out string diag);
            if (contorno == null)
            {
                avisos.Add(string.Format(Resources.Messages.bEK(), plantilla.Nombre, run.Id.Value,
                    diag.Length > 0 ? diag : Resources.Messages.bEk()));
                return null;
            }

            // Scale is assigned before CreateSection maps each tread, and the same value later
            // scales EndA and GetProfile.
            seccion.Scale = contorno.PathRadius;
            List<StairCenter> huellas = contorno.Huellas.Select(h => seccion.CreateSection(h)).ToList();

            // The flight is laid out in unrolled coordinates: length runs along BasisX from 0 to
            // Scale times Barrido, and width along BasisY. For example, Scale 2 and Barrido 1.5
            // give EndA 3.
            var run1 = new StairFlight
            {
                Info = plantilla,
                Run = run,
                Direction = XYZ.BasisX,
                WidthDirection = XYZ.BasisY,
                Huellas = huellas,
                Curva = contorno,
                StartA = 0,
                EndA = seccion.Scale * contorno.Barrido,
                StartB = 0,
                EndB = 0,
                Zmin = contorno.Zmin,
                Zmax = contorno.MaxZ,
                Contrapasos = run.ActualRisersNumber
            };
            List<double> pasos = new List<double>(), contrapasos = new List<double>();
            // Each consecutive pair of treads gives a horizontal step and a vertical step, and
            // only steps above each threshold are kept. Small or zero differences, such as
            // repeated points, therefore do not pull the median down.
            for (int i = 1; i < huellas.Count; i++)
            {
                double dx = huellas[i].Centro.X - huellas[i - 1].Centro.X;
                double dz = huellas[i].Elevation - huellas[i - 1].Elevation;
                if (dx > 0.16404199475065617) pasos.Add(dx);
                if (dz > 0.06561679790026247) contrapasos.Add(dz);
            }
            // When no step qualifies, the stair's own tread depth is used. The riser falls back to
            // run height over riser count, with Math.Max keeping a run with zero risers from
            // dividing by zero: height 3.0 with 12 risers gives 0.25.
            run1.Projection = pasos.Count > 0 ? ElevacionesCommand.Median(pasos) : esc.ActualTreadDepth;
            run1.CenterProjection = contrapasos.Count > 0 ? ElevacionesCommand.Median(contrapasos)
                    : run.Height / Math.Max(1, run.ActualRisersNumber);
            run1.CenterCurve = contorno.GetProfile(seccion.Scale);
            // A missing profile leaves Thickness at 0, which the data note later shows with a
            // different message, and it adds a warning.
            run1.Thickness = run1.CenterCurve?.Espesor ?? 0;
            if (run1.CenterCurve == null)
                avisos.Add(string.Format(Resources.Messages.bEL(), plantilla.Nombre, run.Id.Value));
            // A run that starts or ends with a riser has its base one riser below the first tread,
            // or its arrival one riser above the last tread.
            if (run.BeginsWithRiser) run1.ZBase = huellas[0].Elevation - run1.CenterProjection;
            if (run.EndsWithRiser) run1.ZLlegada = huellas[huellas.Count - 1].Elevation + run1.CenterProjection;
            return run1;
        }

        /// <summary>Borra las vistas y notas de texto que cumplen el filtro; las vistas
        /// que no se pueden borrar quedan avisadas.</summary>
        private static void DeleteOldViews(Document doc, List<string> avisos)
        {
            foreach (ElementId id in new FilteredElementCollector(doc).OfClass(typeof(View))
                         .Cast<View>()
                         .Where(DelegateCache.Instance.IsPlanLikeViewNamed)
                         .Select(DelegateCache.Instance.ViewId).ToList())
            {
                // The ids are collected into a list before any deletion, so the collector is not
                // enumerated while the document changes. A view that refuses deletion still
                // exists, so its name can be read for the warning.
                try { doc.Delete(id); } catch (Exception) { avisos.Add(Resources.Messages.aOc() + doc.GetElement(id)?.Name + Resources.Messages.bEl()); }
            }
            foreach (ElementId id in new FilteredElementCollector(doc).OfClass(typeof(TextNote))
                         .Cast<TextNote>()
                         .Where(DelegateCache.Instance.IsInPlanLikeView)
                         .Select(DelegateCache.Instance.TextNoteId).ToList())
            {
                // Nota a nota: una que no se pueda borrar no arrastra a las otras.
                try { doc.Delete(id); } catch (Exception) { }
            }
        }

        // -----------------------------------------------------------------
        private static DetailViewResult CreateSheetView(Document doc, ViewFamilyType tipoSeccion,
                         StairFlight run1, List<StairFlight> tramos, int escala, double plimit,
                         bool relleno, bool muestrasAcero, bool conNotas, string escTexto,
                         DimensionOutcome anotacion, DrawingCounts argAcero, List<string> errs)
        {
            var tramo = new SectionBuilder();
            tramo.StepRef = run1;
            StairEntry esc = run1.Info;
            // The margin is added on all four sides of the frame after the landings widen it.
            double margen = 1.3123359580052494;

            double aL = run1.StartA, aR = run1.EndA,
                   aZ = run1.Zmin, zT = run1.Zmax;
            // Landing points are projected onto the flight's length axis, so a landing that
            // extends past the flight enlarges the frame.
            foreach (Landing dsc in run1.Descansos)
            {
                aL = Math.Min(aL, dsc.Puntos.Min(p => tramo.ProjectOnDepth(p)));
                aR = Math.Max(aR, dsc.Puntos.Max(p => tramo.ProjectOnDepthAlt(p)));
                aZ = Math.Min(aZ, dsc.Zmin);
                zT = Math.Max(zT, dsc.Zmax);
            }
            aL -= margen; aR += margen; aZ -= margen; zT += margen;
            double cX = (aL + aR) / 2, mz = (aZ + zT) / 2;
            // origen = centro del encuadre
            XYZ aA = run1.Direction * cX + run1.WidthDirection * run1.MidWidth + XYZ.BasisZ * mz;
            // Depth is half the flight's width minus a small offset, but never below the lower
            // bound given as the first argument.
            double prof = Math.Max(0.16404199475065617,
                                   (run1.EndB - run1.StartB) / 2 - 0.06561679790026247);

            ViewSection sec = null;
            // The first pass looks against Direction. If Revit's resulting RightDirection does not
            // run along the flight, the view is deleted and rebuilt looking the other way. The
            // second pass is always kept.
            for (int intento = 0; intento < 2; intento++)
            {
                bool flip = intento == 1;            // si la vista no queda «a derechas», flip
                XYZ mira = !flip ? run1.Direction.Negate() : run1.Direction;
                Transform aB = Transform.Identity;
                aB.Origin = aA;
                aB.BasisX = mira;
                aB.BasisY = XYZ.BasisZ;
                // The box is centred on aA, so Min and Max are symmetric half-extents in X and Y.
                // Depth runs from 0 to prof along the viewing axis.
                aB.BasisZ = mira.CrossProduct(XYZ.BasisZ);
                var bbx = new BoundingBoxXYZ
                {
                    Transform = aB,
                    Min = new XYZ(-(aR - aL) / 2, -(zT - aZ) / 2, 0),
                    Max = new XYZ((aR - aL) / 2, (zT - aZ) / 2, prof)
                };
                sec = ViewSection.CreateSection(doc, tipoSeccion.Id, bbx);
                if (sec.RightDirection.DotProduct(run1.Direction) > 0.5 || flip) break;
                doc.Delete(sec.Id);
                sec = null;
            }
            if (sec == null) return null;

            try
            {
                bool varios = tramos.Count > 1;
                string sufT = varios
                    ? (Resources.Messages.bEm() + JoinWithAnd(tramos.Select(DelegateCache.Instance.NumberLabel).ToList()) + Resources.Messages.Sc())
                    : (FormatOrdinal(run1.Numero) + Resources.Messages.bEM());
                // The template is cleared first, because a template would otherwise control the
                // scale, detail level and category visibility set below.
                if (sec.ViewTemplateId != ElementId.InvalidElementId)
                    sec.ViewTemplateId = ElementId.InvalidElementId;
                sec.Name = ElevacionesCommand.UniqueViewName(doc, NormalizeText(Resources.Messages.bEN()
                    + esc.Corto + Resources.Messages.Hm() + (varios
                       ? Resources.Messages.bEO()
                       : FormatOrdinal(run1.Numero) + Resources.Messages.bEn())));
                sec.Scale = escala;
                sec.DetailLevel = ViewDetailLevel.Fine;
                sec.DisplayStyle = DisplayStyle.HLR;
                sec.CropBoxActive = true;
                sec.CropBoxVisible = false;
                try { sec.get_Parameter(BuiltInParameter.VIEWER_BOUND_FAR_CLIPPING)?.Set(2); }
                catch (Exception) { }

                HideNonEssentialCategories(doc, sec, true);

                foreach (Rebar re in esc.Tramos.SelectMany(DelegateCache.Instance.RebarsOfStep)
                             .Concat(esc.Descansos.SelectMany(DelegateCache.Instance.RebarsOfRun)))
                {
                    try { re.SetUnobscuredInView(sec, true); } catch (Exception) { }
                }
                // Regenerate applies the hiding and rebar visibility before the view's directions
                // are read and annotations are placed.
                doc.Regenerate();

                // ---- mapeo vista ------------------------------------------
                var g1 = new CircleContext
                {
                    View = sec,
                    Origin = aA,
                    AxisX = sec.RightDirection.Normalize(),
                    AxisZ = XYZ.BasisZ,
                    Mira = sec.ViewDirection.Negate().Normalize(),
                    Prof = prof,
                    ScaleMm = MillimetersToFeet * escala
                };
                // Each entry of cajas is an annotation rectangle in view coordinates. The first
                // entry is the framed stair itself, with heights taken relative to the origin's Z.
                var cajas = new List<(double, double, double, double)>();
                double qA = g1.ProjectOnX(run1.Direction * aL + run1.WidthDirection * run1.MidWidth),
                       qB = g1.ProjectOnX(run1.Direction * aR + run1.WidthDirection * run1.MidWidth);
                cajas.Add((Math.Min(qA, qB), aZ - aA.Z, Math.Max(qA, qB), zT - aA.Z));

                // ---- spot elevations + notas mixtas -----------------------
                var z1 = new MelteLor.Ubicacion.LaminaVolumetria.SheetDrawer(doc, sec);
                // Item1 and Item2 are added to the spot and text counters. Item3 is passed on to
                // the rebar samples.
                var cotas = CreateStairDimensions(doc, g1, run1, escala, plimit, relleno, anotacion,
                                                  z1, cajas, errs);
                argAcero.Spot += cotas.Item1;
                argAcero.Texto += cotas.Item2;

                // muestras de armado en vista si se pidió
                if (muestrasAcero && escala <= 25 && DrawRebarSamples(doc, g1, run1, cotas.Item3, cajas))
                {
                    argAcero.Cotas++;
                }

                // etiquetas de armado por tramo
                argAcero.Grupos += DrawRebarLabels(doc, g1, run1, z1.GetOrCreateTextType(2.0, false), cajas);

                // The first note line gives going, riser and, when known, thickness, each divided
                // by the same factor before formatting, followed by the riser count.
                var lineas = new List<string>
                {
                    Resources.Messages.bEo() + FormatDecimal(run1.Projection / FeetPerMeter) + Resources.Messages.bEP() + FormatDecimal(run1.CenterProjection / FeetPerMeter)
                    + Resources.Messages.Hm() + (run1.Thickness > 0 ? (Resources.Messages.bEQ() + FormatRounded(run1.Thickness / FeetPerMeter)) : Resources.Messages.bEp())
                    + string.Format(Resources.Messages.bEq(), run1.Contrapasos)
                };
                if (varios) lineas.Add(Resources.Messages.bER() + FormatOrdinal(run1.Numero) + Resources.Messages.bEr()
                    + string.Join(Resources.Messages.HL(), tramos.Where(tramo.IsOtherStep).Select(tramo.DescribeStep).ToList()) + Resources.Messages.bES());
                // Only one rebar remark is added: none in the stair, none in this flight, or a
                // reference to this flight when there are several.
                if (esc.NAcero == 0)
                    lineas.Add(Resources.Messages.bEs());
                else if (run1.Acero.Count == 0)
                    lineas.Add(Resources.Messages.bET());
                else if (varios)
                    lineas.Add(Resources.Messages.bEt() + FormatOrdinal(run1.Numero) + Resources.Messages.bEU());
                lineas.Add(Resources.Messages.bEu() + escTexto);

                // With conNotas the lines are not drawn; they are returned in Notas instead.
                // Otherwise the note is placed beyond the collected rectangles, and its estimated
                // size is added to cajas so the crop includes it.
                if (!conNotas)
                {
                    double xL = cajas.Min(DelegateCache.Instance.BottomValue) - 4 * g1.ScaleMm;
                    double zB = cajas.Min(DelegateCache.Instance.LeftValue);
                    CreateTextNote(doc, sec, g1.PointAt(zB, xL),
                        string.Join(Resources.Messages.bV(), lineas),
                        z1.GetOrCreateTextType(2.3, false), HorizontalTextAlignment.Left, VerticalTextAlignment.Top);
                    // The width estimate is the longest line's length times 1.9 × 2.3 / 2.5 times
                    // ScaleMm. A 40-character line gives about 69.9 ScaleMm.
                    double anchoN = lineas.Max(DelegateCache.Instance.TextLength) * 1.9 * 2.3 / 2.5 * g1.ScaleMm;
                    cajas.Add((zB, xL - lineas.Count * LineaNotaMm * g1.ScaleMm, zB + anchoN, xL));
                }

                // encuadre
                double Am = 2 * g1.ScaleMm;
                // The crop limits are the extremes over all collected rectangles, padded by twice
                // ScaleMm on each side.
                double xM = cajas.Min(DelegateCache.Instance.MinX) - Am, xX = cajas.Max(DelegateCache.Instance.MaxX) + Am;
                double zA = cajas.Min(DelegateCache.Instance.MinZ) - Am, zF = cajas.Max(DelegateCache.Instance.TopValue) + Am;

                SetCropBox(sec, g1, xM, zA, xX, zF);

                return new DetailViewResult
                {
                    View = sec,
                    Info = esc,
                    Titulo = esc.Nombre + Resources.Messages.Hm() + sufT,
                    Escala = escala,
                    Notas = conNotas ? lineas : new List<string>(),
                    AnchoMm = (xX - xM) / g1.ScaleMm + 1,
                    AltoMm = (zF - zA) / g1.ScaleMm + 1
                };
            }
            catch (Exception) { try { doc.Delete(sec.Id); } catch (Exception) { } throw; }
        }

        /// <summary>Oculta en la vista las categorías de modelo no necesarias, los niveles
        /// y rejillas en secciones, y los muros y suelos filtrados.</summary>
        private static void HideNonEssentialCategories(Document doc, View v, bool procesarGeometria)
        {
            var filtro = new HiddenElementFilter();
            filtro.View = v;
            // The ids in this set are the model categories left visible. Every other model
            // category that can be hidden is hidden.
            var ocultar = new HashSet<long>
            {
                -2000120L, -2000919L, -2000920L, -2000952L,
                -2000032L, -2001320L, -2001330L, -2000011L, -2001300L, -2000051L
            };
            // With procesarGeometria one more category id stays visible.
            if (procesarGeometria) ocultar.Add(-2009000L);
            foreach (Category co in doc.Settings.Categories)
            {
                // Each category is tried on its own, so one that throws does not stop the rest.
                if (co.CategoryType != CategoryType.Model || ocultar.Contains(co.Id.Value)) continue;
                try
                {
                    if (v.CanCategoryBeHidden(co.Id)) v.SetCategoryHidden(co.Id, true);
                }
                catch (Exception) { }
            }
            ElevacionesCommand.OcultarFormasPropias(doc, v);
            // niveles y rejillas ocultos en secciones
            if (v is ViewSection)
            {
                foreach (BuiltInCategory bic in new[] { BuiltInCategory.OST_Levels, BuiltInCategory.OST_Grids })
                {
                    try
                    {
                        var c = doc.Settings.Categories[bic];
                        if (c != null && v.CanCategoryBeHidden(c.Id)) v.SetCategoryHidden(c.Id, true);
                    }
                    catch (Exception) { }
                }
            }
            // Walls and floors accepted by the DelegateCache predicates, and allowed by filtro for
            // this view, are hidden in a single call. The call is made only when at least one
            // matched.
            var hosp = new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>().Where(DelegateCache.Instance.IsWallNamedLike)
                .Cast<Element>()
                .Concat(new FilteredElementCollector(doc).OfClass(typeof(Floor)).Cast<Floor>().Where(DelegateCache.Instance.IsFloorAllowed))
                .Where(filtro.CanBeHiddenIn)
                .Select(DelegateCache.Instance.ElementId).ToList();
            if (hosp.Count > 0)
                try { v.HideElements(hosp); } catch (Exception) { }
        }

        private static void SetCropBox(ViewSection sec, CircleContext g, double xMin, double zMin, double xMax, double zMax)
        {
            BoundingBoxXYZ cb = sec.CropBox;
            Transform inv = cb.Transform.Inverse;
            // All four corners are mapped into the crop box's local frame, because after the
            // inverse transform the extremes may come from any corner. Only X and Y are refitted,
            // and the box's depth in Z keeps its old Min and Max.
            List<XYZ> ps = new XYZ[] { g.PointAt(xMin, zMin), g.PointAt(xMax, zMax), g.PointAt(xMin, zMax), g.PointAt(xMax, zMin) }
                .Select(inv.OfPoint).ToList();
            cb.Min = new XYZ(ps.Min(p => p.X), ps.Min(p => p.Y), cb.Min.Z);
            cb.Max = new XYZ(ps.Max(p => p.X), ps.Max(p => p.Y), cb.Max.Z);
            sec.CropBox = cb;
        }
    }
}
