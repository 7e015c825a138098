/*
 * An immutable value that places one bar at local section coordinates (U, V) with its bar type and
 * role.
 */
using Autodesk.Revit.DB.Structure;

namespace MelteLor
{
    /// <summary>Dónde va una barra dentro de la sección y para qué sirve.</summary>
    public readonly struct BarPlacement
    {
        /// <summary>
        /// The constructor stores the values as given and does not validate them. A null BarType or
        /// any coordinate is accepted.
        /// </summary>
        public BarPlacement(double u, double v, RebarBarType barType, BarRole role)
        { U = u; V = v; BarType = barType; Role = role; }

        /// <summary>Coordenada a lo largo del ancho de la sección (local, pies).</summary>
        public double U { get; }
        /// <summary>Coordenada a lo largo del fondo de la sección (local, pies).</summary>
        public double V { get; }
        /// <summary>Tipo de barra de esta posición.</summary>
        public RebarBarType BarType { get; }
        public BarRole Role { get; }
    }
}
