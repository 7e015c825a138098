/*
 * Converts analysis-model geometry given in metres into Revit elements, using 3.280839895013123 to
 * reach Revit's internal feet. Plate groups and frame sections both pass their outlines through
 * UnionOutlines, which extrudes, merges and reads back the bottom face's loops; the largest loop
 * becomes the outline and the rest become holes. Each new shape is centred, recorded in
 * ctx.NombresForma, and built as an extrusion family whose path goes into ctx.RutasForma, while
 * plate groups also queue a PlacedForm in ctx.PlacasForma. CreateColumn, CreateBeam and CreateWall
 * then place instances on levels from ctx.Niveles. Shape failures add a warning to
 * resultado.Avisos instead of throwing.
 */
using App.Icons;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using MelteLor.Comun;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace MelteLor.Etabs
{
    public static partial class ImportadorEtabs
    {
        /// <summary>
        /// Returns false, with a warning already added, when the plates cannot be merged into one
        /// outline or the family cannot be built; otherwise it queues one PlacedForm for the whole
        /// group.
        /// </summary>
        private static bool ImportPlateGroup(Document doc, List<LectorE2k.Placa> placas, ImportContext ctx, Resultado resultado)
        {
            var grupo = new PlateGroup { Plates = placas };
            // The label is the first plate's id, plus the count of remaining plates when there are
            // several. It appears in progress and warning text and in the family name when no pier
            // is found.
            var forma = placas[0].Id + (placas.Count > 1 ? Resources.Messages.Ur() + (placas.Count - 1) : Resources.Messages.bu());
            Avance.Paso(Resources.Messages.aMQ() + forma + Resources.Messages.IJ() + placas[0].Piso + Resources.Messages.Sc());
            List<List<(double, double)>> ventanas;
            // A Revit geometry failure during the union is treated the same as an unusable result.
            try { ventanas = UnionOutlines(placas.Select(grupo.GetRectangle).ToList()); }
            catch (Exception) { ventanas = null; }
            // A null result means the merged plan did not give exactly one bottom face, for
            // example when the pieces do not touch.
            if (ventanas == null || ventanas.Count == 0) { resultado.Avisos.Add(Resources.Messages.WS() + forma + Resources.Messages.IJ() + placas[0].Piso + Resources.Messages.aMq()); return false; }
            var exterior = ventanas.OrderByDescending(l => Math.Abs(ComputeSignedArea(l))).First();
            double minX = exterior.Min(q => q.Item1), maxX = exterior.Max(q => q.Item1);
            double minY = exterior.Min(q => q.Item2), maxY = exterior.Max(q => q.Item2);
            // The centre of the bounding box is rounded to 4 decimals; x from 0 to 0.3 gives cx
            // 0.15. The family is drawn around this centre, and the PlacedForm's X/Y put it back
            // in place.
            double cx = Math.Round((minX + maxX) / 2, 4), cy = Math.Round((minY + maxY) / 2, 4);
            List<(double, double)> Centrar(List<(double, double)> l) => l.Select(q => (q.Item1 - cx, q.Item2 - cy)).ToList();
            var envolventeSeccion = Centrar(exterior);
            var perfilesForma = ventanas.Where(l => l != exterior).Select(Centrar).ToList();
            // The key is the text of every centred loop, so identical shapes at different
            // positions share one family.
            var serialForma = string.Join(Resources.Messages.nK(), new[] { envolventeSeccion }.Concat(perfilesForma).Select(DelegateCache.Instance.JoinPairList));
            if (!ctx.NombresForma.ContainsKey(serialForma))
            {
                var pier = placas.Select(DelegateCache.Instance.GetPlatePier).FirstOrDefault(s => !string.IsNullOrEmpty(s)) ?? Resources.Messages.bu();
                // Width and depth come from the bounding box and are multiplied by 100 inside the
                // name.
                var nombreBase = string.Format(Resources.Messages.aMR(), pier.Length > 0 ? pier : forma, (maxX - minX) * 100, (maxY - minY) * 100);
                var libre = nombreBase; int sfx = 2;
                while (ctx.NombresForma.Values.Contains(libre)) libre = string.Format(Resources.Messages.aMr(), nombreBase, sfx++);
                bool existe = new FilteredElementCollector(doc).OfClass(typeof(Family)).Any(f => f.Name == libre);
                // When the document already has a family with this name, no file is built and
                // RutasForma gets no entry, but the name is still recorded.
                if (!existe)
                {
                    try
                    {
                        var temp = Path.Combine(Path.GetTempPath(), Resources.Messages.u(), Resources.Messages.aMS()); Directory.CreateDirectory(temp);
                        ctx.RutasForma[serialForma] = ExtrusionFamilyBuilder.CreateFamilyFromContour(doc.Application, libre, envolventeSeccion, temp, perfilesForma);
                    }
                    catch (Exception ex) { resultado.Avisos.Add(Resources.Messages.WS() + forma + Resources.Messages.IJ() + placas[0].Piso + Resources.Messages.aMs() + ex.Message + Resources.Messages.aMT()); return false; }
                }
                ctx.NombresForma[serialForma] = libre;
            }
            // Ids are sorted ordinally so the same set of plates gives the same Id in any order.
            // The vertical range runs from the lowest base to the highest top.
            ctx.PlacasForma.Add(new PlacedForm { Id = Resources.Messages.WS() + string.Join(Resources.Messages.Ur(), placas.Select(pl => pl.Id).OrderBy(q => q, StringComparer.Ordinal)), Piso = placas[0].Piso, PisoBase = placas[0].PisoBase, Forma = serialForma, X = cx, Y = cy, ZBase = placas.Min(pl => pl.ZBase), ZTope = placas.Max(pl => pl.ZTope) });
            return true;
        }

        /// <summary>
        /// Runs once per section key. It silently skips sections without outlines or with zero net
        /// area.
        /// </summary>
        private static void ImportFrameSection(Document doc, LectorE2k.SeccionPortico seccion, ImportContext ctx, Resultado resultado)
        {
            var clave = Resources.Messages.aLw() + seccion.Nombre;
            if (ctx.NombresForma.ContainsKey(clave) || seccion.Contornos == null) return;
            Avance.Paso(Resources.Messages.aMt() + seccion.Nombre);
            List<List<(double, double)>> contornos;
            // Outlines are made counterclockwise before extrusion so every loop has the same
            // winding.
            try { contornos = UnionOutlines(seccion.Contornos.Select(EnsureCounterClockwise).ToList()); }
            catch (Exception) { contornos = null; }
            if (contornos == null || contornos.Count == 0) { resultado.Avisos.Add(Resources.Messages.aMg() + seccion.Nombre + Resources.Messages.aMU()); return; }
            var exterior = contornos.OrderByDescending(l => Math.Abs(ComputeSignedArea(l))).First();
            var huecos = contornos.Where(l => l != exterior).ToList();
            // Centro del área: los huecos restan su área al contorno exterior.
            double areaTotal = 0, cx = 0, cy = 0;
            // The outer loop weighs +1 and holes weigh -1. For a 0.4×0.4 square centred at 0.2
            // with a 0.04 hole centred at 0.3: (0.032-0.012)/0.12 ≈ 0.1667.
            foreach (var (contorno, peso) in new[] { (exterior, 1d) }.Concat(huecos.Select(l => (l, -1d))))
            {
                double area = Math.Abs(ComputeSignedArea(contorno));
                var (gx, gy) = ComputeCentroid(contorno);
                areaTotal += peso * area;
                cx += peso * area * gx;
                cy += peso * area * gy;
            }
            // Zero net area would divide by zero below, so the section is dropped without a
            // warning.
            if (Math.Abs(areaTotal) < 1e-9) return;
            cx /= areaTotal;
            cy /= areaTotal;
            List<(double, double)> Centrar(List<(double, double)> l) => l.Select(q => (q.Item1 - cx, q.Item2 - cy)).ToList();
            var nombre = Resources.Messages.aMu() + seccion.Nombre;
            // An existing family with this name is reused as is, without building a new file.
            if (!new FilteredElementCollector(doc).OfClass(typeof(Family)).Any(f => f.Name == nombre))
            {
                try
                {
                    var temp = Path.Combine(Path.GetTempPath(), Resources.Messages.u(), Resources.Messages.aMS()); Directory.CreateDirectory(temp);
                    ctx.RutasForma[clave] = ExtrusionFamilyBuilder.CreateFamilyFromContour(doc.Application, nombre, Centrar(exterior), temp, huecos.Select(Centrar).ToList());
                }
                catch (Exception ex) { resultado.Avisos.Add(Resources.Messages.aMg() + seccion.Nombre + Resources.Messages.aMV() + ex.Message + Resources.Messages.aMv()); return; }
            }
            ctx.NombresForma[clave] = nombre;
        }

        /// <summary>
        /// Lists with zero or positive area are returned as the same instance. Only clockwise lists
        /// are copied in reverse.
        /// </summary>
        private static List<(double, double)> EnsureCounterClockwise(List<(double, double)> puntos)
        {
            if (!(ComputeSignedArea(puntos) < 0)) return puntos;
            return Enumerable.Reverse(puntos).ToList();
        }

        /// <summary>
        /// Uses the standard polygon centroid formula. The sign of s cancels, so winding does not
        /// matter; the square (0,0),(2,0),(2,2),(0,2) gives s 8 and the centroid (1,1).
        /// </summary>
        private static (double, double) ComputeCentroid(List<(double, double)> puntos)
        {
            double s = 0, sx = 0, sy = 0;
            for (int i = 0; i < puntos.Count; i++)
            {
                var aa = puntos[i];
                var bb = puntos[(i + 1) % puntos.Count];
                double cruz = aa.Item1 * bb.Item2 - bb.Item1 * aa.Item2;
                s += cruz;
                sx += (aa.Item1 + bb.Item1) * cruz;
                sy += (aa.Item2 + bb.Item2) * cruz;
            }
            // A near-zero area, such as collinear points, falls back to the plain average of the
            // vertices.
            if (!(Math.Abs(s) < 1e-12)) return (sx / (3 * s), sy / (3 * s));
            return (puntos.Average(q => q.Item1), puntos.Average(q => q.Item2));
        }

        /// <summary>
        /// Each outline is closed by joining its last point to its first and extruded 1 foot up,
        /// and the prisms are merged one by one.
        /// </summary>
        private static List<List<(double, double)>> UnionOutlines(List<List<(double, double)>> rectangulos)
        {
            Solid union = null;
            foreach (var rect in rectangulos)
            {
                var puntos = rect.Select(q => new XYZ(q.Item1 * FeetPerMeter, q.Item2 * FeetPerMeter, 0)).ToList();
                var lazo = new CurveLoop();
                for (int i = 0; i < puntos.Count; i++) lazo.Append(Line.CreateBound(puntos[i], puntos[(i + 1) % puntos.Count]));
                var prisma = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { lazo }, XYZ.BasisZ, 1);
                union = union == null ? prisma : BooleanOperationsUtils.ExecuteBooleanOperation(union, prisma, BooleanOperationsType.Union);
            }
            // Only faces whose normal points down are read, and there must be exactly one. Empty
            // input, or separate pieces that give several faces, yields null.
            var caras = union != null ? union.Faces.OfType<PlanarFace>().Where(f => f.FaceNormal.Z < -0.5).ToList() : null;
            if (caras == null || caras.Count != 1) return null;
            var contornos = new List<List<(double, double)>>();
            foreach (EdgeArray bordes in caras[0].EdgeLoops)
            {
                var contorno = new List<(double, double)>();
                foreach (Edge arista in bordes)
                {
                    // The start point of each edge, taken along the face's own direction, keeps
                    // the points in loop order. Dividing by the factor converts them back to
                    // metres.
                    var p = arista.AsCurveFollowingFace(caras[0]).GetEndPoint(0);
                    contorno.Add((p.X / FeetPerMeter, p.Y / FeetPerMeter));
                }
                contorno = RemoveCollinearPoints(contorno);
                // Loops with fewer than 3 points left after cleaning are dropped.
                if (contorno.Count >= 3) contornos.Add(contorno);
            }
            return contornos;
        }

        /// <summary>
        /// Treats the list as closed, so the first point is compared with the last.
        /// </summary>
        private static List<(double, double)> RemoveCollinearPoints(List<(double, double)> puntos)
        {
            var depurados = new List<(double, double)>();
            for (int i = 0; i < puntos.Count; i++)
            {
                var previo = puntos[(i - 1 + puntos.Count) % puntos.Count];
                var actual = puntos[i];
                var siguiente = puntos[(i + 1) % puntos.Count];
                double cruz = (actual.Item1 - previo.Item1) * (siguiente.Item2 - actual.Item2) - (actual.Item2 - previo.Item2) * (siguiente.Item1 - actual.Item1);
                double distancia = Math.Sqrt((actual.Item1 - previo.Item1) * (actual.Item1 - previo.Item1) + (actual.Item2 - previo.Item2) * (actual.Item2 - previo.Item2));
                // A point stays only if it lies at least 0.001 from the previous point and the
                // path turns there. In (0,0),(1,0),(2,0),(2,1), the point (1,0) has cross 0 and is
                // removed.
                if (!(distancia < 0.001) && Math.Abs(cruz) > 1e-7) depurados.Add(actual);
            }
            return depurados;
        }

        /// <summary>
        /// Shoelace formula: the result is positive for counterclockwise order; the square of side
        /// 2 gives 4.
        /// </summary>
        private static double ComputeSignedArea(List<(double, double)> puntos)
        {
            double s = 0;
            for (int i = 0; i < puntos.Count; i++)
            {
                var aa = puntos[i];
                var bb = puntos[(i + 1) % puntos.Count];
                s += aa.Item1 * bb.Item2 - bb.Item1 * aa.Item2;
            }
            return s / 2;
        }

        /// <summary>
        /// Returns false when the shape has no type yet or either level is missing. Offsets are
        /// absolute Z minus each level's elevation, so the column spans ZBase to ZTope.
        /// </summary>
        private static bool CreateColumn(Document doc, PlacedForm f, ImportContext ctx)
        {
            if (!ctx.TiposForma.TryGetValue(f.Forma, out var tipo)) return false;
            if (!ctx.Niveles.TryGetValue(f.PisoBase, out var baseLvl) || !ctx.Niveles.TryGetValue(f.Piso, out var topLvl)) return false;
            var punto = new XYZ(f.X * FeetPerMeter, f.Y * FeetPerMeter, baseLvl.ProjectElevation);
            var col = doc.Create.NewFamilyInstance(punto, tipo, baseLvl, StructuralType.Column);
            col.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)?.Set(topLvl.Id);
            col.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM)?.Set(ctx.ToFeetWithOffset(f.ZBase) - baseLvl.ProjectElevation);
            col.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM)?.Set(ctx.ToFeetWithOffset(f.ZTope) - topLvl.ProjectElevation);
            // The comment stores the key built from the id and story, as the scan before each import reads it.
            col.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(ctx.MakeKey(f.Id, f.Piso));
            return true;
        }

        private static bool CreateBeam(Document doc, LectorE2k.Viga b, ImportContext ctx, Resultado resultado, Autodesk.Revit.DB.Structure.StructuralType tipoModelo = Autodesk.Revit.DB.Structure.StructuralType.Beam)
        {
            // Beams need both a level and a type keyed by the section name.
            if (!ctx.Niveles.TryGetValue(b.Piso, out var lvl) || !ctx.TiposViga.TryGetValue(b.Seccion.Nombre, out var tipo)) return false;
            var p1 = new XYZ(b.X1 * FeetPerMeter, b.Y1 * FeetPerMeter, ctx.ToFeetWithOffset(b.Z1));
            var p2 = new XYZ(b.X2 * FeetPerMeter, b.Y2 * FeetPerMeter, ctx.ToFeetWithOffset(b.Z2));
            // Segments shorter than 0.05 m, expressed in feet, are skipped.
            if (p1.DistanceTo(p2) < 0.16404199475065617) return false;
            var vig = doc.Create.NewFamilyInstance(Line.CreateBound(p1, p2), tipo, lvl, tipoModelo);
            vig.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(ctx.MakeKey(b.Id, b.Piso));
            if (b.Cardinal != 8)
            {
                // Cardinal 8 keeps the default justification. Rows 1-3, 7-9 and 4-6 give Z values
                // 3, 0 and 1; columns 1/4/7, 3/6/9 and 2/5/8 give Y values 0, 3 and 1. For
                // example, cardinal 1 gives 3 and 0.
                int jz = b.Cardinal is 1 or 2 or 3 ? 3 : (b.Cardinal is 7 or 8 or 9 ? 0 : 1);
                int jy = b.Cardinal is 1 or 4 or 7 ? 0 : (b.Cardinal is 3 or 6 or 9 ? 3 : 1);
                vig.get_Parameter(BuiltInParameter.Z_JUSTIFICATION)?.Set(jz);
                vig.get_Parameter(BuiltInParameter.Y_JUSTIFICATION)?.Set(jy);
            }
            // The angle is read in degrees and stored in radians. A zero angle leaves the
            // parameter unchanged.
            if (Math.Abs(b.Angulo) > 0.000001) vig.get_Parameter(BuiltInParameter.STRUCTURAL_BEND_DIR_ANGLE)?.Set(b.Angulo * Math.PI / 180.0);
            return true;
        }

        private static bool CreateWall(Document doc, LectorE2k.Placa p, ImportContext ctx, Dictionary<string, WallType> tiposMuro)
        {
            // El alto del muro es la altura del propio objeto.
            if (!ctx.Niveles.TryGetValue(p.PisoBase, out var lvl) || !tiposMuro.TryGetValue(p.Prop.Nombre, out var tipo)) return false;
            // The wall line lies at the base level's elevation.
            var linea = Line.CreateBound(new XYZ(p.X1 * FeetPerMeter, p.Y1 * FeetPerMeter, lvl.ProjectElevation), new XYZ(p.X2 * FeetPerMeter, p.Y2 * FeetPerMeter, lvl.ProjectElevation));
            var muro = Wall.Create(doc, linea, tipo.Id, lvl.Id, (p.ZTope - p.ZBase) * FeetPerMeter, ctx.ToFeetWithOffset(p.ZBase) - lvl.ProjectElevation, false, true);
            var filtroNivel = new LevelTopFilter { Resolver = ctx, Plate = p };
            // The first level the filter accepts becomes the wall's top, with zero offset, in
            // place of the fixed height.
            var nVecino = ctx.Niveles.Values.FirstOrDefault(filtroNivel.MatchesTopElevation);
            if (nVecino != null)
            {
                muro.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.Set(nVecino.Id);
                muro.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET)?.Set(0d);
            }
            muro.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(ctx.MakeKey(p.Id, p.Piso));
            return true;
        }
    }
}
