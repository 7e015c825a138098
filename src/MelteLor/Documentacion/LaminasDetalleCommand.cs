/*
 * Drives an external Revit command that, for each structural piece taken from the selection or
 * from the dialog's options, builds or reuses an assembly with its hosted rebar, generates 3D and
 * section views plus a rebar schedule, and places them on a numbered sheet. Ejecutar reads the
 * dialog, filters and sorts the pieces, then processes each one inside its own transaction group,
 * so a failure rolls that piece back and the loop continues. For each piece, LimpiarAnterior
 * removes views from an earlier run and hands back their sheet, and Encuadrar trims each view's
 * crop to the members. Colocar then places the schedule and viewports, raising the scale through
 * Escalas until Distribuir finds a layout that fits. Grupo classifies elements by category into
 * the GruposDef entries, which also supply the sort order and the sheet-number prefix.
 */
using Annotations;
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using MelteLor.Comun;
using static Resources;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelteLor.Documentacion
{
    [Transaction(TransactionMode.Manual)]
    public partial class LaminasDetalleCommand : ComandoSeguro
    {
        private const string Titulo = "Láminas de detalle";

        // Escalas de vista, de menor a mayor
        private static readonly int[] Escalas = { 10, 20, 25, 50, 75, 100, 125, 150, 200, 250 };

        // Grupos (piezas) que reconoce la orden, en el orden en que aparecen
        private static readonly (string clave, string nombre, string calculo, int orden)[] GruposDef =
        {
            (Messages.bfK(), Messages.bGO(), Messages.bGo(), 0),
            (Messages.bGn(), Messages.bGP(), Messages.bGp(), 1),
            (Messages.BTA(), Messages.bGQ(), Messages.bGq(), 2),
            (Messages.Bsq(), Messages.bGR(), Messages.bGr(), 3),
            (Messages.BTB(), Messages.bGS(), Messages.bGs(), 4),
        };

        /// <summary>
        /// Returns Cancelled when the license gate refuses, the dialog is dismissed or no piece
        /// qualifies, and Failed when there is no active UI document. Otherwise it returns
        /// Succeeded, even if every piece ended in the skipped list.
        /// </summary>
        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true)) return Result.Cancelled;
            var uidoc = commandData.Application.ActiveUIDocument;
            if (uidoc == null) { message = Messages.ZU(); return Result.Failed; }
            var doc = uidoc.Document;

            // Las piezas seleccionadas que pertenecen a algún grupo
            var seleccion = uidoc.Selection.GetElementIds()
                .Select(doc.GetElement).Where(e => e != null && Grupo(e).HasValue).ToList();

            // Si no han seleccionado nada, se ofrecen las del modelo
            var delModelo = seleccion.Count > 0 ? new List<Element>() : PiezasDelModelo(doc).ToList();

            // The dialog text depends on whether a usable selection exists. With one, it states
            // how many pieces were selected; without one, the model-wide group checkboxes and
            // filters below are added.
            var f = new Formulario(Messages.bfG(),
                seleccion.Count > 0
                    ? Formulario.Pluralize(seleccion.Count, Messages.bfH(), Messages.bfh()) + Messages.bfI()
                    : Messages.bfg());
            f.BotonAceptar = Messages.bdo();

            // Group checkboxes are keyed by the Messages.bfJ() prefix plus the group clave, the
            // same key that is rebuilt when they are read back after the dialog. Three of the
            // groups start ticked.
            if (seleccion.Count == 0)
            {
                f.Seccion(Messages.bfi());
                foreach (var g in GruposDef)
                {
                    // Counts the model pieces that fall into each group so the count can appear in
                    // the checkbox text.
                    int n = delModelo.Count(e => Grupo(e).Value.clave == g.clave);
                    f.SiNo(Messages.bfJ() + g.clave,
                           string.Format(Messages.bfj(), g.nombre, n, g.calculo, g.calculo),
                           g.clave == Messages.bfK() || g.clave == Messages.BTA() || g.clave == Messages.BTB());
                }

                // These two options are read back later: the first keeps only pieces that host
                // rebar, the second only pieces visible in the active view.
                f.SiNo(Messages.bfk(), Messages.bfL(), true);
                f.SiNo(Messages.bfl(), Messages.bfM(), false);
            }

            f.Seccion(Messages.BrF());
            // The chosen index becomes the starting view scale once the dialog closes.
            f.Opcion(Messages.aTc(), Messages.BJG(), new[] { Messages.bfm(), Messages.bfN(), Messages.bfn(), Messages.BJH(), Messages.BJh() }, 0, true);
            f.SiNo(Messages.bfO(), Messages.bfo(), true);
            f.SiNo(Messages.aCf(), Messages.bfP(), true);

            f.Seccion(Messages.BrB());
            f.SiNo(Messages.bfp(), Messages.bfQ(), true);
            f.SiNo(Messages.bfq(), Messages.aOO(), true);
            f.SiNo(Messages.bfR(), Messages.bfr(), true);
            f.SiNo(Messages.bfS(), Messages.bfs(), false);
            f.SiNo(Messages.bfT(), Messages.bft(), true);
            f.SiNo(Messages.BGV(), Messages.bfU(), true);

            f.Seccion(Messages.bfu());
            f.SiNo(Messages.BZF(), Messages.bfV(), true);
            // Offers only family types whose category is the title-block category; the chosen type
            // is used when new sheets are created.
            f.Tipo<FamilySymbol>(Messages.baQ(), Messages.baq(), doc, fs => fs.Category != null && fs.Category.Id.Value == (long)BuiltInCategory.OST_TitleBlocks, Messages.bfv());

            // After confirmation the scale option is clamped to 0–4 and mapped through {10, 10,
            // 20, 25, 50}. Index 3 yields 25, and an out-of-range index 7 is clamped to 4 and
            // yields 50.
            if (!f.Mostrar(commandData.Application)) return Result.Cancelled;

            // — Lo que se ha elegido ———————
            int escala      = new[] { 10, 10, 20, 25, 50 }[ValueHelpers.Clamp(f.LeerOpcion(Messages.aTc()), 0, 4)];
            bool todoModelo = f.LeerSiNo(Messages.bfO());
            bool soloVisibles = f.LeerSiNo(Messages.aCf());
            FamilySymbol cajetin = f.LeerTipo<FamilySymbol>(Messages.baQ());

            // Se eligen las piezas que van a ser ensambladas en función de los grupos
            IList<Element> grupos;
            // A usable selection always wins: the model-wide group, visibility and rebar filters
            // apply only when nothing usable was selected.
            if (seleccion.Count > 0)
                grupos = seleccion;
            else
            {
                // Rebuilds the checkbox keys to find which groups were ticked.
                var claves = new HashSet<string>(GruposDef.Where(g => f.LeerSiNo(Messages.bfJ() + g.clave)).Select(g => g.clave));
                IEnumerable<Element> elegidos = delModelo.Where(e => claves.Contains(Grupo(e).Value.clave));
                if (f.LeerSiNo(Messages.bfl()))
                {
                    // Collects the ids of the non-type elements in the active view once, as a set
                    // of long values, so each candidate is checked with a hash lookup.
                    var visibles = new HashSet<long>(new FilteredElementCollector(doc, doc.ActiveView.Id)
                        .WhereElementIsNotElementType().ToElementIds().Select(id => id.Value));
                    elegidos = elegidos.Where(e => visibles.Contains(e.Id.Value));
                }
                // ArmadoDe returns an empty list both for pieces without rebar and for any piece
                // whose lookup throws, so both kinds are dropped here.
                if (f.LeerSiNo(Messages.bfk()))
                    elegidos = elegidos.Where(e => ArmadoDe(e).Count > 0);
                grupos = elegidos.ToList();
            }

            // An empty result shows a report and cancels before any transaction is opened.
            if (grupos.Count == 0) { Informe.Mostrar(Messages.bfG(), Messages.bfW(), new[] { Messages.bfw() }); return Result.Cancelled; }

            // When the column-inclusion option is on and any column is among the pieces, the
            // option is switched off for the whole run and a notice is added to the report.
            bool hayPilares = soloVisibles && grupos.Any(e => Grupo(e)?.clave == Messages.BTA());
            if (hayPilares) soloVisibles = false;

            // Con una por tipo se toma, de cada tipo, la que mejor está ya ensamblada
            IEnumerable<Element> candidatas = !todoModelo
                ? grupos
                : grupos.GroupBy(e => (e.Category?.Id.Value ?? 0L, e.GetTypeId().Value, Marca(e)))
                        .Select(g => g.OrderBy(e => EstadoEnsamblaje(doc, e)).First());

            var piedras = candidatas.OrderBy(e => Grupo(e).Value.orden).ThenBy(e => NombrePieza(doc, e), StringComparer.OrdinalIgnoreCase).ToList();

            // tareas holds the last sheet number used per prefix during this run, so numbering
            // continues from there for the next piece of the same group. cuadros caches sheet-set
            // ids by name for AsignarConjunto.
            var tareas       = new Dictionary<string, int>();
            var cuadros      = new Dictionary<string, ElementId>();
            // -1 is used when there is no active view. LimpiarAnterior compares view ids against
            // this value so that the view the user is on is renamed instead of deleted.
            long vistaActiva = uidoc.ActiveView?.Id.Value ?? -1;
            var omitidos     = new List<string>();
            var hechos       = new List<string>();
            var avisos       = new List<string>();
            // Notices are collected separately and appended after the finished-piece lines in the
            // final report.
            if (hayPilares) avisos.Add(Messages.bfX());
            if (piedras.Any(e => Grupo(e)?.clave == Messages.BTB())) avisos.Add(Messages.bfx());

            // ——— Vistas de despiece ———
            ViewSheet ultima = null;
            // The outer group is assimilated at the end, so the whole run becomes a single undo
            // step. Each piece gets its own inner group, which is assimilated on success or rolled
            // back on failure.
            using (var tgr = new TransactionGroup(doc, Messages.bfY()))
            {
                tgr.Start();
                foreach (Element p in piedras)
                {
                    string nombre = NombrePieza(doc, p);

                    // Si una pieza no se puede componer se omite y se sigue con la siguiente.
                    using (var tg = new TransactionGroup(doc, Messages.bfy() + nombre))
                    using (var t = new Transaction(doc, Messages.bfZ() + nombre))
                    try
                    {
                        // t is constructed before the assembly transaction but only started after
                        // that one has committed, because Revit allows only one open transaction
                        // per document at a time.
                        tg.Start();

                        // El ensamblaje se crea en una transacción propia
                        AssemblyInstance ens;
                        // The assembly is committed separately so later steps see it as an
                        // existing element. Because both transactions sit inside tg, a later
                        // failure still rolls the assembly back. SinAvisos is installed as the
                        // failures preprocessor on both transactions.
                        using (var t0 = new Transaction(doc, Messages.bfz() + nombre))
                        {
                            t0.Start();
                            var fho0 = t0.GetFailureHandlingOptions();
                            fho0.SetFailuresPreprocessor(new SinAvisos());
                            t0.SetFailureHandlingOptions(fho0);
                            ens = Ensamblar(doc, p, soloVisibles, nombre);
                            // A commit that does not end in Committed throws, which sends this
                            // piece to the skipped list.
                            if (t0.Commit() != TransactionStatus.Committed)
                                throw new InvalidOperationException(Messages.bGA());
                        }

                        string nota = Messages.bu();
                        t.Start();
                        var fho1 = t.GetFailureHandlingOptions();
                        fho1.SetFailuresPreprocessor(new SinAvisos());
                        t.SetFailureHandlingOptions(fho1);

                        // num is how many earlier views of this assembly were removed, and lamina
                        // is the sheet that held them, if any. Both feed the sheet reuse below and
                        // the report line.
                        var (num, lamina) = LimpiarAnterior(doc, ens, nombre, vistaActiva);

                        string categoria = ens.AssemblyTypeName ?? Messages.bu();
                        // The assembly type name counts as already set when it equals the base
                        // name, or when it has the base-plus-piece-name form with the same
                        // Messages.IJ() and Messages.Sc() pieces that NombrePieza uses. Renaming
                        // is attempted only otherwise.
                        bool nombrado = categoria == Messages.Bip() + nombre || categoria.StartsWith(Messages.Bip() + nombre + Messages.IJ(), StringComparison.Ordinal) && categoria.EndsWith(Messages.Sc(), StringComparison.Ordinal);
                        // Tries up to 50 names: attempt 0 uses the base name, attempt 1 formats
                        // the piece name with 2, attempt 2 with 3, and so on. An ArgumentException
                        // moves on to the next name; an InvalidOperationException stops trying and
                        // leaves the current name in place.
                        for (int intento = 0; intento < 50 && !nombrado; intento++)
                        {
                            try
                            {
                                ens.AssemblyTypeName = intento == 0 ? Messages.Bip() + nombre : string.Format(Messages.bGa(), nombre, intento + 1);
                                break;
                            }
                            catch (Autodesk.Revit.Exceptions.ArgumentException) { }   // ocupado
                            catch (Autodesk.Revit.Exceptions.InvalidOperationException) { break; }
                        }
                        // Regenerates so the renamed assembly and its members are current before
                        // any views are created from it.
                        doc.Regenerate();

                        var vistas = new List<View>();
                        // Only rebar that actually ended up in the assembly is used. This can
                        // differ from the hosted bars when some of them already belonged to
                        // another assembly or when an existing assembly was reused.
                        var aceros = AcerosDe(doc, ens);

                        var dtra = Grupo(p);
                        // Framing pieces pass themselves to Encuadrar so their crops are limited
                        // around the piece; all other groups pass null.
                        bool esPerfil = dtra?.clave == Messages.BTB();
                        var tramo  = esPerfil ? p : null;

                        // Adds one assembly detail section when its checkbox is ticked, names it
                        // from the piece name and a suffix, fits its crop and marks every assembly
                        // bar as unobscured. A bar that refuses is skipped without stopping the
                        // piece.
                        void AgregarSeccion(bool pedida, AssemblyDetailViewOrientation orientacion, string sufijo)
                        {
                            if (!pedida) return;
                            ViewSection seccion = AssemblyViewUtils.CreateDetailSection(doc, ens.Id, orientacion);
                            Nombrar(seccion, escala, nombre + Messages.Bql() + sufijo);
                            Encuadrar(doc, seccion, ens, tramo);
                            foreach (Rebar barra in aceros)
                                try { barra.SetUnobscuredInView(seccion, true); } catch { }
                            vistas.Add(seccion);
                        }

                        // The 3D view is prepared the same way as the sections, but uses
                        // shaded-with-edges display.
                        if (f.LeerSiNo(Messages.bfp()))
                        {
                            View3D v3 = AssemblyViewUtils.Create3DOrthographic(doc, ens.Id);
                            Nombrar(v3, escala, nombre + Messages.bGB());
                            Encuadrar(doc, v3, ens, tramo);
                            v3.DisplayStyle = DisplayStyle.ShadingWithEdges;
                            foreach (Rebar barra in aceros)
                                try { barra.SetUnobscuredInView(v3, true); } catch { }
                            vistas.Add(v3);
                        }

                        // The order of these calls sets the order of views in vistas. That is the
                        // order in which Distribuir fills rows on the sheet, and vistas[0] is the
                        // view used to test whether a sheet can take the views.
                        AgregarSeccion(f.LeerSiNo(Messages.bfq()), AssemblyDetailViewOrientation.ElevationTop, Messages.aOO());
                        AgregarSeccion(f.LeerSiNo(Messages.bfR()), AssemblyDetailViewOrientation.DetailSectionB, Messages.bfr());
                        AgregarSeccion(f.LeerSiNo(Messages.bfS()), AssemblyDetailViewOrientation.DetailSectionA, Messages.bfs());
                        AgregarSeccion(f.LeerSiNo(Messages.bfT()), AssemblyDetailViewOrientation.ElevationBottom, Messages.bGb());

                        // Listado de armado
                        ViewSchedule cuadro = null;
                        // A schedule is created only when requested and when the assembly contains
                        // bars. It is limited to the rebar category and then shaped by
                        // ConfigurarCuadro.
                        if (f.LeerSiNo(Messages.BGV()) && aceros.Count > 0)
                        {
                            cuadro = AssemblyViewUtils.CreateSingleCategorySchedule(doc, ens.Id, new ElementId(BuiltInCategory.OST_Rebar));
                            Nombrar(cuadro, nombre + Messages.bGC());
                            ConfigurarCuadro(cuadro);
                        }

                        // Lámina: se reutiliza la anterior si admite las vistas; si no, se crea
                        if (f.LeerSiNo(Messages.BZF()))
                        {
                            // When no title block was chosen, InvalidElementId is passed through.
                            ElementId tipoCajetin = cajetin?.Id ?? ElementId.InvalidElementId;
                            // The earlier sheet is reused only if it still exists and either there
                            // are no views or the first view can be added to it. A reused sheet
                            // keeps its existing number.
                            bool reutilizada = lamina != null && lamina.IsValidObject
                                && (vistas.Count == 0 || Viewport.CanAddViewToSheet(doc, lamina.Id, vistas[0].Id));
                            ViewSheet hoja;
                            if (reutilizada)
                                hoja = lamina;
                            else
                            {
                                // A plain sheet is tried first. If the first view cannot be placed
                                // on it, that sheet is deleted and an assembly sheet is created
                                // instead.
                                hoja = ViewSheet.Create(doc, tipoCajetin);
                                if (vistas.Count > 0 && !Viewport.CanAddViewToSheet(doc, hoja.Id, vistas[0].Id))
                                {
                                    doc.Delete(hoja.Id);
                                    hoja = AssemblyViewUtils.CreateSheet(doc, ens.Id, tipoCajetin);
                                }
                            }
                            // A failed rename is ignored and the sheet keeps its current name.
                            try { hoja.Name = Messages.bGc() + nombre; } catch { }

                            var def = Grupo(p).Value;
                            // Sheets are put into a set named after the group's nombre. cuadros
                            // avoids looking the set up or creating it again for later pieces.
                            AsignarConjunto(doc, hoja, Messages.bGD() + def.nombre, cuadros);
                            string prefijo = def.calculo;
                            if (!reutilizada)
                            {
                                // Numbers already taken by other sheets are collected
                                // case-insensitively. This sheet is left out so its own current
                                // number does not block it.
                                var ocupados = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                                    .Where(s => s.Id != hoja.Id).Select(s => s.SheetNumber), StringComparer.OrdinalIgnoreCase);
                                // Numbering resumes after the last number used for this prefix in
                                // this run, with up to 500 tries. Example: tareas holds 3 and the
                                // formatted number for 4 is taken, so 4 is skipped and 5 is set,
                                // and tareas then holds 5. An ArgumentException from the setter
                                // also moves on to the next number.
                                int numero = tareas.TryGetValue(prefijo, out int previo) ? previo : 0;
                                for (int intento = 0; intento < 500; intento++)
                                {
                                    numero++;
                                    if (ocupados.Contains(string.Format(Messages.aUj(), prefijo, numero))) continue;
                                    try
                                    {
                                        hoja.SheetNumber = string.Format(Messages.aUj(), prefijo, numero);
                                        break;
                                    }
                                    catch (Autodesk.Revit.Exceptions.ArgumentException) { }
                                }
                                // Stored even when all 500 tries failed, so the next piece
                                // continues from the last number tried.
                                tareas[prefijo] = numero;
                            }

                            // Regenerates so the new sheet's title block has a bounding box that
                            // Colocar can measure.
                            doc.Regenerate();
                            // Colocar returns the scale actually used. A different scale, a
                            // framing piece above 50, or a dropped schedule each add text to this
                            // piece's note.
                            int escalaFinal = Colocar(doc, hoja, vistas, cuadro, escala, out bool sinCuadro);
                            if (escalaFinal != escala) nota = string.Format(Messages.bGd(), escalaFinal);
                            if (esPerfil && escalaFinal > 50) nota += Messages.bGE();
                            if (sinCuadro) nota += Messages.bGe();
                            // Only the first sheet of the run is remembered; it becomes the active
                            // view after the loop.
                            if (ultima == null) ultima = hoja;
                        }

                        t.Commit();
                        // Assimilate merges the assembly transaction and this one into a single
                        // item within the outer group.
                        tg.Assimilate();
                        // The report line gets a further note when earlier views of the same
                        // assembly were replaced.
                        hechos.Add(string.Format(Messages.bGF(), nombre, vistas.Count, cuadro != null ? Messages.bGf() : Messages.bu(), aceros.Count, nota)
                                   + (num > 0 ? Messages.bGG() : Messages.ge()));
                    }
                    catch (Exception ex)
                    {
                        // The inner transaction is rolled back before the group, and each only if
                        // it is still open. The assembly committed in t0 is undone together with
                        // the group.
                        if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                        if (tg.HasStarted() && !tg.HasEnded()) tg.RollBack();
                        // Si no se consigue hacer una pieza se deja anotado y se sigue con el resto
                        omitidos.Add(nombre + Messages.gH() + ex.Message);
                    }
                }
                tgr.Assimilate();
            }

            if (ultima != null)
            {
                // Switching views may throw; on failure the current view simply stays active.
                try { uidoc.ActiveView = ultima; } catch { }
            }

            string titulo = Messages.bfG();
            // The summary shows the requested scale, not the per-piece scales, which appear in the
            // individual notes.
            string resumen = string.Format(Messages.bGg(), hechos.Count, escala);
            IEnumerable<string> lineas = hechos.Concat(avisos);
            // Skipped pieces are listed after a separator and a heading, each with its exception
            // message.
            IEnumerable<string> fallos = omitidos.Count > 0 ? new[] { Messages.bu(), Messages.BVn() }.Concat(omitidos) : Enumerable.Empty<string>();
            Informe.Mostrar(titulo, resumen, lineas.Concat(fallos));
            return Result.Succeeded;
        }

        // Ensamblaje de la pieza con su armado; si ya tiene uno de su categoría, se usa ése.
        private static AssemblyInstance Ensamblar(Document doc, Element pieza, bool conPilares, string u)
        {
            // A piece already in an assembly is reused only if that assembly is named by the
            // piece's own category. Any other assembly throws, so the piece is skipped.
            if (pieza.AssemblyInstanceId != ElementId.InvalidElementId)
                if (doc.GetElement(pieza.AssemblyInstanceId) is AssemblyInstance ya)
                    return pieza.Category != null && ya.NamingCategoryId == pieza.Category.Id ? ya
                        : throw new InvalidOperationException(Messages.bGH());

            // The member set starts with the piece and adds every bar it hosts.
            var ids = new HashSet<ElementId> { pieza.Id };
            foreach (var barra in ArmadoDe(pieza)) ids.Add(barra.Id);

            if (conPilares)
            {
                // Los pilares que arrancan de la cimentación entran en su ensamblaje
                var dtr = Grupo(pieza);
                // This step applies only to pieces in the Messages.bfK() group. The search box
                // spans the piece's plan footprint from 0.05 ft below its top to 0.5 ft above it,
                // in Revit's internal feet. Example: a top at Z = 2.0 gives a box from 1.95 to
                // 2.5.
                if (dtr != null && dtr.Value.clave == Messages.bfK() && pieza.get_BoundingBox(null) is BoundingBoxXYZ b)
                {
                    var buche = new Outline(
                        new XYZ(b.Min.X, b.Min.Y, b.Max.Z - 0.05),
                        new XYZ(b.Max.X, b.Max.Y, b.Max.Z + 0.5));
                    foreach (var h in new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_StructuralColumns)
                        .WhereElementIsNotElementType()
                        .WherePasses(new BoundingBoxIntersectsFilter(buche)))
                        if (h.AssemblyInstanceId == ElementId.InvalidElementId) ids.Add(h.Id);
                }
            }

            // Lo que ya pertenece a otro ensamblaje se queda fuera
            ids.RemoveWhere(id => doc.GetElement(id)?.AssemblyInstanceId is ElementId asm && asm != ElementId.InvalidElementId);
            // Revit must accept the piece's category as the naming category for the final member
            // set; otherwise an exception is thrown and the piece is skipped.
            if (!AssemblyInstance.IsValidNamingCategory(doc, pieza.Category.Id, ids))
                throw new InvalidOperationException(Messages.bGh());
            return AssemblyInstance.Create(doc, ids, pieza.Category.Id);
        }

        // 0: en un ensamblaje propio; 1: sin ensamblaje; 2: en uno de otra categoría
        private static int EstadoEnsamblaje(Document doc, Element e)
        {
            // The ranking is used only as a sort key, so a lower value is preferred.
            if (e.AssemblyInstanceId == ElementId.InvalidElementId) return 1;
            return doc.GetElement(e.AssemblyInstanceId) is AssemblyInstance a && e.Category != null
                   && a.NamingCategoryId == e.Category.Id ? 0 : 2;
        }

        // Vistas de una pasada anterior del mismo ensamblaje: se borran y se devuelve
        // la lámina que las contenía, para reutilizarla.
        private static (int, ViewSheet) LimpiarAnterior(Document doc, AssemblyInstance ens, string u, long activa)
        {
            // prefijoVista is the prefix given to generated section names, and nombreL1 is the
            // name given to the piece's sheet. Only views and sheets named the way this command
            // names them are matched.
            string prefijoVista = u + Messages.Bql(), nombreL1 = Messages.bGc() + u;
            // hojas holds every non-template view tied to the assembly, both sheets and other
            // views.
            var hojas = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                        .Where(v => !v.IsTemplate && v.AssociatedAssemblyInstanceId == ens.Id).ToList();
            var L1 = hojas.Where(v => !(v is ViewSheet) && v.Name.StartsWith(prefijoVista, StringComparison.Ordinal)).ToList();
            // With no earlier generated views, nothing is deleted and no sheet is offered for
            // reuse, even if an assembly sheet exists.
            if (L1.Count == 0) return (0, null);

            var maleza = new HashSet<long>(L1.Select(v => v.Id.Value));
            // Candidate sheets are the assembly's own sheets plus any sheet holding a viewport or
            // schedule instance of a view that is about to be removed.
            var usada = new HashSet<ElementId>(hojas.OfType<ViewSheet>().Select(s => s.Id));
            foreach (var vp in new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>())
                if (maleza.Contains(vp.ViewId.Value)) usada.Add(vp.SheetId);
            foreach (var ss in new FilteredElementCollector(doc).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>())
                if (maleza.Contains(ss.ScheduleId.Value)) usada.Add(ss.OwnerViewId);

            // Of those, only sheets with the expected name qualify. When there are several, the
            // one with the lowest sheet number in ordinal order wins.
            var L0 = usada.Select(doc.GetElement).OfType<ViewSheet>().Where(s => s.Name == nombreL1)
                     .OrderBy(s => s.SheetNumber, StringComparer.Ordinal).FirstOrDefault();

            // La vista activa no se puede borrar: se renombra y se quita de la lámina
            var huerfanos = L1.Where(v => v.Id.Value != activa).Select(v => v.Id).ToList();
            // Up to 50 renames are tried so the kept active view no longer carries the generated
            // name. Its viewport or schedule instance on the reused sheet is then added to the
            // deletions, which frees that sheet for the new views.
            foreach (var v in L1.Where(v => v.Id.Value == activa))
            {
                string nombre = v.Name;
                for (int n = 0; n < 50; n++)
                    try { v.Name = nombre + (n == 0 ? Messages.aEu() : string.Format(Messages.bGI(), n + 1)); break; }
                    catch (Autodesk.Revit.Exceptions.ArgumentException) { }
                if (L0 != null)
                    huerfanos.AddRange(new FilteredElementCollector(doc, L0.Id)
                        .WhereElementIsNotElementType()
                        .Where(h => (h is Viewport vpt && vpt.ViewId.Value == activa)
                                 || (h is ScheduleSheetInstance sch && sch.ScheduleId.Value == activa))
                        .Select(h => h.Id));
            }
            // A single Delete call removes the views and those sheet items together.
            if (huerfanos.Count > 0) doc.Delete(huerfanos);
            // The returned count includes any active view that was kept and renamed.
            return (L1.Count, L0);
        }

        // Armado alojado en la pieza.
        private static List<Rebar> ArmadoDe(Element pieza)
        {
            try
            {
                // A piece that cannot host rebar, a null host, or any exception all give an empty
                // list rather than failing the caller.
                var host = RebarHostData.GetRebarHostData(pieza);
                return host?.GetRebarsInHost()?.ToList() ?? new List<Rebar>();
            }
            catch { return new List<Rebar>(); }
        }

        // Sólo las barras de este ensamblaje.
        private static List<Rebar> AcerosDe(Document familia, AssemblyInstance ens) => ens.GetMemberIds().Select(familia.GetElement).OfType<Rebar>().ToList();

        // Recorta la vista a lo que ocupan los miembros del ensamblaje, con un margen.
        private static void Encuadrar(Document doc, View vista, AssemblyInstance ens, Element tramo = null)
        {
            // Any exception leaves the view with the crop Revit gave it.
            try
            {
                BoundingBoxXYZ caja = vista.CropBox;
                // World bounding boxes are converted into the crop box's own coordinates, where X
                // and Y run across the view and Z is depth, so the limits can be compared with the
                // crop directly.
                Transform inv = caja.Transform.Inverse;

                (double, double, double, double) Limites(IEnumerable<ElementId> ids)
                {
                    // Starting at MaxValue and MinValue means a set with no bounding boxes returns
                    // MaxValue as its minimum, which the callers test for.
                    double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
                    foreach (ElementId id in ids)
                    {
                        BoundingBoxXYZ bb = doc.GetElement(id)?.get_BoundingBox(null);
                        if (bb == null) continue;
                        // All eight corners are transformed because, in a rotated view, any corner
                        // can be the extreme one.
                        foreach (double x in new[] { bb.Min.X, bb.Max.X })
                            foreach (double y in new[] { bb.Min.Y, bb.Max.Y })
                                foreach (double z in new[] { bb.Min.Z, bb.Max.Z })
                                {
                                    XYZ local = inv.OfPoint(new XYZ(x, y, z));
                                    minX = Math.Min(minX, local.X);
                                    minY = Math.Min(minY, local.Y);
                                    maxX = Math.Max(maxX, local.X);
                                    maxY = Math.Max(maxY, local.Y);
                                }
                    }
                    return (minX, minY, maxX, maxY);
                }

                (double Menor, double MenorY, double Mayor, double MayorY) = Limites(ens.GetMemberIds());

                // Con una viga, el encuadre no pasa de medio metro más allá de la viga
                if (tramo != null)
                {
                    var (amb, abaj, arr, deg) = Limites(new[] { tramo.Id });
                    if (amb != double.MaxValue)
                    {
                        // 500 mm converted to Revit's internal feet at 304.8 mm per foot. Each
                        // side is clamped to the beam's limit plus this allowance, so members
                        // reaching farther than that are cut off in the view.
                        const double holgura = 500 / 304.8;   // medio metro
                        Menor = Math.Max(Menor, amb - holgura); MenorY = Math.Max(MenorY, abaj - holgura);
                        Mayor = Math.Min(Mayor, arr + holgura); MayorY = Math.Min(MayorY, deg + holgura);
                    }
                }

                // Skips the crop when nothing had a box, or when the extent is below 0.001 ft on
                // either axis.
                if (Menor == double.MaxValue || Mayor - Menor < 0.001 || MayorY - MenorY < 0.001) return;
                // The margin is 6% of the larger side plus 0.25 ft. Example: a 10 ft by 2 ft
                // extent gives 10 × 0.06 + 0.25 = 0.85 ft on every side. The crop's existing Z
                // range is kept.
                double margen = Math.Max(Mayor - Menor, MayorY - MenorY) * 0.06 + 0.25;
                vista.CropBoxActive = true;
                vista.CropBox = new BoundingBoxXYZ
                {
                    Transform = caja.Transform,
                    Min = new XYZ(Menor - margen, MenorY - margen, caja.Min.Z),
                    Max = new XYZ(Mayor + margen, MayorY + margen, caja.Max.Z),
                };
                // The crop stays active, but its frame is hidden.
                vista.CropBoxVisible = false;
            }
            catch { }
        }

        // Dos vistas no pueden llamarse igual: Revit rechaza la segunda.
        private static void Nombrar(View v, string x)
        {
            // Attempt 0 uses the name as given; later attempts format it with a counter starting
            // at 2. Only an ArgumentException moves on, and after 50 failures the view keeps its
            // previous name.
            for (int n = 0; n < 50; n++)
                try { v.Name = n == 0 ? x : string.Format(Messages.aMr(), x, n + 1); break; }
                catch (Autodesk.Revit.Exceptions.ArgumentException) { }
        }

        // ——— Listado de aceros ———
        private static void ConfigurarCuadro(ViewSchedule Grafico)
        {
            try
            {
                ScheduleDefinition sd = Grafico.Definition;
                // These strings are parsed as BuiltInParameter names, and their order here becomes
                // the column order.
                string[] orden = { Messages.bGi(), Messages.bGJ(), Messages.bGj(), Messages.bGK(), Messages.bGk(), Messages.bGL() };
                IList<SchedulableField> disponibles = sd.GetSchedulableFields();
                var elegidos = new List<SchedulableField>();
                foreach (string llave in orden)
                {
                    // Names that don't parse, and fields the schedule can't show, are skipped
                    // silently.
                    if (!Enum.TryParse(llave, out BuiltInParameter bip)) continue;
                    var cuentado = disponibles.FirstOrDefault(f => f.ParameterId.Value == (long)bip);
                    if (cuentado != null) elegidos.Add(cuentado);
                }
                if (elegidos.Count < 3) return;               // con tan pocos campos se deja como está

                sd.ClearFields();
                ScheduleField fabricante = null;
                foreach (var campoCaja in elegidos)
                {
                    ScheduleField cuentado = sd.AddField(campoCaja);
                    // The field that matches the first name in the list is kept so it can become
                    // the sort and grouping key.
                    if (Enum.TryParse(Messages.bGi(), out BuiltInParameter BIP) && campoCaja.ParameterId.Value == (long)BIP)
                        fabricante = cuentado;
                }
                sd.IsItemized = true;                   // una línea por barra
                // Existing sorting is cleared only when that field exists; otherwise the default
                // sort is left alone.
                if (fabricante != null)
                {
                    sd.ClearSortGroupFields();
                    sd.AddSortGroupField(new ScheduleSortGroupField(fabricante.FieldId));
                }
            }
            catch { }
        }

        // ——— Coloca cuadro y vistas en la lámina, subiendo de escala hasta que quepan ———
        private static int Colocar(Document doc, ViewSheet hoja, List<View> vistas, ViewSchedule cuadro, int escala, out bool sinCuadro)
        {
            sinCuadro = false;

            // El área útil es la del cajetín; sin él, la de la hoja
            BoundingBoxXYZ zona = new FilteredElementCollector(doc, hoja.Id)
                .OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType()
                .FirstElement()?.get_BoundingBox(hoja);
            double Menor, MenorY, Mayor, MayorY;
            // A title-block box narrower than 0.1 ft counts as missing. The sheet outline is used
            // next, and if that is also under 0.1 ft wide, a fixed 1.38 by 0.97 ft area is
            // assumed.
            if (zona != null && zona.Max.X - zona.Min.X > 0.1)
            { Menor = zona.Min.X; MenorY = zona.Min.Y; Mayor = zona.Max.X; MayorY = zona.Max.Y; }
            else
            {
                BoundingBoxUV outline = hoja.Outline;
                Menor = outline.Min.U; MenorY = outline.Min.V; Mayor = outline.Max.U; MayorY = outline.Max.V;
                if (Mayor - Menor < 0.1) { Menor = 0; MenorY = 0; Mayor = 1.38; MayorY = 0.97; }
            }
            double ancho = Mayor - Menor, ubica = MayorY - MenorY;
            // The margin is 4% of the shorter side, and a further 16% of the width is kept free on
            // the right. Example: with the fixed 1.38 by 0.97 area, the margin is 0.0388 ft and
            // the right limit is 1.38 − 0.0388 − 0.2208 = 1.1204 ft.
            double margen = Math.Min(ancho, ubica) * 0.04;
            double izq = Menor + margen, arriba = MayorY - margen, abajo = MenorY + margen;
            double derecha = Mayor - margen - ancho * 0.16;

            if (cuadro != null)
            {
                // The schedule is first placed at the top-left usable corner and regenerated so
                // its real size can be read.
                var planilla = ScheduleSheetInstance.Create(doc, hoja.Id, cuadro.Id, new XYZ(izq, arriba, 0));
                doc.Regenerate();

                BoundingBoxXYZ ocupa = planilla.get_BoundingBox(hoja);
                // If no box can be read, the width is taken as a quarter of the usable width and
                // the height as zero.
                double anchoPlanilla = ocupa != null ? ocupa.Max.X - ocupa.Min.X : ancho * 0.25;
                // The schedule is dropped when it is taller than the usable height or wider than
                // 60% of the width left for content; sinCuadro reports this to the caller.
                if ((ocupa != null ? ocupa.Max.Y - ocupa.Min.Y : 0) > arriba - abajo || anchoPlanilla > (derecha - izq) * 0.6)
                { doc.Delete(planilla.Id); sinCuadro = true; }
                else
                {
                    // Arriba a la derecha; las vistas ocupan lo que queda a su izquierda
                    double dx = derecha - anchoPlanilla - (ocupa?.Min.X ?? izq);
                    // The move aligns the schedule's right edge with derecha and its top with
                    // arriba. derecha then shrinks by the schedule width plus a margin so the
                    // views stay clear of it.
                    double dy = arriba - (ocupa?.Max.Y ?? arriba);
                    ElementTransformUtils.MoveElement(doc, planilla.Id, new XYZ(dx, dy, 0));
                    derecha -= anchoPlanilla + margen;
                }
            }

            // Each view the sheet accepts gets a viewport at the sheet centre. Views it refuses
            // are left off the sheet without any error.
            var room = new List<Viewport>();
            foreach (View v in vistas)
                if (Viewport.CanAddViewToSheet(doc, hoja.Id, v.Id))
                    room.Add(Viewport.Create(doc, hoja.Id, v.Id, new XYZ((Menor + Mayor) / 2, (MenorY + MayorY) / 2, 0)));

            // With no viewports, the requested scale is returned unchanged.
            if (room.Count == 0) return escala;

            // The search starts at the requested scale's position in Escalas, or at index 1 when
            // that scale is absent. Example: a requested 25 starts at index 2 and tries 25, 50, 75
            // and so on.
            int yOrigen = Array.IndexOf(Escalas, escala);
            if (yOrigen < 0) yOrigen = 1;
            for (int i = yOrigen; i < Escalas.Length; i++)
            {
                escala = Escalas[i];
                foreach (View v in vistas)
                    try
                    {
                        // A view whose scale can't be set keeps its current scale, and the loop
                        // still measures it.
                        v.Scale = escala;
                    }
                    catch
                    {
                    }

                doc.Regenerate();
                // In test mode Distribuir only reports whether every viewport fits, and the first
                // scale that fits ends the search. When none fits, the loop ends at 250.
                if (Distribuir(room, izq, derecha, arriba, abajo, margen, false))
                    break;
            }
            // The final call positions the viewports. If they still don't fit, it returns false
            // before moving anything, which leaves them at the centre, and the largest scale tried
            // is returned.
            Distribuir(room, izq, derecha, arriba, abajo, margen, true);
            return escala;
        }

        // Reparte las vistas en filas; en vertical se avanza con la altura de la fila más alta, más el margen
        private static bool Distribuir(List<Viewport> todas, double izq, double derecha, double arriba, double abajo, double margen, bool encajar)
        {
            // Gaps between viewports are 80% of the sheet margin.
            double mar = margen * 0.8;

            var filas = new List<List<(Viewport, double, double)>>();
            var fila = new List<(Viewport, double, double)>();
            double acumuladas = 0;
            foreach (Viewport vp in todas)
            {
                (double An, double Al) = Medir(vp);
                // A single viewport wider than the available width means there is no layout at
                // this scale.
                if (An > derecha - izq + 1e-6) return false;
                // Rows are filled left to right, and acumuladas includes a gap after every
                // viewport. Example: width 1.0, gap 0.03 and viewport widths 0.4, 0.4 and 0.3.
                // After two viewports the total is 0.86, and 0.86 + 0.3 > 1.0 starts a second row.
                if (fila.Count > 0 && acumuladas + An > derecha - izq)
                { filas.Add(fila); fila = new List<(Viewport, double, double)>(); acumuladas = 0; }
                fila.Add((vp, An, Al));
                acumuladas += An + mar;
            }
            if (fila.Count > 0) filas.Add(fila);

            // The total height is the sum of each row's tallest item plus one gap between rows. It
            // must fit between abajo and arriba.
            double total = filas.Sum(f => f.Max(t => t.Item3)) + mar * (filas.Count - 1);
            if (total > arriba - abajo + 1e-6) return false;
            // In test mode nothing is moved.
            if (!encajar) return true;

            // The block of rows is centred vertically: arriaba starts half the spare height below
            // arriba and drops by each row's height plus a gap.
            double arriaba = arriba - (arriba - abajo - total) / 2;
            foreach (var f in filas)
            {
                double an = f.Sum(t => t.Item2) + mar * (f.Count - 1), alto = f.Max(t => t.Item3);
                // arriba_ holds the horizontal position, starting so that the row is centred
                // between izq and derecha.
                double arriba_ = izq + (derecha - izq - an) / 2;
                foreach ((Viewport vp, double anchoVp, double altoVp) in f)
                {
                    Outline caja = vp.GetBoxOutline();
                    double ancho_ = caja.MaximumPoint.X - caja.MinimumPoint.X,
                           alto_ = caja.MaximumPoint.Y - caja.MinimumPoint.Y;
                    double huecoHorizontal = Math.Max(ancho_, anchoVp);
                    // The centre sits half the larger of the box width and the measured width past
                    // the current x, and half the box height (without the label) below the row
                    // top.
                    vp.SetBoxCenter(new XYZ(arriba_ + huecoHorizontal / 2, arriaba - alto_ / 2, 0));
                    arriba_ += anchoVp + mar;
                }
                arriaba -= alto + mar;
            }
            return true;
        }

        // Ancho y alto del recuadro de la vista junto con su rótulo.
        private static (double An, double Al) Medir(Viewport vp)
        {
            // Measures the box outline and widens it to include the label outline when Revit
            // provides one.
            Outline caja = vp.GetBoxOutline();
            double Menor = caja.MinimumPoint.X, MenorY = caja.MinimumPoint.Y, Mayor = caja.MaximumPoint.X, MayorY = caja.MaximumPoint.Y;
            try
            {
                Outline etiqueta = vp.GetLabelOutline();
                if (etiqueta != null)
                {
                    Menor = Math.Min(Menor, etiqueta.MinimumPoint.X);
                    MenorY = Math.Min(MenorY, etiqueta.MinimumPoint.Y);
                    Mayor = Math.Max(Mayor, etiqueta.MaximumPoint.X);
                    MayorY = Math.Max(MayorY, etiqueta.MaximumPoint.Y);
                }
            }
            catch { }     // sin etiqueta se mide sólo el recorte
            return (Mayor - Menor, MayorY - MenorY + 0.01);
        }

        // Asigna la lámina a un conjunto por nombre, creándolo si no existe.
        private static void AsignarConjunto(Document doc, ViewSheet hoja, string nombre, Dictionary<string, ElementId> conjuntos)
        {
            try
            {
                // The sheet-set type is looked up by name through reflection in the assembly that
                // defines ViewSheet. If the running API has no such type, nothing is done.
                Type st = typeof(ViewSheet).Assembly.GetType(Messages.bGl());
                if (st == null) return;

                // Lookup order is the run's cache, then an existing element of that type with the
                // same name, then a static creation method taking a Document and a name. If
                // creation returns nothing, the sheet is left unassigned.
                if (!conjuntos.TryGetValue(nombre, out ElementId conjunto))
                {
                    Element existente = new FilteredElementCollector(doc).OfClass(st)
                        .FirstOrDefault(e => e.Name == nombre);
                    if (existente != null) conjunto = existente.Id;
                    else
                    {
                        Element creado = st.GetMethod(Messages.bGM(), new[] { typeof(Document), typeof(string) })
                                     ?.Invoke(null, new object[] { doc, nombre }) as Element;
                        if (creado == null) return;
                        conjunto = creado.Id;
                    }
                    conjuntos[nombre] = conjunto;
                }

                // Assignment first tries a writable BuiltInParameter parsed from a name, then
                // falls back to a writable property found through reflection. Any exception leaves
                // the sheet unassigned.
                if (Enum.TryParse(Messages.bGm(), out BuiltInParameter bip))
                {
                    Parameter param = hoja.get_Parameter(bip);
                    if (param != null && !param.IsReadOnly) { param.Set(conjunto); return; }
                }
                var prop = typeof(ViewSheet).GetProperty(Messages.bGN());
                if (prop != null && prop.CanWrite) prop.SetValue(hoja, conjunto);
            }
            catch { }
        }

        // Grupo al que pertenece la pieza, según su categoría; null si no pertenece a ninguno.
        private static (string clave, string nombre, string calculo, int orden)? Grupo(Element h)
        {
            // Classification depends on the category, with extra tests for foundations and walls.
            // A null element or a missing category gives 0 and ends as null.
            long bic = h?.Category?.Id.Value ?? 0L;
            string clave = null;
            if (bic == (long)BuiltInCategory.OST_StructuralFoundation)
            {
                // For foundations, the family name and the instance name are joined and
                // upper-cased so the text checks ignore case.
                string tipo = ((h.Document.GetElement(h.GetTypeId()) as ElementType)?.FamilyName + Messages.bv() + h.Name).ToUpperInvariant();
                // A Floor, or a name containing either of two texts, goes to the Messages.bGn()
                // group. Any other family instance goes to the Messages.bfK() group, and anything
                // else stays unclassified.
                clave = h is Floor || tipo.Contains(Messages.YI()) || tipo.Contains(Messages.xw()) ? Messages.bGn()
                        : h is FamilyInstance ? Messages.bfK() : null;
            }
            else if (bic == (long)BuiltInCategory.OST_StructuralColumns) clave = Messages.BTA();
            else if (bic == (long)BuiltInCategory.OST_StructuralFraming) clave = Messages.BTB();
            else if (bic == (long)BuiltInCategory.OST_Walls && h is Wall w && w.get_Parameter((BuiltInParameter)(-1001596L))?.AsInteger() == 1) clave = Messages.Bsq();

            // Walls count only when a wall parameter reads as the integer 1. The key found is
            // matched against GruposDef so the full tuple with nombre, calculo and orden is
            // returned.
            if (clave == null) return null;
            foreach (var g in GruposDef)
                if (g.clave == clave) return g;
            return null;
        }

        // Marca de la pieza; si no la tiene, la de su tipo.
        private static string Marca(Element h) => h.get_Parameter((BuiltInParameter)(-1001405))?.AsString() ?? h.Document.GetElement(h.GetTypeId())?.get_Parameter((BuiltInParameter)(-1001405))?.AsString() ?? Messages.bu();

        /// <summary>
        /// Builds the name used for views, sheets and the assembly type: the mark, or failing that
        /// another text parameter, combined with the type name. Without either, the type name alone
        /// is used, or the element name when the type can't be found.
        /// </summary>
        private static string NombrePieza(Document doc, Element h)
        {
            string tipo = Marca(h);
            if (string.IsNullOrWhiteSpace(tipo)) tipo = h.get_Parameter((BuiltInParameter)(-1001203))?.AsString() ?? Messages.bu();
            string modelo = doc.GetElement(h.GetTypeId())?.Name ?? h.Name;
            return !string.IsNullOrWhiteSpace(tipo) ? tipo + Messages.IJ() + modelo + Messages.Sc() : modelo;
        }
    }
}
