/*
 * The parts of LaminaEscalerasCommand its pieces call but no piece holds, written from their
 * call sites and comments: the stair ordering and grouping keys, the unrolled-tread mapping, the
 * small filters and holders the pieces bind, the rebar samples of a section and the cache of the
 * lambdas the queries use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Geometry;

namespace MelteLor.Documentacion
{
    public partial class LaminaEscalerasCommand
    {
        // Stairs are ordered bottom-up by the lowest corner of their box, then by X and Y.
        private static double GetStairsMinZ(Stairs s) => s.get_BoundingBox(null)?.Min.Z ?? 0;
        private static double GetStairsMinX(Stairs s) => s.get_BoundingBox(null)?.Min.X ?? 0;
        private static double GetStairsMinY(Stairs s) => s.get_BoundingBox(null)?.Min.Y ?? 0;

        /// <summary>
        /// Flights that draw the same: curved or straight, risers, treads, and going and riser
        /// to the millimetre.
        /// </summary>
        private static (int, int, double, double, double) GetRunKey(StairFlight t)
            => (t.Curvo ? 1 : 0, t.Contrapasos, t.Huellas.Count, Math.Round(t.Projection * 304.8), Math.Round(t.CenterProjection * 304.8));

        private static int GetRebarCount(StairFlight t) => t.Acero.Count;

        private static bool IsRebarCountZero(StairEntry e) => e.NAcero == 0;

        /// <summary>
        /// Rebar samples in a section: the bars of the flight and its landings that lie within the
        /// view's depth are drawn as detail lines over the concrete, and their extent joins the
        /// annotation boxes. Returns whether any bar was drawn.
        /// </summary>
        private static bool DrawRebarSamples(Document doc, CircleContext c, StairFlight tramo, int lado, List<(double, double, double, double)> cajas)
        {
            bool alguna = false;
            foreach (Rebar barra in tramo.Acero.Concat(tramo.Descansos.SelectMany(d => d.Acero)))
            {
                foreach (RebarPositionTools.BarPosition posicion in RebarPositionTools.EnumerateBarPositions(barra))
                {
                    Line linea = RebarPositionTools.GetLongestCenterline(posicion);
                    if (linea == null) continue;
                    XYZ p0 = linea.GetEndPoint(0), p1 = linea.GetEndPoint(1);
                    double s0 = c.ProjectOnY(p0), s1 = c.ProjectOnY(p1);
                    if (Math.Max(s0, s1) < -0.01 || Math.Min(s0, s1) > c.Prof + 0.01) continue;
                    double x0 = c.ProjectOnX(p0), z0 = c.ProjectOnZ(p0), x1 = c.ProjectOnX(p1), z1 = c.ProjectOnZ(p1);
                    CreateDetailLine(doc, c.View, c.PointAt(x0, z0), c.PointAt(x1, z1), null);
                    cajas.Add((Math.Min(x0, x1), Math.Min(z0, z1), Math.Max(x0, x1), Math.Max(z0, z1)));
                    alguna = true;
                }
            }
            return alguna;
        }

        /// <summary>Maps a helical tread to unrolled coordinates: length along the path (Scale times the angle) and its elevation.</summary>
        private sealed class SectionFactory
        {
            public double Scale;
            public StairCenter CreateSection(SpiralStairGeometry.FootprintStrip h)
            {
                double x0 = Scale * h.StartOffset, x1 = Scale * (h.StartOffset + h.Span);
                return new StairCenter(h.Elevation, new XYZ((x0 + x1) / 2, 0, h.Elevation), x0, x1);
            }
        }

        /// <summary>The flight a section is drawn for.</summary>
        private sealed class SectionBuilder
        {
            public StairFlight StepRef;
            public double ProjectOnDepth(XYZ p) => p.DotProduct(StepRef.Direction);
            public double ProjectOnDepthAlt(XYZ p) => p.DotProduct(StepRef.Direction);
            public bool IsOtherStep(StairFlight t) => t != StepRef;
            public string DescribeStep(StairFlight t) => FormatOrdinal(t.Numero);
        }

        private sealed class HiddenElementFilter
        {
            public View View;
            public bool CanBeHiddenIn(Element e) => e.CanBeHidden(View);
        }

        /// <summary>The heights marked on a flight, measured from cero; conCota holds the points whose spot elevation was kept.</summary>
        private sealed class DimensionContext
        {
            public double cero;
            public HashSet<int> conCota;
            /// <summary>A height that needs millimetres (not a whole centimetre) asks for the precise spot type.</summary>
            public bool IsListedDimension((double z, double p, bool c) punto)
            {
                double cm = (punto.z - cero) / FeetPerMeter * 100;
                return Math.Abs(cm - Math.Round(cm)) > 0.05;
            }
            public bool IsListedDimension((int i, SpotDimension d, double dz) cota) => conCota.Contains(cota.i);
        }

        /// <summary>A landing or run face at the point's elevation that holds the point.</summary>
        private sealed class FaceNearPointFilter
        {
            public double Elevation;
            public XYZ punto;
            public bool IsFaceNearby((double z, PlanarFace cara, Reference cr) f) => Math.Abs(f.z - Elevation) < 0.003 && IsPointOnFace(f.cara, punto);
        }

        private sealed class SpotTypeFilter
        {
            public string nombre;
            public bool HasTypeName(SpotDimensionType t) => t.Name == nombre;
        }

        private struct EdgeHolder { public StairFlight Edge; }
        private struct FaceHolder { public List<(double z, PlanarFace cara, Reference cr)> caras; }
        private struct SolidCollector { public List<Solid> res; }

        /// <summary>The horizontal position of points in the section, for the rebar labels.</summary>
        private sealed class ProfileHeights
        {
            public CircleContext Profile;
            public StairFlight StepRef;
            public double ProfileHeight(XYZ p) => Profile.ProjectOnX(p);
            public double ProfileHeightAlt(XYZ p) => Profile.ProjectOnX(p);
        }

        /// <summary>A landing's labels hang under the landing's bottom; the flight's under the bar.</summary>
        private sealed class ClearanceCalc
        {
            public ProfileHeights ProfileContext;
            public Landing RunRef;
            public double ClampClearance(double x, double y) => RunRef == null ? y : Math.Min(y, RunRef.Zmin - ProfileContext.Profile.Origin.Z);
        }

        private sealed class LabelSize { public double alto, ancho; }

        /// <summary>A label centred at CenterX hanging from BaseY, and its leader (raya).</summary>
        private sealed class LabelPlacement
        {
            public LabelSize OpeningSize;
            public double CenterX, BaseY;
            public (double MinX, double MinY, double MaxX, double MaxY) raya;
            private static bool Cruzan((double, double, double, double) a, (double, double, double, double) b)
                => a.Item1 < b.Item3 && b.Item1 < a.Item3 && a.Item2 < b.Item4 && b.Item2 < a.Item4;
            public bool IsInsideOpening((double, double, double, double) caja)
                => Cruzan((CenterX - OpeningSize.ancho / 2, BaseY - OpeningSize.alto, CenterX + OpeningSize.ancho / 2, BaseY), caja);
            public bool IsInsideRay((double, double, double, double) caja) => Cruzan(raya, caja);
        }

        /// <summary>Collects the tread polygon of a flight, with the tread index of each point.</summary>
        private sealed class ProfileBuilder
        {
            public double Tolerance;
            public List<StairCenter> Steps;
            public List<(double, double)> Points;
            public Dictionary<int, int> deHuella;
            public bool IsLeftOfStart((double, double, double) m) => m.Item1 < Steps[0].StartX;
            public bool IsRightOfEnd((double, double, double) m) => m.Item1 > Steps[Steps.Count - 1].EndX;
            /// <summary>Adds the point unless it repeats the last one; a tread index (≥ 0) records where that tread starts.</summary>
            public void AddPoint(double x, double z, int huella)
            {
                if (Points.Count > 0 && Math.Abs(Points[Points.Count - 1].Item1 - x) < Tolerance && Math.Abs(Points[Points.Count - 1].Item2 - z) < Tolerance)
                {
                    if (huella >= 0) deHuella[huella] = Points.Count - 1;
                    return;
                }
                if (huella >= 0) deHuella[huella] = Points.Count;
                Points.Add((x, z));
            }
        }

        private sealed class StepAnchor { public double StartX; }

        private sealed class StepRange
        {
            public StepAnchor Anchor;
            public double EndX;
            public bool IsWithinRange((double, double, double) m) => m.Item1 >= Anchor.StartX && m.Item1 <= EndX;
        }

        /// <summary>A curved flight unrolled: along the path (angle times Ratio) and height over the section's origin.</summary>
        private sealed class LaminaContext
        {
            public CircleContext Layout;
            public List<(double x, double y)> fondo;
            public SpiralStairGeometry Mapper;
            public double Ratio;
            public (double u, double v) ToProfilePoint(XYZ p) => (Mapper.NormalizedAngle(p) * Ratio, p.Z - Layout.Origin.Z);
            public double ToleranceDelta((Rebar r, RebarPositionTools.BarPosition s, List<XYZ> P, XYZ Hat) b) => Math.Abs(Mapper.DistanceFromCenter(b.Hat) - Ratio);
            public double ProjectedValue((Rebar r, RebarPositionTools.BarPosition s, List<XYZ> P, XYZ Hat) b) => Mapper.NormalizedAngle(b.Hat) * Ratio;
            /// <summary>The label base, kept under the concrete's bottom (fondo) at x.</summary>
            public double ClampToBase(double x, double y)
            {
                if (fondo == null || fondo.Count == 0) return y;
                for (int i = 1; i < fondo.Count; i++)
                {
                    var (xa, ya) = fondo[i - 1];
                    var (xb, yb) = fondo[i];
                    if ((x - xa) * (x - xb) <= 0 && Math.Abs(xb - xa) > 1e-9)
                        return Math.Min(y, ya + (yb - ya) * (x - xa) / (xb - xa));
                }
                return y;
            }
        }

        private sealed class RegionStyle
        {
            public string nombre;
            public bool MatchesName(FilledRegionType t) => t.Name == nombre;
        }

        private sealed class LevelBelowFilter
        {
            public BoundingBoxXYZ Bounds;
            public bool IsAtOrBelowBase(Level n) => n.ProjectElevation <= Bounds.Min.Z + 0.01;
        }

        /// <summary>The small lambdas the queries of the pieces use, kept once.</summary>
        private sealed class DelegateCache
        {
            public static readonly DelegateCache Instance = new DelegateCache();
            /// <summary>Views a previous run made: their names start with the command's view prefix.</summary>
            public bool IsPlanLikeViewNamed(View v) => !v.IsTemplate && v.Name.StartsWith(Resources.Messages.bEN(), StringComparison.Ordinal);
            public ElementId ViewId(View v) => v.Id;
            /// <summary>Notes owned by those views.</summary>
            public bool IsInPlanLikeView(TextNote n) => n.Document?.GetElement(n.OwnerViewId) is View v && IsPlanLikeViewNamed(v);
            public ElementId TextNoteId(TextNote n) => n.Id;
            public string NumberLabel(StairFlight t) => FormatOrdinal(t.Numero);
            public IEnumerable<Rebar> RebarsOfStep(StairFlight t) => t.Acero;
            public IEnumerable<Rebar> RebarsOfRun(Landing l) => l.Acero;
            public Element RunElement(Landing l) => l.LandingElement;
            // Boxes (x0, z0, x1, z1).
            public double BottomValue((double, double, double, double) c) => c.Item2;
            public double LeftValue((double, double, double, double) c) => c.Item1;
            public double MinX((double, double, double, double) c) => c.Item1;
            public double MaxX((double, double, double, double) c) => c.Item3;
            public double MinZ((double, double, double, double) c) => c.Item2;
            public double TopValue((double, double, double, double) c) => c.Item4;
            public double EndY((double, double, double, double) c) => c.Item2;
            public double LeftBound((double, double, double, double) c) => c.Item1;
            public double LeftEdge((double, double, double, double) c) => c.Item1;
            public double RightBound((double, double, double, double) c) => c.Item3;
            public double BottomEdge((double, double, double, double) c) => c.Item2;
            public double TopBound((double, double, double, double) c) => c.Item4;
            public double CenterX((double, double, double, double) c) => (c.Item1 + c.Item3) / 2;
            // Samples (x, bottom, top) of the concrete along the unrolled path.
            public double StartLandingTop((double, double, double) m) => m.Item3;
            public double EndLandingTop((double, double, double) m) => m.Item3;
            public (double, double) UndersidePoint((double, double, double) m) => (m.Item1, m.Item2);
            public double WindowTop((double, double, double) m) => m.Item3;
            public double WindowBottom((double, double, double) m) => m.Item2;
            public int TextLength(string s) => s.Length;
            public bool IsWallNamedLike(Wall w) => FormworkTools.ContainsKeyword(w.WallType?.Name);
            public bool IsFloorAllowed(Floor f) => FormworkTools.ContainsKeyword(f.Document?.GetElement(f.GetTypeId())?.Name);
            public ElementId ElementId(Element e) => e.Id;
            public bool IsLevelSpotType(SpotDimensionType t) => t.StyleType == DimensionStyleType.SpotElevation;
            public bool IsLinearStyle(DimensionType t) => t.StyleType == DimensionStyleType.Linear;
            public bool HasNamedDimensionType(DimensionType t) => t.Name == Resources.Messages.DimensionTypeName();
            public (Rebar, Landing) PairWithNoRun(Rebar r) => (r, null);
            public IEnumerable<(Rebar, Landing)> PairRebarsWithRun(Landing d) => d.Acero.Select(r => (r, d));
            /// <summary>Longitudinal bars first, then the others by their role text.</summary>
            public int RolCode(LaminaGroup g) => g.Rol == Resources.Messages.bEZ() ? 0 : g.Rol == Resources.Messages.gc() ? 1 : 2;
        }
    }
}
