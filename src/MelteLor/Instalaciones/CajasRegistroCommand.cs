/*
 * Finds the inspection chambers, asks the user through a Formulario what to write, which reference
 * cover level to use and how to number, then measures each chamber against the straight pipes
 * whose ends fall inside its plan reach. Numbering is first worked out in memory. Numbers held by
 * a single chamber are kept. Extra holders of a duplicated number, and numbers Registrado rejects,
 * get fresh prefixed codes. One transaction then writes depth, invert, cover and numbers as
 * chosen, regenerates, and rereads inverts to confirm them. Every gap and mismatch collects in
 * registradas for the closing Informe report, with levels handled in feet and shown in metres.
 */
namespace MelteLor.Instalaciones;

using System;
using System.Collections.Generic;
using System.Linq;
using global::App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using MelteLor.Comun;

[Transaction(TransactionMode.Manual)]
public partial class CajasRegistroCommand : ComandoSeguro
{
    private const string Titulo = "Cajas de registro";
    /// <summary>
    /// Feet per metre: dividing a length in feet by F gives metres, and multiplying metres by F
    /// gives feet.
    /// </summary>
    private const double F = 3.280839895013123;
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    // ---- datos de evaluación ----

    private sealed class BoxInfo
    {
        public FamilyInstance Instance = null!;
        /// <summary>
        /// Horizontal distance in feet within which a pipe end counts as reaching this chamber.
        /// </summary>
        public double Radio;
        /// <summary>
        /// Values read from the family's cover, invert and depth parameters; null when the family
        /// has no such parameter or it holds no value.
        /// </summary>
        public double? CtEscrita;
        public double? CfEscrita;
        public double? HEscrita;
        /// <summary>
        /// Z of the insertion point minus the level offset passed to Evaluar.
        /// </summary>
        public double CtModelo;
        /// <summary>
        /// Lowest invert among pipe ends that fall away from the chamber; null when no such pipe
        /// leaves it.
        /// </summary>
        public double? CfTubo;
        /// <summary>
        /// Lowest invert among the other qualifying pipe ends; null when there are none.
        /// </summary>
        public double? EntradaMasBaja;
        /// <summary>
        /// Counts are per pipe end, so a pipe with both ends inside the reach is counted twice.
        /// </summary>
        public int Entradas;
        public int Salidas;
        public XYZ Position = XYZ.Zero;
        /// <summary>
        /// Trimmed value of the chosen numbering parameter; the numbering step may replace it
        /// before anything is written.
        /// </summary>
        public string Numero = Resources.Messages.bu();
    }

    /// <summary>Parámetros de cota hallados en cada familia.</summary>
    private sealed record BoxTypeInfo(string Familia, int Cantidad, string? Tapa, string? Fondo, string? Prof);

    protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var app = commandData.Application;
        // The licence check runs before the document is touched and ends the command as Cancelled.
        if (!LicenseGate.IsCommandAllowed(app, GetType(), true))
        {
            return Result.Cancelled;
        }

        var doc = ModoPrueba.Documento(app);
        if (doc == null || doc.IsFamilyDocument)
        {
            message = Resources.Messages.ZU();
            return Result.Failed;
        }

        var cajas = Cajas(doc);
        if (cajas.Count == 0)
        {
            Aviso.Mostrar(Resources.Messages.Bjl(), Resources.Messages.BjM());
            return Result.Cancelled;
        }

