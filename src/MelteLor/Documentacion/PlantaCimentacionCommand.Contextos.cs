/*
 * The helper types the pieces of PlantaCimentacionCommand share: the command's working context,
 * the sheet table writer, the section line and label helpers, the small holders their recursive
 * walks fill, and the cache of the lambdas their queries use (DelegateCache). Written from their
 * call sites.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using MelteLor.Ubicacion;

namespace MelteLor.Documentacion
{
    public partial class PlantaCimentacionCommand
    {
        /// <summary>
        /// What Ejecutar carries through its steps: the reference level's elevation, the plan,
        /// the codes of footings and slabs, beam sizes, and rebar grouped by host and by mesh.
        /// </summary>
        private sealed class LevelFilterContext
        {
            public double BaseZ;
            public ViewPlan ViewPlan;
            public Dictionary<ElementId, string> CodesZ = new Dictionary<ElementId, string>();
            public Dictionary<ElementId, string> CodesP = new Dictionary<ElementId, string>();
            /// <summary>Beam width and depth in centimetres, by beam id.</summary>
            public Dictionary<ElementId, (double, double)> DimensionsById = new Dictionary<ElementId, (double, double)>();
            public Dictionary<ElementId, List<Element>> porHost = new Dictionary<ElementId, List<Element>>();
            public Dictionary<ElementId, List<GridLabel>> mallas = new Dictionary<ElementId, List<GridLabel>>();

            /// <summary>Within 1 m (3.28 ft) of the reference level, as the foundations themselves.</summary>
            private bool EnBanda(BoundingBoxXYZ b) => b != null && b.Max.Z <= BaseZ + FeetPerMetre && b.Max.Z >= BaseZ - FeetPerMetre;
            /// <summary>Column boxes that cross the band of 1 m around the reference level.</summary>
            public bool IsInBand(BoundingBoxXYZ b) => b != null && b.Min.Z <= BaseZ + FeetPerMetre && b.Max.Z >= BaseZ - FeetPerMetre;
            public bool IsFootingInRange(FamilyInstance fi) => EnBanda(fi.get_BoundingBox(null));
            public bool IsFloorInRange(Floor f) => EnBanda(f.get_BoundingBox(null));
            public (double, double, double) DimensionsOf(FamilyInstance fi) { var (a, l) = DimensionsById[fi.Id]; return (a, l, 0); }
            /// <summary>The crop fits the drawing area (18–612 × 34–566 mm) at the scale.</summary>
            public bool IsCropFitting(int escala)
            {
                BoundingBoxXYZ c = ViewPlan.CropBox;
                return (c.Max.X - c.Min.X) / escala <= (612 - 18) * FeetPerMillimetre && (c.Max.Y - c.Min.Y) / escala <= (566 - 34) * FeetPerMillimetre;
            }
            public string CodeOfItem(ColumnRecord c) => CodesZ[c.Host.Id];
            public string ItemCode(ColumnRecord c) => CodesZ[c.Host.Id];
            public string PieceCode(FloorPlacement s) => CodesP[s.Floor.Id];
            public int MeshCount(ColumnRecord c) => mallas.TryGetValue(c.Host.Id, out var m) ? m.Count : 0;
            public int HostCount(ColumnRecord c) => porHost.TryGetValue(c.Host.Id, out var h) ? h.Count : 0;
        }

        /// <summary>Writes the sheet's tables: one row per call, at col offsets from OriginX, moving OriginY down.</summary>
        private sealed class LabelWriter
        {
            public Dictionary<ElementId, string> CodesZ, CodesP, CodesC;
            public LaminaVolumetria.SheetDrawer Writer;
            public double OriginX, OriginY;
            public double[] col;
            public void WriteLines(string[] valores, bool cabecera)
            {
                for (int i = 0; i < valores.Length && i < col.Length; i++)
                    Writer.DrawText(OriginX + col[i], OriginY, valores[i], 2.5, cabecera);
                OriginY -= 5;
            }
            public string ItemCode(ColumnRecord c) => CodesZ[c.Host.Id];
            public string PieceCode(FloorPlacement s) => CodesP[s.Floor.Id];
            public string BeamCode(BeamItem b) => CodesC[b.Foundation.Id];
        }

        /// <summary>The footing a section shows: its frame, the paper scale and the section view.</summary>
        private sealed class LineGenerator
        {
            public Document doc;
            public ElementId LevelId;
            public FoundationFrame Frame;
            public double MillimeterScale;
            public ViewSection Section;
            /// <summary>The two plan corners of the footing's end on side s (±1) along AxisX.</summary>
            public IEnumerable<XYZ> BuildEndpoints(double s)
            {
                XYZ extremo = Frame.Centro + Frame.AxisX * (s * Frame.SizeX / 2);
                yield return extremo + Frame.AxisY * (Frame.SizeY / 2);
                yield return extremo - Frame.AxisY * (Frame.SizeY / 2);
            }
        }

        /// <summary>
        /// Places the level marks of a section: crop X runs across the view and Y is the height
        /// above the crop origin; marks go from StartX outwards on side lado.
        /// </summary>
        private sealed class TextPlacer
        {
            public LineGenerator Context;
            public Transform Transform, InverseTransform;
            public int lado;
            public double StartX;
            public double XOfPoint(XYZ p) => InverseTransform.OfPoint(p).X;
            public XYZ PointAt(double u, double z) => Transform.OfPoint(new XYZ(u, z - Transform.Origin.Z, 0));
            /// <summary>A 12 mm tick at height z and the text beside it, above the tick or, when bajo, below it.</summary>
            public void DrawLabel(string texto, double z, bool bajo)
            {
                double m = Context.MillimeterScale;
                CreateDetailLine(Context.doc, Context.Section, PointAt(StartX, z), PointAt(StartX + lado * 12 * m, z));
                CreateTextNote(Context.doc, Context.Section, PointAt(StartX + lado * 2 * m, z + (bajo ? -1 : 1) * m), texto, Context.LevelId,
                    bajo ? VerticalTextAlignment.Top : VerticalTextAlignment.Bottom, 0, lado > 0 ? HorizontalTextAlignment.Left : HorizontalTextAlignment.Right);
            }
        }

        /// <summary>The level to measure a footing top against (zTope).</summary>
        private sealed class LevelSelector
        {
            public double zTope;
            public bool IsAboveTop(Level l) => l.ProjectElevation >= zTope - 0.01;
            public double DistanceFromTop(Level l) => Math.Abs(l.ProjectElevation - zTope);
        }

        private sealed class WallHideChecker
        {
            public View View;
            public bool CanHide(Wall w) => w.CanBeHidden(View);
        }

        /// <summary>Continuation sheets of index TargetIndex, as CreateOverflowSheets tags them.</summary>
        private sealed class SheetCounter
        {
            public int TargetIndex;
            public bool MatchesSheet(ViewSheet s) => LaminaVolumetria.IsMatchingSheet(s, SheetSuffix(TargetIndex), SheetTitle(TargetIndex), true);
        }

        private struct EdgeContext
        {
            public PlanarFace cara;
            public List<Curve> ejes, bordes;
            public List<BoundingBoxXYZ> columnas;
            public double ZCoord;
        }

        private struct PointCollector { public List<XYZ> Points; }
        private struct DocumentContext { public Document doc; public View ViewPlan; }

        /// <summary>The mesh label texts of one axis (0 = X, 1 = Y) of a footing; none without meshes.</summary>
        private static List<string> BarrasSeccion(List<GridLabel> malla, int eje)
            => malla?.Where(c => c.Axis == eje).Select(c => c.Texto).Distinct().ToList() ?? new List<string>();

        /// <summary>The small lambdas the queries of the pieces use, kept once.</summary>
        private sealed class DelegateCache
        {
            public static readonly DelegateCache Instance = new DelegateCache();
            public (double, double, double) GetCuboidDimensions(ColumnRecord c) => (c.Width, c.Length, c.Height);
            public (double, double, double) GetBoxDimensions(BeamItem b) => (b.Ancho, b.Alto, 0);
            public (double, double, double) GetSlabDimensions(FloorPlacement s) => (Math.Round(s.Espesor, 3), 0, 0);
            /// <summary>Beam width across its axis and depth, in centimetres, from its box.</summary>
            public (double, double) GetFamilyInstanceSize(FamilyInstance fi)
            {
                BoundingBoxXYZ bb = fi.get_BoundingBox(null);
                if (bb == null) return (0, 0);
                XYZ d = fi.Location is LocationCurve lc && lc.Curve is Line ln ? new XYZ(ln.Direction.X, ln.Direction.Y, 0).Normalize() : XYZ.BasisX;
                XYZ n = new XYZ(-d.Y, d.X, 0);
                var esquinas = new[] { bb.Min, bb.Max, new XYZ(bb.Min.X, bb.Max.Y, 0), new XYZ(bb.Max.X, bb.Min.Y, 0) };
                double ancho = esquinas.Max(p => p.DotProduct(n)) - esquinas.Min(p => p.DotProduct(n));
                return (Math.Round(ancho / FeetPerMetre * 100), Math.Round((bb.Max.Z - bb.Min.Z) / FeetPerMetre * 100));
            }
            public string GetSlabLabel(FloorPlacement s) => s.Floor.Document?.GetElement(s.Floor.GetTypeId())?.Name ?? s.Floor.Name;
            public bool IsSectionFamily(ViewFamilyType t) => t.ViewFamily == ViewFamily.Section;
            public bool IsPlanFamily(ViewFamilyType t) => t.ViewFamily == ViewFamily.StructuralPlan || t.ViewFamily == ViewFamily.FloorPlan;
            public int GetFamilyTypeOrder(ViewFamilyType t) => t.ViewFamily == ViewFamily.StructuralPlan ? 0 : 1;
            public bool IsPlanMatch(ViewPlan v) => !v.IsTemplate && v.Name.StartsWith(Resources.Messages.ByJ(), StringComparison.Ordinal);
            public bool IsSectionMatch(ViewSection v) => !v.IsTemplate && v.Name.StartsWith(Resources.Messages.VistaDetalle(), StringComparison.Ordinal);
            public double GetCuboidFondo(ColumnRecord c) => c.Fondo;
            public double GetCuboidFondoB(ColumnRecord c) => c.Fondo;
            public double GetRoundedFondo(ColumnRecord c) => Math.Round(c.Fondo, 2);
            public double GetBoxFondo(BeamItem b) => b.Fondo;
            public double GetSlabFondo(FloorPlacement s) => s.Fondo;
            public long GetCuboidId(ColumnRecord c) => c.Host.Id.Value;
            public string GetPlacementLabel((FamilyInstance col, double av, double esp, XYZ pt, XYZ ejeY) z) => z.col.Symbol?.Name ?? z.col.Name;
            public string GetSlabGroupKey(IGrouping<string, FloorPlacement> g) => string.Format("{0} ({1})", g.Key, g.Count());
            public string GetCuboidKey(IGrouping<string, ColumnRecord> g)
                => string.Format("{0}: {1} × {2} × {3} ({4})", g.Key, FormatNumber(g.First().Width), FormatNumber(g.First().Length), FormatNumber(g.First().Height), g.Count());
            public bool IsFloor(ColumnRecord c) => c.Host is Floor;
            public string GetSectionCodigo(FootingRecord r) => r.Codigo;
            public bool IsBelowProject(Level l) => l.ProjectElevation <= 0;
            public bool IsNonBearingWall(Wall w) => w.StructuralUsage == StructuralWallUsage.NonBearing;
            public BoundingBoxXYZ GetBoundingBox(Element e) => e.get_BoundingBox(null);
            public double PieceArea(FloorPlacement s) => s.Area;
            public double PieceDepth(FloorPlacement s) => s.Fondo;
            public double BeamLength(BeamItem b) => b.Largo;
            public double BeamDepth(BeamItem b) => b.Fondo;
        }
    }
}
