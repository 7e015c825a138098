/*
 * Builds one detail section through a footing and provides the plan-view helpers used around it.
 * CreateSectionView derives a cut box from the footing frame, creates the section, strips its
 * template, and hides levels, grids and walls. It then unobscures the rebar of the footing and of
 * the columns found on it, widens the crop box on one side for labels, and places elevation labels
 * and size notes. If any step fails, the half-built section is deleted and the error is rethrown.
 * SetPlanViewRange and FitCropBoxToElements work on plan views: one sets the four view-range
 * planes, the other sizes the crop box to elements and grids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using MelteLor.Comun;

namespace MelteLor.Documentacion
{
    public partial class PlantaCimentacionCommand : ComandoSeguro
    {
        /// <summary>Crea la sección de detalle del elemento descrito, con sus rótulos y cotas.</summary>
        private static FootingRecord CreateSectionView(Document doc, ViewFamilyType tipoPlanta,
            ColumnRecord corte, string etiqueta, List<ColumnRecord> todos, List<Level> niveles,
            Dictionary<ElementId, List<Element>> filtrosVisibilidad, List<GridLabel> malla,
            ElementId tTit, ElementId tCotas, ElementId tNiv, List<string> avisos)
        {
            // Every metric length below is written in metres and multiplied by FeetPerMetre
            // to get Revit feet.
            LineGenerator gen = new LineGenerator();
            gen.doc = doc;
            gen.LevelId = tNiv;
            gen.Frame = corte.Frame;
            // The cut runs along the longer plan side, and the section looks across the shorter
            // one; a square footing takes AxisX.
            bool hz = gen.Frame.SizeX >= gen.Frame.SizeY;
            XYZ h = hz ? gen.Frame.AxisX : gen.Frame.AxisY;
            double longitudT = (hz ? gen.Frame.SizeX : gen.Frame.SizeY) / 2;
            // Half the short side plus 5 cm becomes the box depth measured from the centre plane
            // along uh.
            double espesorT = (hz ? gen.Frame.SizeY : gen.Frame.SizeX) / 2 + 0.05 * FeetPerMetre;
            XYZ uh = h.CrossProduct(XYZ.BasisZ).Normalize();
            // One paper millimetre at 1:25 equals 0.025 m of model, so offsets in paper
            // millimetres are multiplied by this.
            gen.MillimeterScale = 0.025 * FeetPerMetre;
            Level nivDes = FindTopLevel(niveles, gen.Frame.TopZ);
            // A reference level more than 3.5 m away from the footing top is reported as a warning
            // and then ignored.
            if (nivDes != null && Math.Abs(nivDes.ProjectElevation - gen.Frame.TopZ) > 3.5 * FeetPerMetre)
            {
                avisos.Add(Resources.Messages.TituloVistaErrada() + etiqueta + Resources.Messages.VistaHuerfana() + nivDes.Name + Resources.Messages.Reenganche());
                nivDes = null;
            }
            List<string> variantesH = BarrasSeccion(malla, hz ? 0 : 1);
            // When the footings in the list differ in rounded bottom depth, an extra note line is
            // added.
            if (todos.Select(DelegateCache.Instance.GetRoundedFondo).Distinct().Count() > 1)
                variantesH.Add(Resources.Messages.CanaFosa());
            // The top of the box lies a fixed height above the higher of the footing top and the
            // chosen level.
            double zHasta = Math.Max(gen.Frame.TopZ, nivDes?.ProjectElevation ?? gen.Frame.TopZ) + 1.312335958005249;
            // Room below the footing grows with the note lines: with 2 lines, (12 + 7.2) × 0.025 m
            // = 0.48 m, which beats the 0.3 m minimum; with none, both give 0.3 m.
            double zAbajo = gen.Frame.Zmin - Math.Max(0.3 * FeetPerMetre, (12 + 3.6 * variantesH.Count) * gen.MillimeterScale);
            Transform tFrame = Transform.Identity;
            // The section frame sits at the footing centre and base: X runs along the cut, Y
            // points up and Z is uh, so box Y values are heights above Zmin.
            tFrame.Origin = new XYZ(gen.Frame.Centro.X, gen.Frame.Centro.Y, gen.Frame.Zmin);
            tFrame.BasisZ = uh;
            tFrame.BasisY = XYZ.BasisZ;
            tFrame.BasisX = XYZ.BasisZ.CrossProduct(uh);
            BoundingBoxXYZ boxV = new BoundingBoxXYZ
            {
                Transform = tFrame,
                Min = new XYZ(-longitudT - 0.45 * FeetPerMetre, zAbajo - gen.Frame.Zmin, 0),
                Max = new XYZ(longitudT + 0.45 * FeetPerMetre, zHasta - gen.Frame.Zmin, espesorT)
            };
            ViewSection vista = ViewSection.CreateSection(doc, tipoPlanta.Id, boxV);
            gen.Section = vista;
            try
            {
                TextPlacer placer = new TextPlacer();
                placer.Context = gen;
                // The template is removed so the scale, detail level and category settings below
                // are not overridden by it.
                if (vista.ViewTemplateId != ElementId.InvalidElementId) vista.ViewTemplateId = ElementId.InvalidElementId;
                vista.Name = ElevacionesCommand.UniqueViewName(doc, string.Concat(Resources.Messages.VistaDetalle(), ReplacePattern(etiqueta)));
                vista.Scale = EscalaCorte;
                vista.DetailLevel = ViewDetailLevel.Fine;   // para que las barras se vean
                vista.DisplayStyle = DisplayStyle.HLR;
                vista.CropBoxActive = true;
                vista.CropBoxVisible = false;
                // The null-conditional skips the far-clipping setting when the view lacks the
                // parameter.
                vista.get_Parameter(BuiltInParameter.VIEWER_BOUND_FAR_CLIPPING)?.Set(2);
                ElevacionesCommand.NormalizeLevelBubbles(doc, vista);
                // Each category is hidden on its own so that one failure does not stop the other.
                foreach (BuiltInCategory cAjena in new[] { BuiltInCategory.OST_Levels, BuiltInCategory.OST_Grids })
                {
                    try
                    {
                        Category cat = doc.Settings.Categories.get_Item(cAjena);
                        if (cat != null && vista.CanCategoryBeHidden(cat.Id)) vista.SetCategoryHidden(cat.Id, true);
                    }
                    catch (Exception) { /* categoría no ocultable en esta vista */ }
                }
                HideWalls(doc, vista);
                List<ElementId> verMuy = new List<ElementId> { corte.Host.Id };
                // Rebar is looked up by host id, so the footing's own bars and those of the
                // columns standing on it are shown.
                foreach (ElementId idR in verMuy.Concat(CollectElementsAbove(doc, corte.Host)))
                {
                    if (filtrosVisibilidad.TryGetValue(idR, out List<Element> barras))
                        foreach (Element b in barras)
                            ShowRebarInView(b, vista);
                }
                // The document is regenerated so that the crop box and its transform reflect the
                // new section before they are read.
                doc.Regenerate();
                placer.Transform = vista.CropBox.Transform;
                // lado is +1 when the crop X axis matches the view's right direction; labels and
                // the crop widening go on that side.
                placer.lado = placer.Transform.BasisX.DotProduct(vista.RightDirection) >= 0 ? 1 : -1;
                BoundingBoxXYZ cajaP = vista.CropBox;
                if (placer.lado > 0) cajaP.Max = new XYZ(cajaP.Max.X + 1.968503937007874, cajaP.Max.Y, cajaP.Max.Z);
                else cajaP.Min = new XYZ(cajaP.Min.X - 1.968503937007874, cajaP.Min.Y, cajaP.Min.Z);
                vista.CropBox = cajaP;
                // A second regeneration is needed because the crop box was reassigned; the
                // transform and its inverse are read again afterwards.
                doc.Regenerate();
                placer.Transform = vista.CropBox.Transform;
                placer.InverseTransform = placer.Transform.Inverse;
                // The endpoints built for both sides are projected to crop X; their extremes give
                // the footing's horizontal span in the view.
                List<double> us = new[] { -1.0, 1.0 }
                    .SelectMany(gen.BuildEndpoints)
                    .Select(placer.XOfPoint).ToList();
                double uMin = us.Min();
                double uMax = us.Max();
                // Labels start 0.12 m beyond the outer edge on the label side.
                placer.StartX = (placer.lado > 0 ? uMax : uMin) + placer.lado * 0.12 * FeetPerMetre;
                // tope is set when the level lies within 0.15 m of the footing top.
                bool tope = nivDes != null && Math.Abs(nivDes.ProjectElevation - gen.Frame.TopZ) < 0.15 * FeetPerMetre;
                // The level label is drawn only if the level's elevation falls inside the
                // section's vertical range.
                if (nivDes != null && nivDes.ProjectElevation >= zAbajo && nivDes.ProjectElevation <= zHasta)
                    placer.DrawLabel(string.Concat(Resources.Messages.PrefijoNivel(), FormatDimension(nivDes.Elevation / FeetPerMetre)), nivDes.ProjectElevation, false);
                placer.DrawLabel(string.Concat(Resources.Messages.CoronaCara(), FormatDimension(corte.Tope)), gen.Frame.TopZ, tope || HasNearbyColumns(doc, gen.Frame, h, uh, longitudT, espesorT));
                placer.DrawLabel(string.Concat(Resources.Messages.ColaCara(), FormatDimension(corte.Fondo)), gen.Frame.Zmin, false);
                double uMed = (uMin + uMax) / 2;
                // The title is centred under the footing, 4 paper millimetres below its base; the
                // variant note goes 9 below, under the title.
                CreateTextNote(doc, vista, placer.PointAt(uMed, gen.Frame.Zmin - 4 * gen.MillimeterScale), string.Concat(etiqueta, Resources.Messages.SeccionDe(), FormatNumber(corte.Width), Resources.Messages.PlantaLargo(), FormatNumber(corte.Length), Resources.Messages.ConAltura(), FormatNumber(corte.Height)), tTit, VerticalTextAlignment.Top, 0, HorizontalTextAlignment.Center);
                if (variantesH.Count > 0)
                    CreateTextNote(doc, vista, placer.PointAt(uMed, gen.Frame.Zmin - 9 * gen.MillimeterScale), string.Join(Resources.Messages.Disyuncion(), variantesH), tCotas, VerticalTextAlignment.Top, 0, HorizontalTextAlignment.Center);
                cajaP = vista.CropBox;
                // The size is returned in paper millimetres plus 2: a crop width of 3 m is 9.84
                // ft, which divided by 25 and by feet per millimetre gives 120, so 122.
                return new FootingRecord(vista, etiqueta, (cajaP.Max.X - cajaP.Min.X) / EscalaCorte / FeetPerMillimetre + 2, (cajaP.Max.Y - cajaP.Min.Y) / EscalaCorte / FeetPerMillimetre + 2);
            }
            catch (Exception)
            {
                // The partly configured section is removed so no broken view remains, and the
                // exception is rethrown for the caller.
                try { doc.Delete(vista.Id); } catch (Exception) { /* la vista no llegó a completarse */ }
                throw;
            }
        }

        /// <summary>
        /// ¿Hay vigas en el entorno del elemento, por encima de su cara superior y más allá de sus extremos?
        /// </summary>
        private static bool HasNearbyColumns(Document doc, FoundationFrame marco, XYZ e, XYZ u, double L, double espesorT)
        {
            try
            {
                // The eight corners span ±(L + 0.7 m) along e, ±espesorT along u, and heights 3 cm
                // and 25 cm above the footing top.
                List<XYZ> esquinas = new List<XYZ>();
                foreach (double s in new[] { -1.0, 1.0 })
                {
                    foreach (double t in new[] { -1.0, 1.0 })
                    {
                        foreach (double hasta in new[] { marco.TopZ + 0.03 * FeetPerMetre, marco.TopZ + 0.25 * FeetPerMetre })
                        {
                            XYZ p = marco.Centro + e * (s * (L + 0.7 * FeetPerMetre)) + u * (t * espesorT);
                            esquinas.Add(new XYZ(p.X, p.Y, hasta));
                        }
                    }
                }
                // An axis-aligned outline enclosing all corners is used, so a footing rotated in
                // plan gets a larger search box.
                Outline caja = new Outline(new XYZ(esquinas.Min(p => p.X), esquinas.Min(p => p.Y), esquinas.Min(p => p.Z)),
                    new XYZ(esquinas.Max(p => p.X), esquinas.Max(p => p.Y), esquinas.Max(p => p.Z)));
                // The result is true when any structural framing instance's bounding box meets the
                // box; any exception yields false.
                return new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralFraming).WhereElementIsNotElementType()
                    .WherePasses(new BoundingBoxIntersectsFilter(caja)).Any();
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Nivel de referencia para la cota superior <paramref name="z"/>, o <c>null</c>.</summary>
        private static Level FindTopLevel(List<Level> niveles, double z)
        {
            LevelSelector selector = new LevelSelector();
            selector.zTope = z;
            // The lowest level that passes IsAboveTop is taken first.
            Level nivel = niveles.Where(selector.IsAboveTop).OrderBy(n => n.ProjectElevation).FirstOrDefault();
            if (nivel == null)
                nivel = niveles.Where(DelegateCache.Instance.IsBelowProject).OrderBy(selector.DistanceFromTop).FirstOrDefault();
            return nivel;
        }

        /// <summary>Ids de los pilares que arrancan sobre el elemento.</summary>
        private static List<ElementId> CollectElementsAbove(Document doc, Element soporte)
        {
            BoundingBoxXYZ box = soporte.get_BoundingBox(null);
            // An element without a bounding box has no columns above it, so an empty list is
            // returned.
            if (box == null) return new List<ElementId>();
            // The search slab covers the element's plan footprint, from 5 cm below its top to 30
            // cm above it.
            Outline area = new Outline(new XYZ(box.Min.X, box.Min.Y, box.Max.Z - 0.05 * FeetPerMetre),
                new XYZ(box.Max.X, box.Max.Y, box.Max.Z + 0.3 * FeetPerMetre));
            return new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralColumns)
                .WhereElementIsNotElementType().WherePasses(new BoundingBoxIntersectsFilter(area)).ToElementIds().ToList();
        }

        /// <summary>Muestra la armadura sin ocultar en la vista.</summary>
        private static void ShowRebarInView(Element barra, View vista)
        {
            try
            {
                // Only Rebar and RebarInSystem are changed; other element types are left as they
                // are.
                if (barra is Rebar rs) rs.SetUnobscuredInView(vista, true);
                else if (barra is RebarInSystem rf) rf.SetUnobscuredInView(vista, true);
            }
            catch (Exception)
            {
                // la barra no admite ese ajuste en esta vista
            }
        }

        /// <summary>Fija el rango de vista de la planta respecto al nivel <paramref name="lv"/>.</summary>
        private static void SetPlanViewRange(ViewPlan vista, Level lv, double z)
        {
            PlanViewRange pvr = vista.GetViewRange();
            // All four planes are tied to lv. Cut and top clip sit 0.3 m and 1.5 m above it.
            // Bottom and depth sit at least 0.5 m below it: z = -1.2 gives -1.2 m, while z = 0
            // gives -0.5 m.
            foreach ((PlanViewPlane plano, double desp) in new[]
            {
                (PlanViewPlane.CutPlane, 0.3), (PlanViewPlane.TopClipPlane, 1.5),
                (PlanViewPlane.BottomClipPlane, Math.Min(-0.5, z)), (PlanViewPlane.ViewDepthPlane, Math.Min(-0.5, z))
            })
            {
                pvr.SetLevelId(plano, lv.Id);
                pvr.SetOffset(plano, desp * FeetPerMetre);
            }
            // If SetViewRange throws, the view keeps its previous range.
            try { vista.SetViewRange(pvr); }
            catch (Exception)
            {
                // algún plano no acepta ese nivel en esta vista
            }
        }

        /// <summary>Oculta en la vista los muros que no deben verse.</summary>
        private static void HideWalls(Document doc, View vista)
        {
            WallHideChecker checker = new WallHideChecker();
            checker.View = vista;
            // Only walls that pass both IsNonBearingWall and the checker's CanHide for this view are
            // hidden, all in one call.
            List<ElementId> muros = new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>()
                .Where(DelegateCache.Instance.IsNonBearingWall).Where(checker.CanHide).Select(w => w.Id).ToList();
            if (muros.Count > 0)
            {
                try { checker.View.HideElements(muros); }
                catch (Exception)
                {
                    // algún muro no se puede ocultar en esta vista
                }
            }
        }

        /// <summary>Ajusta la caja de recorte a los elementos y a las rejillas de la vista.</summary>
        private static void FitCropBoxToElements(Document doc, ViewPlan vista, List<Element> barras)
        {
            // Only bounding-box X and Y are used as plan coordinates. With no boxes, the crop box
            // is left unchanged.
            List<BoundingBoxXYZ> cajas = barras.Select(DelegateCache.Instance.GetBoundingBox).Where(b => b != null).ToList();
            if (cajas.Count == 0) return;
            double minU = cajas.Min(b => b.Min.X), minZ = cajas.Min(b => b.Min.Y);
            double maxU = cajas.Max(b => b.Max.X), maxZ = cajas.Max(b => b.Max.Y);
            double cu = (minU + maxU) / 2, cz = (minZ + maxZ) / 2;
            // Grid ends are clamped into a square centred on the elements, sized to the larger
            // extent plus 15 m. A 4 × 2 m spread gives 19 m, so grids can widen the crop by at
            // most 9.5 m from the centre.
            double lu = Math.Max(maxU - minU, maxZ - minZ) + 15 * FeetPerMetre;
            foreach (Grid rj in new FilteredElementCollector(doc, vista.Id).OfClass(typeof(Grid)).Cast<Grid>())
            {
                // Only straight grids are considered; arcs and other curves are skipped.
                if (!(rj.Curve is Line li)) continue;
                foreach (XYZ p in new[] { li.GetEndPoint(0), li.GetEndPoint(1) })
                {
                    double u = ValueHelpers.Clamp(p.X, cu - lu / 2, cu + lu / 2), v = ValueHelpers.Clamp(p.Y, cz - lu / 2, cz + lu / 2);
                    minU = Math.Min(minU, u); maxU = Math.Max(maxU, u); minZ = Math.Min(minZ, v); maxZ = Math.Max(maxZ, v);
                }
            }
            double mrg = 1.5 * FeetPerMetre;   // metro y medio de margen
            BoundingBoxXYZ cb = vista.CropBox;
            Transform inv = cb.Transform.Inverse;
            // The four margin corners are mapped into crop-box coordinates, so the box stays
            // correct even when the crop transform is rotated.
            List<XYZ> esq = new[]
                {
                    new XYZ(minU - mrg, minZ - mrg, 0), new XYZ(maxU + mrg, maxZ + mrg, 0), new XYZ(minU - mrg, maxZ + mrg, 0),
                    new XYZ(maxU + mrg, minZ - mrg, 0)
                }.Select(inv.OfPoint).ToList();
            // Crop depth (Z) is kept; only the in-plane extents change.
            cb.Min = new XYZ(esq.Min(p => p.X), esq.Min(p => p.Y), cb.Min.Z);
            cb.Max = new XYZ(esq.Max(p => p.X), esq.Max(p => p.Y), cb.Max.Z);
            vista.CropBoxActive = true;
            vista.CropBox = cb;
            vista.CropBoxVisible = false;
        }
    }
}
