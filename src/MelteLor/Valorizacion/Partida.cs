/*
 * Holds one budget row. Padres holds indices into the same Partidas list, Nivel sets the
 * indentation, and Clave is filled by ClasificarPartidas and read by Exportador.
 */
using System.Collections.Generic;

namespace MelteLor.Valorizacion
{
    /// <summary>Fila del presupuesto, normalizada entre los distintos formatos de entrada.</summary>
    public sealed class Partida
    {
        public string Codigo { get; set; } = Resources.Messages.bu();
        public string Descripcion { get; set; } = Resources.Messages.bu();
        public string Und { get; set; } = Resources.Messages.bu();
        public double Metrado { get; set; }
        public double Precio { get; set; }
        public double Parcial { get; set; }
        public bool EsTitulo { get; set; }
        public List<int> Padres { get; set; } = [];
        public int Nivel { get; set; }
        public string Clave { get; set; } = Resources.Messages.bu();
    }
}
