namespace MelteLor.Ubicacion;

/// <summary>Una fila del Cuadro U-01: parámetro, lo declarado en la Carta y lo del proyecto.</summary>
public sealed record FilaNormativa(string Parametro, string Normativo, string Proyecto);
