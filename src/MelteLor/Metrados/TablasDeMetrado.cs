/*
 * Builds comparison schedules of rebar, concrete volume and formwork area inside a cloned Revit
 * document, then reads each schedule's grand-total row back into a Resultado. Hacer drives the
 * run. It first deletes lingering base schedules and copies formula base schedules from an
 * optional template, which AbrirPlantilla opens. It then builds the rebar, concrete and formwork
 * schedules that Opciones ask for, and finally deletes the copied bases. Each schedule passes
 * through GetOrCreateSchedule to reuse or replace it by name, and through ScheduleBuilder for its
 * columns, filters and grouping. Every document change needs an open transaction, as Revit
 * requires.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace MelteLor.Metrados
{
    /// <summary>
    /// Tablas de planificación "PB" de acero, concreto y encofrado que se crean en el clon del
    /// modelo para contrastar las cantidades de Revit con las del metrado. Las tablas base con
    /// fórmulas se copian desde una plantilla .rvt y se borran al terminar.
    /// </summary>
    public static class TablasDeMetrado
    {
        /// <summary>
        /// File name that AbrirPlantilla looks for beside the assembly; it also appears in the
        /// warning given when armadura floors get no slab table.
        /// </summary>
        public const string ArchivoPlantilla = "MelteLor_tablas.rvt";
        /// <summary>
        /// Name prefixes of the generated schedules. The category suffix is appended when each
        /// schedule is built, so a later run finds and reuses the same schedule by name.
        /// </summary>
        public const string PrefijoAcero    = "PB Acero - ";
        public const string PrefijoConcreto = "PB Concreto - ";
        public const string PrefijoEncofrado = "PB Encofrado - ";
        /// <summary>
        /// Exact names CopyBaseSchedules matches in the template and CheckSharedParameters gives to
        /// the bases it creates.
        /// </summary>
        public const string BaseAcero       = "PB base - Acero";
        public const string BaseAligeradas  = "PB base - Aligeradas";
        public const string CalcTraslapes   = "PB Traslapes";
        public const string CalcTotal       = "PB Total";
        /// <summary>
        /// Calculated field the slab table must contain. GetOrCreateSchedule replaces a slab table
        /// that lacks it, and the volume column reads it through the MarcaCalculado prefix.
        /// </summary>
        public const string CalcAligerada   = "PB Concreto aligerada";
        /// <summary>
        /// Metres per foot. Revit stores per-length values per foot, so a stored kg/m value is
        /// divided by this to read it and multiplied by it to write it.
        /// </summary>
        private const double M = 0.3048;

        /// <summary>Marca que pide la columna de cuenta de elementos.</summary>
        private const string CampoCuenta = "Marca";
        /// <summary>Prefijo de un carácter que señala un campo calculado de la tabla base.</summary>
        private const string MarcaCalculado = "·";
        /// <summary>
        /// Fixed name of the slab table built from the copied slab base; unlike the other tables it
        /// has no former name to migrate from.
        /// </summary>
        private const string TablaAligerada = "PB Concreto - Aligerada";

        /// <summary>
        /// Parameters referenced by raw numeric id. ScheduleBuilder finds them only if the schedule
        /// lists a schedulable field with that id; otherwise the column is recorded in Faltan, or
        /// skipped when optional.
        /// </summary>
        private const BuiltInParameter FormaBarra = (BuiltInParameter)(-1017055);
        private const BuiltInParameter DiametroBarra = (BuiltInParameter)(-1154619);
        private const BuiltInParameter LargoBarra = (BuiltInParameter)(-1017000);
        private const BuiltInParameter CantidadBarras = (BuiltInParameter)(-1017012);
        private const BuiltInParameter LongitudProgramada = (BuiltInParameter)(-1017016);
        private const BuiltInParameter LongitudTotalBarras = (BuiltInParameter)(-1017005);
        private const BuiltInParameter UbicacionColumna = (BuiltInParameter)(-1002563);
        private const BuiltInParameter LongitudElemento = (BuiltInParameter)(-1001902);
        private const BuiltInParameter NivelLosa = (BuiltInParameter)(-1002062);

        /// <summary>Parámetro nativo de masa por elemento y kg/m por tipo. Pueden no existir en versiones antiguas.</summary>
        public static readonly BuiltInParameter? MasaNativa = TryParseParameter("STRUCTURAL_REBAR_TOTAL_MASS");
        public static readonly BuiltInParameter? KgMNativo = TryParseParameter("STRUCTURAL_REBAR_UNIT_MASS");

        /// <summary>
        /// Categorías de concreto que entran a su tabla propia, con el nombre de la tabla y
        /// el nombre anterior con que pudo quedar en el modelo.
        /// </summary>
        private static readonly (BuiltInCategory cat, string nombre, string antes)[] TablasConcreto =
        {
            (BuiltInCategory.OST_StructuralFoundation, "Cimentación y dados", "PB base - Acero") ,
            (BuiltInCategory.OST_Floors, "Losas de cubierta y vigueta", "PB base - Aligeradas"),
            (BuiltInCategory.OST_StructuralFraming, "Vigas peraltadas", null),
            (BuiltInCategory.OST_StructuralColumns, "Columnas", null),
            (BuiltInCategory.OST_Stairs, "Escaleras", null),
        };

        /// <summary>Parámetros de nivel que se prueban en orden hasta hallar uno planificable.</summary>
        private static readonly BuiltInParameter[] CamposNivel =
        {
            BuiltInParameter.SCHEDULE_LEVEL_PARAM, BuiltInParameter.FAMILY_LEVEL_PARAM,
            BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM, BuiltInParameter.LEVEL_PARAM,
        };

        /// <summary>
        /// Enum.TryParse also accepts numeric strings, so IsDefined is checked as well; only a
        /// named member of the loaded API yields a value.
        /// </summary>
        private static BuiltInParameter? TryParseParameter(string nombre)
        {
            BuiltInParameter parametro;
            return Enum.TryParse(nombre, out parametro) && Enum.IsDefined(typeof(BuiltInParameter), parametro) ? (BuiltInParameter?)parametro : null;
        }

        /// <summary>
        /// True only when both weight parameters resolved. The kg/m check, the weight columns and
        /// the wording of the armadura warning all depend on it.
        /// </summary>
        public static bool PesoNativo => MasaNativa.HasValue && KgMNativo.HasValue;

        /// <summary>Nombre del tipo del elemento.</summary>
        private static string TypeName(Document doc, Element elemento)
        {
            // Returns an empty string when the element has no type or the type is not found, so
            // callers can run substring tests without null checks.
            return doc.GetElement(elemento.GetTypeId())?.Name ?? "";
        }

        /// <summary>Material estructural del elemento, si lo tiene.</summary>
        private static Material StructuralMaterial(Document doc, Element elemento)
        {
            // Falls back to the invalid id when the parameter is absent. GetElement then yields
            // null, and the as-cast also yields null for an element that is not a Material.
            ElementId id = elemento.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM)?.AsElementId() ?? ElementId.InvalidElementId;
            return doc.GetElement(id) as Material;
        }

        private static bool NeedsFormwork(Document doc, Element elemento)
        {
            // Delegates to MetradoServicio with the type name. Walls and floors for which it
            // returns false are left out of the concrete counts and filtered out of the concrete
            // schedules.
            return MetradoServicio.NeedsFormwork(doc, elemento, TypeName(doc, elemento));
        }

        private static bool ContainsIgnoreCase(string texto, string palabra)
        {
            // Ordinal, case-insensitive containment, used to detect 'ladrillo' and 'armadura' in
            // type names whatever their capitalisation.
            return texto.IndexOf(palabra, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Familia y tipo del elemento; si no hay valor, el nombre del tipo.</summary>
        private static string FamilyAndTypeName(Document doc, Element elemento)
        {
            string texto = elemento.get_Parameter(BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM)?.AsValueString();
            // An empty or missing family-and-type value falls back to the bare type name, so the
            // spelling searches still see every element.
            if (texto == null || texto.Length <= 0)
            {
                return TypeName(doc, elemento);
            }
            return texto;
        }

        /// <summary>Escrituras distintas de una palabra en los textos, la más frecuente primero.</summary>
        private static List<string> FindSpellings(IEnumerable<string> textos, string palabra)
        {
            // Each match keeps its exact capitalisation and grouping is ordinal, so names
            // 'Ladrillo A', 'Ladrillo B' and 'ladrillo C' give ['Ladrillo', 'ladrillo'].
            // OrderByDescending is stable, so tied spellings keep the order in which they were
            // first seen.
            return textos.SelectMany(t => Occurrences(t, palabra)).GroupBy(s => s, StringComparer.Ordinal).OrderByDescending(g => g.Count())
                .Select(g => g.Key)
                .ToList();
        }

        private static IEnumerable<string> Occurrences(string texto, string palabra)
        {
            List<string> list = new List<string>();
            // Scans case-insensitively and resumes after each match, so matches never overlap.
            // Each hit is copied out of the text, which keeps its original casing.
            for (int indice = texto.IndexOf(palabra, StringComparison.OrdinalIgnoreCase); indice >= 0; indice = texto.IndexOf(palabra, indice + palabra.Length, StringComparison.OrdinalIgnoreCase))
            {
                list.Add(texto.Substring(indice, palabra.Length));
            }
            return list;
        }

        /// <summary>
        /// Returns three counts in this order: bars weighted by set quantity, concrete elements of
        /// the TablasConcreto categories, and walls or floors whose type name has 'ladrillo'.
        /// </summary>
        public static (int SinForma, int Sin, int SinConcreto) Contar(Document doc)
        {
            int barras = 0;
            foreach (Element elemento in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rebar).WhereElementIsNotElementType())
            {
                Rebar rebar = elemento as Rebar;
                if (rebar != null)
                {
                    // A rebar set counts as its Quantity bars but never less than one, so a set
                    // that reports zero still counts once.
                    barras += Math.Max(1, rebar.Quantity);
                    continue;
                }
                // Bars that belong to a reinforcement system are RebarInSystem and are counted the
                // same way. Any other element in the rebar category adds nothing.
                RebarInSystem enSistema = elemento as RebarInSystem;
                if (enSistema != null)
                {
                    barras += Math.Max(1, enSistema.Quantity);
                }
            }
            int concreto = 0;
            int ladrillo = 0;
            // Walls are collected too, for the third count.
            List<BuiltInCategory> categorias = TablasConcreto.Select(t => t.cat).Append(BuiltInCategory.OST_Walls).ToList();
            foreach (Element elemento in new FilteredElementCollector(doc).WherePasses(new ElementMulticategoryFilter(categorias)).WhereElementIsNotElementType())
            {
                // Any element whose type name has 'ladrillo' is skipped from the concrete count.
                // Only walls and floors among them add to the third count.
                if (ContainsIgnoreCase(TypeName(doc, elemento), "ladrillo"))
                {
                    if (elemento is Wall || elemento is Floor)
                    {
                        ladrillo++;
                    }
                    continue;
                }
                // Walls and floors that need no formwork are left out of the concrete count, which
                // matches what the concrete schedules filter out.
                if (elemento is Wall || elemento is Floor)
                {
                    if (!NeedsFormwork(doc, elemento))
                    {
                        continue;
                    }
                }
                concreto++;
            }
            return (barras, concreto, ladrillo);
        }

        /// <summary>Une las escrituras que contienen una de dos formas en esa forma; la primera va siempre.</summary>
        private static List<string> MergeSpellings(List<string> escrituras, string primera, string segunda)
        {
            // The first form always leads the list, even when no spelling contains it. A spelling
            // containing the first or second form collapses to that form, and duplicates are
            // dropped. Example: ['Ladrillo', 'ladrillo'] with first form 'todas' gives ['todas',
            // 'Ladrillo', 'ladrillo'].
            List<string> list = new List<string> { primera };
            foreach (string item in escrituras)
            {
                string text = item.Contains(primera) ? primera : (item.Contains(segunda) ? segunda : item);
                if (!list.Contains(text))
                {
                    list.Add(text);
                }
            }
            return list;
        }

        /// <summary>Hay ya una tabla de la categoría con el nombre actual o el anterior.</summary>
        private static bool ScheduleExists(List<ViewSchedule> tablas, BuiltInCategory categoria, string nombre, string antes)
        {
            // Template schedules are ignored and the category must match. A null former name means
            // only the current name is checked.
            return tablas.Any(a => !a.IsTemplate && a.Definition.CategoryId == new ElementId(categoria) && (a.Name == nombre || (antes != null && a.Name == antes)));
        }

        private static string TotalText(ViewSchedule tabla, Resultado resultado)
        {
            // Passing resultado makes ReadTotalRow add this table's volume to ConcretoTotal, or
            // mark the total unknown.
            string texto = ReadTotalRow(tabla, resultado);
            if (texto.Length <= 0)
            {
                return string.Empty;
            }
            return texto;
        }

        /// <summary>Hosts de barras que no tienen marca.</summary>
        private static int CountHostsWithoutMark(Document doc, IEnumerable<Element> barras)
        {
            // Hosts are deduplicated, so a host carrying many bars counts once. Bars with no host
            // are skipped.
            HashSet<ElementId> vistos = new HashSet<ElementId>();
            int sinMarca = 0;
            foreach (Element item in barras)
            {
                ElementId hostId = (item is Rebar rebar) ? rebar.GetHostId() : ((item is RebarInSystem rebarInSystem) ? rebarInSystem.GetHostId() : ElementId.InvalidElementId);
                if (!(hostId == ElementId.InvalidElementId) && vistos.Add(hostId))
                {
                    Element host = doc.GetElement(hostId);
                    // A host counts when its Mark parameter is missing, empty or only whitespace.
                    if (host != null && string.IsNullOrWhiteSpace(host.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString()))
                    {
                        sinMarca++;
                    }
                }
            }
            return sinMarca;
        }

        public static Resultado Hacer(Document doc, Opciones op, Document plantilla = null)
        {
            Resultado resultado = new Resultado();
            // Sortable timestamp that SetTitle writes into every schedule title of this run, so
            // all schedules from one run carry the same mark.
            string marca = string.Format("{0:s}", DateTime.Now);
            // Runs before the schedule list is collected, so stale base schedules are already
            // deleted and the fresh copies are included in tablas.
            CopyResult copia = CopyBaseSchedules(doc, plantilla, op, resultado.Avisos);
            // True when at least one base schedule arrived from the template.
            resultado.ConFormulas = copia.Acero != null || copia.Aligeradas != null;
            // Shared list of existing schedules. GetOrCreateSchedule adds and removes entries, so
            // later lookups and free-name checks see the changes made earlier in this run.
            List<ViewSchedule> tablas = new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>().ToList();
            // Rebar, concrete and formwork run in this order, so Resultado.Abrir ends up as the
            // first schedule built among the enabled options.
            if (op.Acero)
            {
                BuildRebarSchedules(doc, op, resultado, tablas, marca, copia);
            }
            if (op.Concreto)
            {
                BuildConcreteSchedules(doc, op, resultado, tablas, marca, copia);
            }
            if (op.Encofrado)
            {
                BuildFormworkSchedules(doc, resultado, tablas, marca);
            }
            // Las tablas base copiadas solo sirven mientras se llenan las tablas de este clon.
            foreach (ElementId id in copia.Copiadas)
            {
                // Guarded so that an id whose element no longer exists is never passed to Delete.
                // Duplicates made from a base are separate views and remain after the base is
                // deleted.
                if (doc.GetElement(id) != null)
                {
                    doc.Delete(id);
                }
            }
            return resultado;
        }

        /// <summary>Texto de la fila de total de la tabla; si se pasa el resultado, suma el volumen leído a ConcretoTotal.</summary>
        private static string ReadTotalRow(ViewSchedule tabla, Resultado volumen = null)
        {
            try
            {
                // GetCellText lee lo regenerado: hay que regenerar tras cambiar la tabla.
                tabla.Document.Regenerate();
                // Body row 0 holds the column headings and the last row holds the grand total that
                // FinishSchedule turns on. With fewer than two rows there is no total to read.
                TableSectionData cuerpo = tabla.GetTableData().GetSectionData(SectionType.Body);
                if (cuerpo.NumberOfRows < 2)
                {
                    return "";
                }
                int ultima = cuerpo.NumberOfRows - 1;
                List<string> list = new List<string>();
                bool leido = false;
                for (int i = 0; i < cuerpo.NumberOfColumns; i++)
                {
                    // Blank cells and the grand-total title itself are skipped. Each remaining
                    // value is reported with its heading from row 0, for example 'Volumen: 12.50'.
                    string text = tabla.GetCellText(SectionType.Body, ultima, i).Trim();
                    if (text.Length == 0 || text == tabla.Definition.GrandTotalTitle)
                    {
                        continue;
                    }
                    string titulo = tabla.GetCellText(SectionType.Body, 0, i).Trim();
                    list.Add((titulo.Length > 0) ? (titulo + ": " + text) : text);
                    // Se toma solo la primera columna de volumen.
                    if (volumen != null && !leido && titulo == "Volumen")
                    {
                        leido = true;
                        double? valor = ParseNumber(text);
                        // This is nullable addition: once ConcretoTotal or the parsed value is
                        // null, the sum stays null. One unreadable table therefore makes the whole
                        // total unknown instead of leaving it too low.
                        volumen.ConcretoTotal = volumen.ConcretoTotal + valor;
                    }
                }
                if (volumen != null && !leido && list.Count > 0)
                {
                    // Sin columna de volumen: no inventar un 0 que parezca válido.
                    volumen.ConcretoTotal = null;
                }
                return string.Join(", ", list);
            }
            catch (Exception)
            {
                // Any failure while regenerating or reading also marks the concrete total as
                // unknown and returns empty text.
                if (volumen != null)
                {
                    volumen.ConcretoTotal = null;
                }
                return "";
            }
        }

        /// <summary>Número de una celda con punto o coma decimal y separador de miles.</summary>
        private static double? ParseNumber(string celda)
        {
            // Keeps only digits, dots, commas and minus signs, which drops spaces and letters.
            string text = new string(celda.Where(c => char.IsDigit(c) || c == '.' || c == ',' || c == '-').ToArray());
            if (text.Length == 0)
            {
                return null;
            }
            int punto = text.LastIndexOf('.');
            int coma = text.LastIndexOf(',');
            // When both separators appear, the later one is the decimal mark. '1,234.56' loses its
            // commas, and '1.234,56' becomes '1234.56'.
            if (punto >= 0 && coma >= 0)
            {
                text = ((punto > coma) ? text.Replace(",", "") : text.Replace(".", "").Replace(',', '.'));
            }
            else if (coma >= 0)
            {
                // A single comma is read as the decimal mark, so '12,5' gives 12.5. Several commas
                // are thousands separators, so '1,234,567' gives 1234567.
                text = ((text.Count(c => c == ',') == 1) ? text.Replace(',', '.') : text.Replace(",", ""));
            }
            double result;
            // Parsing uses the invariant culture, so the result does not depend on the machine's
            // regional settings. Anything still malformed yields null.
            if (!double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out result))
            {
                return null;
            }
            return result;
        }

        private static void BuildRebarSchedules(Document doc, Opciones op, Resultado resultado, List<ViewSchedule> tablas, string marca, CopyResult copia)
        {
            // Only Rebar and RebarInSystem instances are kept. With none, no rebar schedule,
            // warning or legend is produced.
            List<Element> barras = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rebar).WhereElementIsNotElementType().Where(e => e is Rebar || e is RebarInSystem).ToList();
            if (barras.Count == 0)
            {
                return;
            }
            if (PesoNativo)
            {
                // El kg/m de cada tipo de barra se contrasta con el que da su diámetro.
                Dictionary<ElementId, (string, double, double)> cache = new Dictionary<ElementId, (string, double, double)>();
                List<string> notas = new List<string>();
                List<string> sinCorregir = new List<string>();
                // Each distinct bar type among the placed bars is checked once.
                foreach (RebarBarType tipo in barras.Select(e => e.GetTypeId()).Distinct().Select(id => doc.GetElement(id)).OfType<RebarBarType>())
                {
                    (string, double, double) datos = MetradoServicio.GetBarWeight(tipo, cache, notas);
                    // The first and third items of the returned tuple serve as the diameter label
                    // and the expected kg/m. An expected value of zero or less skips the check for
                    // that type.
                    string diametro = datos.Item1;
                    double esperado = datos.Item3;
                    Parameter parametro = tipo.get_Parameter(KgMNativo.Value);
                    if (parametro != null && !(esperado <= 0.0))
                    {
                        // The stored value is per foot; dividing by M gives kg/m to compare with
                        // the expected value.
                        double actual = parametro.AsDouble() / M;
                        double diferencia = Math.Abs(actual - esperado);
                        // Differences below 1e-6 count as equal and are left alone.
                        if (!(diferencia < 1e-06))
                        {
                            // A difference of up to 0.5 % of the expected value is treated as
                            // rounding. With an expected 1.000 kg/m, a stored 1.004 is adjusted
                            // silently and only counted in Ajustados, while 1.020 is reported by
                            // type name.
                            if (diferencia <= esperado * 0.005)
                            {
                                if (op.CorregirKgM && !parametro.IsReadOnly)
                                {
                                    // Writes the value back in per-foot units. With CorregirKgM
                                    // off or a read-only parameter, a small difference stays
                                    // unchanged and unreported.
                                    parametro.Set(esperado * M);
                                    resultado.Ajustados++;
                                }
                            }
                            else
                            {
                                string nota = string.Format("{0} ({1}): {2:0.###} kg/m en el tipo, {3:0.###} kg/m según su diámetro", tipo.Name, diametro, actual, esperado);
                                // A larger difference is corrected and listed in TiposCorregidos
                                // when allowed. Otherwise the same note, marked as not corrected,
                                // goes into one combined warning.
                                if (op.CorregirKgM && !parametro.IsReadOnly)
                                {
                                    parametro.Set(esperado * M);
                                    resultado.TiposCorregidos.Add(nota);
                                }
                                else
                                {
                                    sinCorregir.Add(nota.Replace(" kg/m en el tipo", " kg/m en el tipo (sin corregir)"));
                                }
                            }
                        }
                    }
                }
                if (sinCorregir.Count > 0)
                {
                    resultado.Avisos.Add("Tipos de barra con kg/m distinto al de su diámetro: " + string.Join("; ", sinCorregir) + ".");
                }
            }
            else
            {
                resultado.Avisos.Add("Esta versión de Revit no expone el peso de las barras: las tablas de acero salen sin peso");
            }
            // The summary schedule is always built; the per-element detail schedule is built only
            // when PorElemento is set.
            List<(string, bool)> lista = new List<(string, bool)> { ("Todas las barras", false) };
            if (op.PorElemento)
            {
                lista.Add(("Detalle por elemento", true));
            }
            foreach (var (nombre, porElemento) in lista)
            {
                // Rebar schedules need no formulas, so an existing schedule with the same name is
                // always reused, with its sorting and filters cleared.
                ViewSchedule vs = GetOrCreateSchedule(doc, PrefijoAcero + nombre, tablas, new ElementId(BuiltInCategory.OST_Rebar), null, Array.Empty<string>(), null);
                ScheduleBuilder c = new ScheduleBuilder(doc, vs);
                // AddField takes heading, hidden, totalled, unit, accuracy, right-aligned,
                // centred, width and optional in that order. The shape column stays hidden and
                // only drives grouping.
                ScheduleField forma = c.AddField(FormaBarra, "Forma", true, false, null, 0.01, false, false, null, false);
                // The diameter column exists only in the detail schedule. In the summary it is
                // null, and AddSortGroup then ignores it.
                ScheduleField diametro = porElemento ? c.AddField(DiametroBarra, "Forma", false, false, null, 0.01, false, false, 2.6, false) : null;
                ScheduleField largo = c.AddField(LargoBarra, "Largo estimado", false, false, UnitTypeId.Millimeters, 0.1, false, true, 1.8, false);
                ScheduleField material = c.AddField(BuiltInParameter.ELEM_TYPE_PARAM, "Material", false, false, null, 0.01, false, false, 5.5, false);
                // Quantity and total length are summed in the totals rows.
                c.AddField(CantidadBarras, "Cantidad", false, true, null, 0.01, true, false, null, false);
                c.AddField(LongitudTotalBarras, "Longitud total", false, true, UnitTypeId.Meters, 0.01, true, false, null, false);
                // Weight columns need both native parameters. Unit weight appears only in the
                // summary schedule, while total weight appears in both.
                if (PesoNativo)
                {
                    if (!porElemento)
                    {
                        c.AddField(KgMNativo.Value, "Peso unitario", false, false, UnitTypeId.KilogramsPerMeter, 0.001, true, false, null, false);
                    }
                    c.AddField(MasaNativa.Value, "Peso total", false, true, UnitTypeId.Kilograms, 0.01, true, false, null, false);
                }
                // Grouping by shape shows a header, a footer and a blank line; the later groupings
                // only sort.
                c.AddSortGroup(forma, true, true, true);
                c.AddSortGroup(diametro, false, false, false);
                c.AddSortGroup(largo, false, false, false);
                c.AddSortGroup(material, false, false, false);
                // Rebar schedules are never itemised, so rows with equal sort values merge into
                // one with summed totals.
                c.FinishSchedule(false);
                SetTitle(vs, marca);
                resultado.Avisos.AddRange(c.Faltan.Select(f => "Acero " + nombre + ": falta el campo «" + f + "»"));
                resultado.Tablas.Add(vs.Name);
                // Only the summary schedule's total goes into Totales, so the detail schedule does
                // not count the same bars twice.
                if (!porElemento)
                {
                    resultado.Totales.Add(" " + ReadTotalRow(vs, null));
                }
                if (resultado.Abrir == null)
                {
                    resultado.Abrir = vs;
                }
            }
            if (op.PorElemento)
            {
                // Runs only in detail mode and counts distinct hosts, not bars.
                int sinMarca = CountHostsWithoutMark(doc, barras);
                if (sinMarca > 0)
                {
                    resultado.Avisos.Add(string.Format("{0} barra(s) de {1}", sinMarca, PrefijoAcero) + " sin host (refuerzo independiente): se miden igual y se anotan en la bitácora del metrado");
                }
            }
            // The legend is rebuilt from all bars on each run and replaces any earlier value.
            resultado.Leyenda = RebarHostLegend(doc, barras);
        }

        /// <summary>Categorías de host presentes entre las barras, con la forma de la primera barra de cada una.</summary>
        private static string RebarHostLegend(Document doc, List<Element> barras)
        {
            (BuiltInCategory, string)[] array = new (BuiltInCategory, string)[]
            {
                    (BuiltInCategory.OST_StructuralFraming, "cimentación"),
                    (BuiltInCategory.OST_StructuralColumns, "dados"),
                    (BuiltInCategory.OST_StructuralFoundation, "columnas"),
                    (BuiltInCategory.OST_Floors, "trabes"),
                    (BuiltInCategory.OST_Walls, "losas"),
                    (BuiltInCategory.OST_Stairs, "escaleras")
            };
            // Keyed by host category id, so each category keeps the shape text of the first bar
            // found on such a host. The category name is used when that bar has no shape value.
            Dictionary<long, string> dictionary = new Dictionary<long, string>();
            foreach (Element item in barras)
            {
                ElementId hostId = (item is Rebar rebar) ? rebar.GetHostId() : ((item is RebarInSystem rebarInSystem) ? rebarInSystem.GetHostId() : ElementId.InvalidElementId);
                Category category = (hostId == ElementId.InvalidElementId) ? null : doc.GetElement(hostId)?.Category;
                if (category != null && !dictionary.ContainsKey(category.Id.Value))
                {
                    string text = item.get_Parameter(FormaBarra)?.AsValueString();
                    dictionary[category.Id.Value] = string.IsNullOrWhiteSpace(text) ? category.Name : text;
                }
            }
            List<string> list = new List<string>();
            // Output follows the fixed array order, not the order in which bars were found.
            // Casting the category enum to long matches the built-in category id. Categories
            // without hosted bars are left out, and an empty list gives an empty string.
            foreach (var (categoria, etiqueta) in array)
            {
                string value;
                if (dictionary.TryGetValue((long)categoria, out value))
                {
                    list.Add("«" + value + "»: " + etiqueta);
                }
            }
            if (list.Count != 0)
            {
                return " · Categorías de refuerzo: " + string.Join(", ", list) + ".";
            }
            return "";
        }

        /// <summary>Tablas "PB Concreto - …" por categoría y, en losas, la tabla de losa aligerada.</summary>
        private static void BuildConcreteSchedules(Document doc, Opciones op, Resultado resultado, List<ViewSchedule> tablas, string marca, CopyResult copia)
        {
            foreach (var (t, nombre, antes) in TablasConcreto)
            {
                // The same element list feeds the spelling lists and the counts below.
                List<Element> elementos = new FilteredElementCollector(doc).OfCategory(t).WhereElementIsNotElementType().ToList();
                List<string> nombres = elementos.Select(e => FamilyAndTypeName(doc, e)).ToList();
                bool esLosa = t == BuiltInCategory.OST_Floors;
                bool esMuro = t == BuiltInCategory.OST_Walls;
                // Spellings of 'ladrillo' become NotContains filters on the family-and-type
                // column. For floors they pass through MergeSpellings first.
                List<string> excluidas = (esLosa || esMuro) ? MergeSpellings(FindSpellings(nombres, "ladrillo"), "todas", "Todas las vigas") : FindSpellings(nombres, "ladrillo");
                // Floors also collect spellings of 'armadura'. These become filters that keep such
                // types out of the plain slab schedule; the slab table below picks them up
                // instead.
                List<string> armadas = esLosa ? MergeSpellings(FindSpellings(nombres, "armadura"), "armadurado", "todas las vigas armadas") : new List<string>();
                // Type names containing 'ladrillo' never count as concrete.
                List<Element> concreto = elementos.Where(e => !ContainsIgnoreCase(TypeName(doc, e), "ladrillo")).ToList();
                // Among floors, elements that need no formwork are split off. They still belong to
                // the schedule's category, so they are removed below with material or type
                // filters.
                List<Element> sinEncofrado = (esLosa || esMuro) ? concreto.Where(e => !NeedsFormwork(doc, e)).ToList() : new List<Element>();
                if (sinEncofrado.Count > 0)
                {
                    concreto = concreto.Except(sinEncofrado).ToList();
                }
                // Number of concrete floors whose type name contains 'armadura'.
                int conArmadura = esLosa ? concreto.Count(e => ContainsIgnoreCase(TypeName(doc, e), "armadura")) : 0;
                // A schedule is built when there is concrete outside the armadura types, when
                // floors have any concrete, or when one already exists under its current or former
                // name. The last case means an existing schedule is refreshed rather than left
                // with stale content.
                if (concreto.Count - conArmadura > 0 || (esLosa && concreto.Count > 0) || ScheduleExists(tablas, t, PrefijoConcreto + nombre, antes == null ? null : PrefijoConcreto + antes))
                {
                    // A match under the former name is renamed to the current name inside
                    // GetOrCreateSchedule.
                    ViewSchedule vs = GetOrCreateSchedule(doc, PrefijoConcreto + nombre, tablas, new ElementId(t), null, Array.Empty<string>(), antes == null ? null : PrefijoConcreto + antes);
                    ScheduleBuilder c = new ScheduleBuilder(doc, vs);
                    // Forma is hidden in summary mode and shown in detail mode. It also carries
                    // all the text and type filters below.
                    ScheduleField forma = c.AddField(BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM, "Forma", op.ConcretoDetalle, false, null, 0.01, false, false, 7.0, false);
                    ScheduleField nivel = null;
                    if (op.ConcretoDetalle)
                    {
                        // The first level parameter this category can schedule wins. Each try is
                        // optional, so a category with none gets neither a level column nor level
                        // grouping.
                        foreach (BuiltInParameter item in CamposNivel)
                        {
                            if ((nivel = c.AddField(item, "Nivel", true, false, null, 0.01, false, false, null, true)) != null)
                            {
                                break;
                            }
                        }
                        c.AddField(BuiltInParameter.ALL_MODEL_MARK, "Comentarios", false, false, null, 0.01, false, false, null, false);
                        if (t == BuiltInCategory.OST_StructuralColumns)
                        {
                            c.AddField(UbicacionColumna, "Ubicación", false, false, null, 0.01, false, false, null, true);
                        }
                    }
                    else
                    {
                        // In summary mode, a totalled element count replaces the level and mark
                        // columns.
                        c.AddField(CampoCuenta, "Elemento", false, true, null, 0.01, true, false, null, false);
                    }
                    // Area is requested only for floors and walls, and it is optional.
                    if (esLosa || t == BuiltInCategory.OST_Walls)
                    {
                        c.AddField(BuiltInParameter.HOST_AREA_COMPUTED, "Área", false, true, UnitTypeId.SquareMeters, 0.01, true, false, null, true);
                    }
                    c.AddField(BuiltInParameter.HOST_VOLUME_COMPUTED, "Volumen", false, true, UnitTypeId.CubicMeters, 0.01, true, false, null, false);
                    foreach (string value in excluidas)
                    {
                        // Each spelling gets its own filter, because the NotContains test is
                        // case-sensitive.
                        c.AddFilter(forma, ScheduleFilterType.NotContains, value);
                    }
                    if (esLosa)
                    {
                        foreach (string armada in armadas)
                        {
                            c.AddFilter(forma, ScheduleFilterType.NotContains, armada);
                        }
                    }
                    // The filter budget is eight minus the ladrillo filters and, for floors, the
                    // armadura filters. For example, two ladrillo spellings and one armadura
                    // spelling leave five filters.
                    if (sinEncofrado.Count > 0)
                    {
                        // Revit admite pocos filtros por tabla: los que quedan se usan para excluir materiales o tipos.
                        int libres = 8 - excluidas.Count - (esLosa ? armadas.Count : 0);
                        // Hidden optional column used only as the target of the material filters.
                        // If it cannot be added, every element goes to the type branch.
                        ScheduleField field = c.AddField(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM, "Material estructural", true, false, null, 0.01, false, false, null, true);
                        List<Element> sinFiltro = new List<Element>();
                        HashSet<ElementId> materiales = new HashSet<ElementId>();
                        HashSet<ElementId> tipos = new HashSet<ElementId>();
                        foreach (Element elemento in sinEncofrado)
                        {
                            // Each distinct material gets one NotEqual filter while budget lasts.
                            // A later element with an already filtered material needs nothing more
                            // and is not listed.
                            Material material = (field == null) ? null : StructuralMaterial(doc, elemento);
                            if (material != null)
                            {
                                if (!materiales.Contains(material.Id))
                                {
                                    if (libres > 0 && c.AddFilter(field, ScheduleFilterType.NotEqual, material.Id))
                                    {
                                        materiales.Add(material.Id);
                                        libres--;
                                    }
                                    else
                                    {
                                        // An element whose material could not be filtered because
                                        // the budget ran out or the filter was rejected is kept
                                        // for the warnings.
                                        sinFiltro.Add(elemento);
                                    }
                                }
                            }
                            else
                            {
                                ElementId typeId = elemento.GetTypeId();
                                if (!tipos.Contains(typeId))
                                {
                                    // Without a material, the element's type id is filtered on the
                                    // family-and-type column. An invalid type id or a rejected
                                    // filter counts as unfiltered.
                                    if (libres > 0 && typeId != ElementId.InvalidElementId && c.AddFilter(forma, ScheduleFilterType.NotEqual, typeId))
                                    {
                                        tipos.Add(typeId);
                                        libres--;
                                    }
                                    else
                                    {
                                        sinFiltro.Add(elemento);
                                    }
                                }
                            }
                        }
                        // This counts elements, not filters.
                        int filtrados = sinEncofrado.Count - sinFiltro.Count;
                        if (filtrados > 0)
                        {
                            resultado.Avisos.Add(string.Format("{0}s con material estructural sin mapeo al encogimiento concreto del contrato: {1} filas sin filtro de material en la tabla de concreto", nombre.ToLowerInvariant(), filtrados));
                        }
                        if (sinFiltro.Count > 0)
                        {
                            resultado.Avisos.Add(string.Format(" de {0}s sin concreto: {1} elementos ya estaban cubiertos por la tabla del motor y no se repiten aquí", nombre.ToLowerInvariant(), sinFiltro.Count) + ": " + string.Join(", ", sinFiltro.Select(e => "«" + TypeName(doc, e) + "»").Distinct().Take(4)) + ".");
                        }
                    }
                    // Header, footer and blank-line settings follow ConcretoDetalle. The level
                    // grouping is skipped when no level field was found.
                    c.AddSortGroup(forma, op.ConcretoDetalle, op.ConcretoDetalle, op.ConcretoDetalle);
                    c.AddSortGroup(nivel, true, true, false);
                    c.FinishSchedule(op.ConcretoDetalle);
                    SetTitle(vs, marca);
                    resultado.Avisos.AddRange(c.Faltan.Select(f => "Concreto " + nombre + ": falta el campo «" + f + "»"));
                    resultado.Tablas.Add(vs.Name);
                    // Passing resultado adds this schedule's volume to ConcretoTotal.
                    resultado.Totales.Add("Concreto " + nombre.ToLowerInvariant() + ": " + TotalText(vs, resultado));
                    if (resultado.Abrir == null)
                    {
                        resultado.Abrir = vs;
                    }
                }
                if (esLosa)
                {
                    // The slab table is handled even without concrete floors when it already
                    // exists, so an existing one is refreshed.
                    if (concreto.Count > 0 || ScheduleExists(tablas, t, TablaAligerada, null))
                    {
                        if (copia.Aligeradas == null)
                        {
                            // Without the slab base, armadura floors are left out of the plain
                            // slab schedule and measured nowhere, so the overall volume becomes
                            // unknown instead of being reported too low.
                            if (conArmadura != 0)
                            {
                                resultado.ConcretoTotal = null;
                                resultado.Avisos.Add(PesoNativo ? string.Format("{0} losa(s) armadas sin tabla aligerada: falta la plantilla {1}", conArmadura, ArchivoPlantilla) : string.Format("{0} losa(s) armadas sin tabla aligerada: no hay tablas de fórmulas", conArmadura));
                            }
                        }
                        else
                        {
                            // Requires the calculated field CalcAligerada. A slab table that lacks
                            // it is replaced by a duplicate of the copied base, and the old
                            // table's sheet placements are kept.
                            ViewSchedule aligerada = GetOrCreateSchedule(doc, TablaAligerada, tablas, new ElementId(t), copia.Aligeradas, new[] { CalcAligerada }, null);
                            ScheduleBuilder b = new ScheduleBuilder(doc, aligerada);
                            ScheduleField formaAligerada = b.AddField(BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM, "Forma", op.ConcretoDetalle, false, null, 0.01, false, false, 7.0, false);
                            ScheduleField nivelAligerada = null;
                            if (op.ConcretoDetalle)
                            {
                                // Detail mode groups by the slab level parameter, which is
                                // optional.
                                nivelAligerada = b.AddField(NivelLosa, "Nivel", true, false, null, 0.01, false, false, null, true);
                                b.AddField(BuiltInParameter.ALL_MODEL_MARK, "Comentarios", false, false, null, 0.01, false, false, null, false);
                            }
                            else
                            {
                                b.AddField(CampoCuenta, "Paños", false, true, null, 0.01, true, false, null, false);
                            }
                            b.AddField(BuiltInParameter.HOST_AREA_COMPUTED, "Área", false, true, UnitTypeId.SquareMeters, 0.01, true, false, null, false);
                            b.AddField(LongitudElemento, "Longitud", false, false, UnitTypeId.Meters, 0.01, true, false, null, true);
                            // The volume comes from the base's calculated field, reached through
                            // the MarcaCalculado prefix. If that field is missing, the column is
                            // reported in Faltan.
                            b.AddField(MarcaCalculado + CalcAligerada, "Volumen", false, true, UnitTypeId.CubicMeters, 0.01, true, false, null, false);
                            List<string> escrituras = FindSpellings(nombres, "armadura");
                            List<string> sinArmadurado = escrituras.Where(s => !s.Contains("armadurado")).ToList();
                            // The slab table keeps only family-and-type names that contain the
                            // chosen text. That text is 'armadurado' when no armadura spelling was
                            // found in the names, and otherwise the most frequent spelling.
                            b.AddFilter(formaAligerada, ScheduleFilterType.Contains, sinArmadurado.Count == 0 ? "armadurado" : escrituras[0]);
                            if (sinArmadurado.Count > 0 && escrituras.Count > 1)
                            {
                                resultado.Avisos.Add("Losas armadas con escrituras distintas: " + string.Join(", ", escrituras.Select(s => "«" + s + "»")) + "; se filtra por «" + escrituras[0] + "»");
                            }
                            b.AddSortGroup(formaAligerada, op.ConcretoDetalle, op.ConcretoDetalle, op.ConcretoDetalle);
                            b.AddSortGroup(nivelAligerada, true, true, false);
                            b.FinishSchedule(op.ConcretoDetalle);
                            SetTitle(aligerada, marca);
                            resultado.Avisos.AddRange(b.Faltan.Select(f => "Concreto aligerada: falta el campo «" + f + "»"));
                            resultado.Tablas.Add(aligerada.Name);
                            resultado.Totales.Add("Concreto aligerada: " + TotalText(aligerada, resultado));
                        }
                    }
                }
            }
            // Any stair instance adds this warning, whether or not a stair schedule was built
            // above.
            if (new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Stairs).WhereElementIsNotElementType().Any())
            {
                resultado.Avisos.Add(" Escalera / Concreto sin tabla propia porque el motor mide escalera y su neto fotográficamente; revisar la tabla del motor");
            }
        }

        /// <summary>Tablas "PB Encofrado - …" de muros y losas, filtradas por la escritura más frecuente.</summary>
        private static void BuildFormworkSchedules(Document doc, Resultado resultado, List<ViewSchedule> tablas, string marca)
        {
            (BuiltInCategory, string, string, BuiltInParameter)[] array = new (BuiltInCategory, string, string, BuiltInParameter)[]
            {
                    (BuiltInCategory.OST_Walls, "losas y trabes", "losas y trabes", BuiltInParameter.WALL_BASE_CONSTRAINT),
                    (BuiltInCategory.OST_Floors, "trabes", "trabes", NivelLosa)
            };
            for (int i = 0; i < array.Length; i++)
            {
                (BuiltInCategory t, string nombre, string antes, BuiltInParameter parametroNivel) = array[i];
                List<string> nombres = new FilteredElementCollector(doc).OfCategory(t).WhereElementIsNotElementType().Select(e => FamilyAndTypeName(doc, e))
                    .ToList();
                // Spellings of 'ladrillo' in family-and-type names select the elements to measure.
                // A category with no such spelling gets no formwork schedule at all.
                List<string> formas = FindSpellings(nombres, "ladrillo");
                if (formas.Count == 0)
                {
                    continue;
                }
                // The warning lists each name left out by the chosen spelling with its count. It
                // shows at most four, plus the number of the rest.
                if (formas.Count > 1)
                {
                    List<string> otras = nombres.Where(s => s.IndexOf("ladrillo", StringComparison.OrdinalIgnoreCase) >= 0 && !s.Contains(formas[0])).GroupBy(s => s).Select(
                        g => string.Format("viga «{0}» ({1})", g.Key, g.Count()))
                        .ToList();
                    resultado.Avisos.Add("Encofrado de " + nombre.ToLowerInvariant() + ": escrituras distintas " + string.Join(", ", formas.Select(f => "«" + f + "»")) + "; se filtra por «" + formas[0] + "» y quedan fuera " + string.Join(", ", otras.Take(4)) + ((otras.Count > 4) ? string.Format(" y {0} más", otras.Count - 4) : "") + "; unificar a «" + formas[0] + "»");
                }
                // The former name equals the current one here, so only a schedule with that same
                // name is reused.
                ViewSchedule vs = GetOrCreateSchedule(doc, PrefijoEncofrado + nombre, tablas, new ElementId(t), null, Array.Empty<string>(), PrefijoEncofrado + antes);
                ScheduleBuilder c = new ScheduleBuilder(doc, vs);
                // Hidden family-and-type column that holds the Contains filter on the most
                // frequent spelling.
                ScheduleField foco = c.AddField(BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM, "Foco", true, false, null, 0.01, false, false, null, false);
                ScheduleField tipo = c.AddField(BuiltInParameter.ELEM_TYPE_PARAM, "Forma", true, false, null, 0.01, false, false, null, true);
                ScheduleField nivel = c.AddField(parametroNivel, "Nivel", false, false, null, 0.01, false, false, null, false);
                c.AddField(CampoCuenta, "Elementos", false, true, null, 0.01, true, false, null, false);
                c.AddField(BuiltInParameter.HOST_AREA_COMPUTED, "Área", false, true, UnitTypeId.SquareMeters, 0.01, true, false, null, false);
                c.AddFilter(foco, ScheduleFilterType.Contains, formas[0]);
                // Groups by type when that optional column exists, and by the filter column
                // otherwise.
                c.AddSortGroup(tipo ?? foco, true, true, true);
                c.AddSortGroup(nivel, false, false, false);
                c.FinishSchedule(false);
                SetTitle(vs, marca);
                resultado.Avisos.AddRange(c.Faltan.Select(f => "Encofrado " + nombre + ": falta el campo «" + f + "»"));
                resultado.Tablas.Add(vs.Name);
                resultado.Totales.Add("Encofrado " + nombre.ToLowerInvariant() + ": " + ReadTotalRow(vs, null));
                if (resultado.Abrir == null)
                {
                    resultado.Abrir = vs;
                }
            }
        }

        /// <summary>Abre la plantilla .rvt que va junto al ensamblado.</summary>
        public static Document AbrirPlantilla(Autodesk.Revit.ApplicationServices.Application app, List<string> avisos)
        {
            // Looked up in a Plantilla folder beside this assembly. A null directory name falls
            // back to a relative path.
            string ruta = Path.Combine(Path.GetDirectoryName(typeof(TablasDeMetrado).Assembly.Location) ?? "", "Plantilla", ArchivoPlantilla);
            // When the file is absent, the method warns and returns null; Hacer then builds plain
            // schedules without formulas.
            if (!File.Exists(ruta))
            {
                avisos.Add("Plantilla de tablas no hallada: solo quedan tablas planas, sin fórmulas");
                return null;
            }
            try
            {
                // Any failure to open becomes a warning and a null result, so the caller goes on
                // without formulas.
                return app.OpenDocumentFile(ruta);
            }
            catch (Exception ex)
            {
                avisos.Add("Plantilla de tablas no abrible (" + ex.Message + "): solo quedan tablas planas, sin fórmulas");
                return null;
            }
        }

        /// <summary>Borra las tablas base que quedaron en el clon y copia las de la plantilla que pidan las opciones.</summary>
        private static CopyResult CopyBaseSchedules(Document doc, Document plantilla, Opciones op, List<string> avisos)
        {
            CopyResult copia = new CopyResult();
            // Deletes every schedule already in the document whose name starts with the rebar base
            // name, including numbered variants, before fresh copies arrive.
            foreach (ViewSchedule vieja in new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>().Where(v => v.Name.StartsWith("PB base - Acero", StringComparison.Ordinal)).ToList())
            {
                doc.Delete(vieja.Id);
            }
            // Without a template the CopyResult stays empty, so nothing is deleted at the end and
            // every schedule is built plain.
            if (plantilla == null)
            {
                return copia;
            }
            // Only the bases the options need are copied: the rebar base for Acero and the slab
            // base for Concreto.
            List<ElementId> ids = new FilteredElementCollector(plantilla).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
                .Where(v => (op.Acero && v.Name == BaseAcero) || (op.Concreto && v.Name == BaseAligeradas))
                .Select(v => v.Id)
                .ToList();
            if (ids.Count == 0)
            {
                return copia;
            }
            try
            {
                CopyPasteOptions opciones = new CopyPasteOptions();
                // When type names clash, the clone's own types are kept, so copying does not
                // replace the model's types.
                opciones.SetDuplicateTypeNamesHandler(new DuplicateTypeHandler());
                // Only returned ids that are schedules are recorded, and only those are deleted
                // when Hacer finishes.
                foreach (ElementId id in ElementTransformUtils.CopyElements(plantilla, ids, doc, Transform.Identity, opciones))
                {
                    if (doc.GetElement(id) is ViewSchedule viewSchedule)
                    {
                        copia.Copiadas.Add(id);
                        // Matched by name prefix, so a copy that received a suffixed name is still
                        // recognised.
                        if (viewSchedule.Name.StartsWith(BaseAcero, StringComparison.Ordinal))
                        {
                            copia.Acero = viewSchedule;
                        }
                        else if (viewSchedule.Name.StartsWith(BaseAligeradas, StringComparison.Ordinal))
                        {
                            copia.Aligeradas = viewSchedule;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure nothing is recorded as copied, and the run continues with plain
                // schedules.
                avisos.Add("Tablas de fórmulas no copiadas (" + ex.Message + "): quedan tablas planas");
            }
            return copia;
        }

        private static IEnumerable<ScheduleField> GetFields(ViewSchedule tabla)
        {
            return Enumerable.Range(0, tabla.Definition.GetFieldCount()).Select(i => tabla.Definition.GetField(i));
        }

        /// <summary>
        /// Tabla existente con el nombre (o el nombre anterior) y la categoría; si hace falta una con
        /// fórmulas y la existente no las tiene, se reemplaza por un duplicado de la base y se conservan
        /// sus ubicaciones en planos.
        /// </summary>
        private static ViewSchedule GetOrCreateSchedule(Document doc, string nombre, List<ViewSchedule> tablas, ElementId categoria, ViewSchedule baseConFormulas, string[] formulas, string antes = null)
        {
            // Looks up by exact name and the same category, and only among non-template schedules.
            ViewSchedule vs = tablas.FirstOrDefault(a => a.Name == nombre && !a.IsTemplate && a.Definition.CategoryId == categoria);
            if (vs == null && antes != null)
            {
                vs = tablas.FirstOrDefault(a => a.Name == antes && !a.IsTemplate && a.Definition.CategoryId == categoria);
                if (vs != null)
                {
                    try
                    {
                        // A match under the former name is renamed to the current name. If Revit
                        // rejects the rename, the schedule is treated as not found and a new one
                        // is created.
                        vs.Name = nombre;
                    }
                    catch (Exception)
                    {
                        vs = null;
                    }
                }
            }
            // With an empty formula list All is true, so any existing schedule counts as complete.
            // With formulas, each one must exist as a calculated field of exactly that name.
            bool completa = vs != null && formulas.All(f => GetFields(vs).Any(b => b.IsCalculatedField && b.GetName() == f));
            if (vs != null && (baseConFormulas == null || completa))
            {
                // A reused schedule loses its sorting and filters because the builder adds them
                // again. Its fields remain and are either reused or hidden.
                vs.Definition.ClearSortGroupFields();
                vs.Definition.ClearFilters();
                return vs;
            }
            // A replacement is a duplicate of the formula base when one is given, and a fresh
            // schedule of the category otherwise.
            ViewSchedule nueva = (baseConFormulas != null) ? (ViewSchedule)doc.GetElement(baseConFormulas.Duplicate(ViewDuplicateOption.Duplicate)) : ViewSchedule.CreateSchedule(doc, categoria);
            if (vs != null)
            {
                ViewSchedule anterior = vs;
                // Each sheet placement of the old schedule is recreated at the same point for the
                // new one before the old schedule is deleted.
                foreach (ScheduleSheetInstance item in new FilteredElementCollector(doc).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>().Where(p => p.ScheduleId == anterior.Id).ToList())
                {
                    ScheduleSheetInstance.Create(doc, item.OwnerViewId, nueva.Id, item.Point);
                }
                // Removed from tablas first, so the free-name search below no longer sees the old
                // name.
                tablas.Remove(anterior);
                // Si la tabla no se puede borrar se quita de los planos y se renombra como retirada.
                try
                {
                    doc.Delete(anterior.Id);
                }
                catch (Exception)
                {
                    foreach (ScheduleSheetInstance instancia in new FilteredElementCollector(doc).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>().Where(p => p.ScheduleId == anterior.Id).ToList())
                    {
                        doc.Delete(instancia.Id);
                    }
                    // A retired schedule is named ' (retirada)', then ' (retirada 2)', ' (retirada
                    // 3)' and so on, until the name is unused in tablas.
                    string viejo = nombre + " (retirada)";
                    int numero = 2;
                    while (tablas.Any(a => a.Name == viejo))
                    {
                        viejo = nombre + " (retirada " + numero + ")";
                        numero++;
                    }
                    anterior.Name = viejo;
                }
            }
            string libre = nombre;
            // The new schedule takes the plain name if it is free in tablas, and otherwise 'nombre
            // (2)', 'nombre (3)' and so on.
            for (int numero = 2; tablas.Any(a => a.Name == libre); numero++)
            {
                libre = nombre + " (" + numero + ")";
            }
            nueva.Name = libre;
            // Cleared again because a duplicate of the base carries the base's own sorting and
            // filters.
            nueva.Definition.ClearSortGroupFields();
            nueva.Definition.ClearFilters();
            // Added to the shared list so later lookups in this run find it.
            tablas.Add(nueva);
            return nueva;
        }

        /// <summary>Título de la tabla con la nota, ensanchando la primera columna visible para que quepa.</summary>
        private static void SetTitle(ViewSchedule tabla, string nota)
        {
            // With a null note, only the schedule name is shown.
            string titulo = (nota == null) ? tabla.Name : (tabla.Name + " (" + nota + ")");
            try
            {
                // The title sits in header cell (0,0). If Revit refuses the edit, the exception is
                // swallowed and the previous title stays.
                TableSectionData sectionData = tabla.GetTableData().GetSectionData(SectionType.Header);
                if (sectionData != null && sectionData.NumberOfRows > 0 && sectionData.NumberOfColumns > 0)
                {
                    sectionData.SetCellText(0, 0, titulo);
                }
            }
            catch
            {
            }
            try
            {
                List<ScheduleField> list = GetFields(tabla).Where(f => !f.IsHidden).ToList();
                // Estimates the title width in feet and subtracts the widths of the visible
                // columns. A 40-character title gives (40 × 0.23 + 0.8) / 30.48 ≈ 0.328; if the
                // columns sum to 0.25, the first column widens by about 0.078.
                double ancho = (titulo.Length * 0.23 + 0.8) / 30.48 - list.Sum(f => f.GridColumnWidth);
                if (list.Count > 0 && ancho > 0.0)
                {
                    list[0].GridColumnWidth += ancho;
                }
            }
            catch
            {
            }
        }

        /// <summary>Crea las tablas base de la plantilla e informa qué campos no existen en esta versión.</summary>
        internal static string CheckSharedParameters(Document doc)
        {
            List<string> faltan = new List<string>();
            // Creates both base schedules directly in doc under the base names, with every column
            // a copied base is expected to hold. The returned text lists the columns Revit could
            // not supply.
            ViewSchedule acero = ViewSchedule.CreateSchedule(doc, new ElementId(BuiltInCategory.OST_Rebar));
            acero.Name = BaseAcero;
            ScheduleBuilder c = new ScheduleBuilder(doc, acero);
            // A missing native weight parameter is replaced by LargoBarra, so that column is not
            // reported as missing.
            object[] camposAcero = new object[]
            {
                    FormaBarra, DiametroBarra, LargoBarra, BuiltInParameter.ELEM_TYPE_PARAM, CantidadBarras, LongitudProgramada, LongitudTotalBarras,
                    (object)KgMNativo ?? LargoBarra, (object)MasaNativa ?? LargoBarra
            };
            foreach (object campo in camposAcero)
            {
                // The enum's text serves as the heading, so Faltan lists those texts.
                c.AddField(campo, campo.ToString() ?? "", false, false, null, 0.01, false, false, null, false);
            }
            faltan.AddRange(c.Faltan);
            ViewSchedule aligeradas = ViewSchedule.CreateSchedule(doc, new ElementId(BuiltInCategory.OST_Floors));
            aligeradas.Name = BaseAligeradas;
            ScheduleBuilder c2 = new ScheduleBuilder(doc, aligeradas);
            // The slab base also needs the count field, found through CampoCuenta.
            object[] camposAligeradas = new object[]
            {
                    BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM, NivelLosa, BuiltInParameter.ALL_MODEL_MARK, CampoCuenta, BuiltInParameter.HOST_AREA_COMPUTED, LongitudElemento, BuiltInParameter.HOST_VOLUME_COMPUTED
            };
            foreach (object campo in camposAligeradas)
            {
                c2.AddField(campo, campo.ToString() ?? "", false, false, null, 0.01, false, false, null, false);
            }
            faltan.AddRange(c2.Faltan);
            if (faltan.Count != 0)
            {
                return "Campos de la plantilla que faltan en esta versión: " + string.Join(", ", faltan);
            }
            return "Campos de la plantilla: todos presentes";
        }

        /// <summary>
        /// By default all three schedule families are built, with per-element rebar detail and kg/m
        /// correction. ConcretoDetalle defaults to false, which gives summarised concrete tables.
        /// </summary>
        public sealed class Opciones
        {
            public bool Acero = true;
            /// <summary>
            /// Itemises the concrete and slab schedules by element, with level and mark columns
            /// instead of a count column.
            /// </summary>
            public bool ConcretoDetalle;
            public bool Concreto = true;
            /// <summary>Corrige en el clon el kg/m de los tipos de barra que no coincide con su diámetro.</summary>
            public bool CorregirKgM = true;
            public bool Encofrado = true;
            /// <summary>
            /// Adds the rebar detail schedule and the count of hosts without a mark.
            /// </summary>
            public bool PorElemento = true;
        }

        public sealed class Resultado
        {
            /// <summary>Tipos de barra con diferencia mínima de kg/m que se ajustaron.</summary>
            public int Ajustados;
            /// <summary>Tabla a abrir: la primera que se creó.</summary>
            public ViewSchedule Abrir;
            /// <summary>Se copiaron tablas base con fórmulas desde la plantilla.</summary>
            public bool ConFormulas;
            /// <summary>
            /// Notes for bar types whose kg/m was more than 0.5 % off and was corrected.
            /// </summary>
            public List<string> TiposCorregidos { get; } = new List<string>();

            /// <summary>
            /// Names of every schedule built, in creation order.
            /// </summary>
            public List<string> Tablas { get; } = new List<string>();

            /// <summary>
            /// One grand-total line for each summary schedule built.
            /// </summary>
            public List<string> Totales { get; } = new List<string>();

            /// <summary>
            /// Warnings from every step, including the missing columns collected by each
            /// ScheduleBuilder.
            /// </summary>
            public List<string> Avisos { get; } = new List<string>();

            /// <summary>Volumen de concreto sumado desde las tablas; null si no se pudo leer.</summary>
            public double? ConcretoTotal = 0.0;
            /// <summary>Categorías de host de las barras presentes en el modelo.</summary>
            public string Leyenda = "";
        }

        /// <summary>
        /// Records what CopyBaseSchedules copied; Hacer deletes every id in Copiadas when it
        /// finishes.
        /// </summary>
        private sealed class CopyResult
        {
            /// <summary>Tablas base copiadas desde la plantilla.</summary>
            public ViewSchedule Acero;
            /// <summary>
            /// Slab base copy. When it is null, armadura floors get no slab table and the concrete
            /// total becomes unknown.
            /// </summary>
            public ViewSchedule Aligeradas;
            /// <summary>
            /// Ids of the copied schedules, to be deleted after every duplicate has been made.
            /// </summary>
            public List<ElementId> Copiadas { get; } = new List<ElementId>();
        }

        /// <summary>
        /// Passed to CopyElements so that type-name clashes resolve to the clone's types without
        /// prompting.
        /// </summary>
        private sealed class DuplicateTypeHandler : IDuplicateTypeNamesHandler
        {
            public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args)
            {
                return DuplicateTypeAction.UseDestinationTypes;
            }
        }

        /// <summary>
        /// Wraps one schedule definition. AddField claims fields in order, FinishSchedule lays out
        /// the columns in that order and hides every other field, and Faltan collects what could
        /// not be found.
        /// </summary>
        private sealed class ScheduleBuilder
        {
            private readonly Document _doc;

            private readonly ScheduleDefinition _def;

            /// <summary>
            /// Schedulable fields are read once at construction; a parameter that is not in this
            /// list cannot be added.
            /// </summary>
            private readonly IList<SchedulableField> _disp;

            private IEnumerable<ScheduleField> Fields()
            {
                return Enumerable.Range(0, _def.GetFieldCount()).Select(FieldAt);
            }

            /// <summary>
            /// Fields claimed so far, in column order. A claimed field is never handed out again,
            /// so requesting the same parameter twice yields two columns.
            /// </summary>
            private readonly List<ScheduleFieldId> _usados = new List<ScheduleFieldId>();

            /// <summary>
            /// Headings of required columns that could not be found; optional ones are never added
            /// here.
            /// </summary>
            public List<string> Faltan { get; } = new List<string>();

            public ScheduleBuilder(Document doc, ViewSchedule tabla)
            {
                _doc = doc;
                _def = tabla.Definition;
                _disp = _def.GetSchedulableFields();
            }

            /// <summary>
            /// Agrega una columna: parámetro nativo, la cuenta de elementos o un campo calculado ya
            /// presente (texto con la marca de calculado). Reusa un campo existente no usado del mismo
            /// tipo; si no se halla, lo anota en Faltan salvo que sea opcional.
            /// </summary>
            public ScheduleField AddField(object campo, string titulo, bool oculto = false, bool total = false, ForgeTypeId unidad = null, double precision = 0.01, bool derecha = false, bool centrado = false, double? ancho = null, bool opcional = false)
            {
                ScheduleField scheduleField;
                string calculado = campo as string;
                // A string starting with MarcaCalculado names a calculated field that must already
                // exist in the schedule; this method cannot create one.
                if (calculado != null && calculado.StartsWith(MarcaCalculado, StringComparison.Ordinal))
                {
                    string nombre = calculado.Substring(1);
                    scheduleField = Fields().FirstOrDefault(f => f.IsCalculatedField && f.GetName() == nombre && !_usados.Contains(f.FieldId));
                    if (scheduleField == null)
                    {
                        if (!opcional)
                        {
                            Faltan.Add(titulo);
                        }
                        return null;
                    }
                }
                else
                {
                    SchedulableField sf;
                    string texto = campo as string;
                    // Strings other than CampoCuenta, and objects that are not parameters, find
                    // nothing and are reported unless optional.
                    if (texto == null || texto != CampoCuenta)
                    {
                        if (campo is BuiltInParameter parametro)
                        {
                            sf = _disp.FirstOrDefault(a => a.ParameterId == new ElementId(parametro));
                        }
                        else
                        {
                            sf = null;
                        }
                    }
                    else
                    {
                        // CampoCuenta selects the element-count field.
                        sf = _disp.FirstOrDefault(a => a.FieldType == ScheduleFieldType.Count);
                    }
                    if (sf == null)
                    {
                        if (!opcional)
                        {
                            Faltan.Add(titulo);
                        }
                        return null;
                    }
                    // An existing unclaimed field with the same field type and parameter is
                    // reused, so a reused schedule does not gain duplicate columns; otherwise a
                    // new field is added.
                    scheduleField = Fields().FirstOrDefault(f => !f.IsCalculatedField && !_usados.Contains(f.FieldId) && f.FieldType == sf.FieldType && f.ParameterId == sf.ParameterId) ?? _def.AddField(sf);
                }
                // Claimed before any formatting, so an exception in the formatting that follows
                // cannot cause the field to be handed out twice.
                _usados.Add(scheduleField.FieldId);
                scheduleField.ColumnHeading = titulo;
                scheduleField.IsHidden = oculto;
                try
                {
                    // Totals display is used only when requested and when the field can total; a
                    // failure leaves the previous display type.
                    scheduleField.DisplayType = ((total && scheduleField.CanTotal()) ? ScheduleFieldDisplayType.Totals : ScheduleFieldDisplayType.Standard);
                }
                catch
                {
                }
                try
                {
                    FormatOptions formato;
                    // Without a unit, the default FormatOptions follows the project units. With a
                    // unit, the accuracy is set as well; for example, 0.01 with metres rounds to
                    // centimetres.
                    if (!(unidad != null))
                    {
                        formato = new FormatOptions();
                    }
                    else
                    {
                        formato = new FormatOptions(unidad);
                        formato.Accuracy = precision;
                    }
                    scheduleField.SetFormatOptions(formato);
                }
                catch
                {
                }
                // Right alignment takes precedence over centred when both are set.
                scheduleField.HorizontalAlignment = (derecha ? ScheduleHorizontalAlignment.Right : (centrado ? ScheduleHorizontalAlignment.Center : ScheduleHorizontalAlignment.Left));
                if (!oculto)
                {
                    try
                    {
                        // Hidden columns keep their width. Visible ones default to 2.3 when
                        // right-aligned, 2.0 when centred and 3.2 otherwise, in the same units as
                        // ancho, which are centimetres divided by 30.48 into the feet Revit uses.
                        scheduleField.GridColumnWidth = (ancho ?? (derecha ? 2.3 : (centrado ? 2.0 : 3.2))) / 30.48;
                    }
                    catch
                    {
                    }
                }
                return scheduleField;
            }

            /// <summary>Agrega un criterio de orden y agrupación; no hace nada si el campo no existe.</summary>
            public void AddSortGroup(ScheduleField campo, bool cabecera = false, bool pie = false, bool lineaEnBlanco = false)
            {
                // A null field, such as an optional column that was not found, adds no grouping.
                if (!(campo == null))
                {
                    ScheduleSortGroupField scheduleSortGroupField = new ScheduleSortGroupField(campo.FieldId)
                    {
                        ShowHeader = cabecera,
                        ShowFooter = pie,
                        ShowBlankLine = lineaEnBlanco
                    };
                    if (pie)
                    {
                        // A footer also shows its title.
                        scheduleSortGroupField.ShowFooterTitle = true;
                    }
                    // Sort groups apply in the order they are added, so the first call is the
                    // outermost grouping.
                    _def.AddSortGroupField(scheduleSortGroupField);
                }
            }

            public bool AddFilter(ScheduleField campo, ScheduleFilterType tipo, string valor)
            {
                if (campo == null)
                {
                    return false;
                }
                try
                {
                    // Returns false instead of throwing when Revit rejects the filter; the
                    // concrete schedules rely on this to know whether filter budget was spent.
                    _def.AddFilter(new ScheduleFilter(campo.FieldId, tipo, valor));
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            public bool AddFilter(ScheduleField campo, ScheduleFilterType tipo, ElementId valor)
            {
                if (campo == null)
                {
                    return false;
                }
                try
                {
                    // Same contract as the text overload, for element-id values such as a material
                    // or a type.
                    _def.AddFilter(new ScheduleFilter(campo.FieldId, tipo, valor));
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            /// <summary>Oculta los campos no usados, ordena las columnas y deja la fila de total general.</summary>
            public void FinishSchedule(bool detallado)
            {
                // Leftover fields from a reused or duplicated schedule are hidden, not removed.
                List<ScheduleField> sobrantes = Fields().Where(IsUnused).ToList();
                foreach (ScheduleField item in sobrantes)
                {
                    item.IsHidden = true;
                }
                try
                {
                    // Claimed fields come first in claim order, then the hidden leftovers; if
                    // Revit rejects the order, the existing order stays.
                    _def.SetFieldOrder(_usados.Concat(sobrantes.Select(f => f.FieldId)).ToList());
                }
                catch
                {
                }
                List<ScheduleField> visibles = Fields().Where(f => !f.IsHidden).ToList();
                // The first visible column is raised to a fixed minimum width when it is narrower.
                if (visibles.Count > 0 && visibles[0].GridColumnWidth < 0.14435695538057744)
                {
                    try
                    {
                        visibles[0].GridColumnWidth = 0.14435695538057744;
                    }
                    catch
                    {
                    }
                }
                // An itemised schedule lists one row per element; otherwise rows with equal sort
                // values merge.
                _def.IsItemized = detallado;
                // The grand-total row is the one ReadTotalRow reads. The count is hidden so it is
                // not read as a value.
                _def.ShowGrandTotal = true;
                _def.ShowGrandTotalTitle = true;
                _def.ShowGrandTotalCount = false;
                // Es el texto que se salta al leer la fila de total.
                _def.GrandTotalTitle = "TOTAL GENERAL";
            }

            private ScheduleField FieldAt(int indice)
            {
                return _def.GetField(indice);
            }

            private bool IsUnused(ScheduleField campo)
            {
                return !_usados.Contains(campo.FieldId);
            }
        }
    }
}
