/*
 * Maps between a local beam frame and model space. A point is built from the origin plus offsets
 * along the direction, the across axis and Z, then passed through the transform when one is given.
 * The two measuring methods map unit steps forward to rebuild the model-space axes and then
 * project points onto them in plan. This keeps them consistent with LocalToWorld whether or not a
 * transform is present.
 */
using System.Linq;
using Autodesk.Revit.DB;

namespace Annotations
{
    /// <summary>
    /// A local frame given by an origin, a direction and a horizontal across axis,
    /// optionally mapped to model space via <see cref="ToReal"/>.
    /// </summary>
    internal sealed class WorkPlane
    {
        private readonly XYZ _origin;
        private readonly XYZ _direction;
        private readonly XYZ _across;
        private readonly Transform? _toReal;

        public WorkPlane(XYZ origin, XYZ direction, XYZ across, Transform? toReal)
        {
            _origin = origin;
            _direction = direction;
            _across = across;
            _toReal = toReal;
        }

        /// <summary>Null when the frame is already in model coordinates.</summary>
        public Transform? ToReal => _toReal;

        /// <summary>
        /// Inclined here only means that a transform is present.
        /// </summary>
        public bool IsInclined => _toReal != null;

        /// <summary>
        /// Local coordinates to model coordinates. <paramref name="along"/> runs along the
        /// direction, <paramref name="across"/> along the across axis, <paramref name="depth"/>
        /// along Z, all before <see cref="ToReal"/> is applied.
        /// </summary>
        public XYZ LocalToWorld(double along, double across, double depth)
        {
            XYZ p = _origin
                + _direction * along
                + _across * across
                + XYZ.BasisZ * depth;

            return _toReal != null ? _toReal.OfPoint(p) : p;
        }

        /// <summary>
        /// Parameter of a model-space point along the mapped direction, projected on X-Y
        /// (heights ignored), measured from the origin at the given <paramref name="depth"/>.
        /// </summary>
        public double ParameterAlong(XYZ point, double depth)
        {
            // Mapping a unit step along the direction gives the model-space axis after any
            // transform; only its X-Y part is kept, and a vertical axis has no plan length, so 0
            // is returned.
            XYZ p0 = LocalToWorld(0.0, 0.0, depth);
            XYZ p1 = LocalToWorld(1.0, 0.0, depth) - p0;
            XYZ axis2D = new XYZ(p1.X, p1.Y, 0.0);
            double len2 = axis2D.DotProduct(axis2D);
            if (len2 < 1e-12) return 0.0;

            XYZ d = point - p0;
            // Dividing by the squared length measures in direction steps, not feet: with axis
            // (2,0) and a point 4 ft along X from the origin, 8 / 4 = 2.
            return new XYZ(d.X, d.Y, 0.0).DotProduct(axis2D) / len2;
        }

        /// <summary>
        /// Plan distance of a point from the line through the origin, positive on the across side
        /// and measured at depth 0. Because the axis is normalised, an across axis of (0,2) and a
        /// point 3 ft along Y give 3, not 1.5.
        /// </summary>
        public double SignedOffset(XYZ point)
        {
            XYZ p0 = LocalToWorld(0.0, 0.0, 0.0);
            XYZ p1 = LocalToWorld(0.0, 1.0, 0.0) - p0;
            XYZ across = new XYZ(p1.X, p1.Y, 0.0);
            double len = across.GetLength();
            if (len < 1e-9) return 0.0;

            XYZ d = point - p0;
            return new XYZ(d.X, d.Y, 0.0).DotProduct(across / len);
        }
    }
}
