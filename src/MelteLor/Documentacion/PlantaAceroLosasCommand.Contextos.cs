/*
 * The parts of PlantaAceroLosasCommand its pieces call but no piece holds, written from their
 * call sites and comments: the layer filter and classifier BuildSlabLayout binds, the level
 * selector of FindSlabLevel, the other half of FloorGeometryHolder and BarLayoutFrame, the plan
 * overrides, the slab bars (DrawSlabBars, DrawBarEnds, FindSupportIndex) and the cache of the
 * lambdas the queries use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using MelteLor.Ubicacion;

namespace MelteLor.Documentacion
{
    public partial class PlantaAceroLosasCommand
    {
        /// <summary>
        /// The slab's frames (marco as read, frameGeometry as drawn) and thickness: a bar lies in
        /// the bottom layer when it sits deeper than half the thickness under the frame's plane.
        /// </summary>
        private sealed class FrameEdgeFilter
        {
            public SlabFrame marco;
            public SlabFrame frameGeometry;
            public double espesor;
            /// <summary>Bottom bar: deeper than half the slab under the read frame.</summary>
            public bool IsBottomBar(Line barra) => -marco.DepthOf(barra.Evaluate(0.5, true)) > espesor / 2;
            /// <summary>Main layer: one whose bars are bottom bars.</summary>
            public bool IsBottomLayer((RebarBarType tipo, List<Line> barras) capa) => capa.barras.Count > 0 && IsBottomBar(capa.barras[0]);
        }

        /// <summary>
        /// Bar coordinates in the drawn frame: along the bar (U when segunU, else V) its start (StartAlong)
        /// and end (EndAlong), and across it its position (Across).
        /// </summary>
        private sealed class DirectionClassifier
        {
            public FrameEdgeFilter frameHolder;
            public bool segunU;
            private double Largo(XYZ p) => segunU ? frameHolder.frameGeometry.SpanOf(p) : frameHolder.frameGeometry.CrossOf(p);
            private double Ancho(XYZ p) => segunU ? frameHolder.frameGeometry.CrossOf(p) : frameHolder.frameGeometry.SpanOf(p);
            public double StartAlong(Line barra) => Math.Min(Largo(barra.GetEndPoint(0)), Largo(barra.GetEndPoint(1)));
            public double EndAlong(Line barra) => Math.Max(Largo(barra.GetEndPoint(0)), Largo(barra.GetEndPoint(1)));
            public double Across(Line barra) => Ancho(barra.Evaluate(0.5, true));
        }

        /// <summary>The level a slab belongs to, by the heights of its top (alto) within tolerance.</summary>
        private sealed class FloorLevelSelector
        {
            public Floor floor;
            public List<Level> niveles;
            public double tolerance, alto;
            public GeometryObject GeometryOf(Reference r) => floor.GetGeometryObjectFromReference(r);
            /// <summary>The level nearest the height z within the tolerance, or null.</summary>
            public Level NearestLevel(double z) => niveles.Where(n => Math.Abs(n.ProjectElevation - z) <= tolerance)
                .OrderBy(n => Math.Abs(n.ProjectElevation - z)).FirstOrDefault();
            /// <summary>Levels at or under the slab top (within the tolerance).</summary>
            public bool IsAtOrBelowTop(Level n) => n.ProjectElevation <= alto + tolerance;
            public double DistanceToTop(Level n) => Math.Abs(n.ProjectElevation - alto);
        }

        private sealed partial class FloorGeometryHolder
        {
            public Floor Floor;
            public Func<Reference, GeometryObject> referenceToGeometry;
        }

        private sealed partial class DrawingContext
        {
            /// <summary>Whether a label placed at point would cover an occupied box.</summary>
            private sealed class LayoutPointFilter
            {
                public BarLayoutFrame layout;
                public XYZ point;
                public bool ContainsPoint(BoundingBox ocupada) => layout.CornersAt(point).Overlaps(ocupada);
            }

            private sealed partial class BarLayoutFrame
            {
                /// <summary>
                /// The text point shifted d along the bar, on side lado of it by half the text
                /// height.
                /// </summary>
                public XYZ PointAt(double d) => anchor + across * d + along * (lado * alto / 2);

                /// <summary>
                /// The plan box of the text at pos: right-aligned, so it runs ancho back along the
                /// bar; centred across it above the bar, hanging from it below.
                /// </summary>
                public BoundingBox CornersAt(XYZ pos)
                {
                    XYZ fin = pos, inicio = pos - across * ancho;
                    double a0 = lado > 0 ? -alto / 2 : -alto, a1 = lado > 0 ? alto / 2 : 0;
                    return BoundingBox.FromPoints(new[] { inicio + along * a0, inicio + along * a1, fin + along * a0, fin + along * a1 });
                }
            }
        }

        /// <summary>
        /// The plan shows the drawn bars instead of the model's: rebar and area reinforcement are
        /// hidden, and what the plan cuts (walls, columns, beams) gets the solid fill.
        /// </summary>
        private static void ApplyPlanOverrides(Document doc, ViewPlan vista, LevelGroup grupo, ElementId relleno)
        {
            PlanViewContext contexto;
            contexto.doc = doc;
            contexto.PlanView = vista;
            foreach (BuiltInCategory oculta in new[] { BuiltInCategory.OST_Rebar, BuiltInCategory.OST_AreaRein })
            {
                try
                {
                    Category c = doc.Settings.Categories[oculta];
                    if (c != null && vista.CanCategoryBeHidden(c.Id)) vista.SetCategoryHidden(c.Id, true);
                }
                catch (Exception) { }
            }
            OverrideGraphicSettings corte = new OverrideGraphicSettings()
                .SetCutForegroundPatternId(relleno).SetCutForegroundPatternColor(new Color(128, 128, 128)).SetCutForegroundPatternVisible(true);
            foreach (BuiltInCategory cortada in new[] { BuiltInCategory.OST_Walls, BuiltInCategory.OST_Columns, BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_StructuralFraming })
                SetCategoryOverride(cortada, corte, ref contexto);
        }

        /// <summary>End ticks of a bar symbol: 1.4 mm (on paper) along normal at both ends.</summary>
        private static void DrawBarEnds(DrawingContext contexto, XYZ inicio, XYZ fin, XYZ normal, GraphicsStyle estilo)
        {
            XYZ marca = normal * contexto.ScaleToPlan(1.4);
            contexto.DrawDetailLine(inicio, inicio + marca, estilo);
            contexto.DrawDetailLine(fin, fin + marca, estilo);
        }

        /// <summary>The support whose station is nearest the middle of the series along the span; -1 without supports.</summary>
        private static int FindSupportIndex(List<SlabSupport> apoyos, RebarSeries serie)
        {
            if (apoyos == null || apoyos.Count == 0) return -1;
            double medio = (serie.LengthStart + serie.LengthEnd) / 2;
            int mejor = 0;
            for (int i = 1; i < apoyos.Count; i++)
                if (Math.Abs(apoyos[i].Station - medio) < Math.Abs(apoyos[mejor].Station - medio)) mejor = i;
            return mejor;
        }

        /// <summary>
        /// One symbol per series shown: a line along its middle bar from the series' start to its
        /// end, end ticks up for bottom and temperature bars and down for top bars, and the
        /// diameter-and-spacing label. Each series is numbered by the span it falls in (supports,
        /// else the beams in vanos) and recorded for the sheet's summary.
        /// </summary>
        private static void DrawSlabBars(DrawingContext contexto, LevelGroup grupo, SlabData losa, bool inferiores, bool superiores, bool temperatura, List<Rect4> vanos)
        {
            FrameRef marco = new FrameRef { Frame = losa.Marco };
            List<double> estaciones = losa.ConApoyos && losa.Apoyos.Count > 0 ? losa.Apoyos.Select(a => a.Station).ToList() : vanos.Select(v => v.Centre).ToList();
            foreach (RebarSeries serie in losa.Series)
            {
                bool esTemperatura = serie.Papel == RebarRole.Temperatura;
                if (serie.Pos.Count == 0 || (serie.Papel == RebarRole.Positivo && !inferiores) || (serie.Papel == RebarRole.Baston && !superiores) || (esTemperatura && !temperatura))
                    continue;
                double medio = serie.Pos[serie.Pos.Count / 2];
                XYZ inicio = esTemperatura ? PointAt(medio, serie.LengthStart, ref marco) : PointAt(serie.LengthStart, medio, ref marco);
                XYZ fin = esTemperatura ? PointAt(medio, serie.LengthEnd, ref marco) : PointAt(serie.LengthEnd, medio, ref marco);
                if (inicio.DistanceTo(fin) < 0.01) continue;
                XYZ eje = ToUpperHalfDirection(fin - inicio);
                XYZ normal = new XYZ(-eje.Y, eje.X, 0d);
                bool inferior = serie.Papel != RebarRole.Baston;
                GraphicsStyle estilo = serie.Papel == RebarRole.Positivo ? contexto.Estilos.Inferior
                    : serie.Papel == RebarRole.Baston ? contexto.Estilos.Superior : contexto.Estilos.Temperatura;
                contexto.DrawDetailLine(inicio, fin, estilo);
                DrawBarEnds(contexto, inicio, fin, inferior ? normal : normal.Negate(), estilo);
                string texto = Resources.Messages.Un() + serie.Diam + Resources.Messages.bLC() + FeetToMetersText(serie.Sep) + (inferior ? Resources.Messages.bLc() : Resources.Messages.beA());
                contexto.PlaceLabel((inicio + fin) / 2d, texto, eje, inferior, inicio.DistanceTo(fin) * 0.3, false);
                double centro = esTemperatura ? medio : (serie.LengthStart + serie.LengthEnd) / 2;
                serie.Numero = estaciones.Count == 0 ? 0 : 1 + estaciones.Count(e => e < centro);
                switch (serie.Papel)
                {
                    case RebarRole.Positivo:
                        grupo.Positivos.Add(texto);
                        grupo.NPanos++;
                        break;
                    case RebarRole.Baston:
                        if (!grupo.Bastones.TryGetValue(texto, out List<double> largos)) grupo.Bastones[texto] = largos = new List<double>();
                        largos.Add(serie.LengthEnd - serie.LengthStart);
                        grupo.NBastones++;
                        break;
                    default:
                        grupo.Temperaturas.Add(texto);
                        grupo.NTemperatura++;
                        break;
                }
            }
        }

        /// <summary>The small lambdas the queries of the pieces use, kept once.</summary>
        private sealed class DelegateCache
        {
            public static readonly DelegateCache Instance = new DelegateCache();
            public static Func<Line, double> LineLengthKey;
            public static Func<(RebarBarType tipo, List<Line> barras), double> LayerLengthKey;
            public static Func<SlabSupport, double> SupportPositionKey;
            public static Func<double, double> PositionKey;
            public static Func<double, double, double> SpanDifference;
            public static Func<double, bool> IsPositiveSpan;
            public static Func<double, double> SpacingKey;
            public static Func<Face, IEnumerable<CurveLoop>> FaceLoopsSelector;
            public static Func<CurveLoop, IEnumerable<Curve>> LoopCurvesSelector;
            public static Func<Curve, IEnumerable<XYZ>> CurveVerticesSelector;
            public static Func<XYZ, double> VertexHeightSelector;

            public double LineLength(Line l) => l.Length;
            public double LayerLength((RebarBarType tipo, List<Line> barras) capa) => capa.barras.Sum(l => l.Length);
            public double SupportPosition(SlabSupport s) => s.Station;
            public double Position(double v) => v;
            public double Gap(double anterior, double siguiente) => siguiente - anterior;
            public bool IsPositive(double separacion) => separacion > 1e-6;
            public double Spacing(double v) => v;
            public IEnumerable<CurveLoop> FaceLoops(Face f) => f.GetEdgesAsCurveLoops();
            public IEnumerable<Curve> LoopCurves(CurveLoop lazo) => lazo;
            public IEnumerable<XYZ> CurveVertices(Curve c) => c.Tessellate();
            public double VertexHeight(XYZ p) => p.Z;
            public string BastonKey(KeyValuePair<string, List<double>> baston) => baston.Key;
            public IEnumerable<XYZ> SegmentEnds((XYZ, XYZ) tramo) => new[] { tramo.Item1, tramo.Item2 };
            // The sheets of the plans: real ones (IsRealSheet), this command's by its tag and name (IsOwnSheet), the
            // ones with that name but not its tag (IsForeignSheet), and the ones with its tag (IsTaggedSheet, IsTaggedAmongOwn, IsTaggedAmongForeign).
            public bool IsRealSheet(ViewSheet s) => !s.IsPlaceholder;
            public bool IsOwnSheet(ViewSheet s) => LaminaVolumetria.IsMatchingSheet(s, Resources.Messages.ByD(), Resources.Messages.bku(), true);
            public bool IsForeignSheet(ViewSheet s) => s.Name == Resources.Messages.bku() && !IsOwnSheet(s);
            public bool IsTaggedSheet(ViewSheet s) => LaminaVolumetria.IsMatchingSheet(s, Resources.Messages.ByD(), null, false);
            public bool IsTaggedAmongOwn(ViewSheet s) => IsTaggedSheet(s);
            public bool IsTaggedAmongForeign(ViewSheet s) => IsTaggedSheet(s);
            public string OwnSheetNumber(ViewSheet s) => s.SheetNumber;
            public string ForeignSheetNumber(ViewSheet s) => s.SheetNumber;
            public string SurplusSheetNumber(ViewSheet s) => s.SheetNumber;
        }
    }
}
