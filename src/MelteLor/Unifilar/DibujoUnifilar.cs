/*
 * Collects the placed lines, arcs and texts of one diagram, together with the positions of the
 * bus, the branches and the load-table grid. The lists are created once, and callers only fill
 * them, while the sizes and positions can be reassigned. Text box sizes derive from AltoTexto: a
 * title is 1.6 times the text height, and every box is 1.5 times its own text height, centred
 * vertically on the text's Y.
 */
#nullable enable
using System.Collections.Generic;

namespace MelteLor.Unifilar
{
    /// <summary>
    /// Geometría de un diagrama unifilar, ya colocada, junto con las medidas que un
    /// cliente puede necesitar.
    /// </summary>
    public sealed class DibujoUnifilar
    {
        /// <summary>
        /// Trazos del diagrama.
        /// </summary>
        public List<Trazo> Trazos { get; } = new List<Trazo>();

        /// <summary>
        /// Arcos del diagrama.
        /// </summary>
        public List<Arco> Arcos { get; } = new List<Arco>();

        /// <summary>
        /// Textos del diagrama.
        /// </summary>
        public List<Texto> Textos { get; } = new List<Texto>();

        /// <summary>
        /// Altura total del diagrama.
        /// </summary>
        public double Alto { get; set; }

        /// <summary>
        /// Ancho del diagrama.
        /// </summary>
        public double Ancho { get; set; }

        /// <summary>
        /// Altura de texto con que se ha generado.
        /// </summary>
        public double AltoTexto { get; init; }

        /// <summary>
        /// Altura del título de cada tablero: 1.6 veces la de texto.
        /// </summary>
        public double AltoTitulo => AltoTexto * 1.6;

        /// <summary>
        /// Altura de la caja que lleva un letrero.
        /// </summary>
        public double AltoCaja(bool titulo) => (titulo ? AltoTitulo : AltoTexto) * 1.5;

        /// <summary>
        /// Caja que ocuparía el texto con el ancho y la altura que le da el dibujo.
        /// </summary>
        public Caja CajaDe(Texto t)
        {
            // Example: AltoTexto 2.5 gives a title height of 4 and a title box 6 tall, so a title
            // at Y 100 spans 97 to 103. A plain text box is 3.75 tall.
            var h = AltoCaja(t.Titulo);
            // X is the left edge, and the box extends Ancho to the right, while Y is the vertical
            // centre. Because the corners come out ordered, the box works with Caja.Cruza and
            // Caja.Contiene.
            return new Caja(t.X, t.Y - (h / 2.0), t.X + t.Ancho, t.Y + (h / 2.0));
        }

        /// <summary>
        /// Y de la barra arriba.
        /// </summary>
        public double YBarraArriba { get; set; }

        /// <summary>
        /// Y de la barra abajo.
        /// </summary>
        public double YBarraAbajo { get; set; }

        /// <summary>
        /// X de la barra.
        /// </summary>
        public double XBarra { get; set; }

        /// <summary>
        /// Distancia entre ramales consecutivos.
        /// </summary>
        public double PasoRamal { get; set; }

        /// <summary>
        /// Y de los ramales, por circuito.
        /// </summary>
        public List<double> YRamales { get; } = new List<double>();

        /// <summary>
        /// X de cada línea vertical del cuadro de cargas, de izquierda a derecha.
        /// </summary>
        public List<double> XColumnasCuadro { get; } = new List<double>();

        /// <summary>
        /// Y de cada fila horizontal del cuadro de cargas.
        /// </summary>
        public List<double> YFilasCuadro { get; } = new List<double>();
    }
}
