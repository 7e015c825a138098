/*
 * Holds one solid as three lists that callers fill: Punto3 arrays, two-point edge tuples with two
 * ints and a flag, and indexed Punto3 arrays.
 */
using System.Collections.Generic;
using MelteLor.Isometrico;

namespace App.Icons;

internal sealed class SolidMesh
{
    public List<Punto3[]> Caras { get; } = new List<Punto3[]>();

    public List<(Punto3, Punto3, int, int, bool)> Aristas { get; } = new List<(Punto3, Punto3, int, int, bool)>();

    public List<(int, Punto3[])> Calcos { get; } = new List<(int, Punto3[])>();
}
