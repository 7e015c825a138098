/*
 * Holds the outcome of reading a points file: the detected separator, decimal-comma and header
 * flags, the count of skipped lines, the points and the warnings. Extent and height range are
 * recomputed from Puntos on every access.
 */
using System.Collections.Generic;
using System.Linq;

namespace MelteLor.Topografia;

/// <summary>Resultado de leer un fichero de puntos topográficos.</summary>
public sealed class LecturaPuntos
{
    public char Separador { get; set; }

    public bool ComaDecimal { get; set; }

    public bool TeniaEncabezado { get; set; }

    public int LineasIgnoradas { get; set; }

    /// <summary>
    /// With no points, every range property returns 0 instead of letting Min or Max throw on an
    /// empty list.
    /// </summary>
    public double CotaMinima => Puntos.Count != 0 ? Puntos.Min(p => p.Cota) : 0;

    public double CotaMaxima => Puntos.Count != 0 ? Puntos.Max(p => p.Cota) : 0;

    public double NorteMinimo => Puntos.Count != 0 ? Puntos.Min(p => p.Norte) : 0;

    public double NorteMaximo => Puntos.Count != 0 ? Puntos.Max(p => p.Norte) : 0;

    public double EsteMinimo => Puntos.Count != 0 ? Puntos.Min(p => p.Este) : 0;

    public double EsteMaximo => Puntos.Count != 0 ? Puntos.Max(p => p.Este) : 0;

    /// <summary>
    /// Known separators map to fixed messages, and any other character is placed between two
    /// message fragments.
    /// </summary>
    public string NombreSeparador => Separador switch
    {
        ';' => Resources.Messages.aAa(),
        ',' => Resources.Messages.aAB(),
        '\t' => Resources.Messages.aAb(),
        ' ' => Resources.Messages.aAC(),
        _ => Resources.Messages.aAc() + Separador.ToString() + Resources.Messages.sJ(),
    };

    public List<PuntoTopo> Puntos { get; } = new();

    public List<string> Avisos { get; } = new();
}
