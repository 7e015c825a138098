/*
 * Two mutable holders: a branch with its 3D origin, two index lists and a side value (-1 until
 * set), and a span between two elevations with its axis, segment indices and level crossings.
 */
using System.Collections.Generic;

namespace App.Icons
{
    internal sealed class BranchInfo
    {
        public MelteLor.Isometrico.Punto3 Origin { get; set; }
        public List<int> Extensions { get; } = new List<int>();
        public List<int> Openings { get; } = new List<int>();
        public int Costado { get; set; } = -1;
    }

    internal sealed class ElevationSpan
    {
        public double StartElevation, EndElevation;
        public MelteLor.Isometrico.Punto3 Axis;
        public List<int> Tramos { get; } = new List<int>();
        public List<MelteLor.Isometrico.NivelIso> Cruces { get; } = new List<MelteLor.Isometrico.NivelIso>();
        public bool Rotular;
    }
}
