/*
 * Builds two coordinate tables, one for the boundary vertices and one for the reference point, as
 * Tabla values that DiagramaLamina can then measure and draw; numbers and angles are turned into
 * strings here through Formato and Lindero.
 */
using System.Collections.Generic;
using System.Linq;
using MelteLor.Topografia;

namespace MelteLor.Ubicacion
{
    /// <summary>
    /// Constructores de los cuadros de coordenadas del plano de lámina: vértices del lindero y
    /// punto de referencia, como tablas sobre el modelo de <see cref="Tabla"/>.
    /// </summary>
    public static class CuadrosLamina
    {
        /// <summary>Cuadro de coordenadas de los vértices del lindero: una fila por vértice
        /// (lado, distancia, ángulo interno, este y norte) y una fila final resaltada con el
        /// perímetro y el área. La nota, si la hay, va al pie.</summary>
        public static Tabla CoordenadasVertices(IReadOnlyList<FilaVertice> filas, string zona,
            double area, string nota)
        {
            var t = new Tabla
            {
                Titulo = "Coordenadas de los vértices del lindero — zona " + zona,
                Encabezados = new[] { "Vértice", "Lado", "Distancia [m]",
                    "Ángulo interno", "Este [m]", "Norte [m]" },
            };
            foreach (var c in filas)
                t.Filas.Add(new[]
                {
                    c.Vertice, c.Lado, Formato.Decimal(c.Distancia),
                    Lindero.GradosMinutosSegundos(c.AnguloInterno),
                    Formato.Coordenada(c.Este), Formato.Coordenada(c.Norte),
                });
            // Cierre del polígono: renglón resaltado con el perímetro y el área.
            t.Resaltadas.Add(t.Filas.Count);
            // The closing row fills all six columns: labels go in the side and angle columns, and
            // values in the distance and east columns; the perimeter is the sum of every side
            // distance.
            t.Filas.Add(new[]
            {
                "", "Perímetro", Formato.Decimal(filas.Sum(c => c.Distancia)),
                "Área", Formato.AreaNumero(area) + " m²", "",
            });
            // Notes that are null, empty or whitespace are left out, so the table gets no notes
            // block.
            if (!string.IsNullOrWhiteSpace(nota)) t.Notas.Add(nota);
            return t;
        }

        /// <summary>Cuadro de coordenadas del punto de referencia del despliegue.
        /// <paramref name="latitud"/> y <paramref name="longitud"/> en grados decimales.</summary>
        public static Tabla CoordenadasPunto(PuntoUtm p, double latitud, double longitud,
            string nota)
        {
            var t = new Tabla
            {
                Titulo = "Coordenadas de referencia (N 18, zona " + p.ZonaTexto,
                Encabezados = new[] { "Punto", "Este [m]", "Norte [m]", "Latitud", "Longitud" },
            };
            // The single row has exactly as many cells as there are headers, five.
            t.Filas.Add(new[] { "Punto de control (origen del despliegue)", Formato.Coordenada(p.Este),
                Formato.Coordenada(p.Norte), Formato.Grados(latitud), Formato.Grados(longitud) });
            if (!string.IsNullOrWhiteSpace(nota)) t.Notas.Add(nota);
            return t;
        }
    }
}
