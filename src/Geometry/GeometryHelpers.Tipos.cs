/*
 * The small types the GeometryHelpers queries pass around: an element of the host model or of a
 * linked one with its box and solids in host coordinates (BoxElement), a boundary curve with the
 * element it runs along (BoundaryCurve), a band of a wall face (WallBand), and the value holders
 * that the private steps share by ref (BoundingSphere, PointBuffer, CurveSegment).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Geometry
{
    /// <summary>
    /// An element with the transform that takes it into host coordinates (null for the host's own
    /// elements), its bounding box there (Caja) and its solids there (Solidos, read once).
    /// </summary>
    internal sealed class BoxElement
    {
        private List<Solid>? _solidos;

        public BoxElement(Element e, Transform? transform)
        {
            E = e;
            Transform = transform;
            BoundingBoxXYZ? b = e.get_BoundingBox(null);
            if (b != null && transform != null)
            {
                var puntos = new[] { b.Min, b.Max, new XYZ(b.Min.X, b.Max.Y, b.Min.Z), new XYZ(b.Max.X, b.Min.Y, b.Min.Z),
                    new XYZ(b.Min.X, b.Min.Y, b.Max.Z), new XYZ(b.Max.X, b.Max.Y, b.Min.Z), new XYZ(b.Min.X, b.Max.Y, b.Max.Z), new XYZ(b.Max.X, b.Min.Y, b.Max.Z) }
                    .Select(transform.OfPoint).ToList();
                b = new BoundingBoxXYZ
                {
                    Min = new XYZ(puntos.Min(p => p.X), puntos.Min(p => p.Y), puntos.Min(p => p.Z)),
                    Max = new XYZ(puntos.Max(p => p.X), puntos.Max(p => p.Y), puntos.Max(p => p.Z))
                };
            }
            Caja = b;
        }

        public Element E { get; }
        public Element Element => E;
        public Transform? Transform { get; }
        public bool Vinculada => Transform != null;
        public ElementId Id => E.Id;
        public string UniqueId => E.UniqueId;
        public BoundingBoxXYZ? Caja { get; }

        public List<Solid> Solidos => _solidos ??= GeometryHelpers.GetSolids(E.get_Geometry(new Options()))
            .Select(s => Transform == null ? s : SolidUtils.CreateTransformed(s, Transform)).ToList();

        public XYZ TransformPoint(XYZ p) => Transform == null ? p : Transform.OfPoint(p);
        public XYZ TransformVector(XYZ v) => Transform == null ? v : Transform.OfVector(v);
        public Curve TransformCurve(Curve c) => Transform == null ? c : c.CreateTransformed(Transform);

        /// <summary>Whether the two boxes come within <paramref name="tolerancia"/> of each other.</summary>
        public bool IsNear(BoxElement otro, double tolerancia) =>
            Caja != null && otro.Caja != null
            && Caja.Min.X - tolerancia <= otro.Caja.Max.X && otro.Caja.Min.X <= Caja.Max.X + tolerancia
            && Caja.Min.Y - tolerancia <= otro.Caja.Max.Y && otro.Caja.Min.Y <= Caja.Max.Y + tolerancia
            && Caja.Min.Z - tolerancia <= otro.Caja.Max.Z && otro.Caja.Min.Z <= Caja.Max.Z + tolerancia;
    }

    /// <summary>A boundary curve, the element it runs along (Anf) and whether it is a separation line (Sep).</summary>
    internal sealed record BoundaryCurve(Curve C, BoxElement? Anf, bool Sep);

    /// <summary>A band of a wall face: from T0 to T1 along the wall, from Base up Alto.</summary>
    internal sealed record WallBand(double T0, double T1, double Base, double Alto);

    internal static partial class GeometryHelpers
    {
        /// <summary>A circle in plan (centre and radius).</summary>
        private struct BoundingSphere
        {
            public XYZ Center;
            public double Radius;
        }

        /// <summary>The pieces JoinNearbyEnds edits, with their cut flags and midpoints.</summary>
        private struct PointBuffer
        {
            public List<XYZ[]> items;
            public List<(bool, bool)> cortes;
            public List<XYZ> medios;
        }

        /// <summary>A straight run and its length.</summary>
        private struct CurveSegment
        {
            public Line linea;
            public double largo;
        }
    }
}
