/*
 * Helpers for the importer: a floor filter that matches floors either by label or by whether a
 * plan point falls inside them, a builder that turns coordinate pairs into model points at one
 * shared elevation, and static delegate slots for contour processing.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace MelteLor.Etabs
{
    public static partial class ImportadorEtabs
    {
        private sealed partial class FloorFilter
        {
            internal bool MatchesSuffix(KeyValuePair<string, Floor> t)
            {
                return ExtractLabelName(t.Key) == sufijo;
            }

            internal bool ContainsPoint(Floor t)
            {
                BoundingBoxXYZ u = t.get_BoundingBox(null);
                // A floor with no bounding box never matches; the test is inclusive, so a point on
                // an edge counts, and it ignores Z.
                return u != null && PointX >= u.Min.X && PointX <= u.Max.X && PointY >= u.Min.Y && PointY <= u.Max.Y;
            }
        }

        private sealed class LoopBuilder
        {
            public double Elevation;

            internal XYZ ToXYZ((double, double) q)
            {
                // Both coordinates are scaled by feet per metre, and Z comes from Elevation, so
                // Elevation must be set before points are built.
                return new XYZ(q.Item1 * 3.280839895013123, q.Item2 * 3.280839895013123, Elevation);
            }
        }

        private static class ContourDelegates
        {
            public static Func<string, bool> StringPredicate;
            public static Func<char, bool> CharPredicate;
            public static Func<List<(double, double)>, List<(double, double)>> PointListTransform;
        }
    }
}
