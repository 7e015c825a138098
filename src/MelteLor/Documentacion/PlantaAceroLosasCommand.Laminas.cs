/*
 * Documents slab reinforcement on plan views and lays out one drawing sheet per level. DrawMeshes
 * draws a symbol and label for each mesh layer and records its text and count in the level's
 * LevelGroup. BuildSummaryLines turns the level's collected sets into text lines. CreateSheets
 * then reuses or creates sheets and clears them. It draws the frames, viewport, heading, notes,
 * legend, summary and title block, moving a shared SheetCursor down the side column as it goes.
 * The helpers pass small holder structs by ref so each call reads and updates the same document,
 * sheet and drawing position.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using MelteLor;
using MelteLor.Comun;

namespace MelteLor.Documentacion
{
    public partial class PlantaAceroLosasCommand : ComandoSeguro
    {
        /// <summary>
        /// Invariant culture keeps the heading circle number, the level elevation and the
        /// title-block scale free of local digit formatting.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
        // Los numeros de la lamina y el nombre del nivel en mayusculas se escriben en cultura es.
        private static readonly System.Globalization.CultureInfo spanishCulture = System.Globalization.CultureInfo.GetCultureInfo(Resources.Messages.aiR());

        /// <summary>
        /// Draws up to four bar symbols per mesh: bottom and top layers, each along the major
        /// direction and the perpendicular one. A mesh with no interior point is skipped entirely.
        /// NMallas counts only meshes where at least one layer was drawn.
        /// </summary>
        private static void DrawMeshes(DrawingContext contexto, LevelGroup grupo, SlabData losa)
        {
            foreach (BoundaryRebarSet malla in losa.Mallas)
            {
                // The holder is a struct passed by ref to MeasureSpan, so it carries the mesh to
                // that helper without a separate parameter.
                MemberLayoutHolder holder = default(MemberLayoutHolder);
                holder.Layout = malla;
                XYZ centro = FindInteriorPoint(holder.Layout.Bordes);
                if (centro == null)
                {
                    continue;
                }
                XYZ mayor = holder.Layout.Mayor;
                // The minor direction is the major one rotated 90 degrees in plan. For example,
                // major (1,0) gives minor (0,1).
                XYZ menor = new XYZ(-mayor.Y, mayor.X, 0d);
                bool dibujada = false;
                (BarSpec, XYZ, bool)[] capas = new (BarSpec, XYZ, bool)[]
                {
                    (holder.Layout.InfMayor, mayor, true),
                    (holder.Layout.InfMenor, menor, true),
                    (holder.Layout.SupMayor, mayor, false),
                    (holder.Layout.SupMenor, menor, false)
                };
                foreach ((BarSpec barra, XYZ direccion, bool inferior) in capas)
                {
                    if (barra == null)
                    {
                        continue;
                    }
                    // The symbol length is 55% of the mesh extent along the bar direction, clamped
                    // to about 1.97–9.84 feet (0.6–3 m). An extent of 10 ft gives 5.5 ft; 2 ft
                    // gives 1.1, raised to 1.97.
                    double largo = Math.Min(Math.Max(0.55 * MeasureSpan(direccion, ref holder), 1.9685039370078736), 9.842519685039369);
                    XYZ eje = ToUpperHalfDirection(direccion);
                    XYZ normal = new XYZ(-eje.Y, eje.X, 0d);
                    // Bottom bars are centred on the interior point, so the two bottom directions
                    // cross there. Top bars are shifted three scaled units against the normal so
                    // they do not sit on the bottom symbols.
                    XYZ medio = inferior ? centro : centro - normal * contexto.ScaleToPlan(3d);
                    XYZ inicio = medio - eje * (largo / 2d);
                    XYZ fin = medio + eje * (largo / 2d);
                    GraphicsStyle estilo = inferior ? contexto.Estilos.Inferior : contexto.Estilos.MallaSuperior;
                    contexto.DrawDetailLine(inicio, fin, estilo);
                    // End ticks point along the normal for bottom layers and the opposite way for
                    // top layers, matching the up/down ticks in the legend rows.
                    DrawBarEnds(contexto, inicio, fin, inferior ? normal : normal.Negate(), estilo);
                    string texto = Resources.Messages.Un() + barra.Diam + Resources.Messages.bLC() + FeetToMetersText(barra.Sep) + (inferior ? Resources.Messages.bLc() : Resources.Messages.beA());
                    // The label sits a quarter of the symbol length from the middle, toward the
                    // end point.
                    contexto.PlaceLabel(medio + eje * (largo * 0.25), texto, eje, inferior, largo * 0.2, false);
                    // MallasTxt is a sorted set, so identical layer texts from several meshes
                    // appear once in the summary.
                    grupo.MallasTxt.Add(texto);
                    dibujada = true;
                }
                if (dibujada)
                {
                    grupo.NMallas++;
                }
            }
        }

        /// <summary>
        /// Labels a slab at an interior point of its top-face edges. If none is found, it falls
        /// back to the centre of the model bounding box. If that is also missing, no label is
        /// placed.
        /// </summary>
        private static void DrawFloorLabel(DrawingContext contexto, Floor losa)
        {
            XYZ punto = FindInteriorPoint(GetTopFaceEdges(losa));
            if (punto == null)
            {
                BoundingBoxXYZ caja = losa.get_BoundingBox(null);
                if (caja != null)
                {
                    punto = (caja.Min + caja.Max) / 2d;
                }
            }
            if (punto != null)
            {
                contexto.PlaceLabel(punto, Resources.Messages.bLD(), XYZ.BasisX, true, FeetPerMeter, true);
            }
        }

        /// <summary>
        /// Takes sheet coordinates in millimetres and converts them with MmToFeet before creating
        /// the detail curve. Any failure is swallowed, so one bad line does not stop the rest of
        /// the sheet. A null style leaves the curve's default style.
        /// </summary>
        private static void CreateDetailLine(Document document, View vista, double x1, double y1, double x2, double y2, GraphicsStyle estilo)
        {
            try
            {
                DetailCurve linea = document.Create.NewDetailCurve(vista, Line.CreateBound(new XYZ(x1 * MmToFeet, y1 * MmToFeet, 0d), new XYZ(x2 * MmToFeet, y2 * MmToFeet, 0d)));
                if (estilo != null)
                {
                    linea.LineStyle = estilo;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds the summary in a fixed order: positive bars, then each baston group, then
        /// temperature bars, then one line per mesh text. A group with nothing collected returns an
        /// empty list, and CreateSheets then skips the summary block.
        /// </summary>
        private static List<string> BuildSummaryLines(LevelGroup grupo)
        {
            List<string> lineas = new List<string>();
            if (grupo.Positivos.Count > 0)
            {
                lineas.Add(Resources.Messages.bLd() + string.Join(Resources.Messages.gX(), grupo.Positivos));
            }
            // Baston entries are ordered ordinally by the string the cached selector returns, so
            // the sheet order does not depend on dictionary order.
            foreach (KeyValuePair<string, List<double>> baston in grupo.Bastones.OrderBy<KeyValuePair<string, List<double>>, string>(DelegateCache.Instance.BastonKey, StringComparer.Ordinal))
            {
                double minimo = baston.Value.Min();
                double maximo = baston.Value.Max();
                // Lengths within 0.0164 ft (5 mm) of each other print as one value, otherwise as a
                // min–max range. For example, 3.0 and 3.004 ft print once, while 3.0 and 4.0 ft
                // print as a range.
                lineas.Add(Resources.Messages.bLE() + baston.Key + Resources.Messages.bLe() + (Math.Abs(maximo - minimo) < 0.016404199475065617 ? FeetToMetersText(minimo) : FeetToMetersText(minimo) + Resources.Messages.iD() + FeetToMetersText(maximo)));
            }
            if (grupo.Temperaturas.Count > 0)
            {
                lineas.Add(Resources.Messages.bLF() + string.Join(Resources.Messages.gX(), grupo.Temperaturas));
            }
            foreach (string malla in grupo.MallasTxt)
            {
                lineas.Add(Resources.Messages.bLf() + malla);
            }
            return lineas;
        }

        /// <summary>
        /// Pairs levels with existing tagged sheets in their sorted order and creates new sheets
        /// for the remainder. It then redraws each sheet from scratch and adds a warning to avisos
        /// for foreign, other or surplus sheets. The out parameter reports how many sheets were
        /// reused.
        /// </summary>
        private static List<ViewSheet> CreateSheets(Document document, List<LevelGroup> grupos, int escala, LineStyleSet estilos, List<string> avisos, out int reutilizadas)
        {
            DocumentHolder documentHolder = default(DocumentHolder);
            documentHolder.doc = document;
            List<ViewSheet> existentes = new FilteredElementCollector(documentHolder.doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Where(DelegateCache.Instance.IsRealSheet).ToList();
            List<ViewSheet> propias = existentes.Where(DelegateCache.Instance.IsOwnSheet).OrderBy<ViewSheet, string>(DelegateCache.Instance.OwnSheetNumber, StringComparer.Ordinal).ToList();
            List<ViewSheet> ajenas = existentes.Where(DelegateCache.Instance.IsForeignSheet).ToList();
            if (ajenas.Count > 0)
            {
                avisos.Add(string.Format(Resources.Messages.bKH(), ajenas.Count, string.Join(Resources.Messages.gX(), ajenas.Select<ViewSheet, string>(DelegateCache.Instance.ForeignSheetNumber))) + Resources.Messages.bKh());
            }
            // The count of other sheets subtracts the own and foreign matches from the overall
            // match, so sheets already warned about are not counted twice.
            int otras = existentes.Count(DelegateCache.Instance.IsTaggedSheet) - propias.Count(DelegateCache.Instance.IsTaggedAmongOwn) - ajenas.Count(DelegateCache.Instance.IsTaggedAmongForeign);
            if (otras > 0)
            {
                avisos.Add(string.Format(Resources.Messages.bAv(), otras, Resources.Messages.bku()));
            }
            if (propias.Count > grupos.Count)
            {
                avisos.Add(string.Format(Resources.Messages.bLG(), propias.Count - grupos.Count) + Resources.Messages.adg() + string.Join(Resources.Messages.gX(), propias.Skip(grupos.Count).Select<ViewSheet, string>(DelegateCache.Instance.SurplusSheetNumber)) + Resources.Messages.bLg());
            }
            // Surplus own sheets beyond the number of levels are left untouched and only listed in
            // the warning above.
            reutilizadas = Math.Min(propias.Count, grupos.Count);
            string proyecto = ElevacionesCommand.CleanProjectInfo(documentHolder.doc.ProjectInformation?.Name);
            string direccion = ElevacionesCommand.CleanProjectInfo(documentHolder.doc.ProjectInformation?.Address);
            string textoEscala = Resources.Messages.aqW() + escala.ToString(Resources.Messages.Xx(), spanishCulture);
            List<ViewSheet> hojas = new List<ViewSheet>();
            SheetCursor cursor = default(SheetCursor);
            for (int i = 0; i < grupos.Count; i++)
            {
                LevelGroup grupo = grupos[i];
                if (i < propias.Count)
                {
                    cursor.hoja = propias[i];
                }
                else
                {
                    string esperado = string.Format(Resources.Messages.bLH(), i + 1);
                    // Asks for the first free number from the series starting at 1. It warns when
                    // numbering failed or Revit assigned a different number. Otherwise it warns
                    // only when the free number differs from the expected position i+1.
                    string numero = Tablas.NumeroLibre(documentHolder.doc, Resources.Messages.bLh(), 1);
                    cursor.hoja = MelteLor.Ubicacion.LaminaVolumetria.CreateSheet(documentHolder.doc, numero);
                    cursor.hoja.Name = Resources.Messages.bku();
                    if (numero == null || cursor.hoja.SheetNumber != numero)
                    {
                        avisos.Add(Resources.Messages.bLI() + grupo.Nivel.Name + Resources.Messages.bLi() + cursor.hoja.SheetNumber + Resources.Messages.bAY());
                    }
                    else if (numero != esperado)
                    {
                        avisos.Add(Resources.Messages.bAy() + esperado + Resources.Messages.bLJ() + grupo.Nivel.Name + Resources.Messages.bLj() + numero + Resources.Messages.ge());
                    }
                }
                MelteLor.Ubicacion.LaminaVolumetria.StoreSheetTag(cursor.hoja, Resources.Messages.ByD());
                // Clearing contents after tagging means a reused sheet loses its previous drawing
                // before anything new is added.
                MelteLor.Ubicacion.LaminaVolumetria.ClearSheetContents(documentHolder.doc, cursor.hoja);
                cursor.Drawing = new MelteLor.Ubicacion.LaminaVolumetria.SheetDrawer(documentHolder.doc, cursor.hoja);
                // All sheet coordinates are in millimetres. These calls draw the outer and inner
                // frames, a vertical divider at OffsetMm for the side column, and a rule at 120 mm
                // above the title block area.
                cursor.Drawing.DrawRectangle(MarginMm, MarginMm, 831d, 584d);
                cursor.Drawing.DrawRectangle(12d, 12d, 829d, 582d);
                cursor.Drawing.DrawLine(OffsetMm, 12d, OffsetMm, 582d);
                cursor.Drawing.DrawLine(OffsetMm, 120d, 829d, 120d);
                // The viewport is centred at about 1.033 × 1.001 ft on the sheet, which is 315 ×
                // 305 mm.
                Viewport viewport = MelteLor.Ubicacion.LaminaVolumetria.PlaceViewport(documentHolder.doc, cursor.hoja, grupo.Vista, new XYZ(1.0334645669291338, 1.0006561679790027, 0d));
                double x = 22d;
                double y = 34d;
                Outline contorno = viewport?.GetBoxOutline();
                if (contorno != null)
                {
                    // Places the heading just below the viewport's lower-left corner, never left
                    // of 18 mm or below 34 mm. For example, an outline corner at (50, 100) mm
                    // gives x = 54 and y = 88.
                    x = Math.Max(18d, contorno.MinimumPoint.X / MmToFeet) + 4d;
                    y = Math.Max(34d, contorno.MinimumPoint.Y / MmToFeet - 12d);
                }
                string nivel = grupo.Nivel.Name.ToUpper(spanishCulture);
                cursor.Drawing.DrawCircle(x + 5d, y, 5d);
                cursor.Drawing.DrawText(x + 3.2, y + 2.4, (i + 1).ToString(Inv), 4d, true);
                cursor.Drawing.DrawText(x + 13d, y + 5.5, Resources.Messages.bLK() + nivel, 4.5, true);
                cursor.Drawing.DrawLine(x + 13d, y - 1d, x + 150d, y - 1d);
                // The elevation is converted from feet to metres using 3.2808 ft per metre before
                // formatting.
                string cota = (grupo.Nivel.Elevation / FeetPerMeter).ToString(Resources.Messages.BKp(), Inv);
                cursor.Drawing.DrawText(x + 13d, y - 2.5, Resources.Messages.bLk() + cota + Resources.Messages.bLL() + textoEscala, 2.6, false);
                // The side column starts at x = 628 mm, y = 570 mm. Every block below lowers
                // OffsetY, so the order of these blocks sets their vertical layout.
                cursor.OffsetX = 628d;
                cursor.OffsetY = 570d;
                cursor.Drawing.DrawText(cursor.OffsetX, cursor.OffsetY, Resources.Messages.BZP(), 3.5, true);
                cursor.OffsetY -= 9d;
                List<string> notas = new List<string>
                {
                    Resources.Messages.bLl(),
                    Resources.Messages.bLM(),
                    Resources.Messages.bLm(),
                    Resources.Messages.bLN(),
                    Resources.Messages.bLn(),
                    Resources.Messages.bLO()
                };
                // Two extra notes are added only when the level has slabs without reinforcement.
                if (grupo.SinAcero.Count > 0)
                {
                    notas.AddRange(new string[] { Resources.Messages.bLo(), Resources.Messages.bLP() });
                }
                notas.AddRange(new string[] { Resources.Messages.bLp(), Resources.Messages.bLQ() });
                foreach (string nota in notas)
                {
                    cursor.Drawing.DrawText(cursor.OffsetX, cursor.OffsetY, nota, 2.5, false);
                    cursor.OffsetY -= 5d;
                }
                cursor.OffsetY -= 6d;
                cursor.Drawing.DrawText(cursor.OffsetX, cursor.OffsetY, Resources.Messages.agn(), 3.5, true);
                cursor.OffsetY -= 11d;
                // Legend rows use the same styles as the plan. Tick direction 1 marks bottom
                // layers, -1 marks top layers and 0 marks temperature bars, matching DrawMeshes.
                DrawLegendRow(estilos.Inferior, 1, Resources.Messages.bLq(), ref documentHolder, ref cursor);
                DrawLegendRow(estilos.Superior, -1, Resources.Messages.bLR(), ref documentHolder, ref cursor);
                DrawLegendRow(estilos.Temperatura, 0, Resources.Messages.bLr(), ref documentHolder, ref cursor);
                DrawLegendRow(estilos.Inferior, 1, Resources.Messages.bLS(), ref documentHolder, ref cursor);
                DrawLegendRow(estilos.MallaSuperior, -1, Resources.Messages.bLs(), ref documentHolder, ref cursor);
                List<string> resumen = BuildSummaryLines(grupo);
                if (resumen.Count > 0)
                {
                    cursor.OffsetY -= 4d;
                    cursor.Drawing.DrawText(cursor.OffsetX, cursor.OffsetY, Resources.Messages.bLT(), 3.5, true);
                    cursor.OffsetY -= 9d;
                    foreach (string linea in resumen)
                    {
                        // Stops before going below 132 mm, which keeps the summary above the title
                        // block rule at 120 mm, and writes an overflow marker line instead of the
                        // remaining entries.
                        if (cursor.OffsetY < 132d)
                        {
                            cursor.Drawing.DrawText(cursor.OffsetX, cursor.OffsetY, Resources.Messages.Hl(), 2.5, false);
                            break;
                        }
                        cursor.Drawing.DrawText(cursor.OffsetX, cursor.OffsetY, MelteLor.Ubicacion.LaminaVolumetria.TruncateText(linea, 62), 2.5, false);
                        cursor.OffsetY -= 5d;
                    }
                }
                // The title block fills the column between OffsetMm and 829 mm, from 12 to 120 mm.
                // The level heading is truncated to 40 characters to fit it.
                MelteLor.Ubicacion.LaminaVolumetria.DrawTitleBlock(cursor.Drawing, OffsetMm, 829d, 12d, 120d, proyecto, MelteLor.Ubicacion.LaminaVolumetria.TruncateText(Resources.Messages.bLK() + nivel, 40), direccion, Resources.Messages.BZT() + escala.ToString(Inv), cursor.hoja.SheetNumber);
                hojas.Add(cursor.hoja);
            }
            return hojas;
        }

        /// <summary>
        /// Recursively gathers tessellated edge points from solids with non-negligible volume into
        /// the shared collector. Nested instances contribute through their instance geometry. Null
        /// geometry adds nothing.
        /// </summary>
        private static void CollectEdgePoints(GeometryElement geometria, ref EdgeCollector collector)
        {
            if (geometria == null)
            {
                return;
            }
            foreach (GeometryObject objeto in geometria)
            {
                Solid solido = objeto as Solid;
                if (solido != null && solido.Volume > 1e-09)
                {
                    foreach (Edge borde in solido.Edges)
                    {
                        collector.Points.AddRange(borde.Tessellate());
                    }
                    // Once a solid has contributed its edges, the object is not also tested as an
                    // instance.
                    continue;
                }
                GeometryInstance instancia = objeto as GeometryInstance;
                if (instancia != null)
                {
                    CollectEdgePoints(instancia.GetInstanceGeometry(), ref collector);
                }
            }
        }

        /// <summary>
        /// Applies graphic overrides for one category on the plan view. A missing category is
        /// ignored, and any exception from Revit is swallowed so the remaining overrides still
        /// apply.
        /// </summary>
        private static void SetCategoryOverride(BuiltInCategory categoria, OverrideGraphicSettings ajustes, ref PlanViewContext contexto)
        {
            try
            {
                Category category = contexto.doc.Settings.Categories.get_Item(categoria);
                if (category != null)
                {
                    contexto.PlanView.SetCategoryOverrides(category.Id, ajustes);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the frame's point at local coordinates (u, v) with zero as the third coordinate.
        /// </summary>
        private static XYZ PointAt(double u, double v, ref FrameRef frameRef)
        {
            return frameRef.Frame.Point(u, v, 0d);
        }

        /// <summary>
        /// Projects every edge point of the mesh onto the direction and returns max minus min, the
        /// mesh extent along it. It needs at least one edge, because Max and Min throw on an empty
        /// sequence.
        /// </summary>
        private static double MeasureSpan(XYZ direccion, ref MemberLayoutHolder holder)
        {
            DirectionProjector proyector = new DirectionProjector();
            proyector.dir = direccion;
            List<double> valores = holder.Layout.Bordes.SelectMany<(XYZ, XYZ), XYZ>(DelegateCache.Instance.SegmentEnds).Select<XYZ, double>(proyector.ProjectOnDirection).ToList();
            return valores.Max() - valores.Min();
        }

        /// <summary>
        /// Draws a 16 mm sample line at the cursor. A nonzero direction adds 1.4 mm end ticks up
        /// (1) or down (-1). The text is placed 20 mm to the right, and the cursor then moves 8 mm
        /// down for the next row.
        /// </summary>
        private static void DrawLegendRow(GraphicsStyle estilo, int sentido, string texto, ref DocumentHolder documentHolder, ref SheetCursor cursor)
        {
            CreateDetailLine(documentHolder.doc, cursor.hoja, cursor.OffsetX, cursor.OffsetY, cursor.OffsetX + 16d, cursor.OffsetY, estilo);
            if (sentido != 0)
            {
                CreateDetailLine(documentHolder.doc, cursor.hoja, cursor.OffsetX, cursor.OffsetY, cursor.OffsetX, cursor.OffsetY + sentido * 1.4, estilo);
                CreateDetailLine(documentHolder.doc, cursor.hoja, cursor.OffsetX + 16d, cursor.OffsetY, cursor.OffsetX + 16d, cursor.OffsetY + sentido * 1.4, estilo);
            }
            cursor.Drawing.DrawText(cursor.OffsetX + 20d, cursor.OffsetY + 1.6, texto, 2.5, false);
            cursor.OffsetY -= 8d;
        }

        /// <summary>
        /// Holds one reinforcement series: its role, bar type, start and end lengths, spacing,
        /// diameter text and the positions of its bars.
        /// </summary>
        private sealed class RebarSeries
        {
            public RebarRole Papel;
            public RebarBarType Tipo;
            public double LengthStart;
            public double LengthEnd;
            public double Sep;
            public string Diam = Resources.Messages.bu();
            public List<double> Pos = new List<double>();
            /// <summary>The span (between supports) the series was drawn in, from 1; 0 while no support places it.</summary>
            public int Numero;
        }

        /// <summary>
        /// Diameter text and spacing in feet; DrawMeshes prints the spacing in metres.
        /// </summary>
        private sealed record BarSpec(string Diam, double Sep);

        /// <summary>
        /// Holds one mesh area: four optional layers, where null means the layer is absent and is
        /// skipped when drawing. Bordes lists edge segments used for the interior point and the
        /// extent. Mayor defaults to the X axis.
        /// </summary>
        private sealed class BoundaryRebarSet
        {
            public BarSpec InfMayor;
            public BarSpec InfMenor;
            public BarSpec SupMayor;
            public BarSpec SupMenor;
            public bool DeMelteLor;
            public List<(XYZ, XYZ)> Bordes = new List<(XYZ, XYZ)>();
            public XYZ Mayor = XYZ.BasisX;
            /// <summary>A mesh drawn by MelteLor itself (DeMelteLor) keeps to the slab's layout.</summary>
            public bool EnArmonia => DeMelteLor;
        }

        /// <summary>
        /// Per-slab data gathered before drawing: the floor, its frame, supports, reinforcement
        /// series and meshes, plus the Ajenas and Otras counts.
        /// </summary>
        private sealed class SlabData
        {
            public Floor Losa;
            public SlabFrame Marco;
            public bool ConApoyos;
            public int Ajenas;
            public int Otras;
            public List<SlabSupport> Apoyos = new List<SlabSupport>();
            public List<RebarSeries> Series = new List<RebarSeries>();
            public List<BoundaryRebarSet> Mallas = new List<BoundaryRebarSet>();
        }

        /// <summary>
        /// Per-level results. The sorted sets use ordinal comparison, so repeated texts collapse
        /// and the summary order is stable. Bastones maps each key to every length found for it.
        /// </summary>
        private sealed class LevelGroup
        {
            public Level Nivel;
            public ViewPlan Vista;
            public int NPanos;
            public int NBastones;
            public int NTemperatura;
            public int NMallas;
            public List<SlabData> Losas = new List<SlabData>();
            public List<Floor> SinAcero = new List<Floor>();
            public SortedSet<string> Positivos = new SortedSet<string>(StringComparer.Ordinal);
            public Dictionary<string, List<double>> Bastones = new Dictionary<string, List<double>>(StringComparer.Ordinal);
            public SortedSet<string> Temperaturas = new SortedSet<string>(StringComparer.Ordinal);
            public SortedSet<string> MallasTxt = new SortedSet<string>(StringComparer.Ordinal);
            /// <summary>Tops of the level's slabs (with and without steel), in feet.</summary>
            private IEnumerable<double> Topes => Losas.Select(l => (Element)l.Losa).Concat(SinAcero)
                .Select(e => e.get_BoundingBox(null)).Where(b => b != null).Select(b => b.Max.Z).DefaultIfEmpty(Nivel.ProjectElevation);
            /// <summary>Level elevation minus the highest slab top (negative when the slab is above the level).</summary>
            public double Delta => Nivel.ProjectElevation - Topes.Max();
            /// <summary>How far the highest slab top rises over the lowest one.</summary>
            public double SobreLosa => Topes.Max() - Topes.Min();
        }
    }
}
