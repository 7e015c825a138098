/*
 * Holds a local copy of the server rates in credits, so a charge can be estimated before it is
 * spent (the AI mode switch, ModoIa, is in ConfigIa.cs).
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace MelteLor.Ia.Nube
{
    /// <summary>
    /// Tarifas del servidor, en créditos. Un crédito vale 0,01 USD.
    /// Esto es el eco local para estimar antes de gastar.
    /// </summary>
    public static class Costos
    {
        /// <summary>
        /// Runs with marked material cost more than geometry-only estimates: 25 against 10 credits
        /// for a placa, 20 against 8 for a beam.
        /// </summary>
        public const int CortePlaca = 25;           // material marcado
        public const int CortePlacaEstimado = 10;   // geometría sola
        public const int CorteViga = 20;            // material marcado
        public const int CorteVigaEstimado = 8;     // geometría sola
        public const int MinimoPorUso = 2;
        public const int Render = 2;
        public const int RenderAlta = 4;
        public const int Croquis = 3;
        public const int Detalle = 2;
        public const int FamiliaSimple = 15;
        public const int FamiliaMedia = 25;
        public const int FamiliaCompleja = 40;
        public const int FamiliaMinimo = 5;
        /// <summary>
        /// Multiplying a rate by this gives dollars; FamiliaCompleja at 40 credits comes to 0.40
        /// USD.
        /// </summary>
        public const double UsdPorCredito = 0.01;
        public const int PlanoPdf = 3;             // una hoja, sin contornos
        public const int PlanoPdfGrande = 4;       // pliego A0/A1
        public const int PlanoPdfContornos = 40;
    }
}
