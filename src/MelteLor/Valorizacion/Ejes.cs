/*
 * Groups the straight grids of the model into families of parallel plan directions, then for a
 * point names the nearest grid of each of the two largest families, as in "B|3".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace MelteLor.Valorizacion;

public sealed class Ejes
{
    // Familias de ejes paralelos: nombre, origen y dirección en planta de cada eje.
    private readonly List<List<(string n, XYZ o, XYZ d)>> _grupos = new();

    public Ejes(Document doc)
    {
        foreach (Grid g in new FilteredElementCollector(doc).OfClass(typeof(Grid)))
        {
            if (g.IsCurved) continue;
            var ln = g.Curve as Line;
            if (ln == null) continue;

            var d = new XYZ(ln.Direction.X, ln.Direction.Y, 0);
            if (d.GetLength() < 1e-9) continue;
            d = d.Normalize();
            // Directions are made to point toward +X, or +Y when vertical, so grids drawn in
            // opposite senses compare alike.
            if (d.X < -1e-9 || (Math.Abs(d.X) < 1e-9 && d.Y < 0)) d = d.Negate();

            // A cross-product z below 0.02 counts as parallel, about 1.15 degrees.
            var fam = _grupos.FirstOrDefault(x => Math.Abs(x[0].d.CrossProduct(d).Z) < 0.02);
            if (fam == null) _grupos.Add(fam = new List<(string, XYZ, XYZ)>());
            fam.Add((g.Name, ln.GetEndPoint(0), d));
        }

        // Largest families come first, so Cerca only uses the two biggest.
        _grupos.Sort((a, b) => b.Count.CompareTo(a.Count));
    }

    public string Cerca(XYZ p)
    {
        var partes = new List<string>();
        foreach (var fam in _grupos.Take(2))
        {
            var letra = "";
            double mejor = double.MaxValue;
            foreach (var (n, o, d) in fam)
            {
                var v = p - o;
                // Perpendicular plan distance from the point to the grid line.
                double dist = Math.Abs(v.X * d.Y - v.Y * d.X);
                if (dist < mejor) { mejor = dist; letra = n; }
            }

            // Farther than 1.5 m (4.92 ft) gets the prefix ≈.
            partes.Add(mejor > 1.5 / 0.3048 ? "≈" + letra : letra);
        }

        // Names starting with a letter go first, so "3" and "B" become "B|3".
        partes.Sort((a, b) => char.IsLetter(b.TrimStart('≈').FirstOrDefault()).CompareTo(char.IsLetter(a.TrimStart('≈').FirstOrDefault())));
        return string.Join("|", partes);
    }
}
