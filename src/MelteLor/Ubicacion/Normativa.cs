/*
 * Holds what the land-use certificate declares for each zoning parameter, the NORMATIVO column,
 * next to the project's own text for the parameters the model does not compute. Parametros turns
 * the height, occupancy coefficient, open area and front setback strings into numeric limits for
 * the audit. The other strings only feed the comparison table.
 */
namespace MelteLor.Ubicacion;

/// <summary>
/// Lo que la Carta de Uso de Suelo declara según cada parámetro del cuadro (cabecera + columnas NORMATIVO/PROYECTO).
/// </summary>
public sealed class Normativa
{
    /// <summary>
    /// Every field starts as an empty string rather than null, and CuadrosU01 shows such a value as
    /// a dash.
    /// </summary>
    public string Zonificacion { get; set; } = "";
    public string Estructuracion { get; set; } = "";
    public string Usos { get; set; } = "";
    public string Densidad { get; set; } = "";
    public string Coeficiente { get; set; } = "";
    public string AreaLibre { get; set; } = "";
    public string Altura { get; set; } = "";
    public string Retiro { get; set; } = "";
    public string Alineamiento { get; set; } = "";
    public string Estacionamiento { get; set; } = "";

    // Columna PROYECTO del cuadro.
    public string ZonificacionProyecto { get; set; } = "";
    /// <summary>
    /// There are no project strings for coefficient, open area or height, because
    /// CuadrosU01.Normativo fills those cells from the area results.
    /// </summary>
    public string EstructuracionProyecto { get; set; } = "";
    public string UsosProyecto { get; set; } = "";
    public string DensidadProyecto { get; set; } = "";
    public string RetiroProyecto { get; set; } = "";
    public string AlineamientoProyecto { get; set; } = "";
    public string EstacionamientoProyecto { get; set; } = "";

    /// <summary>Parámetros numéricos para comparar contra el proyecto en la auditoría; ausentes si no son numéricos.</summary>
    public ParametrosUrbanos Parametros()
    {
        // The single Altura string is read once and split into a floor count and a height in
        // metres, which become two separate limits.
        var (pisos, metros) = CuadroAreas.LeerAltura(Altura);
        return new ParametrosUrbanos
        {
            AreaLibreMinima = ValorNormativo.Leer(AreaLibre),
            CoeficienteMaximo = ValorNormativo.Leer(Coeficiente),
            AlturaMaximaPisos = pisos,
            AlturaMaximaMetros = metros,
            RetiroFrontal = ValorNormativo.Leer(Retiro)
        };
    }
}
