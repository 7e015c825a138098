/*
 * Provides the Revit helpers for building one plan sheet per level and IS piping system. They
 * number sheets without clashes, copy sheet and title block parameters, create view filters on the
 * piping system type, size view ranges and crop bounds from pipe geometry, and decide how linked
 * models are shown. The Sistemas table links each system key to the names that the filter and
 * sheet-recognition helpers match against. For links, BuildLinkList runs each loaded link title
 * through ParseLinkName and IsIgnoredLink, and the resulting list feeds both ApplyLinkVisibility
 * and BuildLinkSummary. AdjustViewRange gets its lower planes from ComputeViewDepth, and
 * GetPipeBounds relies on GetPercentile over sorted coordinates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Annotations;
using MelteLor.Comun;

namespace MelteLor.Documentacion
{
    /// <summary>
    /// Genera, para los sistemas IS, una lámina por planta y sistema que solo
    /// muestra las tuberías de ese sistema y su leyenda.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class LaminasISCommand : ComandoSeguro
    {
        private const string Titulo = "Láminas IS por sistema";
        private const string Prefijo = "PB IS ";
        // Factor para pasar de metros a pies (unidad interna de Revit).
        private const double MetrosAPies = 1.0 / 0.3048;
        private const double Mm = 1.0 / 304.8;

        /// <summary>
        /// Sistemas IS para los que se generan láminas.
        /// </summary>
        private static readonly SystemDefinition[] Sistemas = new[]
        {
            new SystemDefinition(SistemasIS.Pvc, "PB IS 18 PVC POR PLANTA", "PB IS 18 - FONTANERÍA - PVC - %0 PLANTA", 1, new[] { "PLANTA - YELOW", "PLANTA - BLUE", "SECCIÓN - YELOW" }),
            new SystemDefinition(SistemasIS.AguaPotable, "PB IS 13 TQPA POR PLANTA", "PB IS 13 - FONTANERÍA - TQPA - %0 PLANTA", 2, new[] { "PLANTA - YELOW" }),
            new SystemDefinition(SistemasIS.AguasResiduales, "PB IS 38 AGUA RESIDUAL POR PLANTA", "PB IS 38 - FONTANERÍA - AGUA RESIDUAL - %0 PLANTA", 3, new[] { "PLANTA - GREEN", "PLANTA - ROJO" }),
            new SystemDefinition(SistemasIS.AguasPluviales, "PB IS 32 AGUA PLUVIAL POR PLANTA", "PB IS 32 - FONTANERÍA - AGUA PLUVIAL - %0 PLANTA", 4, new[] { "PLANTA - GREEN", "PLANTA - LEYENDA" }),
        };

        /// <summary>
        /// The first commit holds the steps of this job (filters, view ranges, sheet numbers, link
        /// visibility) but not the body that joins them: past the licence gate, as its siblings
        /// have it, the command changes nothing and returns Cancelled.
        /// </summary>
        protected override Autodesk.Revit.UI.Result Ejecutar(Autodesk.Revit.UI.ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!global::App.Icons.LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true)) return Autodesk.Revit.UI.Result.Cancelled;
            return Autodesk.Revit.UI.Result.Cancelled;
        }

        #region Generación de las láminas

        /// <summary>
        /// Splits a document title of the form "NN.NN…XXX…". The tuple returns the groups in the
        /// order first number, second number, three-letter code, then the text between them. For
        /// example, "10.20_X_ELE_rest" gives ("10", "20", "ELE", "_X_"), because the lazy middle
        /// group stops at the first run of three capitals. A non-matching or null title gives
        /// (null, null, null, "").
        /// </summary>
        internal static (string, string, string, string) SplitDocumentTitle(string titulo)
        {
            Match coincidencia = Regex.Match(titulo ?? "", @"^(\d{2,3})\.(\d{2,3})(.*?)([A-Z]{3}).*$");

            if (!coincidencia.Success)
            {
                return (null, null, null, "");
            }

            return (coincidencia.Groups[1].Value, coincidencia.Groups[2].Value, coincidencia.Groups[4].Value, coincidencia.Groups[3].Value);
        }

        /// <summary>
        /// Builds the preferred sheet number and, if it is taken, searches for a free one. The
        /// sheet passed as excluida is left out of the used set, so a sheet being renumbered does
        /// not collide with its own current number.
        /// </summary>
        private static string GetUniqueSheetNumber(Document doc, string raiz, string sub, string parte, int numero, ElementId excluida)
        {
            string candidato = (raiz != null)
                ? string.Format("PB IS {0} {1} {2} {3}", raiz, sub, parte, numero)
                : string.Format("PB IS {0} POR PLANTA", numero);

            HashSet<string> usados = new HashSet<string>(from ViewSheet hoja in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                                                   where hoja.Id != excluida
                                                   select hoja.SheetNumber);

            if (!usados.Contains(candidato))
            {
                return candidato;
            }

            // Without a root, the "POR PLANTA" form first tries the following numbers up to 99.
            // For example, if 18 is taken it tries 19, then 20, and so on.
            if (raiz == null)
            {
                for (int otro = numero + 1; otro < 100; otro++)
                {
                    if (!usados.Contains(string.Format("PB IS {0} POR PLANTA", otro)))
                    {
                        return string.Format("PB IS {0} POR PLANTA", otro);
                    }
                }
            }

            // Last resort: index 1 appends just a space, and 2, 3 and up append " 2", " 3". For
            // example, "PB IS 18 POR PLANTA" becomes "PB IS 18 POR PLANTA " and then "PB IS 18 POR
            // PLANTA 2". The loop ends because the used set is finite.
            int indice = 1;

            while (true)
            {
                if (!usados.Contains(candidato + " " + ((indice > 1) ? indice.ToString() : "")))
                {
                    return candidato + " " + ((indice > 1) ? indice.ToString() : "");
                }

                indice++;
            }
        }

        /// <summary>
        /// Copies the sheet's own parameters first, then those of its title block.
        /// </summary>
        internal static void CopySheetParameters(Document doc, ViewSheet origen, ViewSheet destino)
        {
            CopyMatchingParameters(origen, destino);

            // A collector scoped to a view id only returns elements owned by or visible in that
            // sheet, so this picks the first title block on each sheet.
            Element cajetinOrigen = new FilteredElementCollector(doc, origen.Id).OfCategory(BuiltInCategory.OST_TitleBlocks).FirstElement();
            Element cajetinDestino = new FilteredElementCollector(doc, destino.Id).OfCategory(BuiltInCategory.OST_TitleBlocks).FirstElement();

            // Title block parameters are copied only when both title blocks are of the same type,
            // so that the parameter definitions line up.
            if (cajetinOrigen != null && cajetinDestino != null && cajetinOrigen.GetTypeId() == cajetinDestino.GetTypeId())
            {
                CopyMatchingParameters(cajetinOrigen, cajetinDestino);
            }
        }

        /// <summary>
        /// Quita las diacríticas (acentos, diéresis, tildes) de un texto en mayúsculas,
        /// para poder comparar nombres independientemente de cómo se escriban.
        /// </summary>
        private static string RemoveDiacritics(string texto)
        {
            // FormD splits an accented letter into its base letter plus combining marks. Dropping
            // the NonSpacingMark characters then turns "Fontanería" into "FONTANERIA" and "Ñ" into
            // "N". Callers pass non-null text, using ?? "" where the name may be null.
            string descompuesto = texto.ToUpperInvariant().Normalize(NormalizationForm.FormD);
            StringBuilder resultado = new StringBuilder();

            foreach (var caracter in descompuesto)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(caracter) != UnicodeCategory.NonSpacingMark)
                {
                    resultado.Append(caracter);
                }
            }

            return resultado.ToString();
        }

        private static ParameterFilterElement GetOrCreateSystemFilter(Document doc, SystemDefinition sistema, Dictionary<ElementId, string> clavesPorTipo)
        {
            // The filter is looked up by a name derived from the system's Vista text, so each
            // system reuses a single filter across runs.
            string nombre = "Filtro IS - " + sistema.Vista;

            ParameterFilterElement existente = new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement)).Cast<ParameterFilterElement>().FirstOrDefault(x => x.Name == nombre);

            List<ElementId> categorias = new List<ElementId>
            {
                new ElementId(BuiltInCategory.OST_PipeCurves),
                new ElementId(BuiltInCategory.OST_PipeFitting),
                new ElementId(BuiltInCategory.OST_PipeAccessory),
                new ElementId(BuiltInCategory.OST_FlexPipeCurves)
            };

            ElementId param = new ElementId(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM);

            // Adds one "system type is not T" rule for every type T mapped to this system's key.
            // ANDed together, they match pipe elements whose system type is none of this system's
            // types.
            List<ElementFilter> reglas = clavesPorTipo.Where(par => par.Value == sistema.Clave)
                .Select(par => (ElementFilter)new ElementParameterFilter(ParameterFilterRuleFactory.CreateNotEqualsRule(param, par.Key)))
                .ToList();

            // A single rule is used as is; two or more are wrapped in a LogicalAndFilter.
            ElementFilter filtro = reglas.Count == 1 ? reglas[0] : new LogicalAndFilter(reglas);

            // An existing filter is rewritten with the current categories and rules, so changes in
            // the type-to-key mapping carry over to it.
            if (existente != null)
            {
                existente.SetCategories(categorias);
                existente.SetElementFilter(filtro);
                return existente;
            }

            return ParameterFilterElement.Create(doc, nombre, categorias, filtro);
        }


        /// <summary>
        /// Finds or creates the shared "IS Sistemas" filter, which matches pipe elements that have
        /// any piping system type set. Unlike the per-system filter, an existing one is returned
        /// unchanged.
        /// </summary>
        private static ParameterFilterElement GetOrCreateSystemsFilter(Document doc)
        {
            ParameterFilterElement existente = new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement)).Cast<ParameterFilterElement>().FirstOrDefault(f => f.Name == "IS Sistemas");

            if (existente != null)
            {
                return existente;
            }

            var categorias = new List<ElementId>
            {
                new ElementId(BuiltInCategory.OST_PipeCurves),
                new ElementId(BuiltInCategory.OST_PipeFitting),
                new ElementId(BuiltInCategory.OST_PipeAccessory),
                new ElementId(BuiltInCategory.OST_FlexPipeCurves)
            };

            FilterRule rule = ParameterFilterRuleFactory.CreateHasValueParameterRule(new ElementId(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM));

            return ParameterFilterElement.Create(doc, "IS Sistemas", categorias, new ElementParameterFilter(rule));
        }

        /// <summary>
        /// Computes a plan rectangle around the pipes, ignoring outliers. It takes both endpoints
        /// of each pipe, removes the lowest and highest 1.5 % of the X and Y values, and pads the
        /// result by 1.5 m on every side.
        /// </summary>
        private static (XYZ, XYZ) GetPipeBounds(List<Pipe> tubos)
        {
            List<double> xs = new List<double>();
            List<double> ys = new List<double>();

            foreach (Pipe tubo in tubos)
            {
                if (!(tubo.Location is LocationCurve curva))
                    continue;

                foreach (XYZ punto in new[] { curva.Curve.GetEndPoint(0), curva.Curve.GetEndPoint(1) })
                {
                    xs.Add(punto.X);
                    ys.Add(punto.Y);
                }
            }

            // GetPercentile indexes by rank, so both lists must be sorted first. At least one pipe
            // with a curve location is needed, or there is no value to index.
            xs.Sort();
            ys.Sort();

            // 1.5 m expressed in feet, about 4.92, which is Revit's internal unit.
            double margen = 1.5 * MetrosAPies;

            // With 201 coordinates, the 0.015 and 0.985 fractions pick indices round(3.0) = 3 and
            // round(197.0) = 197.
            double minX = GetPercentile(xs, 0.015) - margen;
            double minY = GetPercentile(ys, 0.015) - margen;
            double maxX = GetPercentile(xs, 0.985) + margen;
            double maxY = GetPercentile(ys, 0.985) + margen;

            return (new XYZ(minX, minY, 0.0), new XYZ(maxX, maxY, 0.0));
        }

        /// <summary>
        /// Ajusta el "Rango de vistas" de la planta del sistema: plano superior a 2,8 m
        /// y corte a 1,2 m sobre el nivel; el inferior y la profundidad de vista se
        /// calculan a partir de las tuberías del nivel.
        /// </summary>
        private static void AdjustViewRange(ViewPlan vista, Level nivel, string clave, IEnumerable<Pipe> tubos)
        {
            // Drinking water and wastewater default to 0.9 m below the level, and other systems to
            // 0.3 m. ComputeViewDepth may move this lower if pipes sit deeper.
            double inferior = ComputeViewDepth(nivel, tubos, (clave == SistemasIS.AguaPotable || clave == SistemasIS.AguasResiduales) ? -0.9 : -0.3);
            PlanViewRange rango = vista.GetViewRange();

            // The bottom clip plane and the view depth share one offset, so nothing is drawn below
            // the bottom plane.
            var planos = new (PlanViewPlane Plane, double offsetMetros)[]
            {
                (PlanViewPlane.TopClipPlane, 2.8),
                (PlanViewPlane.CutPlane, 1.2),
                (PlanViewPlane.BottomClipPlane, inferior),
                (PlanViewPlane.ViewDepthPlane, inferior)
            };

            foreach (var (Plane, offsetMetros) in planos)
            {
                // Each plane is tied to this view's level before its offset is set, so all offsets
                // are measured from the same level.
                rango.SetLevelId(Plane, nivel.Id);
                rango.SetOffset(Plane, offsetMetros * MetrosAPies); // metros a pies
            }

            try
            {
                vista.SetViewRange(rango);
            }
            catch (Exception)
            {
                // Si el cambio no se puede aplicar (p. ej. niveles extraños en el modelo),
                // la vista simplemente conserva su rango original.
            }
        }

        /// <summary>
        /// Cota (en metros, respecto al nivel) del plano inferior del rango de vistas:
        /// toma los tubos casi horizontales y la cota más baja de sus cajas, menos
        /// 0,1 m. El resultado no baja de -3 m si no hay niveles inferiores con
        /// tuberías, ni de -1,5 m si los hay. Sin tubos devuelve el valor por defecto.
        /// </summary>
        internal static double ComputeViewDepth(Level nivel, IEnumerable<Element> elementos, double porDefecto)
        {
            // ProjectElevation is in feet, and zMin starts at MaxValue so that "no qualifying
            // pipe" can be detected below.
            double z0 = nivel.ProjectElevation;
            double zMin = double.MaxValue;

            foreach (Element elemento in elementos)
            {
                if (!(elemento.Location is LocationCurve curva))
                    continue;

                XYZ p0 = curva.Curve.GetEndPoint(0);
                XYZ p1 = curva.Curve.GetEndPoint(1);
                double longitud = p0.DistanceTo(p1);

                // Skips zero-length curves and steep runs whose rise divided by length is 0.5 or
                // more. For example, a pipe 10 ft long that climbs 6 ft has a ratio of 0.6 and is
                // ignored, so risers do not push the depth down.
                if (longitud < 1e-6 || Math.Abs(p1.Z - p0.Z) / longitud >= 0.5)
                    continue;

                // A null view gives the model bounding box, whose lowest Z includes the pipe's
                // diameter.
                BoundingBoxXYZ bb = elemento.get_BoundingBox(null);

                if (bb != null)
                {
                    zMin = Math.Min(zMin, bb.Min.Z);
                }
            }

            if (zMin == double.MaxValue)
            {
                return porDefecto;
            }

            // Collects the levels that any MEP curve uses as its reference level, to find out
            // whether a lower level carries pipes.
            HashSet<long> conTubos = new HashSet<long>(new FilteredElementCollector(nivel.Document).OfClass(typeof(MEPCurve)).Cast<MEPCurve>().Where(m => m.ReferenceLevel != null).Select(m => m.ReferenceLevel.Id.Value));

            bool sinInferiores = !new FilteredElementCollector(nivel.Document).OfClass(typeof(Level)).Cast<Level>().Any(m => m.ProjectElevation < z0 - 1e-6 && conTubos.Contains(m.Id.Value));

            // The result is never above porDefecto. For example, with porDefecto -0.9 and a pipe
            // 10 ft below the level, the depth is -3.048 - 0.1 = -3.148 m. That becomes -3.0 when
            // no lower level has pipes, or -1.5 when one does. A pipe only 2 ft down gives -0.71,
            // which is replaced by -0.9.
            return Math.Max(Math.Min(porDefecto, sinInferiores ? -3.0 : -1.5), Math.Min(porDefecto, (zMin - z0) / MetrosAPies - 0.1));
        }

        private static bool IsSystemSheet(Document doc, ViewSheet hoja)
        {
            // Names are compared after removing accents and upper-casing, so spelling variants of
            // a system name still match.
            string nombre = RemoveDiacritics(hoja.Name ?? "");

            // Accepts either a system sheet name followed by a space and more text, or, on the
            // next line, the bare system name.
            bool esSistemaPv = nombre.Contains("IS") && Sistemas.Any(s =>
                nombre.StartsWith(RemoveDiacritics(s.Nombre) + " ", StringComparison.Ordinal));

            bool esPlanoVinculo = Sistemas.Any(s => nombre == RemoveDiacritics(s.Nombre));

            if (!esSistemaPv && !esPlanoVinculo)
            {
                return false;
            }

            // Beyond its name, a sheet counts only if every viewport shows a legend or a view
            // named "IS - …". A sheet with no viewports passes, because All is true on an empty
            // set.
            return hoja.GetAllViewports().All(vpId =>
                doc.GetElement(vpId) is Viewport vp &&
                doc.GetElement(vp.ViewId) is View vist &&
                (vist.ViewType == ViewType.Legend || vist.Name.StartsWith("IS - ", StringComparison.Ordinal)));
        }

        /// <summary>
        /// Devuelve, para cada vínculo cargado del documento, su identificador, el
        /// título del documento vinculado y si se ignora en la lámina.
        /// </summary>
        internal static List<(ElementId id, string nombre, bool ignorado)> BuildLinkList(Document doc)
        {
            // The host's zone is the numeric prefix of its own title and is compared against each
            // link's zone.
            string zonaHost = ParseLinkName(doc.Title).Item1;
            List<(ElementId, string, bool)> lista = new List<(ElementId, string, bool)>();

            foreach (RevitLinkInstance vinculo in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
            {
                Document docVinculo = null;
                // Links that are not loaded give no document, or throw, and are left out of the
                // list.
                try { docVinculo = vinculo.GetLinkDocument(); } catch (Exception) { }

                if (docVinculo != null)
                {
                    string titulo = docVinculo.Title ?? "";
                    lista.Add((vinculo.Id, titulo, IsIgnoredLink(titulo, zonaHost)));
                }
            }

            return lista;
        }

        /// <summary>
        /// Indica si un vínculo se ignora: su zona es distinta de la del documento
        /// anfitrión (ambas numéricas y no nulas), o su código de disciplina es uno
        /// de los que no se anotan en la lámina.
        /// </summary>
        internal static bool IsIgnoredLink(string nombreVinculo, string zonaHost)
        {
            var (zonaLink, matriz) = ParseLinkName(nombreVinculo);

            // Both zones must parse as non-zero integers to be compared. For example, link
            // "02_ABC" in host "03_XYZ" is ignored, but a link without a numeric prefix falls
            // through to the code check.
            if (int.TryParse(zonaLink, out int numeroLink)
                && int.TryParse(zonaHost, out int numeroHost)
                && numeroLink != 0 && numeroHost != 0 && numeroLink != numeroHost)
            {
                return true;
            }

            // The code is the whole run of capitals, digits and underscores after the prefix. So
            // "01-LM_X" yields "LM_X" and is ignored by the LM rule, while "R25X_FP_2" matches
            // none of the exact codes.
            return matriz != null
                && (matriz.StartsWith("LM", StringComparison.Ordinal)
                 || matriz.StartsWith("GR", StringComparison.Ordinal)
                 || matriz == "AAY"
                 || matriz == "AAZ"
                 || matriz == "AAP"
                 || matriz == "R25X"
                 || matriz == "R25X_"
                 || matriz == "R25X_FP");
        }

        private static (string, string) ParseLinkName(string nombre)
        {
            // The optional prefix is digits followed by ".", "_" or "-". "12.AAY-model" gives
            // ("12", "AAY"), while "12ABC" has no separator, so the zone is null and the code is
            // "12ABC".
            Match coincidencia = Regex.Match(RemoveDiacritics(nombre ?? ""), @"^(?:(\d+)[._-])?([A-Z0-9_]+)");

            if (!coincidencia.Success)
            {
                return (null, null);
            }

            return (coincidencia.Groups[1].Success ? coincidencia.Groups[1].Value : null, coincidencia.Groups[2].Value);
        }

        /// <summary>
        /// Oculta en la vista los vínculos ignorados; el resto, y los que no se
        /// pueden ocultar, se muestran en medio tono.
        /// </summary>
        internal static void ApplyLinkVisibility(Document doc, View vista, List<(ElementId id, string nombre, bool ignorado)> vinculos)
        {
            if (vinculos.Count == 0)
            {
                return;
            }

            // The RVT Links category is shown in the view first; otherwise the per-link hiding and
            // halftone overrides below would have no visible effect.
            try
            {
                ElementId id = new ElementId(BuiltInCategory.OST_RvtLinks);

                if (vista.CanCategoryBeHidden(id))
                {
                    vista.SetCategoryHidden(id, false);
                }
            }
            catch (Exception) { }

            OverrideGraphicSettings medio = new OverrideGraphicSettings().SetHalftone(true);

            List<ElementId> ids = new List<ElementId>();

            foreach (var (id, _, ignorado) in vinculos)
            {
                bool ocultado = false;

                // Only ignored links that can be hidden and are not already hidden are queued.
                // Every other link, including an ignored one that is already hidden, gets the
                // halftone override instead.
                if (ignorado)
                {
                    try
                    {
                        Element vincular = doc.GetElement(id);
                        ocultado = (vincular != null) && vincular.CanBeHidden(vista) && !vincular.IsHidden(vista);
                    }
                    catch (Exception) { }
                }

                if (ocultado)
                {
                    ids.Add(id);
                }
                else
                {
                    AplicarMedioTono(id);
                }
            }

            // Hiding is done in a single call. If that call fails, every queued link falls back to
            // halftone, so none is left fully shown.
            if (ids.Count > 0)
            {
                try
                {
                    vista.HideElements(ids);
                }
                catch (Exception)
                {
                    foreach (ElementId id in ids)
                    {
                        AplicarMedioTono(id);
                    }
                }
            }

            // Local helper that reuses the view and the halftone settings from the enclosing
            // method. Failures on individual elements are swallowed so that the remaining links
            // are still processed.
            void AplicarMedioTono(ElementId elemento)
            {
                try
                {
                    vista.SetElementOverrides(elemento, medio);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Builds a two-part text listing the evaluated link names, then the ignored ones. For
        /// example, links A and B evaluated with none ignored give "Vinculos evaluados:
        /// 2\nA\nB\n\nVinculos ignorados: 0\n", with a blank line between the parts.
        /// </summary>
        internal static string BuildLinkSummary(List<(ElementId id, string nombre, bool ignorado)> vinculos)
        {
            List<string> evaluados = (from v in vinculos where !v.ignorado select v.nombre).ToList();
            List<string> ignorados = (from v in vinculos where v.ignorado select v.nombre).ToList();

            return string.Format("Vinculos evaluados: {0}", evaluados.Count)
                + ((evaluados.Count > 0) ? "\n" + string.Join("\n", evaluados) + "\n" : "")
                + string.Format("\nVinculos ignorados: {0}", ignorados.Count)
                + ((ignorados.Count > 0) ? "\n" + string.Join("\n", ignorados) + "\n" : "")
                + "\n";
        }

        /// <summary>
        /// Picks the viewport type most used by plan views, so new plan viewports can match
        /// existing sheets. On a tie, the group met first in collector order wins. It returns null
        /// when the document has no plan viewports.
        /// </summary>
        private static ElementType GetMostUsedPlanViewportType(Document doc)
        {
            var vistasPlanta = new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>()
                .Where(v => doc.GetElement(v.ViewId) is ViewPlan);

            var grupo = vistasPlanta.GroupBy(v => v.GetTypeId()).OrderByDescending(g => g.Count()).FirstOrDefault();

            return (grupo == null) ? null : doc.GetElement(grupo.Key) as ElementType;
        }

        #endregion


        #region Recogida de datos IS

        internal static void CopyMatchingParameters(Autodesk.Revit.DB.Element origen, Autodesk.Revit.DB.Element destino)
        {
            // A null on either side, such as a missing title block, makes the copy a no-op.
            if (origen == null || destino == null) return;

            foreach (Parameter p in origen.Parameters)
            {
                if (p.IsReadOnly || !p.HasValue) continue;

                // No se copian el número, el nombre, la fecha y la escala de la lámina,
                // ni los parámetros que fijan el tipo del elemento.
                var bip = (p.Definition as Autodesk.Revit.DB.InternalDefinition)?.BuiltInParameter ?? Autodesk.Revit.DB.BuiltInParameter.INVALID;
                if (bip == Autodesk.Revit.DB.BuiltInParameter.SHEET_NUMBER
                    || bip == Autodesk.Revit.DB.BuiltInParameter.SHEET_NAME
                    || bip == Autodesk.Revit.DB.BuiltInParameter.SHEET_ISSUE_DATE
                    || bip == Autodesk.Revit.DB.BuiltInParameter.SHEET_SCALE
                    || bip == Autodesk.Revit.DB.BuiltInParameter.ELEM_TYPE_PARAM
                    || bip == Autodesk.Revit.DB.BuiltInParameter.ELEM_FAMILY_PARAM
                    || bip == Autodesk.Revit.DB.BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM
                    || bip == Autodesk.Revit.DB.BuiltInParameter.SYMBOL_ID_PARAM) continue;

                // The target parameter is found by the source parameter's definition, and the
                // value is copied only when the target is writable and stores the same type.
                Parameter q = destino.get_Parameter(p.Definition);

                if (q == null || q.IsReadOnly || q.StorageType != p.StorageType) continue;

                try
                {
                    // Only string, integer and double values are copied. A null string is written
                    // as "".
                    switch (p.StorageType)
                    {
                        case StorageType.String: q.Set(p.AsString() ?? ""); break;
                        case StorageType.Integer: q.Set(p.AsInteger()); break;
                        case StorageType.Double: q.Set(p.AsDouble()); break;
                    }
                }
                catch (Exception) { }
            }
        }

        #endregion
        /// <summary>
        /// Returns the value at the rounded rank fraction × (count − 1), clamped to the list
        /// bounds. The list must already be sorted and non-empty. For example, with 10 values,
        /// 0.015 × 9 = 0.135 picks index 0 and 0.985 × 9 = 8.865 picks index 9.
        /// </summary>
        internal static double GetPercentile(List<double> valores, double fraccion)
        {
            return valores[ValueHelpers.Clamp((int)Math.Round(fraccion * (valores.Count - 1)), 0, valores.Count - 1)];
        }

        /// <summary>
        /// Un sistema de instalación IS: su clave (valor del parámetro de sistema)
        /// sirve para localizar sus tubos, y todo lo demás se deriva de ella.
        /// </summary>
        private sealed record SystemDefinition(string Clave, string Nombre, string Vista, int Orden, string[] Leyenda);
    }
}
