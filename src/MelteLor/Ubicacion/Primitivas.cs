/*
 * Defines the drawing primitives as immutable records that share one abstract base, so code such
 * as Limites can switch on their concrete type. It also defines a mutable table class.
 */
using System.Collections.Generic;

namespace MelteLor.Ubicacion;

/// <summary>
/// The base has no members. A subtype that Limites' switch does not handle adds nothing to the
/// bounds.
/// </summary>
public abstract record Primitiva;

/// <summary>Texto en mm de papel.</summary>
public sealed record Texto(double X, double Y, string Contenido, double Altura, bool Negrita) : Primitiva;

/// Como <see cref="Texto"/> pero girado <c>AnguloGrados</c>, situado sobre
/// (<c>CX</c>, <c>CY</c>).
public sealed record TextoGirado(double CX, double CY, string Contenido, double Altura, bool Negrita, double AnguloGrados)
    : Primitiva;

/// Polígono relleno de color sólido.
public sealed record Relleno(IReadOnlyList<Point2D> Puntos) : Primitiva;

/// Anillos con relleno de patrón.
public sealed record Region(IReadOnlyList<IReadOnlyList<Point2D>> Lazos, int Patron) : Primitiva;

/// Recuadro reservado para un mapa, en mm de papel.
public sealed record HuecoMapa(int Indice, double X, double Y, double Ancho, double Alto) : Primitiva;

/// Tabla tipo documento técnico: título, encabezados, filas y notas al pie.
public sealed class Tabla
{
    /// <summary>
    /// Until it is set, Titulo holds null even though its type is non-nullable.
    /// </summary>
    public string Titulo { get; set; } = default!;
    public List<string[]> Filas { get; } = [];
    /// Filas que se resaltan.
    public HashSet<int> Resaltadas { get; } = new();
    /// <summary>
    /// This stays null when the table has no header row.
    /// </summary>
    public string[]? Encabezados { get; set; }
    public List<string> Notas { get; } = new();
}
