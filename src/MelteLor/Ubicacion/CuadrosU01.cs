/*
 * Turns a Normativa and the model's area results into the rows of two report tables. Normativo
 * pairs each of ten parameters' declared text with a project value. That value comes from
 * Normativa for text parameters and from ResultadoAreas for coefficient, open area and floors.
 * Areas fills a new CuadroDeclarado with one eight-cell row per floor, a total row and four
 * summary lines. Any missing value in either table appears as Vacio.
 */
using System.Collections.Generic;
using System.Linq;

namespace MelteLor.Ubicacion;

/// <summary>
/// Arma las filas del cuadro U-01 normativo contra proyecto y el cuadro de áreas.
/// </summary>
public static class CuadrosU01
{
    /// <summary>Renglón del cuadro de áreas sin valor, con raya media.</summary>
    public const string Vacio = "—";

    /// <summary>
    /// Null, empty and whitespace-only text all become Vacio, and anything else is trimmed, so no
    /// cell is left blank for an undeclared parameter.
    /// </summary>
    private static string ValorOVacio(string v) => string.IsNullOrWhiteSpace(v) ? Vacio : v.Trim();

    /// <summary>
    /// Filas del Cuadro U-01: para cada parámetro, lo declarado en la Carta (NORMATIVO)
    /// y lo del proyecto (PROYECTO); coeficiente, área libre y pisos se calculan del modelo.
    /// </summary>
    public static List<FilaNormativa> Normativo(Normativa n, ResultadoAreas r)
    {
        // A plot area at or below 1e-6 counts as no plot, and the coefficient and open-area cells
        // then show Vacio.
        var hayTerreno = r.AreaTerreno > 1e-6;

        // With 4 floors, a roof area and an estimated height, the cell reads the floor text, then
        // " + Azotea (celda U-01)", then the metres in parentheses followed by " (estimada)".
        var pisos = r.NumeroPisos > 0 ? Formato.Pisos(r.NumeroPisos) : Vacio;
        if (r.AreaAzotea > 1e-6 && r.NumeroPisos > 0) pisos += " + Azotea (celda U-01)";
        // The height is appended even when there are no floors, giving the dash followed by the
        // metres.
        if (r.Altura.HasValue)
            pisos += $" ({Formato.Metros(r.Altura.Value)}{(r.AlturaEstimada ? " (estimada)" : "")})";

        // The row order here is the order of the printed table.
        return new List<FilaNormativa>
        {
            new("ZONIFICACIÓN",                ValorOVacio(n.Zonificacion),     ValorOVacio(n.ZonificacionProyecto)),
            new("ESTRUCTURACIÓN",              ValorOVacio(n.Estructuracion),   ValorOVacio(n.EstructuracionProyecto)),
            new("USOS PERMITIDOS",             ValorOVacio(n.Usos),             ValorOVacio(n.UsosProyecto)),
            new("DENSIDAD",                    ValorOVacio(n.Densidad),         ValorOVacio(n.DensidadProyecto)),
            new("COEFICIENTE DE OCUPACIÓN",    ValorOVacio(n.Coeficiente),      hayTerreno ? Formato.Decimal(r.Coeficiente) : Vacio),
            new("ÁREA LIBRE",                  ValorOVacio(n.AreaLibre),        hayTerreno ? Formato.Porcentaje(r.PorcentajeLibre) : Vacio),
            new("NÚMERO DE PISOS / ALTURA",    ValorOVacio(n.Altura),           pisos),
            new("RETIROS",                     ValorOVacio(n.Retiro),           ValorOVacio(n.RetiroProyecto)),
            new("ALINEAMIENTO",                ValorOVacio(n.Alineamiento),     ValorOVacio(n.AlineamientoProyecto)),
            new("ESTACIONAMIENTOS PRIVADOS",   ValorOVacio(n.Estacionamiento),  ValorOVacio(n.EstacionamientoProyecto)),
        };
    }

    /// <summary>
    /// Cuadro de áreas por piso y sus renglones de cierre.
    /// El tipo de obra elige la columna donde cae el área por piso; el total suma todos los pisos.
    /// </summary>
    public static CuadroDeclarado Areas(ResultadoAreas r, TipoObra tipo,
        double? existente, double? demolicion, double? perimetro)
    {
        var c = new CuadroDeclarado();
        // The column is 3 plus the TipoObra value, so 0 puts floor area in column 3 and 2 puts it
        // in column 5.
        var colTipo = 3 + (int)tipo;

        foreach (var p in r.Filas)
        {
            // Every cell starts as Vacio, so only the name, the type column and columns 6 and 7
            // differ from the dash.
            var fila = Enumerable.Repeat(Vacio, 8).ToArray();
            fila[0] = p.Nombre;
            fila[colTipo] = Formato.AreaNumero(p.Area);
            fila[6] = Formato.AreaNumero(p.Area);
            // Column 7 stays blank on floor rows and is filled only in the total row.
            fila[7] = "";
            c.Filas.Add(fila);
        }

        // With no floor rows the sum is 0, so the total row still prints a formatted zero.
        var total = r.Filas.Sum(p => p.Area);
        var totalFila = Enumerable.Repeat(Vacio, 8).ToArray();
        totalFila[0] = "Total";
        // Existing and demolished area appear only in the total row, and only when the caller
        // supplies them.
        totalFila[1] = existente.HasValue ? Formato.AreaNumero(existente.Value) : Vacio;
        totalFila[2] = demolicion.HasValue ? Formato.AreaNumero(demolicion.Value) : Vacio;
        totalFila[colTipo] = Formato.AreaNumero(total);
        totalFila[6] = Formato.AreaNumero(total);
        totalFila[7] = Formato.AreaNumero(total);
        c.Total = totalFila;

        var hayTerreno = r.AreaTerreno > 1e-6;
        c.Resumen.Add(("Área de lote (m²)", hayTerreno ? Formato.Area(r.AreaTerreno) : Vacio));
        // Without a first floor in the results, this line shows the dash.
        c.Resumen.Add(("Primer piso ocupado (m²)", r.PrimerPiso is not null ? Formato.Area(r.PrimerPiso.Area) : Vacio));
        c.Resumen.Add(("ÁREA LIBRE",
            hayTerreno ? Formato.Area(r.AreaLibre) + " (" + Formato.Porcentaje(r.PorcentajeLibre) + ")" : Vacio));
        c.Resumen.Add(("Perímetro (m)", perimetro.HasValue ? Formato.Decimal(perimetro.Value) + " m" : Vacio));

        return c;
    }
}
