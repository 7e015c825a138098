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
        /// Needs ceil(plantas.Count / frames) sheets, so 5 levels in 2 frames gives (5 + 2 - 1) / 2 = 3
        /// sheets. Sheets are filled in the order of plantas, so level k goes to sheet k / frames, frame
        /// k % frames.
        /// </summary>
        private static List<ViewSheet> BuildPlanSheets(Document doc, List<ColumnContext> plantas, int escala, (double X0, double Y0, double X1, double Y1)[] recuadros)
        {
            // Existing matching sheets are sorted by sheet number with ordinal comparison, so the
            // same sheets are reused in a stable order on each run.
            List<ViewSheet> existentes = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .Where(DelegateCache.Instance.IsNotPlaceholder).ToList()
                .Where(DelegateCache.Instance.HasTargetName)
                .OrderBy(DelegateCache.Instance.SheetNumberOf, StringComparer.Ordinal)
                .ToList();
            int porLamina = recuadros.Length;
            int nLaminas = (plantas.Count + porLamina - 1) / porLamina;
            // Surplus sheets from an earlier run with more levels are deleted, so no stale plans
            // are left behind.
            if (existentes.Count > nLaminas)
            {
                doc.Delete(existentes.Skip(nLaminas).Select(DelegateCache.Instance.SheetId).ToList());
            }
            // The escala value appears both in every level caption here and in the title block field
            // further down.
            string cdesde = Resources.Messages.aqW() + escala.ToString(Resources.Messages.Xx(), CultureInfo.GetCultureInfo(Resources.Messages.aiR()));
            string proyecto = ElevacionesCommand.CleanProjectInfo(doc.ProjectInformation?.Name);
            string direccion = ElevacionesCommand.CleanProjectInfo(doc.ProjectInformation?.Address);
            List<ViewSheet> laminas = new List<ViewSheet>();

            for (int i = 0; i < nLaminas; i++)
            {
                DrawingHolder dibujo;
                ViewSheet viewSheet;
                if (i < existentes.Count)
                {
                    viewSheet = existentes[i];
                }
                else
                {
                    string numero = MelteLor.Comun.Tablas.NumeroLibre(doc, Resources.Messages.blY(), 2);
                    viewSheet = LaminaVolumetria.CreateSheet(doc, numero);
                    viewSheet.Name = Resources.Messages.bNb();
                    // When the created sheet does not get the number asked for, the user is told
                    // which number it actually received.
                    if (viewSheet.SheetNumber != numero)
                    {
                        MelteLor.Comun.Aviso.Mostrar(Resources.Messages.bmp(), Resources.Messages.bNC() + viewSheet.SheetNumber + Resources.Messages.bAY());
                    }
                }
                // Reused sheets are cleared first, so redrawing does not stack a second set of
                // lines and viewports.
                LaminaVolumetria.ClearSheetContents(doc, viewSheet);
                dibujo.Drawing = new LaminaVolumetria.SheetDrawer(doc, viewSheet);
                // Draws the outer border and the inner frame, then the vertical divider at x = 620
                // and the horizontal line at y = 120 that closes off the title block cell.
                dibujo.Drawing.DrawRectangle(Margin, Margin, 831.0, 584.0);
                dibujo.Drawing.DrawRectangle(12.0, 12.0, 829.0, 582.0);
                dibujo.Drawing.DrawLine(SplitX, 12.0, SplitX, 582.0);
                dibujo.Drawing.DrawLine(SplitX, 120.0, 829.0, 120.0);
                // The second condition stops the last sheet early when it has fewer levels than
                // frames.
                for (int j = 0; j < porLamina && porLamina * i + j < plantas.Count; j++)
                {
                    ColumnContext planta = plantas[porLamina * i + j];
                    var recuadro = recuadros[j];
                    double x0 = recuadro.Item1;
                    double y0 = recuadro.Item2;
                    double x1 = recuadro.Item3;
                    double y1 = recuadro.Item4;
                    // The viewport is centred in its frame, with millimetres converted to feet.
                    // The first side-by-side frame centres at ((18 + 314) / 2, (44 + 566) / 2) =
                    // (166, 305) mm.
                    LaminaVolumetria.PlaceViewport(doc, viewSheet, planta.Vista, new XYZ((x0 + x1) / 2.0 * FeetPerMillimeter, (y0 + y1) / 2.0 * FeetPerMillimeter, 0.0));
                    // The caption sits Margin below the bottom edge of the frame, 4 mm in from its
                    // left edge.
                    double xRotulo = x0 + 4.0;
                    double yRotulo = y0 - Margin;
                    dibujo.Drawing.DrawCircle(xRotulo + 5.0, yRotulo, 5.0);
                    // The number in the circle counts across all sheets, so the second frame of
                    // the second sheet with two frames shows 2 * 1 + 1 + 1 = 4.
                    dibujo.Drawing.DrawText(xRotulo + 3.2, yRotulo + 2.4, (porLamina * i + j + 1).ToString(CultureInfo.InvariantCulture), 4.0, true);
                    dibujo.Drawing.DrawText(xRotulo + 13.0, yRotulo + 5.5, Resources.Messages.bNc() + planta.Nivel.Name.ToUpper(CultureInfo.GetCultureInfo(Resources.Messages.aiR())), 4.5, true);
                    dibujo.Drawing.DrawLine(xRotulo + 13.0, yRotulo - 1.0, xRotulo + 140.0, yRotulo - 1.0);
                    // Elevation is in feet, and dividing by 3.28084 gives metres for the caption.
                    string cota = (planta.Nivel.Elevation / MetersToFeet).ToString(Resources.Messages.BKp(), CultureInfo.InvariantCulture);
                    dibujo.Drawing.DrawText(xRotulo + 13.0, yRotulo - 2.5, Resources.Messages.bLk() + cota + Resources.Messages.bLL() + cdesde, 2.6, false);
                }
                // The legend column starts at x = 628, y = 570 and moves down the sheet as each
                // entry is drawn.
                double xLeyenda = 628.0;
                double yLeyenda = 570.0;
                dibujo.Drawing.DrawText(xLeyenda, yLeyenda, Resources.Messages.BZP(), 3.5, true);
                yLeyenda -= 9.0;
                List<string> leyenda = new List<string>
                {
                    Resources.Messages.bmM(),
                    Resources.Messages.bND(),
                    Resources.Messages.bNd()
                };
                // Only the levels on this sheet are checked, so the extra legend lines appear only
                // on sheets whose levels pass the HasSuggested or HasInclined test.
                List<ColumnContext> plantasLamina = plantas.Skip(porLamina * i).Take(porLamina).ToList();
                if (plantasLamina.Any(DelegateCache.Instance.HasSuggested))
                {
                    leyenda.AddRange(new string[2]
                    {
                        Resources.Messages.bNE(),
                        Resources.Messages.bNe()
                    });
                }
                if (plantasLamina.Any(DelegateCache.Instance.HasInclined))
                {
                    leyenda.AddRange(new string[2]
                    {
                        Resources.Messages.bNF(),
                        Resources.Messages.bNf()
                    });
                }
                leyenda.AddRange(new string[2]
                {
                    Resources.Messages.bLp(),
                    Resources.Messages.bLQ()
                });
                foreach (string linea in leyenda)
                {
                    dibujo.Drawing.DrawText(xLeyenda, yLeyenda, linea, 2.5, false);
                    yLeyenda -= 5.0;
                }
                yLeyenda -= 6.0;
                dibujo.Drawing.DrawText(xLeyenda, yLeyenda, Resources.Messages.agn(), 3.5, true);
                yLeyenda -= 16.0;
                // Fills the legend swatch with horizontal lines every 0.3 mm over its 6 mm height,
                // then outlines it on the next step.
                for (double yTrama = yLeyenda; yTrama <= yLeyenda + 6.0; yTrama += 0.3)
                {
                    dibujo.Drawing.DrawLine(xLeyenda + 4.0, yTrama, xLeyenda + Margin, yTrama);
                }
                dibujo.Drawing.DrawRectangle(xLeyenda + 4.0, yLeyenda, xLeyenda + Margin, yLeyenda + 6.0);
                dibujo.Drawing.DrawText(xLeyenda + 18.0, yLeyenda + 5.0, Resources.Messages.bmo(), 2.5, false);
                yLeyenda -= 11.0;
                dibujo.Drawing.DrawRectangle(xLeyenda, yLeyenda + 1.5, xLeyenda + 14.0, yLeyenda + 4.5);
                dibujo.Drawing.DrawText(xLeyenda + 18.0, yLeyenda + 5.0, Resources.Messages.bNG(), 2.5, false);
                yLeyenda -= 11.0;
                DrawDimensionLine(xLeyenda, yLeyenda + 3.0, xLeyenda + 14.0, yLeyenda + 3.0, ref dibujo);
                dibujo.Drawing.DrawText(xLeyenda + 18.0, yLeyenda + 5.0, Resources.Messages.bNg(), 2.5, false);
                dibujo.Drawing.DrawText(xLeyenda + 18.0, yLeyenda + 0.5, Resources.Messages.bNH(), 2.5, false);
                yLeyenda -= 14.0;
                DrawDimensionLine(xLeyenda, yLeyenda + 3.0, xLeyenda + 14.0, yLeyenda + 3.0, ref dibujo);
                DrawDimensionLine(xLeyenda + 7.0, yLeyenda - 3.0, xLeyenda + 7.0, yLeyenda + 9.0, ref dibujo);
                dibujo.Drawing.DrawText(xLeyenda + 18.0, yLeyenda + 5.0, Resources.Messages.bNh(), 2.5, false);
                dibujo.Drawing.DrawText(xLeyenda + 18.0, yLeyenda + 0.5, Resources.Messages.bNI(), 2.5, false);
                // The title block fills the cell bounded by x 620 to 829 and y 12 to 120, which
                // was framed at the start of this sheet.
                LaminaVolumetria.DrawTitleBlock(dibujo.Drawing, SplitX, 829.0, 12.0, 120.0, proyecto, Resources.Messages.bNb(), direccion, Resources.Messages.BZT() + escala.ToString(CultureInfo.InvariantCulture), viewSheet.SheetNumber);
                laminas.Add(viewSheet);
            }
            return laminas;
        }

        /// <summary>
        /// Keeps the planar face with the largest area whose normal is within about 8 degrees of
        /// vertical. That test accepts both upward and downward faces, since it uses |Z| &gt; 0.99.
        /// Solids of near-zero volume are skipped, and instances are searched through their
        /// instance geometry.
        /// </summary>
        private static void FindLargestTopFace(GeometryElement geometria, ref BestFaceResult resultado)
        {
            if (geometria == null)
            {
                return;
            }
            foreach (GeometryObject objeto in geometria)
            {
                Solid solid = objeto as Solid;
                if (solid != null && solid.Volume > 1E-09)
                {
                    foreach (Face candidata in solid.Faces)
                    {
                        if (candidata is PlanarFace face && Math.Abs(face.FaceNormal.Z) > 0.99 && (resultado.mejor == null || face.Area > resultado.mejor.Area))
                        {
                            resultado.mejor = face;
                        }
                    }
                }
                else if (objeto is GeometryInstance gi)
                {
                    FindLargestTopFace(gi.GetInstanceGeometry(), ref resultado);
                }
            }
        }

        /// <summary>
        /// Any failure while looking up or applying the category is swallowed, so a category the
        /// view rejects leaves the other overrides in place.
        /// </summary>
        private static void ApplyCategoryOverride(BuiltInCategory categoria, OverrideGraphicSettings ajustes, ref CategoryOverrideContext contexto)
        {
            try
            {
                Category cat = contexto.doc.Settings.Categories[categoria];
                if (cat != null)
                {
                    contexto.View.SetCategoryOverrides(cat.Id, ajustes);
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
        private static void CollectEdgePoints(GeometryElement geometria, ref EdgePointCollector colector)
        {
            if (geometria == null)
            {
                return;
            }
            foreach (GeometryObject objeto in geometria)
            {
                Solid solid = objeto as Solid;
                if (solid != null && solid.Volume > 1E-09)
                {
                    foreach (Edge edge in solid.Edges)
                    {
                        colector.Points.AddRange(edge.Tessellate());
                    }
                }
                else if (objeto is GeometryInstance gi)
                {
                    CollectEdgePoints(gi.GetInstanceGeometry(), ref colector);
                }
            }
        }

        /// <summary>
        /// Keeps faces whose normal has Z above 0.5, meaning faces tilted less than 60 degrees from
        /// horizontal. This includes curved faces and sloped slab tops as well as flat ones.
        /// </summary>
        private static void CollectUpwardFaces(GeometryElement geometria, ref FaceCollector colector)
        {
            if (geometria == null)
            {
                return;
            }
            foreach (GeometryObject objeto in geometria)
            {
                Solid solid = objeto as Solid;
                if (solid != null && solid.Volume > 1E-09)
                {
                    foreach (Face face in solid.Faces)
                    {
                        if (GetFaceNormal(face).Z > 0.5)
                        {
                            colector.caras.Add(face);
                        }
                    }
                }
                else if (objeto is GeometryInstance gi)
                {
                    CollectUpwardFaces(gi.GetInstanceGeometry(), ref colector);
                }
            }
        }

        /// <summary>
        /// Same search as the BestFaceResult overload, writing into a BestFaceHolder accumulator
        /// instead.
        /// </summary>
        private static void FindLargestTopFace(GeometryElement geometria, ref BestFaceHolder resultado)
        {
            if (geometria == null)
            {
                return;
            }
            foreach (GeometryObject objeto in geometria)
            {
                Solid solid = objeto as Solid;
                if (solid != null && solid.Volume > 1E-09)
                {
                    foreach (Face candidata in solid.Faces)
                    {
                        if (candidata is PlanarFace face && Math.Abs(face.FaceNormal.Z) > 0.99 && (resultado.mejor == null || face.Area > resultado.mejor.Area))
                        {
                            resultado.mejor = face;
                        }
                    }
                }
                else if (objeto is GeometryInstance gi)
                {
                    FindLargestTopFace(gi.GetInstanceGeometry(), ref resultado);
                }
            }
        }

        /// <summary>
        /// The point is lifted to the search elevation and projected onto each candidate face, and
        /// the first face in busqueda.caras that is close enough wins. The tolerance is 1.3123 ft (0.4 m)
        /// plus any per-floor allowance in busqueda.sube. Null is returned when no face matches.
        /// </summary>
        private static (Floor, Face, UV)? FindFloorIntersection(XYZ punto, ref FloorFaceSearch busqueda)
        {
            foreach ((Floor, Face) par in busqueda.caras)
            {
                Floor losa = par.Item1;
                Face cara = par.Item2;
                IntersectionResult proyeccion = cara.Project(new XYZ(punto.X, punto.Y, busqueda.Elevation));
                if (proyeccion != null && Math.Abs(proyeccion.XYZPoint.Z - busqueda.Elevation) < 1.3123359580052494 + CollectionExtensions.GetValueOrDefault(busqueda.sube, losa.Id))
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
        private static XYZ FindJoistDirection(Floor losa, XYZ punto, ref FloorFaceSearch busqueda)
        {
            Dictionary<int, (double, XYZ)> votos = new Dictionary<int, (double, XYZ)>();
            foreach (var banda in CollectionExtensions.GetValueOrDefault(busqueda.viguetas, losa.Id) ?? new List<(XYZ, XYZ, XYZ, int)>())
            {
                XYZ origen = banda.Item1;
                XYZ direccion = banda.Item2;
                XYZ ancho = banda.Item3;
                int cantidad = banda.Item4;
                if (IsPointInRebarBand(origen, direccion, ancho, cantidad, punto))
                {
                    XYZ dir = direccion.Normalize();
                    // Folds the angle into whole degrees in [0, 180), so opposite directions share
                    // a bucket. (-1, 0) gives 180 % 180 = 0, and (0, -1) gives (-90 % 180 + 180) %
                    // 180 = 90.
                    int grados = ((int)Math.Round(Math.Atan2(dir.Y, dir.X) * 180.0 / Math.PI) % 180 + 180) % 180;
                    // Counts add up per bucket, and the direction stored is the one from the last
                    // band counted in that bucket.
                    votos[grados] = ((votos.TryGetValue(grados, out var previo) ? previo.Item1 : 0.0) + cantidad, dir);
                }
            }
            if (votos.Count != 0)
            {
                return votos.Values.OrderByDescending(DelegateCache.Instance.GetPairValue).First().Item2;
            }
            return null;
        }

        /// <summary>
        /// Drops Z, projecting the vector or point onto the XY plane.
        /// </summary>
        internal static XYZ Flatten(XYZ punto)
        {
            return new XYZ(punto.X, punto.Y, 0.0);
        }

        /// <summary>
        /// Returns the longest straight segment of the centerline at bar position posicion, or null when
        /// that position has no straight segment.
        /// </summary>
        private static Line LongestCenterline(int posicion, ref RebarHolder barra)
        {
            return barra.Rebar.GetTransformedCenterlineCurves(false, true, true, Autodesk.Revit.DB.Structure.MultiplanarOption.IncludeAllMultiplanarCurves, posicion).OfType<Line>()
                .OrderByDescending(DelegateCache.Instance.GetLineLength)
                .FirstOrDefault();
        }

        /// <summary>
        /// Rotates counterclockwise by angulo radians in plan and discards Z, so (1, 0, z) rotated by
        /// pi/2 gives (0, 1, 0).
        /// </summary>
        internal static XYZ RotateAroundZ(XYZ vector, double angulo)
        {
            return new XYZ(vector.X * Math.Cos(angulo) - vector.Y * Math.Sin(angulo), vector.X * Math.Sin(angulo) + vector.Y * Math.Cos(angulo), 0.0);
        }

        /// <summary>
        /// Every view must fit the smallest frame width and height among the rectangles. The first
        /// scale in opciones.escalas for which all views fit is returned, so the order of that array
        /// decides which scale is preferred.
        /// </summary>
        private static int SelectScaleAndLayout((double, double, double, double)[] rs, ref ScaleOptions opciones)
        {
            SheetSizeLimits limites = new SheetSizeLimits();
            limites.anchoMm = rs.Min(DelegateCache.Instance.GetFrameWidth);
            limites.altoMm = rs.Min(DelegateCache.Instance.GetFrameHeight);
            int[] escalas = opciones.escalas;
            for (int i = 0; i < escalas.Length; i++)
            {
                ScaleCandidate candidato = new ScaleCandidate();
                candidato.Limits = limites;
                candidato.Scale = escalas[i];
                if (opciones.vistas.All(candidato.FitsLimits))
                {
                    return candidato.Scale;
                }
            }
            // When no scale fits, ten times the last scale is returned. For scales {50, 100} that
            // gives 1000.
            int[] lista = opciones.escalas;
            return lista[lista.Length - 1] * 10;
        }

        /// <summary>
        /// Draws the segment and an arrowhead at each end, each made of two strokes reaching 1.6 mm
        /// along the line and 0.8 mm to either side. The sign flips at the far end so both heads
        /// mirror each other. The endpoints must differ, because the direction is divided by the
        /// segment length.
        /// </summary>
        private static void DrawDimensionLine(double x0, double y0, double x1, double y1, ref DrawingHolder dibujo)
        {
            dibujo.Drawing.DrawLine(x0, y0, x1, y1);
            double largo = Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
            double dx = (x1 - x0) / largo;
            double dy = (y1 - y0) / largo;
            (double, double, double)[] extremos = new (double, double, double)[2]
            {
                (x0, y0, 1.0),
                (x1, y1, -1.0)
            };
            for (int i = 0; i < extremos.Length; i++)
            {
                var extremo = extremos[i];
                double x = extremo.Item1;
                double y = extremo.Item2;
                double signo = extremo.Item3;
                dibujo.Drawing.DrawLine(x, y, x + signo * (dx * 1.6 - dy * 0.8), y + signo * (dy * 1.6 + dx * 0.8));
                dibujo.Drawing.DrawLine(x, y, x + signo * (dx * 1.6 + dy * 0.8), y + signo * (dy * 1.6 - dx * 0.8));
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
            public bool Overlaps(BoundingBox otra)
            {
                return MinX < otra.EndX && otra.MinX < EndX && MinY < otra.EndY && otra.MinY < EndY;
            }

            /// <summary>
            /// The input is materialised once so the four passes do not enumerate it again. An
            /// empty sequence makes Min throw.
            /// </summary>
            public static BoundingBox FromPoints(IEnumerable<XYZ> puntos)
            {
                List<XYZ> lista = puntos.ToList();
                return new BoundingBox(
                    lista.Min(BoundingBoxCache.Instance.GetX),
                    lista.Min(BoundingBoxCache.Instance.GetY),
                    lista.Max(BoundingBoxCache.Instance.GetXCopy),
                    lista.Max(BoundingBoxCache.Instance.GetYCopy));
            }
        }
    }
}
