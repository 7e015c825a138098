/*
 * Draws one spiral stair flight into a new drafting view: its step outline, its dimensions, a text
 * label for each group of reinforcing bars, and a block of notes. It returns the view with a title
 * and its size in paper millimetres. CreateDetailView builds the view and a CircleContext that
 * maps flight coordinates into the view, and collects every drawn item's rectangle in a shared
 * list. DrawRebarLabels projects each bar set into the view, picks a label text and a horizontal
 * anchor, and hands both to PlaceRebarLabel. PlaceRebarLabel looks for a spot where the label box
 * and its leader clear the rectangles already recorded, then adds its own rectangles. Because
 * those lists are filled in place, the order of drawing decides which item has to move out of the
 * way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Geometry;
using MelteLor.Comun;
using MelteLor.Ubicacion;
using Messages = Resources.Messages;

namespace MelteLor.Documentacion
{
    public partial class LaminaEscalerasCommand : ComandoSeguro
    {
        /// <summary>
        /// Returns how many bar sets were labelled, or 0 when the flight and its landings have no
        /// bars. Flight bars are paired with a null run and landing bars with their run, so d ==
        /// null below marks a flight bar.
        /// </summary>
        private static int DrawRebarLabels(Document doc, CircleContext c, StairFlight e, ElementId tipoTexto, List<(double, double, double, double)> cajas)
        {
            var perfil = new ProfileHeights { Profile = c, StepRef = e };
            var rebars = e.Acero.Select(DelegateCache.Instance.PairWithNoRun)
                .Concat(e.Descansos.SelectMany(DelegateCache.Instance.PairRebarsWithRun))
                .ToList();
            if (rebars.Count == 0) return 0;
            double dx = 2;
            // a0 and a1 are the start of the first tread and the end of the last tread on the
            // flight's mid-width line. Their view X values, per and zc, span the flight, so a
            // fraction f places a label at per + f*(zc - per); with per=2 and zc=10, f=0.37 gives
            // 4.96.
            XYZ a0 = e.Direction * e.Huellas[0].StartX + e.WidthDirection * e.MidWidth;
            XYZ a1 = e.Direction * e.Huellas[e.Huellas.Count - 1].EndX + e.WidthDirection * e.MidWidth;
            double per = c.ProjectOnX(a0), zc = c.ProjectOnX(a1);
            // Labels placed in this call go into ocupado and rayas, while cajas is shared with the
            // caller. Each new label therefore avoids both this call's labels and boxes recorded
            // earlier.
            var ocupado = new List<(double, double, double, double)>();
            var rayas = new List<(double, double, double, double)>();
            // po counts landing labels, so that the third and later ones get an extra offset.
            int po = 0, nTramo = 0;
            foreach (var (s, d) in rebars)
            {
                var holgura = new ClearanceCalc { ProfileContext = perfil, RunRef = d };
                var curves = RebarPositionTools.EnumerateBarPositions(s).ToList();
                if (curves.Count == 0) continue;
                if (!(doc.GetElement(s.GetTypeId()) is RebarBarType tipo)) continue;
                var vistas = new List<(double, double, double, double)>();
                foreach (var cv in curves)
                {
                    Line linea = RebarPositionTools.GetLongestCenterline(cv);
                    if (linea == null) continue;
                    XYZ p0 = linea.GetEndPoint(0), p1 = linea.GetEndPoint(1);
                    double s0 = c.ProjectOnY(p0), s1 = c.ProjectOnY(p1);
                    // A bar is drawn only if its depth range overlaps [0, Prof] within a 0.01
                    // tolerance; bars wholly in front of or behind the section are skipped.
                    if (Math.Max(s0, s1) < -0.01 || Math.Min(s0, s1) > c.Prof + 0.01) continue;
                    vistas.Add((c.ProjectOnX(p0), c.ProjectOnZ(p0), c.ProjectOnX(p1), c.ProjectOnZ(p1)));
                }
                if (vistas.Count == 0) continue;
                // The middle bar position stands for the whole set when deciding its orientation.
                Line central = RebarPositionTools.GetLongestCenterline(curves[curves.Count / 2]);
                if (central == null) continue;
                // A bar counts as horizontal when |cos| of its angle to the width direction
                // exceeds 0.7, that is, when it lies within about 45.6 degrees of that direction.
                bool horizontal = Math.Abs(central.Direction.DotProduct(e.WidthDirection)) > 0.7;
                double pic = vistas.Average(DelegateCache.Instance.CenterX);
                string nota; double fraccion;
                // Flight bars get fixed fractions: horizontal bars 0.37, others 0.62. The
                // exception is a bar whose midpoint lies more than half the thickness behind the
                // waist face. It gets 0.12 or 0.88 depending on which half of the span its centre
                // falls in, or 0.5 when the span is zero.
                if (d == null)
                {
                    if (horizontal) { nota = Messages.bEZ(); fraccion = 0.37; }
                    else if (e.Garganta != null && e.Thickness > 0 && -(central.Evaluate(0.5, true)
                        - e.Garganta.Origin).DotProduct(e.Garganta.FaceNormal) > e.Thickness / 2) { nota = Messages.gc(); fraccion = Math.Abs(zc - per) < 1e-6 ? 0.5 : ValueHelpers.Clamp((pic - per) / (zc - per), 0, 1) < 0.5 ? 0.12 : 0.88; }
                    else { nota = Messages.gD(); fraccion = 0.62; }
                }
                else
                {
                    double zm = central.Evaluate(0.5, true).Z;
                    // A landing label's text depends on whether the bar's midpoint lies in the
                    // upper half of the landing's Zmin to Zmax range, and on the bar's
                    // orientation.
                    nota = Messages.bEz() + (zm - d.Zmin > (d.Zmax - d.Zmin) / 2 ? Messages.beA() : Messages.bu())
                        + (horizontal ? Messages.beB() : Messages.bea());
                    fraccion = double.NaN;
                }
                // For landings, the anchor is the middle of the profile-height range across the
                // run's points, shifted by -0.2 (horizontal) or +0.2 of that range, plus 0.1 from
                // the third label on. For example, a range of 4 to 8 gives a middle of 6, and a
                // first horizontal label lands at 6 - 0.8 = 5.2.
                double xc = double.IsNaN(fraccion)
                    ? (d.Puntos.Min(perfil.ProfileHeight) + d.Puntos.Max(perfil.ProfileHeightAlt)) / 2
                        + ((horizontal ? -0.2 : 0.2) + (po++ >= 2 ? 0.1 : 0)) * (d.Puntos.Max(perfil.ProfileHeightAlt) - d.Puntos.Min(perfil.ProfileHeight))
                    : per + fraccion * (zc - per);
                // Spacing is only looked up for sets with more than one bar.
                string pos = BuildRebarLabel(curves.Count, tipo,
                    curves.Count == 1 ? null : GetRebarSpacing(s, curves), nota);
                // dx is passed as the text height in paper millimetres.
                PlaceRebarLabel(doc, c, vistas, xc, holgura.ClampClearance,
                    pos, tipoTexto, dx, ocupado, cajas, rayas);
                nTramo++;
            }
            return nTramo;
        }

        private static string BuildRebarLabel(int n, RebarBarType tipo, double? paso, string nota)
        {
            string diam = GetBarDiameterText(tipo);
            string s = n == 1 ? Messages.beb() : Messages.Un();
            // For a group, the spacing is divided by feet per metre before rounding. When no
            // spacing could be found, fallback text is used instead.
            s += diam + (n == 1 ? Messages.bu() : Messages.JK() + (paso.HasValue ? FormatRounded(paso.Value / FeetPerMeter) : Messages.Bwb()));
            return s + Messages.bv() + nota;
        }

        /// <summary>
        /// Always creates the note, leader and marker circle. Returns false when no candidate had a
        /// leader clear of earlier labels; the centred candidate is used in that case.
        /// </summary>
        private static bool PlaceRebarLabel(Document doc, CircleContext c, List<(double, double, double, double)> vistas,
            double relativa, Func<double, double, double> clampCentro, string nota, ElementId tipoTexto,
            double alturaMm,
            List<(double, double, double, double)> puestos,
            List<(double, double, double, double)> cajas,
            List<(double, double, double, double)> rayas)
        {
            var tam = new LabelSize();
            // The box is estimated from the text height: 1.3 times the height tall, and 1.9*h/2.5
            // mm per character wide. For example, 20 characters at h=2 give 30.4 mm, scaled to
            // model units by ScaleMm.
            tam.alto = alturaMm * 1.3 * c.ScaleMm;
            tam.ancho = nota.Length * 1.9 * alturaMm / 2.5 * c.ScaleMm;
            double xc = relativa, yc = 0, top = 0; bool dentro = false;
            // Candidate anchors move sideways by 0, ±8, ±16, ±24 and ±32 paper mm, trying the
            // centre first and alternating sides.
            foreach (double cand in new[] { 0.0, 8, -8, 16, -16, 24, -24, 32, -32 })
            {
                var lugar = new LabelPlacement { OpeningSize = tam };
                double cx = relativa + cand * c.ScaleMm, puntoY = 0, mejor = double.MaxValue;
                lugar.CenterX = cx;
                // The anchor snaps to the closest point on any visible bar segment, and puntoY is
                // the bar's height at that point.
                foreach (var (x0, y0, x1, y1) in vistas)
                {
                    double a = Math.Min(x0, x1), b = Math.Max(x0, x1), proy, pY;
                    // Segments narrower than 30 mm in X use their midpoint, so the interpolation
                    // below never divides by a near-zero x1 - x0.
                    if (b - a < 30.0 / 304.8)
                    {
                        proy = (x0 + x1) / 2;
                        pY = (y0 + y1) / 2;
                    }
                    else
                    {
                        proy = ValueHelpers.Clamp(cx, a, b);
                        pY = y0 + (y1 - y0) * (proy - x0) / (x1 - x0);
                    }
                    if (Math.Abs(proy - cx) < mejor) { mejor = Math.Abs(proy - cx); lugar.CenterX = proy; puntoY = pY; }
                }
                // The text baseline starts 4 mm below the clearance-clamped bar point.
                lugar.BaseY = clampCentro(lugar.CenterX, puntoY) - 4 * c.ScaleMm;
                int intentos = 0;
                // The box steps down one text line plus 1 mm until it clears every recorded
                // rectangle, giving up after 200 steps.
                while (intentos < 200 && puestos.Concat(cajas).Concat(rayas).Any(lugar.IsInsideOpening))
                {
                    lugar.BaseY -= tam.alto + c.ScaleMm;
                    intentos++;
                }
                // The leader is modelled as a 0.6 mm wide strip from the text down to the bar
                // point.
                lugar.raya = MakeBounds(lugar.CenterX - 0.3 * c.ScaleMm, lugar.BaseY, lugar.CenterX + 0.3 * c.ScaleMm, puntoY);
                bool choca = puestos.Any(lugar.IsInsideRay);
                // The centred candidate is always kept as a fallback; a shifted one replaces it
                // only if its leader is clear.
                if (cand == 0 || !choca)
                { xc = lugar.CenterX; yc = puntoY; top = lugar.BaseY; }
                if (!choca) { dentro = true; break; }
            }
            CreateTextNote(doc, c.View, c.PointAt(xc, top), nota, tipoTexto,
                HorizontalTextAlignment.Center, VerticalTextAlignment.Top);
            // The leader begins 0.4 mm above the text top and ends at the bar, where a 0.5 mm
            // circle marks it.
            CreateDetailLine(doc, c.View, c.PointAt(xc, top + 0.4 * c.ScaleMm), c.PointAt(xc, yc), null);
            DrawCircleOutline(doc, c, xc, yc, 0.5 * c.ScaleMm, null);
            var caja = MakeBounds(xc - tam.ancho / 2, top - tam.alto, xc + tam.ancho / 2, top);
            // The box is recorded in both lists, so later labels in this call and boxes seen by
            // the caller both include it.
            puestos.Add(caja); cajas.Add(caja); rayas.Add(MakeBounds(xc - 0.3 * c.ScaleMm, top, xc + 0.3 * c.ScaleMm, yc));
            return dentro;
        }

        /// <summary>
        /// Uses the layout rule's MaxSpacing when the rule is spacing-based and the value is
        /// positive; any exception from those properties falls through to measuring.
        /// </summary>
        private static double? GetRebarSpacing(Rebar s, List<RebarPositionTools.BarPosition> curves)
        {
            try
            {
                var lyt = s.LayoutRule;
                if ((lyt == RebarLayoutRule.MaximumSpacing || lyt == RebarLayoutRule.NumberWithSpacing
                  || lyt == RebarLayoutRule.MinimumClearSpacing) && s.MaxSpacing > 1e-6)
                    return s.MaxSpacing;
            }
            catch { }
            // Midpoints of the bar centerlines are projected onto the line from the first to the
            // last bar and sorted. Gaps over 5 mm are kept and their median is returned.
            // Projections of 0, 0.49 and 0.98 ft give 0.49. It returns null for fewer than two
            // points, coincident ends, or no usable gaps.
            var punto = curves.Select(RebarPositionTools.GetLongestCenterline).Where(l => l != null)
                .Select(l => l.Evaluate(0.5, true)).ToList();
            if (punto.Count < 2) return null;
            XYZ dir = punto[punto.Count - 1] - punto[0];
            if (dir.GetLength() < 1e-6) return null;
            dir = dir.Normalize();
            var pr = punto.Select(p => dir.DotProduct(p - punto[0])).OrderBy(v => v).ToList();
            var pasos = new List<double>();
            for (int i = 1; i < pr.Count; i++)
                if (pr[i] - pr[i - 1] > 5.0 / 304.8) pasos.Add(pr[i] - pr[i - 1]);
            return pasos.Count == 0 ? null : (double?)ElevacionesCommand.Median(pasos);
        }

        /// <summary>
        /// The nominal diameter is used unless it is effectively zero, in which case the model
        /// diameter is used.
        /// </summary>
        private static string GetBarDiameterText(RebarBarType tipo)
            => MelteLor.Instalaciones.RotulosRedCommand.FormatDiameter(tipo.BarNominalDiameter > 1e-9 ? tipo.BarNominalDiameter : tipo.BarModelDiameter);

        /// <summary>
        /// Returns null and adds a warning when the step profile cannot be computed. On any later
        /// exception the new view is deleted and the exception rethrown.
        /// </summary>
        private static DetailViewResult CreateDetailView(Document doc, ViewFamilyType tipo, StairFlight se, int escala, double xMargenM, bool acotar, bool notasAparte, string topoTxt, DrawingCounts cuenta, List<string> avisos)
        {
            SpiralStairGeometry curva = se.Curva; StairEntry esc = se.Info;
            var perfil = ComputeStepProfile(se);
            if (!perfil.HasValue)
            {
                avisos.Add(esc.Nombre + Messages.Hm() + FormatOrdinal(se.Numero) + Messages.beC());
                return null;
            }
            var (contorno, indices, depTramo, vistasPerfil) = perfil.Value;
            ViewDrafting vista = ViewDrafting.Create(doc, tipo.Id);
            try
            {
                // The template is cleared first, so the name and scale set below are not
                // controlled by it.
                if (vista.ViewTemplateId != ElementId.InvalidElementId)
                    vista.ViewTemplateId = ElementId.InvalidElementId;
                vista.Name = ElevacionesCommand.UniqueViewName(doc, NormalizeText(Messages.bEN() + esc.Corto + Messages.Hm() + FormatOrdinal(se.Numero) + Messages.bec()));
                vista.Scale = escala;
                // X is horizontal and Z vertical, looking along Y. The origin sits at the flight's
                // Zmin, so outline heights are passed relative to it.
                var c2 = new CircleContext
                {
                    View = vista,
                    Origin = new XYZ(0, 0, se.Zmin),
                    AxisX = XYZ.BasisX, AxisZ = XYZ.BasisZ, Mira = XYZ.BasisY,
                    Prof = 0, ScaleMm = MillimetersToFeet * escala, Plano = true
                };
                var ocupado = new List<(double, double, double, double)>();
                var cajaEscalonador = new LaminaVolumetria.SheetDrawer(doc, vista);
                CreateFilledRegion(doc, vista, c2, contorno, se.Run);
                var texto = ElevacionesCommand.GetOrCreateLineStyle(doc, Messages.beD(), 4, new Color(0, 0, 0));
                var lineas = new Dictionary<int, DetailCurve>();
                // The modulo closes the polygon back to its first point. Edges that map to a tread
                // are kept by tread number for the tread dimension.
                for (int i = 0; i < contorno.Count; i++)
                {
                    var p0 = contorno[i];
                    var p1 = contorno[(i + 1) % contorno.Count];
                    DetailCurve linea = CreateDetailLine(doc, vista, c2.PointAt(p0.Item1, p0.Item2 - c2.Origin.Z), c2.PointAt(p1.Item1, p1.Item2 - c2.Origin.Z), texto);
                    if (linea != null && indices.TryGetValue(i, out int huella))
                        lineas[huella] = linea;
                }
                foreach (var (xa, xb, za, zb) in vistasPerfil)
                    ocupado.Add((xa, za - c2.Origin.Z, xb, zb - c2.Origin.Z));
                var cotas = CreateStairDimensions(doc, c2, se, escala, xMargenM, false, new DimensionOutcome(), cajaEscalonador, ocupado, avisos);
                cuenta.Texto += cotas.Item2;
                // The tread dimension is only added when requested and the scale is 1:25 or
                // larger.
                if (acotar && escala <= 25 && AddTreadDimension(doc, c2, se, cotas.Item3, lineas, ocupado))
                    cuenta.Cotas++;
                cuenta.Grupos += BuildStairLaminas(doc, c2, se, cajaEscalonador.GetOrCreateTextType(2, false), depTramo, ocupado);
                // The sweep is converted from radians to degrees for the note.
                double barrido = curva.Barrido * 180 / Math.PI;
                var n = new List<string>();
                // Lengths are divided by feet per metre before formatting.
                n.Add(Messages.bEo() + FormatDecimal(se.Projection / FeetPerMeter) + Messages.bed() + FormatRounded(curva.PathRadius / FeetPerMeter)
                    + Messages.beE() + FormatDecimal(se.CenterProjection / FeetPerMeter) + Messages.Hm() + (se.Thickness > 0
                    ? Messages.bEQ() + FormatRounded(se.Thickness / FeetPerMeter) : Messages.bEp()) + string.Format(Messages.bEq(), se.Contrapasos));
                n.Add(Messages.bee() + barrido.ToString(Messages.Hp(), Inv) + Messages.beF()
                    + FormatRounded(curva.InnerRadius / FeetPerMeter) + Messages.iD() + FormatRounded(curva.OuterRadius / FeetPerMeter)
                    + Messages.bef() + (curva.RDeRevit ? Messages.beg() : Messages.beG()));
                // The steel note distinguishes three cases: no bars in the stair, no bars in this
                // flight, or bars present.
                if (esc.NAcero == 0) n.Add(Messages.bEs());
                else if (se.Acero.Count == 0) n.Add(Messages.bET());
                else n.Add(Messages.beH());
                n.Add(Messages.bEu() + topoTxt);
                if (!notasAparte)
                {
                    // Notes go 4 mm below the lowest occupied item, left-aligned at the leftmost
                    // one. Their estimated box is then recorded so the view extent includes it.
                    double sinTex = ocupado.Min(DelegateCache.Instance.EndY) - 4 * c2.ScaleMm, minX = ocupado.Min(DelegateCache.Instance.LeftBound);
                    CreateTextNote(doc, vista, c2.PointAt(minX, sinTex), string.Join(Messages.bV(), n), cajaEscalonador.GetOrCreateTextType(2.3, false),
                        HorizontalTextAlignment.Left, VerticalTextAlignment.Top);
                    double ancho = n.Max(t => t.Length) * 1.9 * 2.3 / 2.5 * c2.ScaleMm;
                    ocupado.Add((minX, sinTex - n.Count * LineaNotaMm * c2.ScaleMm, minX + ancho, sinTex));
                }
                // A 2 mm paper margin is added on every side. Width and height are reported in
                // paper millimetres plus 1.
                double hy = 2 * c2.ScaleMm;
                double xLim = ocupado.Min(DelegateCache.Instance.LeftEdge) - hy, maxX = ocupado.Max(DelegateCache.Instance.RightBound) + hy;
                double yLim = ocupado.Min(DelegateCache.Instance.BottomEdge) - hy, maxY = ocupado.Max(DelegateCache.Instance.TopBound) + hy;
                return new DetailViewResult
                {
                    View = vista,
                    Info = esc,
                    Escala = escala,
                    Desarrollado = true,
                    Notas = notasAparte ? n : new List<string>(),
                    Titulo = esc.Nombre + Messages.Hm()
                        + (esc.Tramos.Count > 1 ? FormatOrdinal(se.Numero) + Messages.bv() : Messages.bu()) + Messages.beh(),
                    AnchoMm = (maxX - xLim) / c2.ScaleMm + 1,
                    AltoMm = (maxY - yLim) / c2.ScaleMm + 1
                };
            }
            catch (Exception)
            {
                // The partly built view is removed so that a failure leaves no stray view, and the
                // original exception is kept.
                try { doc.Delete(vista.Id); } catch (Exception) { }
                throw;
            }
        }
    }
}
