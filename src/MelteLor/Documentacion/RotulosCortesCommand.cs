/*
 * Labels the section, elevation and detail views the user picks with boxes for the rooms each view
 * cuts, plus finishes, openings, level marks and notes. Ejecutar resolves the selection into
 * views, loads the room and finish model from PlantaAcabadosCommand and shows a form to choose a
 * group of views and toggles. It then runs LabelAllViews inside a single transaction.
 * LabelAllViews builds one CutSession shared by every view and makes a temporary 3D view used for
 * floor, ceiling and wall lookups, deleting it afterwards. For each view, LabelView removes the
 * elements stored by the previous run, builds the cut boxes, places the labels and stores what it
 * created. The Resultado counters feed the final report, and Rotular runs the same labelling
 * without the form.
 */
using Annotations;
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelteLor.Comun;
using System;
using System.Collections.Generic;
using System.Linq;
using Messages = Resources.Messages;

namespace MelteLor.Documentacion
{
    /// <summary>
    /// Vistas en Cortes y en Elevaciones: rotula cada vista con cortes o elevaciones.
    /// Pone el recuadro de cada ambiente cortado, los acabados, los vanos y las notas,
    /// y al final muestra un informe de lo rotulado, lo saltado y los avisos.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public partial class RotulosCortesCommand : ComandoSeguro
    {
        private const string Titulo = "Rótulos en cortes y elevaciones";
        private const double MetersToFeet = 3.280839895013123;
        /// <summary>
        /// Feet per millimetre (1/304.8); every millimetre threshold below is multiplied by it
        /// because Revit lengths are in feet.
        /// </summary>
        private const double MmToFeet = 0.0032808398950131233;
        private const string NombreTipo = "PB Rótulo 2.5 mm";
        private const string NombreCota = "PB Cota NTT";
        private const string Marca = "RotulosCortes";
        private const string MarcaVista = "RotulosCortesVista";

        /// <summary>
        /// Revit entry point; it passes on to the public overload so the same flow can run with
        /// only a UIApplication.
        /// </summary>
        protected override Result Ejecutar(ExternalCommandData commandData,
            ref string message, ElementSet elements)
        {
            return Ejecutar(commandData.Application, ref message);
        }

        /// <summary>
        /// Returns Cancelled when the license gate refuses, a form is closed or there are no views
        /// to label, and Failed when there is no project document or the transaction does not
        /// commit.
        /// </summary>
        public Result Ejecutar(UIApplication app, ref string message)
        {
            if (!LicenseGate.IsCommandAllowed(app, GetType(), true))
                return Result.Cancelled;

            Document doc = ModoPrueba.Documento(app);
            if (doc == null || doc.IsFamilyDocument)
            {
                message = Messages.ZU();
                return Result.Failed;
            }

            // La seleccion: las vistas elegidas y las que cuelgan de un viewport;
            // en modo de prueba, la lista de la replica.
            List<View> todas = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSection)).Cast<ViewSection>()
                .Where(v => v.CanBePrinted && !v.IsTemplate
                    && (v.ViewType == ViewType.Elevation || v.ViewType == ViewType.Section
                        || v.ViewType == ViewType.Detail))
                .Cast<View>()
                .OrderBy(v => v.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            // The two lists split todas by HasLabelPrefix, so together they cover every printable
            // non-template section, elevation and detail view without overlap.
            List<View> recibirRotulo = todas.Where(v => !HasLabelPrefix(v)).ToList();
            List<View> ampliados = todas.Where(HasLabelPrefix).ToList();
            // In test mode the selection comes from ModoPrueba.Seleccion; otherwise it comes from
            // the active UI document, and a missing one becomes an empty list.
            ICollection<ElementId> seleccion = ModoPrueba.Activo
                ? (ModoPrueba.Seleccion ?? new List<ElementId>())
                : app.ActiveUIDocument?.Selection.GetElementIds()
                    ?? new List<ElementId>();
            List<View> elegidas = new List<View>();
            foreach (ElementId id in seleccion)
            {
                Element el = doc.GetElement(id);
                // A selected viewport is resolved to the view it shows; any other element gives
                // null and is ignored.
                View vista = el as View ?? (el as Viewport is Viewport vp
                    ? doc.GetElement(vp.ViewId) as View : null);
                // The check by Id keeps one entry when both a view and its viewport are selected.
                if (vista != null && IsSectionView(vista) && !elegidas.Any(e => e.Id == vista.Id))
                    elegidas.Add(vista);
            }

            // Only test mode can set objetivo, trimmed and lower-cased from ModoPrueba.Valores;
            // otherwise it is Messages.bu().
            string objetivo = ModoPrueba.Activo
                && ModoPrueba.Valores.TryGetValue(Messages.BNA(), out string gr)
                ? gr.Trim().ToLowerInvariant() : Messages.bu();
            // With nothing selected and no prefixed views there is nothing to offer, unless
            // objetivo equals Messages.Jd(), which later forces the recibirRotulo group.
            if (elegidas.Count == 0 && ampliados.Count == 0
                && objetivo != Messages.Jd())
            {
                Aviso.Mostrar(Messages.aT(), Messages.bnr());
                return Result.Cancelled;
            }

            // In test mode the flag is read from ModoPrueba.Valores under the same key
            // PromptForOption uses; otherwise PromptForOption supplies it. The flag is passed on
            // to CollectRoomModel.
            bool plantas = ModoPrueba.Activo
                && ModoPrueba.Valores.TryGetValue(Messages.bjj(), out string pz)
                ? pz == Messages.akd() || pz.Equals(Messages.akD(), StringComparison.OrdinalIgnoreCase)
                : PromptForOption();
            PlantaAcabadosCommand.PlanModel an = PlantaAcabadosCommand
                .CollectRoomModel(doc, plantas);
            // Finishes with an empty Codigo are not counted; the count is used in the form text
            // and in its closing note.
            int acabados = an.Acabados.Count(x => x.Codigo.Length > 0);

            // opciones and grupos are filled in step, so the index picked in the option list is
            // the index into grupos.
            List<string> opciones = new List<string>();
            List<List<View>> grupos = new List<List<View>>();
            if (elegidas.Count > 0)
            {
                opciones.Add(string.Format(Messages.BwT(), elegidas.Count));
                grupos.Add(elegidas);
            }
            if (ampliados.Count > 0)
            {
                opciones.Add(string.Format(Messages.bnS(), ampliados.Count));
                grupos.Add(ampliados);
            }
            // The unprefixed group is offered when it is larger than the prefixed one or when
            // there are no prefixed views. For example, 3 unprefixed and 5 prefixed views leave it
            // out. This also guarantees that grupos is never empty.
            if (recibirRotulo.Count > ampliados.Count || ampliados.Count == 0)
            {
                opciones.Add(string.Format(Messages.bns(), recibirRotulo.Count));
                grupos.Add(recibirRotulo);
            }

            // Every control is later read back with the same Messages key it was created with, so
            // keys must match between creation and reading.
            Formulario f = new Formulario(
                Messages.aT(),
                Messages.bnT() + string.Format(Messages.bnt(), an.Ambientes.Count)
                + string.Format(Messages.bnU(), acabados));
            f.BotonAceptar = Messages.BmY();
            f.Opcion(Messages.Bia(), Messages.BrB(), opciones, 0, false);
            f.SiNo(Messages.jF(), Messages.bnu(), true);
            f.Seccion(Messages.aq());
            f.SiNo(Messages.XK(), Messages.bnV(), true);
            f.Opcion(Messages.iI(), Messages.bnv(),
                new[] { Messages.bnW(), Messages.Zz() }, 0, true);
            f.SiNo(Messages.bnw(), Messages.bnX(), true);
            f.Opcion(Messages.bnx(), Messages.bnY(),
                new[] { Messages.bny(), Messages.bnZ() }, 0, true);
            f.Seccion(Messages.aL());
            f.SiNo(Messages.jK(), Messages.bnz(), true);
            f.Opcion(Messages.BhX(), Messages.bOA(),
                new[] { Messages.bOa(), Messages.bOB() }, 0, true);
            f.SiNo(Messages.aSd(), Messages.bOb(), true);
            f.Nota(Messages.bOC() + (acabados == 0 ? Messages.bOc() : Messages.bu())
                + Messages.bOD() + (acabados == 0 ? Messages.bOd() : Messages.bu()));
            if (!f.Mostrar(app)) return Result.Cancelled;

            // The clamp keeps the pick inside grupos; the upper bound is at least 0 because grupos
            // always has an entry.
            int idx = ValueHelpers.Clamp(f.LeerOpcion(Messages.Bia()), 0, grupos.Count - 1);
            if (objetivo.Length > 0)
            {
                // A recognised objetivo appends its group and points idx at it, overriding the
                // user's pick. Any other value leaves forzadas null, and the pick stands.
                List<View> forzadas = objetivo == Messages.bOE() ? ampliados
                    : objetivo == Messages.Jd() ? recibirRotulo
                    : objetivo == Messages.abJ() || objetivo == Messages.aHZ() ? elegidas
                    : null;
                if (forzadas != null)
                { grupos.Add(forzadas); idx = grupos.Count - 1; }
            }
            List<View> vistas = grupos[idx];
            // A group can be empty, for example recibirRotulo when every view is prefixed, so this
            // stops before a transaction is opened.
            if (vistas.Count == 0)
            {
                Aviso.Mostrar(Messages.aT(), Messages.bOe());
                return Result.Cancelled;
            }

            // For each two-way option, index 0, the first choice listed on the form, means true.
            Opciones op = new Opciones
            {
                Ambientes = f.LeerSiNo(Messages.XK()),
                Acabados = f.LeerSiNo(Messages.jF()),
                EtiquetaHabitacion = f.LeerOpcion(Messages.iI()) == 0,
                Ntt = f.LeerSiNo(Messages.bnw()),
                CotaRevit = f.LeerOpcion(Messages.bnx()) == 0,
                Vanos = f.LeerSiNo(Messages.jK()),
                EtiquetaVanos = f.LeerOpcion(Messages.BhX()) == 0,
                Notas = f.LeerSiNo(Messages.aSd()),
            };

            Resultado res;
            // All views are labelled in one transaction, with SinAvisos set as the failures
            // preprocessor before Start. If Commit does not return Committed, the warnings
            // gathered so far are shown and Failed is returned.
            using (Transaction t = new Transaction(doc, Messages.bOF()))
            {
                FailureHandlingOptions fail = t.GetFailureHandlingOptions();
                fail.SetFailuresPreprocessor(new SinAvisos());
                t.SetFailureHandlingOptions(fail);
                t.Start();
                res = LabelAllViews(doc, vistas, op, an);
                if (t.Commit() != TransactionStatus.Committed)
                {
                    Informe.Mostrar(Messages.aT(), Messages.bOf(), res.Avisos);
                    return Result.Failed;
                }
            }

            // The summary lists at most 8 view names and appends Messages.Hl() when there are
            // more. The level-mark total adds the Revit and text variants, and optional parts fall
            // back to Messages.bu().
            string texto = string.Format(Messages.bOG(), res.Vistas.Count,
                    string.Join(Messages.gX(), res.Vistas.Take(8)),
                    res.Vistas.Count > 8 ? Messages.Hl() : Messages.bu())
                + string.Format(Messages.bOg(), res.Ambientes)
                + (res.ConEtiqueta > 0 ? string.Format(Messages.bOH(), res.ConEtiqueta) : Messages.bu())
                + Messages.bOh()
                + (res.Codigos.Sum() > 0 ? res.CodigosTexto() : Messages.PW())
                + string.Format(Messages.bOI(), res.NttRevit + res.NttTexto)
                + (res.NttRevit > 0 ? string.Format(Messages.bOi(), res.NttRevit) : Messages.bu())
                + string.Format(Messages.bOJ(), res.Vanos)
                + (res.VanosConEtiqueta > 0
                    ? string.Format(Messages.bOj(), res.VanosConEtiqueta) : Messages.bu())
                + string.Format(Messages.bOK(), res.Fachadas, res.Notas, res.Saltados.Count);
            // Details are ordered: deleted count, warnings, info, then up to 40 skipped entries,
            // again followed by Messages.Hl() when there are more.
            List<string> detalles = new List<string>();
            if (res.Borrados > 0)
                detalles.Add(string.Format(Messages.bOk(), res.Borrados));
            detalles.AddRange(res.Avisos);
            detalles.AddRange(res.Info);
            if (res.Saltados.Count > 0)
                detalles.Add(string.Format(Messages.bOL(), res.Saltados.Count,
                    string.Join(Messages.HL(), res.Saltados.Take(40)),
                    res.Saltados.Count > 40 ? Messages.Hl() : Messages.bu()) + Messages.bOl());
            // In test mode the same summary text is also logged through ModoPrueba.Registrar.
            if (ModoPrueba.Activo)
                ModoPrueba.Registrar(Messages.bOM() + texto);
            Informe.Mostrar(Messages.aT(), texto, detalles);
            return Result.Succeeded;
        }

