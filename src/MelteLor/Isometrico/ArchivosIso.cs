/*
 * Defines the pieces an isometric pipe diagram is drawn from (straight lines, circles, filled
 * circles, placed text and symbols) and ResultadoIso, which gathers them with counters, notes and
 * sizes. Lines, texts and symbols carry a Tramo index that ties them back to a segment number.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace MelteLor.Isometrico
{
    /// <summary>Un tramo recto del isométrico.</summary>
    public sealed record LineaIso(Punto2 Start, Punto2 End, TipoLinea Tipo, int Tramo,
        ClaseSistema Clase = ClaseSistema.Otro);

    public sealed record CirculoIso(Punto2 Centro, double Radio);

    public sealed record RellenoIso(Punto2 Centro, double Radio);

    public sealed class TextoIso
    {
        public string Texto { get; set; } = "";
        public TipoTexto Tipo { get; set; }
        public Caja Caja { get; set; }
        public bool Choca { get; set; }
        /// <summary>
        /// Stays -1 until a caller assigns a segment index.
        /// </summary>
        public int Tramo { get; set; } = -1;
        public bool Izquierda { get; set; }
        /// <summary>
        /// Read from Caja each time rather than stored, so it always follows the current box.
        /// </summary>
        public Punto2 Centro => Caja.Centro;
    }

    public sealed class SimboloIso
    {
        public TipoSimbolo Tipo { get; set; }
        public Punto2 Centro { get; set; }
        public Punto2 Dir { get; set; }
        public double Hueco { get; set; }
        public bool Convencion { get; set; }
        public ClaseSistema Clase { get; set; }
        /// <summary>
        /// Like TextoIso.Tramo, -1 until assigned; Id below uses the same default.
        /// </summary>
        public int Tramo { get; set; } = -1;
        public long Id { get; set; } = -1;
        public Punto3 Punto3D { get; set; }
    }

    public sealed class ResultadoIso
    {
        /// <summary>
        /// Every list is get-only and created with the object, so none is ever null and callers add
        /// to it in place instead of replacing it.
        /// </summary>
        public List<LineaIso> Lineas { get; } = new List<LineaIso>();
        public List<CirculoIso> Circulos { get; } = new List<CirculoIso>();
        public List<RellenoIso> Rellenos { get; } = new List<RellenoIso>();
        public List<TextoIso> Textos { get; } = new List<TextoIso>();
        public List<SimboloIso> Simbolos { get; } = new List<SimboloIso>();
        public List<String> Avisos { get; } = new List<String>();
        public List<string> Diametros { get; } = new List<String>();

        public List<string> Leyenda { get; } = new List<String>();
        /// <summary>
        /// Public fields that start at zero; nothing in this class updates them.
        /// </summary>
        public Int32 Tubos, Aparatos, UnionesPorCercania, Flechas, EtiquetasConChoque;
        public Int32 AparatosDibujados;
        public Int32 Montantes;
        public Int32 MarcasNivel;
        public Int32 LlavesConvencion;
        public Int32 AccesoriosSueltos;
        public Double Ancho, Alto;
        public double AnchoPapelMm, AltoPapelMm;
    }
}
