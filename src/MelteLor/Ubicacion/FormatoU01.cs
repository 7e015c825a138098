/*
 * Builds a complete location-plan sheet as a list of millimetre drawing primitives on a Diagrama,
 * without calling Revit. Armar first splits the sheet into fixed-fraction boxes with Distribuir,
 * draws the frame and dividing lines, and chooses a slot for the coordinate table. It then fills
 * each box through the Seccion overloads: site map, inset schematic, plot data, zoning table,
 * declared-areas table and, optionally, the title block. Both maps turn world metres into sheet
 * millimetres with a factor of 1000/scale around a chosen centre. Placement failures are added to
 * Avisos as warnings rather than thrown.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using static Resources;

namespace MelteLor.Ubicacion
{
    /// <summary>
    /// Geometría del plano U-01.
    /// Trabaja en milímetros sobre un <see cref="Diagrama"/>: no conoce a Revit.
    /// </summary>
    public static class FormatoU01
    {
        /// <summary>
        /// Layout fractions used by Distribuir. The upper band takes 68% of the sheet height, the
        /// left column 66.5% of its width, and the zoning table 29% of the width.
        /// </summary>
        public const double FraccionArriba = 0.68;
        public const double FraccionIzquierda = 0.665;
        public const double FraccionNormativo = 0.29;
        /// <summary>
        /// The schematic map and its title strip are measured as fractions of the upper band's
        /// height, not of the whole sheet.
        /// </summary>
        public const double FraccionMapaEsquema = 0.58;
        public const double FraccionTituloEsquema = 0.085;

        /// <summary>Ancho, alto y márgenes de sangría en milímetros.</summary>
        public static (double Ancho, double Alto, double Sangria, double Corte) Papel(string formato) =>
            formato == Messages.aQS() ? (841, 594, 25, 10) :
            formato == Messages.aQs() ? (594, 420, 25, 10) : (420, 297, 20, 7);

        /// <summary>
        /// Base text height grows with the shorter sheet side divided by 150, clamped to 1.8–3 mm.
        /// A 420×297 sheet gives 297/150 = 1.98 mm; an 841×594 sheet gives 3.96, which is capped at
        /// 3.
        /// </summary>
        public static double AlturaTexto(double ancho, double alto) =>
            Math.Max(1.8, Math.Min(3, Math.Min(ancho, alto) / 150));

        /// <summary>
        /// Boxes are (X0, Y0, X1, Y1) in millimetres, with the origin at the sheet's top-left
        /// corner and y growing downward. Every cut is rounded to 0.1 mm.
        /// </summary>
        public static Distribucion Distribuir(double w, double h)
        {
            // Worked example for 420×297: ai = 202.0, a0 = 279.3, anc = 121.8, amg = round(117.16)
            // = 117.2 and att = round(117.2 + 17.17) = 134.4.
            double ai = Math.Round(h * FraccionArriba, 1);
            double a0 = Math.Round(w * FraccionIzquierda, 1);
            double anc = Math.Round(w * FraccionNormativo, 1);
            double amg = Math.Round(ai * FraccionMapaEsquema, 1);
            double att = Math.Round(amg + ai * FraccionTituloEsquema, 1);

            // The boxes tile the sheet. Upper band: site plan on the left; schematic, title strip
            // and plot data stacked on the right. Lower band: zoning, then areas up to a0, then
            // the title block under the right column. This relies on anc being smaller than a0.
            return new Distribucion
            {
                Marco = new Caja(0, 0, w, h),
                Plano = new Caja(0, 0, a0, ai),
                Esquema = new Caja(a0, 0, w, amg),
                TituloEsquema = new Caja(a0, amg, w, att),
                Datos = new Caja(a0, att, w, ai),
                Normativo = new Caja(0, ai, anc, h),
                Areas = new Caja(anc, ai, a0, h),
                Cajetin = new Caja(a0, ai, w, h),
            };
        }

        /// <summary>Compone la lámina completa; nada toca Revit.</summary>
        public static Diagrama Armar(EntradaU01 e)
        {
            var d = new Diagrama();
            var ap = Distribuir(e.Ancho, e.Alto);
            double sp = AlturaTexto(e.Ancho, e.Alto);
            d.AlturaTexto = sp;
            var lp = d.Primitivas;

            // When bleed margins are given, a thin outline is drawn outward by each margin, with
            // negative coordinates on the left and top. That outline becomes the diagram contour;
            // otherwise the contour is the frame itself.
            if (e.Papel is { } pp)
            {
                var px = new Caja(-pp.Izq, -pp.Arr, e.Ancho + pp.Der, e.Alto + pp.Aba);
                Rect(lp, px, Grosor.Fina);
                d.Contorno = px;
            }
            else d.Contorno = ap.Marco;

            // Thick lines mark the frame, the bottom of the upper band, the full-height split at
            // the site plan's right edge, and the zoning/areas split, which covers the lower band
            // only. Medium lines close off the schematic and its title strip.
            Rect(lp, ap.Marco, Grosor.Gruesa);
            lp.Add(new Linea(0, ap.Plano.Y1, e.Ancho, ap.Plano.Y1, Grosor.Gruesa));
            lp.Add(new Linea(ap.Plano.X1, 0, ap.Plano.X1, e.Alto, Grosor.Gruesa));
            lp.Add(new Linea(ap.Normativo.X1, ap.Normativo.Y0, ap.Normativo.X1, e.Alto, Grosor.Gruesa));
            lp.Add(new Linea(ap.Esquema.X0, ap.Esquema.Y1, ap.Esquema.X1, ap.Esquema.Y1, Grosor.Media));
            lp.Add(new Linea(ap.TituloEsquema.X0, ap.TituloEsquema.Y1, ap.TituloEsquema.X1, ap.TituloEsquema.Y1, Grosor.Media));

            // aj is the slot chosen for the coordinate table and zg its measured size. The table's
            // text is 85% of the base height.
            Caja? aj = null;
            DiagramaLamina.Medida? zg = null;
            double jx = sp * 0.85;
            if (e.Coordenadas is not null)
            {
                zg = DiagramaLamina.MedirTabla(e.Coordenadas, jx);
                // The first choice is the title-block box, inset 3 mm, but only when that box is
                // not used for the drawn title block and the table fits with 3 mm on every side.
                // The second choice is the site plan's top-right corner, if the table needs at
                // most half its width and height. Otherwise aj stays null.
                if (!e.CajetinPropio
                    && zg.Ancho <= ap.Cajetin.Ancho - 6 && zg.Alto <= ap.Cajetin.Alto - 6)
                    aj = new Caja(ap.Cajetin.X0 + 3, ap.Cajetin.Y0 + 3,
                                  ap.Cajetin.X0 + 3 + zg.Ancho, ap.Cajetin.Y0 + 3 + zg.Alto);
                else if (zg.Ancho <= ap.Plano.Ancho * 0.5 && zg.Alto <= ap.Plano.Alto * 0.5)
                    aj = new Caja(ap.Plano.X1 - 3 - zg.Ancho, ap.Plano.Y0 + 3,
                                  ap.Plano.X1 - 3, ap.Plano.Y0 + 3 + zg.Alto);
            }

            // Order matters. The site map must know aj so it keeps clear of the table. The
            // plot-data section offers its own free space only when aj is still null, and its slot
            // is adopted only in that case.
            Seccion(d, e, ap.Plano, sp, aj);
            Seccion(d, e, ap, sp);
            Caja? cp;
            Seccion(lp, e.Datos, ap.Datos, sp, aj, zg, e, d, out var qp, out cp);
            if (aj is null && qp) aj = cp;
            Seccion(lp, e.Normativo, ap.Normativo, sp);
            Seccion(lp, e.Areas, ap.Areas, sp);
            // Without a drawn title block, the title-block box stays empty so it can host the
            // coordinate table.
            if (e.CajetinPropio) Seccion(lp, e.Cajetin, ap.Cajetin, sp);
            // The table is drawn last, in whichever slot was found. If no section had room, a
            // warning is added instead.
            if (e.Coordenadas is not null && zg is not null)
            {
                if (aj is { } at)
                    DiagramaLamina.DibujarTabla(e.Coordenadas, zg, at.X0, at.Y0, jx, lp);
                else d.Avisos.Add(Messages.aQT());
            }
            return d;
        }

        /// <summary>
        /// Draws the site map inside box p. It places the north arrow, title, legend and credit
        /// first and records each as an obstacle. It then positions the lot clear of those
        /// obstacles and draws regions, the lot outline, map features and labels through the local
        /// mapping m.
        /// </summary>
        private static void Seccion(Diagrama d, EntradaU01 e, Caja p, double sp, Caja? cj)
        {
            var lp = d.Primitivas;
            // k is millimetres per metre. At a scale of 500 it is 2, so a 10 m frontage is drawn
            // 20 mm long.
            double k = 1000.0 / e.EscalaUbicacion;
            var obst = new List<Caja>();
            // The coordinate table counts as an obstacle only if it overlaps this box, and then
            // with a 1.5 mm margin.
            if (cj is { } c) { if (p.Toca(c)) obst.Add(c.Inflar(1.5)); }

            // The north-rose side is 11% of the box's shorter side, clamped to 14–36 mm; a
            // 279.3×202 box gives 22.2 mm. Its reserved box adds two text heights above the rose
            // for the letter.
            double lado = Math.Max(14, Math.Min(36, Math.Min(p.Ancho, p.Alto) * 0.11));
            var norte = new Caja(p.X0 + 4, p.Y0 + 4, p.X0 + 4 + lado, p.Y0 + 4 + lado + sp * 2);
            FlechaNorte(lp, new Point2D(norte.X0 + lado / 2, norte.Y0 + sp * 2 + lado / 2), lado / 2, e.Norte, sp);
            obst.Add(norte);

            double altTexto = sp * 1.6;
            var titulo = Messages.aQt();
            string escala = Messages.aQU() + e.EscalaUbicacion.ToString(CultureInfo.InvariantCulture);
            double an = DiagramaLamina.AnchoLinea(titulo, altTexto, true);
            // The title block is stacked upward from the box's bottom edge. Going down from the
            // title's top: the title, an underline at 1.45 title heights, then the scale line at
            // 1.8 title heights. mt covers the whole block plus a small margin.
            double y = p.Y1 - 4 - sp - sp * 0.8 - altTexto * 0.6 - altTexto;
            lp.Add(new Texto(p.X0 + 5, y, titulo, altTexto, true));
            lp.Add(new Linea(p.X0 + 5, y + altTexto + altTexto * 0.45,
                p.X0 + 5 + an, y + altTexto + altTexto * 0.45, Grosor.Media));
            lp.Add(new Texto(p.X0 + 5, y + altTexto + altTexto * 0.8, escala, sp, false));
            var mt = new Caja(p.X0 + 3, y - 2, p.X0 + 7 + an, p.Y1 - 2);
            obst.Add(mt);

            // The legend overload returns a zero-size box when there are no items, so the legend
            // counts as an obstacle only when non-empty.
            var ca = Seccion(lp, e.Leyenda, p, sp);
            if (e.Leyenda.Count > 0) obst.Add(ca.Inflar(1.0));

            Caja? cr = null;
            if (e.Osm is not null)
            {
                double b1 = Math.Max(1.2, sp * 0.55);
                var ah = Messages.aQu();
                double aw = DiagramaLamina.AnchoLinea(ah, b1, false);
                // The credit text goes at the bottom edge, just left of the legend or, with no
                // legend, left of the box edge. If it would reach into the title block, only a
                // warning is added.
                double cx = (e.Leyenda.Count > 0 ? ca.X0 : p.X1) - 3 - aw;
                double ae = p.Y1 - 2.5 - b1;
                if (cx > mt.X1)
                {
                    lp.Add(new Texto(cx, ae, ah, b1, false));
                    cr = new Caja(cx - 1, ae - 1, cx + aw + 1, p.Y1);
                    obst.Add(cr.Value);
                }
                else d.Avisos.Add(Messages.aQV());
            }

            // The outline used to place the site is the lot if it has at least three points.
            // Otherwise it is the first loop of every region; with nothing at all, a 10 m box
            // around the origin is used.
            IReadOnlyList<Point2D> ct = (e.Lote.Count < 3 ? e.Regiones.SelectMany(z => z.Lazos.Take(1)).SelectMany(u => u) : e.Lote).ToList();
            var loc = ct.Count > 0 ? Caja.De(ct) : new Caja(-5, -5, 5, 5);
            var centro = UbicarLote(p, loc, k, obst, out var ch);
            if (ch) d.Avisos.Add(Messages.aQv());
            foreach (var rg in e.Regiones)
            {
                // Each region loop is mapped, clipped to the box, and dropped when fewer than
                // three points remain.
                var lazos = rg.Lazos.Select(z => Geometria2D.RecortarPoligono(z.Select(m).ToList(), p)).Where(v => v.Count >= 3)
                    .Select(v => (IReadOnlyList<Point2D>)v)
                    .ToList();
                if (lazos.Count > 0) lp.Add(new Region(lazos, rg.Patron));
            }
            var bordes = e.Lote.Select(m).ToList();
            if (bordes.Count >= 3) Poligono(lp, bordes, p, Grosor.Gruesa);

            // evitar holds the outlines that labels must avoid, in sheet millimetres. Only its
            // first entry is used to skip buildings inside the lot and to cut lines.
            var evitar = new List<IReadOnlyList<Point2D>>();
            if (bordes.Count >= 3) evitar.Add(bordes);
            else evitar.AddRange(e.Regiones.SelectMany(z => z.Lazos.Take(1)).Select(v => (IReadOnlyList<Point2D>)v.Select(m).ToList()));

            if (e.Osm is null)
            {
                // Without map features, a bold caption is centred 10 mm below the outline's box.
                // If that would cross the box's bottom margin or touch an obstacle, it moves 10 mm
                // above the outline instead. The method then returns with ConOsm false.
                var caja = Caja.De(evitar.SelectMany(u => u)); double hCap = sp * 1.4; double wCap = DiagramaLamina.AnchoLinea(Messages.aQW(), hCap, true);
                double yCap = caja.Y1 + 10; if (yCap + hCap > p.Y1 - 4 || obst.Any(o => o.Toca(new Caja(caja.Centro.X - wCap / 2, yCap, caja.Centro.X + wCap / 2, yCap + hCap)))) yCap = caja.Y0 - 10 - hCap;
                lp.Add(new Texto(caja.Centro.X - wCap / 2, yCap, Messages.aQW(), hCap, true)); d.ConOsm = false; return;
            }

            d.ConOsm = true;
            // marcoM is this box expressed in world metres around the lot origin, with y flipped.
            // It is grown by 40 m so features that start just outside are still drawn up to the
            // edge.
            var marcoM = new Caja((p.X0 - centro.X) / k, -(p.Y1 - centro.Y) / k, (p.X1 - centro.X) / k, -(p.Y0 - centro.Y) / k);
            var interior = p.Inflar(-0.5);
            var marcoAmplio = marcoM.Inflar(40);
            foreach (var el in e.Osm.Where(z => z.Clase != ClaseOsm.Via))
                foreach (var pt in el.Partes)
                    if (Caja.De(pt).Toca(marcoAmplio))
                    {
                        // Buildings whose centroid falls inside the lot outline are skipped.
                        if (el.Clase == ClaseOsm.Edificio && evitar.Count > 0 && Geometria2D.DentroPoligono(m(Lindero.Centroide(pt)), evitar[0])) continue;
                        for (int i = 0; i < pt.Count - 1; i++) T(pt[i], pt[i + 1], Grosor.Fina);
                    }

            // Roads are drawn as the edge segments BordesVias builds from each nearby part and its
            // width, not as centrelines.
            foreach (var (a0, a1) in Geometria2D.BordesVias(e.Osm.Where(a => a.Clase == ClaseOsm.Via)
                                      .SelectMany(a => a.Partes.Where(b => Caja.De(b).Toca(marcoAmplio)).Select(b => ((IReadOnlyList<Point2D>)b, a.Ancho)))
                                      .ToList(), 0.25))
                T(a0, a1, Grosor.Media);

            var foco = new List<CajaGirada>();
            double alt = sp * 1.5;
            // Building and neighbourhood names go largest total area first, so bigger features
            // claim space earliest. Each name is centred on the clipped centroid of its largest
            // part.
            foreach (var el in e.Osm.Where(a => a.Clase is ClaseOsm.Edificio or ClaseOsm.Barrio && a.Nombre.Length > 0)
                                  .OrderByDescending(a => a.Partes.Sum(z => Lindero.Area(z))))
            {
                var parte = el.Partes.OrderByDescending(z => Lindero.Area(z)).First();
                var clip = Geometria2D.RecortarPoligono(parte.Select(m).ToList(), interior);
                if (clip.Count < 3) continue;
                var c1 = Lindero.Centroide(clip);
                string txt = DiagramaLamina.Envolver(el.Nombre.ToUpperInvariant(), 22);
                var (ancho, altoTxt) = DiagramaLamina.MedirTexto(txt, alt, true);
                var caja = new Caja(c1.X - ancho / 2, c1.Y - altoTxt / 2, c1.X + ancho / 2, c1.Y + altoTxt / 2);
                var girada = Geometria2D.ComoGirada(caja.Inflar(1.0));
                // A name is kept only if its box lies inside the interior, touches no obstacle,
                // overlaps no earlier label and stays off every avoided outline. Otherwise it is
                // silently dropped.
                if (interior.Contiene(new Point2D(caja.X0, caja.Y0), 0) && interior.Contiene(new Point2D(caja.X1, caja.Y1), 0)
                    && !obst.Any(o => o.Toca(caja)) && !foco.Any(f => Geometria2D.Chocan(f, girada))
                    && !evitar.Any(v => Geometria2D.TocaPoligono(girada, v)))
                { lp.Add(new Texto(caja.X0, caja.Y0, txt, alt, true)); foco.Add(girada); }
            }

            // Named roads are handed, with their rank and mapped parts, to RotulosCalles. It
            // receives the same obstacles, outlines and placed-label list. The number of labels
            // placed is stored on the diagram.
            var colocados = RotulosCalles.Colocar(e.Osm.Where(z => z.Clase == ClaseOsm.Via && z.Nombre.Length > 0)
                .Select(z => new CalleConNombre(z.Nombre, Osm.RangoVia(z.Tipo),
                    z.Partes.Select(t => t.Select(m).ToList()).ToList())).ToList(), interior, sp, obst, evitar, foco);
            foreach (var t in colocados)
                lp.Add(new TextoGirado(t.Centro.X, t.Centro.Y, t.Texto, sp, false, t.AnguloGrados));
            d.RotulosCalles = colocados.Count;

            // m maps world metres to sheet millimetres around centro, flipping y so north points
            // up. With k = 2 and centro (140, 100), the point (10, 5) becomes (160, 90).
            Point2D m(Point2D u) => new Point2D(centro.X + u.X * k, centro.Y - u.Y * k);

            // T cuts each mapped segment to the interior, around the obstacles and outside the lot
            // outline, and draws the pieces that remain.
            void T(Point2D a, Point2D b, Grosor g)
            {
                foreach (var (u, v) in Geometria2D.Recortar(m(a), m(b), interior, obst, evitar.Count > 0 ? evitar[0] : null))
                    lp.Add(new Linea(u.X, u.Y, v.X, v.Y, g));
            }
        }

        /// <summary>
        /// Returns where the lot's local origin should sit on the sheet. Candidates lie on a grid
        /// of step max(4, shorter side/24) up to 8 steps each way; a 202 mm-high box gives 8.42 mm.
        /// They are tried nearest to the centre first.
        /// </summary>
        public static Point2D UbicarLote(Caja p, Caja loteM, double k, IReadOnlyList<Caja> obst, out bool choca)
        {
            var c0 = p.Centro;
            double paso = Math.Max(4, Math.Min(p.Ancho, p.Alto) / 24);
            var cand = new List<Point2D>();
            for (int r = 0; r <= 8; r++)
                for (int ring = 0; ring <= 8; ring++)
                    foreach (int sx in new[] { 1, -1 })
                        foreach (int sy in new[] { 1, -1 })
                            cand.Add(new Point2D(c0.X + sx * r * paso, c0.Y + sy * ring * paso));

            // Distinct removes repeated points on the axes, leaving 17×17 = 289 candidates. The
            // first candidate whose lot box, grown by 3 mm, fits inside p and touches no obstacle
            // wins.
            foreach (var cc in cand.Distinct().OrderBy(a => Lindero.Dist(a, c0)))
            {
                // The lot's northern edge, Y1, becomes the box's top because sheet y runs
                // downward.
                var caja = new Caja(cc.X + loteM.X0 * k, cc.Y - loteM.Y1 * k,
                                     cc.X + loteM.X1 * k, cc.Y - loteM.Y0 * k).Inflar(3);
                if (caja.X0 < p.X0 || caja.X1 > p.X1 || caja.Y0 < p.Y0 || caja.Y1 > p.Y1) continue;
                if (!obst.Any(o => o.Toca(caja))) { choca = false; return cc; }
            }
            choca = true;
            // When every candidate fails, the lot box is centred on the panel anyway, and choca
            // reports the overlap.
            return new Point2D(c0.X - (loteM.X0 + loteM.X1) / 2 * k, c0.Y + (loteM.Y0 + loteM.Y1) / 2 * k);
        }

        /// <summary>
        /// Draws the legend in the box's bottom-right corner, 4 mm in from the edges. Its width is
        /// the larger of the title or the swatch plus the longest label. Each row gets a patterned
        /// swatch and its text, and the legend's box is returned.
        /// </summary>
        private static Caja Seccion(List<Primitiva> s, IReadOnlyList<(int Valor, string Texto)> items,
            Caja caja, double sp)
        {
            if (items.Count == 0) return new Caja(caja.X1, caja.Y1, caja.X1, caja.Y1);

            double altTexto = sp * 0.9;
            double dlg = altTexto * 2.2, cel = altTexto * 4.0, tlt = 1.6 * altTexto;
            double etq = items.Max(i => DiagramaLamina.AnchoLinea(i.Texto, altTexto, false));
            var titulo = Messages.agn();
            double anc = DiagramaLamina.AnchoLinea(titulo, altTexto * 1.2, true);
            double ide = Math.Max(anc + 4, cel + etq + altTexto * 3);
            // Height covers the header, 2.2 rows per item and one text height of padding. With sp
            // = 2 and three items: 4.752 + 11.88 + 1.8 = 18.43 mm.
            double alt = altTexto * 1.2 * 2.2 + items.Count * dlg + altTexto;
            var c0 = new Caja(caja.X1 - 4 - ide, caja.Y1 - 4 - alt, caja.X1 - 4, caja.Y1 - 4);
            Rect(s, c0, Grosor.Media);
            s.Add(new Texto(c0.X0 + (ide - anc) / 2, c0.Y0 + altTexto * 0.6, titulo, altTexto * 1.2, true));
            double y = c0.Y0 + altTexto * 1.2 * 2.2;
            s.Add(new Linea(c0.X0, y - altTexto * 0.4, c0.X1, y - altTexto * 0.4, Grosor.Fina));
            foreach (var (v, t) in items)
            {
                var ce = new Caja(c0.X0 + altTexto, y + (dlg - tlt) / 2, c0.X0 + altTexto + cel, y + (dlg + tlt) / 2);
                s.Add(new Region(new[] { ce.Esquinas }, v)); Rect(s, ce, Grosor.Fina);
                s.Add(new Texto(ce.X1 + altTexto, y + (dlg - altTexto) / 2, t, altTexto, false));
                y += dlg;
            }
            return c0;
        }

        /// <summary>
        /// Draws the inset schematic and its title strip. Depending on ModoEsquema and the map
        /// data, it shows an image placeholder, vector roads and buildings, or a two-line notice.
        /// </summary>
        private static void Seccion(Diagrama d, EntradaU01 e, Distribucion ap, double sp)
        {
            var lp = d.Primitivas;
            var ca = ap.Esquema.Inflar(-2.5);
            Rect(lp, ca, Grosor.Fina);
            // k uses the schematic's own scale, separate from the site map's.
            double k = 1000.0 / e.EscalaLocalizacion;
            var c1 = ca.Centro;
            double b1 = Math.Max(1.5, sp * 0.7);

            if (e.Esquema == ModoEsquema.Imagen)
            {
                // The image is not drawn here; a placeholder with index 0 marks its area. The
                // north arrow here always points straight up rather than following e.Norte.
                lp.Add(new HuecoMapa(0, ca.X0, ca.Y0, ca.Ancho, ca.Alto));
                FlechaNorte(lp, new Point2D(ca.X0 + 9, ca.Y0 + 9 + b1), 6, new Point2D(0, 1), b1);
            }
            else
            {
                var zona = ca.Inflar(-0.3);
                var ob = new List<Caja>();
                double cel = 12;
                var e0 = new Caja(ca.X0 + 2, ca.Y0 + 2, ca.X0 + 2 + cel, ca.Y0 + 2 + cel + b1 * 2);
                FlechaNorte(lp, new Point2D(e0.X0 + cel / 2, e0.Y0 + b1 * 2 + cel / 2), cel / 2 - 0.5, e.Norte, b1);
                ob.Add(e0);
                // The scale bar's returned box becomes an obstacle for lines and labels.
                ob.Add(EscalaGrafica(lp, ca, k, b1));
                if (e.Osm is not null)
                {
                    double tc = Math.Max(1.1, b1 * 0.75);
                    var cr = Messages.aQu(); double anchoTexto = DiagramaLamina.AnchoLinea(cr, tc, false);
                    lp.Add(new Texto(ca.X1 - 1.5 - anchoTexto, ca.Y1 - 1.5 - tc, cr, tc, false));
                    ob.Add(new Caja(ca.X1 - 2.5 - anchoTexto, ca.Y1 - 2.5 - tc, ca.X1, ca.Y1));
                    var osm = e.Osm;
                    // The world frame is centred on the box centre and grown by 60 m.
                    var marcoM = new Caja((ca.X0 - c1.X) / k, -(ca.Y1 - c1.Y) / k, (ca.X1 - c1.X) / k, -(ca.Y0 - c1.Y) / k).Inflar(60);
                    var rutas = osm.Where(z => z.Clase == ClaseOsm.Via)
                                            .SelectMany(z => z.Partes.Where(a => Caja.De(a).Toca(marcoM)).Select(a => ((IReadOnlyList<Point2D>)a, z.Ancho))).ToList();
                    int trazado = rutas.Sum(a => a.Item1.Count - 1);
                    IEnumerable<(Point2D, Point2D)> haces;
                    // Up to 3000 road segments are drawn as road edges. Above that, a warning
                    // carries the count and each road is simplified with a 0.4 mm tolerance (0.4/k
                    // in metres) and drawn as a single line.
                    if (trazado <= 3000) haces = Geometria2D.BordesVias(rutas, 2.0);
                    else
                    {
                        d.Avisos.Add(string.Format(Messages.aQw(), trazado));
                        haces = rutas.SelectMany(a =>
                        {
                            var q = Geometria2D.Simplificar(a.Item1, 0.4 / k);
                            return Enumerable.Range(0, q.Count - 1).Select(i => (q[i], q[i + 1]));
                        });
                    }

                    foreach (var (r0, r1) in haces)
                        foreach (var (i0, f0) in Geometria2D.Recortar(g(r0), g(r1), zona, ob, null))
                            lp.Add(new Linea(i0.X, i0.Y, f0.X, f0.Y, Grosor.Fina));

                    foreach (var el in osm.Where(a => a.Clase is ClaseOsm.Edificio or ClaseOsm.Barrio))
                        foreach (var pt in el.Partes.Where(a => Caja.De(a).Toca(marcoM)))
                        {
                            // Outlines are simplified with a 0.3 mm tolerance before clipping.
                            var simp = Geometria2D.Simplificar(pt, 0.3 / k);
                            for (int i = 0; i < simp.Count - 1; i++)
                                foreach (var (i0, f0) in Geometria2D.Recortar(g(simp[i]), g(simp[i + 1]), zona, ob, null))
                                    lp.Add(new Linea(i0.X, i0.Y, f0.X, f0.Y, Grosor.Fina));
                        }

                    // Only named roads of rank 5 or more are labelled. A 10 mm square at the
                    // centre is kept free for the location marker.
                    var calle = osm.Where(a => a.Clase == ClaseOsm.Via && a.Nombre.Length > 0
                                                    && Osm.RangoVia(a.Tipo) >= 5)
                        .Select(a => new CalleConNombre(a.Nombre, Osm.RangoVia(a.Tipo),
                            a.Partes.Select(t => t.Select(g).ToList()).ToList())).ToList();
                    var caj = new Caja(c1.X - 5, c1.Y - 5, c1.X + 5, c1.Y + 5);
                    foreach (var t in RotulosCalles.Colocar(calle, zona, b1,
                                                            ob.Append(caj).ToList(),
                                                            Array.Empty<IReadOnlyList<Point2D>>(), new List<CajaGirada>()))
                        lp.Add(new TextoGirado(t.Centro.X, t.Centro.Y, t.Texto, b1, false, t.AnguloGrados));
                }
                else
                {
                    double small = sp * 0.9;
                    // Without map data, two centred lines are written a quarter of the way down
                    // the box: the first bold, the second 1.8 text heights lower.
                    var t0 = new[] { (Messages.aQX(), 0d), (Messages.aQx(), 1d) };
                    foreach (var (text, off) in t0)
                    {
                        double w = DiagramaLamina.AnchoLinea(text, small, off == 0);
                        double y = ca.Y0 + ca.Alto * 0.25 + off * small * 1.8;
                        lp.Add(new Texto(c1.X - w / 2, y, text, small, off == 0));
                    }
                }
                // The location marker sits at the box centre: a filled dot of radius 1.6 mm and a
                // ring of radius 3.6 mm.
                lp.Add(new Relleno(Circulo(c1, 1.6, 20)));
                Poligono(lp, Circulo(c1, 3.6, 28), ca, Grosor.Media);
            }

            var tit = ap.TituloEsquema;
            double tlt = sp * 1.6;
            var rot = Messages.aQY(); var esc = Messages.aQU() + e.EscalaLocalizacion.ToString(CultureInfo.InvariantCulture);
            // If the title is wider than the strip less 4 mm, its height shrinks by the same ratio
            // and its width is measured again.
            double an = DiagramaLamina.AnchoLinea(rot, tlt, true); if (an > tit.Ancho - 4) { tlt *= (tit.Ancho - 4) / an; an = DiagramaLamina.AnchoLinea(rot, tlt, true); }
            double alt = tlt + tlt * 0.5 + sp * 0.8;
            // The title and scale lines are centred vertically, at least 0.5 mm from the top. The
            // scale text is right-aligned under the title's right end.
            double y0 = tit.Y0 + Math.Max(0.5, (tit.Alto - alt) / 2);
            lp.Add(new Texto(tit.X0 + (tit.Ancho - an) / 2, y0, rot, tlt, true));
            double cantEsc = DiagramaLamina.AnchoLinea(esc, sp * 0.8, false);
            lp.Add(new Texto(tit.X0 + (tit.Ancho + an) / 2 - cantEsc, y0 + tlt * 1.5, esc, sp * 0.8, false));

            Point2D g(Point2D u) => new Point2D(c1.X + u.X * k, c1.Y - u.Y * k);
        }

        private static Caja EscalaGrafica(List<Primitiva> s, Caja caja, double k, double sp)
        {
            // MapaTiles.EscalaGrafica gets the box width in metres and returns the bar length in
            // metres and its end label.
            var (largo, rotulo) = MapaTiles.EscalaGrafica(caja.Ancho / k, 0.22);
            double ancho = largo * k, alto = 1.2;
            double x0 = caja.X0 + 3, y0 = caja.Y1 - 3;
            // The bar is 1.2 mm high, 3 mm in from the bottom-left corner, and split into
            // quarters. The first and third quarters are filled.
            for (int i = 0; i < 4; i++)
            {
                var tramo = new Caja(x0 + ancho * i / 4, y0 - alto, x0 + ancho * (i + 1) / 4, y0);
                if (i % 2 == 0) s.Add(new Relleno(tramo.Esquinas));
                Rect(s, tramo, Grosor.Fina);
            }
            s.Add(new Texto(x0 - DiagramaLamina.AnchoLinea(Messages.Hp(), sp, false) / 2, y0 - alto - sp * 1.6, Messages.Hp(), sp, false));
            s.Add(new Texto(x0 + ancho - DiagramaLamina.AnchoLinea(rotulo, sp, false) / 2, y0 - alto - sp * 1.6, rotulo, sp, false));
            // The returned box runs from above the labels down to the box bottom and right past
            // the end label, so the bar stays clear of drawing.
            return new Caja(x0 - 3, y0 - alto - sp * 2.2, x0 + ancho + DiagramaLamina.AnchoLinea(rotulo, sp, false), caja.Y1);
        }

        /// <summary>
        /// Dibuja la rosa del norte con su flecha y la letra de orientación.
        /// </summary>
        public static void FlechaNorte(List<Primitiva> s, Point2D c, double r, Point2D norte, double h)
        {
            // The direction is normalised and its y negated for the downward sheet axis. A zero
            // vector defaults to straight up.
            double j = Math.Sqrt(norte.X * norte.X + norte.Y * norte.Y);
            var n = j < 1e-9 ? new Point2D(0, -1) : new Point2D(norte.X / j, -norte.Y / j);
            var q = new Point2D(-n.Y, n.X);
            var c0 = Circulo(c, r * 0.78, 32);
            // The ring, at 78% of r with 32 segments, is drawn as separate thin lines. The modulo
            // closes it.
            for (int i = 0; i < c0.Count; i++) s.Add(new Linea(c0[i].X, c0[i].Y, c0[(i + 1) % c0.Count].X, c0[(i + 1) % c0.Count].Y, Grosor.Fina));
            // P places a point a radii along the direction and b radii across it. The tip is at
            // (1, 0), the tail corners at (−0.75, ±0.38) and the notch at (−0.35, 0).
            Point2D P(double a, double b) => new Point2D(c.X + n.X * a * r + q.X * b * r, c.Y + n.Y * a * r + q.Y * b * r);
            var tip = P(1, 0); var izq = P(-0.75, -0.38); var der = P(-0.75, 0.38); var eje = P(-0.35, 0);
            // Only the left half of the arrow is filled. The centre line from tip to notch is
            // thin; the outline is medium.
            s.Add(new Relleno(new[] { tip, izq, eje }));
            foreach (var (a0, b0) in new[] { (tip, izq), (izq, eje), (eje, der), (der, tip), (tip, eje) })
                s.Add(new Linea(a0.X, a0.Y, b0.X, b0.Y, b0 == eje && a0 == tip ? Grosor.Fina : Grosor.Media));
            // The letter sits beyond the tip, at 1.25 r, and is pushed a further 0.6 text heights
            // along the direction.
            var e = P(1.25, 0); double t = h * 1.2; double tx = DiagramaLamina.AnchoLinea(Messages.aBE(), t, true);
            s.Add(new Texto(e.X - tx / 2 + n.X * t * 0.6, e.Y - t / 2 + n.Y * t * 0.6, Messages.aBE(), t, true));
        }

        /// <summary>
        /// Writes label/value rows from the top of the box. When no table slot was taken yet and
        /// the coordinate table fits below the last row with 3 mm spare, it reports a slot at the
        /// bottom-left through cabe and cajaTabla.
        /// </summary>
        private static void Seccion(List<Primitiva> s, DatosPredio i, Caja caja, double sp, Caja? tabla, DiagramaLamina.Medida? medCoord, EntradaU01 e, Diagrama d, out bool cabe, out Caja? cajaTabla)
        {
            var p = i.Filas();
            double altTexto = sp * 0.9;
            // Row height is 2.4 text heights unless the rows would overflow, in which case it is
            // the available height divided by the row count. Text is kept to at most half the row
            // height.
            double alt = Math.Min(altTexto * 2.4, (caja.Y1 - caja.Y0 - 4) / p.Count); altTexto = Math.Min(altTexto, alt / 2);
            double ancI = caja.X0 + 4;
            double ancD = caja.X0 + 4 + caja.Ancho * 0.34;
            double y = caja.Y0 + 2;
            foreach (var (id, val) in p)
            {
                // Rows whose label matches one of two specific messages are bold and underlined.
                bool strong = id == Messages.apN() || id == Messages.apn();
                s.Add(new Texto(ancI, y + (alt - altTexto) / 2, id, altTexto, strong));
                // Values start 34% across the box, after a fixed prefix. Blank values show a
                // placeholder message. EnCelda may return nothing, which is then skipped.
                var txt = DiagramaLamina.EnCelda(new Caja(ancD - altTexto * 0.6, y, caja.X1 - 2, y + alt),
                    Messages.aQy() + (string.IsNullOrWhiteSpace(val) ? Messages.zp() : val.Trim()), altTexto, strong, false);
                if (txt is not null) s.Add(txt);
                if (strong) s.Add(new Linea(caja.X0 + 2, y + alt, caja.X1 - 2, y + alt, Grosor.Fina));
                y += alt;
            }
            cabe = false; cajaTabla = null;
            if (tabla is null && medCoord is not null && medCoord.Ancho <= caja.Ancho - 4
                && medCoord.Alto <= caja.Y1 - y - 3)
            { cabe = true; cajaTabla = new Caja(caja.X0 + 2, caja.Y1 - 2 - medCoord.Alto, caja.X0 + 2 + medCoord.Ancho, caja.Y1 - 2); }
        }

        /// <summary>
        /// Draws the zoning table filling its whole box: a title, a three-column header, then
        /// parameter/normative/project rows in columns of 46/27/27%.
        /// </summary>
        private static void Seccion(List<Primitiva> s, IReadOnlyList<FilaNormativa> filas, Caja caja, double sp)
        {
            var ancho = new[] { 0.46, 0.27, 0.27 };
            // The 2.3 in the divisor is the title (1.3 rows) plus the header row. Text is at most
            // 42% of the row height.
            double alt = caja.Alto / (2.3 + filas.Count), tam2 = Math.Min(sp * 0.85, alt * 0.42);
            double y = caja.Y0;
            var ce = new Caja(caja.X0, y, caja.X1, y + alt * 1.3);
            Agregar(s, DiagramaLamina.EnCelda(ce, Messages.aQZ(), Math.Min(sp * 1.2, alt * 0.5), true, true, -1)); y = ce.Y1;
            s.Add(new Linea(caja.X0, y, caja.X1, y, Grosor.Media));
            var ax = Columnas(caja, ancho);
            Fila(s, ax, y, alt, new[] { Messages.aQz(), Messages.aqA(), Messages.aqa() }, tam2, true, true);
            y += alt;
            s.Add(new Linea(caja.X0, y, caja.X1, y, Grosor.Media));
            foreach (var t in filas)
            {
                Agregar(s, DiagramaLamina.EnCelda(new Caja(ax[0], y, ax[1], y + alt), t.Parametro, tam2, false, false));
                Agregar(s, DiagramaLamina.EnCelda(new Caja(ax[1], y, ax[2], y + alt), t.Normativo, tam2, false, true));
                Agregar(s, DiagramaLamina.EnCelda(new Caja(ax[2], y, ax[3], y + alt), t.Proyecto, tam2, false, true));
                y += alt;
                // No rule is drawn on the box's bottom edge, since the frame already runs there.
                if (y < caja.Y1 - 1e-6) s.Add(new Linea(caja.X0, y, caja.X1, y, Grosor.Fina));
            }
            for (int j = 1; j < ax.Length - 1; j++)
                s.Add(new Linea(ax[j], ce.Y1, ax[j], caja.Y1, Grosor.Fina));
        }

        /// <summary>
        /// Draws the declared-areas table: a title, a two-row header, data rows, a total row, then
        /// summary rows, across eight weighted columns.
        /// </summary>
        private static void Seccion(List<Primitiva> s, CuadroDeclarado p, Caja caja, double sp)
        {
            double[] columna = { 0.16, 0.12, 0.12, 0.11, 0.12, 0.13, 0.11, 0.13 };
            int filas = p.Filas.Count + 1 + p.Resumen.Count;
            // The 3.3 in the divisor is the title (1.3 rows) plus the two header rows; rows counts
            // data, total and summary lines.
            double alt = caja.Alto / (3.3 + filas), tam = Math.Min(sp * 0.85, alt * 0.42);
            double y = caja.Y0;
            var titulo = new Caja(caja.X0, y, caja.X1, y + alt * 1.3);
            Agregar(s, DiagramaLamina.EnCelda(titulo, Messages.aqB(), Math.Min(sp * 1.2, alt * 0.5), true, true));
            y = titulo.Y1;
            s.Add(new Linea(caja.X0, y, caja.X1, y, Grosor.Media));
            var filters = Columnas(caja, columna);
            double encLim = y;

            // The first column's header spans both header rows. The group heading spans the other
            // seven columns, and each column's own label goes beneath it.
            Agregar(s, DiagramaLamina.EnCelda(new Caja(filters[0], y, filters[1], y + 2 * alt), Messages.aqb(), tam, true, true));
            Agregar(s, DiagramaLamina.EnCelda(new Caja(filters[1], y, filters[8], y + alt), Messages.aqC(), tam, true, true));
            s.Add(new Linea(filters[1], y + alt, caja.X1, y + alt, Grosor.Fina));
            y += alt;
            for (int j = 0; j < CuadroDeclarado.Columnas.Length; j++)
                Agregar(s, DiagramaLamina.EnCelda(new Caja(filters[j + 1], y, filters[j + 2], y + alt), CuadroDeclarado.Columnas[j], tam * 0.9, true, true, tam * 0.25));
            y += alt;
            s.Add(new Linea(caja.X0, y, caja.X1, y, Grosor.Media));
            foreach (string[] fila in p.Filas)
            {
                Fila(s, filters, y, alt, fila, tam, false, false);
                y += alt;
                s.Add(new Linea(caja.X0, y, caja.X1, y, Grosor.Fina));
            }
            // The total is written only when it has exactly eight cells, but its row is always
            // reserved.
            if (p.Total.Length == 8) Fila(s, filters, y, alt, p.Total, tam, true, false);
            y += alt;
            s.Add(new Linea(caja.X0, y, caja.X1, y, Grosor.Media));
            double sep = y;
            // The first divider starts under the title; the rest start under the group heading.
            // All of them stop at the summary.
            for (int i = 1; i < filters.Length - 1; i++)
                s.Add(new Linea(filters[i], i == 1 ? encLim : encLim + alt, filters[i], sep, Grosor.Fina));
            foreach (var (v, resp) in p.Resumen)
            {
                // Summary text spans the first six columns and its answer, bold and centred, the
                // last two. Only the divider at the sixth column continues to the bottom.
                Agregar(s, DiagramaLamina.EnCelda(new Caja(filters[0], y, filters[6], y + alt), v, tam, false, false));
                Agregar(s, DiagramaLamina.EnCelda(new Caja(filters[6], y, filters[8], y + alt), resp, tam, true, true));
                y += alt;
                if (y < caja.Y1 - 1e-6) s.Add(new Linea(caja.X0, y, caja.X1, y, Grosor.Fina));
            }
            s.Add(new Linea(filters[6], sep, filters[6], caja.Y1, Grosor.Fina));
        }

        /// <summary>
        /// Draws the title block as four bands at 30/22/24/24% of the height, split at 50%, 62% and
        /// 31% of the width. Each cell gets a small bold label at its top-left and its value below.
        /// </summary>
        private static void Seccion(List<Primitiva> s, DatosCajetin i, Caja caja, double tam)
        {
            var f = s;
            double[] alturas = { 0.30, 0.22, 0.24, 0.24 };
            double r1 = caja.Y0 + caja.Alto * alturas[0], r2 = r1 + caja.Alto * alturas[1], r3 = r2 + caja.Alto * alturas[2];
            double c1 = caja.X0 + caja.Ancho * 0.5, c2 = caja.X0 + caja.Ancho * 0.62, c3 = caja.X0 + caja.Ancho * 0.31;
            f.Add(new Linea(caja.X0, r1, caja.X1, r1, Grosor.Media)); f.Add(new Linea(caja.X0, r2, caja.X1, r2, Grosor.Media));
            f.Add(new Linea(caja.X0, r3, c2, r3, Grosor.Fina)); f.Add(new Linea(c1, caja.Y0, c1, r1, Grosor.Fina));
            f.Add(new Linea(c2, r2, c2, caja.Y1, Grosor.Media)); f.Add(new Linea(c3, r3, c3, caja.Y1, Grosor.Fina));
            double he = Math.Max(1.4, tam * 0.7);
            etq(caja.X0, caja.Y0, Messages.aqc());
            etq(c1, caja.Y0, Messages.aqD());
            Agregar(f, DiagramaLamina.EnCelda(new Caja(caja.X0, r1 - he * 2.6, c1, r1), i.Propietario, he, false, true));
            Agregar(f, DiagramaLamina.EnCelda(new Caja(c1, r1 - he * 2.6, caja.X1, r1), i.Proyectista, he, false, true));
            etq(caja.X0, r1, Messages.aqd());
            Agregar(f, DiagramaLamina.EnCelda(new Caja(caja.X0, r1 + he * 2.2, caja.X1, r2), i.Proyecto, tam * 1.3, true, true));
            etq(caja.X0, r2, Messages.aqE());
            Agregar(f, DiagramaLamina.EnCelda(new Caja(caja.X0, r2 + he * 2.2, c2, r3), i.Plano, tam * 1.1, true, true));
            etq(c2, r2, Messages.aqe());
            // The sheet number's size is the smaller of 42% of its cell's height and 25% of its
            // width.
            double tamL = Math.Min((caja.Y1 - r2) * 0.42, (caja.X1 - c2) * 0.25);
            Agregar(f, DiagramaLamina.EnCelda(new Caja(c2, r2 + he * 2.2, caja.X1, caja.Y1), i.Lamina, tamL, true, true));
            etq(caja.X0, r3, Messages.aqF());
            Agregar(f, DiagramaLamina.EnCelda(new Caja(caja.X0, r3 + he * 2.2, c3, caja.Y1), i.Escala, tam, false, true));
            etq(c3, r3, Messages.aqf());
            Agregar(f, DiagramaLamina.EnCelda(new Caja(c3, r3 + he * 2.2, c2, caja.Y1), i.Fecha, tam, false, true));

            void etq(double x0, double y, string t) => f.Add(new Texto(x0 + 1.5, y + 1.2, t, he, true));
        }

        /// <summary>
        /// Turns weights into column edges, normalising by their sum. Weights 0.46/0.27/0.27 over
        /// 100 mm give 0, 46, 73, 100.
        /// </summary>
        private static double[] Columnas(Caja caja, double[] pesos)
        {
            var r = new double[pesos.Length + 1];
            r[0] = caja.X0;
            double e = pesos.Sum();
            for (int i = 0; i < pesos.Length; i++) r[i + 1] = r[i] + caja.Ancho * pesos[i] / e;
            // The last edge is set exactly to X1 so rounding never leaves a gap at the right.
            r[r.Length - 1] = caja.X1;
            return r;
        }

        private static void Fila(List<Primitiva> s, double[] cols, double y, double alto, string[] textos, double tamTexto, bool negrita, bool centrar)
        {
            // Extra texts beyond the columns are ignored. The first cell is left-aligned unless
            // centrar is set; the rest are always centred.
            for (int i = 0; i < textos.Length && i < cols.Length - 1; i++)
                Agregar(s, DiagramaLamina.EnCelda(new Caja(cols[i], y, cols[i + 1], y + alto), textos[i], tamTexto, negrita, centrar || i > 0));
        }

        private static void Agregar(List<Primitiva> s, Texto? x)
        {
            if (x is not null) s.Add(x);
        }

        /// <summary>
        /// The four edges are drawn in order, each as its own line.
        /// </summary>
        public static void Rect(List<Primitiva> s, Caja c, Grosor g)
        {
            s.Add(new Linea(c.X0, c.Y0, c.X1, c.Y0, g));
            s.Add(new Linea(c.X1, c.Y0, c.X1, c.Y1, g));
            s.Add(new Linea(c.X1, c.Y1, c.X0, c.Y1, g));
            s.Add(new Linea(c.X0, c.Y1, c.X0, c.Y0, g));
        }

        /// <summary>
        /// Draws the closed ring, including the edge from the last point back to the first. Each
        /// edge is clipped to p.
        /// </summary>
        private static void Poligono(List<Primitiva> s, IReadOnlyList<Point2D> ct, Caja p, Grosor k)
        {
            for (int i = 0; i < ct.Count; i++)
                foreach (var (a, b) in Geometria2D.Recortar(ct[i], ct[(i + 1) % ct.Count], p, null, null))
                    s.Add(new Linea(a.X, a.Y, b.X, b.Y, k));
        }

        /// <summary>
        /// Returns n points evenly spaced from angle 0 without repeating the first. Callers close
        /// the ring themselves.
        /// </summary>
        public static List<Point2D> Circulo(Point2D c, double r, int n) =>
            Enumerable.Range(0, n).Select(j => new Point2D(c.X + r * Math.Cos(2 * Math.PI * j / n),
                                                       c.Y + r * Math.Sin(2 * Math.PI * j / n))).ToList();
    }
}