        // Families grouped by name, largest first; used only to build the dialog text, which names
        // the top three.
        var familias = cajas.GroupBy(c => c.Symbol.FamilyName).OrderByDescending(g => g.Count()).ToList();
        // Parameter names are resolved once per family from its first instance and then applied to
        // every instance of that family. Each Parametro call tries four candidate names in order.
        var porTipo = cajas.GroupBy(c => c.Symbol.Family.Id)
            .ToDictionary(g => g.Key, g => new BoxTypeInfo(
                g.First().Symbol.FamilyName,
                g.Count(),
                Parametro(g.First(), Resources.Messages.Cdc(), Resources.Messages.CdD(), Resources.Messages.Cdd(), Resources.Messages.CdE()),
                Parametro(g.First(), Resources.Messages.Cde(), Resources.Messages.CdF(), Resources.Messages.Cdf(), Resources.Messages.CdG()),
                Parametro(g.First(), Resources.Messages.BbW(), Resources.Messages.Cdg(), Resources.Messages.CdH(), Resources.Messages.Cdh())));
        // Families lacking at least one of the three parameters; each gets a report line later.
        var candidatos = porTipo.Values.Where(c => c.Tapa == null || c.Fondo == null || c.Prof == null)
            .OrderByDescending(c => c.Cantidad).ToList();
        // Levels can be written only if some family has a depth or invert parameter, so modif is
        // forced false otherwise.
        var algunTipo = porTipo.Values.Any(c => c.Prof != null || c.Fondo != null);
        // Default for the numbering-parameter option: comments when at least as many chambers have
        // the CdI text in comments as in mark, so a tie picks comments.
        var elegido = cajas.Count(c => (c.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? Resources.Messages.bu()).Contains(Resources.Messages.CdI()))
                      >= cajas.Count(c => (c.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? Resources.Messages.bu()).Contains(Resources.Messages.CdI()))
            ? Resources.Messages.Bjm()
            : Resources.Messages.adZ();

        var dlg = new Formulario(Resources.Messages.Bjl(),
            string.Format(Resources.Messages.BjN(), cajas.Count, familias.Count) +
            string.Join(Resources.Messages.gX(), familias.Take(3).Select(g => string.Format(Resources.Messages.aMr(), g.Key, g.Count()))) +
            (familias.Count > 3 ? Resources.Messages.Hl() : Resources.Messages.bu()) + Resources.Messages.Bjn());
        dlg.BotonAceptar = Resources.Messages.BjO();
        dlg.Opcion(Resources.Messages.Bjo(), Resources.Messages.Bfw(),
            new[] { Resources.Messages.BjP(), Resources.Messages.Bjp() }, 0);
        dlg.Opcion(Resources.Messages.aKZ(), Resources.Messages.BjQ(),
            new[] { Resources.Messages.Bjq(), Resources.Messages.BjR() }, 0);
        dlg.SiNo(Resources.Messages.Ke(), Resources.Messages.Bjr(), true);
        dlg.Opcion(Resources.Messages.BjS(), Resources.Messages.Bjs(),
            new[] { Resources.Messages.Bjm(), Resources.Messages.adZ() }, elegido == Resources.Messages.Bjm() ? 0 : 1);
        dlg.Cadena(Resources.Messages.BjT(), Resources.Messages.Bjt(), Resources.Messages.BjU());
        // Tolerance is entered in centimetres, default 5.
        dlg.Numero(Resources.Messages.Bju(), Resources.Messages.BjV(), 5.0, Resources.Messages.hX());
        // The note lists the parameter names found for the three most common families.
        dlg.Nota(Resources.Messages.Bjv() +
                 string.Join(Resources.Messages.HL(), porTipo.Values.OrderByDescending(c => c.Cantidad).Take(3).Select(c =>
                     c.Familia + Resources.Messages.Cdi() + (c.Tapa ?? Resources.Messages.zp()) +
                     Resources.Messages.CdJ() + (c.Fondo ?? Resources.Messages.zp()) +
                     Resources.Messages.Cdj() + (c.Prof ?? Resources.Messages.zp()) + Resources.Messages.sJ())) +
                 (porTipo.Count > 3 ? Resources.Messages.Hl() : Resources.Messages.bu()) + Resources.Messages.BjW());
        if (!dlg.Mostrar(app))
        {
            return Result.Cancelled;
        }

        // Option index 0 of Bjo means write to the model.
        var modif = dlg.LeerOpcion(Resources.Messages.Bjo()) == 0 && algunTipo;
        // Index 1 makes the modelled cover level the reference, and also writes it to the cover
        // parameter.
        var antesDeTapar = dlg.LeerOpcion(Resources.Messages.aKZ()) == 1;
        var numerar = dlg.LeerSiNo(Resources.Messages.Ke());
        var paramNum = dlg.LeerOpcion(Resources.Messages.BjS()) == 0
            ? BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS
            : BuiltInParameter.ALL_MODEL_MARK;
        var prefijo = dlg.LeerCadena(Resources.Messages.BjT());
        // Centimetres to feet, with negatives clamped to zero; for example 5 cm gives 0.05 × F ≈
        // 0.164 ft.
        var tol = Math.Max(0.0, dlg.LeerNumero(Resources.Messages.Bju())) / 100.0 * F;

