/*
 * Holds one panel's feeder and breaker data and its circuit list, all set once through init
 * accessors. Load figures are recomputed from the circuits on every read. Total power and total
 * outlets treat missing values as zero. The incomplete flag marks any non-spare circuit without
 * power, so the formatted load text can carry a marker.
 */
#nullable enable
using System.Collections.Generic;
using System.Linq;

namespace MelteLor.Unifilar
{
    /// <summary>
    /// Datos de un tablero de distribución necesarios para dibujar su diagrama unifilar.
    /// </summary>
    public sealed class DatosTablero
    {
        /// <summary>
        /// Nombre del tablero.
        /// </summary>
        public string Nombre
        {
            get { return _Nombre; }
            init { _Nombre = value; }
        }


        /// <summary>
        /// This default name is kept when an initializer leaves out Nombre. The init accessor may
        /// overwrite this readonly field only while the object is being initialized.
        /// </summary>
        private readonly string _Nombre = Literales.NombrePorDefecto;

        /// <summary>
        /// Tensión nominal del tablero.
        /// </summary>
        public double? Tension { get; init; }

        /// <summary>
        /// Sistema eléctrico del tablero.
        /// </summary>
        public string? Sistema { get; init; }

        /// <summary>
        /// Interruptor general del tablero.
        /// </summary>
        public double? InterruptorGeneral { get; init; }

        /// <summary>
        /// De dónde parte el alimentador del tablero.
        /// </summary>
        public string? AlimentadoDesde { get; init; }

        /// <summary>
        /// Circuito del que parte el alimentador.
        /// </summary>
        public string? CircuitoAlimentador { get; init; }

        /// <summary>
        /// Número de polos del interruptor del alimentador.
        /// </summary>
        public int? PolosAlimentador { get; init; }

        /// <summary>
        /// Interruptor del alimentador.
        /// </summary>
        public double? InterruptorAlimentador { get; init; }

        /// <summary>
        /// Conductor del alimentador.
        /// </summary>
        public string? ConductorAlimentador { get; init; }

        /// <summary>
        /// Circuitos del tablero.
        /// </summary>
        public List<DatosCircuito> Circuitos
        {
            get { return _Circuitos; }
            init { _Circuitos = value; }
        }

        /// <summary>
        /// The list starts empty, so the totals read 0 and CargaIncompleta is false until circuits
        /// are added. The list stays mutable after creation, and later changes show up in the
        /// totals because they are recomputed on each read.
        /// </summary>
        private readonly List<DatosCircuito> _Circuitos = new List<DatosCircuito>();

        /// <summary>
        /// Suma de potencia de todos los circuitos; los que no la tienen informada
        /// cuentan como cero.
        /// </summary>
        public double CargaTotal => Circuitos.Sum(c => c.Potencia ?? 0);

        /// <summary>
        /// Cierto si hay algún circuito que no es de reserva con potencia sin informar.
        /// </summary>
        public bool CargaIncompleta =>
            Circuitos.Any(c => !c.Reserva && c.Potencia == null);

        private string FormatoCarga(string c)
        {
            // Example: two non-spare circuits with power 1200 and null give a total of 1200 and
            // count as incomplete, so the marker follows c. A spare circuit with null power does
            // not add the marker.
            return !CargaIncompleta
                ? Formato.Miles(CargaTotal) + Literales.SeparadorUnidad + c
                    : Formato.Miles(CargaTotal) + Literales.SeparadorUnidad + c + Literales.MarcaIncompleta;
        }

        /// <summary>
        /// This is the internal entry point to the formatting above. The text c is placed after the
        /// unit separator.
        /// </summary>
        internal string ObtenerTextoCarga(string c) => FormatoCarga(c);

        /// <summary>
        /// Número total de salidas del tablero.
        /// </summary>
        public int SalidasTotal => Circuitos.Sum(c => c.Salidas ?? 0);
    }
}
