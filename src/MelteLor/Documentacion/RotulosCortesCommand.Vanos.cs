/*
 * Places labels on the door and window openings that a section view cuts, plus finish and note
 * labels, and prepares a spot elevation type in a configured family. PlaceSpanLabels drives the
 * flow: CollectSpanCandidates picks top-level door and window instances that face along the view
 * normal, touch the crop and have a free anchor from FindFreeAnchor. BuildLabelPlacements then
 * turns each one into a pending placement holding a tag or a text note, and ComputeRelativeBoxes
 * and PlaceLabel position the whole list. GetOrCreateTag tries up to five tag types per tag
 * category and caches the winning type, or null, in the session's TipoVano. Later spans in the
 * same session reuse that choice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelteLor.Comun;

namespace MelteLor.Documentacion
{
    /// <summary>
    /// Rotula cortes (vistas de sección):
    ///   - Vanos: puerta/ventana cortada (etiqueta de categoría o rótulo de texto).
    ///   - Acabados y notas.
    /// </summary>
    public partial class RotulosCortesCommand : ComandoSeguro
    {
        /// <summary>
        /// Returns the type and whether the units format was applied. It returns (null, false) when
        /// the family has no spot type or an outer step throws. A type that already has the target
        /// name keeps its text size and font; only a fresh duplicate gets them.
        /// </summary>
        private static (SpotDimensionType tipo, bool forzado) EnsureSpotDimensionType
            (Document d, Level nivel)
        {
            try
            {
                List<SpotDimensionType> spd = new FilteredElementCollector(d)
                    .OfClass(typeof(SpotDimensionType)).Cast<SpotDimensionType>()
                    .Where(z => z.StyleType == DimensionStyleType.SpotElevation).ToList();
                if (spd.Count == 0)
                    return (null, false);
                SpotDimensionType t = spd.FirstOrDefault(z => z.Name == NombreCota);
                if (t == null)
                {
                    // Duplicates the first type the collector yields. Like all edits here, it
                    // needs an open transaction.
                    t = (SpotDimensionType)spd[0].Duplicate(NombreCota);
                    SetParameterValue(t, BuiltInParameter.TEXT_SIZE, 0.008202099737532808);
                    SetParameterValue(t, BuiltInParameter.TEXT_FONT, Resources.Messages.aqp());
                }
                // Unidades +0.00%:
                bool ok = false;
                // An accuracy of 1/100 metre gives two decimals, so 3.456 m shows as +3.46 once
                // the plus prefix is set.
                try
                {
                    // FormatOptions: 2 decimales + prefijo '+'.
                    FormatOptions fo = new FormatOptions(UnitTypeId.Meters)
                                       { Accuracy = 1.0 / 100 };
                    // The plus prefix is set only where the unit allows it. A failure here is
                    // ignored and does not clear ok.
                    try { if (fo.CanUsePlusPrefix()) fo.UsePlusPrefix = true; }
                    catch (System.Exception) { }
                    t.SetUnitsFormatOptions(fo);
                    // ok reports only that the format options were stored; the relative-base copy
                    // below does not affect it.
                    ok = true;
                }
                catch (System.Exception) { }
                // The target parameter is skipped silently when the level type lacks the base
                // parameter, or when it is missing, read-only or not an integer.
                try
                {
                    // Origen de cota: el mismo que la base del tipo de nivel.
                    Parameter baseNivel = d.GetElement(nivel.GetTypeId())
                        ?.get_Parameter(BuiltInParameter.LEVEL_RELATIVE_BASE_TYPE);
                    if (baseNivel != null)
                    {
                        Parameter dest = t.get_Parameter(
                            BuiltInParameter.SPOT_ELEV_RELATIVE_BASE);
                        if (dest != null && !dest.IsReadOnly
                            && dest.StorageType == StorageType.Integer)
                            dest.Set(baseNivel.AsInteger());
                    }
                }
                catch (System.Exception) { }
                return (t, ok);
            }
            catch (System.Exception) { return (null, false); }
        }

        // Rótulos de vanos, acabados y notas de un corte.
        private static void PlaceSpanLabels
            (RotulosCortesCommand.CutSession cx,
                RotulosCortesCommand.ViewContext g)
        {
            // Returns before any span, finish or note label is built, even though FindFreeAnchor
            // has its own branch for a null RoomState.
            if (cx.RoomState == null) return;

            List<RotulosCortesCommand.SpanCandidate> vanos = CollectSpanCandidates(cx, g);
            // Every candidate box is recorded in g.Vanos by element id, even when the Vanos option
            // is off.
            foreach (RotulosCortesCommand.SpanCandidate v in vanos)
                g.Vanos.Add((v.Instance.Id.Value, v.Box));
            // Finish and note labels are framed by the rectangle around all building box corners.
            // With no building boxes, the frame is the crop inflated by minus five MmScale units.
            RotulosCortesCommand.LabelRect cuadroCd = cx.Edificio.Count > 0
                ? g.BoundingRect(cx.Edificio.SelectMany(GetBoxCorners)) // caja del edificio
                : g.Recorte.Inflate(-5d * g.MmScale);
            List<RotulosCortesCommand.LabelPlacement> pend = new List<RotulosCortesCommand.LabelPlacement>();
            if (cx.Options.Vanos) pend.AddRange(RotulosCortesCommand.BuildLabelPlacements(cx, g, vanos));
            if (cx.Options.Acabados && cx.Finishes != null)
                pend.AddRange(RotulosCortesCommand.BuildLabels(cx, g, cuadroCd));
            if (cx.Options.Notas)
                pend.AddRange(RotulosCortesCommand.BuildNoteLabels(cx, g, cuadroCd));
            if (pend.Count == 0) return;
            // Relative boxes are computed once over the whole list before any placement. Placement
            // then runs in list order: spans, then finishes, then notes.
            RotulosCortesCommand.ComputeRelativeBoxes(g, pend);
            foreach (RotulosCortesCommand.LabelPlacement p in pend)
                RotulosCortesCommand.PlaceLabel(cx, g, p);
        }

        // ------------------------------------------------------------ Vanos
        /// Vanos visibles en el corte: componentes de puerta/ventana de la vista
        /// cuya orientación (FacingOrientation) sigue la normal de la vista,
        /// que tocan el recorte y tienen un punto libre para el rótulo.
        private static List<RotulosCortesCommand.SpanCandidate> CollectSpanCandidates
            (RotulosCortesCommand.CutSession cx, RotulosCortesCommand.ViewContext g)
        {
            // EdgeFilterState carries the view context and result list used by the
            // ProjectOntoNormal and HasOverlappingRegion predicates below.
            var _esIgual = new RotulosCortesCommand.EdgeFilterState(); _esIgual.Context = g;
            _esIgual.res = new List<RotulosCortesCommand.SpanCandidate>();
            foreach (BuiltInCategory cat in new[]
                { BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows })
            foreach (FamilyInstance fi in
                     new FilteredElementCollector(cx.Doc, _esIgual.Context.View.Id)
                         .OfCategory(cat).OfClass(typeof(FamilyInstance))
                         .Cast<FamilyInstance>())
            {
                // Nested components are skipped; a hit on one of them counts as the parent's own
                // in FindFreeAnchor.
                if (fi.SuperComponent != null) continue;
                BoundingBoxXYZ bb = fi.get_BoundingBox(null);
                if (bb == null) continue;
                XYZ f = fi.FacingOrientation;
                // This is the horizontal dot product of facing and view normal, with sign ignored.
                // For facing (1,0,0) and normal (0.6,0.8,0) it gives 0.6, which is kept; at 0.4
                // the instance is skipped.
                if (Math.Abs(f.X * _esIgual.Context.ViewNormal.X + f.Y * _esIgual.Context.ViewNormal.Y) < 0.5) continue;
                List<XYZ> pts = GetBoxCorners(bb).ToList();
                RotulosCortesCommand.LabelRect ext = _esIgual.Context.BoundingRect(pts);

                // Si el ancho de catálogo cabe dentro de la caja, la caja se
                // estrecha a ese ancho centrado en el punto de inserción.
                double anchoC = GetInstanceWidth(fi, cat);
                // The box is narrowed only when the width exceeds the threshold and is smaller
                // than the box. The narrowed box must also fit inside the original, within 0.01 on
                // each side; otherwise the full box stays.
                if (anchoC > 0.16404199475065617 && anchoC < ext.Ancho)
                {
                    double cx0 = fi.Location is LocationPoint lp
                        ? _esIgual.Context.ProjectToRight(lp.Point) // cota de vista
                        : ext.CenterX;
                    if (cx0 - anchoC / 2 >= ext.X0 - 0.01
                        && cx0 + anchoC / 2 <= ext.X1 + 0.01)
                        ext = new RotulosCortesCommand.LabelRect
                               (cx0 - anchoC / 2, ext.Y0, cx0 + anchoC / 2, ext.Y1);
                }

                if (!_esIgual.Context.Recorte.Intersects(ext)) continue;
                // frente is the largest projection of the eight corners on the view normal.
                // FindFreeAnchor rejects an instance whose frente lies beyond the search depth.
                double frente = pts.Max(_esIgual.ProjectOntoNormal);
                double holgura = 0.4921259842519684;
                // The tolerance is the larger of the fixed clearance and half the host wall width
                // plus a constant. Non-wall hosts add no half width.
                double penPuerta = (fi.Host is Wall wH
                                     ? wH.Width / 2
                                     : 0) + 0.26246719160104987;
                if (!FindFreeAnchor(cx, _esIgual.Context, fi, ext, frente,
                          Math.Max(holgura, penPuerta)).HasValue) continue;
                // A missing code falls back to a placeholder text, while an empty code survives
                // here. BuildLabelPlacements later counts that empty code in SinCodigo.
                string cod = (fi.Symbol?.get_Parameter(BuiltInParameter.WINDOW_TYPE_ID)
                               ?.AsString() ?? L("tipo", "Type")).Trim();
                _esIgual.res.Add(new RotulosCortesCommand.SpanCandidate
                    { Instance = fi, Category = cat, Codigo = cod, Box = ext, Frente = frente });
            }
            // Se descartan los vanos que se solapan con otro ya recogido.
            foreach (RotulosCortesCommand.SpanCandidate d in _esIgual.res.Where(_esIgual.HasOverlappingRegion).ToList())
                _esIgual.res.Remove(d);
            return _esIgual.res;
        }

        /// <summary>
        /// Returns the intersection area divided by the smaller rectangle's area. For a = 0..2 ×
        /// 0..2 and b = 1..3 × 1..2: iw = 1, ih = 1, the smaller area is 2, so the result is 0.5.
        /// Edge-touching boxes give 0.
        /// </summary>
        private static double OverlapRatio(RotulosCortesCommand.LabelRect a, RotulosCortesCommand.LabelRect b2)
        {
            double iw = Math.Min(a.X1, b2.X1) - Math.Max(a.X0, b2.X0);
            double ih = Math.Min(a.Y1, b2.Y1) - Math.Max(a.Y0, b2.Y0);
            if (iw <= 0 || ih <= 0) return 0;
            double menor = Math.Min(a.Ancho * a.Alto, b2.Ancho * b2.Alto);
            // A near-zero smaller area returns 0 instead of dividing.
            return menor <= 1e-12 ? 0 : iw * ih / menor;
        }

        /// Ancho de la familia colocada, en unidades internas.
        private static double GetInstanceWidth
            (FamilyInstance f, BuiltInCategory cat)
        {
            // Only doors use DOOR_WIDTH here; every other category uses WINDOW_WIDTH.
            BuiltInParameter bip = (long)cat == (long)BuiltInCategory.OST_Doors
                                    ? BuiltInParameter.DOOR_WIDTH
                                    : BuiltInParameter.WINDOW_WIDTH;
            // The instance is checked before its type, and the category parameter before
            // DOOR_WIDTH. The first positive double wins; 0 means none was found, and the caller
            // then skips narrowing.
            foreach (Element el in new Element[] { f, f.Symbol })
            foreach (BuiltInParameter bp in new[] { bip, BuiltInParameter.DOOR_WIDTH })
            {
                Parameter p = el?.get_Parameter(bp);
                if (p != null && p.StorageType == StorageType.Double && p.AsDouble() > 0)
                    return p.AsDouble();
            }
            return 0;
        }

        // Posición elegida o null = no hay punto libre.
        private static (double x, double y)? FindFreeAnchor
            (RotulosCortesCommand.CutSession sesion, RotulosCortesCommand.ViewContext contexto, Element cortada,
                RotulosCortesCommand.LabelRect ext, double frente, double penUnidad,
                bool sinDetalles = false)
        {
            // With no room state, the box centre is returned without any ray test.
            if (sesion.RoomState == null) return (ext.CenterX, ext.CenterY);
            double DCortR = contexto.DCorte + 0.16404199475065617;
            // An instance whose front lies beyond the search depth is never labeled.
            if (frente > DCortR) return null;

            List<(double x, double y)> cd = new List<(double, double)>();
            // Probes are tried in order: the centre, then the left and right quarter points, then
            // the bottom and top quarter points. For X0 = 0 and width 4, the x probes are 2, 1 and
            // 3.
            cd.AddRange(new[] { (ext.CenterX, ext.CenterY),
                                 (ext.X0 + 0.25 * ext.Ancho, ext.CenterY),
                                 (ext.X1 - 0.25 * ext.Ancho, ext.CenterY),
                                 (ext.CenterX, ext.Y0 + 0.25 * ext.Alto),
                                 (ext.CenterX, ext.Y1 - 0.25 * ext.Alto) });
            // A hit does not block when its proximity is at least this distance minus penUnidad.
            // For DCortR 3, frente 1 and penUnidad 0.5, it needs proximity ≥ 1.5.
            double VanosDisuadejDist = DCortR - frente;
            foreach ((double x, double y) c in cd)
            {
                // The ray starts at the probe point, shifted along the normal to the search depth,
                // and is cast toward -ViewNormal against RoomState.Frente.
                XYZ ori = contexto.PointAt(c.x, c.y) + contexto.ViewNormal * (DCortR - contexto.DVista);
                ReferenceWithContext rc = RotulosCortesCommand.DimensionState.FindNearestOrNull(sesion.RoomState.Frente, ori, -contexto.ViewNormal);
                if (rc == null)
                {
                    // With sinDetalles set, an empty ray is not enough; a probe must hit the
                    // element itself.
                    if (!sinDetalles) return (c.x, c.y);
                    continue;
                }
                ElementId idP = rc.GetReference().ElementId;
                // A hit counts as the element's own when it lands on the element or on a
                // subcomponent whose parent is the element.
                bool poPropio = idP == cortada.Id
                                ||
                                (sesion.Doc.GetElement(idP) is
                                    FamilyInstance fh
                                    && fh.SuperComponent?.Id == cortada.Id);
                if (poPropio || (!sinDetalles
                                  && rc.Proximity
                                  >= VanosDisuadejDist - penUnidad))
                    return (c.x, c.y);
            }
            return null;
        }

        private static List<RotulosCortesCommand.LabelPlacement> BuildLabelPlacements
            (RotulosCortesCommand.CutSession sesion, RotulosCortesCommand.ViewContext contexto, List<RotulosCortesCommand.SpanCandidate> vanos)
        {
            // One PlacementContext is shared by every span's CandidateSearch. Margin equals
            // MmScale, and compacto is the estimated label height of four margins.
            var _esIgual = new RotulosCortesCommand.PlacementContext(); _esIgual.Session = sesion;
            List<RotulosCortesCommand.LabelPlacement> res = new List<RotulosCortesCommand.LabelPlacement>();
            _esIgual.Margin = contexto.MmScale;
            double compacto = 4 * _esIgual.Margin;

            // Spans are processed left to right by box centre.
            foreach (RotulosCortesCommand.SpanCandidate vn in vanos.OrderBy(s => s.Box.CenterX))
            {
                var fr = new RotulosCortesCommand.CandidateSearch();
                fr.Span = _esIgual;
                if (vn.Codigo.Length == 0) { fr.Span.Session.Res.SinCodigo++; continue; }
                string txt = vn.Codigo.ToUpperInvariant();
                // A tag is tried only when EtiquetaVanos is set; otherwise, or on failure, a
                // centred text note is made at the box centre. If neither is created, the span is
                // skipped.
                Element tag = fr.Span.Session.Options.EtiquetaVanos ? GetOrCreateTag(fr.Span.Session, contexto, vn) : null;
                fr.etiqueta = tag != null;
                if (tag == null) tag = CreateNote(contexto, vn.Box.CenterX, vn.Box.CenterY, txt,
                                          fr.Span.Session.TNormal,
                                          HorizontalTextAlignment.Center,
                                          VerticalTextAlignment.Middle);
                if (tag == null) continue;
                // The width estimate is 1.9 margins per character plus 1.5 margins. "P1" with
                // margin 1 gives 5.3, so the box spans −2.65..2.65 by −2..2.
                double anchoSolo = txt.Length * 1.9 * fr.Span.Margin + 1.5 * fr.Span.Margin;
                RotulosCortesCommand.LabelPlacement d = new RotulosCortesCommand.LabelPlacement
                {
                    Offset = vn.Box.CenterX, // origen en el centro del vano
                    Span = vn.Box.CenterY,
                    Propio = vn.Instance.Id.Value,
                    Text = txt + L(" ", " ")
                           +
                          ((long)vn.Category == (long)BuiltInCategory.OST_Doors
                            ? L("puerta ", "door ")
                            : L("ventana ", "window ")) + L("cortada", "cut"),
                    Estimada = new RotulosCortesCommand.LabelRect(-anchoSolo / 2, -compacto / 2,
                                        anchoSolo / 2, compacto / 2),
                };
                d.Partes.Add(tag);
                // The candidate, anchor and record delegates all read this span's box through
                // fr.Region2, so each placement keeps its own CandidateSearch.
                fr.Region2 = vn.Box;
                d.Candidatos = fr.GetSpanPositions;
                d.Objetivo = fr.GetSpanAnchor;
                d.AlColocar = fr.RecordSpan;
                res.Add(d);
            }
            return res;
        }

        private static IndependentTag GetOrCreateTag
            (RotulosCortesCommand.CutSession sesion, RotulosCortesCommand.ViewContext contexto, RotulosCortesCommand.SpanCandidate va)
        {
            var _esIgual = new RotulosCortesCommand.TagCreator(); _esIgual.Context = contexto;
            _esIgual.Target = va;
            _esIgual.doc = sesion.Doc;
            BuiltInCategory catTag =
                (long)_esIgual.Target.Category == (long)BuiltInCategory.OST_Doors ?
                    BuiltInCategory.OST_DoorTags
                    : BuiltInCategory.OST_WindowTags;
            // A cached id is used without rechecking the tag text. A cached null means no tag type
            // fits this category, so the caller falls back to text.
            if (sesion.TipoVano.TryGetValue((long)catTag, out ElementId _cacheado))
                return _cacheado != null
                    ? _esIgual.CreateTag(_cacheado) : null;
            List<ElementId> cands = new FilteredElementCollector(_esIgual.doc)
                .OfClass(typeof(FamilySymbol))
                .OfCategory(catTag)
                .Select(t => t.Id).ToList();
            _esIgual.pordefecto = ElementId.InvalidElementId;
            try { _esIgual.pordefecto = _esIgual.doc.GetDefaultFamilyTypeId(new ElementId(catTag)); }
            catch (System.Exception) { }
            // Primero el tipo por defecto; se prueban hasta 5.
            cands = cands.OrderBy(_esIgual.IsNotDefaultType).Take(5).ToList();
            foreach (ElementId id in cands)
            {
                IndependentTag tag = _esIgual.CreateTag(id);
                if (tag == null) continue;
                string txtH = L("tipo", "Type");
                try
                {
                    // If regeneration or reading the text fails, the fallback text is compared
                    // instead.
                    _esIgual.doc.Regenerate(); // TagText solo existe regenerado
                    txtH = tag.TagText ?? L("tipo", "Type");
                }
                catch (System.Exception) { }
                if (TagTextMatches(txtH, _esIgual.Target.Codigo))
                {
                    // The first type whose text contains the span's code is cached for the
                    // category.
                    sesion.TipoVano[(long)catTag] = id;
                    return tag;
                }
                // Each rejected tag is dropped from Creados and deleted; a failed delete is
                // ignored.
                _esIgual.Context.Creados.Remove(tag.Id);
                try { _esIgual.doc.Delete(tag.Id); } catch (System.Exception) { }
            }
            // The null entry stops later spans of this category from repeating the search. The
            // notice differs by whether any tag type existed at all.
            sesion.TipoVano[(long)catTag] = null; // ninguno sirve: texto en todo el proyecto
            string leyenda = (long)_esIgual.Target.Category == (long)BuiltInCategory.OST_Doors ? L("puertas", "doors") : L("ventanas", "windows");
            sesion.Res.Info.Add(cands.Count == 0
                ? L("informativo: hay ", "notice: there are ") + leyenda + L(" en el proyecto sin tipo de etiqueta disponible; se reflejaron sus códigos como texto", " in the project without an available tag type; their codes were transcribed as text")
                : L("informativo: ninguna etiqueta de ", "notice: no ") + leyenda + L(" dio su código en este modelo; se reflejaron como texto", " tag returned its code in this model; transcribed as text"));
            return null;
        }

        private static bool TagTextMatches
            (string txt, string cod)
        {
            RotulosCortesCommand.CodeMatcher _0c = new RotulosCortesCommand.CodeMatcher(); _0c.Expected = cod.Trim().ToUpperInvariant();
            // An empty or blank code never matches.
            if (_0c.Expected.Length == 0) return false;
            // The uppercased tag text is split on runs of non-letter, non-digit characters; the
            // second pattern keeps only ASCII letters and digits. "V1 / 90x120" gives tokens V1
            // and 90X120, and each token is tested with MatchesTrimmed.
            return Regex.Split(txt.ToUpperInvariant(), L(@"[^\p{L}\p{N}]+", "[^A-Za-z0-9]+")).Any(_0c.MatchesTrimmed);
        }

    }
}
