/*
 * Holds one circuit's data, with missing values left null rather than zero.
 */
using Autodesk.Revit.DB;

namespace MelteLor.Unifilar;

/// <summary>Datos de un circuito. Los valores ausentes quedan como null.</summary>
public sealed class DatosCircuito
{
    public string Numero { get; set; } = "";
    public string Descripcion { get; set; } = "";
    /// <summary>
    /// Nullable, so an absent value stays distinct from an actual zero.
    /// </summary>
    public double? Potencia { get; set; }
    public int? Polos { get; set; }
    public double? Tension { get; set; }
    public int? Salidas { get; set; }
    public double? Interruptor { get; set; }
    public string? Conductor { get; set; }
    public bool Reserva { get; set; }
}
