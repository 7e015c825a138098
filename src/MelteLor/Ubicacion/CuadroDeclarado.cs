/*
 * Holds a finished area table as plain strings for output: floor rows, one total row and
 * label-value summary lines, all filled by CuadrosU01.Areas.
 */
using System;
using System.Collections.Generic;

namespace MelteLor.Ubicacion;

/// <summary>
/// Cuadro de áreas declarado: una fila por piso. La fila TOTAL mete lo existente y lo demolido del predio;
/// el último bloque resume terreno, primer piso, área libre y perímetro.
/// </summary>
public sealed class CuadroDeclarado
{
    /// <summary>Cabeceras del cuadro, en orden.</summary>
    public static readonly string[] Columnas =
    {
        "Piso", "A nueva propia permanente (m²)",
        "A nueva común permanente (m²)", "A nueva privativa libre (m²)", "A nueva cubierta (Ac)",
        "A nueva descubierta (Ace)", "A total edificada (Ae)"
    };

    /// <summary>
    /// Each row is an eight-cell array in the same cell order as Total.
    /// </summary>
    public List<string[]> Filas { get; } = new();

    /// <summary>
    /// This stays an empty array until Areas assigns the total row.
    /// </summary>
    public string[] Total { get; set; } = Array.Empty<string>();

    public List<(string Renglon, string Valor)> Resumen { get; } = new();
}
