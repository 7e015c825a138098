/*
 * Builds a stair flight's unrolled side outline and draws it on a drawing sheet.
 * ComputeStepProfile samples the flight's spiral path along its arc length. From those samples it
 * builds a closed outline: an optional start landing, the treads, an optional end landing, and
 * then the simplified underside traced backwards. It also returns the full underside and a list of
 * occupied boxes. SimplifyPolyline thins the underside before it joins the outline.
 * CreateFilledRegion turns the outline into a filled region that uses the material's cut pattern.
 * AddTreadDimension dimensions one middle tread and appends its box to the same box list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Geometry;

namespace MelteLor.Documentacion
{
    public partial class LaminaEscalerasCommand
    {
        // Perfil del tramo desarrollado: meseta inicial + huellas + meseta final
        // y, de vuelta, el fondo simplificado. Devuelve también el fondo completo
        // y las cajas ocupadas por tramos de 250 mm.
        private static (List<(double, double)> Perfil, Dictionary<int, int> DeHuella, List<(double, double)> Fondo, List<(double, double, double, double)> Cajas)? ComputeStepProfile(StairFlight tramo)
        {
            ProfileBuilder perfil = new ProfileBuilder();
            SpiralStairGeometry curva = tramo.Curva;
            double radio = curva.PathRadius;
            double largo = radio * curva.Barrido;
            perfil.Tolerance = 0.006561679790026246;
            // The sample count is the arc length divided by a fixed spacing, clamped to the range
            // 40–400. For example, largo = 8 gives 8 / 0.082 ≈ 97 samples.
            int numMuestras = Math.Max(40, Math.Min(400, (int)(largo / 0.08202099737532809)));

            List<(double, double, double)> muestras = new List<(double, double, double)>();
            for (int i = 0; i <= numMuestras; i++)
            {
                double angulo = curva.Barrido * (0.001 + 0.998 * i / numMuestras);
                (double, double)? zRango = curva.FindZRange(radio, angulo);
                if (zRango.HasValue)
                {
                    // Each sample stores the arc length along the path (radius times angle) and
                    // the two values from FindZRange. Angles where FindZRange has no value are
                    // skipped, so samples can be fewer than numMuestras + 1.
                    muestras.Add((radio * angulo, zRango.Value.Item1, zRango.Value.Item2));
                }
            }
            // Returns null when fewer than 4 samples survive or the flight has no treads, so
            // callers must handle a missing profile.
            if (muestras.Count < 4 || tramo.Huellas.Count == 0) { return null; }

            perfil.Steps = tramo.Huellas;
            perfil.Points = new List<(double, double)>();
            perfil.deHuella = new Dictionary<int, int>();

            // Meseta inicial
            if (perfil.Steps[0].StartX > 0.03280839895013123)
            {
                List<(double, double, double)> antes = muestras.Where(perfil.IsLeftOfStart).ToList();
                // The landing height comes from samples left of the first tread's start. If there
                // are none, it falls back to the first tread's elevation.
                double zInicio = antes.Count > 0 ? antes.Max(p => DelegateCache.Instance.StartLandingTop(p)) : perfil.Steps[0].Elevation;
                perfil.AddPoint(0.0, zInicio, -1);
                perfil.AddPoint(perfil.Steps[0].StartX, zInicio, -1);
            }

            // Huellas
            for (int i = 0; i < perfil.Steps.Count; i++)
            {
                double x0 = (i == 0 && perfil.Steps[0].StartX <= 0.03280839895013123) ? 0.0 : perfil.Steps[i].StartX;
                double x1 = (i == perfil.Steps.Count - 1 && largo - perfil.Steps[i].EndX <= 0.03280839895013123) ? largo : perfil.Steps[i].EndX;
                // Only each tread's start corner carries its tread index; every other point passes
                // -1. perfil.deHuella is returned next to the points.
                perfil.AddPoint(x0, perfil.Steps[i].Elevation, i);
                perfil.AddPoint(x1, perfil.Steps[i].Elevation, -1);
            }

            // Meseta final
            StairCenter ultima = perfil.Steps[perfil.Steps.Count - 1];
            if (largo - ultima.EndX > 0.03280839895013123)
            {
                List<(double, double, double)> despues = muestras.Where(perfil.IsRightOfEnd).ToList();
                double zFinal = despues.Count > 0 ? despues.Max(p => DelegateCache.Instance.EndLandingTop(p)) : ultima.Elevation;
                perfil.AddPoint(ultima.EndX, zFinal, -1);
                perfil.AddPoint(largo, zFinal, -1);
            }

            // Fondo, recorrido de vuelta
            List<(double, double)> fondo = muestras.Select(p => DelegateCache.Instance.UndersidePoint(p)).ToList();
            fondo[0] = (0.0, fondo[0].Item2);
            fondo[fondo.Count - 1] = (largo, fondo[fondo.Count - 1].Item2);
            // Only the simplified underside goes into the outline. The unsimplified fondo is what
            // the method returns.
            List<(double, double)> simplificado = SimplifyPolyline(fondo, 0.003280839895013123);
            // The underside is appended from end to start. The outline then runs forward along the
            // treads and back along the underside, forming one loop.
            for (int i = simplificado.Count - 1; i >= 0; i--)
            {
                perfil.AddPoint(simplificado[i].Item1, simplificado[i].Item2, -1);
            }

            int n = perfil.Points.Count;
            if (n > 1
                && Math.Abs(perfil.Points[0].Item1 - perfil.Points[n - 1].Item1) < perfil.Tolerance
                && Math.Abs(perfil.Points[0].Item2 - perfil.Points[n - 1].Item2) < perfil.Tolerance)
            {
                // A closing point that repeats the first point within Tolerance is dropped.
                // CreateFilledRegion already closes the loop by wrapping its index, and the repeat
                // would add a zero-length edge.
                perfil.Points.RemoveAt(n - 1);
            }
            if (perfil.Points.Count < 4) { return null; }

            // Cajas ocupadas por tramos
            List<(double, double, double, double)> cajas = new List<(double, double, double, double)>();
            double paso = 0.8202099737532808;
            StepAnchor ancla = new StepAnchor();
            ancla.StartX = 0.0;
            // Steps through fixed-width windows from 0 to largo, and the last window is clipped.
            // For example, largo = 2 with paso 0.82 gives the windows [0, 0.82], [0.82, 1.64] and
            // [1.64, 2]. A window with no samples adds no box.
            while (ancla.StartX < largo - 1e-06)
            {
                StepRange ventana = new StepRange();
                ventana.Anchor = ancla;
                ventana.EndX = Math.Min(largo, ventana.Anchor.StartX + paso);
                List<(double, double, double)> enVentana = muestras.Where(ventana.IsWithinRange).ToList();
                if (enVentana.Count != 0)
                {
                    double zMax = enVentana.Max(p => DelegateCache.Instance.WindowTop(p));
                    foreach (StairCenter h in perfil.Steps)
                    {
                        // A tread that overlaps the window raises the box top to the tread's
                        // elevation, so the box covers the treads as well as the sampled values.
                        if (h.EndX >= ventana.Anchor.StartX && h.StartX <= ventana.EndX)
                        {
                            zMax = Math.Max(zMax, h.Elevation);
                        }
                    }
                    double zMin = enVentana.Min(p => DelegateCache.Instance.WindowBottom(p));
                    cajas.Add((ventana.Anchor.StartX, ventana.EndX, zMin, zMax));
                }
                ancla.StartX = ancla.StartX + paso;
            }

            return (perfil.Points, perfil.deHuella, fondo, cajas);
        }

        // Simplificación de polilínea (Douglas-Peucker iterativo).
        private static List<(double, double)> SimplifyPolyline(List<(double, double)> puntos, double tolerancia)
        {
            // With fewer than 3 points there is nothing to drop, and a copy is returned rather
            // than the same list.
            if (puntos.Count < 3) { return puntos.ToList(); }

            bool[] queda = new bool[puntos.Count];
            // The endpoints are always kept. Each popped span keeps its farthest interior point if
            // that point is farther than tolerancia, then splits into two spans at that point.
            queda[0] = queda[puntos.Count - 1] = true;
            Stack<(int, int)> pendientes = new Stack<(int, int)>();
            pendientes.Push((0, puntos.Count - 1));
            while (pendientes.Count > 0)
            {
                (int ini, int fin) = pendientes.Pop();
                double dx = puntos[fin].Item1 - puntos[ini].Item1;
                double dz = puntos[fin].Item2 - puntos[ini].Item2;
                double longitud = Math.Sqrt(dx * dx + dz * dz);
                int peor = -1;
                double maxDist = tolerancia;
                for (int k = ini + 1; k < fin; k++)
                {
                    double ex = puntos[k].Item1 - puntos[ini].Item1;
                    double ez = puntos[k].Item2 - puntos[ini].Item2;
                    // For a span whose ends coincide, the distance from the start point is used
                    // instead of the distance from the line. Example: with ends (0,0) and (2,0),
                    // point (1,0.01) is at |2·0.01 − 0·1| / 2 = 0.01.
                    double dist = longitud < 1e-09
                        ? Math.Sqrt(ex * ex + ez * ez)
                        : Math.Abs(dx * ez - dz * ex) / longitud;
                    if (dist > maxDist)
                    {
                        maxDist = dist;
                        peor = k;
                    }
                }
                if (peor >= 0)
                {
                    queda[peor] = true;
                    pendientes.Push((ini, peor));
                    pendientes.Push((peor, fin));
                }
            }
            // Kept points stay in their original order because selection goes by index.
            return puntos.Where((p, i) => queda[i]).ToList();
        }

        // Z del fondo interpolada linealmente en la abscisa x.
        private static double InterpolateHeight(List<(double, double)> fondo, double x)
        {
            // x values outside the underside's range are clamped to the end heights. Example: with
            // points (0,1) and (2,3), x = 1 gives 1 + 2·1/2 = 2.
            if (x <= fondo[0].Item1) { return fondo[0].Item2; }
            for (int i = 1; i < fondo.Count; i++)
            {
                if (x <= fondo[i].Item1)
                {
                    double dx = fondo[i].Item1 - fondo[i - 1].Item1;
                    if (!(dx < 1e-09))
                    {
                        return fondo[i - 1].Item2 + (fondo[i].Item2 - fondo[i - 1].Item2) * (x - fondo[i - 1].Item1) / dx;
                    }
                    // A vertical segment (dx near zero) returns the height of its right end rather
                    // than dividing by zero.
                    return fondo[i].Item2;
                }
            }
            return fondo[fondo.Count - 1].Item2;
        }

        // Rellena el perfil con el patrón de corte del material del tramo.
        private static void CreateFilledRegion(Document doc, Autodesk.Revit.DB.View vistaPlanta, CircleContext store, List<(double, double)> puntos, StairsRun tramoOverride)
        {
            try
            {
                RegionStyle estilo = new RegionStyle();
                Material material = tramoOverride.GetMaterialIds(false).Select(doc.GetElement).OfType<Material>().FirstOrDefault();
                // Only the flight's first material is used. Without a cut foreground pattern, no
                // region is drawn.
                if (material == null || material.CutForegroundPatternId == ElementId.InvalidElementId) { return; }

                estilo.nombre = NormalizeText(Resources.Messages.RegionTypePrefix() + material.Name);

                List<FilledRegionType> frts = new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().ToList();
                // A fill type is reused when one matches the normalized name, so repeat runs do
                // not create duplicates.
                FilledRegionType frt = frts.FirstOrDefault(estilo.MatchesName);

                if (frt == null)
                {
                    // A new type is copied from any existing fill type. If the document has none,
                    // the method gives up.
                    if (frts.Count == 0) { return; }
                    frt = (FilledRegionType)frts[0].Duplicate(estilo.nombre);
                    try
                    {
                        frt.ForegroundPatternId = material.CutForegroundPatternId;
                        frt.ForegroundPatternColor = material.CutForegroundPatternColor;
                        frt.BackgroundPatternId = material.CutBackgroundPatternId;
                        if (material.CutBackgroundPatternId != ElementId.InvalidElementId) { frt.BackgroundPatternColor = material.CutBackgroundPatternColor; }
                        frt.IsMasking = false;
                    }
                    catch (Exception) { try { doc.Delete(frt.Id); } catch (Exception) { } return; }
                }

                CurveLoop cl = new CurveLoop();
                for (int i = 0; i < puntos.Count; i++)
                {
                    (double, double) p1 = puntos[i];
                    (double, double) p2 = puntos[(i + 1) % puntos.Count];
                    // Heights are made relative to store.Origin.Z before PointAt maps them into
                    // the view. The index wraps so that the last point connects back to the first.
                    cl.Append(Line.CreateBound(store.PointAt(p1.Item1, p1.Item2 - store.Origin.Z), store.PointAt(p2.Item1, p2.Item2 - store.Origin.Z)));
                }

                ElevacionesCommand.SetRegionLineStyle(FilledRegion.Create(doc, frt.Id, vistaPlanta.Id, new List<CurveLoop> { cl }), ElevacionesCommand.GetDefaultStyleId(doc));
            }
            catch (Exception) { }
        }

        // Cota de una huella (entre las dos líneas centrales del tramo).
        private static bool AddTreadDimension(Document doc, CircleContext ctx, StairFlight tramo, int separacion, Dictionary<int, DetailCurve> lineasHuella, List<(double, double, double, double)> cajas)
        {
            if (tramo.Huellas.Count < 2) { return false; }
            try
            {
                // Picks the tread pair just before the middle. For example, 5 treads give pair
                // 1–2, and 2 treads give pair 0–1.
                int idx = Math.Max(0, tramo.Huellas.Count / 2 - 1);
                DetailCurve lineaA, lineaB;
                // Both tread lines must already be in lineasHuella under those tread indices, or
                // no dimension is made.
                if (!lineasHuella.TryGetValue(idx, out lineaA) || !lineasHuella.TryGetValue(idx + 1, out lineaB)) { return false; }

                Reference refA = lineaA.GeometryCurve?.Reference;
                Reference refB = lineaB.GeometryCurve?.Reference;
                if (refA == null || refB == null) { return false; }

                DimensionType tipo = GetOrCreateDimensionType(doc);
                // The dimension line sits at a distance of separacion scaled by ScaleMm past the
                // end of tread idx. It spans between the two tread heights.
                double x = tramo.Huellas[idx].EndX + separacion * 1.0 * ctx.ScaleMm;
                double z0 = tramo.Huellas[idx].Elevation - ctx.Origin.Z;
                double z1 = tramo.Huellas[idx + 1].Elevation - ctx.Origin.Z;

                ReferenceArray refs = new ReferenceArray();
                refs.Append(refA);
                refs.Append(refB);
                Line linea = Line.CreateBound(ctx.PointAt(x, z0), ctx.PointAt(x, z1));
                // Falls back to the document's default dimension type when
                // GetOrCreateDimensionType returns null.
                Dimension cota = tipo != null
                    ? doc.Create.NewDimension(ctx.View, linea, refs, tipo)
                    : doc.Create.NewDimension(ctx.View, linea, refs);
                if (cota == null) { return false; }

                // Adds the dimension's box to the shared cajas list, six spacings wide. Failure at
                // any step returns false and adds no box.
                cajas.Add(MakeBounds(x, z0, x + separacion * 6 * ctx.ScaleMm, z1));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
