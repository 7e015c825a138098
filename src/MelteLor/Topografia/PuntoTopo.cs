namespace MelteLor.Topografia;

/// <summary>Punto topográfico leído de un fichero de puntos.</summary>
public sealed record PuntoTopo(string Nombre, double Norte, double Este, double Cota, string Descripcion);
