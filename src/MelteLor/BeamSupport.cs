/*
 * Describes one support along a beam by its centre station and width, from which both faces
 * follow. Optional anchor positions override those faces as the start of bar anchorage. Stations
 * and widths are in the same units that Describe converts to centimetres.
 */
using System;
using Autodesk.Revit.DB;

namespace MelteLor
{
    /// <summary>
    /// Un apoyo vertical de la viga: sus caras determinan dónde empieza y acaba cada barra.
    /// </summary>
    public sealed class BeamSupport
    {
        public required int Index { get; set; }
        public required BeamSupportKind Kind { get; set; }
        public required double Station { get; set; }
        public required double Width { get; set; }

        /// <summary>Pilar o muro real que respalda el apoyo, cuando la geometría lo localiza con holgura bajo su cara.</summary>
        public ElementId ElementId { get; set; } = ElementId.InvalidElementId;

        /// <summary>Nombre para informar («Pilar «C3»», «Muro de contención»): descriptivo, no una clave de resolución.</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Faces sit half a width either side of the station: Station 2.0 with Width 0.4 gives
        /// faces at 1.8 and 2.2.
        /// </summary>
        public double FaceBefore { get { return Station - Width / 2; } }
        public double FaceAfter { get { return Station + Width / 2; } }

        /// <summary>
        /// A null value leaves anchorage starting at the support face; a set value replaces that
        /// face.
        /// </summary>
        public double? AnchorBefore { get; set; }

        public double? AnchorAfter { get; set; }

        /// <summary>Cara de arranque del anclaje: la fijada o, sin ella, la cara del apoyo.</summary>
        public double AnchorFaceBefore { get { return AnchorBefore ?? FaceBefore; } }

        public double AnchorFaceAfter { get { return AnchorAfter ?? FaceAfter; } }

        /// <summary>
        /// Only free ends count as ends; walls and other kinds do not.
        /// </summary>
        public bool IsEnd { get { return Kind == BeamSupportKind.FreeEnd; } }

        public string Describe()
        {
            string kind = Kind == BeamSupportKind.Wall ? "Muro"
                : Kind == BeamSupportKind.FreeEnd ? "Extremo libre"
                : "Pilar";
            // Index is zero-based, so it is shown plus one.
            return string.Format("{0} #{1} (x = {2:F1} cm, ancho = {3:F1} cm)", kind, Index + 1, Units.FeetToCm(Station), Units.FeetToCm(Width));
        }
    }
}
