using System;
using System.Globalization;

namespace MelteLor.Ia.Nube;

/// <summary>
/// Resumen de la cuenta Meltelor: plan, estado y tokens.
/// </summary>
public sealed record CuentaMeltelor(
    string Correo,
    string Nombre,
    string Plan,
    string Estado,
    int Disponibles,
    int Asignados,
    int Paquetes = 0,
    string Vence = "")
{
    /// <summary>True cuando el estado de la cuenta permite usar el plan.</summary>
    public bool TienePlan =>
        Estado == Resources.Messages.EstadoActivo() || Estado == Resources.Messages.EstadoPrueba();

    /// <summary>True cuando el plan es la prueba gratuita.</summary>
    public bool EsPruebaGratis => Plan == Resources.Messages.PlanPruebaGratis();

    /// <summary>Días restantes de la prueba gratuita, o -1 si no es prueba gratuita.</summary>
    public int DiasPrueba => EsPruebaGratis ? DiasRestantes : -1;

    /// <summary>Fecha de vencimiento del plan, o null si no se puede interpretar.</summary>
    public DateTime? Fin =>
        DateTime.TryParse(
            $"{Vence.Replace(' ', 'T')}{Resources.Messages.SufijoZonaUtc()}",
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal,
            out var fin)
            ? fin
            : null;

    /// <summary>Días hasta la fecha de corte del plan, o -1 si no hay fecha.</summary>
    public int DiasRestantes => Fin is DateTime fin
        ? Math.Max(0, (int)Math.Ceiling((fin - DateTime.UtcNow).TotalDays))
        : -1;

    /// <summary>Fecha de corte en hora legible para la interfaz.</summary>
    public string FinLegible =>
        Fin is DateTime fin
            ? fin
                .AddHours(-5d)
                .ToString(
                    Resources.Messages.FormatoFecha(),
                    CultureInfo.GetCultureInfo(Resources.Messages.CulturaInterfaz()))
            : Resources.Messages.SinFecha();

    /// <summary>Estado legible para la interfaz.</summary>
    public string EstadoLegible =>
        Estado switch
        {
            "" => Resources.Messages.EstadoVacioLegible(),
            var estado when estado == Resources.Messages.EstadoActivo() => Resources.Messages.EstadoActivoLegible(),
            var estado when estado == Resources.Messages.EstadoPrueba() => Resources.Messages.EstadoPruebaLegible(),
            var estado when estado == Resources.Messages.EstadoVencido() => Resources.Messages.EstadoVencidoLegible(),
            var estado when estado == Resources.Messages.EstadoPendiente() => Resources.Messages.EstadoPendienteLegible(),
            var estado when estado == Resources.Messages.EstadoCancelado() => Resources.Messages.EstadoCanceladoLegible(),
            var estado when estado == Resources.Messages.EstadoInactivo() => Resources.Messages.EstadoInactivoLegible(),
            var estado when estado == Resources.Messages.EstadoDesactivado() => Resources.Messages.EstadoDesactivadoLegible(),
            _ => Estado
        };
}
