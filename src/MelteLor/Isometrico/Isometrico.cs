/*
 * Classification lists for plumbing isometric drawings: system class, fixture type, line and text
 * roles, valve symbols, and the unit used for diameters.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace MelteLor.Isometrico
{
    public enum ClaseSistema
    {
        Agua, AguaCaliente, Desague, Ventilacion, Pluvial, Otro
    }

    public enum TipoAparato
    {
        Desconocido,
        Inodoro, Lavatorio, Ducha, Lavadero, Urinario, Sumidero, Terma, Tanque, Cisterna, Tina, Bidet,
        Grifo, Valvula, Contador,
    }

    public enum TipoLinea { Tubo, Union, Flecha, Guia, Glifo, Simbolo, Nivel, Marco }

    public enum TipoTexto
    {
        Diametro, Aparato,
        Titulo, Montante,
        Nivel, Leyenda,
    }

    public enum TipoSimbolo
    {
        /// <summary>
        /// Ninguno and Desconocido are separate members, so "no symbol" and "unrecognised symbol"
        /// stay distinct; Ninguno is the default.
        /// </summary>
        Ninguno,
        Compuerta, Check, Esferica, Registro, Trampa,
        Medidor, UnionUniversal, Reduccion, Flotador, Tee, Tapon, Desconocido,
    }

    public enum UnidadDiametro { Pulgadas, Milimetros, Centimetros }
}
