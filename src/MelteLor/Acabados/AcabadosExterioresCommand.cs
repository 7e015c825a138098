/*
 * Works out exterior plaster and paint panels for selected walls, columns and beams, in the host
 * model and in links, and turns them into a 3D preview. ComputeFinishes reads the form, then walks
 * the walls, columns and beams. For each one it finds outward faces that HitsRoom and
 * FacesNearbyWall do not reject, trims them against neighbouring elements and openings, and
 * records FinishSegment items. In a second pass it offsets every segment outward once per layer
 * (plaster first, paint second), joins neighbouring offsets and cuts them into FinishPanel bands.
 * FinishContext.BuildPreview runs this and hands the panels to PrismSceneBuilder. The covered
 * cache and the lazily loaded openings list are shared by every host in one run.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Geometry;
using MelteLor.Comun;

namespace MelteLor.Acabados
{
    /// <summary>
    /// Calcula los paños de tarrajeo y pintura sobre las caras exteriores de muros,
    /// columnas y vigas, partidos en los huecos hosteados, y arma su vista previa 3D.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class AcabadosExterioresCommand : ComandoSeguro
    {
        private const string Titulo = "Acabados exteriores";
        /// <summary>
        /// Largest allowed absolute cosine between a wall axis and a face normal for
        /// FacesNearbyWall to treat that wall as facing the face. 0.35 keeps only walls within
        /// about 20° of perpendicular to the normal. It is also passed as the last argument when
        /// context prisms are added to the preview.
        /// </summary>
        private const double MaxSesgo = 0.35;

        /// <summary>
        /// Fractions along a segment where HitsRoom probes. They stop short of 0 and 1, so no probe
        /// sits exactly at a corner. Arc walls also use them as axis parameters.
        /// </summary>
        private static readonly double[] Fracs = { 0.15, 0.3, 0.5, 0.7, 0.85 };
        /// <summary>
        /// Outward probe distances in metres; HitsRoom divides them by 0.3048 to get feet. With
        /// five fractions this gives 15 probe points per phase for every face tested.
        /// </summary>
        private static readonly double[] Saltos = { 0.05, 0.15, 0.3 };

        protected override Autodesk.Revit.UI.Result Ejecutar(Autodesk.Revit.UI.ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!global::App.Icons.LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true)) return Autodesk.Revit.UI.Result.Cancelled;
            // Sin cuerpo en el primer commit.
            return Autodesk.Revit.UI.Result.Cancelled;
        }

        /// <summary>
        /// Layer 0 maps to the plaster name and every other index to the paint name. IsOwnElement
        /// builds its lookup keys from these labels.
        /// </summary>
        private static string LayerLabel(int layer)
        {
            if (layer != 0)
            {
                return Resources.Messages.PaintLayerName();
            }
            return Resources.Messages.PlasterLayerName();
        }

        /// <summary>
        /// Returns null with error set when either finish type is missing; otherwise returns a
        /// FinishResult. A failure on one host adds a warning and does not stop the other hosts, so
        /// the result can be partial.
        /// </summary>
        private static FinishResult? ComputeFinishes(Formulario form, Document doc, List<Wall> walls, List<Element> columns, List<Element> beams, List<BoxElement> linkedWalls, List<BoxElement> linkedColumns, List<BoxElement> linkedBeams, List<string> warnings, out string error)
        {
            error = Resources.Messages.EmptyText();
            WallType? plasterType = form.LeerTipo<WallType>(Resources.Messages.PlasterTypeField());
            WallType? paintType = form.LeerTipo<WallType>(Resources.Messages.PaintTypeField());
            if (plasterType == null || paintType == null)
            {
                error = Resources.Messages.MissingTypesError();
                return null;
            }
            double plasterGap = form.LeerCmEnPies(Resources.Messages.PlasterGapField());
            // The paint layer starts beyond the plaster: plaster gap plus plaster thickness plus
            // its own gap. With gaps of 0 and 1 cm and a 2 cm plaster type, paint starts 3 cm from
            // the wall face.
            double paintGap = plasterGap + plasterType.Width + form.LeerCmEnPies(Resources.Messages.PaintGapField());
            double extraHeight = form.LeerCmEnPies(Resources.Messages.ExtraHeightField());
            double bottomOffset = form.LeerCmEnPies(Resources.Messages.BottomOffsetField());
            (WallType, double)[] layers = { (plasterType, plasterGap), (paintType, paintGap) };
            // The question is asked only when linked walls or columns exist. When includeLinked is
            // false, linkedBeams are left out as well.
            bool includeLinked = linkedWalls.Count + linkedColumns.Count > 0 && form.LeerSiNo(Resources.Messages.IncludeLinkedField());
            List<BoxElement> wallHosts = walls.Select(wl => new BoxElement(wl, null)).Concat(includeLinked ? linkedWalls : new List<BoxElement>()).ToList();
            List<BoxElement> columnHosts = columns.Select(el => new BoxElement(el, null)).Concat(includeLinked ? linkedColumns : new List<BoxElement>()).ToList();
            // Beams are processed only when some exist and the user answers yes; otherwise the
            // beam loop does nothing.
            List<BoxElement> beamHosts = beams.Count + linkedBeams.Count > 0 && form.LeerSiNo(Resources.Messages.IncludeBeamsField())
                ? beams.Select(el => new BoxElement(el, null)).Concat(includeLinked ? linkedBeams : new List<BoxElement>()).ToList()
                : new List<BoxElement>();
            // Non-finish walls from the host and from links. They serve as obstacles that trim
            // faces and as the wall set for FacesNearbyWall.
            List<BoxElement> otherWalls = GeometryHelpers.CollectWithLinkedElements(doc, collector => collector.OfClass(typeof(Wall)).Cast<Wall>().Where(wl => !IsFinishWallType(wl.WallType)), true);
            List<BoxElement> candidates = GeometryHelpers.CollectCandidateElements(doc, false);
            // Loaded on first use by any wall, column or beam and then reused for the rest of the
            // run.
            List<BoxElement>? openings = null;
            // Distinct phases that rooms are placed in. HitsRoom queries each of them; when the
            // list is empty it makes a single query with no phase.
            List<Phase> phases = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType()
                .Select(room => room.get_Parameter(BuiltInParameter.ROOM_PHASE)?.AsElementId())
                .OfType<ElementId>()
                .Where(id => id != ElementId.InvalidElementId)
                .Distinct()
                .Select(id => doc.GetElement(id))
                .OfType<Phase>()
                .ToList();
            // Ascending elevation, so LastOrDefault(elevation <= z) picks the highest level at or
            // below z.
            List<Level> levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(lv => lv.ProjectElevation).ToList();
            // Cache handed to every IsOpenToSky call in this run so that each room is evaluated
            // once.
            var covered = new Dictionary<long, bool>();
            var segments = new List<FinishSegment>();
            int skippedFinishes = 0;
            int unfinished = 0;

            foreach (BoxElement host in wallHosts)
            {
                Wall wall = (Wall)host.Element;
                try
                {
                    // Finish walls and walls rejected by IsWallSkipped are counted separately and
                    // reported in FinishResult.
                    if (IsFinishWallType(wall.WallType))
                    {
                        skippedFinishes++;
                        continue;
                    }
                    if (GeometryHelpers.IsWallSkipped(wall))
                    {
                        unfinished++;
                        continue;
                    }
                    if (!(wall.Location is LocationCurve location))
                    {
                        warnings.Add(Resources.Messages.WallPrefix() + host.Id + Resources.Messages.NoLocationSuffix());
                        continue;
                    }
                    Level? level;
                    double levelOffset;
                    // A linked wall's LevelId points into the link document, so it is mapped to a
                    // host level plus a vertical offset.
                    if (!host.Vinculada)
                    {
                        level = doc.GetElement(wall.LevelId) as Level;
                        levelOffset = 0.0;
                    }
                    else
                    {
                        (level, levelOffset) = ResolveLinkedLevel(levels, host, wall.LevelId);
                    }
                    if (level == null)
                    {
                        warnings.Add(Resources.Messages.WallPrefix() + host.Id + Resources.Messages.NoLevelSuffix());
                        continue;
                    }
                    // A negative base offset is kept in baseOffset, but raisedBase only takes the
                    // positive part, so panels never start below the level.
                    double baseOffset = wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0.0;
                    double raisedBase = Math.Max(0.0, baseOffset);
                    Parameter? heightParam = wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
                    // When no positive user height exists, the bounding box height is used
                    // instead.
                    double height = heightParam != null ? heightParam.AsDouble() : 0.0;
                    if (height <= 0.0)
                    {
                        BoundingBoxXYZ? box = host.Caja;
                        height = box != null ? box.Max.Z - box.Min.Z : 0.0;
                    }
                    // Adds the extra height and removes the part sunk below the level. Example:
                    // height 3.0, base offset -0.5 and extra 0.1 give 3.0 + 0.1 - 0.5 = 2.6,
                    // measured up from the level.
                    height += extraHeight - (raisedBase - baseOffset);
                    // Only host-document walls are checked for a top attachment. For an attached
                    // wall the height is reset to the box top above the panel base, and the extra
                    // height is not added.
                    ElementId? attachedTop = host.Vinculada ? null : GeometryHelpers.FindTopAttachment(wall);
                    double levelZ = level.ProjectElevation;
                    if (attachedTop != null)
                    {
                        BoundingBoxXYZ? box = host.Caja;
                        if (box != null)
                        {
                            height = box.Max.Z - (levelZ + raisedBase);
                        }
                    }
                    // Walls 3 cm tall or less (0.0984 ft) produce no panels.
                    if (height <= 0.09842519685039369)
                    {
                        continue;
                    }
                    double halfWidth = wall.WallType.Width / 2.0;
                    double midZ = levelZ + levelOffset + raisedBase + height / 2.0;
                    // Obstacles for this wall: every candidate plus every other wall. The wall
                    // itself is excluded only by id within the same document, so a wall with the
                    // same id in another document stays in.
                    List<BoxElement> obstacles = candidates.Concat(otherWalls.Where(other => other.Element.Id != wall.Id || !other.Element.Document.Equals(wall.Document))).ToList();
                    // Arc walls at least 2 cm long (0.0656 ft) take the radial branch; anything
                    // else is broken into straight chords below.
                    if (host.TransformCurve(location.Curve) is Arc axisArc && axisArc.Length >= 0.06561679790026247)
                    {
                        XYZ center = axisArc.Center;
                        // Horizontal unit vector pointing from the arc centre towards a point;
                        // multiplying by side points it outward or inward.
                        XYZ Radial(XYZ point) => new XYZ(point.X - center.X, point.Y - center.Y, 0.0).Normalize();
                        foreach (double side in new[] { 1.0, -1.0 })
                        {
                            // A side is skipped when any of the five axis points, each probed as a
                            // single point on the face, reports a room.
                            if (Fracs.Any(frac =>
                            {
                                XYZ onAxis = axisArc.Evaluate(frac, true);
                                XYZ outward = Radial(onAxis).Multiply(side);
                                return HitsRoom(doc, phases, covered, onAxis + outward.Multiply(halfWidth), onAxis + outward.Multiply(halfWidth), midZ, outward);
                            }))
                            {
                                continue;
                            }
                            // The side's face is offset 2 mm (0.00656 ft) further so the free-span
                            // search tests just outside it, at mid height. A side of -1 shrinks
                            // the radius, and OffsetArc returns null when the radius gets too
                            // small.
                            Arc? offsetArc = OffsetArc(axisArc, side * (halfWidth + 0.006561679790026247), midZ);
                            if (offsetArc == null)
                            {
                                continue;
                            }
                            foreach ((double spanStart, double spanEnd) in GeometryHelpers.FindFreeSpans(offsetArc, obstacles))
                            {
                                // Spans are lengths along the offset arc; they are turned into
                                // fractions and evaluated on the axis arc. A 10 ft offset arc with
                                // a span of 2.5–5 gives fractions 0.25–0.5. CorteA and CorteB
                                // record whether the span stops short of the arc ends.
                                double u0 = spanStart / offsetArc.Length;
                                double u1 = spanEnd / offsetArc.Length;
                                XYZ mid = axisArc.Evaluate((u0 + u1) / 2.0, true);
                                segments.Add(new FinishSegment(host, axisArc.Evaluate(u0, true), axisArc.Evaluate(u1, true), height, null, level, levelOffset + raisedBase, Radial(mid).Multiply(side), u0 > 1e-06, u1 < 0.999999, mid, attachedTop));
                            }
                        }
                    }
                    else
                    {
                        // Each chord of the transformed location curve is handled as a straight
                        // wall piece; chords under 2 cm are dropped.
                        foreach ((XYZ p0, XYZ p1) in GeometryHelpers.CurveToSegments(host.TransformCurve(location.Curve)))
                        {
                            if ((p1 - p0).GetLength() < 0.06561679790026247)
                            {
                                continue;
                            }
                            // The plan perpendicular is flipped to agree with the wall's
                            // transformed Orientation, so the first side tested is always the
                            // Orientation side.
                            XYZ normal = new XYZ(-(p1 - p0).Y, (p1 - p0).X, 0.0).Normalize();
                            if (normal.DotProduct(host.TransformVector(wall.Orientation)) < 0.0)
                            {
                                normal = normal.Negate();
                            }
                            foreach (XYZ side in new[] { normal, normal.Negate() })
                            {
                                if (HitsRoom(doc, phases, covered, p0 + side.Multiply(halfWidth), p1 + side.Multiply(halfWidth), midZ, side))
                                {
                                    continue;
                                }
                                XYZ direction = (p1 - p0).Normalize();
                                XYZ shift = side.Multiply(halfWidth + 0.006561679790026247);
                                double bottom = levelZ + levelOffset + raisedBase;
                                foreach ((double spanStart, double spanEnd) in GeometryHelpers.GetIntervalsAlongLine(p0 + shift, p1 + shift, midZ, obstacles))
                                {
                                    List<(double, double, double)> pieces;
                                    // Attached-top walls become one full-height piece per span;
                                    // the other walls are split where openings lower the top.
                                    if (attachedTop == null)
                                    {
                                        if (openings == null)
                                        {
                                            openings = GeometryHelpers.CollectAllOpenings(doc);
                                        }
                                        // Piece positions returned by SplitByHeight are relative
                                        // to spanStart, which is why spanStart is added back when
                                        // the segment ends are built.
                                        pieces = SplitByHeight(openings, p0 + shift + direction.Multiply(spanStart), direction, spanEnd - spanStart, bottom, bottom + height);
                                    }
                                    else
                                    {
                                        pieces = new List<(double, double, double)> { (0.0, spanEnd - spanStart, bottom + height) };
                                    }
                                    foreach ((double pieceStart, double pieceEnd, double top) in pieces)
                                    {
                                        // Segment ends lie on the wall axis, not on the face. The
                                        // second pass adds the half width and the layer gap.
                                        if (top - bottom > 0.09842519685039369)
                                        {
                                            segments.Add(new FinishSegment(host, p0 + direction.Multiply(spanStart + pieceStart), p0 + direction.Multiply(spanStart + pieceEnd), top - bottom, null, level, levelOffset + raisedBase, side, spanStart + pieceStart > 1e-06, spanStart + pieceEnd < (p1 - p0).GetLength() - 1e-06, null, attachedTop));
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // A free wall end, one joined to nothing but the wall itself, gets a cap
                    // across its thickness. The cap goes from c0 to c1 and faces along the outward
                    // tangent.
                    Curve axis = host.TransformCurve(location.Curve);
                    for (int end = 0; end < 2; end++)
                    {
                        if (location.get_ElementsAtJoin(end).Cast<Element>().Any(joined => joined.Id != wall.Id))
                        {
                            continue;
                        }
                        XYZ endPoint = axis.GetEndPoint(end);
                        XYZ tangent = axis.ComputeDerivatives(end, true).BasisX;
                        // At end 0 the tangent points into the wall, so it is negated to point
                        // outward.
                        XYZ outward = new XYZ(tangent.X, tangent.Y, 0.0).Normalize().Multiply(end == 0 ? -1 : 1);
                        XYZ across = new XYZ(-outward.Y, outward.X, 0.0);
                        XYZ c0 = endPoint - across.Multiply(halfWidth);
                        XYZ c1 = endPoint + across.Multiply(halfWidth);
                        if (HitsRoom(doc, phases, covered, c0, c1, midZ, outward))
                        {
                            continue;
                        }
                        foreach ((double spanStart, double spanEnd) in GeometryHelpers.GetIntervalsAlongLine(c0 + outward.Multiply(0.006561679790026247), c1 + outward.Multiply(0.006561679790026247), midZ, obstacles))
                        {
                            // The cap uses the outward tangent as its fixed normal and no
                            // Exterior. The second pass therefore offsets it from the end face
                            // without adding any half width.
                            segments.Add(new FinishSegment(host, c0 + across.Multiply(spanStart), c0 + across.Multiply(spanEnd), height, outward, level, levelOffset + raisedBase, null, spanStart > 1e-06, spanEnd < 2.0 * halfWidth - 1e-06, null, attachedTop));
                        }
                    }
                }
                catch (Exception ex)
                {
                    warnings.Add(Resources.Messages.WallPrefix() + host.Id + Resources.Messages.ErrorSeparator() + ex.Message);
                }
            }

            foreach (BoxElement column in columnHosts)
            {
                // Structural columns get no finish; they are only counted.
                if (GeometryHelpers.IsStructuralElement(column.Element))
                {
                    unfinished++;
                    continue;
                }
                try
                {
                    // Walls within 3.28 ft (1 m) of the column serve both as obstacles and as the
                    // set for FacesNearbyWall.
                    List<BoxElement> nearWalls = otherWalls.Where(other => other.IsNear(column, 3.280839895013123)).ToList();
                    foreach (PlanarFace face in GetOutermostFaces(column))
                    {
                        (XYZ, XYZ, double, double)? edge = GetBottomEdge(face);
                        if (!edge.HasValue)
                        {
                            continue;
                        }
                        (XYZ e0, XYZ e1, double zMin, double zMax) = edge.Value;
                        if ((e1 - e0).GetLength() < 0.06561679790026247)
                        {
                            continue;
                        }
                        XYZ faceNormal = face.FaceNormal;
                        XYZ direction = (e1 - e0).Normalize();
                        // The face belongs to the highest level at or below its bottom plus 1 mm.
                        // If every level is higher, the lowest level is used.
                        Level? faceLevel = levels.LastOrDefault(lv => lv.ProjectElevation <= zMin + 0.0032808398950131233) ?? levels.FirstOrDefault();
                        if (faceLevel == null)
                        {
                            continue;
                        }
                        // The panel never starts below that level, even when the column goes
                        // lower.
                        double bottom = Math.Max(zMin, faceLevel.ProjectElevation);
                        if (zMax - bottom + extraHeight <= 0.09842519685039369)
                        {
                            continue;
                        }
                        foreach ((double spanStart, double spanEnd) in GeometryHelpers.GetIntervalsAlongLine(e0 + faceNormal.Multiply(0.006561679790026247), e1 + faceNormal.Multiply(0.006561679790026247), (bottom + zMax) / 2.0, nearWalls))
                        {
                            XYZ s0 = e0 + direction.Multiply(spanStart);
                            XYZ s1 = e0 + direction.Multiply(spanEnd);
                            // The room and wall test uses the face's full mid height, while the
                            // interval search above used the mid height from the clamped bottom.
                            if (HitsRoomOrWall(doc, phases, covered, s0, s1, (zMin + zMax) / 2.0, faceNormal, nearWalls))
                            {
                                continue;
                            }
                            if (openings == null)
                            {
                                openings = GeometryHelpers.CollectAllOpenings(doc);
                            }
                            XYZ mid = (s0 + s1) / 2.0;
                            // The probe sits 2 cm outside the span midpoint. If it lands inside
                            // any opening solid, the whole span is dropped rather than split.
                            if (GeometryHelpers.PointHitsAnySolid(new XYZ(mid.X + faceNormal.X * 0.02 / 0.3048, mid.Y + faceNormal.Y * 0.02 / 0.3048, (bottom + zMax) / 2.0), openings))
                            {
                                continue;
                            }
                            // The top includes the extra height, and SplitByHeight may lower it
                            // where openings are found.
                            foreach ((double pieceStart, double pieceEnd, double top) in SplitByHeight(openings, s0 + faceNormal.Multiply(0.006561679790026247), direction, spanEnd - spanStart, bottom, zMax + extraHeight))
                            {
                                if (top - bottom > 0.09842519685039369)
                                {
                                    // Desde is the height of the panel base above faceLevel, so
                                    // Nivel plus Desde gives back the absolute bottom.
                                    segments.Add(new FinishSegment(column, s0 + direction.Multiply(pieceStart), s0 + direction.Multiply(pieceEnd), top - bottom, faceNormal, faceLevel, bottom - faceLevel.ProjectElevation, null, spanStart + pieceStart > 1e-06, spanStart + pieceEnd < (e1 - e0).GetLength() - 1e-06, null, null));
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    warnings.Add(Resources.Messages.ColumnPrefix() + column.Id + Resources.Messages.ErrorSeparator() + ex.Message);
                }
            }

            // Structural elements are collected only when there is at least one beam to trim.
            List<BoxElement> structuralElements = beamHosts.Count > 0 ? GeometryHelpers.CollectStructuralElements(doc) : new List<BoxElement>();
            foreach (BoxElement beam in beamHosts)
            {
                // Structural beams produce no runs and are counted as unfinished, the same as
                // beams that GetWallRuns returns empty for.
                List<GeometryHelpers.LayerSegment> runs = GeometryHelpers.IsStructuralElement(beam.Element) ? new List<GeometryHelpers.LayerSegment>() : GeometryHelpers.GetWallRuns(beam);
                if (runs.Count == 0)
                {
                    unfinished++;
                    continue;
                }
                try
                {
                    List<BoxElement> nearWalls = otherWalls.Where(other => other.IsNear(beam, 3.280839895013123)).ToList();
                    // Elements within 2 mm count as touching. Blockers combine nearby walls,
                    // touching candidates and touching structural elements other than the beam
                    // itself.
                    List<BoxElement> touching = candidates.Where(other => other.IsNear(beam, 0.006561679790026247)).ToList();
                    List<BoxElement> blockers = nearWalls.Concat(touching).Concat(structuralElements.Where(other => other.IsNear(beam, 0.006561679790026247) && (other.Element.Id != beam.Element.Id || !other.Element.Document.Equals(beam.Element.Document)))).ToList();
                    foreach (GeometryHelpers.LayerSegment run in runs)
                    {
                        // StartOffset is compared with level elevations and subtracted from piece
                        // tops, so it serves as the run's absolute bottom elevation.
                        double runMidZ = (run.StartOffset + run.EndOffset) / 2.0;
                        Level? runLevel = levels.LastOrDefault(lv => lv.ProjectElevation <= run.StartOffset + 0.0032808398950131233) ?? levels.FirstOrDefault();
                        if (runLevel == null)
                        {
                            continue;
                        }
                        // Only walls whose bounding box spans the run's mid height take part in
                        // the FacesNearbyWall test.
                        List<BoxElement> wallsAtHeight = nearWalls.Where(other =>
                        {
                            BoundingBoxXYZ? box = other.Caja;
                            return box != null && box.Min.Z <= runMidZ && box.Max.Z >= runMidZ;
                        }).ToList();
                        XYZ direction = run.Direction;
                        foreach ((double spanStart, double spanEnd) in GeometryHelpers.GetFreeIntervals(run, blockers, touching, nearWalls))
                        {
                            XYZ s0 = run.Start + direction.Multiply(spanStart);
                            XYZ s1 = run.Start + direction.Multiply(spanEnd);
                            if (HitsRoomOrWall(doc, phases, covered, s0, s1, runMidZ, run.Normal, wallsAtHeight))
                            {
                                continue;
                            }
                            if (openings == null)
                            {
                                openings = GeometryHelpers.CollectAllOpenings(doc);
                            }
                            foreach ((double pieceStart, double pieceEnd, double top) in GeometryHelpers.CollectWallSpans(openings, run, spanStart, spanEnd))
                            {
                                // Beam pieces must be at least 5 cm tall and 5 cm long (0.164 ft)
                                // to become segments.
                                if (top - run.StartOffset >= 0.16404199475065617 && pieceEnd - pieceStart >= 0.16404199475065617)
                                {
                                    segments.Add(new FinishSegment(beam, run.Start + direction.Multiply(pieceStart), run.Start + direction.Multiply(pieceEnd), top - run.StartOffset, run.Normal, runLevel, run.StartOffset - runLevel.ProjectElevation, null, pieceStart > 1e-06, pieceEnd < run.Largo - 1e-06, null, null));
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    warnings.Add(Resources.Messages.BeamPrefix() + beam.Id + Resources.Messages.ErrorSeparator() + ex.Message);
                }
            }

            // Decides whether the second pass may join two segments. When neither host has the
            // target category they always join; otherwise their vertical ranges must overlap by
            // more than 3 cm. Bases 0 and 2.5 with heights 3 and 1 overlap by min(3, 3.5) - max(0,
            // 2.5) = 0.5, so they join.
            bool CanJoin(int firstIndex, int secondIndex)
            {
                FinishSegment one = segments[firstIndex];
                FinishSegment another = segments[secondIndex];
                if (!GeometryHelpers.HasTargetCategory(one.Host.Element) && !GeometryHelpers.HasTargetCategory(another.Host.Element))
                {
                    return true;
                }
                double oneBase = one.Nivel.ProjectElevation + one.Desde;
                double anotherBase = another.Nivel.ProjectElevation + another.Desde;
                return Math.Min(oneBase + one.Height, anotherBase + another.Height) - Math.Max(oneBase, anotherBase) > 0.09842519685039369;
            }

            List<FinishPanel>[] panels = { new List<FinishPanel>(), new List<FinishPanel>() };
            for (int layer = 0; layer < 2; layer++)
            {
                (WallType layerType, double layerGap) = layers[layer];
                // offsets[i] holds the shifted start and end followed by the original start and
                // end. offsets and arcMids keep the same indexes as segments, which CanJoin and
                // the loop below rely on.
                var offsets = new List<XYZ[]>();
                var arcMids = new List<XYZ?>();
                foreach (FinishSegment segment in segments)
                {
                    if (segment.ArcMidpoint != null && segment.Exterior != null && segment.Host.Element is Wall arcWall)
                    {
                        // Radial distance from the axis to the middle of this layer: half the
                        // wall, then the gap, then half the layer's thickness.
                        double distance = arcWall.WallType.Width / 2.0 + layerGap + GeometryHelpers.GetHalfWidth(layerType);
                        XYZ arcCenter = Arc.Create(segment.Start, segment.End, segment.ArcMidpoint).Center;
                        // The sign tells whether Exterior points away from the arc centre (grow
                        // the radius) or towards it (shrink the radius).
                        double sign = segment.Exterior.DotProduct(segment.ArcMidpoint - arcCenter) > 0.0 ? 1.0 : -1.0;
                        offsets.Add(new[]
                        {
                            OffsetRadially(segment.Start, arcCenter, sign, distance),
                            OffsetRadially(segment.End, arcCenter, sign, distance),
                            segment.Start,
                            segment.End
                        });
                        arcMids.Add(OffsetRadially(segment.ArcMidpoint, arcCenter, sign, distance));
                        continue;
                    }
                    arcMids.Add(null);
                    XYZ normal;
                    double hostHalf;
                    // Column faces, beam runs and wall end caps already lie on the finished face,
                    // so no host half width is added.
                    if (segment.NormalFija != null)
                    {
                        normal = segment.NormalFija;
                        hostHalf = 0.0;
                    }
                    else
                    {
                        Wall hostWall = (Wall)segment.Host.Element;
                        // Straight wall faces carry the side chosen in the first pass; the
                        // transformed Orientation is used only when Exterior is null.
                        normal = segment.Exterior ?? segment.Host.TransformVector(hostWall.Orientation);
                        hostHalf = hostWall.WallType.Width / 2.0;
                    }
                    XYZ shift = normal.Multiply(hostHalf + layerGap + GeometryHelpers.GetHalfWidth(layerType));
                    offsets.Add(new[] { segment.Start + shift, segment.End + shift, segment.Start, segment.End });
                }
                // The loop below reads the panel ends from offsets[index][0] and [1] after this
                // call. The cut flags and CanJoin are indexed the same way as segments.
                GeometryHelpers.JoinNearbyEnds(offsets, segments.Select(item => (item.CorteA, item.CorteB)).ToList(), arcMids, CanJoin);
                for (int index = 0; index < offsets.Count; index++)
                {
                    FinishSegment segment = segments[index];
                    XYZ p0 = offsets[index][0];
                    XYZ p1 = offsets[index][1];
                    // Offsets shorter than 5 cm for target-category hosts, or 2 cm for other
                    // hosts, produce no panel.
                    if ((p1 - p0).GetLength() < (GeometryHelpers.HasTargetCategory(segment.Host.Element) ? 0.16404199475065617 : 0.06561679790026247))
                    {
                        continue;
                    }
                    Arc? arc = null;
                    XYZ? arcMid = arcMids[index];
                    if (arcMid != null)
                    {
                        // Arc.Create throws for degenerate points; in that case the panel falls
                        // back to a straight line between p0 and p1.
                        try
                        {
                            arc = Arc.Create(p0, p1, arcMid);
                        }
                        catch (Autodesk.Revit.Exceptions.ArgumentException)
                        {
                        }
                    }
                    Curve path = arc ?? (Curve)Line.CreateBound(p0, p1);
                    double length = path.Length;
                    XYZ direction = (p1 - p0).Normalize();
                    try
                    {
                        List<Interval> cuts;
                        // Only wall faces without a fixed normal are cut by the wall's own
                        // openings, using the arc or line version to match the path. End caps,
                        // columns and beams get no cuts here.
                        if (segment.Host.Element is Wall cutWall && segment.NormalFija == null)
                        {
                            cuts = arc != null
                                ? GeometryHelpers.GetArcWallOpenings(cutWall, arc, segment.Nivel.ProjectElevation, segment.Host.Transform)
                                : GeometryHelpers.GetLinearWallOpenings(cutWall, p0, direction, length, segment.Nivel.ProjectElevation, segment.Host.Transform);
                        }
                        else
                        {
                            cuts = new List<Interval>();
                        }
                        // Bands run from Desde to Desde plus Height. Hosts outside the target
                        // category also have their bottom raised by the form's bottom offset.
                        foreach (WallBand band in GeometryHelpers.BuildWallBands(length, segment.Desde + segment.Height, cuts, segment.Desde + (GeometryHelpers.HasTargetCategory(segment.Host.Element) ? 0.0 : bottomOffset)))
                        {
                            // Band limits are distances along the path; PointAtDistance converts
                            // them to clamped curve parameters, so limits beyond the ends land on
                            // the ends.
                            XYZ b0 = PointAtDistance(path, length, band.T0);
                            XYZ b1 = PointAtDistance(path, length, band.T1);
                            Arc? bandArc = null;
                            if (arc != null)
                            {
                                try
                                {
                                    bandArc = Arc.Create(b0, b1, PointAtDistance(path, length, (band.T0 + band.T1) / 2.0));
                                }
                                catch (Autodesk.Revit.Exceptions.ArgumentException)
                                {
                                }
                            }
                            // The attachment id is passed on only for bands whose top reaches
                            // within 2 mm of the segment top, so lower bands under an opening are
                            // not attached.
                            bool reachesTop = segment.Pegar != null && band.Base + band.Alto > segment.Desde + segment.Height - 0.006561679790026247;
                            panels[layer].Add(new FinishPanel(b0, b1, band.Alto, band.Base, segment.Host.UniqueId, segment.Nivel, bandArc, reachesTop ? segment.Pegar : null, segment.Host));
                        }
                    }
                    catch (Exception ex)
                    {
                        // The layer number in the warning starts at 1.
                        warnings.Add(Resources.Messages.HostPrefix() + segment.Host.Id + Resources.Messages.LayerSeparator() + (layer + 1).ToString() + Resources.Messages.ErrorSeparator() + ex.Message);
                    }
                }
            }
            return new FinishResult(layers, panels, segments, skippedFinishes, unfinished);
        }

        /// <summary>
        /// Returns an empty string when the element is null or when reading Name throws.
        /// </summary>
        private static string SafeName(Element? el)
        {
            if (el == null) return string.Empty;
            try
            {
                return el.Name ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// True only for architectural or structural columns; an element with no category is false.
        /// </summary>
        private static bool IsColumn(Element element)
        {
            Category category = element.Category;
            if (category == null)
            {
                return false;
            }
            BuiltInCategory builtIn = category.BuiltInCategory;
            return builtIn == BuiltInCategory.OST_Columns || builtIn == BuiltInCategory.OST_StructuralColumns;
        }

        /// <summary>
        /// Rounds to four decimals and returns positive zero for anything that rounds to zero, so
        /// normals that differ only by tiny noise share one key.
        /// </summary>
        private static double RoundKey(double value)
        {
            value = Math.Round(value, 4);
            if (value != 0.0)
            {
                return value;
            }
            return 0.0;
        }

        /// <summary>
        /// For each horizontal normal direction, picks the face of the column that lies farthest
        /// along it. Faces are grouped by rounded normal, and only planar faces with a vertical
        /// component up to 0.05 are kept. The face with the largest origin·normal wins. With two
        /// faces of normal (1,0) at x = 0.2 and x = -0.1, the first is chosen. Groups keep the
        /// order in which they first appear.
        /// </summary>
        private static List<PlanarFace> GetOutermostFaces(BoxElement element)
        {
            var order = new List<(double, double)>();
            var groups = new Dictionary<(double, double), List<PlanarFace>>();
            foreach (Solid solid in element.Solidos.Where(sd => sd.Volume > 1e-06))
            {
                foreach (Face face in solid.Faces)
                {
                    if (!(face is PlanarFace planar))
                    {
                        continue;
                    }
                    XYZ normal = planar.FaceNormal;
                    if (Math.Abs(normal.Z) > 0.05)
                    {
                        continue;
                    }
                    (double, double) key = (RoundKey(normal.X), RoundKey(normal.Y));
                    if (!groups.TryGetValue(key, out List<PlanarFace>? group))
                    {
                        group = new List<PlanarFace>();
                        groups[key] = group;
                        order.Add(key);
                    }
                    group.Add(planar);
                }
            }
            var result = new List<PlanarFace>();
            foreach ((double, double) key in order)
            {
                List<PlanarFace> group = groups[key];
                PlanarFace best = group[0];
                double bestDistance = best.Origin.DotProduct(best.FaceNormal);
                for (int i = 1; i < group.Count; i++)
                {
                    double distance = group[i].Origin.DotProduct(group[i].FaceNormal);
                    if (distance > bestDistance)
                    {
                        best = group[i];
                        bestDistance = distance;
                    }
                }
                result.Add(best);
            }
            return result;
        }

        /// <summary>
        /// Takes the first edge loop and collects each curve's start point. Points within 0.001 ft
        /// of the lowest Z form the bottom edge, which runs from the first of them to the one
        /// farthest from it. Returns null when the face has no loop or fewer than two lowest
        /// corners.
        /// </summary>
        private static (XYZ Start, XYZ End, double Bottom, double Top)? GetBottomEdge(PlanarFace face)
        {
            IList<CurveLoop> loops = face.GetEdgesAsCurveLoops();
            if (loops.Count == 0)
            {
                return null;
            }
            var corners = new List<XYZ>();
            foreach (Curve curve in loops[0])
            {
                corners.Add(curve.GetEndPoint(0));
            }
            if (corners.Count == 0)
            {
                return null;
            }
            double bottom = corners.Min(pt => pt.Z);
            double top = corners.Max(pt => pt.Z);
            List<XYZ> lowest = corners.Where(pt => Math.Abs(pt.Z - bottom) < 0.001).ToList();
            if (lowest.Count < 2)
            {
                return null;
            }
            XYZ start = lowest[0];
            XYZ end = lowest[1];
            for (int i = 2; i < lowest.Count; i++)
            {
                if (start.DistanceTo(lowest[i]) > start.DistanceTo(end))
                {
                    end = lowest[i];
                }
            }
            return (start, end, bottom, top);
        }

        /// <summary>
        /// Rebuilds the arc at radius plus offset and height z through its projected ends and
        /// midpoint. Returns null when the new radius is under 2 cm or Arc.Create rejects the
        /// points.
        /// </summary>
        private static Arc? OffsetArc(Arc arc, double offset, double z)
        {
            double radius = arc.Radius + offset;
            if (radius < 0.06561679790026247)
            {
                return null;
            }
            XYZ center = arc.Center;
            XYZ Project(XYZ point)
            {
                XYZ dir = new XYZ(point.X - center.X, point.Y - center.Y, 0.0).Normalize();
                return new XYZ(center.X + dir.X * radius, center.Y + dir.Y * radius, z);
            }
            try
            {
                return Arc.Create(Project(arc.GetEndPoint(0)), Project(arc.GetEndPoint(1)), Project(arc.Evaluate(0.5, true)));
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Splits a line into pieces whose tops are lowered by openings. SampleLinePlacements is
        /// given a height window from max(bottom + 1 m, top - 1.5 m) up to top + 0.5 m. Each
        /// returned limit is capped at top. A piece shorter than 2 cm, or any piece following a
        /// short one, is merged into the previous piece, which keeps the lower top. For example,
        /// (0, 2, 3.0) followed by (2, 2.01, 2.1) becomes (0, 2.01, 2.1).
        /// </summary>
        private static List<(double, double, double)> SplitByHeight(List<BoxElement> openings, XYZ origin, XYZ direction, double length, double bottom, double top)
        {
            var pieces = new List<(double, double, double)>();
            foreach ((double start, double end, double? limit) in GeometryHelpers.SampleLinePlacements(openings, origin, direction, length, Math.Max(bottom + 3.280839895013123, top - 4.921259842519685), top + 1.6404199475065615))
            {
                double pieceTop = Math.Min(top, limit.GetValueOrDefault(top));
                if (pieces.Count > 0)
                {
                    (double, double, double) last = pieces[pieces.Count - 1];
                    if (end - start < 0.06561679790026247 || last.Item2 - last.Item1 < 0.06561679790026247)
                    {
                        pieces[pieces.Count - 1] = (last.Item1, end, Math.Min(last.Item3, pieceTop));
                        continue;
                    }
                }
                pieces.Add((start, end, pieceTop));
            }
            return pieces;
        }

        /// <summary>
        /// Plan distance from a point to a segment: the projection parameter is clamped to 0..1,
        /// and a segment of near-zero length falls back to the distance to a.
        /// </summary>
        private static double DistanceToSegment2D(XYZ point, XYZ a, XYZ b)
        {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double lengthSquared = dx * dx + dy * dy;
            if (lengthSquared < 1e-09)
            {
                return Math.Sqrt((point.X - a.X) * (point.X - a.X) + (point.Y - a.Y) * (point.Y - a.Y));
            }
            double t = ((point.X - a.X) * dx + (point.Y - a.Y) * dy) / lengthSquared;
            t = Math.Max(0.0, Math.Min(1.0, t));
            double px = a.X + t * dx;
            double py = a.Y + t * dy;
            return Math.Sqrt((point.X - px) * (point.X - px) + (point.Y - py) * (point.Y - py));
        }

        private static bool IsFinishWallType(WallType type)
        {
            return GeometryHelpers.IsSimpleWallType(type);
        }

        /// <summary>
        /// Treats every collected wall, column or beam, host or linked, as selected when it lies
        /// within 0.98 ft (0.3 m) of any picked element that has a bounding box. Linked elements
        /// can therefore be chosen through nearby host picks.
        /// </summary>
        private static (List<BoxElement> Walls, List<BoxElement> Columns, List<BoxElement> Beams) FindSelectedHosts(Document doc, IList<Element> selection)
        {
            List<BoxElement> chosen = selection.Select(el => new BoxElement(el, null)).Where(box => box.Caja != null).ToList();
            bool IsChosen(BoxElement candidate) => chosen.Any(picked => picked.IsNear(candidate, 0.9842519685039369));
            List<BoxElement> selectedWalls = GeometryHelpers.CollectWithLinkedElements(doc, collector => collector.OfClass(typeof(Wall)).Cast<Wall>().Where(wl => !IsFinishWallType(wl.WallType)), false).Where(IsChosen).ToList();
            List<BoxElement> selectedColumns = GeometryHelpers.CollectWithLinkedElements(doc, collector => collector.WherePasses(new ElementMulticategoryFilter(new[] { BuiltInCategory.OST_Columns, BuiltInCategory.OST_StructuralColumns })).WhereElementIsNotElementType(), false).Where(IsChosen).ToList();
            List<BoxElement> selectedBeams = GeometryHelpers.CollectWithLinkedElements(doc, collector => collector.OfCategory(BuiltInCategory.OST_StructuralFraming).WhereElementIsNotElementType(), false).Where(IsChosen).ToList();
            return (selectedWalls, selectedColumns, selectedBeams);
        }

        /// <summary>
        /// Converts the link level's elevation into host coordinates and picks the highest host
        /// level at or below it plus 1 cm, or the lowest host level. The offset is zero when the
        /// two are within 1 cm; otherwise it is the difference. A link level landing at 3.20 above
        /// a host level at 3.00 gives an offset of 0.20.
        /// </summary>
        private static (Level?, double) ResolveLinkedLevel(List<Level> levels, BoxElement host, ElementId levelId)
        {
            Level? linkedLevel = host.Element.Document.GetElement(levelId) as Level;
            if (linkedLevel == null)
            {
                return (null, 0.0);
            }
            double z = host.TransformPoint(new XYZ(0.0, 0.0, linkedLevel.ProjectElevation)).Z;
            Level? level = levels.LastOrDefault(lv => lv.ProjectElevation <= z + 0.03280839895013123) ?? levels.FirstOrDefault();
            if (level != null)
            {
                return (level, Math.Abs(z - level.ProjectElevation) < 0.03280839895013123 ? 0.0 : z - level.ProjectElevation);
            }
            return (null, 0.0);
        }

        /// <summary>
        /// Probes 5 cm out along the normal and reports true when a wall whose axis is within the
        /// MaxSesgo limit has its straight axis chord closer to the probe than half its width plus
        /// 3 cm. Arc walls are measured by the chord between their ends.
        /// </summary>
        private static bool FacesNearbyWall(XYZ point, XYZ normal, List<BoxElement> walls)
        {
            XYZ probe = point + normal.Multiply(0.16404199475065617);
            foreach (BoxElement candidate in walls)
            {
                Wall wall = (Wall)candidate.Element;
                if (!(wall.Location is LocationCurve location))
                {
                    continue;
                }
                Curve axis = candidate.TransformCurve(location.Curve);
                XYZ start = axis.GetEndPoint(0);
                XYZ end = axis.GetEndPoint(1);
                XYZ along = end - start;
                if (along.GetLength() < 1e-09)
                {
                    continue;
                }
                XYZ dir = along.Normalize();
                // A wall running roughly parallel to the normal is skipped, since it does not
                // stand across the face.
                if (Math.Abs(dir.X * normal.X + dir.Y * normal.Y) > MaxSesgo)
                {
                    continue;
                }
                double distance = DistanceToSegment2D(probe, start, end);
                double width;
                try
                {
                    width = wall.WallType.Width;
                }
                catch
                {
                    width = 0.0;
                }
                if (distance < width / 2.0 + 0.09842519685039369)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Samples Fracs × Saltos points outward from the segment at height z, in every room phase.
        /// It reports true as soon as a room with positive area is found for which IsOpenToSky
        /// returns true. A failed room lookup counts as no room, but a failure while testing the
        /// room counts as a hit.
        /// </summary>
        private static bool HitsRoom(Document doc, List<Phase> phases, Dictionary<long, bool> covered, XYZ start, XYZ end, double z, XYZ normal)
        {
            foreach (double frac in Fracs)
            {
                double x = start.X + (end.X - start.X) * frac;
                double y = start.Y + (end.Y - start.Y) * frac;
                foreach (double step in Saltos)
                {
                    XYZ probe = new XYZ(x + normal.X * step / 0.3048, y + normal.Y * step / 0.3048, z);
                    // With no room phases, one null entry makes the loop run once using the
                    // phase-less GetRoomAtPoint.
                    IEnumerable<Phase?> phaseList = phases.Count <= 0 ? new Phase?[1] : phases.Cast<Phase?>();
                    foreach (Phase? phase in phaseList)
                    {
                        Room? room;
                        try
                        {
                            room = phase != null ? doc.GetRoomAtPoint(probe, phase) : doc.GetRoomAtPoint(probe);
                        }
                        catch
                        {
                            room = null;
                        }
                        if (room == null)
                        {
                            continue;
                        }
                        try
                        {
                            if (room.Area > 0.0 && GeometryHelpers.IsOpenToSky(doc, room, covered))
                            {
                                return true;
                            }
                        }
                        catch
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Checks the nearby-wall test at the segment midpoint before the room probes, so the room
        /// test runs only when no facing wall is found.
        /// </summary>
        private static bool HitsRoomOrWall(Document doc, List<Phase> phases, Dictionary<long, bool> covered, XYZ start, XYZ end, double z, XYZ normal, List<BoxElement> walls)
        {
            return FacesNearbyWall(new XYZ((start.X + end.X) / 2.0, (start.Y + end.Y) / 2.0, z), normal, walls) || HitsRoom(doc, phases, covered, start, end, z, normal);
        }

        /// <summary>
        /// Moves a point along its horizontal radius from center by sign × distance; Z is kept.
        /// </summary>
        private static XYZ OffsetRadially(XYZ point, XYZ center, double sign, double distance)
        {
            return point + new XYZ(point.X - center.X, point.Y - center.Y, 0.0).Normalize().Multiply(sign * distance);
        }

        /// <summary>
        /// distance / length is clamped to 0..1 before normalized evaluation, so out-of-range
        /// distances stay on the curve.
        /// </summary>
        private static XYZ PointAtDistance(Curve curve, double length, double distance)
        {
            return curve.Evaluate(Math.Max(0.0, Math.Min(1.0, distance / length)), true);
        }

        /// <summary>
        /// A face strip before offsetting. Nivel plus Desde gives the bottom, and Height is
        /// measured from there. NormalFija is set for column, beam and end-cap faces; Exterior is
        /// set for wall faces. CorteA and CorteB mark ends cut short by obstacles, ArcMidpoint
        /// marks arc pieces, and Pegar is the top attachment.
        /// </summary>
        private sealed record FinishSegment(BoxElement Host, XYZ Start, XYZ End, double Height, XYZ? NormalFija, Level Nivel, double Desde, XYZ? Exterior = null, bool CorteA = false, bool CorteB = false, XYZ? ArcMidpoint = null, ElementId? Pegar = null);

        /// <summary>
        /// A finished panel band: Base is above Nivel, Alto is its height, Arco is set for curved
        /// bands, and Pegar is passed on only when the band reaches the segment top.
        /// </summary>
        private readonly record struct FinishPanel(XYZ Start, XYZ End, double Alto, double Base, string Host, Level Nivel, Arc? Arco = null, ElementId? Pegar = null, BoxElement? Dueno = null);

        /// <summary>
        /// Capas and Panos are indexed by layer, with 0 for plaster and 1 for paint. Validos holds
        /// the segments all panels came from.
        /// </summary>
        private sealed record FinishResult((WallType, double)[] Capas, List<FinishPanel>[] Panos, List<FinishSegment> Validos, int AcabadosOmitidos, int SinRevestir = 0);

        /// <summary>
        /// Holds the inputs for a preview run. Every field must be set before BuildPreview or
        /// IsOwnElement is called.
        /// </summary>
        /// <summary>Key of an element's finish layer: its UniqueId and the layer label.</summary>
        private static class FinishKey
        {
            public static string Compose(string uniqueId, string capa) => uniqueId + "|" + capa;
        }

        private sealed class FinishContext
        {
            public Document doc = null!;
            public Dictionary<string, List<Wall>> propiosAntes = null!;
            public List<Wall> muros = null!;
            public List<Element> pilares = null!;
            public List<Element> vigas = null!;
            public List<BoxElement> murosVinc = null!;
            public List<BoxElement> pilaresVinc = null!;
            public List<BoxElement> vigasVinc = null!;
            public XYZ origen = null!;

            internal bool IsOwnElement(Element element)
            {
                // An element counts as its own when propiosAntes holds a key for its UniqueId
                // under either layer label.
                return propiosAntes.ContainsKey(FinishKey.Compose(element.UniqueId, LayerLabel(0))) || propiosAntes.ContainsKey(FinishKey.Compose(element.UniqueId, LayerLabel(1)));
            }

            /// <summary>
            /// Runs ComputeFinishes with this context's inputs and returns the scene and a summary.
            /// When the types are missing, it returns an empty scene with the error text.
            /// </summary>
            internal (Visor3DEscena Escena, string Detalle) BuildPreview(Formulario form)
            {
                var warnings = new List<string>();
                FinishResult? result = ComputeFinishes(form, doc, muros, pilares, vigas, murosVinc, pilaresVinc, vigasVinc, warnings, out string error);
                if (result == null)
                {
                    return (new Visor3DEscena(), error);
                }
                var builder = new PrismSceneBuilder(origen);
                for (int layer = 0; layer < 2; layer++)
                {
                    foreach (FinishPanel panel in result.Panos[layer])
                    {
                        // Each panel becomes a prism from its absolute bottom to its top, as thick
                        // as its layer type, styled as plaster or paint.
                        builder.AddWallSegment(panel.Start, panel.End, panel.Nivel.ProjectElevation + panel.Base, panel.Nivel.ProjectElevation + panel.Base + panel.Alto, result.Capas[layer].Item1.Width, layer == 0 ? PrismSceneBuilder.Tarrajeo : PrismSceneBuilder.Pintura, layer == 0 ? Visor3DCapa.Tarrajeo : Visor3DCapa.Pintura, 1.0);
                    }
                }
                // Only wall-face segments leave NormalFija null, so the cast to Wall holds. They
                // are drawn as context prisms with the host wall's thickness.
                foreach (FinishSegment segment in result.Validos.Where(item => item.NormalFija == null))
                {
                    builder.AddWallSegment(segment.Start, segment.End, segment.Nivel.ProjectElevation + segment.Desde, segment.Nivel.ProjectElevation + segment.Desde + segment.Height, ((Wall)segment.Host.Element).WallType.Width, PrismSceneBuilder.Contexto, Visor3DCapa.Concreto, MaxSesgo);
                }
                // The summary gives the plaster, paint and segment counts and, when there are
                // warnings, only the first one.
                string detail = string.Format(Resources.Messages.PreviewSummaryFormat(), result.Panos[0].Count, result.Panos[1].Count, result.Validos.Count) + (warnings.Count > 0 ? Resources.Messages.WarningSeparator() + warnings[0] : Resources.Messages.EmptyText());
                return (builder.BuildScene(), detail);
            }
        }
    }
}