        // ---- recogida ----
        var cero = GetLevelOffset(doc);
        // Only pipes with a straight line location are kept, because Evaluar casts each curve to
        // Line.
        var tubos = new FilteredElementCollector(doc).OfClass(typeof(Pipe)).Cast<Pipe>()
            .Where(t => t.Location is LocationCurve lc && lc.Curve is Line)
            .ToList();

        var evaluadas = cajas.Select(c =>
        {
            var t = porTipo[c.Symbol.Family.Id];
            return Evaluar(c, tubos, cero, t.Tapa, t.Fondo, t.Prof, paramNum);
        }).ToList();

        var registradas = new List<string>();
        var escritas = 0;
        var numeradas = 0;
        var slotsEscrito = 0;
        // Each invert write is recorded so it can be read back after regeneration. Indice points
        // at that chamber's mismatch line in registradas, or is -1 when it has none.
        var slotsFondo = new List<(int Indice, BoxInfo Caja, string Codigo, double Fondo, string Parametro)>();
        foreach (var t in candidatos)
        {
            var carece = new List<string>();
            if (t.Tapa == null) carece.Add(Resources.Messages.Bjw());
            if (t.Fondo == null) carece.Add(Resources.Messages.BjX());
            if (t.Prof == null) carece.Add(Resources.Messages.Bjx());
            registradas.Add(string.Format(Resources.Messages.BjY(), t.Familia, t.Cantidad, string.Join(Resources.Messages.gX(), carece)) + Resources.Messages.Bjy());
        }

        // ---- numeración ----
        if (numerar)
        {
            // Normalised numbers held by exactly one chamber stay with it and can never be issued
            // again.
            var ocupados = evaluadas
                .Where(e => e.Numero != Resources.Messages.bu())
                .GroupBy(e => Identidad(e.Numero))
                .Where(g => g.Count() == 1)
                .Select(g => g.Key)
                .ToHashSet();
            // Normalised numbers shared by several chambers.
            var repetidos = evaluadas
                .Where(e => e.Numero != Resources.Messages.bu())
                .GroupBy(e => Identidad(e.Numero))
                .Where(g => g.Count() > 1)
                .ToList();
            // Pending chambers are those whose number Registrado rejects, plus every holder of a
            // duplicate except the one with the highest pipe invert (or written invert, else 0).
            // Distinct removes chambers found in both sets. Order is highest invert first, falling
            // back to written invert and then modelled cover. Ties go north to south by Y rounded
            // to whole metres, then west to east by X.
            var pendientes = evaluadas
                .Where(e => !Registrado(e.Numero, prefijo)).ToList()
                .Concat(repetidos.SelectMany(g => g.OrderByDescending(e => e.CfTubo ?? e.CfEscrita ?? 0.0).Skip(1)))
                .Distinct()
                .OrderByDescending(e => e.CfTubo ?? e.CfEscrita ?? e.CtModelo)
                .ThenByDescending(e => Math.Round(e.Position.Y / F))
                .ThenBy(e => e.Position.X)
                .ToList();
            // Duplicated numbers are marked occupied only after the pending list is built, so no
            // new code collides with the number the first holder keeps.
            foreach (var g in repetidos)
            {
                ocupados.Add(g.Key);
            }
            // The counter is shared by all pending chambers. The loop skips any code whose
            // normalised form is already occupied and records each issued code, so no two chambers
            // get the same one.
            var n = 1;
            foreach (var e in pendientes)
            {
                string ident;
                do
                {
                    ident = string.Format(Resources.Messages.aUj(), prefijo, n++);
                }
                while (ocupados.Contains(Identidad(ident)));
                ocupados.Add(Identidad(ident));
                // A duplicate rename and a replaced foreign number each get a report line; a
                // chamber that had no number receives its code without one.
                if (repetidos.Any(g => g.Key == Identidad(e.Numero)))
                {
                    registradas.Add(e.Numero + Resources.Messages.BjZ() + ident + Resources.Messages.ge());
                }
                else if (e.Numero != Resources.Messages.bu())
                {
                    registradas.Add(Resources.Messages.aAc() + e.Numero + Resources.Messages.Bjz() + prefijo + Resources.Messages.BKA() + ident + Resources.Messages.ge());
                }
                // Numbers change only in memory here; they are written further down, inside the
                // transaction.
                e.Numero = ident;
                numeradas++;
            }
        }

