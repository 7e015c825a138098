/*
 * Builds isometric plumbing drawings in drafting views from the model's pipes. Ejecutar collects
 * the pipes (the selected ones, or the whole model), groups them by piping system type with
 * Clasificar, and asks the user for options through a Formulario. It then walks each pipe's end
 * connectors through ExtraerTubos, Nudo, ExtraerAccesorio and ExtraerAparato to fill every
 * PipingSystemGroup with segments, fittings and fixtures. Systems are gathered into DrawingGroup
 * instances, and IsometricoSolver turns each group into 2D geometry. All views are created and
 * drawn in one transaction, with a single StyleCache supplying line styles, patterns and the solid
 * fill type. Problems never stop the run: they go into the avisos list, which is shown with the
 * final summary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MelteLor.Comun;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Messages = Resources.Messages;

namespace MelteLor.Isometrico
{
    /// <summary>
    /// Genera el isométrico sanitario de la selección (o de todos los sistemas) como
    /// vista de dibujo: los tubos y sus aparatos los dibuja el propio comando como
    /// líneas y anotaciones de detalle.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public partial class IsometricoSanitarioCommand : ComandoSeguro
    {
        public const string Titulo = "Isométrico sanitario";
        public const string PrefijoVista = "MelteLor - Isométrico ";
        // Estilos de línea (subcategorías de «Líneas») que dibuja el comando.
        public const string EstiloGuia = "MelteLor Guía";
        public const string EstiloAparatos = "MelteLor Aparatos";
        public const string EstiloSimbolos = "MelteLor Símbolos";
        // Relleno sólido negro de la capa de símbolos.
        public const string TipoRellenoNegro = "MelteLor - Sólido negro";

        // Marco de referencia del escalado, en mm sobre lámina: el ancho y el alto
        // útiles y el margen.
        private const double MarcoAnchoMm = 380.0;
        /// <summary>
        /// Together with the width, these bound the automatic scale choice. The summary also uses
        /// them to warn when a drawing does not fit, and it accepts the drawing in either
        /// orientation.
        /// </summary>
        private const double MarcoAltoMm = 250.0;
        private const double MargenMm = 30.0;

        // Escalas que ofrece el formulario, en el orden en que aparecen al usuario.
        private static readonly int[] Escalas = { 25, 50, 75 };

        /// <summary>
        /// Entry point from the base command. It checks the license gate for this command type
        /// first and returns Cancelled without touching the document when the gate refuses.
        /// Otherwise it delegates to the reusable overload, and the element set is not used.
        /// </summary>
        protected override Result Ejecutar(ExternalCommandData commandData,
            ref string message, ElementSet elements)
        {
            if (!global::App.Icons.LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true)) return Result.Cancelled;
            return Ejecutar(commandData.Application, ref message);
        }

        /// <summary>Punto de entrada reutilizable del comando.</summary>
        public Result Ejecutar(UIApplication app, ref string message)
        {
            // The command needs project pipes, levels and drafting views, so it fails with a
            // message when no document is open or when the document is a family.
            UIDocument uidoc = app.ActiveUIDocument;
            if (uidoc == null) { message = Messages.NoHayDocumento(); return Result.Failed; }
            Document doc = uidoc.Document;
            if (doc.IsFamilyDocument) { message = Messages.IsoEnFamilia(); return Result.Failed; }

            // All pipes of the model are collected even when there is a selection. An empty model
            // exits early, and this list is the source whenever the selection holds no pipes.
            List<Pipe> todosTubos = new FilteredElementCollector(doc)
                .OfClass(typeof(Pipe)).Cast<Pipe>().ToList();
            if (todosTubos.Count == 0) { Aviso.Mostrar(Messages.TituloIsoSanitario(), Messages.IsoSanNoTubos()); return Result.Cancelled; }

            // Any drafting view family type will do: the first one found is used for every view
            // created later. Without one nothing can be drawn, so the command cancels.
            ViewFamilyType tipoVista = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(v => v.ViewFamily == ViewFamily.Drafting);
            if (tipoVista == null) { Aviso.Mostrar(Messages.TituloIsoSanitario(), Messages.IsoSanNoTipoVista()); return Result.Cancelled; }

            // Si hay tubos seleccionados, sólo esos; si no, todo el modelo.
            List<Element> seleccion = uidoc.Selection.GetElementIds()
                .Select(doc.GetElement).Where(e => e != null).ToList();
            // Selected fixtures are kept apart so that those no pipe reaches can still be attached
            // to a system later, and only instances that BuscarSumidero accepts are kept.
            // Selection mode depends on selected pipes alone, so a selection of fixtures only
            // falls back to the whole model.
            List<Pipe> tubosSel = seleccion.OfType<Pipe>().ToList();
            List<FamilyInstance> aparatosSel = seleccion.OfType<FamilyInstance>()
                .Where(BuscarSumidero).ToList();
            bool porSeleccion = tubosSel.Count > 0;

            // The systems come back sorted by class and name, and that order sets the checkbox
            // order in the form and the order of the drawing groups.
            List<PipingSystemGroup> sistemas = Clasificar(doc, porSeleccion ? tubosSel : todosTubos);
            List<Level> niveles = new FilteredElementCollector(doc)
                .OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.ProjectElevation).ToList();
            // Counts the distinct reference levels of the pipes in play, and pipes with no level
            // count together under -1. Example: pipes on two levels plus one pipe without a level
            // give 3. Marking levels is pre-ticked only when the count is above one.
            int totalNiveles = (porSeleccion ? tubosSel : todosTubos)
                .Select(t => t.ReferenceLevel?.Id.Value ?? -1L).Distinct().Count();

            Formulario f = new Formulario(Messages.TituloIsoSanitario(), Messages.IsoSanTituloForm());
            f.BotonAceptar = Messages.BtnGenerar();
            f.Seccion(Messages.IsoSanSistemasSecc());

            // In selection mode the systems are only listed in a note. No checkboxes and no level
            // filter are offered, and those options are read back only in the whole-model branch
            // further down.
            if (porSeleccion)
            {
                f.Nota(string.Format(Messages.IsoSanSelNota(), tubosSel.Count) +
                    string.Join(Messages.SepLista(), sistemas.Select(c =>
                        string.Format(Messages.IsoSanSistemaTramos(), c.Nombre, c.Tubos.Count))) + Messages.FinalFrase());
            }
            else
            {
                f.Nota(Messages.IsoSanSelTituloNota());
                // Adds one checkbox per system, keyed by ClaveSis. Water and drainage classes
                // start ticked and every other class starts unticked.
                foreach (PipingSystemGroup c in sistemas)
                    f.SiNo(ClaveSis(c), string.Format(Messages.IsoSanTramosAp(), c.Nombre, c.Tubos.Count),
                        c.Clase == ClaseSistema.Agua || c.Clase == ClaseSistema.Desague);
                // The "all levels" entry comes first, so the index read back later is one higher
                // than the matching index in niveles.
                f.Opcion(Messages.IsoSanNivelParam(), Messages.IsoSanNivelHelp(),
                    new[] { Messages.IsoSanNivelTodos() }
                        .Concat(niveles.Select(n => n.Name)).ToList(), 0, true);
            }
            // With joining on, ClaveGrupo puts hot and cold water in one view and drainage and
            // vent in another.
            f.SiNo(Messages.IsoSanJuntarParam(), Messages.IsoSanJuntarHelp(), true);

            f.Seccion(Messages.IsoSanDibujoSecc());
            // Option index 1 means centimetres, and any other index means millimetres.
            f.Opcion(Messages.IsoSanUnidadParam(), Messages.IsoSanUnidadHelp(),
                new[] { Messages.UnidMilimetros(), Messages.UnidCentimetros() }, 0, true);
            // Index 0 is the automatic orientation and 1 to 3 are the fixed ones. The value read
            // back is clamped to 0..3 and passed to the solver as Giro.
            f.Opcion(Messages.IsoSanOrientacionParam(), Messages.IsoSanOrientacionHelp(),
                new[] { Messages.IsoSanOrAuto(), Messages.IsoSanOrDerIzq(), Messages.IsoSanOrIzqDer(), Messages.IsoSanOrArribaAbajo() }, 0, true);
            // Index 0 lets the solver choose the scale, and indexes 1 to 3 pick the entries of
            // Escalas in the same order.
            f.Opcion(Messages.IsoSanEscalaParam(), Messages.IsoSanEscalaHelp(),
                new[] { Messages.IsoSanEsAuto(), Messages.Iso25(), Messages.Iso50(), Messages.Iso75() }, 0, true);
            f.Tipo<TextNoteType>(Messages.IsoSanTipoTextoParam(),
                Messages.IsoSanTipoTextoHelp(), doc, null,
                Messages.IsoSanTipoTextoRef());
            // First numeric field; its default is the value of MargenMm. It is read back as
            // largoMinCm, converted with Unidades.Cm and passed as LargoMinimoRotulo.
            f.Numero(Messages.IsoSanTamTextoParam(), Messages.IsoSanTamTextoHelp(),
                MargenMm, Messages.IsoSanUnidadCm());
            // Second numeric field, defaulting to 15. It is read back as juntarCm and passed to
            // the solver as ToleranciaUnion after conversion.
            f.Numero(Messages.IsoSanAnchoTextoParam(), Messages.IsoSanAnchoTextoHelp(),
                15.0, Messages.IsoSanUnidadCm());
            f.SiNo(Messages.IsoSanAparatosParam(), Messages.IsoSanAparatosHelp(), true);
            f.SiNo(Messages.IsoSanAccesoriosParam(), Messages.IsoSanAccesoriosHelp(), true);
            f.SiNo(Messages.IsoSanFlechasParam(), Messages.IsoSanFlechasHelp(), true);
            f.SiNo(Messages.IsoSanMontantesParam(), Messages.IsoSanMontantesHelp(), true);
            // Level marks start ticked only when the pipes in play span more than one level value.
            f.SiNo(Messages.IsoSanMarcarNivelesParam(), Messages.IsoSanMarcarNivelesHelp(), totalNiveles > 1);
            f.SiNo(Messages.IsoSanLongitudesParam(), Messages.IsoSanLongitudesHelp(), false);
            f.SiNo(Messages.IsoSanLlavesRamalParam(), Messages.IsoSanLlavesRamalHelp(), false);
            f.SiNo(Messages.IsoSanLeyendaParam(), Messages.IsoSanLeyendaHelp(), true);
            f.SiNo(Messages.IsoSanAbrirParam(), Messages.IsoSanAbrirHelp(), true);
            f.Nota(Messages.IsoSanNota());
            // Cancelling the form ends the command before any extraction and before any
            // transaction is opened.
            if (!f.Mostrar(app)) return Result.Cancelled;

            double largoMinCm = f.LeerNumero(Messages.IsoSanTamTextoParam());
            double juntarCm = f.LeerNumero(Messages.IsoSanAnchoTextoParam());
            // Both numbers are checked before anything is extracted. The first must lie between 0
            // and 1000 and the second between 0 and 100, bounds included; any other value cancels
            // the command with a warning.
            if (largoMinCm < 0 || largoMinCm > 1000 || juntarCm < 0 || juntarCm > 100)
            {
                Aviso.Mostrar(Messages.TituloIsoSanitario(), Messages.IsoSanToleranciaFuera());
                return Result.Cancelled;
            }
            // Un cancelado en el selector de tipo de texto se lee como null y se para
            // aquí, no dentro de la transacción.
            TextNoteType tipoTexto = f.LeerTipo<TextNoteType>(Messages.IsoSanTipoTextoParam());
            if (tipoTexto == null)
            { Aviso.Mostrar(Messages.TituloIsoSanitario(), Messages.IsoSanSinTipoTexto()); return Result.Cancelled; }
            // nivelVista stays null in selection mode and when "all levels" is chosen. It later
            // decides whether the view name gets a level suffix.
            Level nivelVista = null;
            string tituloSubtitulo;
            if (porSeleccion)
            {
                // The subtitle is the level name when every selected pipe that has a level shares
                // the same one; otherwise the "several levels" text is used. Pipes without a level
                // are ignored here.
                List<string> nombresSel = tubosSel
                    .Select(t => t.ReferenceLevel?.Name).Where(n => n != null)
                    .Distinct().ToList();
                tituloSubtitulo = nombresSel.Count == 1 ? nombresSel[0] : Messages.IsoSanVariosNiveles();
            }
            else
            {
                // Only systems whose checkbox stayed ticked go on. The keys must match those built
                // by ClaveSis when the form was filled.
                sistemas = sistemas.Where(c => f.LeerSiNo(ClaveSis(c))).ToList();
                if (sistemas.Count == 0)
                { Aviso.Mostrar(Messages.TituloIsoSanitario(), Messages.IsoSanNoSeleccionaSist()); return Result.Cancelled; }
                // Example: option 0 gives -1, which means all levels and a null nivelVista; option
                // 2 gives index 1, the second level by project elevation.
                int indNivel = f.LeerOpcion(Messages.IsoSanNivelParam()) - 1; // 0 = todos
                nivelVista = indNivel >= 0 && indNivel < niveles.Count ? niveles[indNivel] : null;
                tituloSubtitulo = nivelVista?.Name ?? Messages.IsoSanNivelTodos();
                if (nivelVista != null)
                {
                    // The level filter replaces each group's pipe list in place, so pipes on other
                    // levels are never extracted. Systems left empty are dropped, and if none
                    // remain the command cancels and names the level.
                    foreach (PipingSystemGroup c in sistemas)
                    {
                        List<Pipe> delNivel = c.Tubos
                            .Where(t => t.ReferenceLevel?.Id == nivelVista.Id).ToList();
                        c.Tubos.Clear();
                        c.Tubos.AddRange(delNivel);
                    }
                    sistemas = sistemas.Where(c => c.Tubos.Count > 0).ToList();
                    if (sistemas.Count == 0)
                    {
                        Aviso.Mostrar(Messages.TituloIsoSanitario(),
                            Messages.IsoSanSinTramos() + nivelVista.Name + Messages.FinalFrase());
                        return Result.Cancelled;
                    }
                }
            }
            UnidadDiametro modoUnidad = f.LeerOpcion(Messages.IsoSanUnidadParam()) == 1
                ? UnidadDiametro.Centimetros : UnidadDiametro.Milimetros;
            // Clamp keeps the orientation within 0..3 whatever index the form returns.
            int giro = global::Annotations.ValueHelpers.Clamp(f.LeerOpcion(Messages.IsoSanOrientacionParam()), 0, 3);
            int escalaElegida = f.LeerOpcion(Messages.IsoSanEscalaParam());
            // The text height comes from the chosen type's parameter. A missing or non-positive
            // value falls back to a fixed height, so the solver never sizes labels with zero.
            double altoTexto = tipoTexto.get_Parameter(BuiltInParameter.TEXT_SIZE)?.AsDouble() ?? 0.0;
            if (altoTexto <= 0) altoTexto = 0.008202099737532808;
            // A missing or non-positive width factor falls back to 1, which is plain width.
            double anchoRelativo = tipoTexto.get_Parameter(
                BuiltInParameter.TEXT_WIDTH_SCALE)?.AsDouble() ?? 1.0;
            if (anchoRelativo <= 0) anchoRelativo = 1.0;
            bool conAccesorios = f.LeerSiNo(Messages.IsoSanAccesoriosParam());

            // Levels are turned into NivelIso records (name, project elevation and elevation), so
            // the solver receives plain values instead of model elements.
            List<NivelIso> nivelesIso = niveles
                .Select(n => new NivelIso(n.Name, n.ProjectElevation, n.Elevation)).ToList();

            // Una pasada al modelo: extraer la topología de cada sistema.
            List<string> avisos = new List<string>();
            // alcanzados gathers the ids of fixtures that Nudo reached through the network. It is
            // shared by all systems, so the selection pass below can tell which selected fixtures
            // still lack a system.
            HashSet<long> alcanzados = new HashSet<long>();
            // Every system is extracted before any grouping, because grouping skips systems that
            // produced no segments.
            foreach (PipingSystemGroup cat in sistemas)
                ExtraerTubos(cat, niveles, avisos, alcanzados);

            // Aparatos seleccionados que ningún tubo alcanzó: se busca el sistema al
            // que conectan y, si no hay ninguno, se avisa.
            if (porSeleccion)
                foreach (FamilyInstance fi in aparatosSel)
                {
                    // For each unreached selected fixture, every piping connector is checked. The
                    // fixture is added to each chosen system whose type id equals the connector's
                    // system type, with node -1 because no pipe end led to it. A connector whose
                    // system cannot be read compares as the invalid id, so it matches only a group
                    // whose own type id is invalid.
                    if (alcanzados.Contains(fi.Id.Value)) continue;
                    bool marcado = false;
                    foreach (Connector cn in Conectores(fi))
                    {
                        if (cn.Domain != Domain.DomainPiping) continue;
                        ElementId tipoSis = ElementId.InvalidElementId;
                        try { tipoSis = cn.MEPSystem?.GetTypeId() ?? ElementId.InvalidElementId; }
                        catch { }
                        PipingSystemGroup otro = sistemas.FirstOrDefault(c => c.TipoId == tipoSis);
                        if (otro != null) { ExtraerAparato(otro, fi, cn.Origin, -1, niveles); marcado = true; }
                    }
                    // A fixture that no chosen system matches is reported with its id and family
                    // name.
                    if (!marcado)
                        avisos.Add(string.Format(Messages.IsoSanAparatoSinSistema(),
                            fi.Id.Value, fi.Symbol.FamilyName));
                }

            // Groups are found by recomputing the key of each group's first system. Systems that
            // produced no segments never open or join a group.
            bool juntar = f.LeerSiNo(Messages.IsoSanJuntarParam());
            var grupos = new List<DrawingGroup>();
            foreach (PipingSystemGroup c in sistemas.Where(c => c.Tramos.Count > 0))
            {
                string grupo = ClaveGrupo(c, juntar);
                DrawingGroup g = grupos.FirstOrDefault(x => ClaveGrupo(x.Sistemas[0], juntar) == grupo);
                if (g == null) grupos.Add(g = new DrawingGroup());
                g.Sistemas.Add(c);
            }
            foreach (DrawingGroup g in grupos)
            {
                // Segments and fixtures of every system in the group are pooled. Fittings are
                // deduplicated by element id because one fitting can be reached from pipes of two
                // systems, and they are left out entirely when the fittings option is off.
                var tramos = g.Sistemas.SelectMany(s => s.Tramos).ToList();
                var aparatos = g.Sistemas.SelectMany(s => s.Aparatos.Values).ToList();
                var accesorios = conAccesorios
                    ? g.Sistemas.SelectMany(s => s.Accesorios.Values).GroupBy(a => a.Id)
                        .Select(gr => gr.First()).ToList()
                    : new List<AccesorioIso>();
                // Form options 1 to 3 pick Escalas[option - 1], so option 2 gives 50. Option 0, or
                // any value out of range, lets the solver choose from Escalas using every segment
                // end point, the orientation, and the sheet frame and margin.
                g.Escala = escalaElegida >= 1 && escalaElegida <= Escalas.Length
                    ? Escalas[escalaElegida - 1]
                    : IsometricoSolver.EscalaQueEntra(tramos.SelectMany(t => new[] { t.PointA, t.PointB }),
                        giro, Escalas, MarcoAnchoMm, MarcoAltoMm, MargenMm);
                CultureInfo es = CultureInfo.GetCultureInfo(Messages.CultIso());
                // Arrows are drawn only when the option is on and the solver says at least one
                // class in the group carries arrows. The title upper-cases the system names with
                // the culture named by the messages.
                var opciones = new OpcionesIso
                {
                    Giro = giro,
                    Escala = g.Escala,
                    AltoTexto = altoTexto,
                    FactorAncho = anchoRelativo,
                    LargoMinimoRotulo = global::MelteLor.Comun.Unidades.Cm(largoMinCm),
                    ToleranciaUnion = global::MelteLor.Comun.Unidades.Cm(juntarCm),
                    Flechas = f.LeerSiNo(Messages.IsoSanFlechasParam())
                        && g.Sistemas.Any(s => IsometricoSolver.LlevaFlechas(s.Clase)),
                    Unidad = modoUnidad,
                    Titulo = Messages.IsoSanRotuloTitulo() + string.Join(Messages.SepGuion(),
                        g.Sistemas.Select(s => s.Nombre.ToUpper(es))),
                    Subtitulo = string.Format(Messages.IsoSanRotuloSubt(), tituloSubtitulo, g.Escala),
                    Aparatos = f.LeerSiNo(Messages.IsoSanAparatosParam()),
                    Montantes = f.LeerSiNo(Messages.IsoSanMontantesParam()),
                    Niveles = nivelesIso,
                    MarcarNiveles = f.LeerSiNo(Messages.IsoSanMarcarNivelesParam()),
                    Longitudes = f.LeerSiNo(Messages.IsoSanLongitudesParam()),
                    LlavesRamal = f.LeerSiNo(Messages.IsoSanLlavesRamalParam()),
                    Leyenda = f.LeerSiNo(Messages.IsoSanLeyendaParam())
                };
                // A solver failure drops only this group: the message is recorded and Resultado
                // stays null, which keeps the group out of the drawing step.
                try
                {
                    g.Resultado = IsometricoSolver.Resolver(tramos, aparatos, accesorios, opciones);
                }
                catch (Exception ex)
                { avisos.Add(g.Nombre + Messages.IsoSanAvisoSolver() + ex.Message + Messages.GS()); }
            }
            // If no group produced a result, the report lists the collected warnings and the
            // command cancels without opening a transaction.
            var emitidos = grupos.Where(g => g.Resultado != null).ToList();
            if (emitidos.Count == 0) { Informe.Mostrar(Messages.TituloIsoSanitario(), Messages.IsoSanSinVista(), avisos); return Result.Cancelled; }

            // Transacción única: estilos y los nuevos dibujos.
            using (Transaction t = new Transaction(doc, Messages.OpIsoSan()))
            {
                // Views, styles, line patterns and fill types are all created in this single
                // transaction. The failures preprocessor is attached before any element is
                // created, so failures raised while drawing are routed to SinAvisos.
                t.Start();
                FailureHandlingOptions fhoIso = t.GetFailureHandlingOptions();
                fhoIso.SetFailuresPreprocessor(new global::MelteLor.Comun.SinAvisos());
                t.SetFailureHandlingOptions(fhoIso);
                // One StyleCache serves every group, so each style, pattern and fill type is
                // looked up or created once per run.
                StyleCache estilos = new StyleCache(doc, avisos);
                foreach (DrawingGroup g in emitidos)
                {
                    try
                    {
                        // The view name is the prefix and group name, plus the level in brackets
                        // when a level filter was used; NombreValido replaces characters that view
                        // names do not allow. An existing drafting view with the same name is
                        // emptied and reused instead of duplicated.
                        string nombreVista = NombreValido(Messages.IsoSanPrefijoVista() + g.Nombre
                            + (nivelVista != null ? Messages.ParentesisIzq() + nivelVista.Name + Messages.ParentesisDer() : Messages.NombreSinPN()));
                        g.Vista = CrearVistaDibujo(doc, tipoVista, nombreVista, avisos);
                        // The scale is set on the view before drawing, the same scale the solver
                        // used to size the geometry.
                        g.Vista.Scale = g.Escala;
                        Dibujar(doc, g.Vista, g.Resultado, estilos, tipoTexto.Id, avisos, g.Nombre);
                    }
                    catch (Exception ex)
                    { avisos.Add(g.Nombre + Messages.IsoSanAvisoDibujo() + ex.Message + Messages.GS()); g.Vista = null; }
                }
                t.Commit();
            }

            // Abrir la vista del primer dibujo (si hay varios, el primero).
            ViewDrafting abrir = emitidos.FirstOrDefault(g => g.Vista != null)?.Vista;
            // The view is activated only after the commit and is skipped in test mode. Any refusal
            // to switch views is swallowed.
            if (abrir != null && f.LeerSiNo(Messages.IsoSanAbrirParam()) && !ModoPrueba.Activo)
            {
                try { uidoc.ActiveView = abrir; } catch { }
            }

            // Resumen
            List<string> lineas = new List<string>();
            // Only groups whose view survived get a summary line and their extra warnings.
            foreach (DrawingGroup g in emitidos.Where(g => g.Vista != null))
            {
                ResultadoIso r = g.Resultado;
                List<string> diams = r.Diametros;
                // Symbols flagged Convencion are excluded. The rest are grouped by type, and each
                // type yields one entry with its count and its lower-cased name; three symbols of
                // one type give a single entry with count 3.
                List<string> simb = r.Simbolos.Where(s => !s.Convencion).GroupBy(s => s.Tipo)
                    .Select(s => string.Format(Messages.IsoSanSimbolos(), s.Count(),
                        GlifosIso.NombreSimbolo(s.Key).ToLower(CultureInfo.GetCultureInfo(Messages.CultIso())))).ToList();
                lineas.Add(string.Format(Messages.IsoSanResumenPorVista(), g.Nombre, g.Vista.Name, g.Escala)
                    + string.Format(Messages.IsoSanResumenConteo(),
                        r.Tubos, r.AparatosDibujados,
                        Math.Round(r.AnchoPapelMm), Math.Round(r.AltoPapelMm))
                    + Messages.IsoSanSimbolosPrefijo()
                    + (diams.Count > 0 ? string.Join(Messages.SepLista(), diams) : Messages.Ninguno())
                    + Messages.IsoSanMarcasConvPrefijo()
                    + (simb.Count > 0 ? string.Join(Messages.SepLista(), simb) : Messages.Ninguno())
                    + Messages.IsoSanMontanteMarcasPrefijo()
                    + string.Format(Messages.IsoSanMontanteMarcaFmt(), r.Montantes, r.MarcasNivel)
                    + (r.LlavesConvencion > 0 ? string.Format(Messages.IsoSanLlavesConvFmt(), r.LlavesConvencion) : Messages.NombreSinPN()));
                // Solver warnings are prefixed with the group name. Extra warnings follow for
                // proximity joins, label clashes and Convencion valves, each only when its count
                // is positive.
                foreach (string av in r.Avisos) avisos.Add(g.Nombre + Messages.DosPuntosEspacio() + av);
                if (r.UnionesPorCercania > 0)
                    avisos.Add(string.Format(Messages.IsoSanAvisoUnionPorCercania(), g.Nombre, r.UnionesPorCercania));
                if (r.EtiquetasConChoque > 0)
                    avisos.Add(string.Format(Messages.IsoSanAvisoChoque(), g.Nombre, r.EtiquetasConChoque));
                if (r.LlavesConvencion > 0)
                    avisos.Add(string.Format(Messages.IsoSanAvisoLlavesConv(), g.Nombre, r.LlavesConvencion));
                // The drawing fits if it fits the frame upright or turned. Example: a drawing 240
                // mm wide and 370 mm high fails upright (370 > 250) but fits turned (240 <= 250
                // and 370 <= 380), so no warning is added.
                if (!(r.AnchoPapelMm <= MarcoAnchoMm && r.AltoPapelMm <= MarcoAltoMm
                    || r.AnchoPapelMm <= MarcoAltoMm && r.AltoPapelMm <= MarcoAnchoMm))
                    avisos.Add(string.Format(Messages.IsoSanAvisoEscalaNoEntra(),
                        g.Nombre, g.Escala, Math.Round(r.AnchoPapelMm), Math.Round(r.AltoPapelMm))
                        + Messages.IsoSanAvisoEscalaNoEntraFin());
            }
            // The view count covers only groups whose view survived. The pipe and fixture totals
            // sum over every solved group, including any whose drawing failed.
            int dibV = emitidos.Count(g => g.Vista != null);
            int dibT = emitidos.Sum(g => g.Resultado.Tubos);
            int dibA = emitidos.Sum(g => g.Resultado.AparatosDibujados);
            string cabecera = string.Format(Messages.IsoSanDibujadoCabecera(), dibV, dibT, dibA);
            string aviso = cabecera + string.Join(Messages.FlujoEspaciado(), lineas) + Messages.IsoSanMensajeFin();
            Informe.Mostrar(Messages.TituloIsoSanitario(), aviso, avisos);
            return Result.Succeeded;
        }

        /// <summary>
        /// The checkbox key is a prefix plus the system name, and it is used both when the form is
        /// built and when it is read back.
        /// </summary>
        private static string ClaveSis(PipingSystemGroup g) { return Messages.IsoSanIncluirPrefijo() + g.Nombre; }
        /// <summary>
        /// Decides which systems share a view. With joining on, water and hot water share one key
        /// and drainage and vent share another. Every other class, or every system when joining is
        /// off, gets a key made from its type id, which gives one view per system type.
        /// </summary>
        private static string ClaveGrupo(PipingSystemGroup g, bool juntar)
        {
            if (juntar)
            {
                if (g.Clase == ClaseSistema.Agua || g.Clase == ClaseSistema.AguaCaliente) return Messages.IsoSanGrupoAgua();
                if (g.Clase == ClaseSistema.Desague || g.Clase == ClaseSistema.Ventilacion) return Messages.IsoSanGrupoDes();
            }
            return Messages.IsoSanIncluirPrefijo() + g.TipoId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Agrupa los tubos por su tipo de sistema de tuberías y clasifica
        /// cada grupo por el nombre y la clasificación del tipo.</summary>
        private static List<PipingSystemGroup> Clasificar(Document doc, IEnumerable<Pipe> tubosEntrada)
        {
            // Groups are keyed by the numeric value of the type id. Pipes whose type cannot be
            // read end up together under the invalid id.
            var porTipo = new Dictionary<long, PipingSystemGroup>();
            foreach (Pipe tubo in tubosEntrada)
            {
                ElementId tipo = ElementId.InvalidElementId;
                try
                {
                    // The type parameter is tried first and the pipe's MEPSystem second.
                    // Exceptions from either are swallowed, so the pipe is still grouped.
                    tipo = tubo.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM)
                        ?.AsElementId() ?? ElementId.InvalidElementId;
                }
                catch { }
                if (tipo == ElementId.InvalidElementId)
                {
                    // Sin parámetro poblado, el tipo se toma del MEPSystem del tubo.
                    try { tipo = tubo.MEPSystem?.GetTypeId() ?? ElementId.InvalidElementId; }
                    catch { }
                }
                if (!porTipo.TryGetValue(tipo.Value, out PipingSystemGroup g))
                {
                    g = new PipingSystemGroup { TipoId = tipo };
                    // Name and class keep their defaults unless the id resolves to a
                    // PipingSystemType. When it does, the class is decided by the solver from the
                    // type name and its system classification text.
                    if (doc.GetElement(tipo) is PipingSystemType st)
                    {
                        g.Nombre = st.Name;
                        g.Clase = IsometricoSolver.Clasificar(st.Name, st.SystemClassification.ToString());
                    }
                    porTipo[tipo.Value] = g;
                }
                g.Tubos.Add(tubo);
            }
            // Sorts by the order of the ClaseSistema values first, then by name ignoring case
            // under the current culture.
            return porTipo.Values.OrderBy(c => c.Clase).ThenBy(c => c.Nombre, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>Un tramo por tubo: extremos, diámetro, pendiente y nudos.</summary>
        private static void ExtraerTubos(PipingSystemGroup g,
            List<Level> niveles, List<string> avisos, HashSet<long> alcanzados)
        {
            // A failure on one pipe is reported with its id and skips only that pipe.
            foreach (Pipe t in g.Tubos)
            {
                try
                {
                    // Pipes without a location curve are reported and skipped. Curves that are not
                    // lines are reported but still drawn as a straight segment between their end
                    // points.
                    if (!(t.Location is LocationCurve lc) || lc.Curve == null)
                    { avisos.Add(string.Format(Messages.IsoSanTuboSinCurva(), t.Id.Value)); continue; }
                    Curve curva = lc.Curve;
                    XYZ p0 = curva.GetEndPoint(0), p1 = curva.GetEndPoint(1);
                    if (!(curva is Line))
                        avisos.Add(string.Format(Messages.IsoSanTuboRectoEntre(), t.Id.Value, curva.GetType().Name));
                    // Pipes of near-zero length are skipped without a warning.
                    if (p0.DistanceTo(p1) < 1e-6) continue;
                    // The diameter parameter is tried first and the Diameter property second. If
                    // both give nothing positive, the pipe is reported but still added with
                    // diameter 0.
                    double diametro = 0;
                    Parameter pd = t.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
                    if (pd != null && pd.HasValue) diametro = pd.AsDouble();
                    if (diametro <= 0)
                    {
                        try { diametro = t.Diameter; } catch { diametro = 0; }
                    }
                    if (diametro <= 0)
                        avisos.Add(string.Format(Messages.IsoSanTuboSinDiametro(), t.Id.Value));
                    // The slope is stored as an absolute value, and 0 when the parameter has no
                    // value.
                    double pendiente = 0;
                    Parameter pp = t.get_Parameter(BuiltInParameter.RBS_PIPE_SLOPE);
                    if (pp != null && pp.HasValue) pendiente = Math.Abs(pp.AsDouble());
                    // Each end connector is assigned to the nearer end point, so NudoA belongs to
                    // p0 and NudoB to p1; a tie goes to A. An end that reaches no fittings keeps
                    // -1. Nudo also records fittings and fixtures into the group as a side effect.
                    long nudoA = -1, nudoB = -1;
                    foreach (Connector c in t.ConnectorManager.Connectors)
                    {
                        if (c.ConnectorType != ConnectorType.End) continue;
                        long nudo = Nudo(g, c, niveles, alcanzados);
                        if (c.Origin.DistanceTo(p0) <= c.Origin.DistanceTo(p1)) nudoA = nudo;
                        else nudoB = nudo;
                    }
                    g.Tramos.Add(new TramoIso
                    {
                        Id = t.Id.Value,
                        PointA = new Punto3(p0.X, p0.Y, p0.Z), PointB = new Punto3(p1.X, p1.Y, p1.Z),
                        Diametro = diametro, Pendiente = pendiente,
                        NudoA = nudoA, NudoB = nudoB, Clase = g.Clase
                    });
                }
                catch (Exception ex)
                { avisos.Add(string.Format(Messages.IsoSanTuboErrorLeer(), t.Id.Value, ex.Message)); }
            }
        }

        /// <summary>
        /// Family name of the instance's type, or the default text when it has no type.
        /// </summary>
        private static string ParamString(FamilyInstance fi)
        {
            return fi.Symbol?.FamilyName ?? Messages.NombreSinPN();
        }

        /// <summary>Nombre del tipo de la pieza, o de la instancia si no tiene tipo.</summary>
        private static string NombreRevit(FamilyInstance fi)
        {
            // Falls back from the type name to the instance name and then to the default text.
            return fi.Symbol?.Name ?? fi.Name ?? Messages.NombreSinPN();
        }

        /// <summary>Indica si la pieza es un aparato que se dibuja como tal: los
        /// aparatos sanitarios siempre, nunca las piezas de tubería, los accesorios
        /// sólo si son sumideros sin símbolo propio y el resto si son grifos,
        /// válvulas o contadores.</summary>
        private static bool BuscarSumidero(FamilyInstance fi)
        {
            // The category is checked first. The fixtures category is always accepted and the
            // fittings category always rejected, so the name-based classification decides only for
            // accessories and other categories. An instance with no category uses 0 and goes
            // straight to the name test.
            long cat = fi.Category?.Id.Value ?? 0L;
            if (cat == (long)BuiltInCategory.OST_PlumbingFixtures) return true;
            if (cat == (long)BuiltInCategory.OST_PipeFitting) return false;
            TipoAparato ap = GlifosIso.ClasificarAparato(ParamString(fi), NombreRevit(fi));
            if (cat == (long)BuiltInCategory.OST_PipeAccessory)
                return ap == TipoAparato.Sumidero
                    && GlifosIso.ClasificarAccesorio(ParamString(fi), NombreRevit(fi), false, Messages.NombreSinPN())
                        == TipoSimbolo.Desconocido;
            return ap == TipoAparato.Grifo || ap == TipoAparato.Valvula || ap == TipoAparato.Contador;
        }

        /// <summary>Recorre la red desde un conector a través de piezas y accesorios:
        /// registra los accesorios y los aparatos alcanzados y devuelve el menor id
        /// de pieza como identificador del nudo (-1 si no hay ninguna).</summary>
        private static long Nudo(PipingSystemGroup g, Connector origen,
            List<Level> niveles, HashSet<long> alcanzados)
        {
            // Breadth-first search over connectors, starting at a pipe end. It passes through
            // fittings and accessories and stops at fixtures. It never enters pipes, systems or
            // the current connector's own owner, so the walk never continues along another pipe.
            if (!origen.IsConnected) return -1;
            HashSet<long> piezas = new HashSet<long>();
            List<(FamilyInstance fi, XYZ pos)> sumideros = new List<(FamilyInstance, XYZ)>();
            Queue<Connector> cola = new Queue<Connector>();
            cola.Enqueue(origen);
            int visitados = 0;
            // The counter stops the search after 500 dequeued connectors, so a large or looped
            // network cannot keep it running indefinitely. The piezas set also keeps any instance
            // from being expanded twice.
            while (cola.Count > 0 && visitados++ < 500)
            {
                Connector c = cola.Dequeue();
                if (!c.IsConnected) continue;
                long miId = c.Owner?.Id.Value ?? -1;
                foreach (Connector d in c.AllRefs)
                {
                    // Logical connectors are skipped, and only physical links are followed.
                    if (d.ConnectorType == ConnectorType.Logical) continue;
                    Element dueño = d.Owner;
                    if (dueño == null || dueño is MEPSystem || dueño.Id.Value == miId
                        || dueño is MEPCurve) continue;
                    // piezas.Add both tests and marks the first visit. Fixture-like instances are
                    // collected with the position of the connector reached, without going past
                    // them. Fittings and accessories are recorded and their other connectors are
                    // queued. Any other instance is removed again so that it does not count toward
                    // the node id.
                    if (dueño is FamilyInstance dfi && piezas.Add(dfi.Id.Value))
                    {
                        long catId = dfi.Category?.Id.Value ?? 0L;
                        if (BuscarSumidero(dfi))
                            sumideros.Add((dfi, d.Origin));
                        else if (catId == (long)BuiltInCategory.OST_PipeFitting
                            || catId == (long)BuiltInCategory.OST_PipeAccessory)
                        {
                            // The flag passed is true for fittings and false for accessories.
                            ExtraerAccesorio(g, dfi, catId == (long)BuiltInCategory.OST_PipeFitting);
                            foreach (Connector e in Conectores(dfi))
                                if (e.Id != d.Id) cola.Enqueue(e);
                        }
                        else piezas.Remove(dfi.Id.Value);
                    }
                }
            }
            // The node id is the smallest id among the fittings, accessories and fixtures visited,
            // so both pipes meeting at the same cluster get the same id from either side. Example:
            // reaching fittings 812 and 640 and fixture 905 gives node 640.
            if (piezas.Count == 0) return -1;
            long nudo = piezas.Min();
            // Fixtures are recorded only once the node id is known, and they are marked as reached
            // for the selection pass.
            foreach ((FamilyInstance fi, XYZ pos) in sumideros)
            {
                ExtraerAparato(g, fi, pos, nudo, niveles);
                alcanzados.Add(fi.Id.Value);
            }
            return nudo;
        }

        /// <summary>Accesorio de tubería con su símbolo, posición y dirección; los que
        /// no tienen símbolo no se registran.</summary>
        private static void ExtraerAccesorio(PipingSystemGroup g, FamilyInstance fi, bool clasificado)
        {
            // Fittings are stored once per group and keyed by element id, so a second path to the
            // same fitting adds nothing.
            if (g.Accesorios.ContainsKey(fi.Id.Value)) return;
            string tipoPieza = Messages.NombreSinPN();
            try
            {
                // The part type text is read only from MechanicalFitting models; other models keep
                // the default text.
                if (fi.MEPModel is Autodesk.Revit.DB.Mechanical.MechanicalFitting mf)
                    tipoPieza = mf.PartType.ToString();
            }
            catch { }
            TipoSimbolo tipo = GlifosIso.ClasificarAccesorio(ParamString(fi), NombreRevit(fi),
                clasificado, tipoPieza);
            // Only piping connectors count for both the position and the direction.
            if (tipo == TipoSimbolo.Ninguno) return;
            var conns = Conectores(fi).Where(c => c.Domain == Domain.DomainPiping).ToList();
            // El punto lo da LocationPoint; a falta de él, el centro de los conectores.
            XYZ pos;
            // When there is no location point, the position is the average of the piping connector
            // origins. With neither, the fitting is not recorded.
            if (fi.Location is LocationPoint lp0) pos = lp0.Point;
            else if (conns.Count > 0) pos = conns.Aggregate(XYZ.Zero, (acc, c) => acc + c.Origin) / conns.Count;
            else return;
            // Dirección: la recta entre los dos primeros conectores o, con uno solo,
            // el eje Z de su sistema de coordenadas.
            XYZ dir = XYZ.Zero;
            try
            {
                // The direction stays zero when the first two connectors coincide, when there are
                // none, or when reading them throws.
                if (conns.Count >= 2
                    && conns[0].Origin.DistanceTo(conns[1].Origin) > 1e-6)
                    dir = (conns[1].Origin - conns[0].Origin).Normalize();
                else if (conns.Count == 1)
                    dir = conns[0].CoordinateSystem.BasisZ;
            }
            catch { dir = XYZ.Zero; }
            g.Accesorios[fi.Id.Value] = new AccesorioIso { Id = fi.Id.Value, Tipo = tipo,
                Punto = new Punto3(pos.X, pos.Y, pos.Z),
                Direccion = new Punto3(dir.X, dir.Y, dir.Z), Clase = g.Clase };
        }

        /// <summary>Registra un aparato: su caja envolvente, su centro, su frente
        /// (corregido con los conectores de agua fría y caliente) y su piso.</summary>
        private static void ExtraerAparato(PipingSystemGroup g, FamilyInstance fi,
            XYZ pos, long nudo, List<Level> niveles)
        {
            // The key combines the id and the position under the invariant culture. The same
            // fixture reached at two different connector positions is stored twice, but a repeat
            // at the same position is ignored.
            string clave = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                Messages.IsoSanClaveAparato(), fi.Id.Value, pos.X, pos.Y, pos.Z);
            if (g.Aparatos.ContainsKey(clave)) return;
            Punto3? cajaMin = null, cajaMax = null, centro = null;
            try
            {
                // The bounding box is requested in model coordinates; when it is missing, the box
                // and the center stay null.
                BoundingBoxXYZ caja = fi.get_BoundingBox(null);
                if (caja != null)
                {
                    cajaMin = new Punto3(caja.Min.X, caja.Min.Y, caja.Min.Z);
                    cajaMax = new Punto3(caja.Max.X, caja.Max.Y, caja.Max.Z);
                    XYZ c = (caja.Min + caja.Max) / 2.0;
                    // El centro sólo vale como referencia si cae cerca del punto del aparato.
                    if (Math.Sqrt((c.X - pos.X) * (c.X - pos.X) + (c.Y - pos.Y) * (c.Y - pos.Y))
                        <= 4.921259842519685)
                        centro = new Punto3(c.X, c.Y, c.Z);
                }
            }
            catch { }
            XYZ o = XYZ.Zero;
            try
            {
                // When the facing direction is nearly vertical or has no horizontal part, the hand
                // direction turned a quarter turn in plan is used instead. Example: hand (1, 0, 0)
                // gives (0, 1, 0).
                o = fi.FacingOrientation;
                if (Math.Abs(o.Z) > 0.9 || new XYZ(o.X, o.Y, 0).GetLength() < 1e-6)
                {
                    XYZ mano = fi.HandOrientation;
                    o = new XYZ(-mano.Y, mano.X, 0);
                }
            }
            catch { }
            // Only domestic hot and cold water connectors are collected. Together with the center,
            // they let CorregirFrente adjust the front direction.
            var salidas = new List<Punto3>();
            foreach (Connector c in Conectores(fi))
            {
                try
                {
                    if (c.Domain != Domain.DomainPiping) continue;
                    if (c.PipeSystemType == PipeSystemType.DomesticHotWater
                        || c.PipeSystemType == PipeSystemType.DomesticColdWater)
                        salidas.Add(new Punto3(c.Origin.X, c.Origin.Y, c.Origin.Z));
                }
                catch { }
            }
            // The front is flattened to plan before correction by setting Z to 0.
            Punto3 frente = GlifosIso.CorregirFrente(new Punto3(o.X, o.Y, 0.0), centro, salidas);
            g.Aparatos[clave] = new AparatoIso { Id = fi.Id.Value,
                Nombre = IsometricoSolver.NombreAparato(ParamString(fi), NombreRevit(fi)),
                Tipo = GlifosIso.ClasificarAparato(ParamString(fi), NombreRevit(fi)),
                Punto = new Punto3(pos.X, pos.Y, pos.Z), Nudo = nudo, Clase = g.Clase,
                Frente = frente, Centro = centro,
                CajaMin = cajaMin, CajaMax = cajaMax,
                PisoZ = PisoDelAparato(fi, cajaMin, niveles) };
        }

        /// <summary>Cota del piso del aparato: la de su nivel o, sin nivel, la del nivel más alto
        /// que no queda por encima de la base de su caja (null si no hay ninguno).</summary>
        private static double? PisoDelAparato(FamilyInstance fi, Punto3? cajaMin, List<Level> niveles)
        {
            if (fi.Document?.GetElement(fi.LevelId) is Level propio) return propio.ProjectElevation;
            if (cajaMin == null) return null;
            return niveles.LastOrDefault(n => n.ProjectElevation <= cajaMin.Value.Z + 1e-6)?.ProjectElevation;
        }

        /// <summary>Conectores del modelo MEP de una pieza (ninguno si no tiene).</summary>
        private static System.Collections.Generic.IEnumerable<Connector> Conectores(FamilyInstance fi)
        {
            // An instance without an MEP model or connector manager, or one whose access throws,
            // yields an empty sequence.
            ConnectorSet cs = null;
            try { cs = fi.MEPModel?.ConnectorManager?.Connectors; }
            catch { }
            if (cs == null) return System.Linq.Enumerable.Empty<Connector>();
            return Iterar(cs);
        }

        /// <summary>
        /// The set is iterated lazily, so each caller that enumerates the result walks the
        /// connector set again.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Connector> Iterar(ConnectorSet cs)
        {
            foreach (Connector c in cs) yield return c;
        }

        /// <summary>Crea una ViewDrafting con el nombre dado. Si ya existe una con ese
        /// nombre, borra lo dibujado en ella y la reutiliza.</summary>
        private static ViewDrafting CrearVistaDibujo(Document doc, ViewFamilyType tipoVista,
            string nombreBase, List<string> avisos)
        {
            string nombre = nombreBase;
            // Matches drafting views that are not templates and have exactly this name.
            ViewDrafting vistaExist = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewDrafting)).Cast<ViewDrafting>()
                .FirstOrDefault(v => !v.IsTemplate && v.Name == nombre);
            if (vistaExist != null)
            {
                // Se borra lo dibujado en ella para que el nuevo dibujo no quede encima del anterior.
                List<ElementId> huerfanas = new FilteredElementCollector(doc, vistaExist.Id)
                    .WhereElementIsNotElementType()
                    .Where(e => e.OwnerViewId == vistaExist.Id && e.Id != vistaExist.Id
                        && (e is CurveElement || e is TextElement || e is FilledRegion
                            || e is FamilyInstance || e is Autodesk.Revit.DB.Dimension
                            || e is Group))
                    .Select(e => e.Id).ToList();
                if (huerfanas.Count > 0)
                {
                    // The whole batch is tried first. If it throws, each element is deleted on its
                    // own and failures are counted.
                    try { doc.Delete(huerfanas); }
                    catch
                    {
                        // Si el lote falla entero, uno a uno.
                        int fallos = 0;
                        foreach (ElementId id in huerfanas)
                        {
                            // Checks that the element still exists, because an earlier deletion in
                            // the loop may have removed it along with its host.
                            try { if (doc.GetElement(id) != null) doc.Delete(id); }
                            catch { fallos++; }
                        }
                        if (fallos > 0)
                            avisos.Add(string.Format(
                                Messages.IsoSanVistaAnteriorLimpiada(), nombre, fallos));
                    }
                }
                // A reused view keeps its existing properties; the caller then sets the scale
                // again.
                return vistaExist;
            }

            // Drafting views with this name were matched above, so a naming clash here comes from
            // another view or a template.
            ViewDrafting vista = ViewDrafting.Create(doc, tipoVista.Id);
            try { vista.Name = nombre; }
            catch
            {
                // El nombre ya está en uso: se busca uno libre con sufijo numérico.
                System.Collections.Generic.HashSet<string> usados = new System.Collections.Generic.HashSet<string>(
                    new FilteredElementCollector(doc).OfClass(typeof(View))
                        .Cast<View>().Select(v => v.Name));
                string alternativo = nombre;
                int n = 2;
                // Appends numbers from 2 upward in brackets until the name is unused by any view,
                // then reports both names.
                while (usados.Contains(alternativo))
                { alternativo = nombre + Messages.ParentesisIzq() + n.ToString() + Messages.ParentesisDer(); n++; }
                vista.Name = alternativo;
                avisos.Add(Messages.IsoSanVistaNombreExistente() + nombre + Messages.IsoSanVistaSeCreaBajo() + alternativo + Messages.IsoSanVistaSinBorrar());
            }
            return vista;
        }

        /// <summary>Dibuja el resultado en la vista: líneas, símbolos como círculo,
        /// rellenos y las anotaciones como TextNote. Los fallos se cuentan y se
        /// avisan con el primer error.</summary>
        private static void Dibujar(Document doc, ViewDrafting vista, ResultadoIso res,
            StyleCache est, ElementId tipoTexto, List<string> avisos, string nombreCat)
        {
            // Lines and radii at or below the document's short-curve tolerance are skipped,
            // because creating curves that short would fail.
            double tol = doc.Application.ShortCurveTolerance;
            int fallos = 0;
            string primerError = null;
            // Counts failures and keeps the first message, so a bad view produces one warning
            // instead of one per element.
            void Fallo(Exception ex)
            {
                fallos++;
                if (primerError == null) primerError = ex.Message;
            }
            // Pipe, join and arrow lines take the style of their system class, guide and symbol
            // lines take their own styles, and every other line type falls back to the fixture
            // style. A null style leaves the document's default line style.
            GraphicsStyle EstiloDe(LineaIso linea)
            {
                switch (linea.Tipo)
                {
                    case TipoLinea.Tubo:
                    case TipoLinea.Union:
                    case TipoLinea.Flecha:
                        return est.GetSystemStyle(linea.Clase);
                    case TipoLinea.Guia:
                        return est.Guia;
                    case TipoLinea.Simbolo:
                        return est.Simbolos;
                    default:
                        return est.Aparatos;
                }
            }
            foreach (LineaIso l in res.Lineas)
            {
                // The solver's output is already flat, so Z is set to 0 in the view plane.
                var a = new XYZ(l.Start.X, l.Start.Y, 0);
                var b = new XYZ(l.End.X, l.End.Y, 0);
                if (a.DistanceTo(b) <= tol) continue; // el documento rechaza líneas demasiado cortas
                try
                {
                    DetailCurve dc = doc.Create.NewDetailCurve(vista, Line.CreateBound(a, b));
                    GraphicsStyle gs = EstiloDe(l);
                    if (gs != null) dc.LineStyle = gs;
                }
                catch (Exception ex)
                { Fallo(ex); }
            }
            // Circles are outlines in the symbol style.
            foreach (CirculoIso c in res.Circulos)
            {
                if (c.Radio <= tol) continue;
                try { DibujarArco(doc, vista, c.Centro, c.Radio, est.Simbolos); }
                catch (Exception ex) { Fallo(ex); }
            }
            // Fills become a filled region bounded by two half arcs. When no solid fill type is
            // available, an outlined circle is drawn instead.
            foreach (RellenoIso r in res.Rellenos)
            {
                if (r.Radio <= tol) continue;
                try
                {
                    ElementId tipoRelleno = est.GetSolidFillId();
                    if (tipoRelleno != null)
                    {
                        XYZ ctr = new XYZ(r.Centro.X, r.Centro.Y, 0);
                        CurveLoop arco = CurveLoop.Create(new System.Collections.Generic.List<Curve> {
                            Arc.Create(ctr, r.Radio, 0.0, Math.PI, XYZ.BasisX, XYZ.BasisY),
                            Arc.Create(ctr, r.Radio, Math.PI, 2.0 * Math.PI, XYZ.BasisX, XYZ.BasisY) });
                        FilledRegion.Create(doc, tipoRelleno, vista.Id,
                            new System.Collections.Generic.List<CurveLoop> { arco });
                    }
                    else DibujarArco(doc, vista, r.Centro, r.Radio, est.Simbolos); // sin patrón sólido
                }
                catch (Exception ex) { Fallo(ex); }
            }
            // Left-aligned text is anchored at the top-left corner of its box, and centered text
            // at the box's center X and top edge, matching the boxes the solver laid out.
            var opcIzq = new TextNoteOptions(tipoTexto)
            {
                HorizontalAlignment = HorizontalTextAlignment.Left,
                VerticalAlignment = VerticalTextAlignment.Top
            };
            var opcCentro = new TextNoteOptions(tipoTexto)
            {
                HorizontalAlignment = HorizontalTextAlignment.Center,
                VerticalAlignment = VerticalTextAlignment.Top
            };
            foreach (TextoIso t in res.Textos)
            {
                try
                {
                    if (t.Izquierda)
                        TextNote.Create(doc, vista.Id, new XYZ(t.Caja.MinX, t.Caja.MaxY, 0), t.Texto, opcIzq);
                    else
                        TextNote.Create(doc, vista.Id, new XYZ(t.Centro.X, t.Caja.MaxY, 0), t.Texto, opcCentro);
                }
                catch (Exception ex) { Fallo(ex); }
            }
            // One warning per view gives the group name, the number of failed elements and the
            // first error message.
            if (fallos > 0)
                avisos.Add(string.Format(Messages.IsoSanVistaIncompleta(), nombreCat, fallos, primerError));
        }

        /// <summary>Sustituye por un guion los caracteres no válidos en un nombre de vista.</summary>
        private static string NombreValido(string nombre)
        {
            // Each character found in the invalid-character list becomes a hyphen, and surrounding
            // spaces are then trimmed.
            string limpio = new string(nombre
                .Select(c => Messages.CaracteresInvalidos().IndexOf(c) < 0 ? c : '-').ToArray());
            return limpio.Trim();
        }

        /// <summary>Círculo como dos arcos de 180º.</summary>
        private static void DibujarArco(Document doc, ViewDrafting vista,
            Punto2 centro, double radio, GraphicsStyle estilo)
        {
            // The circle is made of two half arcs, and the style is applied to each arc when one
            // is given.
            var c = new XYZ(centro.X, centro.Y, 0);
            var a = Arc.Create(c, radio, 0.0, Math.PI, XYZ.BasisX, XYZ.BasisY);
            var b = Arc.Create(c, radio, Math.PI, 2.0 * Math.PI, XYZ.BasisX, XYZ.BasisY);
            foreach (Arc arco in new[] { a, b })
            {
                DetailCurve dc = doc.Create.NewDetailCurve(vista, arco);
                if (estilo != null) dc.LineStyle = estilo;
            }
        }

        /// <summary>Un tipo de sistema de tuberías con sus tubos y lo extraído de ellos.</summary>
        private sealed class PipingSystemGroup
        {
            /// <summary>
            /// Tubos is the input. Tramos, Aparatos and Accesorios are filled by extraction.
            /// Fixtures are keyed by the id-and-position string and fittings by element id.
            /// </summary>
            public ElementId TipoId = ElementId.InvalidElementId;
            public string Nombre = Messages.SistemaSinNombre();
            public ClaseSistema Clase = ClaseSistema.Otro;
            public List<Pipe> Tubos { get; } = new List<Pipe>();
            public List<TramoIso> Tramos { get; } = new List<TramoIso>();
            public Dictionary<string, AparatoIso> Aparatos { get; } = new Dictionary<string, AparatoIso>();
            public Dictionary<long, AccesorioIso> Accesorios { get; } = new Dictionary<long, AccesorioIso>();
        }

        /// <summary>Sistemas que se dibujan juntos en una misma vista.</summary>
        private sealed class DrawingGroup
        {
            /// <summary>
            /// Resultado is null when the solver failed, and Vista is null when drawing failed.
            /// Nombre joins the names of the group's systems.
            /// </summary>
            public ResultadoIso Resultado;
            public int Escala;
            public ViewDrafting Vista;
            public string Nombre
            {
                get { return string.Join(Messages.SepGrupo(), Sistemas.Select(s => s.Nombre)); }
            }
            public List<PipingSystemGroup> Sistemas { get; } = new List<PipingSystemGroup>();
        }

        /// <summary>
        /// Estilos de línea de subcategoría (colgantes de «Líneas») del dibujo isométrico
        /// y el tipo de relleno sólido negro de los símbolos.
        /// </summary>
        private sealed class StyleCache
        {
            /// <summary>
            /// Looked-up results are cached by name, by pattern number and once for the fill,
            /// including null results, so a failed creation is not retried within the run.
            /// </summary>
            private readonly Document _doc;
            private readonly List<string> _avisos;
            private readonly Dictionary<string, GraphicsStyle> _cache = new Dictionary<string, GraphicsStyle>();
            private readonly Dictionary<int, ElementId> _patrones = new Dictionary<int, ElementId>();
            private ElementId _relleno;
            private bool _rellenoBuscado;

            public StyleCache(Document doc, List<string> avisos)
            {
                _doc = doc; _avisos = avisos;
            }

            public GraphicsStyle GetSystemStyle(ClaseSistema clase)
            {
                // The name, color, weight and pattern come from the solver for each system class,
                // so every class gets its own line subcategory.
                var (nombre, r, g, b, grosor) = IsometricoSolver.Estilo(clase);
                return Para(nombre, new Autodesk.Revit.DB.Color(r, g, b), grosor, IsometricoSolver.Patron(clase));
            }
            /// <summary>
            /// Each access goes through the cache, so the subcategory is created at most once per
            /// run.
            /// </summary>
            public GraphicsStyle Guia { get { return Para(Messages.EstiloGuia(), new Autodesk.Revit.DB.Color(128, 128, 128), 1, 0); } }
            public GraphicsStyle Aparatos { get { return Para(Messages.EstiloAparatos(), new Autodesk.Revit.DB.Color(64, 64, 64), 1, 0); } }
            public GraphicsStyle Simbolos { get { return Para(Messages.EstiloSimbolos(), new Autodesk.Revit.DB.Color(0, 0, 0), 2, 0); } }

            /// <summary>Subcategoría de «Líneas» con el nombre dado; si no existe se crea
            /// con el color y el grosor indicados. El patrón (0 continuo) sólo se pone
            /// en una subcategoría nueva o sin patrón propio.</summary>
            private GraphicsStyle Para(string nombre, Autodesk.Revit.DB.Color color, int grosor, int patron)
            {
                // An existing subcategory keeps its color and weight. Only its pattern may be set,
                // and only when it is new or has no pattern or the solid one, so user edits to it
                // persist. Any exception is reported and a null style is cached.
                GraphicsStyle ya;
                if (_cache.TryGetValue(nombre, out ya)) return ya;
                GraphicsStyle gs = null;
                try
                {
                    Autodesk.Revit.DB.Category catLineas = _doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
                    Autodesk.Revit.DB.Category sub = System.Linq.Enumerable.FirstOrDefault<Autodesk.Revit.DB.Category>(System.Linq.Enumerable.Cast<Autodesk.Revit.DB.Category>(catLineas.SubCategories), c => c.Name == nombre);
                    bool esNueva = (sub == null);
                    if (sub == null)
                    {
                        sub = _doc.Settings.Categories.NewSubcategory(catLineas, nombre);
                        sub.LineColor = color;
                        sub.SetLineWeight(grosor, GraphicsStyleType.Projection);
                    }
                    // Pattern 0 means continuous and leaves the subcategory's pattern unchanged.
                    if (patron != 0)
                    {
                        ElementId actual = sub.GetLinePatternId(GraphicsStyleType.Projection);
                        if (esNueva || actual == ElementId.InvalidElementId || actual == LinePatternElement.GetSolidPatternId())
                        {
                            ElementId lp = PatronDibujo(patron);
                            if (lp != null) sub.SetLinePatternId(lp, GraphicsStyleType.Projection);
                            else _avisos.Add(Messages.IsoSanPatronAusente() + nombre + Messages.IsoSanPatronPlano());
                        }
                    }
                    gs = sub.GetGraphicsStyle(GraphicsStyleType.Projection);
                }
                catch (Exception ex) { _avisos.Add(Messages.IsoSanEstiloNoCreado() + nombre + Messages.IsoSanEstiloQueda() + ex.Message); }
                _cache[nombre] = gs;
                return gs;
            }

            /// <summary>Patrón de línea por nombre; si no existe se crea y, si falla,
            /// se busca uno del documento cuyo nombre contenga alguna clave.</summary>
            private ElementId PatronDibujo(int patron)
            {
                // Pattern 1 is a dash-and-space pattern, and any other value builds a dash, space,
                // dot, space pattern. The name is looked up first, and the pattern is created only
                // when it is missing.
                ElementId ya;
                if (_patrones.TryGetValue(patron, out ya)) return ya;
                string objetivo = patron == 1 ? Messages.IsoSanPatronTrazos() : Messages.IsoSanPatronFlechas();
                ya = null;
                try
                {
                    LinePatternElement lp = LinePatternElement.GetLinePatternElementByName(_doc, objetivo);
                    if (lp == null)
                    {
                        var pat = new LinePattern(objetivo);
                        List<LinePatternSegment> segs;
                        if (patron != 1)
                        {
                            segs = new List<LinePatternSegment>();
                            segs.Add(new LinePatternSegment(LinePatternSegmentType.Dash, 0.016404199475065617));
                            segs.Add(new LinePatternSegment(LinePatternSegmentType.Space, 0.003937007874015748));
                            segs.Add(new LinePatternSegment(LinePatternSegmentType.Dot, 0.0));
                            segs.Add(new LinePatternSegment(LinePatternSegmentType.Space, 0.003937007874015748));
                        }
                        else
                        {
                            segs = new List<LinePatternSegment>();
                            segs.Add(new LinePatternSegment(LinePatternSegmentType.Dash, 0.00984251968503937));
                            segs.Add(new LinePatternSegment(LinePatternSegmentType.Space, 0.004921259842519685));
                        }
                        pat.SetSegments(segs);
                        lp = LinePatternElement.Create(_doc, pat);
                    }
                    ya = lp.Id;
                }
                catch (Exception)
                {
                    // If looking up or creating the pattern throws, the first document pattern
                    // whose lower-cased name contains any key is used. The keys are compared as
                    // given, and the result is null when none matches.
                    string[] claves = patron == 1
                        ? new [] { Messages.IsoSanPatronClaveTrazos(), Messages.IsoSanPatronClaveDotted(), Messages.IsoSanPatronClaveShortDash(), Messages.IsoSanPatronOtroDash(), Messages.IsoSanPatronOtroDot() }
                        : new [] { Messages.IsoSanPatronClaveDashed(), Messages.IsoSanPatronClaveFlechas(), Messages.IsoSanPatronClaveLongDash(), Messages.IsoSanPatronClaveLarge() };
                    ya = new FilteredElementCollector(_doc)
                        .OfClass(typeof(LinePatternElement)).Cast<LinePatternElement>()
                        .FirstOrDefault(lp => claves.Any(k =>
                            lp.Name.ToLowerInvariant().Contains(k)))?.Id;
                }
                // A null result is cached too, so Para reports the missing pattern each time it
                // creates a new subcategory without trying again.
                _patrones[patron] = ya;
                return ya;
            }

            /// <summary>Tipo de región rellena sólida negra de la capa de símbolos; si no
            /// existe se duplica el primero del documento. Null si no hay relleno sólido.</summary>
            public ElementId GetSolidFillId()
            {
                // The search runs only once per run. Null is returned when the document has no
                // solid fill pattern or no filled region type to duplicate.
                if (_rellenoBuscado) return _relleno;
                _rellenoBuscado = true;
                try
                {
                    FillPatternElement bs = new FilteredElementCollector(_doc)
                        .OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
                        .FirstOrDefault(fp => fp.GetFillPattern().IsSolidFill);
                    if (bs == null) return null;
                    List<FilledRegionType> tipos = new FilteredElementCollector(_doc)
                        .OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().ToList();
                    FilledRegionType sólido = tipos.FirstOrDefault(t => t.Name == Messages.TipoRellenoNegro());
                    if (sólido == null)
                    {
                        if (tipos.Count == 0) return null;
                        // The copy takes the first type found and is set to the solid pattern in
                        // black, with no background pattern and no masking; a type with this name
                        // that already exists is used unchanged.
                        sólido = (FilledRegionType)tipos[0].Duplicate(Messages.TipoRellenoNegro());
                        sólido.ForegroundPatternId = bs.Id;
                        sólido.ForegroundPatternColor = new Autodesk.Revit.DB.Color(0, 0, 0);
                        sólido.BackgroundPatternId = ElementId.InvalidElementId;
                        sólido.IsMasking = false;
                    }
                    _relleno = sólido.Id;
                }
                catch (Exception ex) { _avisos.Add(Messages.IsoSanRellenoNoCreado() + ex.Message); }
                return _relleno;
            }
        }
    }
}
