/*
 * Holds plain records for quantity measurement: each Medicion ties one element to a class, a unit,
 * a value and a sequence number. ResultadoMedicion gathers these records together with warning
 * texts.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using MelteLor.Comun;
using static Resources;

namespace MelteLor.Valorizacion
{
    /// <summary>
    /// Una medicion = un elemento + una pareja elegida (clase, medida) + el valor que la
    /// pareja produce para ese elemento. La planilla es la agrupacion logica de mediciones
    /// que comparten la misma clave (clase+medida).
    /// </summary>
    public sealed class Medicion
    {
        /// <summary>El elemento exacto que produjo el valor (para resaltar/ubicar).</summary>
        public Element Element { get; set; } = null!;

        /// <summary>Titulo de la planilla a la que pertenece (p.ej. "Muros - Par. exteriores").</summary>
        public string Clase { get; set; } = Messages.bu();

        /// <summary>Medida de la planilla (p.ej. "m3", "Cant.").</summary>
        public string Medida { get; set; } = Messages.bu();

        /// <summary>Valor numerico de la medicion en la unidad <see cref="Medida"/>.</summary>
        public double Valor { get; set; }

        /// <summary>Numero correlativo del elemento dentro de su planilla.</summary>
        public int Number { get; set; }

        public string Nivel { get; set; } = Messages.bu();
        public double Cota { get; set; }
        public string Axis { get; set; } = Messages.bu();

        /// <summary>Clave de agrupacion (clase+medida).</summary>
        public string Clave => Clase + Messages.nK() + Medida;
    }

    /// <summary>Conjunto de mediciones y avisos de una valorizacion.</summary>
    public sealed class ResultadoMedicion
    {
        /// <summary>
        /// The collections are get-only but mutable, so callers fill them in place rather than
        /// replacing them.
        /// </summary>
        public List<Medicion> Mediciones { get; } = new();

        /// <summary>
        /// Gives the highest sequence number in use, or 0 when there are no measurements. For
        /// example, numbers 1, 4 and 2 give 4, not the count of 3.
        /// </summary>
        public int MaxN => Mediciones.Count == 0 ? 0 : Mediciones.Max(c => c.Number);

        /// <summary>
        /// Warnings are kept separately from the measurements, so a result can carry messages even
        /// when the Mediciones list is empty.
        /// </summary>
        public List<string> Avisos { get; } = new();
    }
}
