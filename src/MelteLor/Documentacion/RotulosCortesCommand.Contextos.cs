/*
 * The parts of RotulosCortesCommand its pieces call but no piece holds, written from their call
 * sites and comments: the room/level ray casts (DimensionState), the note factory, the placer
 * (ComputeRelativeBoxes, PlaceLabel, CandidateOffsets), the facade and note labels (BuildLabels,
 * BuildNoteLabels), the small states the label builders bind their callbacks to, the missing
 * half of ViewContext and BuildState, and the cache of the lambdas the queries use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using MelteLor.Comun;

namespace MelteLor.Documentacion
{
    public partial class RotulosCortesCommand
    {
        /// <summary>The text in the current UI language (Spanish by default).</summary>
        private static string L(string es, string en) => Recursos.Act(es, es, en);

        /// <summary>
        /// Ray casts against the temporary 3D view: tops (roofs and floors), floors, ceilings
        /// (ceilings and floors), walls, and the walls, floors, openings and generic models in front of an opening.
        /// </summary>
        private sealed class DimensionState
        {
            public readonly ReferenceIntersector Tope, Piso, Techo, Muro, Frente;

            public DimensionState(Document doc, View3D vista)
            {
                ReferenceIntersector Por(params BuiltInCategory[] c) => new ReferenceIntersector(new ElementMulticategoryFilter(c), FindReferenceTarget.Face, vista);
                Tope = Por(BuiltInCategory.OST_Roofs, BuiltInCategory.OST_Floors);
                Piso = Por(BuiltInCategory.OST_Floors);
                Techo = Por(BuiltInCategory.OST_Ceilings, BuiltInCategory.OST_Floors);
                Muro = Por(BuiltInCategory.OST_Walls);
                Frente = Por(BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors, BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows, BuiltInCategory.OST_GenericModel);
            }

            /// <summary>The nearest hit along the ray, or null when there is none or the cast fails.</summary>
            public static ReferenceWithContext FindNearestOrNull(ReferenceIntersector r, XYZ origen, XYZ direccion)
            {
                if (r == null) return null;
                try { return r.FindNearest(origen, direccion); }
                catch (Exception) { return null; }
            }
        }

        /// <summary>
        /// A text note at (u, z) of the view, stamped and recorded in view.Creados; null when it
        /// cannot be created.
        /// </summary>
        private static TextNote CreateNote(ViewContext view, double u, double z, string texto, ElementId tipo,
            HorizontalTextAlignment horizontal, VerticalTextAlignment vertical)
        {
            try
            {
                TextNote nota = TextNote.Create(view.Doc, view.View.Id, view.PointAt(u, z), texto,
                    new TextNoteOptions(tipo) { HorizontalAlignment = horizontal, VerticalAlignment = vertical });
                StoreSchemaEntity(nota);
                view.Creados.Add(nota.Id);
                return nota;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Each label's extent relative to its anchor (Offset, Span): the union of its parts'
        /// view rectangles once the document is regenerated, or Estimada when none can be read.
        /// </summary>
        private static void ComputeRelativeBoxes(ViewContext view, List<LabelPlacement> etiquetas)
        {
            try { view.Doc.Regenerate(); } catch (Exception) { }
            foreach (LabelPlacement p in etiquetas)
            {
                LabelRect? caja = null;
                foreach (Element parte in p.Partes)
                {
                    LabelRect? r = view.GetAnnotationRect(parte);
                    if (r.HasValue) caja = caja.HasValue ? LabelRect.Union(caja.Value, r.Value) : r.Value;
                }
                p.Rel = caja.HasValue ? caja.Value.Offset(-p.Offset, -p.Span) : p.Estimada;
            }
        }

        /// <summary>
        /// Tries the label's Objetivo point and then its candidates; the first position whose box
        /// stays inside the label's Region and meets no obstacle wins. The parts move there in the
        /// view plane, the box joins Puestos and AlColocar runs. When no position is free the
        /// parts are deleted and the label is listed as skipped.
        /// </summary>
        private static void PlaceLabel(CutSession sesion, ViewContext view, LabelPlacement p)
        {
            var posiciones = new List<(double vx, double vy)>();
            (double vx, double vy)? objetivo = p.Objetivo(p.Rel);
            if (objetivo.HasValue) posiciones.Add(objetivo.Value);
            posiciones.AddRange(p.Candidatos(p.Rel));
            foreach ((double vx, double vy) in posiciones)
            {
                LabelRect caja = p.Rel.Offset(vx, vy);
                if (p.Region.HasValue && !p.Region.Value.Contains(caja)) continue;
                if (view.Collides(caja, p.Propio, false)) continue;
                XYZ mover = view.RightAxis * (vx - p.Offset) + XYZ.BasisZ * (vy - p.Span);
                try
                {
                    if (!mover.IsZeroLength())
                        ElementTransformUtils.MoveElements(view.Doc, p.Partes.Select(e => e.Id).ToList(), mover);
                }
                catch (Exception) { continue; }
                p.Offset = vx;
                p.Span = vy;
                view.Puestos.Add(caja);
                p.AlColocar?.Invoke();
                return;
            }
            foreach (Element parte in p.Partes)
            {
                view.Creados.Remove(parte.Id);
                try { view.Doc.Delete(parte.Id); } catch (Exception) { }
            }
            sesion.Res.Saltados.Add(view.View.Name + ": " + p.Text);
        }

        /// <summary>
        /// Anchor positions for a label whose relative extent is rel: with primero the start
        /// point first, then rings around box at growing gaps (LabelPointSequence, scaled by
        /// escala).
        /// </summary>
        private static IEnumerable<(double, double)> CandidateOffsets(LabelRect box, LabelRect rel, double startU, double startW, double escala, bool primero)
        {
            if (primero) yield return (startU, startW);
            foreach ((double, double) t in new LabelPointSequence(-2) { Box = box, Anchor = rel, ScaleFactor = escala })
                yield return t;
        }

        /// <summary>
        /// Anchor positions on a grid of step paso that keep rel inside zona, nearest to desde
        /// first.
        /// </summary>
        private static IEnumerable<(double, double)> PositionsIn(LabelRect zona, LabelRect rel, (double u, double z) desde, double paso)
        {
            if (paso <= 0 || zona.Ancho < rel.Ancho || zona.Alto < rel.Alto) return Array.Empty<(double, double)>();
            double u0 = zona.X0 - rel.X0, u1 = zona.X1 - rel.X1, z0 = zona.Y0 - rel.Y0, z1 = zona.Y1 - rel.Y1;
            var puntos = new List<(double, double)>();
            for (double u = u0; u <= u1 + 1e-9; u += paso)
                for (double z = z0; z <= z1 + 1e-9; z += paso)
                    puntos.Add((u, z));
            return puntos.OrderBy(q => Math.Abs(q.Item1 - desde.u) + Math.Abs(q.Item2 - desde.z));
        }

        /// <summary>State of one room label: its region, centre and anchor height.</summary>
        private sealed class RoomLabelState
        {
            public LabelRect reg;
            public CutSession Session;
            public double Margin, CenterX, WidthMargin;
            public bool etiqueta;
            public IEnumerable<(double vx, double vy)> GetPositions(LabelRect rel) => PositionsIn(reg, rel, (CenterX, WidthMargin), 2 * Margin);
            public void RecordRoom()
            {
                Session.Res.Ambientes++;
                if (etiqueta) Session.Res.ConEtiqueta++;
            }
        }

        /// <summary>The cut box the finish bands of one room belong to.</summary>
        private sealed class LabelAnchors
        {
            public CutBox Room;
            public CutSession Session;
            public double Margin, LineHeight, CenterX, largo;
            /// <summary>Lower left: 3 mm in from the start side, 1.5 mm over the floor.</summary>
            public (double, double) GetLeftPosition(LabelRect rel) => (Room.SideStart + 3 * Margin - rel.X0, Room.FloorZ + 1.5 * Margin - rel.Y0);
            /// <summary>Upper right: 3 mm in from the end side, 1.5 mm under the ceiling.</summary>
            public (double, double) GetRightPosition(LabelRect rel) => (Room.SideEnd - 3 * Margin - rel.X1, Room.CeilingZ - 1.5 * Margin - rel.Y1);
            /// <summary>The middle of the room, at half its height.</summary>
            public (double, double) GetCenterPosition(LabelRect rel) => (CenterX - rel.CenterX, Room.FloorZ + 0.5 * LineHeight - rel.CenterY);
            public (double, double)? GetLeftSlot(LabelRect rel) => Room.LeftSide ? GetLeftPosition(rel) : null;
            public (double, double)? GetRightSlot(LabelRect rel) => Room.RightSide ? GetRightPosition(rel) : null;
            public (double, double)? GetCenterSlot(LabelRect rel) => Room.LeftSide || Room.RightSide || Room.Fondo ? GetCenterPosition(rel) : null;
        }

        /// <summary>One finish band: its code group, the band it may move in and its preferred point.</summary>
        private sealed class BandState
        {
            public LabelAnchors Anchors;
            public int CodeIndex;
            public LabelRect banda;
            public Func<LabelRect, (double, double)> preferido;
            public IEnumerable<(double vx, double vy)> GetBandPositions(LabelRect rel) => PositionsIn(banda, rel, preferido(rel), 2 * Anchors.Margin);
            public void RecordCode() => Anchors.Session.Res.Codigos[CodeIndex]++;
        }

        /// <summary>
        /// Groups 1 and 2: a label at height altura (plus sube) over the floor, beside the wall
        /// that ComputeLeaderAnchor picks.
        /// </summary>
        private sealed class BandPlacement
        {
            public BandState Placement;
            public double altura, sube;
            private double Altura(LabelRect rel) => Placement.Anchors.Room.FloorZ + altura + sube - rel.Y0;
            public (double, double) GetSubheadingPosition(LabelRect rel) => (Placement.Anchors.CenterX - rel.CenterX, Altura(rel));
            public (double, double)? GetSubheadingSlot(LabelRect rel)
            {
                LabelAnchors a = Placement.Anchors;
                double y = Altura(rel);
                (double, double)? punto = ComputeLeaderAnchor(rel.Offset(a.CenterX - rel.CenterX, y), a.Room, a.Margin, y);
                if (!punto.HasValue) return null;
                double x = punto.Value.Item1;
                if (Math.Abs(x - a.Room.SideStart) < 1e-9) return (x + 3 * a.Margin - rel.X0, y);
                if (Math.Abs(x - a.Room.SideEnd) < 1e-9) return (x - 3 * a.Margin - rel.X1, y);
                return (x - rel.CenterX, y);
            }
        }

        /// <summary>Plateau hits within 30 mm of the top.</summary>
        private sealed class TopLimitFilter
        {
            public double tope;
            public bool IsWithinTop((double, double, Reference, XYZ) h) => Math.Abs(h.Item2 - tope) <= 30 * MmToFeet;
        }

        private sealed class MedianDistance
        {
            public double medio;
            public double GetMedianDistance((double, Reference, XYZ) e) => Math.Abs(e.Item1 - medio);
        }

        /// <summary>The openings collected so far, projected on the view normal.</summary>
        private sealed class EdgeFilterState
        {
            public ViewContext Context;
            public List<SpanCandidate> res;
            public double ProjectOntoNormal(XYZ p) => p.DotProduct(Context.ViewNormal);
            /// <summary>An opening that overlaps by more than half an opening collected before it.</summary>
            public bool HasOverlappingRegion(SpanCandidate d) => res.TakeWhile(o => o != d).Any(o => OverlapRatio(o.Box, d.Box) > 0.5);
        }

        private sealed class PlacementContext
        {
            public CutSession Session;
            public double Margin;
        }

        /// <summary>One opening label: on the opening first, then around it.</summary>
        private sealed class CandidateSearch
        {
            public PlacementContext Span;
            public bool etiqueta;
            public LabelRect Region2;
            public IEnumerable<(double vx, double vy)> GetSpanPositions(LabelRect rel) => CandidateOffsets(Region2, rel, Region2.CenterX, Region2.CenterY, Span.Margin, false);
            public (double vx, double vy)? GetSpanAnchor(LabelRect rel) => (Region2.CenterX - rel.CenterX, Region2.CenterY - rel.CenterY);
            public void RecordSpan()
            {
                Span.Session.Res.Vanos++;
                if (etiqueta) Span.Session.Res.VanosConEtiqueta++;
            }
        }

        /// <summary>Tags an opening with a given tag type, at its box centre.</summary>
        private sealed class TagCreator
        {
            public ViewContext Context;
            public SpanCandidate Target;
            public Document doc;
            public ElementId pordefecto;
            public bool IsNotDefaultType(ElementId id) => id != pordefecto;
            public IndependentTag CreateTag(ElementId tipo)
            {
                try
                {
                    IndependentTag tag = IndependentTag.Create(doc, Context.View.Id, new Reference(Target.Instance), false,
                        TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, Context.PointAt(Target.Box.CenterX, Target.Box.CenterY));
                    if (tag == null) return null;
                    if (tag.GetTypeId() != tipo) tag.ChangeTypeId(tipo);
                    StoreSchemaEntity(tag);
                    Context.Creados.Add(tag.Id);
                    return tag;
                }
                catch (Exception) { return null; }
            }
        }

        private sealed class CodeMatcher
        {
            public string Expected;
            public bool MatchesTrimmed(string token) => token.Trim() == Expected;
        }

        private sealed partial class ViewContext
        {
            /// <summary>
            /// Model obstacles a label must not cover: the fixtures, equipment and generic models
            /// the view shows, as rectangles in Modelo; NMuebles counts them.
            /// </summary>
            public void CollectModelObstacles()
            {
                var categorias = new[]
                {
                    BuiltInCategory.OST_PlumbingFixtures, BuiltInCategory.OST_MechanicalEquipment,
                    BuiltInCategory.OST_ElectricalEquipment, BuiltInCategory.OST_GenericModel,
                };
                foreach (Element e in new FilteredElementCollector(Doc, View.Id).WherePasses(new ElementMulticategoryFilter(categorias)).WhereElementIsNotElementType())
                {
                    BoundingBoxXYZ caja = e.get_BoundingBox(null);
                    if (caja == null) continue;
                    Modelo.Add(BoundingRect(GetBoxCorners(caja)));
                    NMuebles++;
                }
            }

            /// <summary>The (u, z) extent of the rooms' outer outlines between their floor and ceiling.</summary>
            public LabelRect BoundingRect(IEnumerable<(List<List<XYZ>> Contorno, double FloorZ, double CeilingZ)> zonas)
                => BoundingRect(zonas.Where(z => z.Contorno.Count > 0)
                    .SelectMany(z => z.Contorno[0].SelectMany(p => new[] { new XYZ(p.X, p.Y, z.FloorZ), new XYZ(p.X, p.Y, z.CeilingZ) })));
        }

        private sealed partial class BuildState
        {
            public PlantaAcabadosCommand.PlanModel Finishes;
            public HashSet<long> enVista;
            public CutSession Context2;
            public ViewContext Context;
            public LabelRect Box;
            public double Margin;
        }

        /// <summary>
        /// Facade finish labels: for each level with facade walls the view shows, the codes of
        /// the modelled facade finishes of that level, started on the facade wall nearest the
        /// viewer and placed around the building frame.
        /// </summary>
        private static IEnumerable<LabelPlacement> BuildLabels(CutSession cx, ViewContext g, LabelRect cuadro)
        {
            var res = new List<LabelPlacement>();
            var estado = new BuildState
            {
                Finishes = cx.Finishes, Context2 = cx, Context = g, Box = cuadro, Margin = g.MmScale,
                enVista = new FilteredElementCollector(cx.Doc, g.View.Id).WhereElementIsNotElementType().Select(e => e.Id.Value).ToHashSet(),
            };
            foreach (Level nivel in new FilteredElementCollector(cx.Doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation))
            {
                List<string> codigos = cx.Finishes.Acabados
                    .Where(a => a.Modelado && !string.IsNullOrWhiteSpace(a.Codigo) && a.Fachadas.Any(n => n.Id == nivel.Id))
                    .Select(a => a.Codigo.Trim().ToUpperInvariant()).Distinct().ToList();
                if (codigos.Count == 0) continue;
                var muros = estado.GetFacadeWalls(nivel).Where(estado.IsVisible).Select(estado.GetWall).Where(w => w != null)
                    .Select(w => (w, GetBoxCorners(w.get_BoundingBox(null) ?? new BoundingBoxXYZ()).ToList()))
                    .Select(estado.WithPlaneInfo).ToList();
                if (muros.Count == 0) continue;
                var frente = muros.OrderByDescending(m => m.Item2.Max(estado.ProjectOnNormal)).First();
                string texto = string.Join(Resources.Messages.Ur(), codigos);
                var fuente = new FacadePointSource { Facade = estado, StartU = frente.Item3.CenterX, StartW = frente.Item3.CenterY };
                TextNote nota = CreateNote(g, fuente.StartU, fuente.StartW, texto, cx.TNormal, HorizontalTextAlignment.Center, VerticalTextAlignment.Middle);
                if (nota == null) continue;
                double ancho = texto.Length * 1.9 * g.MmScale + 1.5 * g.MmScale, alto = 4 * g.MmScale;
                var etiqueta = new LabelPlacement
                {
                    Offset = fuente.StartU, Span = fuente.StartW, Region = g.Recorte, Text = texto + " " + nivel.Name,
                    Estimada = new LabelRect(-ancho / 2, -alto / 2, ancho / 2, alto / 2),
                    Candidatos = fuente.GetFacadePoints, Objetivo = fuente.GetStartPoint, AlColocar = estado.CountFacade,
                };
                etiqueta.Partes.Add(nota);
                res.Add(etiqueta);
            }
            return res;
        }

        /// <summary>
        /// The notes of the finish model, each as a label started under the lower left corner
        /// of the building frame and placed around it.
        /// </summary>
        private static IEnumerable<LabelPlacement> BuildNoteLabels(CutSession cx, ViewContext g, LabelRect cuadro)
        {
            var res = new List<LabelPlacement>();
            if (cx.Finishes == null) return res;
            var notas = new NotesContext { Parameters = g, Label = cuadro, Scale = g.MmScale, Context = cx };
            double paso = 6 * g.MmScale;
            int i = 0;
            foreach (string texto in cx.Finishes.Notas.Where(n => !string.IsNullOrWhiteSpace(n)))
            {
                var fuente = new NotePointSource { Notes = notas, StartU = cuadro.X0, StartW = cuadro.Y0 - (3 + i++) * paso };
                TextNote nota = CreateNote(g, fuente.StartU, fuente.StartW, texto, cx.TNormal, HorizontalTextAlignment.Left, VerticalTextAlignment.Middle);
                if (nota == null) continue;
                double ancho = texto.Length * 1.9 * g.MmScale + 1.5 * g.MmScale, alto = 4 * g.MmScale;
                var etiqueta = new LabelPlacement
                {
                    Offset = fuente.StartU, Span = fuente.StartW, Text = texto,
                    Estimada = new LabelRect(0, -alto / 2, ancho, alto / 2),
                    Candidatos = fuente.GetNotePoints, Objetivo = fuente.GetStartPoint, AlColocar = notas.CountNote,
                };
                etiqueta.Partes.Add(nota);
                res.Add(etiqueta);
            }
            return res;
        }

        /// <summary>The small lambdas the queries of the pieces use, kept once.</summary>
        private sealed class DelegateCache
        {
            public static readonly DelegateCache Instance = new DelegateCache();
            public bool IsModeledWithCodeItem(PlantaAcabadosCommand.FinishCatalogEntry e) => e.Modelado && !string.IsNullOrWhiteSpace(e.Codigo);
            public string GetNormalizedCode(PlantaAcabadosCommand.FinishCatalogEntry e) => e.Codigo.Trim().ToUpperInvariant();
            public bool IsNotNullElement(Element e) => e != null;
            public string GetUniqueId(Element e) => e.UniqueId;
            public bool IsThreeDimensionalFamily(ViewFamilyType t) => t.ViewFamily == ViewFamily.ThreeDimensional;
            /// <summary>Plain element types, the kind arrowheads are.</summary>
            public bool IsPlainElementType(ElementType t) => t.GetType() == typeof(ElementType);
            // The first commit picks the arrowhead by six name tests whose texts it withholds;
            // without them each test accepts any candidate, so the first one found is used.
            public bool HasDescriptionNames(ElementType t) => true;
            public bool HasNamePair(ElementType t) => true;
            public bool HasCodeOnly(ElementType t) => true;
            public bool HasFamilyNames(ElementType t) => true;
            public bool HasTypeCodeNames(ElementType t) => true;
            public bool HasTypeNameOnly(ElementType t) => true;
        }
    }
}
