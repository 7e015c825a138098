/*
 * Helpers for the importer: a floor filter that matches floors either by label or by whether a
 * plan point falls inside them, a builder that turns coordinate pairs into model points at one
 * shared elevation, and static delegate slots for contour processing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
                return new XYZ(q.Item1 * FeetPerMeter, q.Item2 * FeetPerMeter, Elevation);
            }
        }

        private static class ContourDelegates
        {
            public static Func<string, bool> StringPredicate;
            public static Func<char, bool> CharPredicate;
            public static Func<List<(double, double)>, List<(double, double)>> PointListTransform;
        }

        /// <summary>
        /// The delegates the import steps pass to LINQ and to ImportBatch: one shared instance, and
        /// static slots for the predicates that are built once.
        /// </summary>
        private sealed partial class DelegateCache
        {
            public static readonly DelegateCache Instance = new DelegateCache();
            public static Func<FamilySymbol, bool>? HasFamilyFilter, NotInPlaceFilter, StructuralFirstKey;
            public static Func<Parameter, bool>? DoubleParameterFilter;
            public static Func<ValueTuple<double, double>, bool>? PairDeviationWithinTest;
            public static Func<ValueTuple<double, double>, double>? PairAbsDiffSelector;

            private static XYZ Plan(double x, double y) => new XYZ(x * FeetPerMeter, y * FeetPerMeter, 0);

            internal LectorE2k.SeccionPortico GetColumnSection(LectorE2k.Columna c) => c.Seccion;
            internal bool IsContourSection(LectorE2k.SeccionPortico s) => s.Forma == LectorE2k.Forma.Contorno;
            internal string GetSectionName(LectorE2k.SeccionPortico s) => s.Nombre;

            // Labels name the item and its story in progress and warning texts; points are plan
            // centres in feet at Z = 0, as GetElementCenter gives them for existing elements.
            internal string BuildColumnLabel(LectorE2k.Columna c) => c.Id + " · " + c.Piso;
            internal XYZ BuildColumnPoint(LectorE2k.Columna c) => Plan(c.X, c.Y);
            internal string BuildColumnLabelShort(LectorE2k.Columna c) => c.Id;
            internal XYZ BuildColumnPointAlt(LectorE2k.Columna c) => Plan(c.X, c.Y);
            internal string BuildPointItemLabel(PlacedForm f) => f.Id + " · " + f.Piso;
            internal XYZ BuildPointItemPoint(PlacedForm f) => Plan(f.X, f.Y);
            internal string BuildBeamLabel(LectorE2k.Viga v) => v.Id + " · " + v.Piso;
            internal XYZ BuildBeamPoint(LectorE2k.Viga v) => Plan((v.X1 + v.X2) / 2, (v.Y1 + v.Y2) / 2);
            internal string BuildBeamLabelAlt(LectorE2k.Viga v) => v.Id + " · " + v.Piso;
            internal XYZ BuildBeamPointAlt(LectorE2k.Viga v) => Plan((v.X1 + v.X2) / 2, (v.Y1 + v.Y2) / 2);
            internal string BuildPlateLabel(LectorE2k.Placa p) => p.Id + " · " + p.Piso;
            internal XYZ BuildPlatePoint(LectorE2k.Placa p) => Plan((p.X1 + p.X2) / 2, (p.Y1 + p.Y2) / 2);
            internal string BuildPlateLabelAlt(LectorE2k.Placa p) => p.Id + " · " + p.Piso;
            internal XYZ BuildPlatePointAlt(LectorE2k.Placa p) => Plan((p.X1 + p.X2) / 2, (p.Y1 + p.Y2) / 2);
            internal string BuildSlabLabel(LectorE2k.Losa l) => l.Id + " · " + l.Piso;
            internal XYZ BuildSlabPoint(LectorE2k.Losa l) => PuntoMedio(l.Contorno);
            internal string BuildOpeningLabel(LectorE2k.Abertura a) => a.Id + " · " + a.Piso;

            // Floors are paired with their comment, which holds the key they were created with.
            internal (Floor, string?) PairFloorWithName(Floor f) => (f, f.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString());
            internal bool HasEtabsLabel((Floor, string?) p) => IsEtabsLabel(p.Item2);
            internal string GetFloorEntryName((Floor, string?) p) => p.Item2!;

            internal string GetLevelName(Level l) => l.Name;
            internal bool IsViewFamilyMatch(ViewFamilyType v) => v.ViewFamily == ViewFamily.FloorPlan;
            internal string GetGridName(Grid g) => g.Name;

            internal string JoinPairList(List<(double, double)> l) =>
                string.Join(";", l.Select(q => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.####},{1:0.####}", q.Item1, q.Item2)));
            internal string GetPlatePier(LectorE2k.Placa p) => p.Pier;

            // Loadable families only, not in-place ones; structural ones are tried first.
            internal bool HasFamily(FamilySymbol s) => s.Family != null;
            internal bool IsNotInPlace(FamilySymbol s) => !s.Family.IsInPlace;
            internal bool IsStructural(FamilySymbol s) => IsStructuralFamily(s);
            internal bool IsDoubleParameter(Parameter p) => p != null && p.StorageType == StorageType.Double;

            // Catalog dimensions within 3 % of the reference, as PrefixValueFilter compares one.
            internal bool IsWithinTolerance(ValueTuple<double, double> q) => Math.Abs(q.Item1 - q.Item2) <= 0.03 * Math.Abs(q.Item2);
            internal double GetAbsDifference(ValueTuple<double, double> q) => Math.Abs(q.Item1 - q.Item2);
        }

        /// <summary>
        /// Last step of the import: joins the geometry of the imported concrete columns, beams,
        /// walls and floors whose boxes touch, and counts each join in Uniones.
        /// </summary>
        private static void ImportAllSections(Document doc, Resultado r)
        {
            var c = new ElementCollector { doc = doc };
            List<Element> elementos = new[] { BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors }
                .SelectMany(c.CollectElements).ToList();
            var cajas = elementos.Select(e => e.get_BoundingBox(null)).ToList();
            for (int i = 0; i < elementos.Count; i++)
                for (int j = i + 1; j < elementos.Count; j++)
                {
                    BoundingBoxXYZ a = cajas[i], b = cajas[j];
                    if (a == null || b == null || a.Min.X > b.Max.X + 0.01 || b.Min.X > a.Max.X + 0.01 || a.Min.Y > b.Max.Y + 0.01 || b.Min.Y > a.Max.Y + 0.01
                        || a.Min.Z > b.Max.Z + 0.01 || b.Min.Z > a.Max.Z + 0.01 || JoinGeometryUtils.AreElementsJoined(doc, elementos[i], elementos[j])) continue;
                    try
                    {
                        JoinGeometryUtils.JoinGeometry(doc, elementos[i], elementos[j]);
                        r.Uniones++;
                    }
                    catch (Exception)
                    {
                        // Elements that cannot be joined stay as they are.
                    }
                }
        }
    }
}
