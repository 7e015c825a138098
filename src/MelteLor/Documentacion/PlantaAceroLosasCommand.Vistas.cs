/*
 * Prepares the plan views for reinforcement drawings level by level. A view's range is set from
 * the top of that level's slabs, and its crop box is fitted to the slabs and nearby grids. A
 * single scale is then chosen that fits every view. Lines use a dashed pattern that is found or
 * created once. Beams and structural walls are collected once for the whole model. For each slab,
 * the supports lying along its U direction are turned into strips in the slab's frame, and support
 * widths are cached in a dictionary shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using Autodesk.Revit.DB;
using Geometry;

namespace MelteLor.Documentacion
{
    public partial class PlantaAceroLosasCommand : Comun.ComandoSeguro
    {
        /// <summary>
        /// Revit stores lengths in feet, so metre offsets are divided by this value and foot
        /// distances are multiplied by it.
        /// </summary>
        private const double PieAMetros = 0.3048;

        #region Geometría y rango de vista

        /// <summary>Elige, en una malla 16x16 sobre la caja del polígono, el punto INTERIOR que maximiza la distancia al borde
        /// más cercano.</summary>
        private static XYZ FindInteriorPoint(List<(XYZ, XYZ)> bordes)
        {
            // Fewer than three edges cannot enclose an area, so no point is sought.
            if (bordes.Count < 3) return null;
            var nodos = bordes.SelectMany(b => new[] { b.Item1, b.Item2 }).ToList();
            double xMin = nodos.Min(v => v.X), xMax = nodos.Max(v => v.X), yMin = nodos.Min(v => v.Y), yMax = nodos.Max(v => v.Y);
            XYZ mejor = null;
            double mejorMargen = -1;
            // Samples are taken at cell centres: for a bounding box from 0 to 16 the X values are
            // 0.5, 1.5 … 15.5, so no sample lies on the box edge.
            const int n = 16;                                                              // malla 16x16 sobre la caja del polígono
            for (int ix = 0; ix < n; ix++)
            {
                for (int iy = 0; iy < n; iy++)
                {
                    // A new evaluator is made for each cell, and its Origin must be set before
                    // MeasureSegment is used for that cell.
                    var medidor = new SegmentDistanceEvaluator();
                    medidor.Origin = new XYZ(xMin + (xMax - xMin) * (ix + 0.5) / n, yMin + (yMax - yMin) * (iy + 0.5) / n, 0);
                    if (!IsInsidePolygon(bordes, medidor.Origin)) continue;             // descartar puntos fuera del polígono
                    double margen = bordes.Min(medidor.MeasureSegment);
                    // The best margin starts at -1, so the first interior sample whose
                    // nearest-edge distance is above -1 replaces the empty result. Ties keep the
                    // earlier sample.
                    if (margen > mejorMargen) { mejorMargen = margen; mejor = medidor.Origin; }
                }
            }
            return mejor;                                                                   // null si no hay ningún punto interior dentro del polígono
        }

        /// <summary>Pasa todas las vistas de planta (sin plantillas) al podador de vistas.</summary>
        private static void ApplyVisibilityToPlanViews(Document doc)
        {
            // Templates are excluded, so only real plan views are passed on.
            List<ElementId> vistas = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                .Where(v => !v.IsTemplate)
                .Select(v => v.Id)
                .ToList();
            ViewPruner.PruneCopies(doc, vistas, null);
        }

        /// <summary>Configura el rango de vista de la planta de acero: corte 5 cm por encima de lo más alto de las losas del nivel,
        /// superior a la altura del corte, inferior y profundidad a -1.20 m, todo referido al nivel.</summary>
        private static void SetPlanViewRange(ViewPlan vista, LevelGroup grupo)
        {
            var tope = new TopElevationOffset();
            tope.Elevation = grupo.Nivel.ProjectElevation;
            // Both reinforced slabs and slabs listed without steel count toward the cut height.
            // Elements without a bounding box are ignored, and a level with no usable box gives 0.
            double sobreNivel = grupo.Losas.Select(l => (Element)l.Losa).Concat(grupo.SinAcero)
                .Select(e => e.get_BoundingBox(null))
                .Where(bb => bb != null)
                .Select(tope.TopOffset)
                .DefaultIfEmpty(0.0)
                .Max();
            // For example, a slab top 0.20 m above the level is 0.656 ft, which gives 0.20 + 0.05
            // = 0.25 m. A top below the level is clamped to 0, so the cut stays at least 5 cm
            // above the level.
            double altCorteM = Math.Max(0.0, sobreNivel) * PieAMetros + 0.05;
            var pvr = vista.GetViewRange();
            foreach (var (plano, offsetM) in new[]
            {
                (PlanViewPlane.CutPlane, altCorteM),
                (PlanViewPlane.TopClipPlane, altCorteM),
                (PlanViewPlane.BottomClipPlane, -1.2),
                (PlanViewPlane.ViewDepthPlane, -1.2)
            })
            {
                // Every plane is tied to the group's level, so all four offsets are measured from
                // that same elevation.
                pvr.SetLevelId(plano, grupo.Nivel.Id);
                pvr.SetOffset(plano, offsetM / PieAMetros);
            }
            // If Revit rejects the range, the error is swallowed and the view keeps its previous
            // range.
            try { vista.SetViewRange(pvr); } catch (Exception) { }
        }

        /// <summary>Ajusta el recuadro de la vista a las losas del nivel y a los ejes visibles (recortados a 15 m más allá de las
        /// losas), con 1.5 m de margen por lado. El recuadro queda activo y oculto.</summary>
        private static void SetCropBoxToSlabs(Document doc, LevelGroup grupo)
        {
            ViewPlan vista = grupo.Vista;
            List<BoundingBoxXYZ> cajas = grupo.Losas.Select(l => (Element)l.Losa).Concat(grupo.SinAcero)
                .Select(e => e.get_BoundingBox(null))
                .Where(bb => bb != null)
                .ToList();
            // With no slab boxes there is nothing to fit, and the crop box is left unchanged.
            if (cajas.Count == 0) return;
            double xMin = cajas.Min(bb => bb.Min.X);
            double yMin = cajas.Min(bb => bb.Min.Y);
            double xMax = cajas.Max(bb => bb.Max.X);
            double yMax = cajas.Max(bb => bb.Max.Y);
            double cx = (xMin + xMax) / 2.0;
            double cy = (yMin + yMax) / 2.0;
            // Grid ends are clamped into a square centred on the slabs whose side is the larger
            // slab extent plus 15 m. For slabs 20 m by 10 m the side is 35 m, so grids can widen
            // the box by up to 7.5 m along X and 12.5 m along Y.
            double lado = Math.Max(xMax - xMin, yMax - yMin) + 15.0 / PieAMetros;
            foreach (Grid eje in new FilteredElementCollector(doc, vista.Id).OfClass(typeof(Grid)).Cast<Grid>())
            {
                // Only straight grids count; curved grids never change the extents.
                if (!(eje.Curve is Line linea)) continue;
                foreach (XYZ p in new[] { linea.GetEndPoint(0), linea.GetEndPoint(1) })
                {
                    double px = ValueHelpers.Clamp(p.X, cx - lado / 2.0, cx + lado / 2.0);
                    double py = ValueHelpers.Clamp(p.Y, cy - lado / 2.0, cy + lado / 2.0);
                    // Clamped grid ends only enlarge the slab extents. A grid lying inside the
                    // slabs never shrinks them.
                    xMin = Math.Min(xMin, px);
                    xMax = Math.Max(xMax, px);
                    yMin = Math.Min(yMin, py);
                    yMax = Math.Max(yMax, py);
                }
            }
            double margen = 1.5 / PieAMetros;
            BoundingBoxXYZ crop = vista.CropBox;
            // The extents are in model coordinates, while the crop box Min and Max are in the
            // crop's own coordinates. All four corners are mapped back, because under a rotated
            // crop transform any of them may become the minimum or maximum.
            Transform inversa = crop.Transform.Inverse;
            List<XYZ> esquinas = new[]
            {
                new XYZ(xMin - margen, yMin - margen, 0),
                new XYZ(xMax + margen, yMax + margen, 0),
                new XYZ(xMin - margen, yMax + margen, 0),
                new XYZ(xMax + margen, yMin - margen, 0)
            }.Select(inversa.OfPoint).ToList();
            // The existing Z limits are kept, so only the plan extent changes.
            crop.Min = new XYZ(esquinas.Min(p => p.X), esquinas.Min(p => p.Y), crop.Min.Z);
            crop.Max = new XYZ(esquinas.Max(p => p.X), esquinas.Max(p => p.Y), crop.Max.Z);
            vista.CropBoxActive = true;
            vista.CropBox = crop;
            vista.CropBoxVisible = false;
        }

        /// <summary>Escala fija si se indicó; si no, la primera escala estándar en la que caben todas las vistas (1:200 en último caso).</summary>
        private static int ChooseViewScale(List<ViewPlan> vistas, int escalaFija)
        {
            // A positive fixed scale skips the fit check; zero or a negative value triggers
            // automatic selection.
            if (escalaFija > 0) return escalaFija;
            int[] escalas = { 50, 75, 100, 125, 150, 200 };
            // Scales are tried from largest detail (1:50) to smallest, so the first one for which
            // every view passes the check is returned.
            for (int i = 0; i < escalas.Length; i++)
            {
                var ajuste = new CropFitChecker();
                ajuste.Scale = escalas[i];
                if (vistas.All(ajuste.FitsCropBox)) return ajuste.Scale;
            }
            return 200;
        }

        /// <summary>True si todos los ejes son rectos y comparten como mucho dos direcciones en planta.</summary>
        private static bool HasAtMostTwoGridDirections(List<Grid> ejes)
        {
            var direcciones = new List<XYZ>();
            foreach (Grid eje in ejes)
            {
                var comparador = new ParallelDirectionMatcher();
                // A curved grid, or one with no planar direction, makes the result false at once.
                // An empty list gives true.
                if (!(eje.Curve is Line linea)) return false;
                comparador.Direction = NormalizePlanar(linea.Direction);
                if (comparador.Direction == null) return false;
                // A direction counts as new only when no stored direction is nearly parallel to
                // it, so opposite-facing grids along the same line are counted once.
                if (!direcciones.Any(comparador.IsNearlyParallel)) direcciones.Add(comparador.Direction);
            }
            return direcciones.Count <= 2;
        }

        #endregion

        #region Estilos de línea

        /// <summary>Busca o crea el patrón de línea de trazos (2.5 mm de trazo, 1.2 mm de espacio).</summary>
        private static ElementId GetOrCreateLinePattern(Document doc)
        {
            try
            {
                // An existing pattern with the same name is reused, so running again does not
                // create a duplicate.
                LinePatternElement existente = LinePatternElement.GetLinePatternElementByName(doc, global::Resources.Messages.LinePatternName());
                if (existente != null) return existente.Id;
                var patron = new LinePattern(global::Resources.Messages.LinePatternName());
                patron.SetSegments(new List<LinePatternSegment>
                {
                    new LinePatternSegment(LinePatternSegmentType.Dash, 2.5 / 304.8),
                    new LinePatternSegment(LinePatternSegmentType.Space, 1.2 / 304.8)
                });
                return LinePatternElement.Create(doc, patron).Id;
            }
            catch (Exception) { return ElementId.InvalidElementId; }
        }

        /// <summary>Asigna el patrón de línea a la proyección del estilo (si ambos son válidos) y devuelve el mismo estilo.</summary>
        private static GraphicsStyle ApplyLinePattern(GraphicsStyle estilo, ElementId patron)
        {
            if (estilo != null && patron != ElementId.InvalidElementId)
            {
                try { estilo.GraphicsStyleCategory.SetLinePatternId(patron, GraphicsStyleType.Projection); }
                catch (Exception) { }
            }
            return estilo;
        }

        #endregion

        #region Apoyos (vigas y muros estructurales)

        /// <summary>Vigas rectas casi horizontales y muros estructurales rectos (excepto los de encofrado) del modelo.</summary>
        private static List<BarShape> CollectFramingMembers(Document doc)
        {
            var apoyos = new List<BarShape>();
            foreach (FamilyInstance viga in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralFraming).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
            {
                if (!(viga.Location is LocationCurve lc)) continue;
                // Direction is a unit vector, so |Z| < 0.3 keeps beams sloping less than about
                // 17.5° from horizontal.
                if (lc.Curve is Line eje && Math.Abs(eje.Direction.Z) < 0.3)
                    apoyos.Add(new BarShape(viga, eje));
            }
            foreach (Wall muro in new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>())
            {
                if (!(muro.Location is LocationCurve lc) || !(lc.Curve is Line eje)) continue;
                // A missing parameter gives null, which is not 1, so such walls are skipped.
                if (muro.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT)?.AsInteger() != 1) continue;
                if (FormworkTools.ContainsKeyword(muro.WallType?.Name)) continue;
                apoyos.Add(new BarShape(muro, eje));
            }
            return apoyos;
        }

        /// <summary>Franjas de apoyo sobre la losa: apoyos cercanos a su caja y paralelos a la dirección U del marco, expresados en
        /// coordenadas del marco (posición transversal, medio ancho y tramo inicial/final).</summary>
        private static List<Rect4> BuildBeamSpans(SlabData losa, List<BarShape> apoyos, Dictionary<ElementId, double> anchos)
        {
            var franjas = new List<Rect4>();
            BoundingBoxXYZ caja = losa.Losa.get_BoundingBox(null);
            if (caja == null) return franjas;
            SlabFrame marco = losa.Marco;
            XYZ dirU = NormalizePlanar(marco.U) ?? XYZ.BasisX;
            double holgura = 0.3 / PieAMetros;
            double holguraZ = 0.5 / PieAMetros;
            foreach (BarShape apoyo in apoyos)
            {
                BoundingBoxXYZ bb = apoyo.Element.get_BoundingBox(null);
                // This is an overlap test between bounding boxes, with 0.3 m of slack in plan and
                // 0.5 m vertically. It lets supports that only touch the slab edge, or sit just
                // below it, count.
                if (bb == null
                    || bb.Max.X < caja.Min.X - holgura || bb.Min.X > caja.Max.X + holgura
                    || bb.Max.Y < caja.Min.Y - holgura || bb.Min.Y > caja.Max.Y + holgura
                    || bb.Max.Z < caja.Min.Z - holguraZ || bb.Min.Z > caja.Max.Z + holguraZ) continue;
                XYZ dir = NormalizePlanar(apoyo.Eje.Direction);
                // |dot| ≥ 0.85 accepts supports within about 31.8° of U, in either sense.
                if (dir == null || Math.Abs(dir.DotProduct(dirU)) < 0.85) continue;
                // Widths are cached per element across slabs. A zero width is cached too, so a
                // support without measurable geometry is measured only once and then always
                // dropped.
                if (!anchos.TryGetValue(apoyo.Element.Id, out double ancho))
                    anchos[apoyo.Element.Id] = ancho = GetFramingWidth(apoyo);
                if (ancho <= 0) continue;
                // The two span values are ordered with Min and Max, so the strip runs from start
                // to end whatever the orientation of the support's line.
                double s0 = marco.SpanOf(ProjectOntoFrame(marco, apoyo.Eje.GetEndPoint(0)));
                double s1 = marco.SpanOf(ProjectOntoFrame(marco, apoyo.Eje.GetEndPoint(1)));
                // The cross position is taken at the normalized midpoint of the support's line,
                // and the strip's half width is half the support width.
                franjas.Add(new Rect4(marco.CrossOf(ProjectOntoFrame(marco, apoyo.Eje.Evaluate(0.5, true))), ancho / 2.0, Math.Min(s0, s1), Math.Max(s0, s1)));
            }
            return franjas;
        }

        /// <summary>Ancho del apoyo: el del muro, o el de la geometría de la viga medido perpendicular a su eje en planta.</summary>
        private static double GetFramingWidth(BarShape apoyo)
        {
            var transversal = new ProjectionAxis();
            // Walls report their own thickness directly; only beams are measured from their
            // geometry.
            if (apoyo.Element is Wall muro) return muro.Width;
            XYZ dir = NormalizePlanar(apoyo.Eje.Direction);
            if (dir == null) return 0.0;
            // Rotating the planar direction (x, y) by 90° gives (-y, x), the axis across the beam
            // in plan.
            transversal.Axis = new XYZ(-dir.Y, dir.X, 0);
            List<XYZ> puntos = CollectGeometryPoints(apoyo.Element);
            // A beam with no geometry points gets width 0, and BuildBeamSpans then drops it.
            if (puntos.Count <= 0) return 0.0;
            return puntos.Max(transversal.ProjectOntoAxis) - puntos.Min(transversal.ProjectOntoAxisAlt);
        }

        #endregion
    }
}
