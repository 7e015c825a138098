/*
 * Tracks views added while a nested session is open, and decides for each batch of copies whether
 * each copy is renamed as a backup or deleted. It decides by comparing each view's annotation
 * stamp with the stamp stored for its project. BeginSession subscribes to DocumentChanged so every
 * added non-template view is queued, and the outermost EndSession writes fresh stamps for the
 * queued views to a per-project file. PruneCopies and BackupIfChanged share the reviewed-id set,
 * so each view is judged once per session. They also share one cached keep-or-redo decision, so
 * the question is asked at most once, and cancelling it throws OperationCanceledException to the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using MelteLor.Comun;

namespace Geometry
{
    /// <summary>
    /// Revisa las vistas copiadas durante una sesión: las que traen anotaciones distintas de su sello
    /// se conservan renombradas o se descartan. La tanda se decide una sola vez con una pregunta.
    /// </summary>
    internal static class ViewPruner
    {
        internal const string PrefijoAnterior = "Anterior · ";

        /// <summary>
        /// Nesting depth of BeginSession/EndSession pairs; only the outermost pair sets up and
        /// tears down the shared state below.
        /// </summary>
        private static int _nivel;
        /// <summary>
        /// False in test mode; Decide then falls back to redo instead of showing a dialog when no
        /// test value chooses.
        /// </summary>
        private static bool _interactivo;
        /// <summary>
        /// Batch decision, null until the first question is answered; reset at both ends of a
        /// session.
        /// </summary>
        private static PruneDecision? _decision;

        /// <summary>
        /// Views already judged this session; HashSet.Add returning false is how a second check of
        /// the same view is skipped.
        /// </summary>
        private static readonly HashSet<ElementId> _revisadas = new HashSet<ElementId>();

        // Vistas de cada documento cuyo sello se guarda al cerrar la sesión.
        private static readonly Dictionary<Document, HashSet<ElementId>> _porSellar = new Dictionary<Document, HashSet<ElementId>>();

        /// <summary>Abrir: suscribirse a los cambios de los documentos hasta que cierre.</summary>
        internal static bool BeginSession(UIApplication uiApp)
        {
            // Post-increment: the first call sees 0 and continues, nested calls only deepen the
            // count and return false so the caller knows it does not own the session.
            if (_nivel++ > 0)
            {
                return false;
            }
            _interactivo = !ModoPrueba.Activo;
            _decision = null;
            _revisadas.Clear();
            _porSellar.Clear();
            // Subscription failures are swallowed, so a session can run without automatic queueing
            // of added views.
            try
            {
                if (uiApp != null) uiApp.Application.DocumentChanged += OnDocumentChanged;
            }
            catch (Exception)
            {
            }
            return true;
        }

        /// <summary>
        /// Cierre paralelo al Abrir: al cerrar el último nivel se quita la suscripción y se guardan
        /// los sellos de las vistas registradas.
        /// </summary>
        internal static void EndSession(UIApplication uiApp)
        {
            // Pre-decrement: only the call that brings the depth to zero (or below, which is
            // clamped next) ends the session.
            if (--_nivel > 0)
            {
                return;
            }
            _nivel = 0;
            try
            {
                if (uiApp != null) uiApp.Application.DocumentChanged -= OnDocumentChanged;
            }
            catch (Exception)
            {
            }
            try
            {
                // For each document, stored stamps are loaded first and then overwritten only for
                // queued views, so stamps of views not touched this session are kept.
                foreach (KeyValuePair<Document, HashSet<ElementId>> m in _porSellar)
                {
                    Document doc = m.Key;
                    // A document closed during the session is skipped rather than read.
                    if (!doc.IsValidObject)
                    {
                        continue;
                    }
                    Dictionary<string, string> sellos = LoadStamps(doc);
                    foreach (ElementId id in m.Value)
                    {
                        View vista = doc.GetElement(id) as View;
                        // Views deleted during the session no longer resolve here and keep
                        // whatever stamp was stored; SaveStamps then drops them.
                        if (vista != null && !vista.IsTemplate)
                        {
                            sellos[vista.UniqueId] = ComputeStamp(doc, vista);
                        }
                    }
                    SaveStamps(doc, sellos);
                }
            }
            catch (Exception)
            {
            }
            // Cleared even when saving failed, so the next session starts empty.
            _porSellar.Clear();
            _revisadas.Clear();
            _decision = null;
            _interactivo = false;
        }

        private static void OnDocumentChanged(object sender, DocumentChangedEventArgs args)
        {
            try
            {
                Document doc = args.GetDocument();
                // Only additions are queued; modified or deleted elements in the same change are
                // ignored.
                foreach (ElementId id in args.GetAddedElementIds())
                {
                    View vista = doc.GetElement(id) as View;
                    if (vista != null && !vista.IsTemplate)
                    {
                        QueueForStamp(doc, vista.Id);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Lazily creates the per-document set; queueing the same id twice has no effect.
        /// </summary>
        private static void QueueForStamp(Document doc, ElementId id)
        {
            if (!_porSellar.TryGetValue(doc, out HashSet<ElementId> ids))
            {
                _porSellar[doc] = ids = new HashSet<ElementId>();
            }
            ids.Add(id);
        }

        /// <summary>
        /// Revisa las copias de vista recién creadas: las que cambiaron respecto de su sello se
        /// conservan renombradas o se borran, según la decisión de la tanda.
        /// </summary>
        internal static void PruneCopies(Document doc, IEnumerable<ElementId> copias, List<string> avisos = null)
        {
            // Duplicate ids are removed and ids that are not views (or no longer exist) drop out,
            // so the rest of the method only sees live views.
            List<View> creadas = copias.Distinct().Select(doc.GetElement).OfType<View>().ToList();
            if (creadas.Count == 0)
            {
                return;
            }

            Dictionary<string, string> sellos = LoadStamps(doc);
            // Add runs first and short-circuits: a view already reviewed is neither compared nor
            // flagged again. A view reviewed here is marked even when unchanged.
            List<View> marcadas = creadas.Where(v => _revisadas.Add(v.Id) && HasChanged(doc, v, sellos)).ToList();

            List<View> conservar = new List<View>();
            // Decide is called only when something changed. If it throws on cancel, nothing has
            // been renamed or deleted yet.
            if (marcadas.Count > 0 && Decide(marcadas) == PruneDecision.Conservar)
            {
                conservar.AddRange(marcadas);
            }

            // Si la vista activa es una de las copias, se conserva siempre: no se borra lo que el
            // usuario tiene delante. Sin vista activa no aplica.
            ElementId activa = ElementId.InvalidElementId;
            try
            {
                activa = doc.ActiveView?.Id ?? ElementId.InvalidElementId;
            }
            catch (Exception)
            {
            }
            // Example: three copies with the second one active and decision redo. The second is
            // kept and renamed, the other two are deleted.
            View origen = creadas.FirstOrDefault(v => v.Id == activa);
            if (origen != null && !conservar.Contains(origen))
            {
                conservar.Add(origen);
                avisos?.Add(Resources.Messages.ActiveViewKeptStart() + origen.Name + Resources.Messages.ActiveViewKeptMiddle() + origen.Name + Resources.Messages.ActiveViewKeptEnd());
            }

            int conservadas = 0;
            foreach (View vista in conservar)
            {
                if (RenameAsPrevious(doc, vista, null))
                {
                    conservadas++;
                }
            }
            // The threshold discounts the active view when it was kept only for being active,
            // which was already reported. Example: one unflagged active copy, one rename, 1 > 1 is
            // false, so no extra message.
            if (conservadas > (origen == null || marcadas.Contains(origen) ? 0 : 1))
            {
                avisos?.Add(string.Format(Resources.Messages.KeptViewsFormat(), conservadas, Resources.Messages.PreviousPrefix()));
            }

            // Everything not kept is deleted, including copies that never changed.
            List<ElementId> descartar = creadas.Where(v => !conservar.Contains(v)).Select(v => v.Id).ToList();
            if (descartar.Count == 0)
            {
                return;
            }

            // Si se borra todo en una pasada, una sola falla tira la tanda entera: entonces se
            // reintenta una por una.
            bool hecho = false;
            // SubTransaction needs an open Transaction, so the caller must already be inside one.
            using (SubTransaction sub = new SubTransaction(doc))
            {
                try
                {
                    sub.Start();
                    doc.Delete(descartar);
                    sub.Commit();
                    hecho = true;
                }
                catch (Exception)
                {
                    try
                    {
                        // Rolled back only if it actually started and has not ended, since Start
                        // itself may have thrown.
                        if (sub.HasStarted() && !sub.HasEnded())
                        {
                            sub.RollBack();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            if (hecho)
            {
                return;
            }
            int falladas = 0;
            foreach (ElementId id in descartar)
            {
                // A view already gone, for example removed along with an earlier deletion, is
                // skipped.
                View vista = doc.GetElement(id) as View;
                if (vista == null)
                {
                    continue;
                }
                try
                {
                    doc.Delete(id);
                }
                catch (Exception)
                {
                    // A copy that cannot be deleted is kept as a renamed backup instead; it counts
                    // as failed only if renaming also fails.
                    if (RenameAsPrevious(doc, vista, null))
                    {
                        conservadas++;
                    }
                    else
                    {
                        falladas++;
                    }
                }
            }
            if (falladas > 0)
            {
                avisos?.Add(string.Format(Resources.Messages.DeleteFailedFormat(), falladas));
            }
        }

        /// <summary>
        /// Registra la vista y, si sus anotaciones cambiaron respecto de su sello y así se decide,
        /// deja una copia de respaldo renombrada.
        /// </summary>
        internal static void BackupIfChanged(Document doc, View vista, List<string> avisos = null)
        {
            // Queued before the reviewed check, so the view gets a fresh stamp at session end even
            // if it was already judged.
            QueueForStamp(doc, vista.Id);
            if (!_revisadas.Add(vista.Id))
            {
                return;
            }
            if (!HasChanged(doc, vista, LoadStamps(doc)))
            {
                return;
            }
            // Redo leaves the view as is and makes no backup.
            if (Decide(new List<View> { vista }) != PruneDecision.Conservar)
            {
                return;
            }

            string quien = vista is ViewSheet plano ? Resources.Messages.SheetLabelPrefix() + plano.SheetNumber : Resources.Messages.ViewLabelOpen() + vista.Name + Resources.Messages.LabelClose();
            try
            {
                // Sheets are duplicated with their views only; other views with their detailing,
                // so annotations come along.
                ElementId id = vista is ViewSheet hoja ? hoja.Duplicate(SheetDuplicateOption.DuplicateSheetWithViewsOnly) : vista.Duplicate(ViewDuplicateOption.WithDetailing);
                View copia = doc.GetElement(id) as View;
                if (copia != null)
                {
                    // The new copy is marked reviewed and removed from the pending stamps so it is
                    // never judged or stamped as a fresh copy itself.
                    _revisadas.Add(copia.Id);
                    _porSellar.TryGetValue(doc, out HashSet<ElementId> pendientes);
                    pendientes?.Remove(copia.Id);
                    string nombre = vista.Name;
                    // A sheet copy gets the previous-prefix directly, with no numbering retry if
                    // the name is refused.
                    if (copia is ViewSheet)
                    {
                        try
                        {
                            copia.Name = Resources.Messages.PreviousPrefix() + nombre;
                        }
                        catch (Exception)
                        {
                        }
                    }
                    else
                    {
                        try
                        {
                            // The suffixed name is what stays if RenameAsPrevious fails all its
                            // attempts.
                            copia.Name = nombre + Resources.Messages.CopySuffix();
                        }
                        catch (Exception)
                        {
                        }
                        // Passing the original name makes the target prefix plus original name,
                        // not prefix plus suffixed name.
                        RenameAsPrevious(doc, copia, nombre);
                    }
                    avisos?.Add(Resources.Messages.BackupCreatedStart() + quien + Resources.Messages.BackupCreatedMiddle() + copia.Name + Resources.Messages.LabelClose() + (copia is ViewSheet copiaPlano ? Resources.Messages.BackupSheetNumberPrefix() + copiaPlano.SheetNumber + Resources.Messages.BackupSheetNumberSuffix() : Resources.Messages.BackupCreatedEnd()));
                }
            }
            catch (Exception)
            {
                // Any failure in duplicating or reading the copy is reported, not rethrown.
                avisos?.Add(Resources.Messages.BackupFailedStart() + quien + Resources.Messages.BackupFailedEnd());
            }
        }

        /// <summary>
        /// Renombra con el prefijo de vista anterior al frente, saltando los nombres que ya usa otra
        /// vista.
        /// </summary>
        private static bool RenameAsPrevious(Document doc, View vista, string nombre = null)
        {
            // An explicit name lets a copy be renamed after its source instead of after itself.
            if (nombre == null)
            {
                nombre = vista.Name;
            }
            string prefijo = Resources.Messages.PreviousPrefix();
            // A name that already carries the prefix is not prefixed twice.
            string objetivo = nombre.StartsWith(prefijo, StringComparison.Ordinal) ? nombre : prefijo + nombre;

            const int intentos = 50;
            for (int numero = 1; numero <= intentos; numero++)
            {
                try
                {
                    // Setting a name another view uses throws, so the loop moves to the numbered
                    // form: attempt 1 uses the plain target, attempts 2 to 50 pass the target and
                    // the number to the numbered format. After 50 failures the name is unchanged
                    // and false is returned.
                    vista.Name = numero == 1 ? objetivo : string.Format(Resources.Messages.NumberedNameFormat(), objetivo, numero);
                    return true;
                }
                catch (Exception)
                {
                }
            }
            return false;
        }

        private static PruneDecision Decide(List<View> copias)
        {
            // Once set, the decision applies to every later batch until the session ends.
            if (_decision.HasValue)
            {
                return _decision.Value;
            }

            string elegido = Resources.Messages.EmptyText();
            // In test mode a stored value replaces the dialog; every call is logged with the copy
            // names.
            if (ModoPrueba.Activo && ModoPrueba.Valores.TryGetValue(Resources.Messages.DecisionTestKey(), out string valor))
            {
                elegido = valor;
            }
            ModoPrueba.Registrar(Resources.Messages.DecisionLogPrefix() + string.Join(Resources.Messages.ListSeparator(), copias.Select(v => v.Name)));

            if (elegido == Resources.Messages.KeepOption())
            {
                _decision = PruneDecision.Conservar;
                return PruneDecision.Conservar;
            }
            // Cancel is not cached, so the question is asked again on a later call.
            if (elegido == Resources.Messages.CancelOption())
            {
                throw new OperationCanceledException();
            }
            // An explicit ask value always reaches the dialog. Otherwise redo is chosen when
            // requested or when not interactive, which covers an empty choice outside test mode.
            if (elegido != Resources.Messages.AskOption() && (elegido == Resources.Messages.RedoOption() || !_interactivo))
            {
                _decision = PruneDecision.Rehacer;
                return PruneDecision.Rehacer;
            }

            // At most six copies are listed. Example: nine copies show six labels plus a line
            // built from the remaining 3.
            var lista = copias.Take(6).Select(BuildSheetLabel).ToList();
            if (copias.Count > 6)
            {
                lista.Add(string.Format(Resources.Messages.MoreItemsFormat(), copias.Count - 6));
            }
            var dialogo = new TaskDialog(Resources.Messages.AppTitle())
            {
                MainInstruction = copias.Count == 1 ? Resources.Messages.SingleCopyInstruction() : string.Format(Resources.Messages.ManyCopiesInstructionFormat(), copias.Count),
                MainContent = Resources.Messages.CopiesContentStart() + string.Join(Resources.Messages.ContentListSeparator(), lista) + Resources.Messages.CopiesContentEnd(),
                CommonButtons = TaskDialogCommonButtons.Cancel,
                DefaultButton = TaskDialogResult.CommandLink1,
            };
            dialogo.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, Resources.Messages.KeepLinkText(), Resources.Messages.KeepLinkDetail());
            dialogo.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, Resources.Messages.RedoLinkText());

            // Closing the dialog or pressing Cancel throws below without caching a decision.
            TaskDialogResult respuesta = dialogo.Show();
            if (respuesta == TaskDialogResult.CommandLink1)
            {
                _decision = PruneDecision.Conservar;
            }
            else if (respuesta == TaskDialogResult.CommandLink2)
            {
                _decision = PruneDecision.Rehacer;
            }
            else
            {
                throw new OperationCanceledException();
            }
            return _decision.Value;
        }

        private static string BuildSheetLabel(View vista)
        {
            return Resources.Messages.ListBullet() + (vista is ViewSheet hoja ? Resources.Messages.SheetListPrefix() + hoja.SheetNumber + Resources.Messages.SheetNameSeparator() + hoja.Name : vista.Name);
        }

        /// <summary>Sello de una vista: cuántas anotaciones tiene y el id mayor entre ellas.</summary>
        private static string ComputeStamp(Document doc, View vista)
        {
            // Example: owned annotations with ids 101, 250 and 180 give count 3 and highest id
            // 250. Adding or removing one changes the stamp; editing an existing element alone
            // leaves it unchanged.
            int cuenta = 0;
            long mayor = 0L;
            // Only element instances owned by this view count; model elements merely visible in it
            // do not.
            foreach (Element elemento in new FilteredElementCollector(doc).OwnedByView(vista.Id).WhereElementIsNotElementType())
            {
                if (elemento is Dimension || elemento is TextElement || elemento is IndependentTag || elemento is SpatialElementTag || elemento is CurveElement || elemento is FilledRegion || elemento is FamilyInstance || elemento is Group || elemento is ImportInstance || elemento is ImageInstance || elemento is RevisionCloud)
                {
                    cuenta++;
                    if (elemento.Id.Value > mayor)
                    {
                        mayor = elemento.Id.Value;
                    }
                }
            }
            return cuenta.ToString() + Resources.Messages.StampSeparator() + mayor.ToString();
        }

        private static bool HasChanged(Document doc, View vista, Dictionary<string, string> sellos)
        {
            string actual = ComputeStamp(doc, vista);
            // Stamps are keyed by UniqueId, not ElementId.
            if (sellos.TryGetValue(vista.UniqueId, out string previo))
            {
                return previo != actual;
            }
            // A view with no stored stamp counts as changed unless its stamp begins with the
            // empty-stamp prefix.
            return !actual.StartsWith(Resources.Messages.EmptyStampPrefix(), StringComparison.Ordinal);
        }

        private static string GetStampFilePath(Document doc)
        {
            string nombre;
            try
            {
                // The project information UniqueId is preferred as file name; the title is used
                // when it is null or reading it throws.
                nombre = doc.ProjectInformation?.UniqueId ?? doc.Title;
            }
            catch (Exception)
            {
                nombre = doc.Title;
            }
            // Invalid file-name characters become underscores, so any title yields a usable name.
            foreach (char invalido in Path.GetInvalidFileNameChars())
            {
                nombre = nombre.Replace(invalido, '_');
            }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Resources.Messages.AppTitle(), Resources.Messages.StampFolderName(), nombre + Resources.Messages.StampFileExtension());
        }

        private static Dictionary<string, string> LoadStamps(Document doc)
        {
            Dictionary<string, string> sellos = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                string ruta = GetStampFilePath(doc);
                if (File.Exists(ruta))
                {
                    foreach (string linea in File.ReadAllLines(ruta))
                    {
                        // A line with no tab or an empty key (tab at position 0) is ignored; a
                        // repeated key keeps its last value.
                        int tab = linea.IndexOf('\t');
                        if (tab > 0)
                        {
                            sellos[linea.Substring(0, tab)] = linea.Substring(tab + 1);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return sellos;
        }

        private static void SaveStamps(Document doc, Dictionary<string, string> sellos)
        {
            try
            {
                string ruta = GetStampFilePath(doc);
                Directory.CreateDirectory(Path.GetDirectoryName(ruta));
                // Entries whose UniqueId no longer resolves in the document are dropped, so
                // deleted views leave the file; the whole file is rewritten.
                File.WriteAllLines(ruta, sellos.Where(par => doc.GetElement(par.Key) != null).Select(par => par.Key + Resources.Messages.EntrySeparator() + par.Value));
            }
            catch (Exception)
            {
            }
        }

        private enum PruneDecision
        {
            Rehacer,
            Conservar,
        }
    }
}
