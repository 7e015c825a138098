/*
 * Holds the fixed view, sheet and section names, the sheet keys, the section scale, the feet
 * conversion factors and the sheet layout sizes shared across the partial command class.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Structure;
using MelteLor.Comun;


namespace MelteLor.Documentacion
{
    [Transaction(TransactionMode.Manual)]
    public partial class PlantaCimentacionCommand : ComandoSeguro
    {
        private const string Titulo = "Planta de cimentación";
        private const string NombreVista = "PB Cimentación";
        private const string NombreLamina = "PLANTA DE CIMENTACIÓN";

        internal const string ClaveLamina = "PlantaCimentacion";
        private const string NombreCorte = "PB Cimentación corte ";
        private const string NombreLaminaCortes = "CORTES DE ZAPATAS";

        internal const string ClaveLaminaCortes = "PlantaCimentacionCortes";
        private const int EscalaCorte = 25;
        private const double TituloCorte = 14;
        /// <summary>
        /// Feet per metre, equal to 1 / 0.3048, because Revit stores lengths in feet; for example 2
        /// m becomes about 6.56 ft.
        /// </summary>
        private const double FeetPerMetre = 3.280839895013123;
        /// <summary>
        /// One thousandth of FeetPerMetre, so 10 mm becomes about 0.0328 ft.
        /// </summary>
        private const double FeetPerMillimetre = 0.0032808398950131233;
        /// <summary>
        /// Sheet width and height, gap and info column position, all given in one unit.
        /// </summary>
        private const double W = 841, SheetHeight = 594, Gap = 10, InfoColumnX = 620;
    }
}
