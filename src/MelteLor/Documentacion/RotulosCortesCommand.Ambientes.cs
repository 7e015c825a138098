/*
 * Builds the annotations for a building cross-section view: room labels (name plus floor level),
 * bands of finish codes, and one elevation mark on the highest surface. BuildRoomLabel and
 * BuildBandLabels create their notes or tags at a first-guess point. Each returns LabelPlacement
 * objects carrying an estimated extent, candidate-position callbacks and an on-place callback, so
 * a separate placer can move them. ClampLabelX and ComputeLeaderAnchor pick x positions against a
 * cut box's sides. FindTopPlateau finds the highest surface points, and PlaceTopLevelMark then
 * tries a native spot elevation before falling back to drawn lines and text. Session flags
 * (SinEtiquetaHabitacion, CotaProbada, CotaAvisada) make failing operations run or report only
 * once per session, and every created element is stamped and added to view.Creados.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using MelteLor.Comun;

namespace MelteLor.Documentacion
{
    public partial class RotulosCortesCommand : ComandoSeguro
    {
        /// <summary>
        /// Returns null when no name element can be created; otherwise the name sits just above the
        /// box's vertical midpoint and the level text just below it, both centred on
        /// box.MidCoordinate. For example, FloorZ 0 and CeilingZ 9 put the name bottom at 4.5 +
        /// half a margin and the level top at 4.5 − half a margin.
        /// </summary>
        private static LabelPlacement BuildRoomLabel(CutSession session, ViewContext view, CutBox box,
                                                   LabelRect region)
        {
            RoomLabelState state = new RoomLabelState();
            state.reg = region;
            state.Session = session;
            state.Margin = view.MmScale;
            double halfGap = 0.5 * state.Margin;
            state.CenterX = box.MidCoordinate;
            // Despite its name, WidthMargin holds the vertical midpoint between floor and ceiling,
            // and it serves as the label's anchor height.
            state.WidthMargin = (box.FloorZ + box.CeilingZ) / 2.0;
            // The floor height is taken relative to session.Cero and converted from feet (Revit
            // internal units) to meters, so an offset of 9.8425 ft prints as 3.
            string levelText = Resources.Messages.blv() + FormatCoordinate(
                    (box.FloorZ - state.Session.Cero) / MetersToFeet);
            LabelPlacement placement = new LabelPlacement
            {
                Offset = state.CenterX,
                Span = state.WidthMargin,
                Region = state.reg,
                Text = box.Face.Nombre + Resources.Messages.bOS()
            };
            Element nameElement = null;
            string nameText = box.Face.Nombre.Trim().ToUpper(SpanishCulture);

            if (state.Session.Options.EtiquetaHabitacion)
            {
                // The tag is anchored 2.5 margins above the midpoint, higher than the fallback
                // note, which sits only half a margin above it.
                nameElement = CreateRoomTag(state.Session, view, box, state.CenterX, state.WidthMargin + 2.5 * state.Margin);
            }
            // Records whether a real room tag was used; this decides Apilar below.
            state.etiqueta = nameElement != null;

            if (nameElement == null)
            {
                // Estimates about 2.1 margins per character. With 20 characters and a margin of
                // 0.1, the text needs 4.2, so it is split into two lines only when the region is
                // narrower than about 4.42.
                if (nameText.Length * 2.1 * state.Margin > state.reg.Ancho * 0.95)
                {
                    nameText = WrapTextInTwoLines(nameText);
                }
                nameElement = CreateNote(view,
                    state.CenterX, state.WidthMargin + halfGap, nameText, state.Session.TNegrita,
                    HorizontalTextAlignment.Center,
                    VerticalTextAlignment.Bottom);
            }
            if (nameElement == null)
            {
                return null;
            }
            // The name element is always the first part, so any level note is Partes[1].
            placement.Partes.Add(nameElement);

            TextNote levelNote = CreateNote(view,
                state.CenterX, state.WidthMargin - halfGap, levelText, state.Session.TNormal,
                HorizontalTextAlignment.Center,
                VerticalTextAlignment.Top);
            if (levelNote != null)
            {
                placement.Partes.Add(levelNote);
            }
            // Stacking applies only when a room tag and the level note were both created.
            placement.Apilar = state.etiqueta && placement.Partes.Count == 2;
            string[] lines = nameText.Split(new char[] { '\n' });
            // The estimated extent is relative to the anchor. Its width is the wider of the
            // longest name line (2.1 mm per character) and the level text (1.9 mm per character).
            // It reaches 4 mm plus half a gap below and 4 mm per name line (2.5 × 1.6) plus half a
            // gap above, so a two-line name rises 8.5 mm.
            double width = Math.Max(lines.Max(line => line.Length) * 2.1,
                                        levelText.Length * 1.9) * state.Margin;
            placement.Estimada = new LabelRect(-width / 2, -4 * state.Margin - halfGap,
                                                          width / 2, lines.Length * 2.5 * 1.6 * state.Margin + halfGap);
            // Both callbacks are bound to this label's own state object, so each label keeps its
            // own region and centre.
            placement.Candidatos = state.GetPositions;
            placement.AlColocar = state.RecordRoom;
            return placement;
        }

        /// <summary>
        /// Creates a room tag for box.Face.Room, then moves it within the view plane so its head lands
        /// at (u, w). On any failure it returns null after deleting any partial tag.
        /// </summary>
        private static RoomTag CreateRoomTag(CutSession session, ViewContext view,
                                                        CutBox box,
                                                        double u, double w)
        {
            // Once one tag has failed, every later call in the same session returns null at once
            // and callers fall back to text notes.
            if (session.SinEtiquetaHabitacion) return null;
            RoomTag tag = null;
            try
            {
                XYZ point = view.PointAtCutDepth(u, w);
                tag = view.Doc.Create.NewRoomTag(
                    new LinkElementId(box.Face.Room.Id),
                    new UV(point.X, point.Y),
                    view.View.Id);
                // A null result is turned into an exception so it goes through the same cleanup
                // and reporting path as an API failure.
                if (tag == null) throw new InvalidOperationException(Resources.Messages.bOs());
                XYZ head = tag.TagHeadPosition, shift = view.PointAt(u, w) - head;
                // Removes the component along the view normal. The tag was created at cut depth,
                // and the move must stay in the view plane.
                shift -= view.ViewNormal * shift.DotProduct(view.ViewNormal);
                if (shift.GetLength() > 1e-6)
                {
                    ElementTransformUtils.MoveElement(view.Doc, tag.Id, shift);
                }
                StoreSchemaEntity(tag);
                view.Creados.Add(tag.Id);
                return tag;
            }
            catch (Exception ex)
            {
                if (tag != null)
                {
                    try { view.Doc.Delete(tag.Id); } catch (Exception) { }
                }
                // Setting this flag stops any further tag attempts in the session, so the info
                // message below is added only once.
                session.SinEtiquetaHabitacion = true;
                session.Res.Info.Add(Resources.Messages.bOT() +
                    view.View.Name + Resources.Messages.aKJ() + ex.Message +
                    Resources.Messages.bOt());
                return null;
            }
        }

        /// <summary>
        /// Produces at most one label for each of the five code groups of the face; groups with no
        /// modelled codes yield nothing. Each case picks a horizontal band inside region where the
        /// label may move, a preferred-position function and a slot function.
        /// </summary>
        private static List<LabelPlacement> BuildBandLabels(CutSession session, ViewContext view, CutBox box, LabelRect region)
        {
            LabelAnchors anchors = new LabelAnchors();
            anchors.Room = box;
            anchors.Session = session;
            List<LabelPlacement> labels = new List<LabelPlacement>();
            anchors.Margin = view.MmScale;
            anchors.LineHeight = anchors.Room.Alto;
            anchors.CenterX = anchors.Room.MidCoordinate;
            anchors.largo = anchors.Room.Largo;
            double textHeight = 4 * anchors.Margin;            // alto de UN texto (4 mm)

            for (int index = 0; index < 5; index++)
            {
                BandState band = new BandState();
                band.Anchors = anchors;
                band.CodeIndex = index;
                // Codes are filtered to modelled ones, normalized and de-duplicated before
                // joining, so repeated codes print once.
                List<string> codes = band.Anchors.Room.Face.Codigos[band.CodeIndex]
                    .Where(DelegateCache.Instance.IsModeledWithCodeItem)
                    .Select(DelegateCache.Instance.GetNormalizedCode)
                    .Distinct().ToList();
                if (codes.Count == 0) continue;

                string text = string.Join(Resources.Messages.Ur(), codes);
                // The width estimate is 1.9 margins per character plus 1.5 margins of padding; 10
                // characters at a margin of 0.1 give 2.05.
                double textWidth = text.Length * 1.9 * band.Anchors.Margin + 1.5 * band.Anchors.Margin;

                BandPlacement subheading = new BandPlacement();
                subheading.Placement = band;
                Func<LabelRect, (double, double)?> slots;
                switch (subheading.Placement.CodeIndex)
                {
                    case 0:
                        // Group 0 sits in a band from 1.5 mm above the floor up to the larger of
                        // 45% of the room height or 14 mm, clipped to the region top, and prefers
                        // the left side.
                        band.banda = new LabelRect(region.X0, anchors.Room.FloorZ + 1.5 * anchors.Margin,
                                                      region.X1, Math.Min(region.Y1,
                                                      anchors.Room.FloorZ + Math.Max(0.45 * anchors.LineHeight, 14 * anchors.Margin)));
                        band.preferido = anchors.GetLeftPosition;
                        slots = anchors.GetLeftSlot;
                        break;
                    case 4:
                        // Group 4 mirrors group 0 under the ceiling, clipped to the region bottom,
                        // and prefers the right side.
                        band.banda = new LabelRect(region.X0, Math.Max(region.Y0, anchors.Room.CeilingZ - Math.Max(0.45 * anchors.LineHeight, 14 * anchors.Margin)),
                                                      region.X1, anchors.Room.CeilingZ - 1.5 * anchors.Margin);
                        band.preferido = anchors.GetRightPosition;
                        slots = anchors.GetRightSlot;
                        break;
                    case 3:
                        // A middle-band label needs a left side, a right side or Fondo to anchor
                        // to; otherwise it is reported as skipped and no note is created.
                        if (!anchors.Room.LeftSide && !anchors.Room.RightSide && !anchors.Room.Fondo)
                        {
                            anchors.Session.Res.Saltados.Add(view.View.Name
                                + Resources.Messages.gH() +
                                text + Resources.Messages.anF() + anchors.Room.Face.Nombre
                                + Resources.Messages.bOU());
                            continue;
                        }
                        // Group 3 uses the band from 30% to 85% of the room height and prefers the
                        // centre.
                        band.banda = new LabelRect(region.X0, anchors.Room.FloorZ + 0.30 * anchors.LineHeight,
                                                      region.X1, anchors.Room.FloorZ + 0.85 * anchors.LineHeight);
                        band.preferido = anchors.GetCenterPosition;
                        slots = anchors.GetCenterSlot;
                        break;
                    default:
                        // Groups 1 and 2 set a height capped by the room height. With a 10 ft
                        // room, group 1 gets min(0.164, 2) = 0.164 ft and group 2 gets min(0.984,
                        // 3) = 0.984 ft. This is set even when the check below then skips the
                        // label.
                        subheading.altura = band.CodeIndex == 1 ? Math.Min(0.05 / 0.3048, 0.20 * anchors.LineHeight) : Math.Min(0.30 / 0.3048, 0.30 * anchors.LineHeight);
                        if (!anchors.Room.LeftSide && !anchors.Room.RightSide && !anchors.Room.Fondo)
                        {
                            anchors.Session.Res.Saltados.Add(view.View.Name
                                + Resources.Messages.gH() +
                                text + Resources.Messages.anF() + anchors.Room.Face.Nombre
                                + Resources.Messages.bOU());
                            continue;
                        }
                        band.banda = new LabelRect(region.X0, anchors.Room.FloorZ + 1.5 * anchors.Margin,
                                                      region.X1, Math.Min(region.Y1,
                                                      anchors.Room.FloorZ + Math.Max(0.40 * anchors.LineHeight, 14 * anchors.Margin)));
                        // Only group 2 is raised by a further 4 mm.
                        subheading.sube = band.CodeIndex == 2 ? 4 * anchors.Margin : 0;
                        band.preferido = subheading.GetSubheadingPosition;
                        slots = subheading.GetSubheadingSlot;
                        break;
                }

                (double, double) anchor = band.preferido(new LabelRect(
                    -textWidth / 2, -textHeight / 2, textWidth / 2, textHeight / 2));
                // The preferred function receives the label's extent centred on the origin and
                // returns the point where the note is first created.
                double x = anchor.Item1, y = anchor.Item2;
                TextNote note = CreateNote(view, x, y, text, anchors.Session.TNormal,
                    HorizontalTextAlignment.Center,
                    VerticalTextAlignment.Middle);
                // If the note cannot be created, no placement is returned for this group.
                if (note == null) continue;
                LabelPlacement label = new LabelPlacement
                {
                    Offset = x, Span = y,
                    Region = band.banda,
                    Text = text + Resources.Messages.anF() + anchors.Room.Face.Nombre
                };
                label.Partes.Add(note);
                label.Estimada = new LabelRect(-textWidth / 2, -textHeight / 2, textWidth / 2, textHeight / 2);
                label.Candidatos = band.GetBandPositions;
                // Band labels also carry a slot function as Objetivo, which room labels do not
                // set.
                label.Objetivo = slots;
                label.AlColocar = band.RecordCode;
                labels.Add(label);
            }
            return labels;
        }

        /// <summary>
        /// Returns an x coordinate 3 mm outside the rect. The left edge is used when preferred and
        /// it stays at least 1 mm inside box.SideStart, or when the right edge does not fit but the
        /// left does. Otherwise the right edge is used if it stays 1 mm inside SideEnd. Example: X0
        /// = 5, mm = 0.1, SideStart = 4.5 gives a left edge of 4.7 ≥ 4.6, so it fits.
        /// </summary>
        private static double ClampLabelX(LabelRect rect, CutBox box,
                                          double mm, bool preferLeft)
        {
            double leftEdge = rect.X0 - 3 * mm;        // borde si el texto va a la izquierda
            double rightEdge = rect.X1 + 3 * mm;       // borde si va a la derecha
            bool leftFits = leftEdge >= box.SideStart + 1 * mm;
            bool rightFits = rightEdge <= box.SideEnd - 1 * mm;

            if (preferLeft ? leftFits : (!rightFits && leftFits))
            {
                return leftEdge;
            }
            if (rightFits)
            {
                return rightEdge;
            }
            // When neither edge fits, the rect centre is clamped to within half a millimetre of
            // the box sides.
            return Math.Min(Math.Max(rect.CenterX, box.SideStart + 0.5 * mm), box.SideEnd - 0.5 * mm);
        }

        /// <summary>
        /// Returns the (x, y) where a leader meets the box, or null when the box has no left side,
        /// right side or Fondo. The left side wins when the rect is left of (or at) the box middle,
        /// or when there is no right side.
        /// </summary>
        private static (double, double)? ComputeLeaderAnchor(LabelRect rect, CutBox box,
                                                              double mm, double y, bool strict = false)
        {
            bool toLeft = rect.CenterX <= box.MidCoordinate;
            if (strict)
            {
                // In strict mode a rect exactly at the middle goes right, and the left side is
                // chosen only when it exists.
                toLeft = !(rect.CenterX >= box.MidCoordinate) && box.LeftSide;
            }
            if (box.LeftSide && (toLeft || !box.RightSide))
            {
                return (box.SideStart, y);
            }
            if (box.RightSide)
            {
                return (box.SideEnd, y);
            }
            if (box.Fondo)
            {
                // With only Fondo, the anchor goes 5 mm left of the rect if that stays 2 mm inside
                // SideStart; otherwise it goes 5 mm right of the rect, capped 2 mm inside SideEnd.
                return (rect.X0 - 5 * mm >= box.SideStart + 2 * mm
                    ? rect.X0 - 5 * mm
                    : Math.Min(rect.X1 + 5 * mm, box.SideEnd - 2 * mm), y);
            }
            return null;
        }

        /// <summary>
        /// Samples x positions across the crop and casts downward rays at cut depth into
        /// session.RoomState.Tope to find the highest surface. Returns false (top = MinValue, empty
        /// meseta) when there is no room state, no usable span, no hit, or the top is too low.
        /// </summary>
        private static bool FindTopPlateau(CutSession session, ViewContext view, out double top,
                                           out List<(double, Reference, XYZ)> meseta)
        {
            TopLimitFilter filter = new TopLimitFilter();
            top = double.MinValue;
            meseta = new List<(double, Reference, XYZ)>();
            if (session.RoomState == null) return false;
            // The crop is inset by a fixed 0.984 ft on each side; building bounds, when present,
            // narrow the span further with a 0.328 ft allowance.
            double start = view.Recorte.X0 + 0.9842519685039368;
            double end = view.Recorte.X1 - 0.9842519685039368;
            if (session.Edificio.Count > 0)
            {
                LabelRect building = view.BoundingRect(session.Edificio.SelectMany(GetBoxCorners));
                start = Math.Max(start, building.X0 - 0.32808398950131235);
                end = Math.Min(end, building.X1 + 0.32808398950131235);
            }
            if (end <= start) return false;

            // One sample per 0.492 ft, clamped to 2–400 intervals. A span of 49.2 ft gives 100
            // intervals, which is 101 probes.
            int steps = Math.Max(2, Math.Min(400,
                (int)Math.Ceiling((end - start) / 0.4921259842519684)));
            // The rays start 1 m above the crop top, so surfaces just under the crop edge are
            // still hit from above.
            double probeZ = view.Recorte.Y1 + MetersToFeet;
            var hits = new List<(double, double, Reference, XYZ)>();
            for (int i = 0; i <= steps; i++)
            {
                double x = start + (end - start) * i / steps;
                ReferenceWithContext found = DimensionState.FindNearestOrNull(
                    session.RoomState.Tope, view.PointAtCutDepth(x, probeZ), -XYZ.BasisZ);
                if (found == null) continue;
                Reference reference = found.GetReference();
                XYZ point = reference.GlobalPoint;
                // Hits on or outside the crop's vertical range are ignored.
                if (point.Z <= view.Recorte.Y0 ||
                    point.Z >= view.Recorte.Y1) continue;
                hits.Add((x, point.Z, reference, point));
            }
            if (hits.Count == 0) return false;
            top = hits.Max(item => item.Item2);
            // A top less than 1 m above BaseElevation is not marked.
            if (top < session.BaseElevation + MetersToFeet) return false;
            filter.tope = top;
            // meseta keeps only the hits that filter.IsWithinTop accepts relative to the maximum,
            // storing x, reference and point.
            meseta = hits.Where(filter.IsWithinTop)
                             .Select(item => (item.Item1, item.Item3, item.Item4))
                             .ToList();
            return true;
        }

        /// <summary>
        /// Tries the plateau points nearest the median x first, each to the right (side 1) and then
        /// to the left. It uses the first rect above the top that stays 2 mm inside the crop and
        /// does not collide. Each mark counts toward NttRevit or NttTexto; when nothing fits, the
        /// mark is listed as skipped.
        /// </summary>
        private static void PlaceTopLevelMark(CutSession session, ViewContext view, double top,
                                              List<(double, Reference, XYZ)> meseta)
        {
            MedianDistance median = new MedianDistance();
            double mm = view.MmScale;
            double meters = (top - session.Cero) / MetersToFeet;
            string text = Resources.Messages.bOu() + FormatCoordinate(meters);
            // With 10 characters at mm = 0.1, the text width is 2.1 and the length is max(2.7,
            // 2.0) = 2.7.
            double textWidth = text.Length * 1.9 * mm + 2 * mm;
            double textHeight = 4 * mm;
            double length = Math.Max(textWidth + 6 * mm, 20 * mm);
            List<(double, Reference, XYZ)> ordered = meseta.OrderBy(item => item.Item1).ToList();
            // ordered must not be empty, because indexing its middle entry would throw.
            median.medio = ordered[ordered.Count / 2].Item1;
            LabelRect frame = view.Recorte.Inflate(-2 * mm);
            foreach ((double, Reference, XYZ) entry in ordered.OrderBy(median.GetMedianDistance))
            {
                foreach (int side in new int[] { 1, -1 })
                {
                    double end = entry.Item1 + side * length;
                    LabelRect rect = new LabelRect(Math.Min(entry.Item1, end), top + 0.8 * mm,
                                                   Math.Max(entry.Item1, end), top + textHeight + 1.5 * mm);
                    // The collision test uses the rect inflated by 0.3 mm so the mark does not
                    // touch existing labels.
                    if (frame.Contains(rect) && !view.Collides(rect.Inflate(0.3 * mm), -1L, true))
                    {
                        if (session.Options.CotaRevit)
                        {
                            LabelRect? spot = CreateSpotElevation(session, view, entry.Item2, entry.Item3, side, meters);
                            if (spot.HasValue)
                            {
                                // The union of the spot's extent and the planned rect is recorded
                                // so later labels avoid both.
                                view.Puestos.Add(LabelRect.Union(spot.Value, rect));
                                session.Res.NttRevit++;
                                return;
                            }
                        }
                        DrawHeightMarker(session, view, entry.Item1, top, side, length, text);
                        view.Puestos.Add(rect);
                        session.Res.NttTexto++;
                        return;
                    }
                }
            }
            session.Res.Saltados.Add(view.View.Name + Resources.Messages.bOV() +
                FormatCoordinate(meters) + Resources.Messages.bOv());
        }

        private static void DrawHeightMarker(CutSession session, ViewContext view, double x, double z,
                                             int side, double length, string text)
        {
            double mm = view.MmScale;
            DrawDetailLine(view, x, z, x + side * length, z);
            double tip = x + side * 3 * mm;
            DrawDetailLine(view, tip, z, tip - 1.2 * mm, z + 2 * mm);
            DrawDetailLine(view, tip, z, tip + 1.2 * mm, z + 2 * mm);
            DrawDetailLine(view, tip - 1.2 * mm, z + 2 * mm, tip + 1.2 * mm, z + 2 * mm);
            CreateNote(view, x + side * 6 * mm, z + 0.8 * mm, text, session.TNormal,
                side > 0 ? HorizontalTextAlignment.Left : HorizontalTextAlignment.Right,
                VerticalTextAlignment.Bottom);
        }

        /// <summary>
        /// Failures are swallowed, so a marker can end up partly drawn while the text is still
        /// created.
        /// </summary>
        private static void DrawDetailLine(ViewContext view, double x0, double y0, double x1, double y1)
        {
            try
            {
                DetailCurve line = view.Doc.Create.NewDetailCurve(view.View,
                    Line.CreateBound(view.PointAt(x0, y0), view.PointAt(x1, y1)));
                StoreSchemaEntity(line);
                view.Creados.Add(line.Id);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns the spot elevation's extent, or null after reporting once. The type lookup runs
        /// only on the first call per session. The spot is kept only if its prefix could be set and
        /// the value it reads matches the expected height in meters.
        /// </summary>
        private static LabelRect? CreateSpotElevation(CutSession session, ViewContext view,
                                                Reference reference, XYZ point,
                                                int side, double expected)
        {
            Document doc = session.Doc;
            if (!session.CotaProbada)
            {
                session.CotaProbada = true;
                (SpotDimensionType spotType, bool formatted) = EnsureSpotDimensionType(doc, session.BaseLevel);
                session.TipoCota = spotType;
                session.CotaFormato = formatted;
            }
            if (session.TipoCota == null || !session.CotaFormato)
            {
                ReportOnce(session, Resources.Messages.bOW());
                return null;
            }
            SpotDimension spot = null;
            try
            {
                double mm = view.MmScale;
                double x = view.ProjectToRight(point);
                // The leader bends 3 mm out and ends 12 mm out, both 5 mm above the point, on the
                // chosen side.
                XYZ bend = view.PointAt(x + side * 3 * mm,
                    point.Z + 5 * mm);
                XYZ end = view.PointAt(x + side * 12 * mm,
                    point.Z + 5 * mm);
                spot = doc.Create.NewSpotElevation(view.View, reference, point,
                    bend, end, point, true);
                if (spot == null)
                {
                    ReportOnce(session, Resources.Messages.bOw());
                    return null;
                }
                if (spot.GetTypeId() != session.TipoCota.Id)
                {
                    spot.ChangeTypeId(session.TipoCota.Id);
                }
                bool prefixed = false;
                try
                {
                    // The Prefix property is tried first; if it throws, the built-in prefix
                    // parameter is written instead.
                    spot.Prefix = Resources.Messages.bOu();
                    prefixed = true;
                }
                catch (Exception) { }
                if (!prefixed)
                {
                    try
                    {
                        Parameter prefix =
                            spot.get_Parameter(
                                BuiltInParameter.SPOT_ELEV_SINGLE_OR_UPPER_PREFIX);
                        prefixed = prefix != null && !prefix.IsReadOnly &&
                            prefix.Set(Resources.Messages.bOu());
                    }
                    catch (Exception) { }
                }
                // Regeneration is needed so the measured value reflects the new type and position
                // before it is read.
                doc.Regenerate();
                double? measured = null;
                try
                {
                    Parameter value =
                        spot.get_Parameter(
                            BuiltInParameter.SPOT_ELEV_SINGLE_OR_UPPER_VALUE);
                    if (value != null && value.StorageType ==
                        StorageType.Double)
                    {
                        measured = value.AsDouble() / MetersToFeet;
                    }
                }
                catch (Exception) { }
                // The tolerance is 0.003 m: expecting 3.000, a reading of 3.002 is kept and 3.004
                // is deleted.
                if (!prefixed || !measured.HasValue || Math.Abs(measured.Value - expected) > 0.003)
                {
                    ReportOnce(session, !prefixed
                        ? Resources.Messages.bOZ()
                        : !measured.HasValue
                            ? Resources.Messages.bOy()
                            : Resources.Messages.bOX() + FormatCoordinate(measured.Value) +
                              Resources.Messages.bOx() + FormatCoordinate(expected) + Resources.Messages.bOY());
                    doc.Delete(spot.Id);
                    return null;
                }
                StoreSchemaEntity(spot);
                view.Creados.Add(spot.Id);
                // If the view cannot give the annotation's extent, a 22 mm × 9 mm box from the
                // point toward side is assumed.
                return view.GetAnnotationRect(spot)
                    ?? new LabelRect(Math.Min(x, x + side * 22 * mm),
                                       point.Z, Math.Max(x, x + side * 22 * mm),
                                       point.Z + 9 * mm);
            }
            catch (Exception ex)
            {
                ReportOnce(session, ex.Message);
                if (spot != null && spot.IsValidObject)
                {
                    try { doc.Delete(spot.Id); } catch (Exception) { }
                }
                return null;
            }
        }

        /// <summary>
        /// All spot-elevation problems share one info line per session; details after the first are
        /// dropped.
        /// </summary>
        private static void ReportOnce(CutSession session, string detail)
        {
            if (session.CotaAvisada) return;
            session.CotaAvisada = true;
            session.Res.Info.Add(Resources.Messages.bOz() + detail + Resources.Messages.ge());
        }
    }
}
