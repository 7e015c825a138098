/*
 * Groups several SolidMesh solids with separate Punto3 polylines; both lists start empty.
 */
using System.Collections.Generic;
using MelteLor.Isometrico;

namespace App.Icons;

internal sealed class IsometricDrawing
{
    public List<SolidMesh> Solidos { get; } = new List<SolidMesh>();

    public List<Punto3[]> Lineas { get; } = new List<Punto3[]>();
}
