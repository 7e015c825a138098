/*
 * Normalizes and propagates the circuit names stored in the comments parameter of every conduit,
 * and optionally places tags on plan views. Ejecutar reads the panel codes and conduit tag types,
 * then asks for options in a dialog. It then normalizes each recognized name and groups the
 * conduits into connected networks with GroupConnectedConduits. Inside each network it copies a
 * single name to the unnamed tubes and records networks that carry several names. All parameter
 * writes happen in one transaction before any tagging, so EtiquetarVistaPlanta already reads the
 * corrected names. EtiquetarVistaPlanta and EtiquetarLuminarias add tags only where a tag of the
 * same type is not already present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Annotations;
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using MelteLor.Comun;
using MelteLor.Instalaciones;

namespace MelteLor.Electricas
{
    /// <summary>
    /// Circuitos en tubos (conduits):
    ///
    ///   1) Normaliza el formato de los nombres de circuito guardados en los comentarios
    ///      de cada tubo, usando los códigos de panel detectados en el modelo.
    ///   2) Agrupa los tubos en redes (componentes conectados) y, dentro de cada red,
    ///      propaga el nombre único a los tubos vacíos; las redes con nombres distintos
    ///      se reportan como conflicto (no se sobreescriben).
    ///   3) Opcionalmente coloca tags de tubo en las vistas de planta y, si se pide,
    ///      tags de luminarias y un segundo tipo de tag de tubo.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CircuitosTubosCommand : ComandoSeguro
    {
        private const string Titulo = "Circuitos en tubos";

        /// <summary>Formato reconocido de un nombre de circuito.</summary>
        private static readonly Regex Patron = new Regex(
            Resources.Messages.Bvq(),
            RegexOptions.IgnoreCase);
        // Factor de conversión metros→pies.
        private const double F = 3.280839895013123;

        /// <summary>
        /// Runs the whole command in order: checks, dialog, in-memory normalization and
        /// propagation, one transaction for writes and tags, then the report.
        /// </summary>
        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uiapp = commandData.Application;
            if (!LicenseGate.IsCommandAllowed(uiapp, GetType(), true)) return Result.Cancelled;
            var doc = ModoPrueba.Documento(uiapp);
            // Family documents are rejected because the command works on project conduits, panels
            // and plan views.
            if (doc == null || doc.IsFamilyDocument) { message = Resources.Messages.ZU(); return Result.Failed; }

            var tubos = new FilteredElementCollector(doc).OfClass(typeof(Conduit))
                .Cast<Conduit>().ToList();
            if (tubos.Count == 0)
            { Aviso.Mostrar(Resources.Messages.BVT(), Resources.Messages.BVt()); return Result.Cancelled; }

            // Panel codes and the preferred tag index are computed before the dialog so they can
            // be shown and preselected in it.
            var codigos = CollectExistingNames(doc);
            var tagTipos = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_ConduitTags)
                .WhereElementIsElementType().Cast<FamilySymbol>()
                .OrderBy(s => s.FamilyName).ThenBy(s => s.Name).ToList();
            int indicePreferido = IndicePanelPreferido(doc, tagTipos);
            // Counts tubes whose current comment already matches Patron; this count and up to 8
            // panel codes appear in the dialog text.
            int conNombre = tubos.Count(t => Patron.IsMatch(NombreCircuito(t)));
            var f = new Formulario(Resources.Messages.BVT(), string.Format(Resources.Messages.BVU(), tubos.Count, conNombre) + Resources.Messages.BVu() + (codigos.Count > 0
                ? string.Join(Resources.Messages.gX(), codigos.Take(8)) + (codigos.Count > 8 ? Resources.Messages.Hl() : Resources.Messages.bu()) : Resources.Messages.PW()) + Resources.Messages.ge());
            f.BotonAceptar = Resources.Messages.BVV();
            f.Opcion(Resources.Messages.Bjo(), Resources.Messages.Bfw(), new[]
                { Resources.Messages.BVv(),
                  Resources.Messages.Bjp() }, 0, true);
            f.SiNo(Resources.Messages.BVW(), Resources.Messages.BVw(), true);
            f.SiNo(Resources.Messages.BVX(), Resources.Messages.BVx(), true);
            f.SiNo(Resources.Messages.BVY(), Resources.Messages.BVy(), tagTipos.Count > 0);
            if (tagTipos.Count > 0)
            {
                f.Lista(Resources.Messages.BNB(),
                    Resources.Messages.BVZ(), tagTipos.Cast<Element>().ToList(), indicePreferido);
                // The tag-type list is registered with MostrarSi against the BVY field and value
                // 1, the same field that etiquetar later reads; the following options are
                // registered the same way.
                f.MostrarSi(Resources.Messages.BNB(), Resources.Messages.BVY(), new[] { 1 });
            }

            // Tags adicionales: luminarias y un segundo tipo de tag de tubo.
            f.SiNo(Resources.Messages.BVz(), Resources.Messages.BvA(), true);
            f.MostrarSi(Resources.Messages.BVz(), Resources.Messages.BVY(), new[] { 1 });

            // De qué vistas se añaden los tags: todas las plantas o solo la activa.
            f.Opcion(Resources.Messages.BNA(), Resources.Messages.Bva(), new[]
                { Resources.Messages.BvB(), Resources.Messages.Bvb() }, 0, true);
            f.MostrarSi(Resources.Messages.BNA(), Resources.Messages.BVY(), new[] { 1 });

            // Default minimum visible network length is 0.80 m, later converted to feet.
            f.Numero(Resources.Messages.wQ(), Resources.Messages.BNj(), 0.80, Resources.Messages.aol());
            f.MostrarSi(Resources.Messages.wQ(), Resources.Messages.BVY(), new[] { 1 });
            if (!f.Mostrar(uiapp)) return Result.Cancelled;

            bool soloNormalizar = f.LeerOpcion(Resources.Messages.Bjo()) == 1;
            bool normalizarFormato = f.LeerSiNo(Resources.Messages.BVW());
            bool propagar = f.LeerSiNo(Resources.Messages.BVX());
            // Tagging needs all three conditions: not normalize-only, the checkbox set, and at
            // least one conduit tag type in the model.
            bool etiquetar = !soloNormalizar && f.LeerSiNo(Resources.Messages.BVY()) && tagTipos.Count > 0;
            // The selected index is clamped into the list range before indexing, so an
            // out-of-range selection cannot throw here.
            FamilySymbol tagCircuito = etiquetar ? tagTipos[ValueHelpers.Clamp(f.LeerOpcion(Resources.Messages.BNB()), 0, tagTipos.Count - 1)] : null;
            // Longitud mínima de la red visible para colocarle un tag (m → pies).
            double longitudMin = Math.Max(0, f.LeerNumero(Resources.Messages.wQ())) * F;
            // Extra tags are only possible when circuit tagging itself is enabled.
            bool etiquetasAdicionales = etiquetar && f.LeerSiNo(Resources.Messages.BVz());

            // --- Normalización ---
            var nuevo = new Dictionary<ElementId, string>();
            // Nombre original → (nombre corregido, número de tubos).
            var propagados = new Dictionary<string, (string A, int N)>();
            // Códigos que no coinciden con ningún código de panel detectado.
            var sobredimensionados = new Dictionary<string, int>();

            // Builds nuevo (tube id to new comment) and counts each corrected original name. Tubes
            // whose comment equals the fallback text or does not match Patron are skipped.
            foreach (var t in tubos)
            {
                string cu = NombreCircuito(t);
                if (cu == Resources.Messages.bu() || !Patron.IsMatch(cu)) continue;
                // With normalization off, std is just the trimmed text, so std equals cu.Trim()
                // and no tube is recorded; trimming alone is never written back.
                string std = normalizarFormato ? NormalizeCircuitName(cu, codigos) : cu.Trim();
                if (std != cu.Trim())
                {
                    nuevo[t.Id] = std;
                    // GetValueOrDefault yields N = 0 for a new key, so N counts tubes per original
                    // name; for example, three tubes with the same original text give N = 3.
                    propagados[cu.Trim()] = (std, CollectionExtensions.GetValueOrDefault(propagados, cu.Trim()).N + 1);
                }
                // The panel part is everything after the first '/'; with no '/', IndexOf returns
                // -1 and the whole name is taken.
                string panel = std.Substring(std.IndexOf('/') + 1);
                // Panel parts absent from the detected codes are tallied only when codes exist, so
                // an empty code set reports nothing.
                if (codigos.Count > 0 && !codigos.Contains(panel))
                    sobredimensionados[panel] = CollectionExtensions.GetValueOrDefault(sobredimensionados, panel) + 1;
            }

            // Nombre vigente de un tubo: el corregido si lo hay, si no el del parámetro.
            string NombreActual(Conduit c) => nuevo.TryGetValue(c.Id, out var actual) ? actual : NombreCircuito(c).Trim();

            // Redes = tubos conectados entre sí (directamente o por accesorios de tubo);
            // un tubo sin conectar forma una red de uno.
            var redes = GroupConnectedConduits(tubos);
            // Each network falls into exactly one case: no recognized name (sinNombre), several
            // distinct names (conflict, left untouched), or one name (propagated if enabled).
            int inferidos = 0, sinNombre = 0;
            var conflictos = new List<string>();
            foreach (var red in redes)
            {
                // Distinct uses the default case-sensitive comparison. Without normalization, two
                // spellings that differ only in case count as a conflict.
                var nombres = red.Select(NombreActual)
                    .Where(n => Patron.IsMatch(n))
                    .Distinct().ToList();
                if (nombres.Count == 0) { sinNombre++; }
                else if (nombres.Count > 1)
                    conflictos.Add(string.Format(Resources.Messages.BvC(), red.Count, red[0].Id, string.Join(Resources.Messages.adG(), nombres)));
                else if (propagar)
                {
                    // Only tubes whose current name equals the fallback text receive the network
                    // name; tubes holding other unrecognized text are left as they are.
                    foreach (var c in red.Where(c => NombreActual(c) == Resources.Messages.bu()))
                    { nuevo[c.Id] = nombres[0]; inferidos++; }
                }
            }

            // The first summary line counts named networks as redes minus sinNombre, which
            // includes conflicting networks.
            var resumenCod = new List<string>
            {
                string.Format(Resources.Messages.Bvc(),
                    tubos.Count, redes.Count, redes.Count - sinNombre, sinNombre, conflictos.Count)
            };
            // Shows the total number of corrected tubes, then up to 10 original names ordered by
            // how many tubes they covered.
            if (propagados.Count > 0)
                resumenCod.Add(string.Format(
                    Resources.Messages.BvD(), propagados.Values.Sum(x => x.N)) + string.Join(Resources.Messages.HL(),
                    propagados.OrderByDescending(kv => kv.Value.N).Take(10)
                        .Select(kv => string.Format(Resources.Messages.Cep(), kv.Key, kv.Value.A, kv.Value.N))));
            if (propagar)
                resumenCod.Add(string.Format(Resources.Messages.Bvd(), inferidos));
            // Up to 8 unknown panel codes are listed, most frequent first, followed by at most 15
            // conflicts plus a line with the remaining count.
            foreach (var kv in sobredimensionados.OrderByDescending(kv => kv.Value).Take(8))
                resumenCod.Add(string.Format(Resources.Messages.BvE(), kv.Key, kv.Value));
            resumenCod.AddRange(conflictos.Take(15));
            if (conflictos.Count > 15) resumenCod.Add(string.Format(Resources.Messages.Bve(), conflictos.Count - 15));

            int etiquetados = 0;
            // Normalize-only mode never opens a transaction, so its report describes changes that
            // are not written.
            if (!soloNormalizar && (nuevo.Count > 0 || etiquetar))
            {
                // --- Transacción: normalización + etiquetado en planta ---
                using (var t = new Transaction(doc, Resources.Messages.BvF()))
                {
                    var fop = t.GetFailureHandlingOptions();
                    // The SinAvisos preprocessor is attached to the transaction before Start, so
                    // it applies to every failure raised while this transaction is open or
                    // committing.
                    fop.SetFailuresPreprocessor(new SinAvisos());
                    t.SetFailureHandlingOptions(fop);
                    t.Start();
                    // Writes run before tagging, so tags placed below already see the propagated
                    // names. A missing element or parameter is skipped silently.
                    foreach (var kv in nuevo)
                        doc.GetElement(kv.Key)?.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(kv.Value);

                    if (etiquetar && tagCircuito != null)
                    {
                        List<ViewPlan> vistas;
                        // Active-view mode only applies when the active view is a ViewPlan;
                        // otherwise every sheet-placed plan view with conduits is used.
                        if (f.LeerOpcion(Resources.Messages.BNA()) == 1 && doc.ActiveView is ViewPlan activa)
                            vistas = new List<ViewPlan> { activa };
                        else vistas = VistasPlanta(doc);

                        // The progress step count matches the loops: one pass per view, or two
                        // when the extra tags run as a second pass.
                        Avance.Abrir(uiapp, Resources.Messages.BVT(), vistas.Count * (etiquetasAdicionales ? 2 : 1));
                        foreach (var vp in vistas)
                        {
                            Avance.Paso(Resources.Messages.Bvf() + vp.Name + Resources.Messages.BgP());
                            etiquetados += EtiquetarVistaPlanta(doc, vp, tagCircuito, redes, longitudMin, false);
                        }
                        // Inserted at index 1 so the tagging line comes right after the first
                        // summary line; the extra-tag line later goes to index 2.
                        resumenCod.Insert(1, string.Format(Resources.Messages.BvG(), etiquetados, vistas.Count));

                        if (etiquetasAdicionales)
                        {
                            // The alternate tag type may be null, and the luminaire type list may
                            // be empty; both cases yield zero tags of that kind.
                            var (tiposLum, tagAlterno) = TiposAdicionales(doc, tagCircuito);
                            int luminarias = 0;
                            int alternos = 0;
                            foreach (var vp in vistas)
                            {
                                Avance.Paso(Resources.Messages.Bvg() + vp.Name + Resources.Messages.BgP());
                                luminarias += EtiquetarLuminarias(doc, vp, tiposLum);
                                if (tagAlterno != null)
                                    alternos += EtiquetarVistaPlanta(doc, vp, tagAlterno, redes, 0.9842519685039368, true);
                            }
                            resumenCod.Insert(2, string.Format(Resources.Messages.BvH(), luminarias,
                                    string.Join(Resources.Messages.SY(), tiposLum.Select(s => s.FamilyName)), alternos)
                                + (tagAlterno != null
                                    ? Resources.Messages.IJ() + tagAlterno.FamilyName + Resources.Messages.Sc()
                                    : Resources.Messages.Bvh())
                                + Resources.Messages.ge());
                        }
                    }

                    // If the commit fails, the report is still shown and the command returns
                    // Failed; the using block disposes the transaction.
                    if (t.Commit() != TransactionStatus.Committed)
                    { Informe.Mostrar(Resources.Messages.BVT(), Resources.Messages.BKi(), resumenCod); return Result.Failed; }
                }
            }
            else if (soloNormalizar)
                resumenCod.Insert(1, Resources.Messages.BKL());

            // Telemetría del modo prueba: diagnóstico de lo que vio y decidió.
            if (ModoPrueba.Activo)
                ModoPrueba.Registrar(Resources.Messages.BvI() + string.Join(Resources.Messages.aTX(), resumenCod.Take(12)));
            Informe.Mostrar(Resources.Messages.BVT(), soloNormalizar ? Resources.Messages.BvJ() : Resources.Messages.Bvi(), resumenCod);
            return Result.Succeeded;
        }

        /// <summary>Nombre de circuito guardado en los comentarios del elemento.</summary>
        private static string NombreCircuito(Element e) =>
            e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? Resources.Messages.bu();

        /// <summary>Códigos de panel del modelo, leídos de la marca, del nombre de
        /// panel y del nombre de los equipos eléctricos reconocidos como tableros.</summary>
        internal static HashSet<string> CollectExistingNames(Document doc)
        {
            // The set ignores case, so codes read from mark, panel name and instance name collapse
            // into one uppercase entry.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (FamilyInstance inst in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_ElectricalEquipment)
                .OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
            {
                string fam = inst.Symbol.FamilyName.ToUpperInvariant();
                // Families whose uppercase name contains any of three excluded texts are skipped.
                // Otherwise an instance needs either the inclusion text in its family name or an
                // instance name matching the Bvl pattern.
                if (fam.Contains(Resources.Messages.Bvj()) || fam.Contains(Resources.Messages.BvK()) || fam.Contains(Resources.Messages.Bvk())) continue;
                if (!(fam.Contains(Resources.Messages.BvL()) || Regex.IsMatch(inst.Name, Resources.Messages.Bvl(), RegexOptions.IgnoreCase))) continue;
                // The pattern used to accept each candidate value depends on whether the family
                // name contained the inclusion text.
                foreach (string s in new[]
                {
                    inst.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString(),
                    inst.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME)?.AsString(),
                    inst.Name
                })
                    if (!string.IsNullOrWhiteSpace(s) && Regex.IsMatch(s, fam.Contains(Resources.Messages.BvL()) ? Resources.Messages.Bvm() : Resources.Messages.BvM(), RegexOptions.IgnoreCase))
                        set.Add(s.Trim().ToUpperInvariant());
            }
            return set;
        }

        /// <summary>Nombre canónico del circuito: cifra sin ceros a la izquierda y
        /// código en mayúsculas, ajustado al código de panel existente más parecido.</summary>
        internal static string NormalizeCircuitName(string texto, HashSet<string> codigos)
        {
            // Text that does not match Patron is only trimmed, so callers must not expect a
            // canonical form for it.
            var match = Patron.Match(texto);
            if (!match.Success) return texto.Trim();

            // Leading '0' characters are stripped from the first group; if nothing is left, the Hp
            // text is used instead.
            string cifra = match.Groups[1].Value.TrimStart('0');
            if (cifra == Resources.Messages.bu()) cifra = Resources.Messages.Hp();

            // The code is trimmed, uppercased and cleaned, then prefixed when it matches BvN and
            // rewritten with BvO.
            string codigo = match.Groups[2].Value.Trim().ToUpperInvariant()
                .Replace(Resources.Messages.bv(), Resources.Messages.bu());
            if (Regex.IsMatch(codigo, Resources.Messages.BvN())) codigo = Resources.Messages.Bvn() + codigo;
            codigo = Regex.Replace(codigo, Resources.Messages.BvO(), Resources.Messages.Bvo());
            // Two alternative spellings are tried in turn, and each is adopted only if it exists
            // among the detected codes; otherwise the code keeps its cleaned form.
            if (!codigos.Contains(codigo))
            {
                string sinGuion = Regex.Replace(codigo, Resources.Messages.BvP(), Resources.Messages.Bvo());
                if (codigos.Contains(sinGuion)) codigo = sinGuion;
            }
            if (!codigos.Contains(codigo))
            {
                string cor = Regex.Replace(codigo, Resources.Messages.Bvp(), Resources.Messages.BvQ());
                if (codigos.Contains(cor)) codigo = cor;
            }
            // The result always has the form prefix, number, separator, code, so identical inputs
            // from different tubes yield identical names.
            return Resources.Messages.zT() + cifra + Resources.Messages.nO() + codigo;
        }

        /// <summary>Redes de tubos conectados directamente o a través de un accesorio
        /// de tubo con dos conectores (union-find sobre los IDs de los tubos).</summary>
        internal static List<List<Conduit>> GroupConnectedConduits(List<Conduit> tubos)
        {
            // Each tube starts as its own root; the ids come from a collector, so ToDictionary
            // gets unique keys.
            var byId = tubos.ToDictionary(t => t.Id);
            var padre = tubos.ToDictionary(t => t.Id, t => t.Id);

            // Finds the root with path halving: each visited node is repointed to its grandparent,
            // which shortens later lookups.
            ElementId Hallar(ElementId id)
            {
                while (padre[id] != id)
                {
                    var abuelo = padre[padre[id]];
                    padre[id] = abuelo;
                    id = abuelo;
                }
                return id;
            }

            // Links roots without ranking; joining already connected tubes does nothing.
            void Unir(ElementId a, ElementId b)
            {
                var ra = Hallar(a);
                var rb = Hallar(b);
                if (ra != rb) padre[ra] = rb;
            }

            // Example: A touches B directly and B reaches C through a two-connector fitting.
            // Unir(A,B) sets padre[A]=B and Unir(B,C) sets padre[B]=C. Hallar(A) then repoints A
            // to C and returns C, so A, B and C form one network.
            foreach (var t in tubos)
            {
                foreach (Connector c in t.ConnectorManager.Connectors)
                {
                    if (!c.IsConnected) continue;
                    foreach (Connector r in c.AllRefs)
                    {
                        if (r.Owner is Conduit mc && mc.Id != t.Id && byId.ContainsKey(mc.Id))
                            Unir(t.Id, mc.Id);
                        else if (r.Owner is FamilyInstance fi && fi.Category?.Id.Value == (long)BuiltInCategory.OST_ConduitFitting
                                 && fi.MEPModel?.ConnectorManager?.Connectors is ConnectorSet cs && cs.Size == 2)
                            foreach (Connector rr in cs)
                                foreach (Connector o in rr.AllRefs)
                                    if (o.Owner is Conduit mo && mo.Id != t.Id && byId.ContainsKey(mo.Id))
                                        Unir(t.Id, mo.Id);
                    }
                }
            }
            // Groups follow the first-seen order of tubes in the input list; red[0] is the first
            // tube of its group and is used in the conflict message.
            return tubos.GroupBy(t => Hallar(t.Id)).Select(g => g.ToList()).ToList();
        }

        /// <summary>Índice del tipo de tag preferido: el que más tags tiene mostrando un
        /// nombre de circuito reconocible y, a igualdad, el más usado.</summary>
        private static int IndicePanelPreferido(Document doc, List<FamilySymbol> tagTipos)
        {
            // Counts, for every tag type in the model, all its tags and the ones whose text
            // matches Patron.
            var uso = new Dictionary<ElementId, (int tags, int edificios)>();
            foreach (IndependentTag it in new FilteredElementCollector(doc).OfClass(typeof(IndependentTag)).Cast<IndependentTag>())
            {
                var tipo = it.GetTypeId();
                var n = uso.TryGetValue(tipo, out var p) ? p : (tags: 0, edificios: 0);
                bool edificio = false;
                // Reading TagText can throw; such a tag counts as used but not as showing a
                // circuit name.
                try { edificio = Patron.IsMatch(it.TagText ?? Resources.Messages.bu()); } catch (Exception) { }
                uso[tipo] = (n.tags + 1, n.edificios + (edificio ? 1 : 0));
            }
            int mejor = 0;
            // Tuples compare by matching-tag count first, then by total tags. For example, (3,10)
            // loses to (3,12). Starting at (-1,-1) makes index 0 the answer when no type is in
            // use, and the strict > keeps the earlier type on ties.
            var mejorUso = (edificios: -1, tags: -1);
            for (int i = 0; i < tagTipos.Count; i++)
            {
                var u = uso.TryGetValue(tagTipos[i].Id, out var p) ? p : (tags: 0, edificios: 0);
                if ((u.edificios, u.tags).CompareTo(mejorUso) > 0)
                { mejorUso = (u.edificios, u.tags); mejor = i; }
            }
            return mejor;
        }

        /// <summary>Plantas (no plantillas) colocadas en un plano que contienen tubos.</summary>
        private static List<ViewPlan> VistasPlanta(Document doc) => new FilteredElementCollector(doc)
            .OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
            .Where(v => !v.IsTemplate && !string.IsNullOrEmpty(v.get_Parameter(BuiltInParameter.VIEWER_SHEET_NUMBER)?.AsString()))
            .Where(v => new FilteredElementCollector(doc, v.Id).OfClass(typeof(Conduit)).Any())
            .ToList();

        /// <summary>Tipos para los tags adicionales: hasta dos tipos de tag de luminaria
        /// ya usados en el modelo (el más usado primero) y otro tipo de tag de tubo en
        /// uso, de otra familia y que no muestre nombres de circuito.</summary>
        private static (List<FamilySymbol> luminarias, FamilySymbol alterno) TiposAdicionales(Document doc, FamilySymbol tagCircuito)
        {
            // Usage counts cover every independent tag in the model, regardless of view.
            var uso = new FilteredElementCollector(doc).OfClass(typeof(IndependentTag)).Cast<IndependentTag>()
                .GroupBy(it => it.GetTypeId())
                .ToDictionary(g => g.Key, g => g.Count());
            var luminarias = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_LightingFixtureTags).WhereElementIsElementType().Cast<FamilySymbol>()
                .Where(s => uso.ContainsKey(s.Id))
                .OrderByDescending(s => uso[s.Id])
                .Take(2).ToList();
            // The alternate type must be in use, differ in id and family from the circuit tag, and
            // pass HayTagCircuito; the most used qualifying type wins, or null if none qualifies.
            var alterno = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_ConduitTags).WhereElementIsElementType().Cast<FamilySymbol>()
                .Where(s => s.Id != tagCircuito.Id && uso.ContainsKey(s.Id) && s.FamilyName != tagCircuito.FamilyName)
                .Where(s => !HayTagCircuito(doc, s))
                .OrderByDescending(s => uso[s.Id])
                .FirstOrDefault();
            return (luminarias, alterno);
        }

        /// <summary>¿Alguno de los primeros tags de este tipo muestra un nombre de circuito?</summary>
        private static bool HayTagCircuito(Document doc, FamilySymbol t)
        {
            foreach (IndependentTag it in new FilteredElementCollector(doc).OfClass(typeof(IndependentTag)).Cast<IndependentTag>()
                .Where(it => it.GetTypeId() == t.Id).Take(5))
            {
                try { if (Patron.IsMatch(it.TagText ?? Resources.Messages.bu())) return true; } catch (Exception) { }
            }
            return false;
        }

        /// <summary>Etiqueta las luminarias de la planta con cada tipo indicado, salvo las
        /// que ya tienen un tag de ese tipo.</summary>
        private static int EtiquetarLuminarias(Document doc, ViewPlan vp, List<FamilySymbol> tipos)
        {
            // The Z range returned by RotulosRedCommand.GetViewZRange bounds which fixtures are
            // considered.
            if (tipos.Count == 0) return 0;
            var (zMin, zMax) = RotulosRedCommand.GetViewZRange(doc, vp, false);

            // Tipos de tag que ya tiene cada elemento en la vista.
            var conTag = new Dictionary<ElementId, HashSet<ElementId>>();
            // Maps each tagged element in this view to the set of tag types already on it, so
            // reruns skip fixtures that are already tagged.
            foreach (IndependentTag it in new FilteredElementCollector(doc, vp.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>())
                foreach (ElementId tid in it.GetTaggedLocalElementIds())
                    { if (!conTag.TryGetValue(tid, out var set)) conTag[tid] = set = new HashSet<ElementId>(); set.Add(it.GetTypeId()); }

            // For example, at scale 100 the offset is 100 × 0.003 × F ≈ 0.984 ft.
            double ylocal = vp.Scale * 0.003 * F; // desplazamiento del tag según la escala de la vista
            int n = 0;
            // Luminarias desde 1 m por debajo hasta 2,6 m por encima del rango de la vista.
            var luminarias = new FilteredElementCollector(doc, vp.Id)
                .OfCategory(BuiltInCategory.OST_LightingFixtures).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                .Where(fi => fi.Location is LocationPoint lp && lp.Point.Z >= zMin - F && lp.Point.Z <= zMax + 8.530183727034121)
                .ToList();
            foreach (var fi in luminarias)
            {
                XYZ p = ((LocationPoint)fi.Location).Point;
                for (int i = 0; i < tipos.Count; i++)
                {
                    // The check is per tag type, so a fixture can receive the second type even
                    // when it already has the first.
                    if (conTag.TryGetValue(fi.Id, out var tiposConTag) && tiposConTag.Contains(tipos[i].Id)) continue;
                    // The first type goes left and below the fixture point, the second left and
                    // above; at scale 100 the first sits about 1.57 ft left and 0.59 ft down.
                    XYZ pos = i == 0
                        ? new XYZ(p.X - ylocal * 1.6, p.Y - ylocal * 0.6, p.Z)
                        : new XYZ(p.X - ylocal * 0.6, p.Y + ylocal, p.Z);
                    // A failed creation is swallowed and not counted, so the return value counts
                    // only tags actually placed.
                    try
                    {
                        IndependentTag.Create(doc, tipos[i].Id, vp.Id, new Reference(fi), false, TagOrientation.Horizontal, pos);
                        n++;
                    }
                    catch (Exception) { }
                }
            }
            return n;
        }

        /// <summary>Coloca un tag en el tubo más largo de cada red visible en la planta
        /// que aún no tenga un tag de este tipo y cuya longitud visible alcance el mínimo.
        /// El tag normal solo va en redes con nombre reconocible y se desplaza a un lado
        /// del tubo; el alterno va en cualquier red, en el centro del tubo.</summary>
        private static int EtiquetarVistaPlanta(Document doc, ViewPlan vp, FamilySymbol tag,
            List<List<Conduit>> redes, double longitudMin, bool alterno = false)
        {
            var (zMin, zMax) = RotulosRedCommand.GetViewZRange(doc, vp, false);
            // Visibility means the conduit is returned by a collector scoped to this view.
            var visibles = new HashSet<ElementId>(new FilteredElementCollector(doc, vp.Id).OfClass(typeof(Conduit)).ToElementIds());

            // Tubos que ya tienen un tag de este tipo en la vista.
            var conTag = new HashSet<ElementId>();
            // Only tags of the given type count, so circuit and alternate tags on the same tube do
            // not block each other.
            foreach (IndependentTag it in new FilteredElementCollector(doc, vp.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>())
                if (it.GetTypeId() == tag.Id)
                    foreach (ElementId tid in it.GetTaggedLocalElementIds())
                        conTag.Add(tid);

            int n = 0;
            // For example, at scale 50 the side offset is 50 × 0.0025 × F ≈ 0.41 ft.
            double desfase = vp.Scale * 0.0025 * F;
            // Each network gets at most one tag of this type per view: it is skipped if any of its
            // in-view segments is already tagged.
            foreach (var red in redes)
            {
                // Tramos rectos no verticales cuyo centro cae entre 2 m por debajo y
                // 2,6 m por encima del rango de la vista.
                var enVista = red.Where(c => visibles.Contains(c.Id)
                    && c.Location is LocationCurve lc && lc.Curve is Line l
                    && Math.Abs(l.Direction.Z) < 0.5
                    && l.Evaluate(0.5, true).Z >= zMin - 6.561679790026246
                    && l.Evaluate(0.5, true).Z <= zMax + 8.530183727034121).ToList();
                if (enVista.Count == 0) continue;
                if (enVista.Any(c => conTag.Contains(c.Id))) continue;
                // Only the first in-view segment's name is checked, which relies on propagation
                // having unified names within the network.
                if (!alterno && !Patron.IsMatch(NombreCircuito(enVista[0]))) continue;
                // The summed length of all in-view segments, in feet, is compared with the
                // minimum; the tag still goes on the single longest one.
                if (enVista.Sum(c => ((LocationCurve)c.Location).Curve.Length) < longitudMin) continue;

                var tubo = enVista.OrderByDescending(c => ((LocationCurve)c.Location).Curve.Length).First();
                var linea = (Line)((LocationCurve)tubo.Location).Curve;
                XYZ medio = linea.Evaluate(0.5, true);
                // The normal is the plan-view perpendicular, flipped to point toward +Y. For
                // example, direction (-1,0,0) gives (0,-1,0), which is negated to (0,1,0);
                // direction (0,1,0) gives (-1,0,0), kept because Y is 0.
                XYZ normal = new XYZ(-linea.Direction.Y, linea.Direction.X, 0);
                normal = normal.GetLength() < 1e-09 ? XYZ.BasisY : normal.Normalize();
                if (normal.Y < 0) normal = normal.Negate();
                try
                {
                    // Alternate tags sit at the midpoint and follow the model direction; circuit
                    // tags are horizontal and shifted by desfase along the normal.
                    IndependentTag.Create(doc, tag.Id, vp.Id, new Reference(tubo), false,
                        alterno ? TagOrientation.AnyModelDirection : TagOrientation.Horizontal,
                        alterno ? medio : medio + normal * desfase);
                    n++;
                }
                catch (Exception) { }
            }
            return n;
        }
    }
}
