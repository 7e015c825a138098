// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>A rectangular planar face: Origin, XVector and YVector span it over its two sizes.</summary>
    public class PlanarFace : Face
    {
        private readonly double _ancho, _alto;

        public PlanarFace(XYZ origin, XYZ xVector, XYZ yVector, double width, double height)
            : base(new[] { origin, origin + xVector * width, origin + xVector * width + yVector * height, origin + yVector * height })
        {
            Origin = origin; XVector = xVector; YVector = yVector; _ancho = width; _alto = height;
            Area = width * height;
        }

        public XYZ Origin { get; }
        public XYZ XVector { get; }
        public XYZ YVector { get; }
        public XYZ FaceNormal => XVector.CrossProduct(YVector).Normalize();
        public Reference Reference { get; set; }

        public override bool IsInside(UV point) => point.U >= -1e-9 && point.U <= _ancho + 1e-9 && point.V >= -1e-9 && point.V <= _alto + 1e-9;

        /// <summary>Stand-in only: the six outward faces of a box.</summary>
        internal static IEnumerable<Face> DeCaja(XYZ a, XYZ b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, dz = b.Z - a.Z;
            yield return new PlanarFace(new XYZ(a.X, a.Y, b.Z), XYZ.BasisX, XYZ.BasisY, dx, dy);
            yield return new PlanarFace(a, XYZ.BasisY, XYZ.BasisX, dy, dx);
            yield return new PlanarFace(a, XYZ.BasisX, XYZ.BasisZ, dx, dz);
            yield return new PlanarFace(new XYZ(a.X, b.Y, a.Z), XYZ.BasisZ, XYZ.BasisX, dz, dx);
            yield return new PlanarFace(a, XYZ.BasisZ, XYZ.BasisY, dz, dy);
            yield return new PlanarFace(new XYZ(b.X, a.Y, a.Z), XYZ.BasisY, XYZ.BasisZ, dy, dz);
        }
        public override BoundingBoxUV GetBoundingBox() => new BoundingBoxUV(0, 0, _ancho, _alto);
        public override XYZ Evaluate(UV parameters) => Origin + XVector * parameters.U + YVector * parameters.V;
        public override XYZ ComputeNormal(UV point) => FaceNormal;
    }
}
