/*
 * Collects everything the area calculation sends to the report and the tab: areas per level, table
 * rows per floor, derived indices, warnings and verification rows. The lists are get-only and
 * start empty, so callers fill them in place instead of replacing them. The scalar values keep
 * their defaults of zero, false or null until something sets them. Each FilaPiso row names the
 * levels it covers, which links a table row back to the entries in Niveles.
 */
using System.Collections.Generic;

namespace MelteLor.Ubicacion;

/// <summary>Una fila de la tabla de pisos e índices urbanos.</summary>
/// <param name="Nombre">Nombre del piso (p. ej. «Piso 1», «Semisótano», «Azotea»).</param>
/// <param name="Area">Área techada proyectada, en metros cuadrados.</param>
/// <param name="EsSotano">Si el piso está enterrado o es un semisótano.</param>
/// <param name="EsAzotea">Si la fila es la azotea.</param>
/// <param name="Niveles">Los niveles del edificio que ocupa.</param>
public sealed record FilaPiso(
    string Nombre, double Area, bool EsSotano, bool EsAzotea, IReadOnlyList<string> Niveles);

/// <summary>Todo lo que el cálculo manda al informe y a la pestaña.</summary>
public sealed class ResultadoAreas
{
    /// <summary>Áreas por nivel.</summary>
    public List<NivelArea> Niveles { get; } = new();

    /// <summary>Área de la azotea.</summary>
    public double AreaAzotea { get; set; }

    /// <summary>El primer nivel (null si no hay primer nivel).</summary>
    public NivelArea? PrimerPiso { get; set; }
    /// <summary>Área techada total, todos los niveles.</summary>
    public double AreaTechadaTotal { get; set; }
    /// <summary>Área del terreno.</summary>
    public double AreaTerreno { get; set; }
    /// <summary>Área libre.</summary>
    public double AreaLibre { get; set; }
    /// <summary>Porcentaje de área libre.</summary>
    public double PorcentajeLibre { get; set; }
    /// <summary>Coeficiente de edificación.</summary>
    public double Coeficiente { get; set; }
    /// <summary>Número de pisos.</summary>
    public int NumeroPisos { get; set; }

    /// <summary>Número de niveles subterráneos.</summary>
    public int NumeroSotanos { get; set; }

    /// <summary>La altura máxima de la edificación, en metros: null cuando falta un dato; AlturaEstimada dice si es una estimación.</summary>
    public double? Altura { get; set; }

    /// <summary>
    /// Read together with Altura: true marks that height as an estimate rather than a value
    /// measured in the project.
    /// </summary>
    public bool AlturaEstimada { get; set; }
    /// <summary>Cada piso, tal como va en la tabla del informe.</summary>
    public List<FilaPiso> Filas { get; } = new();
    /// <summary>Aviso que complementa la verificación normativa.</summary>
    public List<string> Avisos { get; } = new();
    /// <summary>Verificaciones normativas.</summary>
    public List<Verificacion> Verificaciones { get; } = new();
}
