/*
 * The helper types the pieces of PlantasEncofradoCommand share: the filters and holders their
 * queries and recursive walks pass around, the label layout along a beam, and the cache of the
 * small lambdas the queries use (DelegateCache, BoundingBoxCache). Written from their call sites.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using MelteLor.Ubicacion;

namespace MelteLor.Documentacion
{
    public partial class PlantasEncofradoCommand
    {
        /// <summary>Levels above the base: more than Tolerance over BaseElevation.</summary>
        private sealed class AboveBaseFilter
        {
            public double BaseElevation;
            public double Tolerance;
            public bool IsAboveLevelBase(Level l) => l.ProjectElevation > BaseElevation + Tolerance;
        }

        /// <summary>
        /// One beam or slab being assigned to a level: its elevation span (bajo, alto) and the
        /// chosen level's elevation; all tests use the base filter's tolerance.
        /// </summary>
        private sealed class ElementContext
        {
            public AboveBaseFilter BaseFilter;
            public double bajo, alto, TargetElevation;
            public bool IsNearLower(Level l) => Math.Abs(alto - l.ProjectElevation) <= BaseFilter.Tolerance;
            public double LowerDistance(Level l) => Math.Abs(alto - l.ProjectElevation);
            public bool IsBelowUpper(Level l) => l.ProjectElevation <= alto + BaseFilter.Tolerance;
            public bool IsNearTarget(ColumnContext p) => Math.Abs(p.Nivel.ProjectElevation - TargetElevation) <= BaseFilter.Tolerance;
            public double TargetDistance(ColumnContext p) => Math.Abs(p.Nivel.ProjectElevation - TargetElevation);
            /// <summary>Columns that reach the level from below: top within the tolerance under it or above, bottom under it.</summary>
            public bool IsWithinTargetBand(FamilyInstance c)
            {
                BoundingBoxXYZ bb = c.get_BoundingBox(null);
                return bb != null && bb.Max.Z >= TargetElevation - BaseFilter.Tolerance && bb.Min.Z < TargetElevation;
            }
        }

        private sealed class FloorGeometryResolver
        {
            public Floor Floor;
            public GeometryObject GetFaceGeometry(Reference r) => Floor.GetGeometryObjectFromReference(r);
        }

        /// <summary>Top faces at least half as large as the largest one (mayor).</summary>
        private sealed class FaceMaxContext
        {
            public double mayor;
            public bool IsLargeFace(Face f) => f.Area >= mayor * 0.5;
        }

        private struct BestFaceResult { public PlanarFace mejor; }
        private struct BestFaceHolder { public PlanarFace mejor; }
        private struct EdgePointCollector { public List<XYZ> Points; }
        private struct FaceCollector { public List<Face> caras; }
        private struct RebarHolder { public Rebar Rebar; }
        private struct DrawingHolder { public LaminaVolumetria.SheetDrawer Drawing; }
        private struct CategoryOverrideContext { public Document doc; public View View; }

        /// <summary>Top faces of the level's slabs at its elevation, with per-slab rise and joist bands.</summary>
        private struct FloorFaceSearch
        {
            public double Elevation;
            public List<(Floor, Face)> caras;
            public Dictionary<ElementId, double> sube;
            public Dictionary<ElementId, List<(XYZ, XYZ, XYZ, int)>> viguetas;
        }

        /// <summary>A family of parallel grids, by its canonical direction.</summary>
        private sealed class GridDirection
        {
            public XYZ Normal;
            public bool IsHorizontalNormal((XYZ, XYZ, List<double>) familia) => Math.Abs(familia.Item1.DotProduct(Normal)) > 0.999;
        }

        private struct ScaleOptions { public List<ViewPlan> vistas; public int[] escalas; }

        /// <summary>The smallest frame, in sheet millimetres.</summary>
        private sealed class SheetSizeLimits { public double anchoMm, altoMm; }

        /// <summary>A view fits when its crop, at Scale, is no larger than the frame.</summary>
        private sealed class ScaleCandidate
        {
            public SheetSizeLimits Limits;
            public int Scale;
            public bool FitsLimits(ViewPlan v)
            {
                BoundingBoxXYZ c = v.CropBox;
                return (c.Max.X - c.Min.X) / Scale <= Limits.anchoMm * FeetPerMillimeter
                    && (c.Max.Y - c.Min.Y) / Scale <= Limits.altoMm * FeetPerMillimeter;
            }
        }

        /// <summary>What beam labels share: the occupied boxes (the caller's list), the fixed
        /// column boxes and column labels, the text type and the height of one text line.</summary>
        private struct LabelLayoutState
        {
            public List<BoundingBox> ocupadas, fijas, rotulosColumna;
            public ElementId tipoTexto;
            public Document doc;
            public ViewPlan View;
            public int escala;
            public double altoT;
        }

        /// <summary>
        /// One beam in plan: its axis (Direction, Normal), midpoint and origin at the level, the
        /// gap from the axis to the text (Spacing) and the span of its outline along the axis.
        /// </summary>
        private sealed class LabelGeometry
        {
            public XYZ Direction, Normal, medio, Origin;
            public double Spacing, MinPosition, MaxPosition;

            public double ProjectAlongDirection(XYZ p) => new XYZ(p.X - Origin.X, p.Y - Origin.Y, 0).DotProduct(Direction);
            public double ProjectFromCenter(XYZ p) => new XYZ(p.X - medio.X, p.Y - medio.Y, 0).DotProduct(Direction);

            /// <summary>The label's box in plan: ancho along the axis, one text line across it, on side lado.</summary>
            private BoundingBox Caja(double ancho, double desp, int lado, double alto)
            {
                XYZ c = Origin + Direction * desp + Normal * (lado * (Spacing + alto / 2));
                XYZ a = Direction * (ancho / 2), b = Normal * (alto / 2);
                return BoundingBox.FromPoints(new[] { c + a + b, c + a - b, c - a + b, c - a - b });
            }

            /// <summary>
            /// Tries offsets from the middle of the beam outwards, in steps of a quarter of the
            /// label, on each side in turn; the first whose box meets no occupied, fixed or column
            /// label box wins. Null when the beam has no free slot.
            /// </summary>
            public (double, int)? FindFreeSlot(double ancho, int[] lados, ref LabelLayoutState estado)
            {
                double libre = Math.Max(0, (MaxPosition - MinPosition - ancho) / 2);
                double paso = Math.Max(ancho / 4, 1e-3);
                for (double d = 0; d <= libre + 1e-9; d += paso)
                    foreach (double desp in d == 0 ? new[] { 0.0 } : new[] { d, -d })
                        foreach (int lado in lados)
                        {
                            BoundingBox caja = Caja(ancho, desp, lado, estado.altoT);
                            if (!estado.ocupadas.Concat(estado.fijas).Concat(estado.rotulosColumna).Any(caja.Overlaps))
                                return (desp, lado);
                        }
                return null;
            }

            /// <summary>Writes the note along the beam at the slot and records its box as occupied.</summary>
            public void PlaceNote(string texto, double desp, int lado, ref LabelLayoutState estado)
            {
                double ancho = CreateSheets(texto, 2.2, false, estado.escala).Ancho;
                XYZ punto = Origin + Direction * desp + Normal * (lado * (Spacing + estado.altoT / 2));
                TextNote.Create(estado.doc, estado.View.Id, punto, texto, new TextNoteOptions(estado.tipoTexto)
                {
                    HorizontalAlignment = HorizontalTextAlignment.Center,
                    VerticalAlignment = VerticalTextAlignment.Middle,
                    Rotation = Math.Atan2(Direction.Y, Direction.X),
                });
                estado.ocupadas.Add(Caja(ancho, desp, lado, estado.altoT));
            }
        }

        /// <summary>
        /// Solid cut fill for the columns and walls the plan cuts, and the sloped slabs
        /// halftoned, since DrawVisibleEdges redraws their outline in its own style.
        /// </summary>
        private static void ApplyGraphicOverrides(Document doc, ViewPlan vista, ColumnContext planta, ElementId relleno, HashSet<ElementId> inclinados)
        {
            CategoryOverrideContext ctx;
            ctx.doc = doc;
            ctx.View = vista;
            OverrideGraphicSettings corte = new OverrideGraphicSettings()
                .SetCutForegroundPatternId(relleno).SetCutForegroundPatternColor(new Color(0, 0, 0)).SetCutForegroundPatternVisible(true);
            ApplyCategoryOverride(BuiltInCategory.OST_StructuralColumns, corte, ref ctx);
            ApplyCategoryOverride(BuiltInCategory.OST_Walls, corte, ref ctx);
            foreach (Floor losa in planta.Losas.Where(l => inclinados.Contains(l.Id)))
            {
                try { vista.SetElementOverrides(losa.Id, new OverrideGraphicSettings().SetHalftone(true)); }
                catch (Exception) { }
            }
        }

        /// <summary>The small lambdas the queries of the pieces use, kept once.</summary>
        private sealed class DelegateCache
        {
            public static readonly DelegateCache Instance = new DelegateCache();
            public IEnumerable<(Floor, Face)> GetTopFaces(Floor losa) => PlantasEncofradoCommand.GetTopFaces(losa).Select(f => (losa, f));
            public bool HasSuggested(ColumnContext c) => c.Sugeridos > 0;
            public bool HasInclined(ColumnContext c) => c.Inclinados > 0;
            public double GetPairValue((double, XYZ) par) => par.Item1;
            /// <summary>Width of a frame (x0, y0, x1, y1).</summary>
            public double GetFrameWidth((double, double, double, double) r) => r.Item3 - r.Item1;
            /// <summary>Height of a frame (x0, y0, x1, y1).</summary>
            public double GetFrameHeight((double, double, double, double) r) => r.Item4 - r.Item2;
            public double GetLineLength(Line l) => l.Length;
            public bool IsNotPlaceholder(ViewSheet s) => !s.IsPlaceholder;
            public bool HasTargetName(ViewSheet s) => s.Name == Resources.Messages.bNb();
            public string SheetNumberOf(ViewSheet s) => s.SheetNumber;
            public ElementId SheetId(ViewSheet s) => s.Id;
        }

        private sealed class BoundingBoxCache
        {
            public static readonly BoundingBoxCache Instance = new BoundingBoxCache();
            public double GetX(XYZ p) => p.X;
            public double GetY(XYZ p) => p.Y;
            public double GetXCopy(XYZ p) => p.X;
            public double GetYCopy(XYZ p) => p.Y;
        }
    }
}