        // All writes share this transaction, with SinAvisos as failure preprocessor. It is started
        // only when something is to be written; otherwise the loop below runs only to collect
        // report lines.
        using (var tNum = new Transaction(doc, Resources.Messages.BKa()))
        {
            var opc = tNum.GetFailureHandlingOptions();
            opc.SetFailuresPreprocessor(new SinAvisos());
            tNum.SetFailureHandlingOptions(opc);
            // Writing happens when levels are to be written, or when numbering issued codes and
            // the write option was chosen.
            var aplicarNum = modif || (numerar && numeradas > 0 && dlg.LeerOpcion(Resources.Messages.Bjo()) == 0);
            if (aplicarNum)
            {
                tNum.Start();
            }
            // Ordinal order by number keeps the report lines sorted by chamber code.
            foreach (var e in evaluadas.OrderBy(e => e.Numero, StringComparer.Ordinal))
            {
                // The cover reference is the modelled level when chosen or when no written cover
                // exists.
                var ctv = antesDeTapar || e.CtEscrita == null ? e.CtModelo : e.CtEscrita.Value;
                // Chambers without a number are labelled by element id.
                var ctm = e.Numero != Resources.Messages.bu() ? e.Numero : string.Format(Resources.Messages.BKB(), e.Instance.Id);
                // Without an outlet, the report names the lowest inlet or says no pipe was found.
                // A written invert above that inlet by more than tol is also reported; for
                // example, written 10.00 m against an inlet at 9.90 m with a 5 cm tolerance
                // reports 10 cm.
                if (e.CfTubo == null)
                {
                    registradas.Add(e.Entradas > 0
                        ? ctm + Resources.Messages.BKC() + M(e.EntradaMasBaja!.Value) + Resources.Messages.BKc()
                        : ctm + Resources.Messages.BKb());
                    if (e.CfEscrita != null && e.EntradaMasBaja != null
                                            && e.EntradaMasBaja.Value < e.CfEscrita.Value - tol)
                    {
                        registradas.Add(string.Format(Resources.Messages.BKD(), ctm, Math.Abs(e.CfEscrita.Value - e.EntradaMasBaja.Value) / F * 100.0, M(e.CfEscrita.Value)));
                    }
                }
                else
                {
                    var fondo = e.CfTubo.Value;
                    // Profundidad redondeada al centímetro, que es lo que quedará escrito.
                    var hueco = Math.Round((ctv - fondo) / F * 100.0, MidpointRounding.AwayFromZero) / 100.0 * F;
                    // A zero or negative depth means the outlet invert is at or above the cover;
                    // this is reported and nothing is written for the chamber.
                    if (hueco <= 0)
                    {
                        registradas.Add(ctm + Resources.Messages.BKd() + M(fondo) + Resources.Messages.BKE() + M(ctv) + Resources.Messages.BKe());
                        continue;
                    }
                    var t = porTipo[e.Instance.Symbol.Family.Id];
                    var idx = -1;
                    // The index of the mismatch line is kept so the verification outcome can be
                    // appended to it later.
                    if (e.CfEscrita != null && Math.Abs(e.CfEscrita.Value - fondo) > tol)
                    {
                        idx = registradas.Count;
                        registradas.Add(string.Format(Resources.Messages.BKF(), ctm, M(e.CfEscrita.Value), M(fondo), Math.Abs(e.CfEscrita.Value - fondo) / F * 100.0));
                    }
                    // Writes happen only inside the started transaction. escritas counts chambers
                    // where depth or invert was accepted, and the cover is written only with the
                    // modelled reference.
                    if (modif && aplicarNum && (t.Prof != null || t.Fondo != null))
                    {
                        if (antesDeTapar && t.Tapa != null)
                        {
                            Escribe(e.Instance, t.Tapa, ctv);
                        }
                        var profOk = t.Prof != null && Escribe(e.Instance, t.Prof, hueco);
                        var fondoOk = t.Fondo != null && Escribe(e.Instance, t.Fondo, fondo);
                        if (profOk || fondoOk)
                        {
                            escritas++;
                        }
                        else
                        {
                            registradas.Add(ctm + Resources.Messages.BKf() + (t.Prof ?? t.Fondo) + Resources.Messages.BKG());
                        }
                        // Invert writes are queued and checked by reading the parameter back after
                        // Regenerate.
                        if (t.Fondo != null)
                        {
                            slotsFondo.Add((idx, e, ctm, fondo, t.Fondo));
                        }
                        // Skips the suffix below, which is meant for chambers that were not
                        // written.
                        continue;
                    }
                    // When writing was chosen but this chamber's family has neither depth nor
                    // invert, its mismatch line gets a suffix.
                    if (modif && idx >= 0)
                    {
                        registradas[idx] += Resources.Messages.BKg();
                    }
                }
            }

            if (aplicarNum && numerar && dlg.LeerOpcion(Resources.Messages.Bjo()) == 0)
            {
                // A number is set only on an existing, writable parameter whose current text
                // differs.
                foreach (var e in evaluadas.Where(e => e.Numero != Resources.Messages.bu()))
                {
                    var p = e.Instance.get_Parameter(paramNum);
                    if (p != null && !p.IsReadOnly && (p.AsString() ?? Resources.Messages.bu()) != e.Numero)
                    {
                        p.Set(e.Numero);
                    }
                }
            }

            if (aplicarNum && slotsFondo.Count > 0)
            {
                // Regenerate makes the reads below reflect the values just set.
                doc.Regenerate();
                foreach (var slot in slotsFondo)
                {
                    var actual = Cota(slot.Caja.Instance, slot.Parametro);
                    // A readback counts as correct within 0.0197 ft, which equals 6 mm.
                    var ok = actual != null && Math.Abs(actual.Value - slot.Fondo) <= 0.01968503937007874;
                    if (ok) slotsEscrito++;
                    // The outcome is appended to an existing mismatch line; when there is none,
                    // only failures add a line.
                    if (slot.Indice >= 0)
                    {
                        registradas[slot.Indice] += ok ? Resources.Messages.BKh() : Resources.Messages.BKH();
                    }
                    else if (!ok)
                    {
                        registradas.Add(slot.Codigo + Resources.Messages.BKI());
                    }
                }
            }

            // Commit is attempted only if the transaction was started. On failure the lines
            // gathered so far are shown and the command fails.
            if (aplicarNum && tNum.Commit() != TransactionStatus.Committed)
            {
                Informe.Mostrar(Resources.Messages.Bjl(), Resources.Messages.BKi(), registradas);
                return Result.Failed;
            }
        }

