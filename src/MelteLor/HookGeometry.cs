/*
 * Chooses a rebar hook orientation by summing end-point cross products around a loop and testing
 * the sign of the result against a normal.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace MelteLor
{
    /// <summary>
    /// Hook orientation from the loop's winding relative to the normal. The
    /// sign depends on loop winding and normal direction together, so it is
    /// computed rather than asserted.
    /// </summary>
    public static class HookGeometry
    {
        /// <param name="loop">
        /// Closed loop of curves; only their end points are used.
        /// </param>
        public static RebarHookOrientation Inward(IList<Curve> loop, XYZ normal)
        {
            double signedArea = 0;
            foreach (Curve curve in loop)
            {
                XYZ a = curve.GetEndPoint(0);
                XYZ b = curve.GetEndPoint(1);
                // Each term is the cross product of an edge's end points, and over a closed loop
                // the total is twice the projected signed area. For example, the unit square
                // (0,0)→(1,0)→(1,1)→(0,1) with normal +Z sums to 2, which gives Left.
                signedArea += a.CrossProduct(b).DotProduct(normal);
            }

            // A zero sum, as from a degenerate loop, also gives Left.
            return signedArea >= 0
                ? RebarHookOrientation.Left
                : RebarHookOrientation.Right;
        }
    }
}
