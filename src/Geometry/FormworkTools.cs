/*
 * Provides the shared helpers behind the formwork commands. They read solids from elements, create
 * formwork walls and move elements to another level while keeping their height, and join formwork
 * to the concrete it overlaps so that the concrete cuts it. They also measure how much of a face
 * touches concrete, find free stretches along sample lines, clean and offset outlines, create
 * coloured formwork types and materials, and build report text. A typical flow is:
 * ApplyFormworkTypes creates the types, CreateWall places formwork, then JoinWithObstacles
 * regenerates the document and resolves the joins. GetIntersectionIntervals is run once per sample
 * line, and FindFreeIntervals combines those lists. The static run snapshot is shared by every
 * TryNumberPreviousElement call in one run. That method keeps a single "N reales" counter line in
 * the caller's list, which BuildNoteText later removes and turns into text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelteLor.Comun;
using MelteLor.Metrados;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace Geometry
{
    /// <summary>Constantes y utilidades compartidas por el modelado y el metrado de ENCOFRADO_RENTEDOR.</summary>
    internal static class FormworkTools
    {
        /// <summary>
        /// Two millimetres in feet, the internal length unit of the API (304.8 mm per foot); it is
        /// the ray length and minimum line length used below.
        /// </summary>
        public const double Tol2mm = 2.0 / 304.8;
        public const double Tol1mm = 1.0 / 304.8;

        // Nombres de los tipos que ENCOFRADO_RENTEDOR crea o usa.
        public const string TipoZapatas = "Encofrado - Zapatas", TipoVigasCim = "Encofrado - Vigas de cimentación", TipoColumnas = "Encofrado - Columnas y placas", TipoMuros = "Encofrado - Muros", TipoLosasBorde = "Encofrado - Losas (borde)", TipoVigasLados = "Encofrado - Vigas (lados)", TipoVigasFondo = "Encofrado - Vigas (fondo)", TipoEscaleras = "Encofrado - Escaleras", TipoEscalerasFondo = "Encofrado - Escaleras (fondo)", TipoLosasFondo = "Encofrado - Losas (fondo)";

        /// <summary>
        /// Categorias que definen "contacto" entre dos caras.
        /// </summary>
        private static readonly BuiltInCategory[] CategoriasConcreto = 
        {
            BuiltInCategory.OST_StructuralFoundation,
            BuiltInCategory.OST_StructuralColumns,
            BuiltInCategory.OST_Walls,
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_GenericModel,
            BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_Stairs,
        };

        /// <summary>
        /// Run snapshot for TryNumberPreviousElement: the run number and document it was taken for,
        /// and the largest Wall or Floor id value present at that moment. It is refreshed whenever
        /// either the run or the document changes.
        /// </summary>
        private static int _corrida;
        private static Document? _docCorrida;
        private static long _ultimoPrevio;
        private const string YaTenia = "ya tenía(n) encofrado y se saltaron: para rehacerlo, borra antes el anterior.";

        /// <summary>
        /// Fine detail level returns the full geometry; references are not requested because only
        /// solids and their volumes are read.
        /// </summary>
        public static Options CreateGeometryOptions()
            => new Options { ComputeReferences = false, DetailLevel = ViewDetailLevel.Fine };


        // Sólidos con volumen del elemento, incluidos los de sus instancias de familia.
        public static List<Solid> GetSolids(Element element, Options options)
        {
            // Takes solids at the top level and one level inside each GeometryInstance; nested
            // instances deeper than that are not descended. Solids with volume of 1e-9 or less are
            // empty shells and are dropped. A null geometry gives an empty list.
            List<Solid> resultado = new List<Solid>();
            GeometryElement geometria = element.get_Geometry(options);
            if (geometria == null) 
            {
                return resultado;
            }
            foreach (GeometryObject obj in geometria)
            {
                if (obj is Solid solido)
                {
                    if (solido.Volume > 1e-9)
                    {
                        resultado.Add(solido);
                    }
                    continue;
                }
                if (obj is GeometryInstance geomInstance)
                {
                    // GetInstanceGeometry returns the instance's solids already placed in model
                    // coordinates, so they can be mixed with top-level solids.
                    GeometryElement geomInst = geomInstance.GetInstanceGeometry();
                    if (geomInst == null)
                    {
                        continue;
                    }
                    foreach (GeometryObject sub in geomInst)
                    {
                        if (sub is Solid sub2 && sub2.Volume > 1e-9)
                        {
                            resultado.Add(sub2);
                        }
                    }
                }
            }
            return resultado;
        }




        public static double GetElevation(Level level)
            => level.ProjectElevation;


        public static Wall CreateWall(Document doc, Curve trazo, WallType type, Level baseLevel, double height, double volado)
        {
            // The wall is placed on the level, so the curve is shifted vertically by the
            // difference between the level elevation and the curve's start Z. For example, a curve
            // at Z 10.0 with the level at 9.5 is moved down 0.5; a curve already at the level is
            // used as it is.
            double desfase = GetElevation(baseLevel) - trazo.GetEndPoint(0).Z;
            Curve trazoCreado = Math.Abs(desfase) < 1e-9 ? trazo : trazo.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, desfase)));

            // The wall is created with zero offset, not flipped and not structural; the real
            // vertical offset is applied afterwards through WALL_BASE_OFFSET.
            Wall wall = Wall.Create(doc, trazoCreado, type.Id, baseLevel.Id, height, 0, false, false);
            // Disallowing joins at both ends keeps each formwork wall at its drawn length instead
            // of letting it extend or trim against neighbouring walls.
            WallUtils.DisallowWallJoinAtEnd(wall, 0);
            WallUtils.DisallowWallJoinAtEnd(wall, 1);

            Parameter paramVolado = wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET);
            if (paramVolado != null && !paramVolado.IsReadOnly)
            {
                paramVolado.Set(volado);
            }
            return wall;
        }

        /// <summary>
        /// Moves a wall or floor to another level while keeping its absolute height. Example:
        /// current level at 3.0 with offset 0.5 gives a real height of 3.5; with the destination at
        /// 6.0 the new offset is 3.5 − 6.0 = −2.5. Nothing changes when the destination is null,
        /// already assigned, or the parameters are missing or read-only.
        /// </summary>
        public static void RebaseToLevel(Document doc, Element element, Level? destino)
        {
            if (destino == null) return;
            try
            {
                BuiltInParameter bipLevel;
                BuiltInParameter bipOffset;
                if (element is Wall)
                {
                    bipLevel = BuiltInParameter.WALL_BASE_CONSTRAINT;
                    bipOffset = BuiltInParameter.WALL_BASE_OFFSET;
                }
                else
                {
                    bipLevel = BuiltInParameter.LEVEL_PARAM;
                    bipOffset = BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM;
                }
                Parameter pLevel = element.get_Parameter(bipLevel);
                Parameter pOffset = element.get_Parameter(bipOffset);
                if (pLevel == null || pOffset == null || pLevel.IsReadOnly || pOffset.IsReadOnly) return;

                ElementId idLevelActual = pLevel.AsElementId();
                if(idLevelActual == destino.Id)
                {
                    return;

                }
                Level? levelActual = doc.GetElement(idLevelActual) as Level;
                if (levelActual == null)
                {
                    return;
                }
                double alturaReal = levelActual.ProjectElevation + pOffset.AsDouble();
                pLevel.Set(destino.Id);
                pOffset.Set(alturaReal - destino.ProjectElevation);  // offset relativo al nuevo nivel.
            }
            catch (System.Exception) 
            { 
                // el elemento queda en su nivel original.
            }
        }

        // Una linea horizontal entre P y Q a la cota dada; null si es más corta que la tolerancia de curvas cortas.
        public static Line? CreateHorizontalLine(Document doc, XYZ P, XYZ Q, double z)
        {
            // Both points are flattened to the same elevation; segments at or below the
            // short-curve tolerance return null because Line.CreateBound would reject them.
            XYZ Pz = new XYZ(P.X, P.Y, z);
            XYZ Qz = new XYZ(Q.X, Q.Y, z);
            if (Pz.DistanceTo(Qz) <= doc.Application.ShortCurveTolerance)
            {
                return null;
            }
            return Line.CreateBound(Pz, Qz);
        }


        // Verdadero si las dos cajas se solapan o se tocan.
        public static bool BoxesOverlap(BoundingBoxXYZ b, BoundingBoxXYZ o)
            => !(b.Max.X < o.Min.X || o.Max.X < b.Min.X || b.Max.Y < o.Min.Y || o.Max.Y < b.Min.Y || b.Max.Z < o.Min.Z || o.Max.Z < b.Min.Z);
        /// <summary>
        /// Returns each element of the given categories with its model bounding box, for later box
        /// tests. Excluded ids, floors that fail IsSlabQualifying, and elements without a box are
        /// left out.
        /// </summary>
        public static List<(Element E, BoundingBoxXYZ B)> CollectBoundingBoxesByCategory(Document doc, ICollection<ElementId> exclusion, params BuiltInCategory[] categorias)
        {
            List<(Element E, BoundingBoxXYZ B)> obs = new List<(Element, BoundingBoxXYZ)>();
            foreach (BuiltInCategory categoria in categorias)
            {
                FilteredElementCollector col = new FilteredElementCollector(doc).OfCategory(categoria).WhereElementIsNotElementType();
                foreach (Element elem in col)
                {
                    if (exclusion.Contains(elem.Id))
                    {
                        continue;
                    }
                    // sólo las losas que cuentan como estructurales.
                    if (elem is Floor suelo && !IsSlabQualifying(suelo))
                    {
                        continue;
                    }
                    BoundingBoxXYZ bb = elem.get_BoundingBox(null);
                    if (bb != null)
                    {
                        obs.Add((elem, bb));
                    }
                }
            }
            return obs;
        }

        // Losa estructural o de al menos 17 cm de espesor, salvo que su tipo sea de encofrado.
        public static bool IsSlabQualifying(Floor suelo)
        {
            // Floors whose type name contains the formwork keyword never count, so formwork floors
            // are not treated as concrete.
            if (ContainsKeyword(suelo.FloorType?.Name))
            {
                return false;
            }
            if (suelo.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL)?.AsInteger() == 1)
            {
                return true;
            }
            return (suelo.get_Parameter(BuiltInParameter.STRUCTURAL_FLOOR_CORE_THICKNESS)?.AsDouble() ?? 0) >= 0.5577427821522309;
        }
        /// <summary>
        /// Pairs each element with its model bounding box; elements without a box are skipped.
        /// </summary>
        public static List<(Element E, BoundingBoxXYZ B)> GetBoundingBoxes(IEnumerable<Element> elementos)
        {
            List<(Element E, BoundingBoxXYZ B)> resultado = new List<(Element, BoundingBoxXYZ)>();
            foreach (Element elemento in elementos)
            {
                BoundingBoxXYZ bb = elemento.get_BoundingBox(null);
                if (bb != null)
                {
                    resultado.Add((elemento, bb));
                }
            }
            return resultado;
        }

        /// <summary>
        /// Une la geometría de cada elemento de encofrado con los obstáculos cuya caja toca la suya,
        /// de modo que el obstáculo corte al encofrado. Regenera antes el documento.
        /// </summary>
        public static JoinReport JoinWithObstacles(Document doc, IEnumerable<Element> elementos, IReadOnlyList<(Element E, BoundingBoxXYZ B)> obstaculos)
        {
            JoinReport resultado = new JoinReport();
            // Regenerating first makes bounding boxes and geometry of elements created earlier in
            // the same transaction current before they are tested.
            doc.Regenerate();
            foreach (Element elemento in elementos)
            {
                if (!elemento.IsValidObject)
                {
                    continue;
                }
                // A formwork element without a box cannot be tested against obstacles, so it is
                // reported as an error and skipped.
                BoundingBoxXYZ bb = elemento.get_BoundingBox(null);
                if (bb == null)
                {
                    resultado.Errores.Add(Resources.Messages.aEQ() + elemento.Id.Value.ToString() + Resources.Messages.ans());
                    continue;
                }
                foreach ((Element obstaculo, BoundingBoxXYZ bbObstaculo) in obstaculos)
                {
                    if (obstaculo.Id == elemento.Id || !obstaculo.IsValidObject || !BoxesOverlap(bb, bbObstaculo))
                    {
                        continue;
                    }
                    try
                    {
                        // Each overlapping pair is joined if needed, then the order is switched
                        // when the obstacle is not the cutting element, so the concrete always
                        // cuts the formwork. Uniones counts every pair that passes these steps,
                        // including pairs that were already joined.
                        if (!JoinGeometryUtils.AreElementsJoined(doc, elemento, obstaculo))
                        {
                            JoinGeometryUtils.JoinGeometry(doc, elemento, obstaculo);
                        }
                        if (!JoinGeometryUtils.IsCuttingElementInJoin(doc, obstaculo, elemento))
                        {
                            JoinGeometryUtils.SwitchJoinOrder(doc, elemento, obstaculo);
                            resultado.Invertidas++;
                        }
                        resultado.Uniones++;
                    }
                    catch (Autodesk.Revit.Exceptions.ArgumentException)
                    {
                    }
                    catch (Exception ex)
                    {
                        // Pairs rejected with the API's ArgumentException are skipped silently and
                        // not counted; any other failure is recorded with both ids and the message
                        // cut to 80 characters.
                        resultado.Errores.Add(Resources.Messages.anT() + elemento.Id.Value.ToString() + Resources.Messages.SY() + obstaculo.Id.Value.ToString() + Resources.Messages.gH() + TruncateText(ex.Message, 80));
                    }
                }
            }
            return resultado;
        }

        /// <summary>
        /// Join totals gathered by JoinWithObstacles and printed by AppendReportLines.
        /// </summary>
        public sealed class JoinReport
        {
            public int Uniones { get; set; }
            public int Invertidas { get; set; }
            public List<string> Errores { get; } = new List<string>();
        }


        /// <summary>
        /// Installs a SinAvisos instance as the transaction's failures preprocessor;
        /// ApplyFormworkTypes calls this right after starting its transaction.
        /// </summary>
        public static void SuppressWarnings(Transaction tx)
        {
            FailureHandlingOptions opt = tx.GetFailureHandlingOptions();
            opt.SetFailuresPreprocessor(new SinAvisos());
            tx.SetFailureHandlingOptions(opt);
        }
        /// <summary>
        /// Installs SinAvisos, clears failures after a rollback and turns off forced
        /// modal handling. It must be called on a started transaction before Commit for the
        /// handling to apply.
        /// </summary>
        public static void ApplyFailureHandling(Transaction tx)
        {
            FailureHandlingOptions opt = tx.GetFailureHandlingOptions();
            opt.SetFailuresPreprocessor(new SinAvisos());
            opt.SetClearAfterRollback(true);
            opt.SetForcedModalHandling(false);
            tx.SetFailureHandlingOptions(opt);
        }


        // Documento activo, siempre que sea un proyecto y no una familia.
        public static UIDocument? GetActiveUIDocument(ExternalCommandData d, ref string msg)
        {
            // The text placed in msg is returned to the caller through the ref parameter when no
            // usable project is available.
            UIDocument uid = d.Application.ActiveUIDocument;
            if (uid == null)
            {
                msg = "No hay proyectos abiertos.";
                return null;
            }
            if (uid.Document.IsFamilyDocument)
            {
                msg = "Abre un proyecto (el modelo), no una familia: esta herramienta modela en el proyecto.";
                return null;
            }
            return uid;
        }

        /// <summary>
        /// Verdadero si el tipo es de muro básico (no cortina ni apilado).
        /// </summary>
        public static bool IsBasicWall(WallType w)
            => w.Kind == WallKind.Basic;


        /// <summary>
        /// Estimates how much of a face touches concrete by sampling a 3×3 grid at 20%, 50% and 80%
        /// of its UV box. Each sample inside the face is moved 10 mm along the face normal, and a
        /// vertical 2 mm segment centred there is tested against nearby concrete solids. A sample
        /// counts as contact when more than 90% of the segment lies inside a solid. The result is
        /// contacts divided by samples; for example, 7 samples inside the face with 5 contacts
        /// gives 5/7 ≈ 0.71. With no samples inside the face the result is 0.
        /// </summary>
        public static double MeasureFaceOverlapRatio(Document doc, Face cara, ElementId hostNuestro, Options geoOptions)
        {
            BoundingBoxUV bbc = cara.GetBoundingBox();
            double rayo = FormworkTools.Tol2mm;
            int paraleleta = 0, misma = 0;

            ElementMulticategoryFilter filtro = new ElementMulticategoryFilter(CategoriasConcreto);

            // Solids are cached per element across all nine samples, so each candidate's geometry
            // is extracted at most once per call.
            Dictionary<ElementId, List<Solid>> solidsByElem = new Dictionary<ElementId, List<Solid>>();
            SolidCurveIntersectionOptions scOpt = new SolidCurveIntersectionOptions { ResultType = SolidCurveIntersectionMode.CurveSegmentsInside };
            foreach (double fu in new[] { 0.2, 0.5, 0.8 })
            {
                foreach (double fv in new[] { 0.2, 0.5, 0.8 })
                {
                    UV punto = new UV(bbc.Min.U + (bbc.Max.U - bbc.Min.U) * fu, bbc.Min.V + (bbc.Max.V - bbc.Min.V) * fv);
                    if (!cara.IsInside(punto))
                    {
                        continue;
                    }
                    XYZ origen = cara.Evaluate(punto) + cara.ComputeNormal(punto).Multiply(10.0 / 304.8);
                    paraleleta++;
                    Line rayoLinea = Line.CreateBound(origen - new XYZ(0, 0, rayo / 2), origen + new XYZ(0, 0, rayo / 2));
                    bool hayContacto = false;
                    // Only concrete-category elements whose box meets a cube of ±2 mm around the
                    // sample are tested.
                    foreach (Element elem in new FilteredElementCollector(doc).WherePasses(filtro).WhereElementIsNotElementType().WherePasses(new BoundingBoxIntersectsFilter(new Outline(origen - new XYZ(rayo, rayo, rayo), origen + new XYZ(rayo, rayo, rayo)))))
                    {
                        if (ContainsKeyword(doc.GetElement(elem.GetTypeId())?.Name))
                        {
                            continue;
                        }
                        // las losas ajenas sólo cuentan si son estructurales.
                        if (elem is Floor suelo && elem.Id != hostNuestro && !IsSlabQualifying(suelo))
                        {
                            continue;
                        }
                        if (elem is Wall murosuperp && !ShouldMeasureWall(doc, murosuperp))
                        {
                            continue;
                        }
                        if (!solidsByElem.TryGetValue(elem.Id, out List<Solid>? solids))
                        {
                            solidsByElem[elem.Id] = solids = GetSolids(elem, geoOptions);
                        }
                        foreach (Solid solid in solids)
                        {
                            try
                            {
                                // A solid that fails the intersection is skipped and the remaining
                                // solids are still tried.
                                SolidCurveIntersection inter = solid.IntersectWithCurve(rayoLinea, scOpt);
                                double longitudUtil = 0;
                                for (int s = 0; s < inter.SegmentCount; s++)
                                {
                                    longitudUtil += inter.GetCurveSegment(s).Length;
                                }
                                if (longitudUtil > 0.9 * rayo)
                                {
                                    hayContacto = true;
                                    break;
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                        if (hayContacto)
                        {
                            break;
                        }
                    }
                    if (hayContacto)
                    {
                        misma++;
                    }
                }
            }
            return paraleleta > 0 ? (double)misma / paraleleta : 0.0;
        }




        /// <summary>Sólidos de los elementos de concreto cuya caja interseca con la caja dada (ampliada por el margen).</summary>
        public static List<Solid> CollectSolidsInBox(Document doc, BoundingBoxXYZ boundingBoxXYZ, double margenSup, ICollection<ElementId> exclusion, Options opciones, bool soloEstructurales = true)
        {
            List<Solid> obs = new List<Solid>();
            XYZ margen = new XYZ(margenSup, margenSup, margenSup);
            Outline caja = new Outline(boundingBoxXYZ.Min - margen, boundingBoxXYZ.Max + margen);
            ElementMulticategoryFilter filtro = new ElementMulticategoryFilter(CategoriasConcreto);
            foreach (Element elem in new FilteredElementCollector(doc).WherePasses(filtro).WhereElementIsNotElementType().WherePasses(new BoundingBoxIntersectsFilter(caja)))
            {
                if (exclusion.Contains(elem.Id))
                {
                    continue;
                }
                if (ContainsKeyword(doc.GetElement(elem.GetTypeId())?.Name))
                {
                    continue;
                }
                if (elem is Floor suelo && soloEstructurales && !IsSlabQualifying(suelo))
                {
                    continue;
                }
                if (elem is Wall murorOarrup && !ShouldMeasureWall(doc, murorOarrup))
                {
                    continue;
                }
                obs.AddRange(GetSolids(elem, opciones));
            }
            return obs;
        }





        /// <summary>
        /// Intervalos [tmin, tmax] ocupados por los sólidos en una línea que comienza en perpBase a lo largo de dirPerp.
        /// </summary>
        public static List<(double T0, double T1)> GetIntersectionIntervals(XYZ perpBase, XYZ dirPerp, double maxPerp, List<Solid> solids)
        {
            // Casts a segment from perpBase of maxPerp along dirPerp and records where it runs
            // inside each solid. Positions are dot products with dirPerp, so they are distances
            // from perpBase when dirPerp has unit length. Intervals from different solids are
            // neither merged nor sorted and may overlap. Lines shorter than 2 mm give an empty
            // list, and solids that fail the intersection are skipped.
            List<(double, double)> ocupados = new List<(double, double)>();
            if (maxPerp < Tol2mm)
            {
                return ocupados;
            }
            Line linea = Line.CreateBound(perpBase, perpBase + dirPerp.Multiply(maxPerp));
            SolidCurveIntersectionOptions scOpt = new SolidCurveIntersectionOptions { ResultType = SolidCurveIntersectionMode.CurveSegmentsInside };
            foreach (Solid solid in solids)
            {
                try
                {
                    SolidCurveIntersection inter = solid.IntersectWithCurve(linea, scOpt);
                    for (int s = 0; s < inter.SegmentCount; s++)
                    {
                        Curve curvaSeg = inter.GetCurveSegment(s);
                        double t1 = (curvaSeg.GetEndPoint(0) - perpBase).DotProduct(dirPerp);
                        double t2 = (curvaSeg.GetEndPoint(1) - perpBase).DotProduct(dirPerp);
                        ocupados.Add((Math.Min(t1, t2), Math.Max(t1, t2)));
                    }
                }
                catch (Exception)
                {
                }
            }
            return ocupados;
        }






        /// <summary>
        /// Combines the occupied intervals of several parallel sample lines into free stretches.
        /// Each position is sampled at the midpoint of its step. A position is free when at most
        /// half of the lines are occupied there; with 3 lines, for example, it is free if 0 or 1 of
        /// them are occupied. Consecutive free steps form a run, and runs shorter than dt are
        /// dropped. No lines or a length under 2 mm give an empty list.
        /// </summary>
        public static List<(double T0, double T1)> FindFreeIntervals(IList<List<(double T0, double T1)>> ocupados, double maxPerp, double dt)
        {
            List<(double, double)> huecos = new List<(double, double)>();
            if (maxPerp < Tol2mm || ocupados.Count == 0)
            {
                return huecos;
            }
            // Example: maxPerp of 1 ft (304.8 mm) gives n = ceil(30.48) = 31 steps of about 9.83
            // mm each.
            int n = Math.Max(1, (int)Math.Ceiling(maxPerp / (10.0 / 304.8)));  // muestras cada 10 mm
            double paso = maxPerp / n;
            double? inicio = null;
            for (int i = 0; i <= n; i++)
            {
                bool libre = false;
                if (i < n)
                {
                    double t = (i + 0.5) * paso;
                    libre = ocupados.Count(o => o.Any(k => t >= k.T0 && t <= k.T1)) * 2 <= ocupados.Count;
                }
                if (libre)
                {
                    inicio ??= i * paso;
                }
                else if (inicio.HasValue)
                {
                    double fin = i == n ? maxPerp : i * paso;
                    if (fin - inicio.Value >= dt)
                    {
                        huecos.Add((inicio.Value, fin));
                    }
                    inicio = null;
                }
            }
            return huecos;
        }




        /// <summary>
        /// Quita de los bucles de líneas los tramos más cortos que la tolerancia.
        /// </summary>
        public static IList<CurveLoop> CleanCurveLoops(IList<CurveLoop> bucles, double tol)
        {
            // Rebuilds each all-line loop as a polygon through its corner points. A start point is
            // skipped when it lies closer than tol to the last kept point. Trailing points that
            // fall within tol of the first point are also removed, because the loop closes back to
            // it.
            List<CurveLoop> resultado = new List<CurveLoop>();
            foreach (CurveLoop bucle in bucles)
            {
                List<Curve> curvas = bucle.ToList();
                // los bucles con curvas que no son líneas se dejan como están.
                if (curvas.Any(c => !(c is Line)))
                {
                    resultado.Add(bucle);
                    continue;
                }

                // sin tramos cortos no hay nada que limpiar.
                if (curvas.All(c => c.Length >= tol))
                {
                    resultado.Add(bucle);
                    continue;
                }
                List<XYZ> pts = new List<XYZ>();
                foreach (Curve c in curvas)
                {
                    XYZ p = c.GetEndPoint(0);
                    if (pts.Count == 0 || p.DistanceTo(pts[pts.Count - 1]) >= tol)
                    {
                        pts.Add(p);
                    }
                }
                while (pts.Count > 1 && pts[0].DistanceTo(pts[pts.Count - 1]) < tol)
                {
                    pts.RemoveAt(pts.Count - 1);
                }
                // With fewer than 3 distinct corners the loop would have no area, so it is dropped
                // rather than returned.
                if (pts.Count < 3)
                {
                    continue;   // el bucle degenera: se descarta.
                }
                try
                {
                    CurveLoop bUtil = new CurveLoop();
                    for (int i = 0; i < pts.Count; i++)
                    {
                        bUtil.Append(Line.CreateBound(pts[i], pts[(i + 1) % pts.Count]));
                    }
                    resultado.Add(bUtil);
                }
                catch (Exception)
                {
                    resultado.Add(bucle);
                }
            }
            return resultado;
        }




        /// <summary>
        /// Creates the formwork wall and floor types, each with one structural layer 2 cm thick of
        /// a same-named coloured material. Only names not already present are created.
        /// </summary>
        public static void ApplyFormworkTypes(Document doc)
        {
            (string Nombre, Color Tono)[] fondosMuro = { (TipoMuros, new Color(232, 170, 40)), (TipoZapatas, new Color(80, 180, 90)), (TipoColumnas, new Color(60, 150, 220)), (TipoVigasLados, new Color(225, 75, 60)), (TipoVigasCim, new Color(40, 170, 160)), (TipoEscaleras, new Color(90, 135, 200)) };
            (string Nombre, Color Tono)[] fondosSuelo = { (TipoVigasFondo, new Color(200, 120, 60)), (TipoEscalerasFondo, new Color(150, 90, 200)), (TipoLosasBorde, new Color(170, 110, 200)), (TipoLosasFondo, new Color(110, 160, 210)) };

            List<WallType> murosHay = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>().ToList();
            List<FloorType> suelosHay = new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>().ToList();

            // Returns before opening a transaction when every wall and floor name already exists.
            if (!fondosMuro.Any(m => murosHay.All(w => w.Name != m.Nombre)) && !fondosSuelo.Any(s => suelosHay.All(w => w.Name != s.Nombre)))
            {
                return;
            }

            // New types are duplicated from the first basic wall type and the first floor type
            // that has a compound structure. If no such template exists, the matching names are
            // not created.
            WallType? tipoMuro = murosHay.FirstOrDefault(IsBasicWall);
            FloorType? tipoLosa = suelosHay.FirstOrDefault(t => t.GetCompoundStructure() != null);

            // 2 cm in feet (30.48 cm per foot).
            double grosor = 2.0 / 30.48;

            using (Transaction tx = new Transaction(doc, "Encofrado: crear tipos"))
            {
                tx.Start();
                SuppressWarnings(tx);
                try
                {
                    foreach ((string Nombre, Color Tono) in fondosMuro)
                    {
                        if (tipoMuro != null && !murosHay.Any(w => w.Name == Nombre))
                        {
                            ((WallType)tipoMuro.Duplicate(Nombre)).SetCompoundStructure(CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, grosor, GetOrCreateMaterial(doc, Nombre, Tono)));
                        }
                    }
                    foreach ((string Nombre, Color Tono) in fondosSuelo)
                    {
                        if (tipoLosa != null && !suelosHay.Any(t => t.Name == Nombre))
                        {
                            FloorType tipoNuevo = (FloorType)tipoLosa.Duplicate(Nombre);
                            CompoundStructure cs = tipoNuevo.GetCompoundStructure();
                            cs.SetLayers(new List<CompoundStructureLayer> { new CompoundStructureLayer(grosor, MaterialFunctionAssignment.Structure, GetOrCreateMaterial(doc, Nombre, Tono)) });
                            // Setting the structural material index to 0 makes the single new
                            // layer the structural one.
                            cs.StructuralMaterialIndex = 0;
                            tipoNuevo.SetCompoundStructure(cs);
                        }
                    }
                    tx.Commit();
                }
                catch (Exception)
                {
                    // Any failure rolls back the whole transaction, so either all missing types
                    // are created or none are, and no error is reported.
                    if (tx.GetStatus() == TransactionStatus.Started)
                    {
                        tx.RollBack();
                    }
                }
            }
        }

        // Material con el nombre dado; si no existe se crea con ese color para que cada tipo de encofrado se distinga en vista.
        private static ElementId GetOrCreateMaterial(Document doc, string nombre, Color tono)
        {
            // Materials are matched by exact name; a new one uses its colour directly in shaded
            // views instead of its render appearance.
            Material? mater = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().FirstOrDefault(m => m.Name == nombre);
            if (mater == null)
            {
                mater = (Material)doc.GetElement(Material.Create(doc, nombre));
                mater.Color = tono;
                mater.UseRenderAppearanceForShading = false;
                mater.MaterialClass = Resources.Messages.aOA();
            }
            return mater.Id;
        }

        // Verdadero si junto al elemento ya hay un muro o losa anterior de alguno de los tipos dados; lo cuenta en excluidas.
        public static bool TryNumberPreviousElement(Document doc, Element element, double volado, List<string> excluidas, params ElementId?[] tipos)
        {
            // Reports whether a pre-existing formwork wall or floor of one of the given types
            // already sits around the element, and bumps a single "N reales" counter in excluidas.
            // Null and invalid type ids are ignored; with none left, or no element box, the answer
            // is false.
            List<ElementId> idsTipo = tipos.Where(t => t != null && t != ElementId.InvalidElementId).Select(t => t!).ToList();
            BoundingBoxXYZ bbElem = element.get_BoundingBox(null);
            if (idsTipo.Count == 0 || bbElem == null)
            {
                return false;
            }

            // Search margin: twice the larger of volado and 20 mm, plus 50 mm. For example, volado
            // 0 gives 2×20 + 50 = 90 mm on every side.
            double holgura = 2 * Math.Max(volado, 20.0 / 304.8) + 50.0 / 304.8;
            XYZ margen = new XYZ(holgura, holgura, holgura);
            Outline caja = new Outline(bbElem.Min - margen, bbElem.Max + margen);

            // The snapshot is taken once per run and document. Neighbours with an id value above
            // it are skipped, so walls and floors created after the snapshot are never counted.
            if (_corrida != ComandoSeguro.Corrida || !ReferenceEquals(_docCorrida, doc))
            {
                _corrida = ComandoSeguro.Corrida;
                _docCorrida = doc;
                _ultimoPrevio = new FilteredElementCollector(doc).WhereElementIsNotElementType()
                    .WherePasses(new LogicalOrFilter(new ElementClassFilter(typeof(Wall)), new ElementClassFilter(typeof(Floor))))
                    .ToElementIds().Select(i => i.Value).DefaultIfEmpty(0L).Max();
            }

            foreach (Element? vecino in new FilteredElementCollector(doc).WherePasses(new BoundingBoxIntersectsFilter(caja)).WhereElementIsNotElementType())
            {
                if (vecino.Id == element.Id || !(vecino is Wall || vecino is Floor) || !idsTipo.Contains(vecino.GetTypeId()) || vecino.Id.Value > _ultimoPrevio)
                {
                    continue;
                }
                BoundingBoxXYZ bbVecino = vecino.get_BoundingBox(null);
                if (bbVecino == null)
                {
                    continue;
                }
                XYZ centro = (bbVecino.Min + bbVecino.Max) / 2;
                // A neighbour counts only when the centre of its box lies inside the enlarged box,
                // not merely when the boxes touch.
                if (centro.X >= caja.MinimumPoint.X && centro.Y >= caja.MinimumPoint.Y && centro.Z >= caja.MinimumPoint.Z && centro.X <= caja.MaximumPoint.X && centro.Y <= caja.MaximumPoint.Y && centro.Z <= caja.MaximumPoint.Z)
                {
                    int idx = excluidas.FindIndex(t => t.EndsWith(" reales", StringComparison.Ordinal));
                    int cuantas = 1;
                    if (idx >= 0)
                    {
                        // The existing "N reales" entry is parsed, incremented and replaced, so
                        // excluidas keeps one counter line. If parsing fails, TryParse leaves 0
                        // and the count restarts at 1.
                        int.TryParse(excluidas[idx].Split(' ')[0], out cuantas);
                        cuantas++;
                        excluidas.RemoveAt(idx);
                    }
                    excluidas.Add(cuantas + " reales");
                    return true;
                }
            }
            return false;
        }

        // Añade al texto el recuento de elementos saltados y, si hay, la nota.
        public static string BuildNoteText(string texto, int total, List<string> excluidas, string? nota = null)
        {
            // Takes the "N reales" counter out of excluidas. With total 0 the text is replaced by
            // a sentence about the deducted overhangs; otherwise a line with N is appended. The
            // optional note follows after a blank line.
            int idx = excluidas.FindIndex(t => t.EndsWith(" reales", StringComparison.Ordinal));
            if (idx >= 0)
            {
                string num = excluidas[idx].Split(' ')[0];
                excluidas.RemoveAt(idx);
                texto = total == 0 ? " (descontados volados de " + num + " reales: no son encofrado propio)" : texto + Environment.NewLine + num + " reales (encofrado descontado)";
            }
            return string.IsNullOrEmpty(nota) ? texto : texto + Environment.NewLine + Environment.NewLine + nota;
        }


        /// <summary>
        /// Pasa una vista de disciplina estructural a coordinación; devuelve el mensaje o null si no hizo nada.
        /// </summary>
        public static string? ChangeViewDiscipline(View vista)
        {
            // Only non-template views whose discipline is Structural are changed; all other views
            // return null with nothing changed.
            if (vista == null || vista.IsTemplate || !vista.HasViewDiscipline() || vista.Discipline != ViewDiscipline.Structural)
            {
                return null;
            }
            try
            {
                vista.Discipline = ViewDiscipline.Coordination;
                return "Disciplina: " + vista.Name + " + Coordinación";
            }
            catch (Exception)
            {
                return "Disciplina: " + vista.Name + " (revisar a mano)";
            }
        }

        /// <summary>
        /// Walls whose type name contains the formwork keyword are never measured; for all others
        /// the decision is delegated to MetradoServicio.NeedsFormwork with the type name.
        /// </summary>
        public static bool ShouldMeasureWall(Document doc, Wall wall)
        {
            string nombreTipo = doc.GetElement(wall.GetTypeId())?.Name ?? "";
            if (ContainsKeyword(nombreTipo))
            {
                return false;
            }
            return MetradoServicio.NeedsFormwork(doc, wall, nombreTipo);
        }

        /// <summary>
        /// When the document has any basic wall type whose name contains the keyword, the predicate
        /// accepts only those; otherwise it accepts any basic wall type. The check is made once,
        /// when the predicate is built.
        /// </summary>
        public static Func<WallType, bool> MakeWallTypeExistsPredicate(Document doc)
        {
            bool hay = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>().Any(t => IsBasicWall(t) && ContainsKeyword(t.Name));
            return t => IsBasicWall(t) && (!hay || ContainsKeyword(t.Name));
        }

        /// <summary>
        /// Same rule for floor types: keyword-named types only if at least one exists, otherwise
        /// every type.
        /// </summary>
        public static Func<FloorType, bool> MakeFloorTypeExistsPredicate(Document doc)
        {
            bool hay = new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>().Any(t => ContainsKeyword(t.Name));
            return t => !hay || ContainsKeyword(t.Name);
        }

        /// <summary>
        /// Case-insensitive substring test against the keyword from Resources.Messages.jC(); null
        /// text returns false.
        /// </summary>
        public static bool ContainsKeyword(string? texto)
            => texto != null && texto.IndexOf(Resources.Messages.jC(), StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>Area en planta del bucle (teselando sus curvas).</summary>
        public static double ComputeLoopArea(CurveLoop bucle)
        {
            // Each curve's last tessellated point is dropped because it is the next curve's first
            // point; the shoelace sum then uses X and Y only. Example: a unit square with corners
            // (0,0), (1,0), (1,1), (0,1) sums 0 + 1 + 1 + 0 = 2, giving an area of 1.
            List<XYZ> pts = new List<XYZ>();
            foreach (Curve c in bucle)
            {
                IList<XYZ> tes = c.Tessellate();
                for (int i = 0; i < tes.Count - 1; i++)
                {
                    pts.Add(tes[i]);
                }
            }
            if (pts.Count < 3)
            {
                return 0;
            }
            double x2 = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                XYZ a = pts[i], b = pts[(i + 1) % pts.Count];
                x2 += a.X * b.Y - b.X * a.Y;
            }
            return Math.Abs(x2) / 2;
        }

        // Desplaza el bucle la distancia dada en ambos sentidos y devuelve el de mayor área; null si ninguno se pudo crear.
        public static CurveLoop? GetLargestOffsetLoop(CurveLoop b, double razon)
        {
            // Offsets the loop both ways in the XY plane and keeps the offset with the larger
            // area. A distance of 1e-9 or less returns the loop unchanged, and an offset that
            // throws is ignored.
            if (razon <= 1e-9)
            {
                return b;
            }
            CurveLoop? nuevo = null;
            double maxArea = -1;
            foreach (double sentido in new[] { 1.0, -1.0 })
            {
                try
                {
                    CurveLoop cL = CurveLoop.CreateViaOffset(b, sentido * razon, XYZ.BasisZ);
                    double area = ComputeLoopArea(cL);
                    if (area > maxArea)
                    {
                        maxArea = area;
                        nuevo = cL;
                    }
                }
                catch (Exception)
                {
                }
            }
            return nuevo;
        }








        public static string TruncateText(string txt, int max)
        {
            // Null or empty text becomes an empty string; longer text is cut to its first max
            // characters.
            if (string.IsNullOrEmpty(txt))
            {
                return "";
            }
            return txt.Length <= max ? txt : txt.Substring(0, max);
        }

        /// <summary>
        /// Lineas de resumen del modelado.
        /// </summary>
        public static void AppendReportLines(List<string> lines, FormworkTools.JoinReport sal, int exBruto)
        {
            // The three count lines are written before any join errors, so the errors always
            // follow the totals.
            lines.Add("Elementos de encofrado capturados (sin su hueco): " + exBruto);
            lines.Add("Uniones intentadas (elementos que se tocan): " + sal.Uniones);
            lines.Add("De esas, enfrentadas a mano (automático no pudo): " + sal.Invertidas);
            lines.AddRange(sal.Errores);
        }

        /// <summary>Nivel del elemento (null si no tiene uno).</summary>
        public static Level? GetElementLevel(Document doc, Element element)
            => doc.GetElement(element.LevelId) as Level;
    }
}
