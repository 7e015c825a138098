using System;
using System.Collections.Generic;

namespace Geometry
{
    /// <summary>
    /// Plain 2D plan data of one detected space.
    /// </summary>
    internal sealed class RoomPlanData
    {
        /// <summary>Detected name.</summary>
        public string Nombre { get; set; } = String.Empty;

        /// <summary>Polygon vertices.</summary>
        public List<(double X, double Y)> Contorno { get; set; } = new List<(double X, double Y)>();

        /// <summary>Centre of the polygon.</summary>
        public (double X, double Y) Centro { get; set; }

        /// <summary>
        /// Opening segments.
        /// Each tuple is (start, end).
        /// </summary>
        public List<((double X, double Y) Inicio, (double X, double Y) Fin)> Vanos { get; set; }
            = new List<((double X, double Y), (double X, double Y))>();
    }
}
