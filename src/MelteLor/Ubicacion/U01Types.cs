/*
 * Holds the input for one drawing sheet and the computed boxes of its layout. In EntradaU01, lists
 * default to empty arrays and nested objects default to new instances, so only Osm and
 * Coordenadas start as null. Distribucion is a set of public fields, one Caja per area, in paper
 * points.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace MelteLor.Ubicacion
{
    /// <summary>Región hachurada: lazos cerrados del contorno y número de patrón.</summary>
    public sealed record RegionPlano(IReadOnlyList<IReadOnlyList<Point2D>> Lazos, int Patron);

    /// <summary>
    /// Entrada del ensamblado.
    /// </summary>
    public sealed class EntradaU01
    {
        public double Ancho { get; set; }
        public double Alto { get; set; }

        /// <summary>Papel restante: (x0, y0, ancho, alto). Null = hoja completa.</summary>
        public (double Izq, double Arr, double Der, double Aba)? Papel { get; set; }

        /// <summary>Portada (sin cajetín y con Esquema grande) o lámina numerada con cajetín.</summary>
        public bool CajetinPropio { get; set; } = true;

        /// <summary>
        /// Only 500 and 5000 are set as defaults. No range is checked here, so zero or negative
        /// values are accepted.
        /// </summary>
        public int EscalaUbicacion { get; set; } = 500;

        public int EscalaLocalizacion { get; set; } = 5000;

        /// <summary>Polígono del lote / terreno, en el plano; vacío = sin dibujo.</summary>
        public IReadOnlyList<Point2D> Lote { get; set; } = Array.Empty<Point2D>();

        /// <summary>Regiones hachuradas por la herramienta de patrones extensible.</summary>
        public IReadOnlyList<RegionPlano> Regiones { get; set; } = Array.Empty<RegionPlano>();

        /// <summary>(N.º, leyenda) de cada región; sin leyenda no hay fila en el Esquema.</summary>
        public IReadOnlyList<(int, string)> Leyenda { get; set; } = Array.Empty<(int, string)>();

        /// <summary>
        /// Flecha Norte en el papel; sin ella, el norte es la vista real (arriba).
        /// </summary>
        public Point2D Norte { get; set; } = new Point2D(0, 1);

        /// <summary>Calles u otros elementos del mapa, en metros del mundo.</summary>
        public IReadOnlyList<ElementoPlano>? Osm { get; set; }

        /// <summary>
        /// With no initializer, Esquema starts at the enum's zero value.
        /// </summary>
        public ModoEsquema Esquema { get; set; }

        public DatosPredio Datos { get; set; } = new();

        /// <summary>
        /// Defaults to an empty array, so it stays non-null unless a caller assigns null.
        /// </summary>
        public IReadOnlyList<FilaNormativa> Normativo { get; set; } = Array.Empty<FilaNormativa>();

        public CuadroDeclarado Areas { get; set; } = new();

        public DatosCajetin Cajetin { get; set; } = new();

        /// <summary>
        /// Null by default, unlike the other tables, so readers must test it before use.
        /// </summary>
        public Tabla? Coordenadas { get; set; }
    }

    /// <summary>
    /// Cuadros del plano y del esquema, en pt del papel.
    /// </summary>
    public sealed class Distribucion
    {
        public Caja Marco;
        /// <summary>
        /// These are fields rather than properties, so each box can be assigned directly.
        /// </summary>
        public Caja Plano;
        public Caja Esquema;
        public Caja TituloEsquema;

        // Dentro del esquema (en pt de la página):
        public Caja Datos;
        public Caja Normativo;
        public Caja Areas;

        // Solo en portada y en lámina numerada:
        public Caja Cajetin;
    }
}
