/*
 * What the terrain downloads send to the servers they call.
 */
namespace MelteLor.Topografia;

/// <summary>Datos de red comunes a las descargas de terreno.</summary>
internal static class Redes
{
    /// <summary>Agente de usuario con el que se identifican las descargas.</summary>
    public const string UserAgent = "MelteLor-Topografia/1.0";
}
