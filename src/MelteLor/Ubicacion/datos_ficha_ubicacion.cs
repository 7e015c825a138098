/*
 * Plain holders for plot details and title-block fields. Each property starts from a Messages
 * text: an empty value or a default plan, scale or sheet label.
 */
using System.Collections.Generic;
using MelteLor.Comun;
using Messages = Resources.Messages;

namespace MelteLor.Ubicacion
{
    public sealed class DatosPredio
    {
        public string Zonificacion { get; set; } = Messages.Vacio();
        public string Sector { get; set; } = Messages.Vacio();
        public string Departamento { get; set; } = Messages.Vacio();
        public string Provincia { get; set; } = Messages.Vacio();
        public string Distrito { get; set; } = Messages.Vacio();
        public string Urbanizacion { get; set; } = Messages.Vacio();
        public string Manzana { get; set; } = Messages.Vacio();
        public string Lote { get; set; } = Messages.Vacio();
        public string SubLote { get; set; } = Messages.Vacio();
        public string Propietario { get; set; } = Messages.Vacio();

        /// <summary>
        /// Makes a new list on each call, pairing the ten labels with their current values in a
        /// fixed order. Later edits to the properties don't change a list already returned.
        /// </summary>
        public List<(string Etiqueta, string Valor)> Filas() => new List<(string, string)>
        {
            (Messages.EtiquetaZonificacion(), Zonificacion), (Messages.EtiquetaSector(), Sector),
            (Messages.EtiquetaDepartamento(), Departamento), (Messages.EtiquetaProvincia(), Provincia),
            (Messages.EtiquetaDistrito(), Distrito), (Messages.EtiquetaUrbanizacion(), Urbanizacion),
            (Messages.EtiquetaManzana(), Manzana), (Messages.EtiquetaLote(), Lote),
            (Messages.EtiquetaSubLote(), SubLote), (Messages.EtiquetaPropietario(), Propietario),
        };
    }

    /// <summary>
    /// Title-block fields, where the plan, scale and sheet start from their default texts and the
    /// rest start empty.
    /// </summary>
    public sealed class DatosCajetin
    {
        public string Proyecto { get; set; } = Messages.Vacio();
        public string Plano { get; set; } = Messages.PlanoPorDefecto();
        public string Escala { get; set; } = Messages.EscalaPorDefecto();
        public string Fecha { get; set; } = Messages.Vacio();
        public string Lamina { get; set; } = Messages.LaminaPorDefecto();
        public string Propietario { get; set; } = Messages.Vacio();
        public string Proyectista { get; set; } = Messages.Vacio();
    }
}