        /// <summary>
        /// Vistas de corte, elevación y detalle que no son plantillas.
        /// </summary>
        private static bool IsSectionView(View vista)
        {
            // Uses the same view types as the collector in Ejecutar, and also serves to filter
            // views passed to LabelAllViews from other callers.
            return vista is ViewSection && !vista.IsTemplate
                && (vista.ViewType == ViewType.Section || vista.ViewType == ViewType.Elevation
                    || vista.ViewType == ViewType.Detail);
        }

        private static bool HasLabelPrefix(View vista)
        {
            // Ordinal, case-sensitive comparison against two name prefixes taken from Messages.
            return vista.Name.StartsWith(Messages.Byo(), StringComparison.Ordinal)
                || vista.Name.StartsWith(Messages.ByP(), StringComparison.Ordinal);
        }

        private static bool PromptForOption()
        {
            // Builds a form with one yes/no control (default false) under the key bjj and reads
            // that control back; any exception while doing so gives false.
            try
            {
                Formulario f = new Formulario(Messages.bjG(), Messages.bu());
                f.SiNo(Messages.bjj(), Messages.bu(), false);
                return f.LeerSiNo(Messages.bjj());
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Rotula las vistas dadas, leyendo antes los ambientes y acabados.
        /// </summary>
        /// <param name="op">
        /// Opciones, o <c>null</c> para las de por defecto.
        /// </param>
        public static Resultado Rotular(Document doc, IList<View> vistas,
            Opciones op = null)
        {
            // If reading the room model throws, the message becomes a warning and labelling
            // continues with a null model; CutSession then gets no finishes, and no cut boxes are
            // built.
            PlantaAcabadosCommand.PlanModel ambientes = null;
            List<string> avisosAmbientes = new List<string>();
            try
            {
                ambientes = PlantaAcabadosCommand.CollectRoomModel(doc, PromptForOption());
            }
            catch (Exception ex)
            {
                avisosAmbientes.Add(Messages.bOm() + ex.Message + Messages.GS());
            }
            // A null op means the default Opciones.
            Resultado r = LabelAllViews(doc, vistas, op
                ?? new Opciones(), ambientes);
            // Room-model warnings go first so they lead the report.
            r.Avisos.InsertRange(0, avisosAmbientes);
            return r;
        }

        /// <summary>
        /// Any exception ends up in Avisos, so callers always get a Resultado, possibly partial.
        /// Creating and deleting elements needs an open transaction: Ejecutar opens one, but
        /// Rotular does not, so its caller must.
        /// </summary>
        internal static Resultado LabelAllViews(Document doc, IList<View> vistas, Opciones op,
            PlantaAcabadosCommand.PlanModel an)
        {
            Resultado r = new Resultado();
            try
            {
                List<Level> niveles = new FilteredElementCollector(doc)
                    .OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
                // Without levels the method returns before anything is created.
                if (niveles.Count == 0)
                {
                    r.Avisos.Add(Messages.bON());
                    return r;
                }
                // Picks the level whose elevation is closest to zero; for example, with levels at
                // -3, 0.5 and 4 it picks 0.5.
                Level nivel0 = niveles.OrderBy(l => Math.Abs(l.Elevation)).First();
                CutSession sesion = new CutSession(doc, op, an, r, nivel0);

                View3D muestra3D = null;
                try
                {
                    // The temporary 3D view is the basis for DimensionState. The document is
                    // regenerated after the view is created and before it is used.
                    muestra3D = CreateIsometricView(doc);
                    doc.Regenerate();
                    // If no 3D view could be made, RoomState stays null. IsWallAtSide then assumes
                    // walls on both sides, HasWallBehind returns false, and floor and ceiling come
                    // only from room data.
                    if (muestra3D != null)
                        sesion.RoomState = new DimensionState(doc, muestra3D);
                    else
                        r.Avisos.Add(Messages.bOn());
                    sesion.TNormal = GetOrCreateNoteType(doc, false);
                    sesion.TNegrita = GetOrCreateNoteType(doc, true);
                    sesion.Edificio = ElevacionesCommand.CajasDelEdificio(doc, sesion.BaseElevation);
                    foreach (View v in vistas)
                    {
                        // Invalid or non-section entries are skipped. The per-view catch keeps one
                        // failing view from stopping the rest.
                        if (v == null || !v.IsValidObject || !IsSectionView(v)) continue;
                        try { LabelView(sesion, v); }
                        catch (Exception ex) { r.Avisos.Add(Messages.bOO() + v.Name + Messages.Sh() + ex.Message); }
                    }
                }
                finally
                {
                    // The temporary view is deleted even when labelling throws; a failed delete is
                    // ignored so it cannot hide the result.
                    if (muestra3D != null)
                    {
                        try { doc.Delete(muestra3D.Id); }
                        catch (Exception) { }
                    }
                }
                if (r.SinCodigo > 0)
                    r.Info.Add(string.Format(Messages.bOo(), r.SinCodigo));
                // This note is added only when a room model exists, none of its finishes has a
                // code, and at least one room was labelled.
                if (an != null && an.Acabados.All(x => string.IsNullOrWhiteSpace(x.Codigo))
                    && r.Ambientes > 0)
                    r.Info.Add(Messages.bOP());
            }
            catch (Exception ex)
            {
                r.Avisos.Add(Messages.bOp() + ex.Message);
            }
            return r;
        }

        /// <summary>
        /// Borra los rótulos anteriores de la vista, le pone los rótulos de los
        /// ambientes cortados y los acabados, y guarda lo creado.
        /// </summary>
        private static void LabelView(CutSession sesion, View vista)
        {
            // Solo vistas verticales: la dirección de vista y la derecha son horizontales.
            if (Math.Abs(vista.ViewDirection.Z) > 0.001
                || Math.Abs(vista.RightDirection.Z) > 0.001)
            {
                // A view whose direction or right axis tilts more than 0.001 in Z is reported and
                // left untouched.
                sesion.Res.Avisos.Add(Messages.bOQ()
                    + vista.Name + Messages.bOq());
                return;
            }
            // Deleting what the previous run stored first means a rerun replaces labels instead of
            // duplicating them.
            sesion.Res.Borrados += DeleteStoredElements(sesion.Doc, vista);
            ViewContext contexto = new ViewContext(sesion.Doc, vista);
            contexto.CollectElements();

            bool rotulado = false;
            // Elevations skip cut boxes and both plateau calls and go straight to PlaceSpanLabels.
            if (vista.ViewType != ViewType.Elevation)
            {
                // Cut boxes are built only when a room model exists and either room or finish
                // labels are requested.
                List<CutBox> cajas = sesion.Finishes != null && (sesion.Options.Ambientes || sesion.Options.Acabados)
                    ? CollectCutBoxes(sesion, contexto) : new List<CutBox>();
                if (cajas.Count > 0)
                {
                    rotulado = true;
                    contexto.CollectModelObstacles();
                    contexto.BoundingRect(cajas.Select(d => (d.Face.Contorno, d.FloorZ, d.CeilingZ)));
                    if (ModoPrueba.Activo)
                        ModoPrueba.Registrar(string.Format(Messages.bOR(), vista.Name, contexto.NMuebles));
                    BuildLabelPlacements(sesion, contexto, cajas);
                }
                // When FindTopPlateau returns true the view counts as labelled; PlaceTopLevelMark
                // runs only when Ntt is enabled, reusing zSuelo and cercos.
                if (FindTopPlateau(sesion, contexto, out double zSuelo, out List<(double zD, Reference pared, XYZ cara)> cercos))
                {
                    rotulado = true;
                    if (sesion.Options.Ntt) PlaceTopLevelMark(sesion, contexto, zSuelo, cercos);
                }
            }
            // PlaceSpanLabels runs only when neither the cut boxes nor FindTopPlateau labelled the
            // view.
            if (!rotulado) PlaceSpanLabels(sesion, contexto);
            // Storing what was created is what lets DeleteStoredElements clear it on the next run.
            StoreViewElements(vista, contexto.Creados);
            sesion.Res.Vistas.Add(vista.Name);
        }

        /// <summary>
        /// El recuadro de cada ambiente cortado, en coordenadas horizontales de la
        /// vista y de cota: de los tramos que el corte parte en cada ambiente se
        /// escoge el mayor dentro del recorte.
        /// </summary>
        private static List<CutBox> CollectCutBoxes(CutSession sesion, ViewContext contexto)
        {
            List<CutBox> r = new List<CutBox>();
            double mm1 = contexto.MmScale;
            foreach (PlantaAcabadosCommand.RoomInfo x in sesion.Finishes.Ambientes)
            {
                if (x.Contorno.Count == 0) continue;
                // Rooms lying wholly above or below the crop's vertical range are skipped.
                if (x.ZTope < contexto.Recorte.MinY || x.BaseElevation > contexto.Recorte.MaxY) continue;

                List<double> cortes = new List<double>();
                foreach (List<XYZ> poli in x.Contorno)
                    for (int i = 0; i < poli.Count; i++)
                    {
                        XYZ p1 = poli[i], p2 = poli[(i + 1) % poli.Count];
                        // d1 and d2 are the signed distances of an edge's ends from the cut plane.
                        // A sign change means the edge crosses it, at fraction d1/(d1-d2); for
                        // example, d1 = 2 and d2 = -1 give 2/3 of the way from p1.
                        double d1 = p1.DotProduct(contexto.ViewNormal) - contexto.DCorte,
                            d2 = p2.DotProduct(contexto.ViewNormal) - contexto.DCorte;
                        if ((d1 > 0) != (d2 > 0))
                            cortes.Add(contexto.ProjectToRight(p1 + (p2 - p1) * (d1 / (d1 - d2))));
                    }
                // Fewer than two crossings cannot bound a span.
                if (cortes.Count < 2) continue;
                cortes.Sort();
                double ini = 0, fin = 0;
                bool cortaIzq = false, cortaDer = false;
                // Sorted crossings are taken in pairs as spans inside the room, clipped to the
                // crop, and the longest is kept. For example, crossings 1, 4, 6, 12 with a crop of
                // 0..10 give spans of 3 and 4, so [6,10] is chosen with cortaDer true.
                for (int i = 0; i + 1 < cortes.Count; i += 2)
                {
                    double u0 = Math.Max(cortes[i], contexto.Recorte.MinX),
                        u1 = Math.Min(cortes[i + 1], contexto.Recorte.MaxX);
                    if (u1 - u0 > fin - ini)
                    { ini = u0; fin = u1; cortaIzq = cortes[i] < contexto.Recorte.MinX; cortaDer = cortes[i + 1] > contexto.Recorte.MaxX; }
                }
                // The minimum width is the larger of 500 mm and 14 times mm1. Spans wider than 50
                // mm but below that minimum are reported as skipped; narrower ones are dropped
                // silently.
                if (fin - ini < Math.Max(MmToFeet * 500, 14 * mm1))
                {
                    if (fin - ini > MmToFeet * 50)
                        sesion.Res.Saltados.Add(contexto.View.Name + Messages.gH()
                            + x.Nombre + Messages.bOr());
                    continue;
                }

                // The ceiling is first set at least 2000 mm above the room base.
                CutBox d = new CutBox { Face = x, SideStart = ini, SideEnd = fin, FloorZ = x.BaseElevation, CeilingZ = Math.Max(x.ZTope, x.BaseElevation + 2000 * MmToFeet) };
                // El piso y el techo reales en el centro del tramo, cuando el modelo
                // los da dentro de un margen razonable.
                double xv = d.MidCoordinate;
                if (sesion.RoomState != null)
                {
                    // The floor is sought downward from 1000 mm above the base and accepted only
                    // if it lies between 300 mm below and 600 mm above the base.
                    ReferenceWithContext rp = DimensionState.FindNearestOrNull(sesion.RoomState.Piso, contexto.PointAtCutDepth(xv, x.BaseElevation + 1000 * MmToFeet), -XYZ.BasisZ);
                    if (rp != null)
                    {
                        double zP = rp.GetReference().GlobalPoint.Z;
                        if (zP >= x.BaseElevation - 300 * MmToFeet && zP <= x.BaseElevation + 600 * MmToFeet) d.FloorZ = zP;
                    }
                    // The ceiling is sought upward from 500 mm above the chosen floor and accepted
                    // only if it is at least 1500 mm above the floor.
                    ReferenceWithContext rt = DimensionState.FindNearestOrNull(sesion.RoomState.Techo,
                        contexto.PointAtCutDepth(xv, d.FloorZ + 500 * MmToFeet), XYZ.BasisZ);
                    if (rt != null)
                    {
                        double zT = rt.GetReference().GlobalPoint.Z;
                        if (zT >= d.FloorZ + 1500 * MmToFeet) d.CeilingZ = zT;
                    }
                }
                // Boxes less than 1000 mm tall are discarded.
                if (d.Alto < 1000 * MmToFeet) continue;
                // A side cut by the crop edge is never marked as walled.
                d.LeftSide = !cortaIzq && IsWallAtSide(sesion, contexto, d, -1);
                d.RightSide = !cortaDer && IsWallAtSide(sesion, contexto, d, 1);
                // The wall behind is checked only when neither side has a wall.
                if (!d.LeftSide && !d.RightSide) d.Fondo = HasWallBehind(sesion, contexto, d);
                r.Add(d);
            }
            return r;
        }

        /// <summary>
        /// ¿Hay pared al lado del recuadro? A varias alturas de la franja se busca
        /// la cara más cercana, a una distancia parecida a la del centro al borde.
        /// </summary>
        private static bool IsWallAtSide(CutSession sesion, ViewContext contexto, CutBox d, int v)
        {
            // With no RoomState the answer is always true.
            if (sesion.RoomState == null) return true;
            // wDer is the distance from MidCoordinate to the edge on side v. For example, with
            // SideStart 0 and MidCoordinate 2, a wall found 2.2 ft to the left differs by 0.2 ft
            // (about 61 mm), which is under 120 mm, so it counts.
            double wDer = v < 0 ? d.MidCoordinate - d.SideStart : d.SideEnd - d.MidCoordinate;
            // Three heights within the box are tried in turn, mid-height first, and the first wall
            // at a matching distance answers true.
            foreach (double h in new[] { 0.5, 0.25, 0.85 })
            {
                ReferenceWithContext rc = DimensionState.FindNearestOrNull(
                    sesion.RoomState.Muro, contexto.PointAtCutDepth(d.MidCoordinate, d.FloorZ + h * d.Alto), contexto.RightAxis * v);
                if (rc != null && Math.Abs(rc.Proximity - wDer) < 120 * MmToFeet)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// ¿Hay pared al fondo del ambiente, en la dirección contraria a la vista?
        /// </summary>
        private static bool HasWallBehind(CutSession sesion, ViewContext contexto, CutBox d)
        {
            if (sesion.RoomState == null) return false;
            ReferenceWithContext rc = DimensionState.FindNearestOrNull(
                sesion.RoomState.Muro, contexto.PointAtCutDepth(d.MidCoordinate, d.FloorZ + 0.5 * d.Alto), -contexto.ViewNormal);
            // A wall behind counts only within 30 m of the cut point.
            return rc != null && rc.Proximity < 30000 * MmToFeet;
        }

        /// <summary>
        /// Prepara los rótulos de los ambientes y de los acabados de cada recuadro,
        /// calcula sus cajas y los coloca: primero los de ambientes, luego los de acabados.
        /// </summary>
        private static void BuildLabelPlacements(CutSession sesion, ViewContext contexto, List<CutBox> cajas)
        {
            List<LabelPlacement> VA = new List<LabelPlacement>();
            List<LabelPlacement> FO = new List<LabelPlacement>();
            // Boxes are taken left to right, so labels are listed in the order they appear along
            // the view.
            foreach (CutBox d in cajas.OrderBy(d => d.SideStart))
            {
                // Each label area is inset by MmScale on every side of the cut box.
                LabelRect caja = new LabelRect(d.SideStart + contexto.MmScale, d.FloorZ + contexto.MmScale, d.SideEnd - contexto.MmScale, d.CeilingZ - contexto.MmScale);
                if (sesion.Options.Ambientes)
                {
                    LabelPlacement etiqueta = BuildRoomLabel(sesion, contexto, d, caja);
                    if (etiqueta != null) VA.Add(etiqueta);
                }
                if (sesion.Options.Acabados) FO.AddRange(BuildBandLabels(sesion, contexto, d, caja));
            }
            if (VA.Count + FO.Count == 0) return;
            // Relative boxes are computed over room and finish labels together; room labels are
            // then placed before finish labels.
            ComputeRelativeBoxes(contexto, VA.Concat(FO).ToList());
            foreach (LabelPlacement etiqueta in VA) PlaceLabel(sesion, contexto, etiqueta);
            foreach (LabelPlacement etiqueta in FO) PlaceLabel(sesion, contexto, etiqueta);
        }
    }
}
