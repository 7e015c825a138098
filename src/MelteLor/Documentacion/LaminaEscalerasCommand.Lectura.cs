/*
 * Builds a StairEntry for one selected stair from its Revit geometry. Landings are sampled as edge
 * points with their height range, and each run becomes a StairFlight: straight runs are measured
 * here and other styles go to BuildStairSection. Flights are then numbered, landings are linked to
 * the straight flights they line up with, and each rebar is given to the flight or landing that
 * contains the most of its bar midpoints. IsInsideFlight and IsInsideLanding are the containment
 * tests for that vote, and every problem is appended to the shared avisos list rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelteLor.Comun;
using Geometry;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace MelteLor.Documentacion
{
    public partial class LaminaEscalerasCommand : ComandoSeguro
    {
        /// <summary>
        /// Returns null when HasOnlyAllowedRuns rejects the stair, otherwise an entry that may hold
        /// no flights; acero maps a host element id to the reinforcement hosted by it.
        /// </summary>
        private static StairEntry BuildStairData(Document doc, Stairs escalera, int numeroOrden,
            Dictionary<ElementId, List<Element>> acero, List<string> avisos)
        {
            StairEntry esc = new StairEntry { Stairs = escalera };
            string bajo = escalera.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString()?.Trim()
                          ?? "";
            // A blank mark trims to empty and falls back to the order number, e.g. numeroOrden 3
            // gives Corto "3" and Nombre "ESCALERA 3".
            esc.Corto = bajo.Length > 0 ? bajo : numeroOrden.ToString(Inv);
            // A mark starting with "Segundo" in any case is used whole and uppercased instead of
            // being prefixed.
            esc.Nombre = bajo.StartsWith("Segundo", StringComparison.OrdinalIgnoreCase) ? bajo.ToUpperInvariant() : "ESCALERA " + esc.Corto.ToUpperInvariant();

            if (!HasOnlyAllowedRuns(doc, escalera))
            {
                avisos.Add($"{esc.Nombre}: sin geometría analizable.");
                return null;
            }

            // ---------- descansos ----------
            foreach (ElementId id in escalera.GetStairsLandings())
            {
                if (doc.GetElement(id) is StairsLanding ld)
                {
                    // Landings with no edge points are skipped because the Min and Max calls below
                    // would throw on an empty list.
                    List<XYZ> cara = GetEdgePoints(GetSolids(ld, null));
                    if (cara.Count == 0) continue;
                    esc.Descansos.Add(new Landing { LandingElement = ld, Puntos = cara, Zmin = cara.Min(p => p.Z), Zmax = cara.Max(p => p.Z) });
                }
            }

            // ---------- tramos ----------
            foreach (ElementId id in escalera.GetStairsRuns())
            {
                if (!(doc.GetElement(id) is StairsRun sr)) continue;
                StairFlight t = sr.StairsRunStyle != StairsRunStyle.Straight
                    ? BuildStairSection(escalera, sr, esc, avisos)
                    : BuildFlight(escalera, sr, esc, avisos);
                if (t != null) esc.Tramos.Add(t);
            }
            // Flights are ordered by lowest elevation, ties by StartA, then numbered from 1 in
            // that order.
            esc.Tramos = esc.Tramos.OrderBy(t => t.Zmin).ThenBy(t => t.StartA).ToList();
            for (int i = 0; i < esc.Tramos.Count; i++) esc.Tramos[i].Numero = i + 1;

            // ---------- emparejar descansos con tramos ----------
            if (esc.Tramos.Count == 0) return esc;
            // 100 mm expressed in feet, Revit's internal length unit (about 0.328 ft).
            double tol = 100.0 / 304.8;

            // Curved flights are never linked to landings.
            foreach (StairFlight t in esc.Tramos.Where(t => !t.Curvo))
            {
                foreach (Landing d in esc.Descansos)
                {
                    double dA0 = d.Puntos.Min(p => p.DotProduct(t.Direction));
                    double dA1 = d.Puntos.Max(p => p.DotProduct(t.Direction));
                    double dB0 = d.Puntos.Min(p => p.DotProduct(t.WidthDirection));
                    double dB1 = d.Puntos.Max(p => p.DotProduct(t.WidthDirection));
                    // A landing is in line when its extent along the flight overlaps StartA..EndA
                    // widened by tol and its width range straddles MidWidth; e.g. a flight from 0
                    // to 10 ft keeps a landing starting at 10.2 ft because 10.2 <= 10 + 0.328.
                    if (dA0 > t.EndA + tol || dA1 < t.StartA - tol || dB0 > t.MidWidth || dB1 < t.MidWidth) continue;      // no está en línea
                    // Heights must also overlap within the same 100 mm.
                    if (d.Zmax < t.Zmin - tol || d.Zmin > t.Zmax + tol) continue;                        // cota incompatible
                    t.Descansos.Add(d);
                }
            }

            // ---------- acero ----------
            List<Rebar> barras = new List<Rebar>();
            // Bars hosted by the stair itself, by any of its runs or by any landing are pooled
            // together.
            foreach (ElementId id in new List<ElementId> { escalera.Id }
                        .Concat(escalera.GetStairsRuns()).Concat(escalera.GetStairsLandings()))
                if (acero.TryGetValue(id, out List<Element> cs)) barras.AddRange(cs.OfType<Rebar>());
            // Counts every pooled bar, including bars that end up assigned to nothing.
            esc.NAcero = barras.Count;
            bool hayCurvos = esc.Tramos.Any(t => t.Curvo);

            foreach (Rebar rb in barras)
            {
                // Each position of a bar set is evaluated on its own, so a set casts one vote per
                // position.
                List<RebarPositionTools.BarPosition> posiciones = RebarPositionTools.EnumerateBarPositions(rb).ToList();

                List<XYZ> medios = posiciones.Select(b => RebarPositionTools.GetLongestCenterline(b))
                                             .Where(l => l != null)
                                             .Select(l => l.Evaluate(0.5, true)).ToList();
                List<XYZ> centros = hayCurvos
                    ? posiciones.Select(b => RebarPositionTools.GetLongestCenterline(b)?.Evaluate(0.5, true))
                                .Where(p => p != null).Select(p => p).ToList()
                    : new List<XYZ>();
                // A bar with no usable centerline is left unassigned.
                if (medios.Count == 0 && centros.Count == 0) continue;

                object mejor = null;
                int mejorN = 0;

                foreach (StairFlight t in esc.Tramos)
                {
                    int n = t.Curvo ? centros.Count(p => IsInsideFlight(t, p))
                                    : medios.Count(p => IsInsideFlight(t, p));
                    // The strict comparison keeps the earlier candidate on ties, so flights (in
                    // number order) win over landings, and a bar with zero hits stays unassigned.
                    if (n > mejorN) { mejorN = n; mejor = t; }
                }
                foreach (Landing d in esc.Descansos)
                {
                    int n = medios.Count(p => IsInsideLanding(d, p));
                    if (n > mejorN) { mejorN = n; mejor = d; }
                }

                if (mejor is StairFlight ti) ti.Acero.Add(rb);
                else if (mejor is Landing di) di.Acero.Add(rb);
            }

            return esc;
        }

        // ---------------------------------------------------------------
        // Geometría auxiliar
        // ---------------------------------------------------------------
        private static bool IsInsideFlight(StairFlight t, XYZ p)
        {
            // A non-null Curva selects the spiral test; otherwise the flight is treated as a
            // straight box.
            SpiralStairGeometry c = t.Curva;
            if (c != null)
            {
                double e = 100.0 / 304.8;
                double pr = c.DistanceFromCenter(p), pa = c.NormalizedAngle(p);
                // The point must sit in the radial band between the inner and outer radius and in
                // the angular sweep 0..Barrido; the angle is scaled by PathRadius so the tolerance
                // e acts as a distance along the path.
                return pr >= c.InnerRadius - e && pr <= c.OuterRadius + e && pa * c.PathRadius >= -e && pa * c.PathRadius <= c.Barrido * c.PathRadius + e
                       && p.Z >= t.Zmin - e && p.Z <= t.Zmax + e;
            }
            // Straight flights and landings use a tighter 30 mm tolerance.
            double tol = 30.0 / 304.8;
            double s = p.DotProduct(t.Direction), w = p.DotProduct(t.WidthDirection);
            // The box is measured in the flight's own axes: along Direction, across
            // WidthDirection, and vertically.
            return s >= t.StartA - tol && s <= t.EndA + tol && w >= t.StartB - tol && w <= t.EndB + tol
                   && p.Z >= t.Zmin - tol && p.Z <= t.Zmax + tol;
        }

        private static bool IsInsideLanding(Landing d, XYZ p)
        {
            double tol = 30.0 / 304.8;
            // Uses the axis-aligned plan rectangle around the landing's points, so a rotated
            // landing is tested against that enclosing rectangle.
            return p.X >= d.Puntos.Min(q => q.X) - tol && p.X <= d.Puntos.Max(q => q.X) + tol
                && p.Y >= d.Puntos.Min(q => q.Y) - tol && p.Y <= d.Puntos.Max(q => q.Y) + tol
                && p.Z >= d.Zmin - tol && p.Z <= d.Zmax + tol;
        }

        private static StairFlight BuildFlight(Stairs escalera, StairsRun run, StairEntry esc, List<string> avisos)
        {
            List<Solid> solidos = GetSolids(run, null);
            // A run without a solid produces no flight.
            if (solidos.Count == 0) { avisos.Add($"{esc.Nombre}: el tramo {run.Id.Value} no tiene solido; medidas estimadas."); return null; }

            List<PlanarFace> caras = solidos.SelectMany(s => s.Faces.OfType<PlanarFace>()).ToList();
            List<XYZ> puntos = GetEdgePoints(solidos);
            // Garganta is the largest planar face whose normal points downward (Z < -0.3), the
            // sloped underside; it is null when no such face exists.
            PlanarFace garganta = caras.Where(f => f.FaceNormal.Z < -0.3)
                                       .OrderByDescending(f => f.Area).FirstOrDefault();

            // Dirección de la rampa: el path del Stairs Run.
            XYZ hacia = null;
            // The direction comes from the first path curve only when that curve is a Line; any
            // exception is swallowed so the fallbacks below still run.
            try
            {
                if (run.GetStairsPath().FirstOrDefault() is Line p)
                {
                    XYZ v = p.GetEndPoint(1) - p.GetEndPoint(0); v = new XYZ(v.X, v.Y, 0);
                    if (v.GetLength() > 1e-6) hacia = v.Normalize();
                }
            }
            catch (Exception) { }
            // First fallback: the horizontal part of the garganta normal.
            if (hacia == null && garganta != null)
            {
                XYZ n = new XYZ(garganta.FaceNormal.X, garganta.FaceNormal.Y, 0);
                if (n.GetLength() > 1e-6) hacia = n.Normalize();
            }
            if (hacia == null)
            {
                BoundingBoxXYZ bb = run.get_BoundingBox(null);
                // Last fallback: the longer plan side of the run's bounding box.
                if (bb != null) hacia = (bb.Max.X - bb.Min.X >= bb.Max.Y - bb.Min.Y) ? XYZ.BasisX : XYZ.BasisY;
            }
            if (hacia == null) return null;

            // Cada huella es una cara plana casi horizontal.
            List<StairCenter> huellas = new List<StairCenter>();
            // Treads are faces with |normal Z| > 0.9 and area over 0.05 sq ft, grouped by origin
            // height rounded to 6 decimals so pieces of one tread merge, taken bottom to top.
            foreach (IGrouping<double, PlanarFace> g in caras
                         .Where(f => Math.Abs(f.FaceNormal.Z) > 0.9 && f.Area > 0.05)
                         .GroupBy(f => Math.Round(f.Origin.Z, 6)).OrderBy(g => g.Key))
            {
                // Only the first curve loop of each face is read, through the start point of each
                // curve.
                List<XYZ> vertices = g.SelectMany(f => f.GetEdgesAsCurveLoops().First().Select(c => c.GetEndPoint(0))).ToList();
                if (vertices.Count == 0) continue;
                XYZ horizontal = hacia;
                // Stores elevation, mean vertex position as centre, and the min and max projection
                // onto the direction.
                huellas.Add(new StairCenter(g.First().Origin.Z,
                                       new XYZ(vertices.Average(v => v.X),
                                               vertices.Average(v => v.Y),
                                               g.First().Origin.Z),
                                       vertices.Min(v => v.DotProduct(horizontal)),
                                       vertices.Max(v => v.DotProduct(horizontal))));
            }

            // If the top tread lies behind the bottom one along hacia, the direction is reversed
            // and P0/P1 are swapped and negated so the climb always follows Direction.
            if (huellas.Count >= 2 && (huellas[huellas.Count - 1].Centro - huellas[0].Centro).DotProduct(hacia) < 0)
            { 
                hacia = hacia.Negate(); huellas = huellas.Select(h => new StairCenter(h.Elevation, h.Centro, -h.EndX, -h.StartX)).ToList(); 
            }
            if (huellas.Count == 0) { avisos.Add($"{esc.Nombre}: tramo {run.Id.Value} sin huellas analizables."); return null; }

            // WidthDirection is Z cross hacia, a horizontal vector to the left of the climb; the
            // extents come from all edge points of the run.
            StairFlight t = new StairFlight
            {
                Info = esc, Run = run, Direction = hacia,
                WidthDirection = XYZ.BasisZ.CrossProduct(hacia).Normalize(),
                StartA = puntos.Min(p => p.DotProduct(hacia)), EndA = puntos.Max(p => p.DotProduct(hacia)),
                StartB = puntos.Min(p => p.DotProduct(XYZ.BasisZ.CrossProduct(hacia))),
                EndB = puntos.Max(p => p.DotProduct(XYZ.BasisZ.CrossProduct(hacia))),
                Zmin = puntos.Min(p => p.Z), Zmax = puntos.Max(p => p.Z),
                Huellas = huellas, Garganta = garganta,
                Contrapasos = run.ActualRisersNumber,
            };

            List<double> huellasOrdinarias = new List<double>();
            List<double> contrahuellasOrdinarias = new List<double>();
            // Consecutive treads give step samples; tread steps of 50 mm or less and rises of 20
            // mm or less are discarded.
            for (int i = 1; i < huellas.Count; i++)
            {
                double huella = (huellas[i].Centro - huellas[i - 1].Centro).DotProduct(t.Direction);
                double contrahuella = huellas[i].Elevation - huellas[i - 1].Elevation;
                if (huella > 50.0 / 304.8) huellasOrdinarias.Add(huella);
                if (contrahuella > 20.0 / 304.8) contrahuellasOrdinarias.Add(contrahuella);
            }
            // The median resists single outliers such as a wide gap between two treads; with no
            // samples the stair's ActualTreadDepth is used.
            t.Projection = huellasOrdinarias.Count > 0
                  ? ElevacionesCommand.Median(huellasOrdinarias) : escalera.ActualTreadDepth;
            // The fallback divides run height by the riser count, and Math.Max avoids division by
            // zero.
            t.CenterProjection = contrahuellasOrdinarias.Count > 0
                   ? ElevacionesCommand.Median(contrahuellasOrdinarias)
                   : run.Height / Math.Max(1, run.ActualRisersNumber);
            if (garganta != null)
            {
                XYZ o = garganta.Origin, nf = garganta.FaceNormal;
                // Thickness is the smallest distance from an edge point to the garganta plane
                // along its normal that exceeds 80 mm, or 0 when none does.
                t.Thickness = puntos.Select(p => (o - p).DotProduct(nf)).Where(v => v > 80.0 / 304.8).DefaultIfEmpty(0).Min();
            }
            else avisos.Add($"{esc.Nombre}: tramo {run.Id.Value} sin cara inferior definida; T estimado.");
            // The base sits one riser below the first tread only when the run begins with a riser,
            // and the arrival level one riser above the last tread only when it ends with one.
            if (run.BeginsWithRiser) t.ZBase = huellas[0].Elevation - t.CenterProjection;
            if (run.EndsWithRiser) t.ZLlegada = huellas[huellas.Count - 1].Elevation + t.CenterProjection;
            return t;
        }
    }
}
