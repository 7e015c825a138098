/*
 * Holds one node of a wall-type element's outline: its position, inward direction, outgoing leg
 * directions and local width, all in local coordinates. Describe turns the node into a short text
 * using Resources.Messages.
 */
using Autodesk.Revit.DB;

namespace MelteLor
{
    /// <summary>
    /// Un nodo geometrico del contorno de una placa.
    /// </summary>
    public sealed class PlacaNode
    {
        /// <summary>
        /// Índice del nodo dentro del contorno.
        /// </summary>
        public required int Index { get; set; }

        /// <summary>
        /// Clasificación geométrica del nodo.
        /// </summary>
        public required PlacaNodeKind Kind { get; set; }

        /// <summary>
        /// Punto en coordenadas locales.
        /// </summary>
        public required XYZ Position { get; set; }

        /// <summary>
        /// Dirección local hacia el interior de la placa.
        /// </summary>
        public required XYZ Inward { get; set; }

        /// <summary>
        /// Direcciones locales de los tramos que salen del nodo.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<XYZ> LegDirections { get; set; } = System.Array.Empty<XYZ>();

        /// <summary>
        /// Ancho de la placa en este nodo.
        /// </summary>
        public double Width { get; set; }

        /// <summary>
        /// Descripción breve del nodo.
        /// </summary>
        public string Describe()
        {
            // The label chosen depends on whether Kind is FreeEnd. The index is shown one-based,
            // and X and Y are converted from feet to centimetres.
            return string.Format(Resources.Messages.WB(),
                Kind == PlacaNodeKind.FreeEnd ? Resources.Messages.GU() : Resources.Messages.Wb(),
                Index + 1,
                Units.FeetToCm(Position.X),
                Units.FeetToCm(Position.Y));
        }
    }
}