        // ---- recuento y resumen ----
        var conFondo = evaluadas.Count(e => e.CfTubo != null);
        var conEntradas = evaluadas.Count(e => e.CfTubo == null && e.Entradas > 0);
        // Uses the same test as the per-chamber mismatch line, over every chamber with an outlet.
        var discrepantes = evaluadas.Count(e => e.CfTubo != null && e.CfEscrita != null
                                                && Math.Abs(e.CfEscrita.Value - e.CfTubo.Value) > tol);
        var lineas = new List<string>
        {
            string.Format(Resources.Messages.BKJ(), evaluadas.Count, conFondo, conEntradas, discrepantes, tol / F * 100.0),
        };
        if (modif)
        {
            lineas.Add(string.Format(Resources.Messages.BKj(), escritas) +
                       (slotsFondo.Count > 0 ? string.Format(Resources.Messages.BKk(), slotsEscrito, slotsFondo.Count) : Resources.Messages.BKK()));
        }
        else
        {
            // Without writes, the message depends on whether the write option was chosen anyway.
            lineas.Add(dlg.LeerOpcion(Resources.Messages.Bjo()) == 0 ? Resources.Messages.BKl() : Resources.Messages.BKL());
        }
        if (numerar)
        {
            // The extra note is added when codes were issued but the no-write option kept them out
            // of the model.
            lineas.Add(numeradas > 0
                ? string.Format(Resources.Messages.BKm(), numeradas, prefijo) +
                  (dlg.LeerOpcion(Resources.Messages.Bjo()) == 1 ? Resources.Messages.BKN() : Resources.Messages.bu())
                : Resources.Messages.BKM());
        }

