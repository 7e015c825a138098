/*
 * Lays out each level's formwork plan view on sheets and supplies the geometry helpers that feed
 * those plans. BuildPlanSheets reuses or creates sheets and deletes surplus ones, then draws the
 * frame, viewports, numbered captions, legend and title block for each sheet. The geometry helpers
 * walk element geometry recursively into nested instances, collecting faces or edge points in a
 * ref accumulator struct. Other helpers find which slab face lies under a point and which joist
 * direction dominates there. The layout tables give frame rectangles in sheet millimetres as (X0,
 * Y0, X1, Y1), and SelectScaleAndLayout picks a scale so every view fits the smallest of them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Icons;
using Autodesk.Revit.DB;
using MelteLor.Comun;
using MelteLor.Ubicacion;

namespace MelteLor.Documentacion
{
    public partial class PlantasEncofradoCommand : ComandoSeguro
    {
        /// <summary>
        /// Two frames side by side in the drawing area left of x = 620, where the legend and title
        /// block column begins.
        /// </summary>
        private static readonly (double, double, double, double)[] LadoALado =
        {
            (18.000, 44.000, 314.000, 566.000),
            (324.000, 44.000, 612.000, 566.000),
        };

        /// <summary>
        /// Two frames stacked, the first filling the upper half and the second the lower half.
        /// </summary>
        private static readonly (double, double, double, double)[] UnaSobreOtra =
        {
            (18.000, 316.000, 612.000, 566.000),
            (18.000, 44.000, 612.000, 288.000),
        };

        private static readonly (double, double, double, double)[] Sola =
        {
            (18.000, 44.000, 612.000, 566.000),
        };

        public PlantasEncofradoCommand()
        {
        }

        /// <summary>
        /// Needs ceil(t.Count / frames) sheets, so 5 levels in 2 frames gives (5 + 2 - 1) / 2 = 3
        /// sheets. Sheets are filled in the order of t, so level k goes to sheet k / frames, frame
        /// k % frames.
        /// </summary>
        private static List<ViewSheet> BuildPlanSheets(Document s, List<ColumnContext> t, int u, (double X0, double Y0, double X1, double Y1)[] recuadros)
        {
            // Existing matching sheets are sorted by sheet number with ordinal comparison, so the
            // same sheets are reused in a stable order on each run.
            List<ViewSheet> list = new FilteredElementCollector(s).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .Where(DelegateCache.Instance.IsNotPlaceholder).ToList()
                .Where(DelegateCache.Instance.HasTargetName)
                .OrderBy(DelegateCache.Instance.SheetNumberOf, StringComparer.Ordinal)
                .ToList();
            int num = recuadros.Length;
            int num2 = (t.Count + num - 1) / num;
            // Surplus sheets from an earlier run with more levels are deleted, so no stale plans
            // are left behind.
            if (list.Count > num2)
            {
                s.Delete(list.Skip(num2).Select(DelegateCache.Instance.SheetId).ToList());
            }
            // The u value appears both in every level caption here and in the title block field
            // further down.
            string cdesde = Resources.Messages.aqW() + u.ToString(Resources.Messages.Xx(), CultureInfo.GetCultureInfo(Resources.Messages.aiR()));
            string doc = ElevacionesCommand.IsDefaultRoomName(s.ProjectInformation?.Name);
            string text = ElevacionesCommand.IsDefaultRoomName(s.ProjectInformation?.Address);
            List<ViewSheet> list2 = new List<ViewSheet>();

            for (int i = 0; i < num2; i++)
            {
                DrawingHolder PB_CLARA;
                ViewSheet viewSheet;
                if (i < list.Count)
                {
                    viewSheet = list[i];
                }
                else
                {
                    string text2 = MelteLor.Comun.Tablas.NumeroLibre(s, Resources.Messages.blY(), 2);
                    viewSheet = LaminaVolumetria.CreateSheet(s, text2);
                    viewSheet.Name = Resources.Messages.bNb();
                    // When the created sheet does not get the number asked for, the user is told
                    // which number it actually received.
                    if (viewSheet.SheetNumber != text2)
                    {
                        MelteLor.Comun.Aviso.Mostrar(Resources.Messages.bmp(), Resources.Messages.bNC() + viewSheet.SheetNumber + Resources.Messages.bAY());
                    }
                }
                // Reused sheets are cleared first, so redrawing does not stack a second set of
                // lines and viewports.
                LaminaVolumetria.ClearSheetContents(s, viewSheet);
                PB_CLARA.Drawing = new LaminaVolumetria.SheetDrawer(s, viewSheet);
                // Draws the outer border and the inner frame, then the vertical divider at x = 620
                // and the horizontal line at y = 120 that closes off the title block cell.
                PB_CLARA.Drawing.DrawRectangle(Margin, Margin, 831.0, 584.0);
                PB_CLARA.Drawing.DrawRectangle(12.0, 12.0, 829.0, 582.0);
                PB_CLARA.Drawing.DrawLine(620.0, 12.0, 620.0, 582.0);
                PB_CLARA.Drawing.DrawLine(620.0, 120.0, 829.0, 120.0);
                // The second condition stops the last sheet early when it has fewer levels than
                // frames.
                for (int j = 0; j < num && num * i + j < t.Count; j++)
                {
                    ColumnContext item = t[num * i + j];
                    var tuple = recuadros[j];
                    double num3 = tuple.Item1;
                    double num4 = tuple.Item2;
                    double num5 = tuple.Item3;
                    double num6 = tuple.Item4;
                    // The viewport is centred in its frame, with millimetres converted to feet.
                    // The first side-by-side frame centres at ((18 + 314) / 2, (44 + 566) / 2) =
                    // (166, 305) mm.
                    LaminaVolumetria.PlaceViewport(s, viewSheet, item.Vista, new XYZ((num3 + num5) / 2.0 * FeetPerMillimeter, (num4 + num6) / 2.0 * FeetPerMillimeter, 0.0));
                    // The caption sits Margin below the bottom edge of the frame, 4 mm in from its
                    // left edge.
                    double num7 = num3 + 4.0;
                    double num8 = num4 - Margin;
                    PB_CLARA.Drawing.DrawCircle(num7 + 5.0, num8, 5.0);
                    // The number in the circle counts across all sheets, so the second frame of
                    // the second sheet with two frames shows 2 * 1 + 1 + 1 = 4.
                    PB_CLARA.Drawing.DrawText(num7 + 3.2, num8 + 2.4, (num * i + j + 1).ToString(CultureInfo.InvariantCulture), 4.0, true);
                    PB_CLARA.Drawing.DrawText(num7 + 13.0, num8 + 5.5, Resources.Messages.bNc() + item.Nivel.Name.ToUpper(CultureInfo.GetCultureInfo(Resources.Messages.aiR())), 4.5, true);
                    PB_CLARA.Drawing.DrawLine(num7 + 13.0, num8 - 1.0, num7 + 140.0, num8 - 1.0);
                    // Elevation is in feet, and dividing by 3.28084 gives metres for the caption.
                    string cota = (item.Nivel.Elevation / 3.280839895013123).ToString(Resources.Messages.BKp(), CultureInfo.InvariantCulture);
                    PB_CLARA.Drawing.DrawText(num7 + 13.0, num8 - 2.5, Resources.Messages.bLk() + cota + Resources.Messages.bLL() + cdesde, 2.6, false);
                }
                // The legend column starts at x = 628, y = 570 and moves down the sheet as each
                // entry is drawn.
                double num9 = 628.0;
                double num10 = 570.0;
                PB_CLARA.Drawing.DrawText(num9, num10, Resources.Messages.BZP(), 3.5, true);
                num10 -= 9.0;
                List<string> list3 = new List<string>
                {
                    Resources.Messages.bmM(),
                    Resources.Messages.bND(),
                    Resources.Messages.bNd()
                };
                // Only the levels on this sheet are checked, so the extra legend lines appear only
                // on sheets whose levels pass the HasSuggested or HasInclined test.
                List<ColumnContext> list4 = t.Skip(num * i).Take(num).ToList();
                if (list4.Any(DelegateCache.Instance.HasSuggested))
                {
                    list3.AddRange(new string[2]
                    {
                        Resources.Messages.bNE(),
                        Resources.Messages.bNe()
                    });
                }
                if (list4.Any(DelegateCache.Instance.HasInclined))
                {
                    list3.AddRange(new string[2]
                    {
                        Resources.Messages.bNF(),
                        Resources.Messages.bNf()
                    });
                }
                list3.AddRange(new string[2]
                {
                    Resources.Messages.bLp(),
                    Resources.Messages.bLQ()
                });
                foreach (string item in list3)
                {
                    PB_CLARA.Drawing.DrawText(num9, num10, item, 2.5, false);
                    num10 -= 5.0;
                }
                num10 -= 6.0;
                PB_CLARA.Drawing.DrawText(num9, num10, Resources.Messages.agn(), 3.5, true);
                num10 -= 16.0;
                // Fills the legend swatch with horizontal lines every 0.3 mm over its 6 mm height,
                // then outlines it on the next step.
                for (double num11 = num10; num11 <= num10 + 6.0; num11 += 0.3)
                {
                    PB_CLARA.Drawing.DrawLine(num9 + 4.0, num11, num9 + Margin, num11);
                }
                PB_CLARA.Drawing.DrawRectangle(num9 + 4.0, num10, num9 + Margin, num10 + 6.0);
                PB_CLARA.Drawing.DrawText(num9 + 18.0, num10 + 5.0, Resources.Messages.bmo(), 2.5, false);
                num10 -= 11.0;
                PB_CLARA.Drawing.DrawRectangle(num9, num10 + 1.5, num9 + 14.0, num10 + 4.5);
                PB_CLARA.Drawing.DrawText(num9 + 18.0, num10 + 5.0, Resources.Messages.bNG(), 2.5, false);
                num10 -= 11.0;
                DrawDimensionLine(num9, num10 + 3.0, num9 + 14.0, num10 + 3.0, ref PB_CLARA);
                PB_CLARA.Drawing.DrawText(num9 + 18.0, num10 + 5.0, Resources.Messages.bNg(), 2.5, false);
                PB_CLARA.Drawing.DrawText(num9 + 18.0, num10 + 0.5, Resources.Messages.bNH(), 2.5, false);
                num10 -= 14.0;
                DrawDimensionLine(num9, num10 + 3.0, num9 + 14.0, num10 + 3.0, ref PB_CLARA);
                DrawDimensionLine(num9 + 7.0, num10 - 3.0, num9 + 7.0, num10 + 9.0, ref PB_CLARA);
                PB_CLARA.Drawing.DrawText(num9 + 18.0, num10 + 5.0, Resources.Messages.bNh(), 2.5, false);
                PB_CLARA.Drawing.DrawText(num9 + 18.0, num10 + 0.5, Resources.Messages.bNI(), 2.5, false);
                // The title block fills the cell bounded by x 620 to 829 and y 12 to 120, which
                // was framed at the start of this sheet.
                LaminaVolumetria.DrawTitleBlock(PB_CLARA.Drawing, 620.0, 829.0, 12.0, 120.0, doc, Resources.Messages.bNb(), text, Resources.Messages.BZT() + u.ToString(CultureInfo.InvariantCulture), viewSheet.SheetNumber);
                list2.Add(viewSheet);
            }
            return list2;
        }

        /// <summary>
        /// Keeps the planar face with the largest area whose normal is within about 8 degrees of
        /// vertical. That test accepts both upward and downward faces, since it uses |Z| &gt; 0.99.
        /// Solids of near-zero volume are skipped, and instances are searched through their
        /// instance geometry.
        /// </summary>
        private static void FindLargestTopFace(GeometryElement s, ref BestFaceResult t)
        {
            if (s == null)
            {
                return;
            }
            foreach (GeometryObject item in s)
            {
                Solid solid = item as Solid;
                if (solid != null && solid.Volume > 1E-09)
                {
                    foreach (Face item2 in solid.Faces)
                    {
                        if (item2 is PlanarFace face && Math.Abs(face.FaceNormal.Z) > 0.99 && (t.mejor == null || face.Area > t.mejor.Area))
                        {
                            t.mejor = face;
                        }
                    }
                }
                else if (item is GeometryInstance gi)
                {
                    FindLargestTopFace(gi.GetInstanceGeometry(), ref t);
                }
            }
        }

        /// <summary>
        /// Any failure while looking up or applying the category is swallowed, so a category the
        /// view rejects leaves the other overrides in place.
        /// </summary>
        private static void ApplyCategoryOverride(BuiltInCategory s, OverrideGraphicSettings t, ref CategoryOverrideContext u)
        {
            try
            {
                Category item = u.doc.Settings.Categories[s];
                if (item != null)
                {
                    u.View.SetCategoryOverrides(item.Id, t);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Adds the tessellated points of every edge of every non-empty solid, including solids
        /// inside nested instances, to the shared list.
        /// </summary>
        private static void CollectEdgePoints(GeometryElement s, ref EdgePointCollector t)
        {
            if (s == null)
            {
                return;
            }
            foreach (GeometryObject item in s)
            {
                Solid solid = item as Solid;
                if (solid != null && solid.Volume > 1E-09)
                {
                    foreach (Edge edge in solid.Edges)
                    {
                        t.Points.AddRange(edge.Tessellate());
                    }
                }
                else if (item is GeometryInstance gi)
                {
                    CollectEdgePoints(gi.GetInstanceGeometry(), ref t);
                }
            }
        }

        /// <summary>
        /// Keeps faces whose normal has Z above 0.5, meaning faces tilted less than 60 degrees from
        /// horizontal. This includes curved faces and sloped slab tops as well as flat ones.
        /// </summary>
        private static void CollectUpwardFaces(GeometryElement s, ref FaceCollector t)
        {
            if (s == null)
            {
                return;
            }
            foreach (GeometryObject item in s)
            {
                Solid solid = item as Solid;
                if (solid != null && solid.Volume > 1E-09)
                {
                    foreach (Face face in solid.Faces)
                    {
                        if (GetFaceNormal(face).Z > 0.5)
                        {
                            t.caras.Add(face);
                        }
                    }
                }
                else if (item is GeometryInstance gi)
                {
                    CollectUpwardFaces(gi.GetInstanceGeometry(), ref t);
                }
            }
        }

        /// <summary>
        /// Same search as the BestFaceResult overload, writing into a BestFaceHolder accumulator
        /// instead.
        /// </summary>
        private static void FindLargestTopFace(GeometryElement s, ref BestFaceHolder t)
        {
            if (s == null)
            {
                return;
            }
            foreach (GeometryObject item in s)
            {
                Solid solid = item as Solid;
                if (solid != null && solid.Volume > 1E-09)
                {
                    foreach (Face item2 in solid.Faces)
                    {
                        if (item2 is PlanarFace face && Math.Abs(face.FaceNormal.Z) > 0.99 && (t.mejor == null || face.Area > t.mejor.Area))
                        {
                            t.mejor = face;
                        }
                    }
                }
                else if (item is GeometryInstance gi)
                {
                    FindLargestTopFace(gi.GetInstanceGeometry(), ref t);
                }
            }
        }

        /// <summary>
        /// The point is lifted to the search elevation and projected onto each candidate face, and
        /// the first face in t.caras that is close enough wins. The tolerance is 1.3123 ft (0.4 m)
        /// plus any per-floor allowance in t.sube. Null is returned when no face matches.
        /// </summary>
        private static (Floor, Face, UV)? FindFloorIntersection(XYZ s, ref FloorFaceSearch t)
        {
            foreach ((Floor, Face) item in t.caras)
            {
                Floor losa = item.Item1;
                Face cara = item.Item2;
                IntersectionResult proyeccion = cara.Project(new XYZ(s.X, s.Y, t.Elevation));
                if (proyeccion != null && Math.Abs(proyeccion.XYZPoint.Z - t.Elevation) < 1.3123359580052494 + CollectionExtensions.GetValueOrDefault(t.sube, losa.Id))
                {
                    return (losa, cara, proyeccion.UVPoint);
                }
            }
            return null;
        }

        /// <summary>
        /// Each joist band that contains the point votes for its direction, weighted by its
        /// cantidad. Null is returned when the floor has no bands or none contains the point.
        /// </summary>
        private static XYZ FindJoistDirection(Floor s, XYZ t, ref FloorFaceSearch u)
        {
            Dictionary<int, (double, XYZ)> dictionary = new Dictionary<int, (double, XYZ)>();
            foreach (var item in CollectionExtensions.GetValueOrDefault(u.viguetas, s.Id) ?? new List<(XYZ, XYZ, XYZ, int)>())
            {
                XYZ origen = item.Item1;
                XYZ direccion = item.Item2;
                XYZ ancho = item.Item3;
                int cantidad = item.Item4;
                if (IsPointInRebarBand(origen, direccion, ancho, cantidad, t))
                {
                    XYZ dir = direccion.Normalize();
                    // Folds the angle into whole degrees in [0, 180), so opposite directions share
                    // a bucket. (-1, 0) gives 180 % 180 = 0, and (0, -1) gives (-90 % 180 + 180) %
                    // 180 = 90.
                    int num = ((int)Math.Round(Math.Atan2(dir.Y, dir.X) * 180.0 / Math.PI) % 180 + 180) % 180;
                    // Counts add up per bucket, and the direction stored is the one from the last
                    // band counted in that bucket.
                    dictionary[num] = ((dictionary.TryGetValue(num, out var value) ? value.Item1 : 0.0) + cantidad, dir);
                }
            }
            if (dictionary.Count != 0)
            {
                return dictionary.Values.OrderByDescending(DelegateCache.Instance.GetPairValue).First().Item2;
            }
            return null;
        }

        /// <summary>
        /// Drops Z, projecting the vector or point onto the XY plane.
        /// </summary>
        internal static XYZ Flatten(XYZ s)
        {
            return new XYZ(s.X, s.Y, 0.0);
        }

        /// <summary>
        /// Returns the longest straight segment of the centerline at bar position s, or null when
        /// that position has no straight segment.
        /// </summary>
        private static Line LongestCenterline(int s, ref RebarHolder t)
        {
            return t.Rebar.GetTransformedCenterlineCurves(false, true, true, Autodesk.Revit.DB.Structure.MultiplanarOption.IncludeAllMultiplanarCurves, s).OfType<Line>()
                .OrderByDescending(DelegateCache.Instance.GetLineLength)
                .FirstOrDefault();
        }

        /// <summary>
        /// Rotates counterclockwise by t radians in plan and discards Z, so (1, 0, z) rotated by
        /// pi/2 gives (0, 1, 0).
        /// </summary>
        internal static XYZ RotateAroundZ(XYZ s, double t)
        {
            return new XYZ(s.X * Math.Cos(t) - s.Y * Math.Sin(t), s.X * Math.Sin(t) + s.Y * Math.Cos(t), 0.0);
        }

        /// <summary>
        /// Every view must fit the smallest frame width and height among the rectangles. The first
        /// scale in s.escalas for which all views fit is returned, so the order of that array
        /// decides which scale is preferred.
        /// </summary>
        private static int SelectScaleAndLayout((double, double, double, double)[] rs, ref ScaleOptions s)
        {
            SheetSizeLimits t = new SheetSizeLimits();
            t.anchoMm = rs.Min(DelegateCache.Instance.GetPairValue);
            t.altoMm = rs.Min(DelegateCache.Instance.GetFaceOfPair);
            int[] array = s.escalas;
            for (int i = 0; i < array.Length; i++)
            {
                ScaleCandidate u = new ScaleCandidate();
                u.Limits = t;
                u.Scale = array[i];
                if (s.vistas.All(u.FitsLimits))
                {
                    return u.Scale;
                }
            }
            // When no scale fits, ten times the last scale is returned. For scales {50, 100} that
            // gives 1000.
            int[] array2 = s.escalas;
            return array2[array2.Length - 1] * 10;
        }

        /// <summary>
        /// Draws the segment and an arrowhead at each end, each made of two strokes reaching 1.6 mm
        /// along the line and 0.8 mm to either side. The sign flips at the far end so both heads
        /// mirror each other. The endpoints must differ, because the direction is divided by the
        /// segment length.
        /// </summary>
        private static void DrawDimensionLine(double s, double t, double u, double v, ref DrawingHolder w)
        {
            w.Drawing.DrawLine(s, t, u, v);
            double a = Math.Sqrt((u - s) * (u - s) + (v - t) * (v - t));
            double num = (u - s) / a;
            double num2 = (v - t) / a;
            (double, double, double)[] array = new (double, double, double)[2]
            {
                (s, t, 1.0),
                (u, v, -1.0)
            };
            for (int i = 0; i < array.Length; i++)
            {
                var tuple = array[i];
                double item = tuple.Item1;
                double item2 = tuple.Item2;
                double item3 = tuple.Item3;
                w.Drawing.DrawLine(item, item2, item + item3 * (num * 1.6 - num2 * 0.8), item2 + item3 * (num2 * 1.6 + num * 0.8));
                w.Drawing.DrawLine(item, item2, item + item3 * (num * 1.6 + num2 * 0.8), item2 + item3 * (num2 * 1.6 - num * 0.8));
            }
        }

        /// <summary>
        /// Holds the data gathered for one level: its plan view, the counts tested for the legend,
        /// and the beams, slabs and columns found on it.
        /// </summary>
        private sealed class ColumnContext
        {
            public Level Nivel;
            public int Piso;
            public ViewPlan Vista;
            public int Sugeridos;
            public int Inclinados;
            public List<FamilyInstance> Vigas = new List<FamilyInstance>();
            public List<Floor> Losas = new List<Floor>();
            public List<FamilyInstance> Columnas = new List<FamilyInstance>();
        }

        private readonly partial record struct BoundingBox(double MinX, double MinY, double EndX, double EndY)
        {
            /// <summary>
            /// Uses strict comparisons, so boxes that only touch along an edge do not count as
            /// overlapping. For example, [0, 1] and [1, 2] on X fail the test 1 &lt; 1.
            /// </summary>
            public bool Overlaps(BoundingBox s)
            {
                return MinX < s.EndX && s.MinX < EndX && MinY < s.EndY && s.MinY < EndY;
            }

            /// <summary>
            /// The input is materialised once so the four passes do not enumerate it again. An
            /// empty sequence makes Min throw.
            /// </summary>
            public static BoundingBox FromPoints(IEnumerable<XYZ> s)
            {
                List<XYZ> t = s.ToList();
                return new BoundingBox(
                    t.Min(BoundingBoxCache.Instance.GetX),
                    t.Min(BoundingBoxCache.Instance.GetY),
                    t.Max(BoundingBoxCache.Instance.GetXCopy),
                    t.Max(BoundingBoxCache.Instance.GetYCopy));
            }
        }
    }
}
