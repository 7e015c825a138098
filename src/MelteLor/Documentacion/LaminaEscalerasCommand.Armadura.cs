/*
 * Prepares the staircase drawings. BuildStairLaminas sorts every bar position of a stair flight's
 * rebar into role and side groups, using the flight's curve mapping. It draws each group in
 * profile and measures a median spacing. It then places one label per group, recording the
 * occupied boxes in the shared cajasTextos list so later placements can avoid them.
 * CreateStairSectionView makes a plan view on the stair's level, sets its view range relative to
 * the stair top and crops it to the stair's bounding box plus a margin, deleting the view if any
 * step throws. BuildViewNameSuffix picks a name suffix from a count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Geometry;
using MelteLor.Comun;

namespace MelteLor.Documentacion
{
    public partial class LaminaEscalerasCommand : ComandoSeguro
    {
        /// <summary>
        /// Returns how many groups were labeled, or 0 when the flight has no rebar or no group gets
        /// a drawing. When anything is drawn, it also appends to cajasTextos one box spanning all
        /// drawn bands.
        /// </summary>
        private static int BuildStairLaminas(Document doc, CircleContext refs, StairFlight escalera, ElementId vistaId,
            List<(double x, double y)> fondoSolido, List<(double x1, double y1, double x2, double y2)> cajasTextos)
        {
            var contexto = new LaminaContext { Layout = refs, fondo = fondoSolido, Mapper = escalera.Curva };
            var curva = contexto.Mapper;
            var vectores = escalera.CenterCurve;
            var aceros = escalera.Acero;
            if (aceros.Count == 0) return 0;
            contexto.Ratio = curva.PathRadius;
            double R = contexto.Ratio;
            var tramos = new List<LaminaGroup>();
            foreach (var r in aceros)
            {
                var tipo = doc.GetElement(r.GetTypeId()) as RebarBarType;
                if (tipo == null) continue;
                foreach (var barra in RebarPositionTools.EnumerateBarPositions(r))
                {
                    // Both endpoints of every centerline curve are collected, so shared interior
                    // points appear twice; the min/max and crossing searches below are unaffected
                    // by that.
                    var pts = barra.Centerline.SelectMany(c => new[] { c.GetEndPoint(0), c.GetEndPoint(1) }).ToList();
                    if (pts.Count < 2) continue;
                    var norm = SpiralStairGeometry.MidpointAlongCurves(barra.Centerline);
                    if (norm == null) continue;
                    // largo is the radial extent and ancho is the angular extent turned into arc
                    // length at the path radius. For example, an angle span of 0.5 at R = 4 gives
                    // ancho 2, so a bar with a radial extent of 3 takes the bEZ role.
                    double largo = pts.Max(p => curva.DistanceFromCenter(p)) - pts.Min(p => curva.DistanceFromCenter(p));
                    double ancho = (pts.Max(p => curva.NormalizedAngle(p)) - pts.Min(p => curva.NormalizedAngle(p))) * R;
                    int lado = 0;
                    string rol;
                    if (largo > ancho)
                        rol = Resources.Messages.bEZ();
                    else if (vectores != null && escalera.Thickness > 0)
                    {
                        // The radius is floored so Slope / gi below never divides by zero for a
                        // midpoint at the center.
                        double gi = Math.Max(curva.DistanceFromCenter(norm), 0.03280839895013123);
                        double gh = curva.NormalizedAngle(norm);
                        // Dividing the vertical offset from the center curve by sqrt(1 +
                        // (Slope/gi)^2) turns it into a distance measured normal to the sloped
                        // surface. Bars beyond half the thickness take the gc role, with side 0 or
                        // 1 chosen by whether their angle lies before or after half the sweep.
                        if ((norm.Z - vectores.Evaluate(gh)) / Math.Sqrt(1 + vectores.Slope / gi * (vectores.Slope / gi)) > escalera.Thickness / 2)
                        {
                            rol = Resources.Messages.gc();
                            lado = gh < curva.Barrido / 2 ? 0 : 1;
                        }
                        else
                            rol = Resources.Messages.gD();
                    }
                    else
                        rol = Resources.Messages.gD();

                    // Groups are keyed by role and side only. The stored bar type is that of the
                    // first bar met, so a group with mixed types is labeled with that first type.
                    var tramo = tramos.FirstOrDefault(v => v.Rol == rol && v.Lado == lado);
                    if (tramo == null)
                        tramos.Add(tramo = new LaminaGroup { Rol = rol, Lado = lado, Tipo = tipo });
                    tramo.Barras.Add((r, barra, pts, norm));
                }
            }
            if (tramos.Count == 0) return 0;
            var dim = ElevacionesCommand.GetOrCreateLineStyle(doc, Resources.Messages.bei(), 6, new Color(0, 0, 0));
            double arriba = escalera.Huellas[0].StartX, abajo = escalera.Huellas[escalera.Huellas.Count - 1].EndX;
            var cajasHorizontales = new List<(double, double, double, double)>();
            var anotaciones = new List<(double, double, double, double)>();
            var references = new List<(double, double, double, double)>();
            int count = 0;
            // The sort fixes the order in which labels are placed, which matters because each
            // placement checks the boxes collected from earlier ones.
            foreach (var tramo in tramos.OrderBy(DelegateCache.Instance.RolCode).ThenBy(v => v.Lado))
            {
                var bandas = new List<(double, double, double, double)>();
                double? ast = null;
                if (tramo.Rol == Resources.Messages.bEZ())
                {
                    var lineas = new List<(double u, double v)>();
                    foreach (var b in tramo.Barras)
                    {
                        var pts = b.Item3;
                        XYZ cruce = null;
                        // This finds the first segment where the signed distance from the path
                        // radius changes sign and interpolates linearly. For example, d0 = 0.2 and
                        // d1 = -0.6 give a crossing a quarter of the way along. When no segment
                        // crosses, the bar's curve midpoint is used instead.
                        for (int i = 1; i < pts.Count && cruce == null; i++)
                        {
                            double d0 = curva.DistanceFromCenter(pts[i - 1]) - R;
                            double d1 = curva.DistanceFromCenter(pts[i]) - R;
                            if (d0 * d1 <= 0 && Math.Abs(d0 - d1) > 1e-9)
                                cruce = pts[i - 1] + (pts[i] - pts[i - 1]) * (d0 / (d0 - d1));
                        }
                        lineas.Add(contexto.ToProfilePoint(cruce ?? b.Item4));
                    }
                    // The circle is half the bar diameter, but never smaller than 0.35 times
                    // refs.ScaleMm, so thin bars stay visible.
                    double dibujoL = Math.Max(tramo.Tipo.BarModelDiameter / 2, 0.35 * refs.ScaleMm);
                    foreach (var l in lineas) DrawCircleOutline(doc, refs, l.u, l.v, dibujoL, dim);
                    bandas.AddRange(lineas.Select(l => (l.u, l.v, l.u, l.v)));
                    var uOrd = lineas.OrderBy(l => l.u).ToList();
                    var pasos = new List<double>();
                    for (int i = 1; i < uOrd.Count; i++)
                    {
                        double d = Math.Sqrt((uOrd[i].u - uOrd[i - 1].u) * (uOrd[i].u - uOrd[i - 1].u) +
                            (uOrd[i].v - uOrd[i - 1].v) * (uOrd[i].v - uOrd[i - 1].v));
                        // Gaps at or below this threshold are skipped so that coincident bars
                        // cannot drag the median spacing to zero.
                        if (d > 0.016404199475065617) pasos.Add(d);
                    }
                    if (pasos.Count > 0) ast = ElevacionesCommand.Median(pasos);
                }
                else
                {
                    // For the other roles only one representative bar is drawn: the first one when
                    // ordered by contexto.ToleranceDelta.
                    var puntos = tramo.Barras
                        .OrderBy(contexto.ToleranceDelta).First().Item3
                        .Select(contexto.ToProfilePoint).ToList();
                    for (int i = 1; i < puntos.Count; i++)
                    {
                        // Segments with a tiny Manhattan length are skipped; repeated endpoints
                        // give exactly zero here.
                        if (Math.Abs(puntos[i].Item1 - puntos[i - 1].Item1) + Math.Abs(puntos[i].Item2 - puntos[i - 1].Item2) <
                            0.003280839895013123) continue;
                        CreateDetailLine(doc, refs.View, refs.PointAt(puntos[i - 1].Item1, puntos[i - 1].Item2),
                            refs.PointAt(puntos[i].Item1, puntos[i].Item2), dim);
                        bandas.Add((puntos[i - 1].Item1, puntos[i - 1].Item2, puntos[i].Item1, puntos[i].Item2));
                    }
                    // Spacing here comes from the sorted projected values, using the same gap
                    // threshold and the median.
                    var uOrd = tramo.Barras.Select(contexto.ProjectedValue).OrderBy(u => u).ToList();
                    var pasos = new List<double>();
                    for (int i = 1; i < uOrd.Count; i++)
                        if (uOrd[i] - uOrd[i - 1] > 0.016404199475065617) pasos.Add(uOrd[i] - uOrd[i - 1]);
                    if (pasos.Count > 0) ast = ElevacionesCommand.Median(pasos);
                }
                // When every position in the group comes from one rebar element and there is more
                // than one position, a shape-driven element's spacing from GetRebarSpacing
                // replaces the measured median. Any exception is swallowed and the measured value
                // is kept.
                if (tramo.Barras.Select(b => b.Item1.Id).Distinct().ToList().Count == 1 && tramo.Barras.Count > 1)
                {
                    var barra = tramo.Barras[0].Item1;
                    try
                    {
                        if (barra.IsRebarShapeDriven())
                        {
                            var padron = GetRebarSpacing(barra, tramo.Barras.Select(b => b.Item2).ToList());
                            if (padron.HasValue) ast = padron.Value;
                        }
                    }
                    catch (Exception) { }
                }
                // A group that drew nothing gets no label and is not counted.
                if (bandas.Count == 0) continue;
                // The label's x is a fraction of the way from the first tread start to the last
                // tread end. For example, with arriba 0, abajo 10 and a gc group on side 1, x =
                // 0.88 * 10 = 8.8.
                double tl = tramo.Rol == Resources.Messages.bEZ() ? 0.37 : tramo.Rol == Resources.Messages.gD() ? 0.62 :
                    tramo.Lado == 0 ? 0.12 : 0.88;
                double x = arriba + tl * (abajo - arriba);
                string txt = BuildRebarLabel(tramo.Barras.Count, tramo.Tipo, ast, tramo.Rol);
                PlaceRebarLabel(doc, refs, bandas, x, contexto.ClampToBase, txt, vistaId, 2, cajasHorizontales, cajasTextos, anotaciones);
                references.AddRange(bandas);
                count++;
            }
            if (references.Count > 0)
                cajasTextos.Add((references.Min(t => Math.Min(t.Item1, t.Item3)), references.Min(t => Math.Min(t.Item2, t.Item4)),
                    references.Max(t => Math.Max(t.Item1, t.Item3)), references.Max(t => Math.Max(t.Item2, t.Item4))));
            return count;
        }

        /// <summary>
        /// Returns null when the stair has no bounding box. The level is the stair's base-level
        /// parameter, else the highest level passing IsAtOrBelowBase, else the first level in
        /// niveles.
        /// </summary>
        private static DetailViewResult CreateStairSectionView(Document doc, ViewFamilyType tipo, StairEntry escalera, List<Level> niveles)
        {
            var bb = escalera.Stairs.get_BoundingBox(null);
            if (bb == null) return null;
            var filtro = new LevelBelowFilter { Bounds = bb };
            var nivel = doc.GetElement(escalera.Stairs.get_Parameter(BuiltInParameter.STAIRS_BASE_LEVEL_PARAM)?.AsElementId() ??
                ElementId.InvalidElementId) as Level ??
                niveles.Where(filtro.IsAtOrBelowBase).OrderByDescending(n => n.ProjectElevation).FirstOrDefault() ??
                niveles.First();
            // The view exists before the try, so any later failure deletes it and rethrows rather
            // than leaving a half-set view in the document.
            var vista = ViewPlan.Create(doc, tipo.Id, nivel.Id);
            try
            {
                // The template is cleared so the view range, scale, detail level and display style
                // set below take effect on this view.
                if (vista.ViewTemplateId != ElementId.InvalidElementId) vista.ViewTemplateId = ElementId.InvalidElementId;
                vista.Name = ElevacionesCommand.UniqueViewName(doc, NormalizeText($"{Resources.Messages.bEN()}{escalera.Corto}{Resources.Messages.beJ()}"));
                try { vista.get_Parameter(BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP)?.Set(ElementId.InvalidElementId); }
                catch (Exception) { }
                // elev is measured from the level to slightly above the stair top. The cut plane
                // sits there and the top clip above it, so the whole stair lies below the cut.
                // Bottom and depth go below the level.
                double elev = bb.Max.Z - nivel.ProjectElevation + 0.16404199475065617;
                var rango = vista.GetViewRange();
                foreach (var (plano, valor) in new[] {
                    (PlanViewPlane.CutPlane, elev), (PlanViewPlane.TopClipPlane, elev + 1.6404199475065615),
                    (PlanViewPlane.BottomClipPlane, -0.9842519685039368), (PlanViewPlane.ViewDepthPlane, -0.9842519685039368) })
                {
                    rango.SetLevelId(plano, nivel.Id);
                    rango.SetOffset(plano, valor);
                }
                // If the range is rejected, the view keeps its default range and creation
                // continues.
                try { vista.SetViewRange(rango); } catch (Exception) { }
                vista.Scale = 50;
                vista.DetailLevel = ViewDetailLevel.Medium;
                vista.DisplayStyle = DisplayStyle.HLR;
                HideNonEssentialCategories(doc, vista, false);
                // Regenerating first ensures CropBox is read with the settings just applied.
                doc.Regenerate();
                double mg = 1.6404199475065615;
                var caja = vista.CropBox;
                var inv = caja.Transform.Inverse;
                // All four corners of the widened box go into the crop box's local frame before
                // the min/max is taken, so the crop still covers the stair when that frame is
                // rotated.
                var locales = new[] {
                    new XYZ(bb.Min.X - mg, bb.Min.Y - mg, 0), new XYZ(bb.Max.X + mg, bb.Max.Y + mg, 0),
                    new XYZ(bb.Min.X - mg, bb.Max.Y + mg, 0), new XYZ(bb.Max.X + mg, bb.Min.Y - mg, 0) }.Select(inv.OfPoint).ToList();
                caja.Min = new XYZ(locales.Min(q => q.X), locales.Min(q => q.Y), caja.Min.Z);
                caja.Max = new XYZ(locales.Max(q => q.X), locales.Max(q => q.Y), caja.Max.Z);
                vista.CropBoxActive = true; vista.CropBox = caja; vista.CropBoxVisible = false;
                // The sheet size is each crop extent divided by the same constant used for the
                // offsets above, plus 1.
                return new DetailViewResult { View = vista, Info = escalera, Titulo = escalera.Nombre + Resources.Messages.bej(), Escala = 50,
                    AnchoMm = (caja.Max.X - caja.Min.X) / 0.16404199475065617 + 1, AltoMm = (caja.Max.Y - caja.Min.Y) / 0.16404199475065617 + 1 };
            }
            catch { try { doc.Delete(vista.Id); } catch { } throw; }
        }

        /// <summary>
        /// n above 1 gives beK followed by n in invariant culture (3 gives beK + "3"); 1, 0 or a
        /// negative n gives bek.
        /// </summary>
        private static string BuildViewNameSuffix(int n)
        {
            if (n > 1) return Resources.Messages.beK() + n.ToString(Inv);
            return Resources.Messages.bek();
        }
    }
}