        // In test mode, the summary and the first six report lines are logged.
        if (ModoPrueba.Activo)
        {
            ModoPrueba.Registrar(Resources.Messages.BKn() + string.Join(Resources.Messages.aTX(), lineas)
                         + Resources.Messages.BKO() + registradas.Count + Resources.Messages.aTX() +
                         string.Join(Resources.Messages.aTX(), registradas.Take(6)));
        }

        // The report heading depends on whether any chamber had levels written.
        Informe.Mostrar(Resources.Messages.Bjl(),
            modif && escritas > 0 ? Resources.Messages.BKP() : Resources.Messages.BKo(),
            lineas.Concat(registradas));
        return Result.Succeeded;
    }

    /// <summary>Cota en metros con el formato del informe.</summary>
    private static string M(double pies) => (pies / F).ToString(Resources.Messages.BKp(), Inv);

    /// <summary>
    /// Returns the text upper-cased with invariant culture rules.
    /// </summary>
    private static string Mayusculas(string texto) => texto.ToUpperInvariant();

    /// <summary>Primer parámetro de longitud de la instancia cuyo nombre coincide
    /// con alguno de los candidatos, en su orden; null si no hay ninguno.</summary>
    private static string? Parametro(Element e, params string[] nombres)
    {
        // Only parameters stored as doubles are considered. Names are trimmed and compared
        // case-insensitively, and the first candidate in argument order that matches wins, so the
        // order sets priority.
        var disponibles = e.Parameters.Cast<Parameter>()
            .Where(p => p.StorageType == StorageType.Double)
            .Select(p => p.Definition.Name)
            .ToList();
        foreach (var nombre in nombres)
        {
            var hallado = disponibles.FirstOrDefault(d => string.Equals(d.Trim(), nombre, StringComparison.OrdinalIgnoreCase));
            if (hallado != null)
            {
                return hallado;
            }
        }
        return null;
    }

    /// <summary>Código normalizado para comparar números entre cajas.</summary>
    private static string Identidad(string numero)
    {
        // Upper-cases the text, then strips whatever the two resource patterns match, so numbers
        // differing only in those parts compare equal.
        var n = System.Text.RegularExpressions.Regex.Replace(numero.ToUpperInvariant(), Resources.Messages.BKQ(), Resources.Messages.bu());
        return System.Text.RegularExpressions.Regex.Replace(n, Resources.Messages.BKq(), Resources.Messages.bu());
    }

    /// <summary>true si el número ya lleva el prefijo elegido seguido de una cifra,
    /// o sigue el patrón reconocido.</summary>
    private static bool Registrado(string numero, string prefijo)
        => numero.StartsWith(prefijo, StringComparison.OrdinalIgnoreCase)
           && numero.Length > prefijo.Length && char.IsDigit(numero[prefijo.Length])
           || System.Text.RegularExpressions.Regex.IsMatch(numero, Resources.Messages.BKR());

    /// <summary>Las cajas de registro del modelo: ejemplares de accesorio de tubería, aparato
    /// sanitario o modelo genérico cuya familia se llama caja o registro.</summary>
    private static List<FamilyInstance> Cajas(Document doc)
        => new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
            .Where(c => c.Category?.BuiltInCategory is BuiltInCategory.OST_PipeAccessory or BuiltInCategory.OST_PlumbingFixtures or BuiltInCategory.OST_GenericModel
                && c.Symbol?.Family != null
                && (c.Symbol.FamilyName.Contains("caja", StringComparison.OrdinalIgnoreCase) || c.Symbol.FamilyName.Contains("registro", StringComparison.OrdinalIgnoreCase)))
            .ToList();

    // ---- mediciones ----

    /// <summary>Desfase entre la cota de proyecto y la del primer nivel.</summary>
    internal static double GetLevelOffset(Document doc)
    {
        // Takes whichever level the collector returns first, with no sorting; with no levels the
        // offset is 0.
        var l = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().FirstOrDefault();
        return l != null ? l.ProjectElevation - l.Elevation : 0.0;
    }

    /// <summary>Mide una caja y los tubos que llegan a ella.</summary>
    private static BoxInfo Evaluar(FamilyInstance e, List<Pipe> tubos, double cero,
        string? pTapa, string? pFondo, string? pProf, BuiltInParameter pNum)
    {
        // The cast requires a point-based instance.
        var caja = new BoxInfo { Instance = e, Position = ((LocationPoint)e.Location).Point };
        var bb = e.get_BoundingBox(null);
        // Reach is half the larger plan side of the bounding box plus 0.82 ft (0.25 m), or 1.97 ft
        // (0.6 m) without a box. For example, a 1 m square chamber gives 0.5 + 0.25 = 0.75 m.
        caja.Radio = bb != null
            ? Math.Max(bb.Max.X - bb.Min.X, bb.Max.Y - bb.Min.Y) / 2.0 + 0.8202099737532808
            : 1.9685039370078736;
        caja.CtModelo = caja.Position.Z - cero;
        caja.CtEscrita = Cota(e, pTapa);
        caja.CfEscrita = Cota(e, pFondo);
        caja.HEscrita = Cota(e, pProf);
        caja.Numero = (e.get_Parameter(pNum)?.AsString() ?? Resources.Messages.bu()).Trim();
        double? fondo = null, entrada = null;
        var p = caja.Position;
        foreach (var t in tubos)
        {
            var curva = (Line)((LocationCurve)t.Location).Curve;
            // The outer diameter parameter is used when positive, otherwise the pipe's Diameter.
            var extOrNeg = t.get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER)?.AsDouble();
            var dExt = (extOrNeg is double v && v > 0) ? v : t.Diameter;
            for (var k = 0; k < 2; k++)
            {
                var ext = curva.GetEndPoint(k);
                // An end is skipped when it lies outside the reach in plan, or more than 0.328 ft
                // (0.1 m) above the insertion point. The whole pipe is skipped when its
                // direction's Z component exceeds 0.7 in magnitude.
                if (Math.Sqrt((ext.X - p.X) * (ext.X - p.X) + (ext.Y - p.Y) * (ext.Y - p.Y)) > caja.Radio
                    || ext.Z > p.Z + 0.32808398950131235 || Math.Abs(curva.Direction.Z) > 0.7)
                {
                    continue;  // no llega a esta caja de registro
                }
                // Bottom of the pipe's outer wall at this end: centre Z minus half the outer
                // diameter, made relative by cero.
                var fbbc = ext.Z - dExt / 2.0 - cero;
                // If the far end is lower by more than 0.0001 ft, the pipe falls away from the
                // chamber and counts as an outlet; level or rising pipes count as inlets. Only the
                // lowest value of each kind is kept.
                if (curva.GetEndPoint(1 - k).Z < ext.Z - 0.0001)
                {
                    fondo = Math.Min(fondo ?? fbbc, fbbc);  // baja desde la caja: salida
                    caja.Salidas++;
                }
                else
                {
                    entrada = Math.Min(entrada ?? fbbc, fbbc);  // llega a la caja: entrada
                    caja.Entradas++;
                }
            }
        }
        caja.CfTubo = fondo;
        caja.EntradaMasBaja = entrada;
        return caja;
    }

    /// <summary>Cota de un parámetro de longitud (pies), o null.</summary>
    private static double? Cota(Element e, string? nombre)
    {
        if (nombre == null)
        {
            return null;
        }
        var d = e.LookupParameter(nombre);
        // A value is returned only for a double-stored parameter that has a value.
        return d is { HasValue: true, StorageType: StorageType.Double } ? d.AsDouble() : null;
    }

    private static bool Escribe(Element e, string nombre, double pies)
    {
        var p = e.LookupParameter(nombre);
        // Read-only or non-double parameters return false without an attempt; otherwise the result
        // of Set is returned.
        return p is { IsReadOnly: false, StorageType: StorageType.Double } && p.Set(pies);
    }
}
