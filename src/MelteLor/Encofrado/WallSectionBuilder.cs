/*
 * The section frame of a straight beam that EncofradoVigasCommand measures against: origin at the
 * start of the location line, Axis along it (horizontal), Perp across it, the half width and the
 * axial and vertical extent of the beam's solids measured in that frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Geometry;

namespace MelteLor.Encofrado
{
    internal static class WallSectionBuilder
    {
        internal sealed class BeamSectionFrame
        {
            public XYZ Origin { get; private set; }
            public XYZ Axis { get; private set; }
            public XYZ Perp { get; private set; }
            public double SemiAncho { get; private set; }
            public double Length { get; private set; }
            public double TMin { get; private set; }
            public double TMax { get; private set; }
            public double ZBottom { get; private set; }
            public double ZTop { get; private set; }

            // marco de la viga; null si no es recta o no tiene sólidos
            public static BeamSectionFrame? DeViga(Element viga, Options opciones)
            {
                if (!(viga.Location is LocationCurve lc) || !(lc.Curve is Line linea))
                    return null;
                XYZ o = linea.GetEndPoint(0);
                XYZ d = linea.GetEndPoint(1) - o;
                XYZ eje = new XYZ(d.X, d.Y, 0.0);
                if (eje.GetLength() < 1E-06)
                    return null;
                eje = eje.Normalize();
                XYZ perp = new XYZ(-eje.Y, eje.X, 0.0);
                List<XYZ> pts = FormworkTools.GetSolids(viga, opciones).SelectMany(s => s.Edges.Cast<Edge>())
                    .SelectMany(e => new[] { e.AsCurve().GetEndPoint(0), e.AsCurve().GetEndPoint(1) }).ToList();
                if (pts.Count == 0)
                    return null;
                return new BeamSectionFrame
                {
                    Origin = o,
                    Axis = eje,
                    Perp = perp,
                    Length = new XYZ(d.X, d.Y, 0.0).GetLength(),
                    SemiAncho = pts.Max(p => Math.Abs((p - o).DotProduct(perp))),
                    TMin = pts.Min(p => (p - o).DotProduct(eje)),
                    TMax = pts.Max(p => (p - o).DotProduct(eje)),
                    ZBottom = pts.Min(p => p.Z),
                    ZTop = pts.Max(p => p.Z)
                };
            }
        }
    }
}
