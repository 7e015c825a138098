using System;
using System.Collections.Generic;

namespace MelteLor.Ubicacion
{
    /// <summary>Pedido de mapa de fondo.</summary>
    public sealed class PedidoMapa
    {
        /// <summary>Nombre base del arte.</summary>
        public string Nombre { get; set; } = Resources.Messages.bu();

        /// <summary>Latitud del centro.</summary>
        public double Latitud { get; set; }

        /// <summary>Longitud del centro.</summary>
        public double Longitud { get; set; }

        /// <summary>Ancho en milímetros.</summary>
        public double AnchoMm { get; set; }

        /// <summary>Alto en milímetros.</summary>
        public double AltoMm { get; set; }

        /// <summary>Escala gráfica de la vista.</summary>
        public int Escala { get; set; }

        /// <summary>Zoom inicial.</summary>
        public int ZoomPreferido { get; set; }

        /// <summary>Zoom mínimo técnico.</summary>
        public int ZoomMinimo { get; set; }

        /// <summary>Zoom máximo técnico.</summary>
        public int ZoomMaximo { get; set; }

        /// <summary>Vértices del lindero.</summary>
        public IReadOnlyList<Point2D> Lindero { get; set; } = Array.Empty<Point2D>();
    }

    /// <summary>Resultado de montaje de mapa.</summary>
    public sealed class ResultadoMapa
    {
        /// <summary>Ruta PNG final.</summary>
        public string Ruta { get; set; }

        /// <summary>Zoom usado.</summary>
        public int Zoom { get; set; }

        /// <summary>Fragmentos usados.</summary>
        public int Tiles { get; set; }

        /// <summary>Fragmentos no obtenidos.</summary>
        public int Faltantes { get; set; }

        /// <summary>Error visible.</summary>
        public string Error { get; set; }
    }
}
