/*
 * Assigns beams and floors to per-level ColumnContext records, then measures their geometry, sets
 * up plan views and draws column outlines. BuildFormworkPlans filters levels against a base
 * elevation, extends the caller's context list in place, creating a context with its columns the
 * first time a level receives an element, and renumbers Piso by elevation. GetElevationRange and
 * GetTopFaces feed that grouping. GetFaceNormal, GetSlopeRatio and GetInclination measure slope,
 * and the floor-thickness helpers fall back through several sources. FillColumnRegions needs each
 * context's Vista to be set beforehand, and the view helpers work on the document's non-template
 * floor plans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelteLor.Comun;

namespace MelteLor.Documentacion
{
    public partial class PlantasEncofradoCommand : ComandoSeguro
    {
        // ──────────────── extracción ────────────────

        private static System.Collections.Generic.List<PlantasEncofradoCommand.ColumnContext> BuildFormworkPlans(Document doc, System.Collections.Generic.List<Level> niveles, double cotaBase, System.Collections.Generic.List<PlantasEncofradoCommand.ColumnContext> plantas)
        {
            // The AboveBaseFilter is shared by the level query and, through BaseFilter, by every
            // ElementContext. Its BaseElevation cotaBase and its Tolerance therefore govern both the
            // level list and the later bounding-box rejection.
            PlantasEncofradoCommand.AboveBaseFilter filtro = new PlantasEncofradoCommand.AboveBaseFilter();
            filtro.BaseElevation = cotaBase;
            filtro.Tolerance = 1.148293963254593;
            System.Collections.Generic.List<Level> nivelesArriba = (from lvl in niveles
                                                           where filtro.IsAboveLevelBase(lvl)
                                                           orderby lvl.ProjectElevation
                                                           select lvl).ToList<Level>();
            // With no level above the base, plantas is returned as given: not sorted and with its Piso
            // values untouched.
            if (nivelesArriba.Count == 0)
            {
                return plantas;
            }
            // Seeds the set with every element the existing contexts already hold. asignados.Add
            // below then skips anything assigned before, and an element seen twice in the beam and
            // floor collections is taken only once.
            System.Collections.Generic.HashSet<ElementId> asignados = plantas.SelectMany((PlantasEncofradoCommand.ColumnContext p) => p.Columnas.Select((FamilyInstance c) => c.Id).Concat(p.Vigas.Select((FamilyInstance b) => b.Id)).Concat(p.Losas.Select((Floor l) => l.Id))).ToHashSet<ElementId>();
            // Columns are fetched only when the first new context is needed, then reused for every
            // later context.
            System.Collections.Generic.List<FamilyInstance> columnas = null;
            foreach (Element elem in PlantasEncofradoCommand.GetBeams(doc).Cast<Element>().Concat(PlantasEncofradoCommand.GetFloors(doc)))
            {
                PlantasEncofradoCommand.ElementContext asignacion = new PlantasEncofradoCommand.ElementContext();
                asignacion.BaseFilter = filtro;
                ElementType elementType = elem.Document.GetElement(elem.GetTypeId()) as ElementType;
                // Elements whose family plus type name contains "Rebar", in any case, are skipped.
                // Add both removes duplicates and marks the element as taken.
                if ((elementType != null ? elementType.FamilyName + " " + elementType.Name : "").IndexOf("Rebar", System.StringComparison.OrdinalIgnoreCase) < 0 && asignados.Add(elem.Id))
                {
                    BoundingBoxXYZ boundingBoxXYZ = elem.get_BoundingBox(null);
                    if (boundingBoxXYZ == null)
                    {
                        asignados.Remove(elem.Id);
                    }
                    else
                    {
                        (double Bottom, double Top) rango = PlantasEncofradoCommand.GetElevationRange(elem);
                        // GetElevationRange gives NaN only when there is no bounding box. bajo and
                        // alto are stored on the ElementContext so that its level predicates can
                        // read them.
                        asignacion.bajo = rango.Item1;
                        asignacion.alto = rango.Item2;
                        if (double.IsNaN(asignacion.bajo))
                        {
                            asignados.Remove(elem.Id);
                        }
                        else
                        {
                            // Among the levels IsNearLower accepts, the one with the smallest
                            // LowerDistance wins. Failing that, the highest level IsBelowUpper
                            // accepts is used, since nivelesArriba is in ascending order.
                            Level level = (from l in nivelesArriba
                                           where asignacion.IsNearLower(l)
                                           orderby asignacion.LowerDistance(l)
                                           select l).FirstOrDefault<Level>() ?? nivelesArriba.LastOrDefault(asignacion.IsBelowUpper);
                            // Rejects the element when no level matched, or when its bounding box
                            // starts more than Tolerance above that level. For example, with a
                            // level at 10.0, a Min.Z of 11.2 exceeds 10.0 + 1.148... and is
                            // dropped.
                            if (level == null || boundingBoxXYZ.Min.Z > level.ProjectElevation + asignacion.BaseFilter.Tolerance)
                            {
                                asignados.Remove(elem.Id);
                            }
                            else
                            {
                                // TargetElevation drives IsNearTarget, TargetDistance and
                                // IsWithinTargetBand, so it must be set before the context lookup.
                                asignacion.TargetElevation = level.ProjectElevation;
                                // An existing context is reused when IsNearTarget accepts it, and
                                // the smallest TargetDistance wins. An element can therefore join
                                // a context whose Nivel is not exactly the chosen level.
                                PlantasEncofradoCommand.ColumnContext context = (from p in plantas
                                                                                 where asignacion.IsNearTarget(p)
                                                                                 orderby asignacion.TargetDistance(p)
                                                                                 select p).FirstOrDefault<PlantasEncofradoCommand.ColumnContext>();
                                if (context == null)
                                {
                                    if (columnas == null)
                                    {
                                        columnas = PlantasEncofradoCommand.GetColumns(doc);
                                    }
                                    // A new context takes the chosen level and the columns
                                    // IsWithinTargetBand accepts. It is appended to plantas so later
                                    // elements in the loop can find it.
                                    context = new PlantasEncofradoCommand.ColumnContext
                                    {
                                        Nivel = level,
                                        Columnas = columnas.Where(asignacion.IsWithinTargetBand).ToList<FamilyInstance>()
                                    };
                                    plantas.Add(context);
                                }
                                // FamilyInstance elements go to Vigas and Floor elements go to
                                // Losas.
                                FamilyInstance familyInstance = elem as FamilyInstance;
                                if (familyInstance != null)
                                {
                                    context.Vigas.Add(familyInstance);
                                }
                                else
                                {
                                    Floor floor = elem as Floor;
                                    if (floor != null)
                                    {
                                        context.Losas.Add(floor);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Sorts all contexts, including those passed in, by level elevation and numbers them
            // from 1. Levels at 6.0, 0.0 and 3.0 get Piso 3, 1 and 2.
            List<PlantasEncofradoCommand.ColumnContext> ordenadas = plantas.OrderBy((PlantasEncofradoCommand.ColumnContext p) => p.Nivel.ProjectElevation).ToList<PlantasEncofradoCommand.ColumnContext>();
            for (int i = 0; i < ordenadas.Count; i++)
            {
                ordenadas[i].Piso = i + 1;
            }
            return ordenadas;
        }
        private static System.Collections.Generic.List<Face> GetTopFaces(Floor losa)
        {
            PlantasEncofradoCommand.FloorGeometryResolver resolutor = new PlantasEncofradoCommand.FloorGeometryResolver();
            resolutor.Floor = losa;
            // HostObjectUtils yields references to the top faces. GetFaceGeometry resolves each
            // one, and OfType drops any result that is not a Face.
            return HostObjectUtils.GetTopFaces(resolutor.Floor).Select(resolutor.GetFaceGeometry).OfType<Face>().ToList<Face>();
        }
        private static XYZ GetFaceNormal(Face cara)
        {
            // A planar face has a single normal. Any other face is sampled at the centre of its UV
            // bounding box, so a curved face reports only that point's normal.
            PlanarFace planarFace = cara as PlanarFace;
            if (planarFace != null)
            {
                return planarFace.FaceNormal;
            }
            BoundingBoxUV boundingBox = cara.GetBoundingBox();
            return cara.ComputeNormal((boundingBox.Min + boundingBox.Max) / 2.0);
        }
        private static double GetSlopeRatio(XYZ normal)
        {
            // Returns the horizontal part of the normal over its vertical part, the tangent of the
            // face tilt: (0.6, 0, 0.8) gives 0.75. A normal with |Z| below 1E-06 returns 0 rather
            // than dividing by almost nothing.
            if (Math.Abs(normal.Z) >= 1E-06)
            {
                return Math.Sqrt(normal.X * normal.X + normal.Y * normal.Y) / Math.Abs(normal.Z);
            }
            return 0.0;
        }
        private static double GetInclination(Element elemento)
        {
            // For a straight-line family instance this is rise over plan run: ends at (0,0,0) and
            // (4,0,1) give 0.25. A line whose plan length is at most 1E-06 gives 0.
            FamilyInstance familyInstance = elemento as FamilyInstance;
            if (familyInstance != null)
            {
                LocationCurve locationCurve = familyInstance.Location as LocationCurve;
                if (locationCurve != null)
                {
                    Line line = locationCurve.Curve as Line;
                    if (line != null)
                    {
                        XYZ inicio = line.GetEndPoint(0);
                        XYZ fin = line.GetEndPoint(1);
                        double largoPlanta = Math.Sqrt((fin.X - inicio.X) * (fin.X - inicio.X) + (fin.Y - inicio.Y) * (fin.Y - inicio.Y));
                        if (largoPlanta <= 1E-06)
                        {
                            return 0.0;
                        }
                        return Math.Abs(fin.Z - inicio.Z) / largoPlanta;
                    }
                }
            }
            Floor floor = elemento as Floor;
            if (floor != null)
            {
                // For a floor it is the steepest slope among the top faces IsLargeFace accepts,
                // each measured at UV (0.5, 0.5). Any geometry exception gives 0.
                try
                {
                    PlantasEncofradoCommand.FaceMaxContext filtro = new PlantasEncofradoCommand.FaceMaxContext();
                    System.Collections.Generic.List<Face> lista = PlantasEncofradoCommand.GetTopFaces(floor);
                    if (lista.Count == 0)
                    {
                        return 0.0;
                    }
                    // mayor must hold the largest top-face area before IsLargeFace is evaluated.
                    filtro.mayor = lista.Max((Face f) => f.Area);
                    return lista.Where(filtro.IsLargeFace).Select((Face f) => PlantasEncofradoCommand.GetSlopeRatio(f.ComputeNormal(new UV(0.5, 0.5)))).DefaultIfEmpty(0.0).Max();
                }
                catch (System.Exception)
                {
                    return 0.0;
                }
            }
            // Other elements, and instances with a curved or non-curve location, count as flat.
            return 0.0;
        }

        private static (double Bottom, double Top) GetElevationRange(Element e)
        {
            // Returns the bottom and top elevations an element spans. The NaN pair is returned
            // only when there is no bounding box, and callers test Bottom for it.
            BoundingBoxXYZ boundingBoxXYZ = e.get_BoundingBox(null);
            if (boundingBoxXYZ == null)
            {
                return (double.NaN, double.NaN);
            }
            FamilyInstance familyInstance = e as FamilyInstance;
            if (familyInstance != null)
            {
                LocationCurve locationCurve = familyInstance.Location as LocationCurve;
                if (locationCurve != null)
                {
                    Line line = locationCurve.Curve as Line;
                    if (line != null)
                    {
                        // For a straight-line instance the top is the bounding-box top and the
                        // bottom is that top minus the rise of the location line. A box top of
                        // 10.5 with ends at Z 9.0 and 10.0 gives (9.5, 10.5).
                        double subida = Math.Abs(line.GetEndPoint(1).Z - line.GetEndPoint(0).Z);
                        return (boundingBoxXYZ.Max.Z - subida, boundingBoxXYZ.Max.Z);
                    }
                }
            }
            Floor floor = e as Floor;
            if (floor != null)
            {
                try
                {
                    // For a floor, every top-face edge is tessellated and the point Z values give
                    // the range, so a sloped slab spans its lowest and highest top points.
                    List<double> cotas = PlantasEncofradoCommand.GetTopFaces(floor).SelectMany((Face f) => f.GetEdgesAsCurveLoops().SelectMany((CurveLoop cl) => cl)).SelectMany((Curve c) => c.Tessellate()).Select((XYZ p) => p.Z)
                        .ToList();
                    if (cotas.Count > 0)
                    {
                        return (cotas.Min(), cotas.Max());
                    }
                }
                catch (System.Exception)
                {
                }
            }
            // When geometry fails or yields no points, the result is a zero-height range at the
            // bounding-box top.
            return (boundingBoxXYZ.Max.Z, boundingBoxXYZ.Max.Z);
        }

        private static bool IsThickFloor(Floor losa)
        {
            // A floor whose type name ContainsKeyword accepts is never thick. Any other floor
            // compares GetFloorThickness with 10.0 / 25.4 in internal units.
            if (global::Geometry.FormworkTools.ContainsKeyword(losa.Document.GetElement(losa.GetTypeId())?.Name ?? ""))
            {
                return false;
            }
            return GetFloorThickness(losa) >= 10.0 / 25.4;
        }
        private static double GetFloorThickness(Floor losa)
        {
            Element element = losa.Document.GetElement(losa.GetTypeId());
            // Takes the first positive value from four sources, in order: the instance parameter,
            // the FloorType compound-structure width, the type's parameter, then the bounding-box
            // height. The result stays 0 only if all four fail.
            double espesor = losa.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM)?.AsDouble() ?? 0.0;
            if (espesor <= 0.0)
            {
                double? candidato = (element as FloorType)?.GetCompoundStructure()?.GetWidth();
                espesor = (candidato.HasValue ? candidato.GetValueOrDefault() : 0.0);
            }
            if (espesor <= 0.0)
            {
                double? candidato = element?.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM)?.AsDouble();
                espesor = (candidato.HasValue ? candidato.GetValueOrDefault() : 0.0);
            }
            if (espesor <= 0.0)
            {
                BoundingBoxXYZ boundingBoxXYZ = losa.get_BoundingBox(null);
                if (boundingBoxXYZ != null)
                {
                    espesor = boundingBoxXYZ.Max.Z - boundingBoxXYZ.Min.Z;
                }
            }
            return espesor;
        }
        private static bool HasSlabKeyword(Floor losa)
        {
            // Checks the lower-cased type name for four substrings. A floor without a type returns
            // false.
            string nombre = (losa.Document.GetElement(losa.GetTypeId())?.Name ?? "").ToLowerInvariant();
            return nombre.Contains("escalera") || nombre.Contains("stair") || nombre.Contains("ramp") || nombre.Contains("rampa");
        }
        private static bool IsColumnFamily(FamilyInstance columna)
        {
            // True when either the type name or the family name starts with "ESP", ignoring case.
            return columna.Symbol.Name.StartsWith("ESP", System.StringComparison.OrdinalIgnoreCase) || columna.Symbol.FamilyName.StartsWith("ESP", System.StringComparison.OrdinalIgnoreCase);
        }
        private static void ProcessPlanViews(Document doc)
        {
            // Every non-template floor plan in the document is passed to
            // ViewPruner.PruneCopies.
            System.Collections.Generic.List<ElementId> vistas = (from v in new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                                                               where v.ViewType == ViewType.FloorPlan && !v.IsTemplate
                                                               select v.Id).ToList<ElementId>();
            global::Geometry.ViewPruner.PruneCopies(doc, vistas, null);
        }
        private static void SetPlanViewRange(ViewPlan vista, Level nivel)
        {
            PlanViewRange viewRange = vista.GetViewRange();
            // All four planes are tied to level nivel. The offsets are given in metres and multiplied
            // by MetersToFeet to reach feet, the API's internal length unit: cut -0.1, top clip
            // 0, bottom clip and view depth -1.2.
            foreach (ValueTuple<PlanViewPlane, double> par in new ValueTuple<PlanViewPlane, double>[]
            {
                new ValueTuple<PlanViewPlane, double>(PlanViewPlane.CutPlane, -0.1),
                new ValueTuple<PlanViewPlane, double>(PlanViewPlane.TopClipPlane, 0.0),
                new ValueTuple<PlanViewPlane, double>(PlanViewPlane.BottomClipPlane, -1.2),
                new ValueTuple<PlanViewPlane, double>(PlanViewPlane.ViewDepthPlane, -1.2)
            })
            {
                PlanViewPlane planeId = par.Item1;
                double desp = par.Item2;
                viewRange.SetLevelId(planeId, nivel.Id);
                viewRange.SetOffset(planeId, desp * MetersToFeet);
            }
            // The edited range takes effect only once it is written back to the view.
            vista.SetViewRange(viewRange);
        }
        /// <summary>
        /// Recoge, de las vistas en planta de <paramref name="doc"/>, cada
        /// <see cref="TextNote"/> de un tipo concreto, con el nivel de la vista,
        /// su posición de inserción, su texto, su tipo, su dirección de lectura
        /// (<c>TextElement.BaseDirection</c>, en radianes) y su alineación.
        /// Devuelve la lista con el orden en que se encuentran las notas.
        /// </summary>
        private static System.Collections.Generic.List<(ElementId vista, XYZ posicion, string texto, ElementId tipo, double rotacionRad, HorizontalTextAlignment halign, VerticalTextAlignment valign)> GetTextNotes(Document doc)
        {
            System.Collections.Generic.List<(ElementId, XYZ, string, ElementId, double, HorizontalTextAlignment, VerticalTextAlignment)> notas = new System.Collections.Generic.List<(ElementId, XYZ, string, ElementId, double, HorizontalTextAlignment, VerticalTextAlignment)>();
            foreach (ViewPlan viewPlan in new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>().Where((ViewPlan v) => v.ViewType == ViewType.FloorPlan && !v.IsTemplate))
            {
                foreach (TextNote textNote in new FilteredElementCollector(doc, viewPlan.Id).OfClass(typeof(TextNote)).Cast<TextNote>())
                {
                    if (((Element)textNote.TextNoteType)?.Name == global::Resources.Messages.bez())
                    {
                        XYZ baseDirection = ((TextElement)textNote).BaseDirection;
                        // The angle comes from Math.Atan2 on BaseDirection, so direction (0,1)
                        // gives π/2. Trailing CR and LF characters are trimmed from the text, and
                        // the level id comes from the view's GenLevel.
                        notas.Add((viewPlan.GenLevel.Id, ((TextElement)textNote).Coord, ((TextElement)textNote).Text.TrimEnd(new char[] { '\r', '\n' }), ((Element)textNote).GetTypeId(), Math.Atan2(baseDirection.Y, baseDirection.X), ((TextElement)textNote).HorizontalAlignment, ((TextElement)textNote).VerticalAlignment));
                    }
                }
            }
            return notas;
        }
        private static int FillColumnRegions(Document doc, PlantasEncofradoCommand.ColumnContext planta, ElementId tipoRegion)
        {
            // Draws one filled region of type tipoRegion in the context's view for each qualifying column
            // and returns how many were drawn. A context without a Vista draws nothing.
            int dibujadas = 0;
            ViewPlan vista = planta.Vista;
            if (vista == null)
            {
                return 0;
            }
            double projectElevation = planta.Nivel.ProjectElevation;
            // Only columns whose bounding-box top lies below tope, the level minus 0.328..., are
            // drawn. Columns reaching up to or past it are skipped, as are columns without a
            // bounding box.
            double tope = projectElevation - 0.32808398950131235;
            foreach (FamilyInstance columna in planta.Columnas)
            {
                PlantasEncofradoCommand.BestFaceResult busqueda;
                BoundingBoxXYZ boundingBoxXYZ = columna.get_BoundingBox(null);
                if (boundingBoxXYZ != null && !(boundingBoxXYZ.Max.Z >= tope))
                {
                    // mejor is cleared first so that a face found for the previous column is not
                    // reused.
                    busqueda.mejor = null;
                    try
                    {
                        PlantasEncofradoCommand.FindLargestTopFace(columna.get_Geometry(new Options
                        {
                            DetailLevel = ViewDetailLevel.Fine
                        }), ref busqueda);
                        if (busqueda.mejor == null)
                        {
                            continue;
                        }
                        // The loop with the greatest length is taken as the outline, so inner
                        // loops of the face are left out.
                        CurveLoop curveLoop = busqueda.mejor.GetEdgesAsCurveLoops().OrderByDescending((CurveLoop cl) => cl.GetExactLength()).FirstOrDefault();
                        if (curveLoop == null)
                        {
                            continue;
                        }
                        // Moves the outline from the face Origin height to the level elevation. A
                        // face at 9.2 under a level at 10.0 is raised by 0.8.
                        Transform transform = Transform.CreateTranslation(new XYZ(0.0, 0.0, projectElevation - busqueda.mejor.Origin.Z));
                        CurveLoop contornoEnNivel = CurveLoop.CreateViaTransform(curveLoop, transform);
                        // The loop is turned counter-clockwise about +Z before the region is
                        // created.
                        if (!contornoEnNivel.IsCounterclockwise(XYZ.BasisZ))
                        {
                            contornoEnNivel.Flip();
                        }
                        FilledRegion.Create(doc, tipoRegion, vista.Id, new System.Collections.Generic.List<CurveLoop> { contornoEnNivel });
                        dibujadas++;
                    }
                    catch (System.Exception ex)
                    {
                        // A failure on one column is logged and the loop moves on, so dibujadas counts
                        // only regions actually created.
                        ModoPrueba.Registrar("  ⚠ Columna omitida: " + ex.Message);
                    }
                }
            }
            if (ModoPrueba.Activo)
            {
                ModoPrueba.Registrar(string.Format("Planta de Encofrado – '{0}': {1} columnas en negro.", planta.Nivel.Name, dibujadas, planta.Columnas.Count));
            }
            return dibujadas;
        }
        private static bool IsInCutRange(BoundingBoxXYZ caja, double cota)
        {
            // True when the box overlaps the band from cota - 4.92... to cota - 0.328.... For example, cota
            // = 10 accepts a box from 5.0 to 6.0, because 5.0 < 9.67 and 6.0 > 5.08.
            return caja.Min.Z < cota - 0.32808398950131235 && caja.Max.Z > cota - 4.921259842519684;
        }
    }
}
