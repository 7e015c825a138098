/*
 * Collects structural foundations no higher than 1 m above the level nearest project zero, and
 * sorts them into isolated footings, elongated footings, wall strip footings and slabs, with
 * nearby framing beams collected separately. After the options form, each group is coded so that
 * labels, rebar tags and sections share one numbering. A single transaction then deletes earlier
 * generated plans and sections, builds a new cropped and scaled plan, places the text labels, grid
 * dimensions, optional per-code sections and an optional sheet. The counts, codes and collected
 * warnings are reported at the end, and the new sheet or plan is made the active view.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Annotations;
using App.Icons;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Geometry;
using MelteLor.Comun;
using MelteLor.Ubicacion;
using static Resources;

namespace MelteLor.Documentacion
{
    public partial class PlantaCimentacionCommand : ComandoSeguro
    {
        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            LevelFilterContext ctx = new LevelFilterContext();
            UIApplication uiapp = commandData.Application;
            if (!LicenseGate.IsCommandAllowed(uiapp, this.GetType(), true)) return Result.Cancelled;
            Document doc = ModoPrueba.Documento(uiapp);
            // A null document also fails here, because the null-conditional result is then null,
            // which is not equal to false.
            if (doc?.IsFamilyDocument != false) { message = Messages.ZU(); return Result.Failed; }

            // --- 1. Niveles y línea de referencia ---
            var niveles = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(n => n.ProjectElevation).ToList();
            if (niveles.Count == 0) { Aviso.Mostrar(Messages.bLt(), Messages.aAn()); return Result.Cancelled; }
            // The reference level is the one whose project elevation is closest to zero. For
            // levels at -3.0, 0.2 and 3.5 m it picks 0.2 m. On a tie the lower level wins, because
            // OrderBy is stable over the list already sorted by elevation.
            Level nivelRef = niveles.OrderBy(n => Math.Abs(n.ProjectElevation)).First();
            ctx.BaseZ = nivelRef.ProjectElevation;
            // This is the offset between project and survey elevations. Subtracting it from model
            // Z values makes every stored bottom and top depth relative to the level's own
            // elevation base.
            double Z_obra_sobre_z0 = nivelRef.ProjectElevation - nivelRef.Elevation;

            // --- 2. Recogida de cimentaciones ---
            var zapatas = new List<ColumnRecord>();
            var zancas = new List<BeamItem>();
            var zapColumna = new List<(FamilyInstance col, double av, double esp, XYZ pt, XYZ ejeY)>();
            var slabs = new List<FloorPlacement>();
            int nCotaFuera = 0;
            var grids = new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>().Select(g => g.Curve).Where(c => c is Line).ToList();
            var cajasPilares = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralColumns).WhereElementIsNotElementType()
                .Select(l => l.get_BoundingBox(null)).Where(ctx.IsInBand).ToList();

            foreach (Element el in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralFoundation)
                                        .WhereElementIsNotElementType())
            {
                BoundingBoxXYZ bb = el.get_BoundingBox(null);
                // Elements with no box, or whose top lies more than 1 m (3.28 ft) above the
                // reference level, are ignored.
                if (bb == null || bb.Max.Z > ctx.BaseZ + FeetPerMetre) continue;
                if (el is Floor junta)
                {
                    // Thickness in metres is the box height divided by feet per metre.
                    double espJ = (bb.Max.Z - bb.Min.Z) / FeetPerMetre;
                    // Floors thinner than 0.15 m are counted and skipped, so they appear only as a
                    // count in the summary.
                    if (espJ < 0.15) { nCotaFuera++; continue; }     // limpieza, no cota de cimentación
                    PlanarFace caraSup = GetLargestTopFace(junta);
                    string nomJ = junta.FloorType?.Name ?? Messages.bu();
                    (double w, double l, XYZ dir)? eje = caraSup != null ? GetRectangularFaceInfo(caraSup) : null;
                    // A floor becomes an isolated footing only if its top face is rectangular and
                    // its type name lacks the first marker. It must also either contain the second
                    // marker or have its longer side no more than 16.40 ft (5 m). Any other floor
                    // is treated as a slab.
                    if (eje.HasValue && !Formulario.ContainsIgnoringAccents(nomJ, Messages.aXS())
                        && (Formulario.ContainsIgnoringAccents(nomJ, Messages.aCG()) || Math.Max(eje.Value.w, eje.Value.l) <= 16.404199475065614))
                    {
                        // Zapata aislada: dimensiones en el marco de la cara superior
                        XYZ dirZ = eje.Value.dir;
                        // The frame has X along the face direction, Y perpendicular to it in plan,
                        // and Z up. Mapping points into it with the inverse turns a rotated
                        // footing into an axis-aligned one, so min and max give its true sides.
                        Transform marco = Transform.Identity;
                        marco.BasisX = dirZ;
                        marco.BasisY = XYZ.BasisZ.CrossProduct(dirZ);
                        marco.BasisZ = XYZ.BasisZ;
                        List<XYZ> pl = GetGeometryPoints(junta).Select(marco.Inverse.OfPoint).ToList();
                        // If no geometry points come back, the eight box corners are used instead;
                        // for a rotated footing these overstate its size.
                        if (pl.Count == 0) pl = GetBoxCorners(bb).Select(marco.Inverse.OfPoint).ToList();
                        double xlo = pl.Min(p => p.X), xhi = pl.Max(p => p.X), ylo = pl.Min(p => p.Y), yhi = pl.Max(p => p.Y);
                        double wZ = (xhi - xlo) / FeetPerMetre, lZ = (yhi - ylo) / FeetPerMetre;
                        // Width is always the smaller side and length the larger, rounded to
                        // centimetres. A 1.20 × 0.80 m footing stores width 0.80 and length 1.20.
                        zapatas.Add(new ColumnRecord(junta, Math.Round(Math.Min(wZ, lZ), 2), Math.Round(Math.Max(wZ, lZ), 2), Math.Round(espJ, 2),
                            (bb.Min.Z - Z_obra_sobre_z0) / FeetPerMetre, (bb.Max.Z - Z_obra_sobre_z0) / FeetPerMetre,
                            CreateSlabFrame(marco, xlo, xhi, ylo, yhi, bb)));
                    }
                    else
                    {
                        // Area in m² comes from the top face, or from the plan area of the box
                        // when there is no face. Square feet are divided by 10.764.
                        double areaJ = (caraSup?.Area ?? (bb.Max.X - bb.Min.X) * (bb.Max.Y - bb.Min.Y)) / 10.76391041670972;
                        slabs.Add(new FloorPlacement(junta, Math.Round(espJ, 2), areaJ, (bb.Min.Z - Z_obra_sobre_z0) / FeetPerMetre,
                            FindLabelPoint(caraSup, bb, ctx.BaseZ, grids, cajasPilares)));
                    }
                }
                else if (el is FamilyInstance fc)
                {
                    // Points are taken into the instance's own coordinates, so extents are
                    // measured along the family's axes whatever its rotation.
                    Transform T = fc.GetTransform(), Ti = T.Inverse;
                    List<XYZ> pl = GetGeometryPoints(fc).Select(p => Ti.OfPoint(p)).ToList();           // plan local
                    if (pl.Count == 0) pl = GetBoxCorners(bb).Select(p => Ti.OfPoint(p)).ToList();
                    double xlo = pl.Min(p => p.X), xhi = pl.Max(p => p.X), ylo = pl.Min(p => p.Y), yhi = pl.Max(p => p.Y);
                    double wL = (xhi - xlo) / FeetPerMetre, lL = (yhi - ylo) / FeetPerMetre;
                    string nomS = fc.Symbol.FamilyName + Messages.bv() + fc.Symbol.Name;
                    // Alargada si un lado triplica al otro o si el nombre lo indica
                    bool alargada = Math.Max(wL, lL) >= 3 * Math.Max(Math.Min(wL, lL), 0.01)
                              || Formulario.ContainsIgnoringAccents(nomS, Messages.alN()) || Formulario.ContainsIgnoringAccents(nomS, Messages.bLU()) || Formulario.ContainsIgnoringAccents(nomS, Messages.bLu());
                    if (alargada)
                    {
                        // The plan centre is the midpoint of the local extents, mapped back to
                        // model coordinates.
                        XYZ ptCx = T.OfPoint(new XYZ((xlo + xhi) / 2, (ylo + yhi) / 2, 0));     // centro del plan
                        // The stored axis follows the longer local side: BasisX when the X extent
                        // is at least the Y extent.
                        XYZ ejeY = wL >= lL ? T.BasisX : T.BasisY;
                        // The point is moved to the reference elevation and the axis flattened to
                        // plan and normalized, so labels later sit in the plan's plane.
                        zapColumna.Add((fc, Math.Round(Math.Min(wL, lL), 2), Math.Round((bb.Max.Z - bb.Min.Z) / FeetPerMetre, 2), new XYZ(ptCx.X, ptCx.Y, ctx.BaseZ), new XYZ(ejeY.X, ejeY.Y, 0).Normalize()));
                    }
                    else
                        zapatas.Add(new ColumnRecord(fc, Math.Round(Math.Min(wL, lL), 2), Math.Round(Math.Max(wL, lL), 2), Math.Round((bb.Max.Z - bb.Min.Z) / FeetPerMetre, 2),
                            (bb.Min.Z - Z_obra_sobre_z0) / FeetPerMetre, (bb.Max.Z - Z_obra_sobre_z0) / FeetPerMetre,
                            CreateSlabFrame(T, xlo, xhi, ylo, yhi, bb)));
                }
                else if (el is WallFoundation wf && doc.GetElement(wf.WallId) is Wall muroRef && muroRef.Location is LocationCurve lc)
                {
                    // The wall direction is rotated 90° in plan to give the strip's horizontal
                    // normal.
                    var g = new { nrm = (lc.Curve.GetEndPoint(1) - lc.Curve.GetEndPoint(0)).Normalize() };
                    g = new { nrm = new XYZ(-g.nrm.Y, g.nrm.X, 0) };
                    var vs = GetGeometryPoints(wf);
                    // Strip width is the spread of the footing's vertices projected onto that
                    // normal, in metres. Without vertices, the smaller plan side of the box is
                    // used.
                    double anchoW = vs.Count > 0 ? (vs.Max(p => p.X * g.nrm.X + p.Y * g.nrm.Y) - vs.Min(p => p.X * g.nrm.X + p.Y * g.nrm.Y)) / FeetPerMetre
                                                 : Math.Min(bb.Max.X - bb.Min.X, bb.Max.Y - bb.Min.Y) / FeetPerMetre;
                    // Strip length comes from the wall's location curve, not from the footing
                    // geometry.
                    zancas.Add(new BeamItem(wf, Math.Round(anchoW, 2), Math.Round((bb.Max.Z - bb.Min.Z) / FeetPerMetre, 2),
                        lc.Curve.Length / FeetPerMetre, (bb.Min.Z - Z_obra_sobre_z0) / FeetPerMetre));
                }
            }
            // Vigas estructurales próximas al plano de cimentación
            var vigas = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralFraming)
                                        .OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Where(ctx.IsFootingInRange).ToList();
            // When nothing was found, floors in the floor category are checked only to choose
            // which text the message ends with.
            if (zapatas.Count + zancas.Count + vigas.Count + zapColumna.Count + slabs.Count == 0)
            {
                bool haySlabs2 = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Floors)
                                    .OfClass(typeof(Floor)).Cast<Floor>().Any(ctx.IsFloorInRange);
                Aviso.Mostrar(Messages.bLt(), Messages.bLV() + nivelRef.Name + Messages.bLv()
                    + (haySlabs2 ? Messages.bLW() : Messages.bu()));
                return Result.Cancelled;
            }

            // --- 2c. Formulario de opciones -----------------------------------------
            var ofp = new Formulario(Messages.bLt(),
                string.Format(Messages.bLw(), nivelRef.Name, zapatas.Count, zancas.Count, vigas.Count)
                + (slabs.Count > 0 ? string.Format(Messages.bLX(), slabs.Count) : Messages.bu()) + Messages.bLx())
            {
                BotonAceptar = Messages.bLY()
            };
            // Four scale choices, the first selected by default; the index read back maps to the
            // array below.
            ofp.Opcion(Messages.aTc(), Messages.BJG(),
                new[] { Messages.ByZ(), Messages.Byz(),
                        Messages.BZA(), Messages.BZa() },
                0, true);
            ofp.SiNo(Messages.BZF(), Messages.bLy(), true);
            ofp.SiNo(Messages.bLZ(), Messages.bLz(), true);
            ofp.SiNo(Messages.bkl(), Messages.blA(), true);
            ofp.SiNo(Messages.IX(), Messages.bla(), true);
            ofp.SiNo(Messages.JX(), Messages.blB(), true);
            if (!ofp.Mostrar(uiapp)) return Result.Cancelled;
            // Escala: 0 = automática
            int escalaForm = new[] { 0, 50, 75, 100 }[ValueHelpers.Clamp(ofp.LeerOpcion(Messages.aTc()), 0, 3)];
            bool detrasEstructura = ofp.LeerSiNo(Messages.bLZ());
            bool mallas = ofp.LeerSiNo(Messages.bkl());
            bool rotuloPortico = ofp.LeerSiNo(Messages.JX());
            // Sections need isolated footings, so the option is dropped when none were found.
            bool spcot = ofp.LeerSiNo(Messages.IX()) && zapatas.Count > 0;        // sólo si hay zapatas

            // --- Numeración por zapata, misma para cota y malla ---
            ctx.CodesZ = AssignTypeMarks(zapatas, DelegateCache.Instance.GetCuboidDimensions, Messages.aCg(), c => c.Host);
            // Numeración por zanca
            var codC = AssignTypeMarks(zancas, DelegateCache.Instance.GetBoxDimensions, Messages.aCL(), b => b.Foundation);
            // Dimensiones y numeración de las vigas
            ctx.DimensionsById = vigas.ToDictionary(fi => fi.Id, DelegateCache.Instance.GetFamilyInstanceSize);
            // Beam dimensions are stored before coding because they are read again for every beam
            // label. Each collected beam therefore has an entry.
            var codVigas = AssignTypeMarks(vigas, ctx.DimensionsOf, Messages.blb(), fi => fi);
            // Losas: si todas tienen el mismo espesor se rotulan con su nombre; si no, se numeran
            ctx.CodesP = slabs.Select(x => Math.Round(x.Espesor, 3)).Distinct().Count() <= 1
                   ? slabs.ToDictionary(x => x.Floor.Id, DelegateCache.Instance.GetSlabLabel)
                   : AssignTypeMarks(slabs, DelegateCache.Instance.GetSlabDimensions, Messages.YI(), s => s.Floor);

            // Armaduras agrupadas por anfitrión
            ctx.porHost = (mallas || spcot) ? RebarPositionTools.GroupRebarsByHost(doc) : new Dictionary<ElementId, List<Element>>();
            // Rebar is grouped only when mesh labels or sections were requested; otherwise both
            // maps are empty and later lookups find nothing.
            ctx.mallas = (mallas || spcot) ? BuildRebarLayers(zapatas, ctx.porHost) : new Dictionary<ElementId, List<GridLabel>>();

            // --- 4. Vista, corte y geometría ---
            var vft = spcot ? new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                                    .FirstOrDefault(DelegateCache.Instance.IsSectionFamily) : null;
            ViewSheet lamina = null; bool reutLS = false;
            int nCot = 0, nMallasRot = 0; var acs = new List<FootingRecord>();
            var pliegos = new List<ViewSheet>();
            bool permPliegos = false;
            var avisos = new List<string>();

            // All view, annotation and sheet work happens in one transaction, with SinAvisos
            // installed as the failures preprocessor before it starts.
            using (Transaction t = new Transaction(doc, Messages.blC()))
            {
                FailureHandlingOptions fho = t.GetFailureHandlingOptions();
                fho.SetFailuresPreprocessor(new SinAvisos());
                t.SetFailureHandlingOptions(fho);
                t.Start();

                // Earlier plans matching the predicate are removed first, so repeated runs replace
                // their output. Sections are deleted one by one, and a failed delete only adds a
                // warning.
                List<ElementId> planasAnt = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                                             .Where(DelegateCache.Instance.IsPlanMatch).Select(v => v.Id).ToList();
                ViewPruner.PruneCopies(doc, planasAnt, avisos);
                foreach (ElementId sid in new FilteredElementCollector(doc).OfClass(typeof(ViewSection)).Cast<ViewSection>()
                                           .Where(DelegateCache.Instance.IsSectionMatch).Select(s => s.Id).ToList())
                    try { doc.Delete(sid); } catch (Exception) { avisos.Add(Messages.blc() + doc.GetElement(sid)?.Name + Messages.blD()); }

                // First requires at least one matching plan type; otherwise the exception leaves
                // the transaction uncommitted.
                var vftPlan = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                               .Where(DelegateCache.Instance.IsPlanFamily).OrderBy(DelegateCache.Instance.GetFamilyTypeOrder).First();
                ctx.ViewPlan = ViewPlan.Create(doc, vftPlan.Id, nivelRef.Id);
                // The template is detached so that the view range, detail level and style set
                // below take effect.
                if (ctx.ViewPlan.ViewTemplateId != ElementId.InvalidElementId) ctx.ViewPlan.ViewTemplateId = ElementId.InvalidElementId;  // planta limpia
                ctx.ViewPlan.Name = ElevacionesCommand.UniqueViewName(doc, Messages.ByJ());
                try { ctx.ViewPlan.get_Parameter(BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP)?.Set(ElementId.InvalidElementId); } catch (Exception) { }
                // Zc is the deepest bottom of footings, elongated footings, strips and slabs in metres. An empty group
                // contributes 0 to the minimum.
                double Zc = Math.Min(Math.Min(Math.Min(zapatas.Select(DelegateCache.Instance.GetCuboidFondo).DefaultIfEmpty(0).Min(),
                                              zancas.Select(DelegateCache.Instance.GetBoxFondo).DefaultIfEmpty(0).Min()),
                                     slabs.Select(DelegateCache.Instance.GetSlabFondo).DefaultIfEmpty(0).Min()),
                                     zapColumna.Select(v => (v.col.get_BoundingBox(null).Min.Z - Z_obra_sobre_z0) / FeetPerMetre).DefaultIfEmpty(0).Min());
                // The elevation argument is that depth less the level elevation in metres, less a
                // further 0.3 m. For footings bottoming at -1.2 m on a level at 0, it is -1.5 m.
                SetPlanViewRange(ctx.ViewPlan, nivelRef, Zc - nivelRef.Elevation / FeetPerMetre - 0.3);      // plano de corte a cota calculada
                ctx.ViewPlan.DetailLevel = ViewDetailLevel.Medium; ctx.ViewPlan.DisplayStyle = DisplayStyle.HLR;   // sin sombras
                HideWalls(doc, ctx.ViewPlan);
                // The regenerations make the crop fitting see the updated range and lets the scale
                // test see the fitted crop.
                doc.Regenerate();
                FitCropBoxToElements(doc, ctx.ViewPlan, zapatas.Select(z => z.Host).Concat(zancas.Select(z => z.Foundation)).Concat(vigas).Concat(zapColumna.Select(v => v.col)).Concat(slabs.Select(z => z.Floor)).ToList());   // crop en un único cambio
                doc.Regenerate();

                // Automatic scale takes the first listed scale the context accepts, falling back
                // to 1:200.
                int escN = escalaForm > 0 ? escalaForm : Enumerable.FirstOrDefault(new[] { 50, 75, 100, 125, 150, 200 }, ctx.IsCropFitting, 200);
                ctx.ViewPlan.Scale = escN;
                doc.Regenerate();
                LaminaVolumetria.SheetDrawer lv = new LaminaVolumetria.SheetDrawer(doc, ctx.ViewPlan);
                // Three text types are created up front, shared by the plan labels and passed into
                // every section.
                ElementId tidC = lv.GetOrCreateTextType(2.5, true), tidS = lv.GetOrCreateTextType(2, false), tidCota = lv.GetOrCreateTextType(2.5, false);

                // cotas de zapatas
                foreach (ColumnRecord z in zapatas)
                {
                    BoundingBoxXYZ bbZ = z.Host.get_BoundingBox(null);
                    if (bbZ == null) continue;
                    // The offset is scaled by the view scale so that the gap stays constant on
                    // paper. At 1:50 it is 0.131 ft, or 40 mm in the model.
                    XYZ posC = new XYZ(bbZ.Max.X + 0.0026246719160104987 * escN, bbZ.Min.Y, ctx.BaseZ);
                    string msg = ctx.CodesZ[z.Host.Id] + Messages.bV() + FormatNumber(z.Width) + Messages.JR() + FormatNumber(z.Length)
                               + (detrasEstructura ? Messages.bld() + FormatNumber(z.Height) + Messages.blE() + FormatDimension(z.Fondo) : Messages.bu());
                    CreateTextNote(doc, ctx.ViewPlan, posC, msg, tidC, VerticalTextAlignment.Middle, 0, HorizontalTextAlignment.Left);
                    // mallas de la zapata
                    if (mallas && ctx.mallas.TryGetValue(z.Host.Id, out var mz) && mz.Count > 0) { PlaceRebarLabels(doc, ctx.ViewPlan, z, mz, tidS, escN, ctx.BaseZ); nMallasRot++; }
                }
                // zancas: cota justo encima de su borde superior, centrada sobre su eje
                foreach (BeamItem c in zancas)
                {
                    // Only strips whose wall has a straight location line get a label.
                    if (!(doc.GetElement(c.Foundation.WallId) is Wall muro) || !(muro.Location is LocationCurve lc) || !(lc.Curve is Line ln)) continue;
                    XYZ dir = ln.Direction;                                                // Asegura que el eje va hacia la derecha/arriba
                    // The direction is flipped to point right, or up when vertical. Atan2 then
                    // gives an angle between -90° and 90°, so text never reads upside down.
                    if (dir.X < -1e-6 || (Math.Abs(dir.X) <= 1e-6 && dir.Y < 0)) dir = dir.Negate();
                    XYZ mid = ln.Evaluate(0.5, true);                                          // punto medio de la zanca
                    XYZ arr = new XYZ(-dir.Y, dir.X, 0);                                   // hacia arriba (perpendicular)
                    // The label is pushed off the axis by half the strip width plus a scaled paper
                    // gap, so it sits beyond the strip's edge.
                    CreateTextNote(doc, ctx.ViewPlan, new XYZ(mid.X, mid.Y, ctx.BaseZ) + arr * (c.Ancho * FeetPerMetre / 2 + FeetPerMillimetre * escN),
                      codC[c.Foundation.Id], tidS, VerticalTextAlignment.Middle,
                      Math.Atan2(dir.Y, dir.X), HorizontalTextAlignment.Center);
                }
                // vigas: cota (ancho × largo) justo encima de su borde superior
                foreach (FamilyInstance fi in vigas)
                {
                    if (!(fi.Location is LocationCurve mlc) || !(mlc.Curve is Line mln)) continue;
                    XYZ mdir = mln.Direction;                                          // Asegura que el eje va hacia la derecha/arriba
                    if (mdir.X < -1e-6 || (Math.Abs(mdir.X) <= 1e-6 && mdir.Y < 0)) mdir = mdir.Negate();
                    XYZ mmid = mln.Evaluate(0.5, true);
                    XYZ marr = new XYZ(-mdir.Y, mdir.X, 0);                            // hacia arriba
                    // Beam dimensions are divided by 100 before being used as metres.
                    var (ancho, largo) = ctx.DimensionsById[fi.Id];
                    string codA = codVigas[fi.Id];
                    // Without the frame option, the plain format is used. With it, codes matching
                    // the pattern stand alone, and others get the size in metres appended.
                    string msgPil = !rotuloPortico ? string.Format(Messages.ble(), codA, ancho, largo)
                                 : MatchesPattern(codA) ? codA
                                 : codA + Messages.IJ() + FormatNumber(ancho / 100.0) + Messages.JR() + FormatNumber(largo / 100.0) + Messages.Sc();
                    CreateTextNote(doc, ctx.ViewPlan, new XYZ(mmid.X, mmid.Y, ctx.BaseZ) + marr * (ancho / 100.0 * FeetPerMetre / 2 + 0.0026246719160104987 * escN),
                      msgPil,
                      tidS, VerticalTextAlignment.Middle,
                      Math.Atan2(mdir.Y, mdir.X), HorizontalTextAlignment.Center);
                }
                // zapatas alargadas: nombre del tipo junto a su eje
                foreach (var zc in zapColumna)
                {
                    XYZ ejeZ = zc.ejeY;
                    // The same right-or-up flip as for strips keeps these labels readable.
                    if (ejeZ.X < -1e-6 || (Math.Abs(ejeZ.X) <= 1e-6 && ejeZ.Y < 0)) ejeZ = ejeZ.Negate();
                    XYZ perp = new XYZ(-ejeZ.Y, ejeZ.X, 0);
                    string nomTipo = Regex.Replace(zc.col.Symbol.Name.Trim(), Messages.aSL(), Messages.bv());
                    // A failed label is skipped so the remaining footings are still labelled.
                    try
                    {
                        CreateTextNote(doc, ctx.ViewPlan, zc.pt + perp * (zc.av * FeetPerMetre / 2 + 0.0026246719160104987 * escN),
                          nomTipo, tidS, VerticalTextAlignment.Middle, Math.Atan2(ejeZ.Y, ejeZ.X), HorizontalTextAlignment.Center);
                    }
                    catch (Exception) { }
                }
                // losas: una sola cota con su nombre, en su punto de rótulo
                foreach (FloorPlacement s in slabs)
                    try
                    {
                        CreateTextNote(doc, ctx.ViewPlan, s.Rotulo, ctx.CodesP[s.Floor.Id] + Messages.blF() + FormatNumber(s.Espesor) + Messages.blf() + FormatDimension(s.Fondo),
                          tidC, VerticalTextAlignment.Bottom, 0, HorizontalTextAlignment.Center);
                    }
                    catch (Exception) { }

                // Cotas de ejes
                var ejesVista = new FilteredElementCollector(doc, ctx.ViewPlan.Id).OfClass(typeof(Grid)).Cast<Grid>().Where(g => g.Curve is Line).ToList();
                if (ejesVista.Count >= 2)
                    try { nCot = MelteLor.General.CotasEjesCommand.CreateAxisDimensions(doc, ctx.ViewPlan, ejesVista, true, false,
                                                            0.03937007874015748 * escN,
                                                            PlantasArquitecturaCommand.GetOrCreateDimensionType(doc), avisos); }
                    catch (Exception ex) { avisos.Add(Messages.blG() + ex.Message); }

                // Secciones por grupo de zapatas
                if (spcot)
                {
                    // Without the section view type, a warning replaces all sections.
                    if (vft == null) avisos.Add(Messages.blg());
                    else
                        foreach (var g in zapatas.GroupBy(ctx.CodeOfItem)
                                                 .OrderBy(k => k.Key, StringComparer.Ordinal))
                        {
                            // The representative footing is the one with most rebar meshes, then
                            // most hosted items, then the first by the id key.
                            var cab = g.OrderByDescending(ctx.MeshCount).ThenByDescending(ctx.HostCount).ThenBy(DelegateCache.Instance.GetCuboidId).First();
                            try
                            {
                                var spc = CreateSectionView(doc, vft, cab, g.Key, g.ToList(), niveles, ctx.porHost,
                                    ctx.mallas.TryGetValue(cab.Host.Id, out var mC) ? mC : null, tidC, tidS, tidCota, avisos);
                                if (spc != null) acs.Add(spc);
                            }
                            catch (Exception ex) { avisos.Add(Messages.blH() + g.Key + Messages.blh() + ex.Message + Messages.GS()); }
                        }
                }

                // The sheet is made only when that option is set. It also receives the sections
                // and returns whether an existing sheet was reused and which extra sheets were
                // made.
                if (ofp.LeerSiNo(Messages.BZF()))
                    lamina = CreatePlantaCimentacionSheet(doc, ctx.ViewPlan, escN, zapatas, zancas, slabs, ctx.CodesZ, codC, ctx.CodesP, vigas.Count, nivelRef, avisos, acs, detrasEstructura, out reutLS, out pliegos, out permPliegos);

                // A failed commit reports the warnings gathered so far and ends the command
                // without a summary.
                if (t.Commit() != TransactionStatus.Committed)
                { Informe.Mostrar(Messages.bLt(), Messages.BzT(), avisos); return Result.Failed; }
            }

            var info = new List<string> {
                string.Format(Messages.blI(), zapatas.Count, ctx.CodesZ.Values.Distinct().Count(), zancas.Count, vigas.Count, nCot) };
            // At most six distinct type labels of elongated footings are listed.
            if (zapColumna.Count > 0) info.Add(string.Format(Messages.bli(), zapColumna.Count, string.Join(Messages.gX(), zapColumna.Select(DelegateCache.Instance.GetPlacementLabel).Distinct().Take(6))));
            if (slabs.Count > 0) info.Add(string.Format(Messages.blJ(), slabs.Count, string.Join(Messages.gX(), slabs.GroupBy(ctx.PieceCode).Select(DelegateCache.Instance.GetSlabGroupKey))));
            int nEnMalla = zapatas.Count(DelegateCache.Instance.IsFloor);
            if (nEnMalla > 0) info.Add(string.Format(Messages.blj(), nEnMalla));
            if (nCotaFuera > 0) info.Add(string.Format(Messages.blK(), nCotaFuera));
            info.AddRange(zapatas.GroupBy(ctx.ItemCode).OrderBy(g => g.Key, StringComparer.Ordinal).Select(DelegateCache.Instance.GetCuboidKey));
            if (mallas && zapatas.Count > 0) info.Add(string.Format(Messages.blk(), nMallasRot, zapatas.Count) + (nMallasRot < zapatas.Count ? Messages.blL() : Messages.ge()));
            // The sheet text names the main sheet when sections are allowed on it. Otherwise it
            // lists the extra sheets, or uses a default text when there are none.
            string pliegoTxt = permPliegos && lamina != null ? Messages.blm() + lamina.SheetNumber
                             : pliegos.Count > 0 ? Messages.blM() + string.Join(Messages.gX(), pliegos.Select(p => p.SheetNumber)) : Messages.bll();
            if (acs.Count > 0) info.Add(string.Format(Messages.blN(), EscalaCorte, acs.Count, string.Join(Messages.gX(), acs.Select(DelegateCache.Instance.GetSectionCodigo)), pliegoTxt));
            if (lamina != null) info.Add(string.Format(Messages.bln(), lamina.SheetNumber, lamina.Name, reutLS ? 1 : 0));
            if (ModoPrueba.Activo) ModoPrueba.Registrar(Messages.blO() + info[0] + (lamina != null ? string.Format(Messages.BZN(), lamina.SheetNumber, reutLS ? 1 : 0) : Messages.bu())
                                                    + string.Format(Messages.blo(), nMallasRot, acs.Count) + (acs.Count > 0 ? Messages.bv() + pliegoTxt : Messages.bu()));

            Informe.Mostrar(Messages.bLt(), Messages.blP(), info.Concat(avisos));
            // In test mode the active view is left unchanged; elsewhere it switches to the sheet,
            // or to the plan when no sheet was made.
            if (!ModoPrueba.Activo)
                try { uiapp.ActiveUIDocument.ActiveView = lamina ?? (View)ctx.ViewPlan; } catch (Exception) { /* vista activa no disponible */ }
            return Result.Succeeded;
        }
    }
}
