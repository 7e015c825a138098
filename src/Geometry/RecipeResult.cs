/*
 * Mutable result of the classification step: its text properties start from resource text rather
 * than null, its counts start at zero and its unit list starts empty.
 */
#nullable enable
using System.Collections.Generic;
using MelteLor.Ia.Nube;
using Messages = Resources.Messages;

namespace Geometry
{
    internal sealed class RecipeResult
    {
        public string Producto { get; set; } = Messages.bu();
        public string Categoria { get; set; } = Messages.bu();
        public string Nivel { get; set; } = Messages.aLG();
        public int Costo { get; set; }
        public string Motivo { get; set; } = Messages.bu();
        public List<string> Unidades { get; set; } = new List<string>();
        public int CostoUnidad { get; set; }
        /// <summary>
        /// Stays null until assigned, unlike Unidades, so callers must check it before use.
        /// </summary>
        public List<Adjunto>? AdjuntosUtiles { get; set; }
        public string Paginas { get; set; } = Messages.bu();
        public int PiezasEstimadas { get; set; }
        public int EstimadoUnidad { get; set; }
        public int TiposTabla { get; set; }
    }
}
