/*
 * Builds door and window schedules for the active project from a single dialog. It gathers
 * top-level door and window instances and their distinct types, then offers options to mark types
 * automatically, fill blank model values, choose project or per-level tables, and place the tables
 * on a sheet. All model edits and table creation happen inside one manual transaction. The check
 * for types without a width and the final report run after commit. NumberTypes, ReadDimension and
 * IsNumericMark decide which types receive a new mark and in what order.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelteLor.Comun;
using App.Icons;
namespace MelteLor.Documentacion
{
    /// <summary>
    /// Manual transaction mode is required because Ejecutar opens and commits its own Transaction.
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction( Autodesk.Revit.Attributes.TransactionMode.Manual )]
    public class CuadroVanosCommand : ComandoSeguro
    {
        const string Titulo = "Cuadro de vanos";
        /// <summary>
        /// Inherited entry point that ignores the element set and delegates to the public overload,
        /// which can also be called directly with a UIApplication.
        /// </summary>
        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
            => Ejecutar(commandData.Application, ref message);

        public Result Ejecutar(UIApplication app, ref string message)
        {
            // Returns Cancelled before touching any document when the license gate refuses this
            // command type.
            if (!LicenseGate.IsCommandAllowed(app, GetType(), true)) return Result.Cancelled;
            var doc = ModoPrueba.Documento(app);
            // A missing document or a family document fails with a message, since the command
            // works only on project doors and windows.
            if (doc == null || doc.IsFamilyDocument) { message = Resources.Messages.ZU(); return Result.Failed; }

            // ---- Recogida de vanos presentes en el proyecto
            var puertas = CollectInstances(doc, BuiltInCategory.OST_Doors);
            var ventanas = CollectInstances(doc, BuiltInCategory.OST_Windows);
            // With no doors and no windows there is nothing to schedule, so the command cancels
            // after a notice.
            if (puertas.Count + ventanas.Count == 0)
            { Aviso.Mostrar(Resources.Messages.BZt(), Resources.Messages.BZU()); return Result.Cancelled; }

            // Distinct by element id, so a type used by many instances appears once; doors and
            // windows share this single list.
            var tipos = Enumerable.DistinctBy(puertas.Concat(ventanas).Select(x => x.Symbol), x => x.Id)
                               .ToList();
            // Counts only blank marks, taken before any change, so the dialog preselects
            // auto-numbering only when pendientes is above zero.
            int pendientes = tipos.Count(t => string.IsNullOrWhiteSpace(t.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK)?.AsString()));
            // Purely numeric marks, ordered by length and then ordinally, which puts "2" and "3"
            // before "10" for digit strings without leading zeros.
            var marcasPlano = tipos
                .Select(t => t.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK)?.AsString()?.Trim() ?? Resources.Messages.bu())
                .Where(IsNumericMark)
                .Distinct()
                .OrderBy(s => s.Length)
                .ThenBy(s => s, StringComparer.Ordinal)
                .ToList();

            // ---- Diálogo
            var f = new Formulario(Resources.Messages.BZt(),
                string.Format(Resources.Messages.BZu(), puertas.Count, ventanas.Count));
            f.BotonAceptar = Resources.Messages.BZV();
            // Dialog options are keyed by their label text; the same label is passed later to
            // LeerSiNo or LeerOpcion to read the answer back.
            f.SiNo(Resources.Messages.BZv(), string.Format(Resources.Messages.BZW(), pendientes), pendientes > 0);
            // The renumber option is offered only when at least one numeric mark exists.
            if (marcasPlano.Count > 0)
                f.SiNo(Resources.Messages.BZw(), Resources.Messages.BZX()
                    + string.Join(Resources.Messages.gX(), marcasPlano.Take(6)) + (marcasPlano.Count > 6 ? Resources.Messages.Hl() : Resources.Messages.bu()) + Resources.Messages.BZx(), true);
            f.SiNo(Resources.Messages.aKf(), Resources.Messages.BZY(), true);
            f.Opcion(Resources.Messages.aHY(), Resources.Messages.BZy(), new[] { Resources.Messages.BZZ(), Resources.Messages.BZz(), Resources.Messages.BzA()}, 0, true);
            f.SiNo(Resources.Messages.BZF(), Resources.Messages.Bza(), true);
            // Closing or cancelling the dialog returns before any transaction starts, so the model
            // is left unchanged.
            if (!f.Mostrar(app)) return Result.Cancelled;

            // ---- Ejecución
            var avisos = new List<string>();
            var tablas = new List<ViewSchedule>();
            using (var tx = new Transaction(doc, Resources.Messages.BzB()))
            {
                // SinAvisos is set as the failures preprocessor for this transaction, so it
                // handles the failures raised by every step below up to Commit.
                var opts = tx.GetFailureHandlingOptions();
                opts.SetFailuresPreprocessor(new SinAvisos());
                tx.SetFailureHandlingOptions(opts);
                tx.Start();

                // 1) Marca de plano de los tipos
                bool incluirNumeros = marcasPlano.Count > 0 && f.LeerSiNo( Resources.Messages.BZw());
                if (f.LeerSiNo(Resources.Messages.BZv()) || incluirNumeros)
                {
                    // Doors and windows are numbered in separate calls with their own prefixes,
                    // and each call checks used marks only among its own types; n is the total
                    // number of marks written.
                    int n = NumberTypes(puertas, Resources.Messages.Bzb(), BuiltInParameter.FAMILY_WIDTH_PARAM, BuiltInParameter.FAMILY_HEIGHT_PARAM, incluirNumeros)
                          + NumberTypes(ventanas, Resources.Messages.BzC(), BuiltInParameter.FAMILY_WIDTH_PARAM, BuiltInParameter.FAMILY_HEIGHT_PARAM, incluirNumeros);
                    // When numeric marks were included, the message lists up to ten of them.
                    if (n > 0) avisos.Add(string.Format(Resources.Messages.Bzc(), n) + (incluirNumeros ? Resources.Messages.BzD() + string.Join(Resources.Messages.gX(), marcasPlano.Take(10)) + (marcasPlano.Count > 10 ? Resources.Messages.Hl() : Resources.Messages.bu()) + Resources.Messages.GS() : Resources.Messages.ge()));
                }
                else if (marcasPlano.Count > 0)
                    avisos.Add(Resources.Messages.Bzd() + string.Join(Resources.Messages.gX(), marcasPlano.Take(6)) + Resources.Messages.BzE());

                // 2) Números de tipo del modelo
                if (f.LeerSiNo(Resources.Messages.aKf()))
                {
                    // Fills the model value only when it is blank and writable, using family name
                    // plus type name, so values already entered are kept.
                    int n = 0;
                    foreach (var t in tipos)
                    {
                        Parameter pn = t.get_Parameter(BuiltInParameter.ALL_MODEL_MODEL);
                        if (pn != null && !pn.IsReadOnly && string.IsNullOrWhiteSpace(pn.AsString()))
                        { pn.Set(t.FamilyName + Resources.Messages.bv() + t.Name); n++; }
                    }
                    if (n > 0) avisos.Add(string.Format(Resources.Messages.Bze(), n));
                }

                // 0 builds project tables, 1 builds one table per level, and 2 builds both,
                // following the tests below.
                int modo = f.LeerOpcion( Resources.Messages.aHY() );
                // Sorted by elevation, so per-level schedules are added from the lowest level to
                // the highest.
                var niveles = new FilteredElementCollector(doc).OfClass(typeof(Level))
                    .Cast<Level>().OrderBy(l => l.Elevation).ToList();

                // Columns for every door schedule; the window list adds sill height. The last
                // column passes no built-in parameter, only a text argument.
                var camposPuertas = new List<Tablas.Campo>
                {
                    new Tablas.Campo(Resources.Messages.BzF(), BuiltInParameter.ALL_MODEL_TYPE_MARK, null, true, false, false, 24),
                    new Tablas.Campo(Resources.Messages.Bzf(), BuiltInParameter.FAMILY_WIDTH_PARAM,  null, true, false, false, 18),
                    new Tablas.Campo(Resources.Messages.BzG(), BuiltInParameter.FAMILY_HEIGHT_PARAM, null, true, false, false, 18),
                    new Tablas.Campo(Resources.Messages.Bzg(), BuiltInParameter.ALL_MODEL_MODEL,     null, false, false, false, 70),
                    new Tablas.Campo(Resources.Messages.BzH(), BuiltInParameter.INVALID,             Resources.Messages.aal(), false, false, true, 18),
                };
                var camposVentanas = new List<Tablas.Campo>
                {
                    new Tablas.Campo(Resources.Messages.BzF(), BuiltInParameter.ALL_MODEL_TYPE_MARK,        null, true, false, false, 24),
                    new Tablas.Campo(Resources.Messages.Bzf(), BuiltInParameter.FAMILY_WIDTH_PARAM,         null, true, false, false, 18),
                    new Tablas.Campo(Resources.Messages.BzG(), BuiltInParameter.FAMILY_HEIGHT_PARAM,        null, true, false, false, 18),
                    new Tablas.Campo(Resources.Messages.Bzh(), BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM, null, true, false, false, 28),
                    new Tablas.Campo(Resources.Messages.Bzg(), BuiltInParameter.ALL_MODEL_MODEL,            null, false, false, false, 70),
                    new Tablas.Campo(Resources.Messages.BzH(), BuiltInParameter.INVALID,                    Resources.Messages.aal(), false, false, true, 18),
                };

                // Tablas de proyecto (puertas y ventanas)
                if (modo == 0 || modo == 2)
                {
                    // A project table is created only for a category that has instances.
                    if (puertas.Count > 0) tablas.Add(Tablas.Crear(doc, BuiltInCategory.OST_Doors,  Resources.Messages.BzI(),  camposPuertas, false, null, BuiltInParameter.INVALID));
                    if (ventanas.Count > 0) tablas.Add(Tablas.Crear(doc, BuiltInCategory.OST_Windows, Resources.Messages.Bzi(), camposVentanas, false, null, BuiltInParameter.INVALID));
                }
                // Tabla por nivel (una por nivel con vanos)
                if (modo == 1 || modo == 2)
                    foreach (var l in niveles)
                    {
                        // Only levels hosting at least one instance of the category get a
                        // schedule. Matching uses the instance LevelId, so an instance whose
                        // LevelId matches no level appears in no per-level table.
                        if (puertas.Any(x => x.LevelId == l.Id))
                            tablas.Add(Tablas.Crear(doc, BuiltInCategory.OST_Doors,  Resources.Messages.BzJ() + l.Name, camposPuertas,  false, l.Id, BuiltInParameter.FAMILY_LEVEL_PARAM));
                        if (ventanas.Any(x => x.LevelId == l.Id))
                            tablas.Add(Tablas.Crear(doc, BuiltInCategory.OST_Windows, Resources.Messages.Bzj() + l.Name, camposVentanas, false, l.Id, BuiltInParameter.FAMILY_LEVEL_PARAM));
                    }

                // Sheet placement is skipped when no table was created, even if the option was
                // chosen.
                if (f.LeerSiNo(Resources.Messages.BZF()) && tablas.Count > 0)
                {
                    var lam = Tablas.EnLamina(doc, Resources.Messages.aUF(), Resources.Messages.aUf(), tablas);
                    avisos.Add(string.Format(Resources.Messages.BzK(), lam.SheetNumber, lam.Name, tablas.Count));
                }

                // Nothing is kept unless this commit is reached; a transaction that was started
                // but not committed is rolled back when the using block disposes it.
                tx.Commit();
            }

            // Checked after commit and by width alone: a type whose width parameter is missing,
            // not a number or not positive is reported, with at most eight names listed.
            var sinMedidas = tipos
                .Where(t => ReadDimension(t, BuiltInParameter.FAMILY_WIDTH_PARAM) <= 0)
                .Select(t => t.FamilyName + Resources.Messages.bv() + t.Name)
                .ToList();
            if (sinMedidas.Count > 0)
                avisos.Add(Resources.Messages.Bzk() + string.Join(Resources.Messages.gX(), sinMedidas.Take(8)));

            // Table names pass through a text replacement before they are listed in the report.
            Informe.Mostrar(Resources.Messages.BZt(),
                string.Format(Resources.Messages.BzL(), tablas.Count)
                + string.Join(Resources.Messages.gX(), tablas.Select(s => s.Name.Replace(Resources.Messages.Cev(), Resources.Messages.bu()))) + Resources.Messages.ge(), avisos);
            return Result.Succeeded;
        }

        /// <summary>
        /// Excludes nested instances, those with a SuperComponent, so only top-level doors and
        /// windows are counted and scheduled.
        /// </summary>
        internal static List<FamilyInstance> CollectInstances(Document doc, BuiltInCategory categoria)
            => new FilteredElementCollector(doc).OfCategory(categoria).OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>().Where(f => f.SuperComponent == null).ToList();

        /// <summary>
        /// Tries each parameter in order and returns the first positive double, or 0 when none
        /// qualifies. Example: given width 0.9 and height 2.1, passed as width then height, it
        /// returns 0.9; with no width parameter it returns 2.1.
        /// </summary>
        internal static double ReadDimension(FamilySymbol tipo, params BuiltInParameter[] ps)
        {
            foreach (var p2 in ps)
            {
                var p = tipo.get_Parameter(p2);
                if (p != null && p.StorageType == StorageType.Double && p.AsDouble() > 0) return p.AsDouble();
            }
            return 0;
        }

        /// <summary>
        /// True only for non-blank text whose trimmed characters are all digits: " 12 " gives true,
        /// while "P1" and "" give false.
        /// </summary>
        internal static bool IsNumericMark(string marca) => !string.IsNullOrWhiteSpace(marca) && marca.Trim().All(char.IsDigit);

        /// <summary>
        /// Writes a new type mark to each pending type of the given instances and returns how many
        /// marks were written. prefijo is the mark prefix, parametroAncho and parametroAlto are the width and height parameters
        /// used for ordering, and incluirNumeros also treats numeric marks as pending.
        /// </summary>
        internal static int NumberTypes(List<FamilyInstance> instancias, string prefijo, BuiltInParameter parametroAncho, BuiltInParameter parametroAlto, bool incluirNumeros = false)
        {
            var tipos = Enumerable.DistinctBy(instancias.Select(x => x.Symbol), x => x.Id).ToList();
            Func<FamilySymbol, bool> pendiente = x =>
            {
                string m = x.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK)?.AsString();
                return string.IsNullOrWhiteSpace(m) || incluirNumeros && IsNumericMark(m);
            };
            // Marks kept by non-pending types, compared case-insensitively, so generated marks
            // never repeat them.
            var usados = new HashSet<string>(tipos.Where(x => !pendiente(x))
                                                  .Select(x => x.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK)?.AsString() ?? Resources.Messages.bu())
                                                  .Where(s => s.Length > 0), StringComparer.OrdinalIgnoreCase);
            // k is a single running counter shared by all candidates and is never reset.
            int n = 0, k = 1;
            var candidatos = tipos.Where(pendiente).ToList();
            // Sorted by smallest width first, then smallest height; types with no positive
            // dimension read as 0 and come first.
            foreach (var t in candidatos.OrderBy(x => ReadDimension(x, parametroAncho, BuiltInParameter.FAMILY_WIDTH_PARAM)).ThenBy(x => ReadDimension(x, parametroAlto, BuiltInParameter.FAMILY_HEIGHT_PARAM)))
            {
                string marca;
                // Skips every counter value whose mark is already taken. Example: if the second
                // generated mark belongs to a kept type, that value is passed over and the
                // candidate gets the third.
                do { marca = prefijo + (k++).ToString(Resources.Messages.abl()); } while (usados.Contains(marca));
                var p = t.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK);
                // A missing or read-only mark is left unchanged, but its counter value stays
                // consumed.
                if (p != null && !p.IsReadOnly)
                { p.Set(marca); usados.Add(marca); n++; }
            }
            return n;
        }
    }
}
