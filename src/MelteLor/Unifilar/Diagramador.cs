/*
 * Lays out the whole single-line diagram as lists of texts, strokes and arcs in model units,
 * without using the Revit API. Dibujar works from the top down with a y cursor that only
 * decreases. It places, in order, the title and subtitle, the feeder label, the feeder with its
 * main-breaker arc, one branch per circuit at a fixed step, the bus bar, the ground symbol, the
 * optional load table on the right, and the footer. Every size is a multiple of one unit, the text
 * height divided by 2.5, so the layout scales with the text. Every text goes through Ajustar,
 * which clips it to its box. The private helpers receive the drawing and the shared measures
 * through DrawContext and TableLayout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MelteLor.Unifilar
{
    /// <summary>
    /// Calcula la posición de cada elemento del cuadro y lo entrega como un
    /// dibujo neutro, sin relación con Revit.
    ///
    /// Aquí vive el criterio sobre el plano: qué va arriba y qué abajo, cómo
    /// se ordenan los ramales, dónde cae cada texto. Nada de esto toca la API
    /// de Revit.
    /// </summary>
    public static class Diagramador
    {
        public const double FactorTitulo = 1.6;
        public const double FactorCaja = 1.5;
        /// <summary>
        /// Estimated average character width as a fraction of the text height. AnchoEstimado and
        /// Ajustar use the same factors, so the width estimate and the clipping agree.
        /// </summary>
        public const double FactorLetra = 0.65;
        public const double FactorLetraTitulo = 0.72;

        public const string SinDato = "—";

        /// <summary>
        /// Medidas del plano a tamaño de papel, llevadas a pies del modelo
        /// en la escala pedida.
        /// </summary>
        public static double PiesModelo(double mmPapel, int escala)
        {
            // There are 304.8 mm in a foot. For example, 5 mm of paper at scale 100 is 500 mm in
            // the model, about 1.64 ft.
            return mmPapel * escala / 304.8;
        }

        public static double AnchoEstimado(string texto, double altoLetra, bool titulo = false)
        {
            // Un poco por encima del promedio para no quedarse corto con los
            // textos angostos: mejor dejar aire que encimar dos leyendas.
            return (texto ?? "").Length * altoLetra * (titulo ? FactorLetraTitulo : FactorLetra);
        }

        /// <summary>
        /// Recorta el texto con "…" cuando no cabe en el ancho disponible.
        /// Se deja un 90 % del ancho para no rozar el borde de la celda, y
        /// si ni el "…" cabe se devuelve vacío.
        /// </summary>
        public static string Ajustar(string texto, double ancho, double altoLetra, bool titulo = false)
        {
            texto = (texto ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
            // Ninety percent of the box width is divided by the estimated character width. With
            // width 10, letter height 1 and factor 0.65, this gives floor(9 / 0.65) = 13
            // characters, so a longer text keeps 12 characters plus "…".
            int max = (int)Math.Floor(ancho * 0.9 / (altoLetra * (titulo ? FactorLetraTitulo : FactorLetra)));
            if (texto.Length <= max) return texto;
            // When only one character fits, just the ellipsis is returned; when none fits, the
            // result is empty.
            if (max <= 1) return max == 1 ? "…" : "";
            return texto.Substring(0, max - 1).TrimEnd() + "…";
        }

        public static DibujoUnifilar Dibujar(DatosTablero t, OpcionesDiagrama o)
        {
            var ctx = new DrawContext();
            // The text height is at least 1. letraV, which is 2.5 times smaller, multiplies every
            // measurement below. With height 2.5 the unit is 1, which puts the bus at x = 10 and
            // the branch terminals at x = 74.
            double h = Math.Max(1, o.AltoTexto), letraV = h / 2.5;
            ctx.TextHeight = h;
            ctx.UnitScale = letraV;
            ctx.Drawing = new DibujoUnifilar { AltoTexto = h };
            var d = ctx.Drawing;
            double alto = d.AltoCaja(false), altoTitulo = d.AltoCaja(true);
            // A blank unit defaults to W, and that unit appears in the table header and in every
            // load text.
            string unidad = string.IsNullOrWhiteSpace(o.UnidadPotencia)
                ? "W" : (o.UnidadPotencia ?? "").Trim();

            // Medidas base.
            double corto = 10.0 * letraV;             // posición de la barra y del alimentador
            double ladoArco = FactorCaja * letraV;    // alto del arco, igual a las cajas
            double arcoFin = corto + 8.0 * letraV;    // donde empieza el arco del ramal
            double arcoFin2 = arcoFin + 2.0 * ladoArco;
            // Horizontal positions chain from left to right. The branch line ends at columnaFin,
            // and the number, description and load columns follow, each starting after the end of
            // the previous one.
            double columnaFin = corto + 64.0 * letraV;
            double barb = 0.6 * letraV;               // radio del punto del terminal
            double nominalX = columnaFin + 2.0 * letraV;
            double anchoNominal = 12.0 * letraV;
            double nominalFin = nominalX + anchoNominal + 1.0 * letraV;
            double anchoDesc = 50.0 * letraV;
            double descFin = nominalFin + anchoDesc + 1.0 * letraV;
            double anchoPotencia = 22.0 * letraV;
            double potenciaFin = descFin + anchoPotencia;

            // Columnas del cuadro.
            string[] encabezados = { "CIRCUITO", "DESCRIPCIÓN", "SALIDAS", "CARGA (" + unidad + ")", "INTERRUPTOR", "CONDUCTOR" };
            var anchos = new[] {
                21.0 * letraV, 48.0 * letraV, 18.0 * letraV, 31.0 * letraV, 24.0 * letraV, 34.0 * letraV
            };
            ctx.anchos = anchos;
            // The table starts 12 units past the load column. The page width includes the table
            // only when the table is enabled.
            double cuadroInicio = potenciaFin + 12.0 * letraV;
            double anchoPagina = o.CuadroDeCargas ? cuadroInicio + anchos.Sum() : potenciaFin;

            double y = 0;
            AgregarTexto(0, y - altoTitulo / 2.0, anchoPagina, "DIAGRAMA UNIFILAR  ·  " + Formato.Texto(t.Nombre), true, ref ctx);
            // y is the top-down cursor. It starts at 0 and only decreases, so everything below the
            // title has a negative y.
            y -= altoTitulo + 1.0 * letraV;
            string sub = string.Format("{0} circuitos   ·   Carga: {1}", t.Circuitos.Count, t.ObtenerTextoCarga(unidad))
                         + "   ·   " + Formato.Tension(t.Tension)
                         + (string.IsNullOrWhiteSpace(t.Sistema) ? "" : "   ·   Sistema: " + t.Sistema.Trim() + ")");
            AgregarTexto(0, y - alto / 2.0, anchoPagina, sub, false, ref ctx);
            y -= alto + 3.0 * letraV;

            // The body top is kept here so the load table can line up with the feeder label.
            double yArriba = y;

            // Rótulo de procedencia, un dato por renglón.
            double xRot = corto + 4.0 * letraV;
            double anchoRot = potenciaFin - xRot;
            var rot = new List<string>();
            if (!string.IsNullOrWhiteSpace(t.AlimentadoDesde))
            {
                rot.Add("Alimentado desde:");
                rot.Add("  " + Formato.Texto(t.AlimentadoDesde) + (string.IsNullOrWhiteSpace(t.CircuitoAlimentador)
                        ? "" : "  /  " + Formato.Texto(t.CircuitoAlimentador)));
                rot.Add("Interruptor: " + Formato.Interruptor(t.PolosAlimentador, t.InterruptorAlimentador));
                rot.Add("Conductor: " + Formato.Texto(t.ConductorAlimentador));
            }
            else
            {
                rot.Add("Procedencia pendiente");
                rot.Add("(no hay datos de quién lo alimenta en el modelo)");
            }
            // Label lines are one box height plus 0.6 unit apart, running downward from yPie. The
            // feeder line starts at yPie.
            double dRot = alto + 0.6 * letraV;
            for (int f = 0; f < rot.Count; f++)
                AgregarTexto(xRot, y - alto / 2.0 - f * dRot, anchoRot, rot[f], false, ref ctx);
            double yPie = y;
            y -= rot.Count * dRot + 2.0 * letraV;

            // Alimentador arriba, con el interruptor general incluido.
            double yInicioBarra = y;
            // The main-breaker arc spans two arc heights on the bus. It passes through a point
            // ladoArco to the left of the bus, at the midpoint, so it bulges to the left.
            double yAlim = y - 2.0 * ladoArco;
            AgregarTrazo(corto, yPie, corto, yInicioBarra, Grosor.Fino, ref ctx);
            d.Arcos.Add(new Arco(corto, yInicioBarra, corto, yAlim, corto - ladoArco, (yInicioBarra + yAlim) / 2.0));
            AgregarTexto(xRot, (yInicioBarra + yAlim) / 2.0, anchoRot,
              "INTERRUPTOR GENERAL  " + (t.InterruptorGeneral.HasValue && t.InterruptorGeneral > 0
                    ? Formato.Interruptor(t.PolosAlimentador, t.InterruptorGeneral) : "—"),
              false, ref ctx);
            double yTop = yAlim - 4.0 * letraV;
            AgregarTrazo(corto, yAlim, corto, yTop, Grosor.Fino, ref ctx);

            // Cada ramal arranca con un punto sobre la barra, sigue con un arco
            // hacia arriba y termina en un punto del terminal. Arriba del ramal
            // van el interruptor y el conductor, abajo el detalle.
            double sepArriba = 0.6 * letraV;
            double sepAbajo = 0.8 * letraV;
            // Each branch reserves room above the line for the arc, a gap and the
            // breaker/conductor box, and room below it for a gap and the detail box. It then adds
            // 1.2 units between branches.
            double altoArriba = ladoArco + sepArriba + alto;
            double altoAbajo = sepAbajo + alto;
            double pasoRamal = altoArriba + altoAbajo + 1.2 * letraV;
            d.PasoRamal = pasoRamal;
            // The first branch sits low enough that the texts above it stay clear of the feeder
            // end at yTop.
            double zonaFin = yTop - altoArriba - 0.5 * letraV;
            double polosX = corto + 3.0 * letraV;
            double polosAncho = arcoFin2 + 4.0 * letraV - polosX;
            double condX = polosX + polosAncho + 1.0 * letraV;
            double condW = columnaFin - condX;
            double detalleX = corto + 3.0 * letraV;
            double detalleAnc = columnaFin - detalleX;

            // Sin circuitos se deja un aviso en lugar de los ramales.
            if (t.Circuitos.Count == 0)
            {
                // With no circuits, a notice takes the place of the branches and its y is
                // recorded. This keeps YRamales from being empty, so the bus-end calculation after
                // the loop always finds a last element.
                AgregarTexto(xRot, zonaFin, potenciaFin - xRot, "Sin circuitos en el cuadro", false, ref ctx);
                d.YRamales.Add(zonaFin);
            }

            foreach (var c in t.Circuitos)
            {
                d.YRamales.Add(zonaFin);
                // A small dot marks where the branch leaves the bus.
                AgregarCruce(corto, zonaFin, 0.5 * letraV, ref ctx);

                // Stub del ramal: tramo desde la barra y arco hacia arriba.
                AgregarTrazo(corto, zonaFin, arcoFin, zonaFin, Grosor.Fino, ref ctx);
                // The branch breaker arc runs from arcoFin to arcoFin2 and rises ladoArco above
                // the line at its midpoint.
                d.Arcos.Add(new Arco(arcoFin, zonaFin, arcoFin2, zonaFin,
                                     (arcoFin + arcoFin2) / 2, zonaFin + ladoArco));

                // Del arco al terminal.
                AgregarTrazo(arcoFin2, zonaFin, columnaFin - barb, zonaFin, Grosor.Fino, ref ctx);
                AgregarCruce(columnaFin, zonaFin, barb, ref ctx);

                // The breaker and conductor texts are centred just above the arc top, and the
                // detail text is centred just below the branch line.
                double yCaja = zonaFin + ladoArco + sepArriba + alto / 2.0;
                AgregarTexto(polosX, yCaja, polosAncho, Formato.Interruptor(c.Polos, c.Interruptor), false, ref ctx);
                AgregarTexto(condX, yCaja, condW, Formato.Texto(c.Conductor), false, ref ctx);
                AgregarTexto(detalleX, zonaFin - sepAbajo - alto / 2.0, detalleAnc, Formato.Detalle(c), false, ref ctx);

                // The circuit number, description and load are written on the branch line itself,
                // to the right of the terminal dot.
                AgregarTexto(nominalX, zonaFin, anchoNominal, Formato.Etiqueta(c.Numero), false, ref ctx);
                AgregarTexto(nominalFin, zonaFin, anchoDesc, Formato.Descripcion(c), false, ref ctx);
                AgregarTexto(descFin, zonaFin, anchoPotencia, Formato.Potencia(c.Potencia, unidad), false, ref ctx);

                zonaFin -= pasoRamal;
            }

            // La barra, del alimentador al último ramal.
            double finalZona = d.YRamales[d.YRamales.Count - 1] - altoAbajo - 0.5 * letraV;
            AgregarTrazo(corto, yTop, corto, finalZona, Grosor.Grueso, ref ctx);
            d.XBarra = corto;
            d.YBarraArriba = yTop;
            d.YBarraAbajo = finalZona;

            // Símbolo de tierra al pie de la barra, con su leyenda a la derecha.
            double y0 = finalZona - 5.0 * letraV;
            // The ground symbol is three horizontal lines, 6, 4 and 2 units wide, set one unit
            // apart below a short drop from the bus.
            AgregarTrazo(corto, finalZona, corto, y0, Grosor.Fino, ref ctx);
            AgregarTrazo(corto - 3.0 * letraV, y0, corto + 3.0 * letraV, y0, Grosor.Fino, ref ctx);
            AgregarTrazo(corto - 2.0 * letraV, y0 - 1.0 * letraV, corto + 2.0 * letraV, y0 - 1.0 * letraV, Grosor.Fino, ref ctx);
            AgregarTrazo(corto - 1.0 * letraV, y0 - 2.0 * letraV, corto + 1.0 * letraV, y0 - 2.0 * letraV, Grosor.Fino, ref ctx);
            AgregarTexto(corto + 5.0 * letraV, y0 - 1.0 * letraV, 40.0 * letraV, "TORSIÓN  (EQUIPOTENCIAL)", false, ref ctx);
            // yNota holds the lowest point reached so far, which is used to place the footer.
            double yNota = y0 - 1.0 * letraV - alto / 2.0;

            // Cuadro de cargas a la derecha.
            if (o.CuadroDeCargas)
            {
                AgregarTexto(cuadroInicio, yArriba - alto / 2.0, anchos.Sum(),
                  "CUADRO DE CARGAS  ·  " + Formato.Texto(t.Nombre), false, ref ctx);
                var tabla = new TableLayout();
                tabla.fila = alto + 2.0 * letraV;
                tabla.FirstRowY = yArriba - alto - FactorCaja * letraV;
                // The row count includes one header row and one total row. For example, 4 circuits
                // give 6 rows and 7 horizontal lines.
                int filas = t.Circuitos.Count + 2; // encabezado + datos + total
                double yFondo = tabla.FirstRowY - filas * tabla.fila;

                tabla.ColumnPositions = new List<double> { cuadroInicio };
                var xs = tabla.ColumnPositions;
                // Column edges accumulate the widths, so the six columns produce seven x
                // positions.
                foreach (double w in anchos) xs.Add(xs[xs.Count - 1] + w);

                d.XColumnasCuadro.AddRange(xs);
                for (int f = 0; f <= filas; f++)
                {
                    double yf = tabla.FirstRowY - f * tabla.fila;
                    d.YFilasCuadro.Add(yf);
                    // The header top and bottom and the total row's top and bottom are drawn
                    // thicker; lines between circuit rows are the thinnest.
                    bool tope = f == 0 || f == 1 || f == filas - 1 || f == filas;
                    AgregarTrazo(xs[0], yf, xs[xs.Count - 1], yf, tope ? Grosor.Fino : Grosor.Mini, ref ctx);
                }
                for (int c = 0; c < xs.Count; c++)
                    AgregarTrazo(xs[c], tabla.FirstRowY, xs[c], yFondo, (c == 0 || c == xs.Count - 1) ? Grosor.Fino : Grosor.Mini, ref ctx);

                // The header is row 0, circuits fill rows 1 to Count, and the total goes in row
                // filas - 1, which is Count + 1.
                AgregarFila(0, encabezados, ref ctx, ref tabla);
                for (int i = 0; i < t.Circuitos.Count; i++)
                {
                    var c = t.Circuitos[i];
                    AgregarFila(i + 1, new[] {
                        Formato.Etiqueta(c.Numero), Formato.Descripcion(c),
                        c.Salidas.HasValue ? c.Salidas.Value.ToString(CultureInfo.InvariantCulture) : "—",
                        c.Potencia.HasValue ? Formato.Miles(c.Potencia.Value) : "—",
                        Formato.Interruptor(c.Polos, c.Interruptor), Formato.Texto(c.Conductor)
                    }, ref ctx, ref tabla);
                }
                int totalFila = filas - 1;
                AgregarFila(totalFila, new[] {
                    "", "TOTAL", t.SalidasTotal.ToString(CultureInfo.InvariantCulture),
                    t.CargaIncompleta ? Formato.Miles(t.CargaTotal) + " +" : Formato.Miles(t.CargaTotal), "", ""
                }, ref ctx, ref tabla);

                // The footer goes below whichever is lower, the ground legend or the bottom of the
                // table.
                yNota = Math.Min(yNota, yFondo);
            }

            // Pie del plano, debajo de todo lo demás.
            double yPiePlano = yNota - 4.0 * letraV - alto / 2.0;
            AgregarTexto(0, yPiePlano, anchoPagina, o.Origen + " — herramienta auxiliar", false, ref ctx);
            AgregarTexto(0, yPiePlano - dRot, anchoPagina,
              "Desarrollado por: INGENIERO ELECTRICO CAACÚ RAMOS MONARDEZ   /   Contiene:", false, ref ctx);

            d.Ancho = anchoPagina;
            // Alto is the positive distance from y = 0 to the bottom of the last footer line.
            d.Alto = -(yPiePlano - dRot - alto / 2.0);
            return d;
        }

        private static void AgregarTexto(double x, double y, double ancho, string texto, bool titulo, ref DrawContext ctx)
        {
            // Titles are clipped using the drawing's title height; all other texts use the body
            // text height.
            ctx.Drawing.Textos.Add(new Texto(x, y, ancho, Ajustar(texto, ancho, titulo ? ctx.Drawing.AltoTitulo : ctx.TextHeight, titulo), titulo));
        }

        private static void AgregarTrazo(double x1, double y1, double x2, double y2, Grosor g, ref DrawContext ctx)
        {
            ctx.Drawing.Trazos.Add(new Trazo(x1, y1, x2, y2, g));
        }

        // Dos semicírculos que forman un punto: uno por arriba y otro por abajo.
        private static void AgregarCruce(double x, double y, double r, ref DrawContext ctx)
        {
            // Each arc passes through a top or bottom point, and together the two arcs make a full
            // circle of radius r.
            ctx.Drawing.Arcos.Add(new Arco(x - r, y, x + r, y, x, y + r));   // pasa por arriba
            ctx.Drawing.Arcos.Add(new Arco(x + r, y, x - r, y, x, y - r));   // pasa por abajo
        }

        /// <summary>Una fila del cuadro: cada texto adentro de su columna, sin salirse.</summary>
        private static void AgregarFila(int i, string[] vals, ref DrawContext ctx, ref TableLayout tabla)
        {
            // Cell text is centred vertically in its row.
            double yfi = tabla.FirstRowY - (i + 0.5) * tabla.fila;
            for (int c = 0; c < vals.Length; c++)
                AgregarTexto(tabla.ColumnPositions[c] + 1.0 * ctx.UnitScale, yfi, ctx.anchos[c] - 2.0 * ctx.UnitScale, vals[c], false, ref ctx);
        }

        /// <summary>
        /// Passed by ref so every helper adds to the same drawing and reads the same text height,
        /// unit and column widths.
        /// </summary>
        private struct DrawContext
        {
            public DibujoUnifilar Drawing;
            public double TextHeight;
            public double UnitScale;
            public double[] anchos;
        }

        /// <summary>
        /// Holds the table's row height, the y of its top line and its column edges, so AgregarFila
        /// can place each cell.
        /// </summary>
        private struct TableLayout
        {
            public double FirstRowY;
            public double fila;
            public List<double> ColumnPositions;
        }
    }
}
