/*
 * Holds the shared data and helper routines for labelling section views: option flags, a result
 * tally that builds the user summary, per-run session state, and rectangle math for placing labels
 * without overlap. It finds or creates the text note types used for labels, copying the default
 * type and setting size, font, weight and arrowhead. Each annotation it creates is tagged with an
 * extensible-storage entity, and the view stores a list of unique ids. On the next run
 * DeleteStoredElements reads both records and deletes those elements before labelling again. Text
 * helpers format coordinates and wrap label text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB; // FilteredElementCollector (Revit API)
using Autodesk.Revit.DB.ExtensibleStorage;
using MelteLor.Comun;
using Messages = Resources.Messages;

namespace MelteLor.Documentacion
{
    public partial class RotulosCortesCommand : ComandoSeguro
    {
        /// <summary>
        /// Schema.Lookup finds the storage schema by this Guid. It must stay the same between runs,
        /// or DeleteStoredElements cannot find annotations made by an earlier run.
        /// </summary>
        private static readonly Guid IdEsquema = new Guid(Messages.boj());
        private static readonly CultureInfo SpanishCulture = CultureInfo.GetCultureInfo(Messages.aiR());
        /// <summary>
        /// Used by FormatCoordinate, so numbers are formatted the same way whatever the user's
        /// locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// The five group names, indexed in step with Resultado.Codigos. CodigosTexto pairs
        /// NombreGrupo[k] with Codigos[k], so both must keep this order and length.
        /// </summary>
        private static readonly string[] NombreGrupo = { Messages.bKT(), Messages.bKt(), Messages.aCg(), Messages.bKU(), Messages.bKu() };

        public RotulosCortesCommand()
        {
        }

        /// <summary>
        /// Every flag starts as true, so a new instance with no changes turns on every labelling
        /// step.
        /// </summary>
        public sealed class Opciones
        {
            public bool Ambientes = true;
            public bool EtiquetaHabitacion = true;
            public bool Acabados = true;
            public bool Ntt = true;
            public bool CotaRevit = true;
            public bool Vanos = true;
            public bool EtiquetaVanos = true;
            public bool Notas = true;
        }

        /// <summary>Lo que quedó marcado.</summary>
        public sealed class Resultado
        {
            /// <summary>
            /// Names of the views that were processed; kept apart from Saltados, which AvisosCortos
            /// reports separately.
            /// </summary>
            public readonly List<string> Vistas = new List<string>();
            /// <summary>
            /// One counter per entry in NombreGrupo, at the same index.
            /// </summary>
            public readonly int[] Codigos = new int[5];
            public int Ambientes;
            public int ConEtiqueta;
            public int Vanos;
            public int VanosConEtiqueta;
            public int Fachadas;
            public int Notas;
            public int NttRevit;
            public int NttTexto;
            public int Borrados;
            public int SinCodigo;
            public readonly List<string> Saltados = new List<string>();
            public readonly List<string> Avisos = new List<string>();
            public readonly List<string> Info = new List<string>();

            public int Total
            {
                // Adds up the created annotations. ConEtiqueta, VanosConEtiqueta, Borrados and
                // SinCodigo are left out. Example: Ambientes 3, Codigos {2,0,1,0,0}, Notas 1 gives
                // Total 7.
                get { return Ambientes + Codigos.Sum() + Vanos + Fachadas + Notas + NttRevit + NttTexto; }
            }

            public string CodigosTexto()
            {
                // Lists only groups with a count above zero. With Codigos {2,0,1,0,0} it gives two
                // entries: group 0 with 2 and group 2 with 1, joined by Messages.gX().
                return string.Join(Messages.gX(),
                    Enumerable.Range(0, 5).Where(k => Codigos[k] > 0)
                              .Select(k => NombreGrupo[k] + Messages.bv() + Codigos[k]));
            }

            /// <summary>Una línea resumen para el mensaje al usuario.</summary>
            public string Linea()
            {
                // Returns the fixed Messages.bu() text only when nothing was created and no view
                // was skipped. A run that only skipped views still gets a line, so the skips get
                // reported.
                if (Total == 0 && Saltados.Count == 0)
                    return Messages.bu();

                // Each category adds a part only when its count is positive, so zero counts never
                // show up in the summary.
                List<string> datos = new List<string>();
                if (Ambientes > 0) datos.Add(string.Format(Messages.CfG(), Ambientes));
                if (Codigos.Sum() > 0) datos.Add(string.Format(Messages.Cfg(), Codigos.Sum(), CodigosTexto()));
                // The count built from Revit spot elevations and the count built from text notes
                // are shown as one number.
                if (NttRevit + NttTexto > 0) datos.Add(string.Format(Messages.CfH(), NttRevit + NttTexto));
                if (Vanos > 0) datos.Add(string.Format(Messages.Cfh(), Vanos));
                if (Fachadas > 0) datos.Add(string.Format(Messages.CfI(), Fachadas));
                if (Notas > 0) datos.Add(string.Format(Messages.Cfi(), Notas));
                if (Saltados.Count > 0) datos.Add(string.Format(Messages.CfJ(), Saltados.Count));
                return Messages.Cfj() + string.Join(Messages.gX(), datos);
            }

            /// <summary>Avisos ya reducidos a una línea por causa.</summary>
            public List<string> AvisosCortos()
            {
                // Works on a copy, so calling this more than once never adds the skipped-views
                // line to Avisos itself.
                List<string> dev = new List<string>(Avisos);
                // All skipped views become one line. It names at most the first four and adds
                // Messages.Hl() only when there are more. For example, six skipped views name
                // four, followed by the marker.
                if (Saltados.Count > 0)
                    dev.Add(string.Format(Messages.CfK(), Saltados.Count,
                                string.Join(Messages.HL(), Saltados.Take(4)),
                                Saltados.Count > 4 ? Messages.Hl() : Messages.bu()) + Messages.Cfk());
                return dev;
            }
        }

        /// <summary>
        /// Mutable state for one run, shared by the labelling steps: the document, options, finish
        /// data, the result tally and cached type ids. The caller creates one instance per run.
        /// </summary>
        private sealed class CutSession
        {
            public readonly Document Doc;
            public readonly Opciones Options;
            public readonly PlantaAcabadosCommand.PlanModel Finishes;
            public readonly Resultado Res;
            public readonly Level BaseLevel;
            public readonly double Cero;
            public readonly double BaseElevation;
            public DimensionState RoomState;
            /// <summary>
            /// TipoCota and the Cota* flags carry the spot-dimension type and its checks from one
            /// view to the next within the run.
            /// </summary>
            public SpotDimensionType TipoCota;
            public bool CotaProbada, CotaFormato, CotaAvisada;
            public bool SinEtiquetaHabitacion;
            /// <summary>
            /// Start as InvalidElementId, meaning no text note type has been chosen yet for normal
            /// or bold text.
            /// </summary>
            public ElementId TNormal = ElementId.InvalidElementId;
            public ElementId TNegrita = ElementId.InvalidElementId;
            public List<BoundingBoxXYZ> Edificio = new List<BoundingBoxXYZ>();
            /// <summary>
            /// Cache of type ids keyed by a long value, so repeated lookups in one run reuse an
            /// earlier result.
            /// </summary>
            public readonly Dictionary<long, ElementId> TipoVano = new Dictionary<long, ElementId>();

            /// <summary>
            /// n0 must not be null, because its elevations are read right away.
            /// </summary>
            public CutSession(Document doc, Opciones op, PlantaAcabadosCommand.PlanModel an, Resultado res, Level n0)
            {
                Doc = doc;
                Options = op;
                Finishes = an;
                Res = res;
                BaseLevel = n0;
                // Offset between the level's project elevation and its own Elevation value. For
                // example, ProjectElevation 10.0 and Elevation 3.0 give Cero 7.0.
                Cero = n0.ProjectElevation - n0.Elevation;
                BaseElevation = n0.ProjectElevation;
            }
        }

        /// <summary>
        /// The rectangle one room face takes up in a section: a span along the cut (SideStart to
        /// SideEnd) and a height from floor to ceiling.
        /// </summary>
        private sealed class CutBox
        {
            public PlantaAcabadosCommand.RoomInfo Face;
            public double SideStart, SideEnd;
            public double FloorZ, CeilingZ;
            public bool LeftSide, RightSide, Fondo;

            public double Largo
            {
                // Negative if SideEnd is less than SideStart. Nothing here reorders the two
                // values.
                get { return SideEnd - SideStart; }
            }

            public double Alto
            {
                get { return CeilingZ - FloorZ; }
            }

            public double MidCoordinate
            {
                // Example: SideStart 2.0 and SideEnd 5.0 give Largo 3.0 and MidCoordinate 3.5.
                get { return (SideStart + SideEnd) / 2.0; }
            }
        }

        /// <summary>
        /// A door or window found in a cut, with its label rectangle. Codigo starts as
        /// Messages.bu() until a code is assigned.
        /// </summary>
        private sealed class SpanCandidate
        {
            public FamilyInstance Instance;
            public BuiltInCategory Category;
            public LabelRect Box;
            public double Frente;
            public string Codigo = Messages.bu();
        }

        /// <summary>
        /// An axis-aligned rectangle in view coordinates used to place labels. Equality compares
        /// the four bounds exactly, with no tolerance.
        /// </summary>
        private readonly struct LabelRect : IEquatable<LabelRect>
        {
            private readonly double minX, minY, maxX, maxY;

            public double MinX
            {
                get { return minX; }
                init { minX = value; }
            }

            public double MinY
            {
                get { return minY; }
                init { minY = value; }
            }

            public double MaxX
            {
                get { return maxX; }
                init { maxX = value; }
            }

            public double MaxY
            {
                get { return maxY; }
                init { maxY = value; }
            }

            // The corners under the names most call sites read them by.
            public double X0 => MinX;
            public double Y0 => MinY;
            public double X1 => MaxX;
            public double Y1 => MaxY;

            public LabelRect(double s, double t, double u, double v)
            {
                minX = s;
                minY = t;
                maxX = u;
                maxY = v;
            }

            /// <summary>
            /// Returns a moved copy; the struct is readonly, so the original never changes.
            /// </summary>
            public LabelRect Offset(double s, double t)
            {
                return new LabelRect(MinX + s, MinY + t, MaxX + s, MaxY + t);
            }

            public LabelRect Inflate(double s)
            {
                // A negative s shrinks the rectangle. If s is more than half its size, Min passes
                // Max.
                return new LabelRect(MinX - s, MinY - s, MaxX + s, MaxY + s);
            }

            public bool Intersects(LabelRect s)
            {
                // Strict comparisons, so rectangles that only touch do not intersect. For example,
                // x ranges [0,1] and [1,2] return false, which lets labels sit edge to edge.
                return MinX < s.MaxX && s.MinX < MaxX && MinY < s.MaxY && s.MinY < MaxY;
            }

            public bool Contains(LabelRect s)
            {
                // Allows a 1e-09 margin, so a rectangle built by the same arithmetic still counts
                // as inside despite rounding error.
                return s.MinX >= MinX - 1e-09 && s.MaxX <= MaxX + 1e-09 &&
                       s.MinY >= MinY - 1e-09 && s.MaxY <= MaxY + 1e-09;
            }

            public bool ContainsPoint(double s, double t)
            {
                // The bounds are inclusive and have no tolerance, unlike Contains.
                return s >= MinX && s <= MaxX && t >= MinY && t <= MaxY;
            }

            public double Ancho
            {
                get { return MaxX - MinX; }
            }

            public double Alto
            {
                get { return MaxY - MinY; }
            }

            public double CenterX
            {
                get { return (MinX + MaxX) / 2.0; }
            }

            public double CenterY
            {
                get { return (MinY + MaxY) / 2.0; }
            }

            public static LabelRect Union(LabelRect s, LabelRect t)
            {
                // The smallest rectangle that covers both inputs, for example when a label is
                // grouped with its leader area.
                return new LabelRect(Math.Min(s.MinX, t.MinX), Math.Min(s.MinY, t.MinY),
                                   Math.Max(s.MaxX, t.MaxX), Math.Max(s.MaxY, t.MaxY));
            }

            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(Messages.CFk());
                sb.Append(Messages.JL());
                // AppendFields always returns true, so a space always comes before the closing
                // brace.
                if (AppendFields(sb))
                    sb.Append(' ');
                sb.Append('}');
                return sb.ToString();
            }

            private bool AppendFields(StringBuilder s)
            {
                s.Append(Messages.zD());
                // ToString() with no argument uses the current culture, so the decimal separator
                // depends on the user's locale.
                s.Append(MinX.ToString());
                s.Append(Messages.zd());
                s.Append(MinY.ToString());
                s.Append(Messages.zE());
                s.Append(MaxX.ToString());
                s.Append(Messages.ZW());
                s.Append(MaxY.ToString());
                s.Append(Messages.zB());
                s.Append(Ancho.ToString());
                s.Append(Messages.aGf());
                s.Append(Alto.ToString());
                s.Append(Messages.CfL());
                s.Append(CenterX.ToString());
                s.Append(Messages.Cfl());
                s.Append(CenterY.ToString());
                return true;
            }

            public static bool operator !=(LabelRect s, LabelRect t)
            {
                return !(s == t);
            }

            public static bool operator ==(LabelRect s, LabelRect t)
            {
                return s.Equals(t);
            }

            public override int GetHashCode()
            {
                // Mixes the four bounds in a fixed order, so rectangles that are equal under
                // Equals give the same hash.
                return ((EqualityComparer<double>.Default.GetHashCode(minX) * -1521134295
                      + EqualityComparer<double>.Default.GetHashCode(minY)) * -1521134295
                      + EqualityComparer<double>.Default.GetHashCode(maxX)) * -1521134295
                      + EqualityComparer<double>.Default.GetHashCode(maxY);
            }

            public override bool Equals(object obj)
            {
                return obj is LabelRect && Equals((LabelRect)obj);
            }

            public bool Equals(LabelRect other)
            {
                // EqualityComparer<double> counts NaN as equal to NaN, so two rectangles with NaN
                // in the same places are equal.
                return EqualityComparer<double>.Default.Equals(minX, other.minX)
                    && EqualityComparer<double>.Default.Equals(minY, other.minY)
                    && EqualityComparer<double>.Default.Equals(maxX, other.maxX)
                    && EqualityComparer<double>.Default.Equals(maxY, other.maxY);
            }

            /// <summary>
            /// Gives the values in constructor order: MinX, MinY, MaxX, MaxY.
            /// </summary>
            public void Deconstruct(out double s, out double t, out double u, out double v)
            {
                s = MinX;
                t = MinY;
                u = MaxX;
                v = MaxY;
            }
        }

        private readonly partial struct Bounds2D : IEquatable<Bounds2D>
        {
            private readonly double minX, minY, endXValue, endYValue;

            public double StartX
            {
                get { return minX; }
                init { minX = value; }
            }

            public double StartY
            {
                get { return minY; }
                init { minY = value; }
            }

            public double EndX
            {
                get { return endXValue; }
                init { endXValue = value; }
            }

            public double EndY
            {
                get { return endYValue; }
                init { endYValue = value; }
            }

            public Bounds2D(double s, double t, double u, double v)
            {
                minX = s;
                minY = t;
                endXValue = u;
                endYValue = v;
            }
        }

        private static ElementId GetOrCreateNoteType(Document doc, bool negrita)
        {
            TextNoteNameFilter filtro = new TextNoteNameFilter();
            // The type name is Messages.boH(); the bold variant adds Messages.aUd(). The lookup
            // and the duplicate use this same name, so later runs find the type created earlier.
            filtro.nombre = Messages.boH() + (negrita ? Messages.aUd() : Messages.bu());
            List<TextNoteType> source = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().ToList();
            TextNoteType existente = source.FirstOrDefault(filtro.MatchesName);
            // An existing type is returned without changes. Editing the settings below only
            // affects documents where the type does not exist yet.
            if (existente != null)
                return existente.Id;

            TextNoteType porDefecto = doc.GetElement(doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType)) as TextNoteType;
            // Copies the document's default text type, or the first text type found when there is
            // no default.
            TextNoteType nuevo = (TextNoteType)(porDefecto ?? source.First()).Duplicate(filtro.nombre);
            // The size is in Revit's internal length units.
            SetParameterValue(nuevo, BuiltInParameter.TEXT_SIZE, 0.008202099737532808);
            SetParameterValue(nuevo, BuiltInParameter.TEXT_FONT, Messages.aqp());
            // Bold is passed as an int, 1 or 0, so SetParameterValue calls the integer Set
            // overload.
            SetParameterValue(nuevo, BuiltInParameter.TEXT_STYLE_BOLD, negrita ? 1 : 0);
            SetParameterValue(nuevo, BuiltInParameter.TEXT_BACKGROUND, 0);
            SetParameterValue(nuevo, BuiltInParameter.TEXT_WIDTH_SCALE, 1.0);
            ElementId flecha = FindFallbackTypeId(doc);
            // The arrowhead is set only when FindFallbackTypeId finds a candidate. Otherwise the
            // copied type keeps its own arrowhead.
            if (flecha != null)
                SetParameterValue(nuevo, BuiltInParameter.LEADER_ARROWHEAD, flecha);
            return nuevo.Id;
        }

        private static ElementId FindFallbackTypeId(Document doc)
        {
            try
            {
                // Keeps only the element types that pass IsPlainElementType, then tries six name
                // tests in priority order. The first test with any match decides the result, even
                // if later tests would also match.
                List<ElementType> list = new FilteredElementCollector(doc).OfClass(typeof(ElementType)).Cast<ElementType>()
                    .Where(DelegateCache.Instance.IsPlainElementType).ToList();
                ElementType tipo = list.FirstOrDefault(DelegateCache.Instance.HasDescriptionNames)
                    ?? list.FirstOrDefault(DelegateCache.Instance.HasNamePair)
                    ?? list.FirstOrDefault(DelegateCache.Instance.HasCodeOnly)
                    ?? list.FirstOrDefault(DelegateCache.Instance.HasFamilyNames)
                    ?? list.FirstOrDefault(DelegateCache.Instance.HasTypeCodeNames)
                    ?? list.FirstOrDefault(DelegateCache.Instance.HasTypeNameOnly);
                return tipo?.Id;
            }
            catch (Exception)
            {
                // Any failure while collecting counts as no result. The caller checks for null
                // before using the id.
                return null;
            }
        }

        internal static bool MatchesAllNameParts(ElementType tipo, params string[] partes)
        {
            ElementTypeNameMatcher comparador = new ElementTypeNameMatcher();
            comparador.TargetType = tipo;
            // True only when every part passes ContainsName for this type. With no parts, All
            // returns true.
            return partes.All(comparador.ContainsName);
        }

        private static void SetParameterValue(Element elemento, BuiltInParameter bip, object valor)
        {
            try
            {
                Parameter parametro = elemento.get_Parameter(bip);
                // Missing or read-only parameters are skipped quietly, so one parameter that
                // cannot be set never stops the type setup.
                if (parametro == null || parametro.IsReadOnly)
                    return;
                // Picks the Set overload from the runtime type of valor. Values of any other type are
                // ignored.
                if (valor is double num)
                    parametro.Set(num);
                else if (valor is int entero)
                    parametro.Set(entero);
                else if (valor is string texto)
                    parametro.Set(texto);
                else if (valor is ElementId id)
                    parametro.Set(id);
            }
            catch (Exception)
            {
            }
        }

        private static Autodesk.Revit.DB.ExtensibleStorage.Schema GetOrCreateSchema()
        {
            try
            {
                // Reuses the schema if one with this Guid already exists. Revit does not allow an
                // existing schema to be changed, so new field names here would not reach it.
                Autodesk.Revit.DB.ExtensibleStorage.Schema esquema = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(IdEsquema);
                if (esquema != null)
                    return esquema;

                SchemaBuilder builder = new SchemaBuilder(IdEsquema);
                builder.SetSchemaName(Messages.boh());
                // Two string fields: a content marker, read under Messages.aRG(), and a list of
                // ids, read under Messages.boI().
                builder.AddSimpleField(Messages.aRG(), typeof(string));
                builder.AddSimpleField(Messages.boI(), typeof(string));
                return builder.Finish();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Tags one created annotation with the Messages.boi() marker. DeleteStoredElements looks
        /// for exactly that value among the view's elements.
        /// </summary>
        private static void StoreSchemaEntity(Element elemento)
        {
            try
            {
                Autodesk.Revit.DB.ExtensibleStorage.Schema esquema = GetOrCreateSchema();
                if (esquema != null)
                {
                    Entity entidad = new Entity(esquema);
                    entidad.Set<string>(esquema.GetField(Messages.aRG()), Messages.boi());
                    entidad.Set<string>(esquema.GetField(Messages.boI()), Messages.bu());
                    elemento.SetEntity(entidad);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Stores on the view the unique ids of the annotations created in it. Ids that do not
        /// resolve to an element are dropped. SetEntity replaces any list stored earlier with this
        /// schema.
        /// </summary>
        private static void StoreViewElements(View vista, List<ElementId> ids)
        {
            ViewElementMapper mapa = new ViewElementMapper();
            mapa.View = vista;
            try
            {
                Autodesk.Revit.DB.ExtensibleStorage.Schema esquema = GetOrCreateSchema();
                if (esquema != null)
                {
                    Entity entidad = new Entity(esquema);
                    entidad.Set<string>(esquema.GetField(Messages.aRG()), Messages.boJ());
                    // DeleteStoredElements reads this list back by splitting on ';'.
                    entidad.Set<string>(esquema.GetField(Messages.boI()), string.Join(Messages.JI(),
                        ids.Select(mapa.ResolveElement)
                         .Where(DelegateCache.Instance.IsNotNullElement)
                         .Select(DelegateCache.Instance.GetUniqueId)));
                    mapa.View.SetEntity(entidad);
                }
            }
            catch (Exception)
            {
            }
        }

        private static int DeleteStoredElements(Document doc, View vista)
        {
            Autodesk.Revit.DB.ExtensibleStorage.Schema esquema = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(IdEsquema);
            // If the schema was never created in this document, nothing was tagged, so nothing is
            // deleted.
            if (esquema == null)
                return 0;

            // Tracks element ids already queued, so an element found both by its own tag and in
            // the view's list is deleted and counted once.
            HashSet<long> vistos = new HashSet<long>();
            List<ElementId> borrar = new List<ElementId>();
            try
            {
                Field campoContenido = esquema.GetField(Messages.aRG());
                Field campoRotulados = esquema.GetField(Messages.boI());
                // Looks only at elements owned by vista, so annotations in other views are left
                // alone.
                foreach (Element elemento in new FilteredElementCollector(doc).OwnedByView(vista.Id).WhereElementIsNotElementType())
                {
                    try
                    {
                        // A failure on one element skips only that element, not the whole scan.
                        Entity entidad = elemento.GetEntity(esquema);
                        if (entidad.IsValid() && entidad.Get<string>(campoContenido) == Messages.boi() && vistos.Add(elemento.Id.Value))
                            borrar.Add(elemento.Id);
                    }
                    catch (Exception)
                    {
                    }
                }

                Entity deVista = vista.GetEntity(esquema);
                if (deVista.IsValid())
                {
                    // A second source of ids: the unique ids stored on the view. Empty pieces are
                    // skipped, and an element is deleted only if it still belongs to this view.
                    foreach (string uid in (deVista.Get<string>(campoRotulados) ?? Messages.bu()).Split(new char[] { ';' }))
                    {
                        if (uid.Length > 0)
                        {
                            Element rotulado = doc.GetElement(uid);
                            if (rotulado != null && rotulado.OwnerViewId == vista.Id && vistos.Add(rotulado.Id.Value))
                                borrar.Add(rotulado.Id);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            if (borrar.Count == 0)
                return 0;

            try
            {
                // Deletes in one batch first. If the batch throws, each id is tried on its own so
                // one bad id does not block the rest.
                doc.Delete(borrar);
            }
            catch (Exception)
            {
                foreach (ElementId id in borrar)
                {
                    try
                    {
                        doc.Delete(id);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            // Returns the number of ids queued for deletion, whether or not each individual delete
            // succeeded.
            return borrar.Count;
        }

        private static View3D CreateIsometricView(Document doc)
        {
            try
            {
                ViewFamilyType tipo = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                    .FirstOrDefault(DelegateCache.Instance.IsThreeDimensionalFamily);
                if (tipo == null)
                {
                    return null;
                }
                View3D vista = View3D.CreateIsometric(doc, tipo.Id);
                if (vista.ViewTemplateId != ElementId.InvalidElementId)
                {
                    // Removes the view template, so later changes to this view are not held back
                    // by settings the template controls.
                    vista.ViewTemplateId = ElementId.InvalidElementId;
                }
                // Turns off the section box, so the whole model stays visible in the new view.
                vista.IsSectionBoxActive = false;
                return vista;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Yields the eight corners from the raw Min and Max: the bottom four, then the top four,
        /// in the same XY order. The box's Transform is not applied.
        /// </summary>
        private static IEnumerable<XYZ> GetBoxCorners(BoundingBoxXYZ caja)
        {
            XYZ min = caja.Min;
            XYZ max = caja.Max;
            yield return new XYZ(min.X, min.Y, min.Z);
            yield return new XYZ(max.X, min.Y, min.Z);
            yield return new XYZ(max.X, max.Y, min.Z);
            yield return new XYZ(min.X, max.Y, min.Z);
            yield return new XYZ(min.X, min.Y, max.Z);
            yield return new XYZ(max.X, min.Y, max.Z);
            yield return new XYZ(max.X, max.Y, max.Z);
            yield return new XYZ(min.X, max.Y, max.Z);
        }

        private static string FormatCoordinate(double valor)
        {
            // Any value within 0.005 of zero, such as -0.003, returns the fixed Messages.agF()
            // text instead of a formatted number.
            if (Math.Abs(valor) < 0.005)
                return Messages.agF();
            return valor.ToString(Messages.BKp(), Inv);
        }

        // Parte el texto en dos líneas por el espacio más cercano a la mitad.
        private static string WrapTextInTwoLines(string texto)
        {
            // Keeps the space closest to texto.Length / 2; on a tie the earlier space stays. Example:
            // for "ab cd efg", mitad is 4 and the spaces are at 2 and 5, so the cut is at 5,
            // giving "ab cd" and "efg".
            int mitad = texto.Length / 2;
            int corte = -1;
            for (int i = 0; i < texto.Length; i++)
            {
                if (texto[i] == ' ' && (corte < 0 || Math.Abs(i - mitad) < Math.Abs(corte - mitad)))
                    corte = i;
            }

            // Needs corte > 0, so text with no spaces, or with a space only at index 0, comes back
            // unchanged.
            if (corte > 0)
                return texto.Substring(0, corte).Trim() + Messages.bV() + texto.Substring(corte + 1).Trim();
            return texto;
        }

        /// <summary>
        /// Packs words greedily into lines of at most ancho characters, counting one character for each
        /// separator. A single word longer than ancho stays whole on its own line.
        /// </summary>
        private static List<string> WrapTextLines(string texto, int ancho)
        {
            List<string> lineas = new List<string>();
            string linea = Messages.bu();
            string[] palabras = texto.Split(new char[1] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string palabra in palabras)
            {
                if (linea.Length == 0)
                {
                    linea = palabra;
                }
                else if (linea.Length + 1 + palabra.Length <= ancho)
                {
                    linea = linea + Messages.bv() + palabra;
                }
                else
                {
                    lineas.Add(linea);
                    linea = palabra;
                }
            }

            if (linea.Length > 0)
            {
                lineas.Add(linea);
            }
            // Keeps at most four lines. Messages.bKf() is added to the fourth line to show that
            // text was cut off.
            if (lineas.Count > 4)
            {
                lineas = lineas.Take(4).ToList();
                lineas[3] = lineas[3] + Messages.bKf();
            }
            // Text that is empty or only spaces has no words, so the original string is returned
            // as a single line.
            if (lineas.Count == 0)
            {
                return new List<string>(1) { texto };
            }
            return lineas;
        }
    }
}
