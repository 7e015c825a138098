/*
 * Turns Revit elements into solids and measurements. ComputeRoomVolume builds a thin slab just
 * under a floor elevation. In that slab it intersects the room's outline extrusion
 * (CreateRoomSolid) with the union of nearby elements' down-facing faces (UnionSolids, which falls
 * back to BooleanWithFallback when a union fails). When that geometry cannot be built, it uses a
 * vertical ray test (IsBlockedAbove) instead. BuildSlices keeps all of its sampling state in one
 * SolidIntersectionFinder and bisects along a curve to split it where the lowest nearby level
 * changes. The other methods create walls with a fixed unconnected height, build labels, and
 * classify types by name keywords or by the layer tests on SelectorCache.SharedInstance. Lengths
 * are in Revit internal feet.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

using Annotations;

namespace Geometry;


internal static partial class GeometryHelpers
{
    /// <summary>
    /// Divide el largo de la curva en tramos que comparten la misma cota leída de los sólidos cercanos.
    /// </summary>
    private static List<(double Start, double End, double? ZTope)> BuildSlices(
        List<BoxElement> solidos,
        Func<double, XYZ> punto,
        double largoCurva,
        IList<XYZ> esquinasCaja, double zMin, double zMax)
    {
        // Every sampling input is stored on this one finder before any query runs, because
        // SampleHeight and FindLowestZ read their limits, curve and tolerance from its fields.
        var finder = new SolidIntersectionFinder();
        finder.zMin = zMin;
        finder.zMax = zMax;
        finder.punto = punto;
        finder.largo = largoCurva;
        finder.tolerance = 0.03280839895013123;                     // ft (10 mm)

        // The XY extent of the box corners becomes the finder's bounds, so IsInBounds can drop
        // solids outside that rectangle before their levels are expanded.
        finder.minX = esquinasCaja.Min(p => p.X);
        finder.maxX = esquinasCaja.Max(p => p.X);
        finder.minY = esquinasCaja.Min(p => p.Y);
        finder.maxY = esquinasCaja.Max(p => p.Y);

        finder.cerca = solidos.Where(finder.IsInBounds)
            .SelectMany(finder.GetSolidLevels)
            .ToList();
        var resultado = new List<(double, double, double?)>();

        // With no nearby levels, the whole curve is returned as one slice with a null top, so
        // callers always get at least one slice covering 0 to largoCurva.
        if (finder.cerca.Count == 0)
        {
            resultado.Add((0, largoCurva, null));
            return resultado;
        }

        finder.dentro = new SolidCurveIntersectionOptions
        {
            ResultType = SolidCurveIntersectionMode.CurveSegmentsInside
        };

        // Samples are spaced about 100 mm apart and there is always at least one step; for
        // example, a 1.0 ft curve gives 1.0 / 0.328 = 3.05, which rounds up to 4 divisions.
        finder.divisions = Math.Max(1, (int)Math.Ceiling(finder.largo / 0.32808398950131235));   // pasos de 100 mm

        // The margin is capped at a quarter of the curve length, so a short curve is never given a
        // margin wider than itself.
        finder.margen = Math.Min(Tol, finder.largo / 4);

        // inicio is the start of the slice still open, t is the last sampled position, and topPrev
        // is the level found there; these three carry over between steps.
        double inicio = 0;
        double t = finder.SampleHeight(0);
        double? topPrev = finder.FindLowestZ(t);

        for (int m = 1; m <= finder.divisions; m++)
        {
            double u1 = finder.SampleHeight(m);
            var top1 = finder.FindLowestZ(u1);

            // At most four level changes are split within one step; each pass bisects between the
            // last position t and u1 to find where the level stops equalling topPrev.
            for (int k = 0; k < 4 && !AreEqualOptional(top1, topPrev); k++)
            {
                double lo = t, hi = u1;
                // Eight halvings shrink the bracket to 1/256 of its starting width, and lo always
                // stays on the side whose level still matches topPrev.
                for (int it = 0; it < 8; it++)
                {
                    double mid = (lo + hi) / 2;
                    if (AreEqualOptional(finder.FindLowestZ(mid), topPrev)) lo = mid; else hi = mid;
                }
                // The cut lands at the middle of the final bracket, which closes the current slice
                // with its old level and starts the next slice there.
                double corte = (lo + hi) / 2;
                resultado.Add((inicio, corte, topPrev));
                inicio = corte;
                // Moving t to hi and re-reading the level at hi lets the next pass look for a
                // further change between hi and u1.
                t = hi;
                topPrev = finder.FindLowestZ(hi);
            }
            // If the level still differs after four splits, topPrev is set to top1 without
            // recording another cut, so the rest of the change joins the open slice.
            if (!AreEqualOptional(top1, topPrev)) topPrev = top1;
            t = finder.SampleHeight(m);
        }
        // The last slice always runs from the last cut to the full length, so the slices together
        // cover the curve with no gaps.
        resultado.Add((inicio, finder.largo, topPrev));
        return resultado;
    }
    /// <summary>
    /// Realiza la creación del elemento Wall de Revit a partir de los puntos de inicio y fin, el espesor, tipo de muro, y otros parámetros.
    /// </summary>    
    /// <returns>
    /// Elemento Wall de Revit creado 
    /// </returns>
    public static Wall CreateWallFromPoints(Document doc, XYZ pA, XYZ pB, double espesor, WallType wallType, Level baseLevel, double baseOffset, double height, bool reactivo = false)
    {
        // A straight bound line between the two points is built and passed to CreateWallOnCurve,
        // which does all the remaining work.
        var lin = Line.CreateBound(pA, pB);
        return CreateWallOnCurve(doc, lin, espesor, wallType, baseLevel, baseOffset, height, reactivo);
    }

    /// <summary>
    /// Realiza la creación del elemento Wall de Revit a partir de una línea el espesor, tipo de muro, y otros parámetros.
    /// </summary>
    public static Wall CreateWallOnCurve(Document doc, Curve curve, double espesor, WallType wallType, Level baseLevel, double baseOffset, double maxHeight, bool reactivo = false)
    {
        // Before the wall is created, the curve is passed through MoveCurveToElevation with
        // espesor.
        Curve lineaCentro = MoveCurveToElevation(curve, espesor);

        // Crear el muro con la altura base del perfil
        Wall wall = Wall.Create(doc, lineaCentro, wallType.Id, baseLevel.Id, maxHeight, baseOffset, false, false);
        // When reactivo is set, joins are disallowed at both ends (0 and 1), so the new wall keeps
        // its curve ends instead of joining neighbouring walls.
        if (reactivo)
        {
            WallUtils.DisallowWallJoinAtEnd(wall, 0);
            WallUtils.DisallowWallJoinAtEnd(wall, 1);
        }
        // The height given at creation is replaced by the unconnected height; if the parameter is
        // missing, read-only or refuses the value, an exception is thrown after the wall already
        // exists in the document.
        var hParam = wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
        if (hParam == null || hParam.IsReadOnly || !hParam.Set(maxHeight))
        {
            throw new InvalidOperationException(
                $"No pude fijar Unconnected Height del muro {wall.Id.Value}."
            );
        }
        // Clearing room bounding means the helper wall does not change room or space boundaries; a
        // missing parameter is silently skipped.
        var roomBoundingParam = wall.get_Parameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING);
        roomBoundingParam?.Set(0);

        return wall;
    }

    /// <summary>
    /// Devuelve el primer elemento unido a la parte superior del muro que cumpla el filtro de cubierta o piso.
    /// </summary>
    /// <returns>
    /// ID del elemento, o null si no se encuentra
    /// </returns>
    public static ElementId? FindTopAttachment(Wall wall)
    {
        var filter = new RoofFloorFilter();
        filter.wall = wall;

        // Only attachments at the top of the wall are checked, and the first one that passes
        // IsRoofOrFloor wins; if none passes, FirstOrDefault gives null.
        return WallAttachmentExtensions.GetAttachments(filter.wall, MelteLor.AttachmentLocation.Top)
            .FirstOrDefault(filter.IsRoofOrFloor);
    }
    /// <summary>
    /// Devuelve la denominación de un spatial element
    /// </summary>
    /// <returns>
    /// Denominación en formato: $"{spatialElement.Number} – {denominacion} ({level})"
    /// </returns>
    public static string BuildRoomLabel(SpatialElement spatialElement)
    {
        // A missing name parameter or a null string becomes empty, and the return statement shows
        // an empty name as "NN".
        var denominacion = spatialElement.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString()
                  ?? "";
        var levelName = spatialElement.Document.GetElement(spatialElement.LevelId) as Level;

        string level = levelName?.Name ?? "";
        // The level name is cut before its second space; for example, "Nivel 1 Planta" has spaces
        // at 5 and 7 and becomes "Nivel 1", while a name with fewer than two spaces is left whole.
        int idx = level.IndexOf(' ', level.IndexOf(' ') + 1);
        if (idx > 0) level = level.Substring(0, idx);

        // For example, number 101 with no name on level "Nivel 1" gives "101 – NN (Nivel 1)"; an
        // empty level name drops the part in brackets.
        return $"{spatialElement.Number} – " +
           $"{(denominacion.Length > 0 ? denominacion : "NN")}" +
           $"{(level.Length > 0 ? $" ({level})" : "")}";
    }    
    
    /// <summary>
    /// Reports a wall as skipped if it is a curtain wall, if any keyword matches through the
    /// filter's name check, or if any layer of its compound structure passes HasMatchingLayer.
    /// </summary>
    public static bool IsWallSkipped(Wall wall)
    {
        var filter = new WallLayerFilter();
        filter.wall = wall;
        filter.wallType = filter.wall.WallType;
        // Muro cortina
        if (filter.wallType.Kind == WallKind.Curtain) return true;

        string[] keys = [
            "Revestimiento",
            "Funcion",
            "Function"
        ];
        if (keys.Any(filter.MatchesName)) return true;

        // A wall type with no compound structure can only be skipped by the two earlier checks.
        var cs = filter.wallType.GetCompoundStructure();
        return cs != null && cs.GetLayers().Any(filter.HasMatchingLayer);
    }
    /// <summary>
    /// Comprueba si un elemento (FamilyInstance) es de acero o madera según su tipo de material estructural,
    /// o si el nombre de su material o de su tipo contiene alguna de las palabras clave.
    /// </summary>
    /// <returns>
    /// True si el elemento cumple alguno de los criterios
    /// </returns>
    public static bool IsStructuralElement(Element elem)
    {
        var filter = new MaterialTypeFilter();
        // Anything that is not a FamilyInstance is never treated as structural, and a steel or
        // wood structural material type settles the result without looking at names.
        if (!(elem is FamilyInstance fi)) return false;
        if (fi.StructuralMaterialType == StructuralMaterialType.Steel ||
            fi.StructuralMaterialType == StructuralMaterialType.Wood)
            return true;

        // Comprobar Material Name 
        var mat = fi.Document.GetElement(fi.StructuralMaterialId) as Material;
        // A missing material gives an empty name, and the type text joins the symbol and family
        // names with " – ", so a keyword can match in either of them.
        filter.material = mat?.Name ?? "";
        filter.tipo = fi.Symbol?.Name + " – " + fi.Symbol?.FamilyName;

        string[] palabrasSteel = [
            "Acero",
            "ACERO",
            "Steel",
            "Metal",
            "Hierro",
            "Fierro"
            ];
        // The result is true as soon as one keyword passes MatchesAny against the stored material
        // and type strings.
        return palabrasSteel.Any(filter.MatchesAny);
    }

    /// <summary>
    /// Determina si el tipo de muro informado es considerado simple.
    /// </summary>
    /// <remarks>
    /// Un tipo de muro se considera simple si su nombre comienza por
    /// <c>"N1"</c> o todas las capas de su estructura compuesta cumplen el criterio de capa.
    /// </remarks>
    /// <param name="wt">Tipo de muro a evaluar.</param>
    /// <returns>
    /// <see langword="true"/> si el muro es simple; de lo contrario, <see langword="false"/>.
    /// </returns>
    public static bool IsSimpleWallType(WallType? wt)
    {
        if (wt is null)
            return false;  // No se puede evaluar si el muro es nulo

        // ► criterio 1 – nombre
        if (wt.Name.StartsWith("N1", StringComparison.Ordinal))
            return true;

        // ► criterio 2 – capas de la estructura compuesta
        var cs = wt.GetCompoundStructure();
        // A null structure or one with no layers counts as not simple; otherwise every layer must
        // pass IsFinishLayer, and one failing layer makes the type not simple.
        if (cs is not null && cs.LayerCount > 0)
        {
            return cs.GetLayers().All(SelectorCache.SharedInstance.IsFinishLayer);
        }
        return false;
    }

    /// <summary>
    /// Evalúa todas las capas de un tipo de piso.
    /// </summary>
    /// <param name="ft">Tipo de piso a evaluar.</param>
    /// <returns>
    /// <see langword="true"/> si todas las capas cumplen el criterio; de lo contrario, <see langword="false"/>.
    /// </returns>
    public static bool IsSimpleFloorType(FloorType? ft)
    {
        // A null floor type yields a null structure here, so it returns false just like a type
        // with no layers.
        var cs = ft?.GetCompoundStructure();
        if (cs is not null && cs.LayerCount > 0)
        {
            return cs.GetLayers()
                .All(SelectorCache.SharedInstance.IsFinishLayerCopy);
        }
        return false;
    }

    /// <summary>
    /// Calcula la parte de la franja inferior del Space ocupada por los elementos cercanos.
    /// </summary>
    /// <param name="doc">Documento de Revit.</param>
    /// <param name="spatialElement">Espacio (Habitación/HabitaciónUbi) a procesar.</param>
    /// <param name="heighestFloorLevel">Cota del piso (en pies).</param>
    /// <returns>
    /// - solid: Intersección entre la franja del espacio y los elementos.
    /// - porcDesperdicio: Fracción del volumen de la franja ocupada por los elementos.
    /// - zTope: Cota inferior del elemento elegido (en pies). Null si no hay elementos.
    /// </returns>
    public static (Solid? solid, double porcDesperdicio, double? zTope) ComputeRoomVolume(Document doc, SpatialElement spatialElement, double heighestFloorLevel, bool reactivo = true)
    {
        // The filter holds the floor elevation and the room's box, and its IsWithinFloor predicate
        // reads them when selecting nearby elements.
        var filter = new FloorBoxFilter();
        filter.zPiso = heighestFloorLevel;
        filter.bounds = spatialElement.get_BoundingBox(null);
        if (filter.bounds == null) return (null, 0, null);

        // zTope starts at the top of the room's box before any element is collected.
        filter.zTope = filter.bounds.Max.Z;

        // Walls from the host document are combined with linked elements of the roof
        // category, and only those passing IsWithinFloor are kept; without any of them the room
        // counts as unoccupied.
        var muros = CollectElements(doc, true)
            .Concat(CollectWithLinkedElements(doc, SelectorCache.SharedInstance.NonTypeRoofElementsCopy, true))
            .Where(filter.IsWithinFloor).ToList();
        if (muros.Count == 0) return (null, 0, null);

        // Structural framing elements are added to the union solid only, so they never set the
        // returned elevation or take part in IsBlockedAbove.
        var emps = CollectWithLinkedElements(doc, SelectorCache.SharedInstance.NonTypeFramingElementsCopy, true)
            .Where(filter.IsWithinFloor).ToList();
        
        // The slab runs from one foot below the floor elevation up to the floor elevation itself.
        double zMin = filter.zPiso - 1;
        double zMax = filter.zPiso;

        Solid? espacio = CreateRoomSolid(spatialElement, zMin, zMax);
        // Passing true keeps only faces facing downward, so each element adds the footprint of its
        // underside, extruded through the slab.
        Solid? muroSolid = UnionSolids(muros.Concat(emps), true, zMin, zMax);
        // If the solids cannot be built or the room slab has almost no volume, a ray test decides
        // instead: if blocked, it reports full occupancy (1) with the lowest element bottom;
        // otherwise it reports nothing.
        if (espacio is null || muroSolid is null || espacio.Volume < 1e-9)
        {
            if (IsBlockedAbove(spatialElement, filter.bounds, filter.zPiso, muros))
                return (null, 1, muros.Min(m => m.Caja.Min.Z));
            return (null, 0, null);
        }
        
        Solid solidoFinal;
        try
        {
            solidoFinal = BooleanOperationsUtils.ExecuteBooleanOperation(espacio, muroSolid, BooleanOperationsType.Intersect);
        }
        catch
        {
            if (IsBlockedAbove(spatialElement, filter.bounds, filter.zPiso, muros))
                return (null, 1, muros.Min(m => m.Caja.Min.Z));
            return (null, 0, null);
        }

        // The occupied fraction is the intersection volume over the slab volume; for example, 2.5
        // ft³ out of 10 ft³ gives 0.25.
        double porcDesperdicio = solidoFinal.Volume / espacio.Volume;

        // By default the returned elevation is the lowest bottom among the collected elements.
        double muroTopeZ = muros.Min(m => m.Caja.Min.Z);
        if (reactivo)
        {
            // Con elementos a distintas cotas se elige el que más volumen comparte con el espacio
            if (muros.Max(m => m.Caja.Min.Z) - muroTopeZ > 0.03280839895013123)
            {
                // When element bottoms differ by more than 10 mm, each element is intersected on
                // its own, and the one sharing the most volume with the slab gives the elevation.
                double mejorVolumen = 1e-9;
                // Elements are visited from lowest bottom upward, and a later one must beat the
                // best by more than 1e-9; so ties keep the lower element, and if none shares
                // volume the lowest bottom stays.
                foreach (var muro in muros.OrderBy(m => m.Caja.Min.Z))
                {
                    Solid? muroSolo = UnionSolids(new[] { muro }, true, zMin, zMax);
                    if (muroSolo is null) continue;

                    double volumen;
                    try
                    {
                        volumen = BooleanOperationsUtils.ExecuteBooleanOperation(espacio, muroSolo, BooleanOperationsType.Intersect).Volume;
                    }
                    catch
                    {
                        continue;
                    }
                    if (volumen > mejorVolumen + 1e-9)
                    {
                        mejorVolumen = volumen;
                        muroTopeZ = muro.Caja.Min.Z;
                    }
                }
            }
        }
        return (solidoFinal, porcDesperdicio, muroTopeZ);
    }
    /// <summary>
    /// Casts a vertical ray from the floor elevation at the room's location point and reports
    /// whether any element crosses it.
    /// </summary>
    private static bool IsBlockedAbove(SpatialElement spatialElement, BoundingBoxXYZ bb, double zPiso, List<BoxElement> muros)
    {
        // A room without a location point uses the centre of its bounding box.
        XYZ punto = (spatialElement.Location as LocationPoint)?.Point ?? (bb.Min + bb.Max) / 2;

        // The ray reaches 1 m above the highest element top; if that is less than 0.1 ft above the
        // floor, the room is never reported as blocked.
        double zMuroTope = muros.Max(m => m.Caja.Max.Z) + 3.280839895013123;   // + 1 m
        if (zMuroTope - zPiso < 0.1) return false;
        Line rayo = Line.CreateBound(new XYZ(punto.X, punto.Y, zPiso), new XYZ(punto.X, punto.Y, zMuroTope));

        var opciones = new SolidCurveIntersectionOptions();
        foreach (var m in muros)
        {
            List<Solid> solidos;
            try { solidos = m.Solidos; }
            catch { solidos = new List<Solid>(); }           // sin geometría ⇒ lista vacía

            // An element whose solids are empty or cannot be read falls back to a plan check: the
            // point must lie inside its box in X and Y.
            if (solidos.Count == 0)                               // ① sólo bbox
            {
                var box = m.Caja;
                if (box != null &&
                    punto.X >= box.Min.X && punto.X <= box.Max.X &&
                    punto.Y >= box.Min.Y && punto.Y <= box.Max.Y)
                {
                    return true;                                  // bbox vertical intersecta
                }
                continue;                                         // descarta y pasa al siguiente
            }

            // ② con sólidos
            foreach (var s in solidos)
            {
                // A solid that throws during the curve test is skipped, so only a real
                // intersection with at least one segment blocks the room.
                try
                {
                    if (s.IntersectWithCurve(rayo, opciones).SegmentCount > 0)
                        return true;
                }
                catch               // por si el sólido es inválido para esa consulta
                { /* ignora y sigue */ }
            }
        }
        return false;
    }

    /// <summary>
    /// Une dos sólidos; si la unión falla, reintenta con los contornos desplazados ±1 mm.
    /// </summary>
    private static Solid BooleanWithFallback(Solid unidoSolid, Solid sheet, List<CurveLoop> loops, double altura)
    {
        // Only the Revit InvalidOperationException from the first union leads to the retry; any
        // other exception propagates to the caller.
        try
        {
            return BooleanOperationsUtils.ExecuteBooleanOperation(unidoSolid, sheet, BooleanOperationsType.Union);
        }
        catch (Autodesk.Revit.Exceptions.InvalidOperationException)
        {
        }

        var candidatos = new List<Solid>();
        // The retry builds two new extrusions, with the loops offset outward and inward by 1 mm;
        // an offset or extrusion that fails is simply left out of the candidates.
        double[] desplazamientos = { 0.0032808398950131233, -0.0032808398950131233 };
        foreach (double d in desplazamientos)
        {
            var offsetter = new CurveLoopOffsetter();
            offsetter.offsetDistance = d;
            try
            {
                var desplazados = loops.Select(offsetter.Offset).ToList();
                candidatos.Add(GeometryCreationUtilities.CreateExtrusionGeometry(desplazados, XYZ.BasisZ, altura));
            }
            catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.InvalidOperationException
                                       || ex is Autodesk.Revit.Exceptions.ArgumentException)
            {
            }
        }

        // Candidates are tried from largest volume to smallest, and the first union that succeeds
        // is returned.
        foreach (var candidato in candidatos.OrderByDescending(s => s.Volume))
        {
            try
            {
                return BooleanOperationsUtils.ExecuteBooleanOperation(unidoSolid, candidato, BooleanOperationsType.Union);
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
            {
            }
        }
        // If every retry fails, this exception is thrown; in UnionSolids it is caught, and that
        // face is skipped.
        throw new InvalidOperationException("No se pudieron unir los sólidos.");
    }

    /// <summary>
    /// Combina varios sólidos filtrando por orientación (lado frontal o posterior)
    /// </summary>
    /// <param name="muros">Elementos a combinar</param>
    /// <param name="esFrontal">True para caras con normal hacia -Z, False para caras con normal hacia +Z</param>
    /// <returns>Sólido combinado o null si no hay elementos que cumplan el criterio</returns>
    public static Solid? UnionSolids(
        IEnumerable<BoxElement> muros, bool esFrontal, double zMin, double zMax)
    {
        Solid? unidoSolid = null;

        foreach (var c in muros)
        {
            foreach (Solid s in c.Solidos)
            {
                foreach (var faceObj in s.Faces)
                {
                    // Only planar faces are used, since their single normal decides which way they
                    // face.
                    if (!(faceObj is PlanarFace face)) continue;

                    double normZ = face.FaceNormal.Z;
                    // With esFrontal, only faces whose normal Z is -0.2 or less are kept;
                    // otherwise only those with 0.2 or more; steep and vertical faces are dropped
                    // either way.
                    if (esFrontal ? (normZ > -0.2) : (normZ < 0.2))
                        continue;

                    try
                    {
                        // A face counts as horizontal when its normal Z is within 1e-6 of ±1; its
                        // edges are then moved to zMin whole.
                        bool esHorizontal = Math.Abs(Math.Abs(normZ) - 1.0) < 1e-6;

                        var loops = new List<CurveLoop>();
                        foreach (CurveLoop loop in face.GetEdgesAsCurveLoops())
                        {
                            var newLoop = new CurveLoop();
                            foreach (Curve c1 in loop)
                            {
                                Curve e;
                                if (!esHorizontal)
                                {
                                    // Edges of a sloped face are flattened by moving each line's
                                    // endpoints to zMin, which gives the face's plan footprint;
                                    // any non-line edge throws, and the whole face is skipped.
                                    if (!(c1 is Line)) throw new InvalidOperationException("Solo se manejan caras inclinadas con aristas rectas.");
                                    e = Line.CreateBound(
                                        WithZ(c1.GetEndPoint(0), zMin),
                                        WithZ(c1.GetEndPoint(1), zMin));
                                }
                                else
                                {
                                    e = MoveCurveToElevation(c1, zMin);
                                }
                                newLoop.Append(e);
                            }
                            loops.Add(newLoop);
                        }

                        var sheet = GeometryCreationUtilities.CreateExtrusionGeometry(
                            loops, XYZ.BasisZ, (zMax - zMin));

                        // The first kept face starts the union, and each later face is added with
                        // BooleanWithFallback; any failure while building a face leaves the union
                        // as it was.
                        unidoSolid = (unidoSolid == null)
                            ? sheet
                            : BooleanWithFallback(unidoSolid, sheet, loops, zMax - zMin);
                    }
                    catch
                    {
                        /* ignora caras inválidas */
                    }
                }
            }
        }
        // The result is null when no face passed the orientation filter or every face failed.
        return unidoSolid;
    }

    /// <summary>
    /// Crea un sólido de extrusión a partir del contorno de un Space.
    /// </summary>
    /// <param name="spatialElement">Space del cual obtener la geometría del perímetro.</param>
    /// <param name="zInicial">Elevación base en pies.</param>
    /// <param name="zFinal">Elevación superior en pies.</param>
    /// <returns>
    /// Sólido producto de la extrusión, o null si no tiene contorno válido.
    /// </returns>
    public static Solid? CreateRoomSolid(SpatialElement spatialElement, double zInicial, double zFinal)
    {
        // The boundary is taken at the finish face, and a room without boundary segments has no
        // solid.
        var opciones = new SpatialElementBoundaryOptions
        {
            SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish
        };
        var segmentos = spatialElement.GetBoundarySegments(opciones);
        if (segmentos == null || segmentos.Count == 0)
            return null;

        var curveLoops = new List<CurveLoop>();
        foreach (var listaSegmentos in segmentos)
        {
            var loop = new CurveLoop();
            foreach (var seg in listaSegmentos)
            {
                Curve curve = MoveCurveToElevation(seg.GetCurve(), zInicial);
                loop.Append(curve);
            }
            curveLoops.Add(loop);
        }
        // Each boundary list becomes one loop at zInicial and is extruded up to zFinal; any
        // failure, such as loops that do not close, returns null instead of throwing.
        try
        {
            return GeometryCreationUtilities.CreateExtrusionGeometry(curveLoops, XYZ.BasisZ, zFinal - zInicial);
        }
        catch
        {
            return null;
        }
    }
}
