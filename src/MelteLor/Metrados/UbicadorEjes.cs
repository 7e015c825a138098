/*
 * Describes positions in the model by the names of nearby grid lines. The constructor sorts
 * straight grids into families of parallel lines and keeps the two largest. For each grid it
 * stores the grid's signed offset from the family's first grid. Punto, Linea and Rango project a
 * point, a segment, or a box's corners onto each family and turn those offsets into grid names.
 * Distances are in Revit's internal feet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace MelteLor.Metrados;

/// <summary>
/// Ubica los elementos con respecto a los ejes de la grilla.
/// Se toman las dos direcciones con más ejes.
/// </summary>
public sealed class UbicadorEjes
{
    /// <summary>
    /// One family of parallel grids: Dir is their shared unit direction in plan, and Ref is a point
    /// on the first grid found, so each offset T is measured from that grid.
    /// </summary>
    private sealed class AxisGroup
    {
        public XYZ Dir = XYZ.BasisX, Ref = XYZ.Zero;
        public List<(string N, double T)> Ejes { get; } = new();
        /// <summary>
        /// Signed perpendicular offset of p from the line through Ref along Dir, as a 2D cross
        /// product with Z ignored; for Dir (1,0), Ref (0,0) and p (3,5) it gives 1·5 − 0·3 = 5.
        /// </summary>
        public double SignedDistance(XYZ p) =>
            Dir.X * (p.Y - Ref.Y) - Dir.Y * (p.X - Ref.X);
    }

    // en pies de Revit: 0,60 m y 1,50 m
    private static readonly double Cerca = 1.9685039370078738;
    /// <summary>
    /// Lejos marks a nearest grid as approximate in Punto; Cerca is the "on a grid" tolerance in
    /// Linea and the margin added around boxes in Rango.
    /// </summary>
    private static readonly double Lejos = 4.921259842519685;

    private readonly List<AxisGroup> _grupos = new();

    public bool HayEjes => _grupos.Count > 0;

    public UbicadorEjes(Document doc)
    {
        foreach (Grid g in new FilteredElementCollector(doc).OfClass(typeof(Grid)))
        {
            if (g.IsCurved || g.Curve is not Line curva) continue;
            XYZ d = new(curva.Direction.X, curva.Direction.Y, 0);
            if (d.GetLength() < 1e-9) continue;
            d = d.Normalize();
            // Points the direction towards +X, or +Y when it runs along Y, so grids drawn in
            // opposite senses share one direction.
            if (d.X < -1e-9 || (Math.Abs(d.X) < 1e-9 && d.Y < 0)) d = d.Negate();

            // The Z of the cross of two unit vectors is the sine of their angle, so grids within
            // about 1.1° join the same family.
            AxisGroup grupo = _grupos.FirstOrDefault(e => Math.Abs(e.Dir.CrossProduct(d).Z) < 0.02);
            if (grupo == null)
                _grupos.Add(grupo = new AxisGroup { Dir = d, Ref = curva.GetEndPoint(0) });
            grupo.Ejes.Add((g.Name, grupo.SignedDistance(curva.GetEndPoint(0))));
        }
        foreach (AxisGroup g in _grupos) g.Ejes.Sort((a, b) => a.T.CompareTo(b.T));
        // List.Sort is unstable, so when two families have the same grid count, which one is kept
        // is not fixed.
        _grupos.Sort((a, b) => b.Ejes.Count.CompareTo(a.Ejes.Count));
        if (_grupos.Count > 2) _grupos.RemoveRange(2, _grupos.Count - 2);
    }

    /// <summary>Eje más cercano a la posición dada.</summary>
    private static string ElMasCercano(AxisGroup d, double pos, out double distancia)
    {
        (string N, double T) m = d.Ejes.OrderBy(e => Math.Abs(e.T - pos)).First();
        distancia = Math.Abs(m.T - pos);
        return m.N;
    }

    /// <summary>Letras antes que números.</summary>
    private static string Ordenado(List<string> nombres)
    {
        // Only letter-first against everything else is compared, ignoring a leading "≈"; {"3",
        // "B"} becomes "B y 3". An empty name counts as not a letter.
        nombres.Sort((a, b) =>
            char.IsLetter(b.TrimStart('≈').FirstOrDefault()).CompareTo(
                char.IsLetter(a.TrimStart('≈').FirstOrDefault())));
        return string.Join(" y ", nombres);
    }

    public string Punto(XYZ p)
    {
        List<string> partes = new();
        foreach (AxisGroup eje in _grupos)
        {
            string n = ElMasCercano(eje, eje.SignedDistance(p), out double dist);
            // The point lies more than Lejos from even the nearest grid of this family.
            partes.Add(dist > Lejos ? "≈" + n : n);
        }
        return Ordenado(partes);
    }

    /// <summary>Ejes de una línea (vigas y similares): el que sigue en su recorrido más el extremo.</summary>
    public string Linea(XYZ a, XYZ b)
    {
        if (_grupos.Count == 0) return "";
        XYZ d = new(b.X - a.X, b.Y - a.Y, 0);
        if (d.GetLength() < 1e-9) return Punto(a);
        d = d.Normalize();

        // Looser tolerance than grouping (sine under 0.05, about 2.9°); with no parallel family,
        // barrido is simply the first family.
        AxisGroup paralelo = _grupos.FirstOrDefault(e => Math.Abs(e.Dir.CrossProduct(d).Z) < 0.05);
        AxisGroup barrido = _grupos.FirstOrDefault(e => e != paralelo);

        string medio = "";
        if (paralelo != null)
        {
            // With parallel grids at T 0 and 20 and the midpoint at 10, the nearest grid is 10 ft
            // away, beyond Cerca, so both neighbours are named; past the outermost grid one side
            // is missing and only the nearest grid is named.
            double pos = paralelo.SignedDistance((a + b) / 2);
            string cercano = ElMasCercano(paralelo, pos, out double dist);
            if (dist <= Cerca)
                medio = "↳ " + cercano;
            else
            {
                (string N, double T) adelante = paralelo.Ejes.LastOrDefault(e => e.T < pos);
                (string N, double T) atras = paralelo.Ejes.FirstOrDefault(e => e.T > pos);
                medio = adelante.N != null && atras.N != null
                    ? "↳ entre " + adelante.N + " y " + atras.N
                    : "↳ siguiendo eje " + cercano;
            }
        }

        string barrer = "";
        if (barrido != null)
        {
            // Each end snaps to its nearest grid in the crossing family; equal names mean the
            // segment stays near one grid.
            string x1 = ElMasCercano(barrido, barrido.SignedDistance(a), out var d1);
            string x2 = ElMasCercano(barrido, barrido.SignedDistance(b), out var d2);
            barrer = x1 == x2 ? "en " + x1 : "de " + x1 + " a " + x2;
        }
        return (medio + " · " + barrer).Trim();
    }

    /// <summary>Ejes que caen dentro de un rectángulo (losas, zapatas, piscinas).</summary>
    public string Rango(BoundingBoxXYZ bb)
    {
        if (bb == null || _grupos.Count == 0) return "";
        XYZ[] esquinas = {
            new(bb.Min.X, bb.Min.Y, 0), new(bb.Max.X, bb.Min.Y, 0),
            new(bb.Max.X, bb.Max.Y, 0), new(bb.Min.X, bb.Max.Y, 0)
        };
        List<string> partes = new();
        foreach (AxisGroup eje in _grupos)
        {
            // For corners spanning T 1 to 19 and grids at 0, 10 and 20, the range widens to −0.97
            // to 20.97, so all three grids fall inside and only the first and last are reported.
            double lo = esquinas.Min(eje.SignedDistance) - Cerca, hi = esquinas.Max(eje.SignedDistance) + Cerca;
            List<(string N, double T)> dentro = eje.Ejes.Where(e => e.T >= lo && e.T <= hi).ToList();
            if (dentro.Count == 0) continue;
            partes.Add(dentro.Count == 1
                ? dentro[0].N
                : dentro[0].N + " y " + dentro[dentro.Count - 1].N);
        }
        return Ordenado(partes);
    }
}
