/*
 * Plain containers, all in metres, that the scene builders fill and a viewer then draws. They hold
 * tubes along polylines, boxes, extruded prisms and triangle meshes, each with its colour, opacity
 * or radius and its layer. A builder creates one Visor3DEscena and adds pieces to its lists.
 */
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace MelteLor;

/// <summary>
/// Una pieza del estudio 3D, ya en metros: un tubo que sigue una polilínea.
/// </summary>
public sealed class Visor3DTubo
{
    /// <summary>Eje del tubo. Con <see cref="Cerrado"/> la última punta vuelve a la primera.</summary>
    public required IReadOnlyList<Point3D> Puntos { get; set; }
    /// <summary>
    /// When true, the tube also joins the last point back to the first; the stirrup builders use
    /// this to close a loop without repeating a point.
    /// </summary>
    public bool Cerrado { get; set; }
    /// <summary>Radio del tubo, en metros.</summary>
    public double Radio { get; set; } = 0.006;
    public Color Color { get; set; } = Colors.Orange;
    public Visor3DCapa Capa { get; set; }
}

/// <summary>
/// Box given by two opposite corners; the builders pass the lowest coordinates as Min and the
/// highest as Max.
/// </summary>
public sealed class Visor3DCaja
{
    /// <summary>Esquinas en metros.</summary>
    public required Point3D Min { get; set; }
    public required Point3D Max { get; set; }
    public Color Color { get; set; } = Colors.Gray;
    /// <summary>0..1.</summary>
    public double Opacidad { get; set; } = 0.25;
    public Visor3DCapa Capa { get; set; } = Visor3DCapa.Concreto;
}

/// <summary>
/// Un prisma de sección transversal arbitraria (polígono en el plano XY,
/// extrusado en Z).
/// </summary>
public sealed class Visor3DPrisma
{
    /// <summary>Contorno en metros (x, y), en orden; el cierre del polígono es implícito.</summary>
    public required IReadOnlyList<System.Windows.Point> Contorno { get; set; }
    /// <summary>
    /// Extrusion limits along Z, in metres like the contour.
    /// </summary>
    public required double ZMin { get; set; }
    public required double ZMax { get; set; }
    public Color Color { get; set; } = Colors.Gray;
    public double Opacidad { get; set; } = 0.22;
    public Visor3DCapa Capa { get; set; } = Visor3DCapa.Concreto;
}

/// <summary>
/// Una malla arbitraria (vértices + triángulos, en metros).
/// </summary>
public sealed class Visor3DMalla
{
    /// <summary>
    /// Vertex list shared by the triangles; Triangulos refers to it by index.
    /// </summary>
    public required IReadOnlyList<Point3D> Puntos { get; set; }
    /// <summary>Índices: tres por triángulo.</summary>
    public required IReadOnlyList<int> Triangulos { get; set; }
    public Color Color { get; set; } = Colors.Gray;
    public double Opacidad { get; set; } = 0.22;
    public Visor3DCapa Capa { get; set; } = Visor3DCapa.Concreto;
}

/// <summary>Todo lo que un tipo de estructura aporta al estudio 3D, en metros.</summary>
public sealed class Visor3DEscena
{
    /// <summary>
    /// The lists are created once and exposed only through getters, so builders add to them rather
    /// than replace them.
    /// </summary>
    public List<Visor3DTubo> Tubos { get; } = new();
    public List<Visor3DCaja> Cajas { get; } = new();
    public List<Visor3DPrisma> Prismas { get; } = new();
    public List<Visor3DMalla> Mallas { get; } = new();
    public double? Rumbo { get; set; }
    /// <summary>
    /// True only when none of the four lists holds a piece.
    /// </summary>
    public bool Vacia => Tubos.Count == 0 && Cajas.Count == 0 && Prismas.Count == 0 && Mallas.Count == 0;
}
