/*
 * Los datos que AparejoSolver recibe y devuelve: un punto en el plano de la cara del muro (Along a
 * lo largo, Up hacia arriba), la región a cubrir con sus huecos, las medidas del ladrillo y de las
 * juntas, y el resultado con las piezas cortadas.
 */
using System.Collections.Generic;

namespace MelteLor.Albanileria
{
    /// <summary>Punto de la cara del muro: Along a lo largo de la cara, Up en altura.</summary>
    public readonly record struct Point2D(double Along, double Up);

    /// <summary>Cara de muro a cubrir: su contorno y sus huecos (puertas, ventanas).</summary>
    public sealed class RegionMuro
    {
        public List<Point2D> Contorno { get; } = new List<Point2D>();
        public List<List<Point2D>> Huecos { get; } = new List<List<Point2D>>();
    }

    /// <summary>Medidas del ladrillo y de las juntas, traba, piezas mínimas y origen del reparto.</summary>
    public sealed class OpcionesAparejo
    {
        public double LargoCara { get; set; }
        public double Alto { get; set; }
        public double JuntaHorizontal { get; set; }
        public double JuntaVertical { get; set; }
        /// <summary>Fracción del paso con que se desplazan las hiladas impares.</summary>
        public double Traba { get; set; }
        public double LargoMinimo { get; set; }
        public double AltoMinimo { get; set; }
        /// <summary>Punto por el que pasa la rejilla de juntas; sin él, el borde de la región.</summary>
        public double? OrigenS { get; set; }
        public double? OrigenZ { get; set; }
    }

    /// <summary>Una pieza asentada: su polígono y su caja en la cara, y la celda de la que sale.</summary>
    public sealed class PiezaLadrillo
    {
        public List<Point2D> Poligono { get; set; } = new List<Point2D>();
        public bool Entero { get; set; }
        public bool Rectangular { get; set; }
        public double StartS { get; set; }
        public double StartZ { get; set; }
        public double Largo { get; set; }
        public double Alto { get; set; }
        public double Area { get; set; }
        public int Hilada { get; set; }
        public double CeldaS0 { get; set; }
        public double CeldaZ0 { get; set; }
    }

    /// <summary>Lo que deja el reparto de todas las regiones.</summary>
    public sealed class ResultadoAparejo
    {
        public List<PiezaLadrillo> Piezas { get; } = new List<PiezaLadrillo>();
        /// <summary>Recortes más chicos que la pieza mínima, que no se colocan.</summary>
        public int Omitidas { get; set; }
        public double AreaNeta { get; set; }
        public int Hiladas { get; set; }
    }
}
