/*
 * Measures MEP elements of a Revit document and its loaded links, then writes the result to an
 * Excel workbook. Ejecutar reads options from a Formulario and calls Recorrer once for the host
 * document and once per loaded link. Every call appends to the same item, circuit and
 * unconnected-fixture lists. Recorrer turns each element into MeasureItem rows, either a length or
 * area (from Longitud and the duct surface parameter) or a count of one, labelled through Sistema,
 * Familia, Tipo and Tamano. Ejecutar then merges identical rows, Exportar builds the cover,
 * per-specialty and circuit sheets, and a summary dialog lists totals and warnings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using MelteLor.Comun;

namespace MelteLor.Instalaciones
{
    // Metrado de instalaciones sanitarias, eléctricas y mecánicas sobre el
    // modelo Revit: tuberías, tubos, bandejas y conductos → longitud del eje en
    // metros; accesorios, aparatos, dispositivos y equipos → conteo. El
    // resultado se exporta a un libro Excel.
    [Transaction(TransactionMode.Manual)]
    public partial class MetradoInstalacionesCommand : ComandoSeguro
    {
        private const string Titulo = "Metrado de instalaciones";

        // Revit almacena longitudes en pies; el metrado se expresa en metros.
        private const double Ft = 0.3048;

        /// <summary>
        /// Returns Cancelled when the user aborts or nothing is found, and Failed when there is no
        /// usable document or the export throws.
        /// </summary>
        protected override Result Ejecutar(ExternalCommandData commandData,
            ref string message, ElementSet elements)
        {
            var uiapp = commandData.Application;
            // Stops with Cancelled before any dialog is shown when LicenseGate refuses this
            // command type.
            if (!global::App.Icons.LicenseGate.IsCommandAllowed(uiapp, GetType(), true)) return Result.Cancelled;
            var doc = ModoPrueba.Documento(uiapp);
            // A null document from ModoPrueba.Documento, or a family document, ends the command as
            // Failed with the ZU() message.
            if (doc is null || doc.IsFamilyDocument)
            {
                message = Resources.Messages.ZU();
                return Result.Failed;
            }

            // Los elementos elegidos antes de iniciar el comando.
            var seleccion = ModoPrueba.Activo
                ? (ModoPrueba.Seleccion ?? new List<ElementId>())
                : uiapp.ActiveUIDocument?.Selection.GetElementIds()
                  ?? new List<ElementId>();
            // Counts only link instances whose linked document is loaded. The number appears in
            // the link question and later decides which hint the empty-result message gives.
            int enlaces = new FilteredElementCollector(doc)
                .OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>()
                .Count(e => e.GetLinkDocument() != null);

            var formulario = new Formulario(Resources.Messages.BLt(), Resources.Messages.BLU())
            {
                BotonAceptar = Resources.Messages.BLu()
            };
            // The scope option defaults to index 1 when elements were selected beforehand, and to
            // index 0 otherwise. The second choice shows the selection count.
            formulario.Opcion(Resources.Messages.aHY(), Resources.Messages.BIl(),
                new[] { Resources.Messages.ahB(), string.Format(Resources.Messages.BLV(), seleccion.Count) },
                seleccion.Count > 0 ? 1 : 0, false);
            formulario.SiNo(Resources.Messages.BLv(),
                string.Format(Resources.Messages.BLW(), enlaces), false);
            // The specialty toggles, the per-level toggle and the open-file toggle all default to
            // yes. Each is read back later using the same resource title as its key.
            formulario.SiNo(Resources.Messages.jl(), Resources.Messages.BLw(), true);
            formulario.SiNo(Resources.Messages.jP(), Resources.Messages.BLX(), true);
            formulario.SiNo(Resources.Messages.BLx(), Resources.Messages.BLY(), true);
            formulario.SiNo(Resources.Messages.aHG(), Resources.Messages.BLy(), true);
            formulario.SiNo(Resources.Messages.ahb(), Resources.Messages.BGh(), true);
            formulario.Nota(Resources.Messages.BLZ());
            // Closing or cancelling the form ends the command as Cancelled with nothing measured.
            if (!formulario.Mostrar(uiapp)) return Result.Cancelled;

            // Index 1 limits the run to the selection, but only when something was selected. With
            // an empty selection the whole model is measured.
            bool soloSeleccion = formulario.LeerOpcion(Resources.Messages.aHY()) == 1 && seleccion.Count > 0;
            bool sanitarias = formulario.LeerSiNo(Resources.Messages.jl());
            bool electricas = formulario.LeerSiNo(Resources.Messages.jP());
            bool mecanicas = formulario.LeerSiNo(Resources.Messages.BLx());
            bool porNivel = formulario.LeerSiNo(Resources.Messages.aHG());
            // At least one of the three specialties must be on, otherwise Recorrer would collect
            // nothing.
            if (!sanitarias && !electricas && !mecanicas)
            {
                Aviso.Mostrar(Resources.Messages.BLt(), Resources.Messages.BLz());
                return Result.Cancelled;
            }

            // Shared accumulators: every Recorrer call, for the host and for each link, appends to
            // these same lists.
            var items = new List<MeasureItem> { };
            var circuitos = new List<object[]> { };
            var avisos = new List<string> { };
            var sinConexion = new List<string> { };
            // The host gets the prefix bu() and the selection filter. Links get their file name
            // plus Hm() and a null filter, so a selection never limits linked models.
            Recorrer(doc, Resources.Messages.bu(),
                soloSeleccion ? new HashSet<ElementId>(seleccion) : null,
                sanitarias, electricas, mecanicas, porNivel,
                items, circuitos, sinConexion);

            if (formulario.LeerSiNo(Resources.Messages.BLv()))
                foreach (var enlace in new FilteredElementCollector(doc)
                    .OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
                {
                    // Unloaded links return no document and are skipped.
                    var inst = enlace.GetLinkDocument();
                    if (inst is null) continue;
                    Recorrer(inst, Path.GetFileNameWithoutExtension(inst.PathName)
                        + Resources.Messages.Hm(), null,
                        sanitarias, electricas, mecanicas, porNivel, items,
                        circuitos, sinConexion);
                }
            // With no rows, no workbook is written. The message adds a part for selection versus
            // whole model and, when loaded links exist but were not included, the Blb() hint.
            if (items.Count == 0)
            {
                Aviso.Mostrar(Resources.Messages.BLt(), Resources.Messages.BlA()
                    + (soloSeleccion
                        ? Resources.Messages.BlB()
                        : Resources.Messages.Bla())
                    + (soloSeleccion
                        ? Resources.Messages.bu()
                        : (enlaces > 0 && !formulario.LeerSiNo(Resources.Messages.BLv())
                            ? Resources.Messages.Blb()
                            : Resources.Messages.ge())));
                return Result.Cancelled;
            }

            // Rows that agree on every label and on the unit are merged into one row whose
            // Cantidad is the sum. Orden is not part of the key, so a merged row keeps its first
            // row's Orden. Example: two pipe rows of 2.5 and 1.5 with the same key become one row
            // of 4.0.
            var agrupado = items
                .GroupBy(x => (Especialidad: x.Especialidad, Grupo: x.Grupo,
                    Sistema: x.Sistema, Descripcion: x.Descripcion, Tamano: x.Tamano,
                    Nivel: x.Nivel, Unidad: x.Unidad))
                .Select(g => g.First() with { Cantidad = g.Sum(a => a.Cantidad) })
                .ToList();

            // The path is computed before exporting so the same string can be opened and reported
            // afterwards.
            string ruta = Ruta(doc);
            try
            {
                // Any exception while building or saving the workbook ends the command as Failed
                // with BIn() plus the exception message. No summary dialog is shown in that case.
                Exportar(doc, agrupado, circuitos, porNivel, ruta, soloSeleccion);
            }
            catch (Exception ex)
            {
                message = Resources.Messages.BIn() + ex.Message;
                return Result.Failed;
            }
            // The workbook is opened through the shell only when requested and not under
            // ModoPrueba.Activo. A failure to launch it is swallowed because the file is already
            // saved.
            if (formulario.LeerSiNo(Resources.Messages.ahb()) && !ModoPrueba.Activo)
                try { Process.Start(new ProcessStartInfo(ruta) { UseShellExecute = true }); }
                catch { }

            // Detail lines for the summary dialog, built from the merged rows.
            var detalle = new List<string> { };
            // Desglose por especialidad (totales por unidad) y, dentro, por grupo.
            foreach (var esp in agrupado.GroupBy(x => x.Especialidad))
            {
                // Quantities are summed per unit and never across units, since lengths and counts
                // cannot be added. Units are ordered by their text. The length unit aol() and the
                // area unit asj() get their own formats; other units are printed with their name.
                var porUnidad = esp.GroupBy(x => x.Unidad)
                    .OrderBy(x => x.Key)
                    .Select(u => u.Key == Resources.Messages.aol()
                        ? string.Format(Resources.Messages.awE(), u.Sum(x => x.Cantidad))
                        : u.Key == Resources.Messages.asj()
                            ? string.Format(Resources.Messages.CdS(), u.Sum(x => x.Cantidad))
                            : string.Format(Resources.Messages.Cdr(), u.Sum(x => x.Cantidad), u.Key));
                detalle.Add(esp.Key + Resources.Messages.gH()
                    + string.Join(Resources.Messages.Hm(), porUnidad));
                // Each group gets an indented line with its own per-unit sums; here length and
                // area share the Cds() format.
                foreach (var grp in esp.GroupBy(x => x.Grupo))
                    detalle.Add(Resources.Messages.aBw() + grp.Key + Resources.Messages.gH()
                        + string.Join(Resources.Messages.Hm(), grp.GroupBy(x => x.Unidad)
                            .Select(u => u.Key == Resources.Messages.aol() || u.Key == Resources.Messages.asj()
                                ? string.Format(Resources.Messages.Cds(), u.Sum(x => x.Cantidad), u.Key)
                                : string.Format(Resources.Messages.Cdr(), u.Sum(x => x.Cantidad), u.Key))));
            }

            // The count covers every unconnected fixture, duplicates included, while only the
            // first three distinct type names are listed. Hl() is appended when there are more
            // than three distinct names. Example: fixtures of types A, A, B, C, D give a count of
            // 5, the list A, B, C and the Hl() marker.
            if (sinConexion.Count > 0)
                avisos.Add(string.Format(Resources.Messages.BlC(),
                    sinConexion.Count,
                    string.Join(Resources.Messages.gX(), sinConexion.Distinct().Take(3)),
                    sinConexion.Distinct().Count() > 3
                        ? Resources.Messages.Hl()
                        : Resources.Messages.bu()) + Resources.Messages.Blc());

            // Circuits are gathered only in whole-model runs, so this line is absent when
            // measuring a selection.
            if (circuitos.Count > 0)
                detalle.Add(string.Format(Resources.Messages.BlD(), circuitos.Count));
            detalle.Add(Resources.Messages.Bld() + ruta);
            // The header shows the number of merged rows, not of elements. Warnings follow the
            // detail lines.
            Informe.Mostrar(Resources.Messages.BLt(),
                string.Format(Resources.Messages.BlE(), agrupado.Count)
                    + (soloSeleccion
                        ? Resources.Messages.Ble()
                        : Resources.Messages.ge()),
                detalle.Concat(avisos));
            return Result.Succeeded;
        }

        /// <summary>
        /// Level label of a row: empty unless rows go by level; otherwise the element's own level
        /// or, lacking one, the highest level at or below its base, marked with the link prefix.
        /// </summary>
        private static string NivelDe(Document doc, List<Level> niveles, bool porNivel, string prefijo, Element e)
        {
            if (!porNivel) return "";
            Level nivel = doc.GetElement(e.LevelId) as Level;
            if (nivel == null)
            {
                double? z = e.get_BoundingBox(null)?.Min.Z ?? (e.Location as LocationPoint)?.Point.Z;
                if (z != null) nivel = niveles.LastOrDefault(l => l.Elevation <= z.Value + 1e-6) ?? niveles.FirstOrDefault();
            }
            return nivel == null ? "" : prefijo + nivel.Name;
        }

        /// <summary>
        /// Appends the rows for one document. prefijo marks rows coming from a link, and solo, when
        /// not null, keeps only elements whose Id it contains. Each enabled specialty runs its own
        /// category collectors, so an element is measured once for each category queried.
        /// </summary>
        private static void Recorrer(Document doc, string prefijo,
            HashSet<ElementId> solo, bool sanitarias, bool electricas,
            bool mecanicas, bool porNivel, List<MeasureItem> items,
            List<object[]> circuitos, List<string> sinConexion)
        {
            // Levels sorted by elevation are built once per document and handed to NivelDe for
            // every row.
            var niveles = new FilteredElementCollector(doc).OfClass(typeof(Level))
                .Cast<Level>().OrderBy(l => l.Elevation).ToList();

            // Elementos de una categoría, limitados a la selección si la hay.
            IEnumerable<Element> Cats(BuiltInCategory c) =>
                new FilteredElementCollector(doc).OfCategory(c)
                    .WhereElementIsNotElementType()
                    .Where(e => solo == null || solo.Contains(e.Id));
            // Builds one MeasureItem, with the level label from NivelDe, and appends it to the
            // shared list. orden defaults to 0 for categories that have no numeric sort key.
            void Item(string especialidad, string grupo, string sistema,
                string descripcion, string tamano, Element e, string unidad,
                double cantidad, double orden = 0)
                => items.Add(new MeasureItem(especialidad, grupo, sistema,
                    descripcion, tamano, NivelDe(doc, niveles, porNivel, prefijo, e),
                    unidad, cantidad, orden));

            // ── Instalaciones sanitarias
            if (sanitarias)
            {
                // Tuberías: longitud del eje, por sistema, tipo y diámetro.
                foreach (var e in Cats(BuiltInCategory.OST_PipeCurves))
                {
                    // A row is added only for a positive length. A null length (no length
                    // parameter and no location curve) or a zero length is dropped. The diameter
                    // in millimetres becomes the sort key.
                    double? longitud = Longitud(e);
                    if (longitud is { } v && v > 0)
                        Item(Resources.Messages.BI(), Resources.Messages.BiY(), Sistema(doc, e),
                            Familia(doc, e), Tamano(e), e, Resources.Messages.aol(), v,
                            Numero(e, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM));
                }

                // Tubería flexible: si el modelo no tiene tuberías pero sí tubos
                // eléctricos, se cuenta en la especialidad eléctrica.
                bool sinTuberias = !Cats(BuiltInCategory.OST_PipeCurves).Any()
                    && Cats(BuiltInCategory.OST_Conduit).Any();
                // When sinTuberias holds, flexible pipe is booked under the BL() specialty with
                // group Blf(), which is the specialty the electrical section uses. Otherwise it
                // goes under BI() with group BlF().
                foreach (var e in Cats(BuiltInCategory.OST_FlexPipeCurves))
                {
                    double? longitud = Longitud(e);
                    if (longitud is { } v && v > 0)
                        Item(sinTuberias ? Resources.Messages.BL() : Resources.Messages.BI(),
                            sinTuberias ? Resources.Messages.Blf() : Resources.Messages.BlF(),
                            Sistema(doc, e), Familia(doc, e), Tamano(e), e,
                            Resources.Messages.aol(), v,
                            Numero(e, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM));
                }

                // Conexiones y accesorios de tubería, ordenados por tamaño.
                foreach (var e in Cats(BuiltInCategory.OST_PipeFitting))
                    Item(Resources.Messages.BI(), Resources.Messages.BlG(),
                        Sistema(doc, e), Tipo(doc, e), Tamano(e), e,
                        Resources.Messages.Blg(), 1, TamanoNumero(e));
                // Fittings and accessories count one each. TamanoNumero gives them a numeric sort
                // key so sizes order as numbers rather than as text.
                foreach (var e in Cats(BuiltInCategory.OST_PipeAccessory))
                    Item(Resources.Messages.BI(), Resources.Messages.BlH(),
                        Sistema(doc, e), Tipo(doc, e), Tamano(e), e,
                        Resources.Messages.Blg(), 1, TamanoNumero(e));

                // Aparatos sanitarios: conteo y puntos por sistema conectado.
                foreach (var p in Cats(BuiltInCategory.OST_PlumbingFixtures))
                {
                    // Every fixture yields a count row, then one row per piping system whose
                    // quantity, in unit BlJ(), is the number of that fixture's connectors on that
                    // system.
                    Item(Resources.Messages.BI(), Resources.Messages.Blh(), Resources.Messages.bu(), Tipo(doc, p),
                        Resources.Messages.bu(), p, Resources.Messages.Blg(), 1);
                    var sistemas = Sistemas(p).ToList();
                    // A fixture with no piping connector is reported by its type name, once per
                    // instance.
                    if (sistemas.Count == 0) sinConexion.Add(Tipo(doc, p));
                    foreach (var (nombre, n) in sistemas)
                        Item(Resources.Messages.BI(), Resources.Messages.BlI(), nombre,
                            Resources.Messages.Bli() + nombre,
                            Resources.Messages.bu(), p, Resources.Messages.BlJ(), n);
                }
                // Rociadores.
                foreach (var e in Cats(BuiltInCategory.OST_Sprinklers))
                    Item(Resources.Messages.BI(), Resources.Messages.Blj(),
                        Sistema(doc, e), Tipo(doc, e), Resources.Messages.bu(), e,
                        Resources.Messages.Blg(), 1);
            }

            // ── Instalaciones eléctricas
            if (electricas)
            {
                // Luminarias, según tengan o no conector eléctrico.
                foreach (var e in Cats(BuiltInCategory.OST_LightingFixtures))
                {
                    // Fixtures with an electrical connector go to group BlK(), counted in BlJ();
                    // those without one go to group Blk(), counted in Blg().
                    bool conectada = Clasifica(e);
                    Item(Resources.Messages.BL(),
                        conectada ? Resources.Messages.BlK() : Resources.Messages.Blk(),
                        Resources.Messages.bu(), Tipo(doc, e), Resources.Messages.bu(), e,
                        conectada ? Resources.Messages.BlJ() : Resources.Messages.Blg(), 1);
                }
                // Lighting devices share group BlL() with the electrical fixtures below whose type
                // matches a keyword, so both land in the same output group.
                foreach (var e in Cats(BuiltInCategory.OST_LightingDevices))
                    Item(Resources.Messages.BL(), Resources.Messages.BlL(), Resources.Messages.bu(),
                        Tipo(doc, e), Resources.Messages.bu(), e, Resources.Messages.BlJ(), 1);
                // This Clasifica overload tests keywords in the type label, not connectors.
                foreach (var e in Cats(BuiltInCategory.OST_ElectricalFixtures))
                    Item(Resources.Messages.BL(),
                        Clasifica(doc, e) ? Resources.Messages.BlL() : Resources.Messages.Bll(),
                        Resources.Messages.bu(), Tipo(doc, e), Resources.Messages.bu(), e,
                        Resources.Messages.BlJ(), 1);

                // Dispositivos de comunicaciones, datos, alarma y seguridad.
                foreach (var (cat, nombre) in new[] {
                    (BuiltInCategory.OST_DataDevices, Resources.Messages.BlM()),
                    (BuiltInCategory.OST_CommunicationDevices, Resources.Messages.Blm()),
                    (BuiltInCategory.OST_TelephoneDevices, Resources.Messages.BlN()),
                    (BuiltInCategory.OST_FireAlarmDevices, Resources.Messages.Bln()),
                    (BuiltInCategory.OST_SecurityDevices, Resources.Messages.BlO()) })
                    foreach (var e in Cats(cat))
                        Item(Resources.Messages.BL(), nombre,
                            Resources.Messages.bu(), Tipo(doc, e), Resources.Messages.bu(), e,
                            Resources.Messages.BlJ(), 1);

                // Equipos eléctricos (tableros).
                foreach (var p in Cats(BuiltInCategory.OST_ElectricalEquipment))
                    Item(Resources.Messages.BL(), Resources.Messages.Blo(), Resources.Messages.bu(), Tipo(doc, p),
                        Resources.Messages.bu(), p, Resources.Messages.Blg(), 1);

                // Tubos: longitud del eje, por tipo y diámetro.
                foreach (var p in Cats(BuiltInCategory.OST_Conduit))
                {
                    // Conduit follows the pipe rule: positive length only, with the diameter in
                    // millimetres as the sort key.
                    double? longitud = Longitud(p);
                    if (longitud is { } v && v > 0)
                        Item(Resources.Messages.BL(), Resources.Messages.BlP(), Resources.Messages.bu(), Familia(doc, p),
                            Tamano(p), p, Resources.Messages.aol(), v,
                            Numero(p, BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM));
                }

                // Accesorios de tubo y bandejas con sus accesorios.
                foreach (var e in Cats(BuiltInCategory.OST_ConduitFitting))
                    Item(Resources.Messages.BL(), Resources.Messages.Blp(), Resources.Messages.bu(), Tipo(doc, e),
                        Tamano(e), e, Resources.Messages.Blg(), 1, TamanoNumero(e));
                // Cable tray rows carry no sort key, so within a description they order by size
                // text.
                foreach (var e in Cats(BuiltInCategory.OST_CableTray))
                {
                    double? longitud = Longitud(e);
                    if (longitud is { } v && v > 0)
                        Item(Resources.Messages.BL(), Resources.Messages.BlQ(), Resources.Messages.bu(), Familia(doc, e),
                            Tamano(e), e, Resources.Messages.aol(), v);
                }
                foreach (var e in Cats(BuiltInCategory.OST_CableTrayFitting))
                    Item(Resources.Messages.BL(), Resources.Messages.Blq(), Resources.Messages.bu(), Tipo(doc, e),
                        Tamano(e), e, Resources.Messages.Blg(), 1);

                // Circuitos eléctricos, solo cuando se mide el modelo completo.
                if (solo is null)
                    foreach (ElectricalSystem c in new FilteredElementCollector(doc)
                        .OfClass(typeof(ElectricalSystem)))
                    {
                        // Each property read is guarded separately. A circuit whose length,
                        // element set or base equipment cannot be read still gets a row, with 0, 0
                        // or the default zone.
                        double longitud = 0;
                        try { longitud = c.Length * Ft; } catch { }
                        int derivados = 0;
                        try { derivados = c.Elements.Size; }
                        catch { }
                        string zona = Resources.Messages.bu();
                        try { zona = c.BaseEquipment?.Name ?? Resources.Messages.bu(); }
                        catch { }
                        // The row layout matches the circuit sheet header: prefixed zone (BlR()
                        // when empty), circuit number, load name, element count, and length in
                        // metres to two decimals, or null when the length is zero.
                        circuitos.Add(new object[] {
                            prefijo + (zona.Length > 0 ? zona : Resources.Messages.BlR()),
                            c.CircuitNumber, c.LoadName, derivados,
                            longitud > 0 ? Math.Round(longitud, 2) : (object)null });
                    }
            }

            // ── Instalaciones mecánicas
            if (mecanicas)
            {
                // Surface area is taken only for ducts that also have a positive length.
                foreach (var e in Cats(BuiltInCategory.OST_DuctCurves))
                {
                    double? longitud = Longitud(e);
                    if (longitud is { } v && v > 0)
                    {
                        Item(Resources.Messages.Blr(), Resources.Messages.BlS(),
                            Sistema(doc, e), Familia(doc, e), Tamano(e), e,
                            Resources.Messages.aol(), v);
                        // The surface parameter is in square feet, so it is multiplied by Ft
                        // twice: 20 ft² gives about 1.858 m².
                        double superficie = e.get_Parameter(
                            BuiltInParameter.RBS_CURVE_SURFACE_AREA)
                            ?.AsDouble() ?? 0;
                        if (superficie > 0)
                            Item(Resources.Messages.Blr(), Resources.Messages.Bls(),
                                Sistema(doc, e), Familia(doc, e), Tamano(e), e,
                                Resources.Messages.asj(), superficie * Ft * Ft);
                    }
                }
                // Flexible ducts give length only, with no surface row.
                foreach (var e in Cats(BuiltInCategory.OST_FlexDuctCurves))
                {
                    double? longitud = Longitud(e);
                    if (longitud is { } v && v > 0)
                        Item(Resources.Messages.Blr(), Resources.Messages.BlT(),
                            Sistema(doc, e), Familia(doc, e), Tamano(e), e,
                            Resources.Messages.aol(), v);
                }
                // Fittings, accessories and terminals count one each with no numeric sort key, so
                // their order within a description falls to the size text.
                foreach (var e in Cats(BuiltInCategory.OST_DuctFitting))
                    Item(Resources.Messages.Blr(), Resources.Messages.Blt(), Sistema(doc, e),
                        Tipo(doc, e), Tamano(e), e, Resources.Messages.Blg(), 1);
                foreach (var e in Cats(BuiltInCategory.OST_DuctAccessory))
                    Item(Resources.Messages.Blr(), Resources.Messages.BlU(), Sistema(doc, e),
                        Tipo(doc, e), Tamano(e), e, Resources.Messages.Blg(), 1);
                foreach (var e in Cats(BuiltInCategory.OST_DuctTerminal))
                    Item(Resources.Messages.Blr(), Resources.Messages.Blu(), Sistema(doc, e),
                        Tipo(doc, e), Tamano(e), e, Resources.Messages.Blg(), 1);
                // Mechanical equipment is counted by type label, with no system or size.
                foreach (var e in Cats(BuiltInCategory.OST_MechanicalEquipment))
                    Item(Resources.Messages.Blr(), Resources.Messages.BlV(), Resources.Messages.bu(), Tipo(doc, e),
                        Resources.Messages.bu(), e, Resources.Messages.Blg(), 1);
            }
        }

        // Sistema de un elemento MEP: el tipo de sistema o, si no, su nombre.
        private static string Sistema(Document doc, Element e)
        {
            // Tries the piping system type parameter, then the duct one. The first that holds a
            // valid id resolving to an element returns that element's name.
            foreach (var bip in new[] {
                BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM,
                BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM })
            {
                var id = e.get_Parameter(bip)?.AsElementId();
                if (id is not null && id != ElementId.InvalidElementId
                    && doc.GetElement(id) is Element n)
                    return n.Name;
            }
            // Otherwise falls back to the system name text; an empty text gives BMA().
            string texto = e.get_Parameter(BuiltInParameter.RBS_SYSTEM_NAME_PARAM)
                ?.AsString() ?? Resources.Messages.bu();
            return texto.Length > 0 ? texto : Resources.Messages.BMA();
        }

        /// <summary>
        /// Returns the name of the element's type, or the element's own name when the type id does
        /// not resolve.
        /// </summary>
        private static string Familia(Document doc, Element e) =>
            doc.GetElement(e.GetTypeId())?.Name ?? e.Name;

        /// <summary>
        /// Family instances are labelled as family name, the aTR() separator, then type name; all
        /// other elements fall back to Familia.
        /// </summary>
        private static string Tipo(Document doc, Element e) =>
            doc.GetElement(e.GetTypeId()) is FamilySymbol tipo
                ? tipo.FamilyName + Resources.Messages.aTR() + tipo.Name
                : Familia(doc, e);

        /// <summary>
        /// Builds the workbook path: folder, cleaned document title and the current time.
        /// </summary>
        private static string Ruta(Document doc)
        {
            // Uses the folder of the saved model when that file exists on disk. Unsaved or moved
            // models write to the user's Documents folder.
            string carpeta = !string.IsNullOrEmpty(doc.PathName) && File.Exists(doc.PathName)
                ? Path.GetDirectoryName(doc.PathName)!
                : Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // Invalid file-name characters are removed by splitting on them and joining the
            // pieces, so a title "A/B:C" gives "ABC".
            string nombre = string.Concat(doc.Title.Split(Path.GetInvalidFileNameChars()));
            return Path.Combine(carpeta,
                string.Format(Resources.Messages.BMa(), nombre, DateTime.Now));
        }

        /// <summary>
        /// Builds the whole workbook in memory: a cover with totals, one sheet per specialty and,
        /// when circuits were gathered, a circuit sheet. Nothing is written until Guardar at the
        /// end.
        /// </summary>
        private static void Exportar(Document doc, List<MeasureItem> items,
            List<object[]> circuitos,
            bool porNivel, string ruta, bool seleccion)
        {
            var xlsx = new Xlsx();
            var portada = xlsx.Hoja(Resources.Messages.aCv());
            portada.Titulo(Resources.Messages.BMB() + doc.Title);
            portada.Fila(Resources.Messages.aCw(), DateTime.Now.ToString(Resources.Messages.aCX()));
            portada.Fila(Resources.Messages.aCx(), seleccion
                ? Resources.Messages.BMb()
                : Resources.Messages.ahB());
            portada.Fila(Resources.Messages.BMC(), Resources.Messages.BMc());
            portada.Vacia();
            // Cover rows hold specialty, group, unit and quantity, rounded according to the unit.
            portada.Encabezado(Resources.Messages.BMD(), Resources.Messages.yM(),
                Resources.Messages.BMd(), Resources.Messages.acf());
            // Resumen por especialidad, grupo y unidad.
            foreach (var esp in items.GroupBy(x => x.Especialidad))
                foreach (var g in esp.GroupBy(x => (x.Grupo, x.Unidad)))
                    portada.Fila(esp.Key, g.Key.Grupo, g.Key.Unidad,
                        Redondeo(g.Key.Unidad, g.Sum(x => x.Cantidad)));
            portada.Ancho(0, 14).Ancho(1, 34).Ancho(2, 8).Ancho(3, 12);

            foreach (var esp in items.GroupBy(x => x.Especialidad))
            {
                // The sheet is named after the specialty text.
                var hoja = xlsx.Hoja(esp.Key);
                // With porNivel, an extra level column sits between size and unit. The rows and
                // totals below must follow the same layout.
                if (porNivel)
                    hoja.Encabezado(Resources.Messages.yM(), Resources.Messages.BME(), Resources.Messages.ym(),
                        Resources.Messages.BMe(), Resources.Messages.yx(), Resources.Messages.BMd(), Resources.Messages.acf());
                else
                    hoja.Encabezado(Resources.Messages.yM(), Resources.Messages.BME(), Resources.Messages.ym(),
                        Resources.Messages.BMe(), Resources.Messages.BMd(), Resources.Messages.acf());
                foreach (var grupo in esp.GroupBy(x => x.Grupo))
                {
                    hoja.Grupo(grupo.Key);
                    // Rows sort by system, description, Orden, size text, then level. Orden puts
                    // 50 mm before 110 mm, where text order would not.
                    foreach (var m in grupo
                        .OrderBy(x => x.Sistema, StringComparer.CurrentCulture)
                        .ThenBy(x => x.Descripcion, StringComparer.CurrentCulture)
                        .ThenBy(x => x.Orden)
                        .ThenBy(x => x.Tamano)
                        .ThenBy(x => x.Nivel, StringComparer.CurrentCulture))
                    {
                        if (porNivel)
                            hoja.Fila(m.Grupo, m.Sistema, m.Descripcion, m.Tamano,
                                m.Nivel, m.Unidad,
                                Redondeo(m.Unidad, m.Cantidad));
                        else
                            hoja.Fila(m.Grupo, m.Sistema, m.Descripcion, m.Tamano,
                                m.Unidad, Redondeo(m.Unidad, m.Cantidad));
                    }
                    // One total per unit within the group. The blank cells pad after the label so
                    // unit and quantity line up with the row columns: four blanks with the level
                    // column, three without.
                    foreach (var u in grupo.GroupBy(x => x.Unidad))
                        if (porNivel)
                            hoja.Total(Resources.Messages.BMF() +
                                grupo.Key.ToLowerInvariant(),
                                Resources.Messages.bu(), Resources.Messages.bu(), Resources.Messages.bu(), Resources.Messages.bu(), u.Key,
                                Redondeo(u.Key, u.Sum(x => x.Cantidad)));
                        else
                            hoja.Total(Resources.Messages.BMF() +
                                grupo.Key.ToLowerInvariant(),
                                Resources.Messages.bu(), Resources.Messages.bu(), Resources.Messages.bu(), u.Key,
                                Redondeo(u.Key, u.Sum(x => x.Cantidad)));
                }
                hoja.Ancho(0, 30).Ancho(1, 24).Ancho(2, 46).Ancho(3, 12).Congelar(1, 0);
                if (porNivel)
                    hoja.Ancho(4, 14);
            }

            // Added only when circuits exist. Rows sort by zone, then by circuit number as text.
            if (circuitos.Count > 0)
            {
                var hoja = xlsx.Hoja(Resources.Messages.aOj());
                hoja.Encabezado(Resources.Messages.aOL(), Resources.Messages.zf(), Resources.Messages.BMf(), Resources.Messages.ZC(), Resources.Messages.BMG());
                foreach (var fila in circuitos
                    .OrderBy(x => (string)x[0], StringComparer.CurrentCulture)
                    .ThenBy(x => x[1]?.ToString() ?? Resources.Messages.bu(), StringComparer.CurrentCulture))
                    hoja.Fila(fila);
                hoja.Vacia();
                hoja.Fila(Resources.Messages.BMg());
                hoja.Ancho(0, 22).Ancho(1, 10).Ancho(2, 28).Ancho(3, 10).Ancho(4, 20)
                    .Congelar(1, 0);
            }
            // Save failures propagate to Ejecutar, which reports them as a failed command.
            xlsx.Guardar(ruta);
        }

        // Longitudes y áreas se redondean a dos decimales; los conteos a enteros.
        private static double Redondeo(string unidad, double cantidad) =>
            unidad == Resources.Messages.aol() || unidad == Resources.Messages.asj()
                ? Math.Round(cantidad, 2) : Math.Round(cantidad, 0);

        // ── Utilidades de cálculo ───────────────────────────────────────────

        // Longitud del eje en metros: el parámetro de longitud o, si no, la curva de ubicación.
        private static double? Longitud(Element e)
        {
            // The length parameter wins when it has a value; 10 ft becomes 3.048 m.
            if (e.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH) is
                { HasValue: true } p)
                return p.AsDouble() * Ft;
            // Otherwise the location curve's length is used. Elements without a location curve
            // give null and are skipped by callers.
            return e.Location is LocationCurve c ? c.Curve.Length * Ft : null;
        }

        // Parámetro de longitud expresado en milímetros.
        private static double Numero(Element e, BuiltInParameter bip) =>
            (e.get_Parameter(bip)?.AsDouble() ?? 0) * Ft * 1000;

        // Sistemas de tubería a los que conecta un aparato, contados por conector.
        private static IEnumerable<(string Nombre, int N)> Sistemas(Element e)
        {
            // Non-family instances and instances without a connector manager give an empty
            // sequence, which Recorrer reports as unconnected.
            if (e is not FamilyInstance f || f.MEPModel?.ConnectorManager?.Connectors is not ConnectorSet conectores)
                return Array.Empty<(string, int)>();
            var contar = new Dictionary<string, int>();
            foreach (Connector c in conectores)
            {
                // Only piping connectors count; electrical or duct connectors on the same fixture
                // are ignored.
                if (c.Domain != Domain.DomainPiping) continue;
                string nombre;
                try
                {
                    // Known system types map to fixed labels, and all fire protection kinds share
                    // Blx(). Any other type uses its enum name, and if reading the type throws,
                    // the connector counts under BlY().
                    nombre = c.PipeSystemType switch
                    {
                        PipeSystemType.DomesticColdWater => Resources.Messages.Blv(),
                        PipeSystemType.DomesticHotWater => Resources.Messages.BlW(),
                        PipeSystemType.Sanitary => Resources.Messages.Blw(),
                        PipeSystemType.Vent => Resources.Messages.BlX(),
                        PipeSystemType.FireProtectWet or PipeSystemType.FireProtectDry
                            or PipeSystemType.FireProtectPreaction
                            or PipeSystemType.FireProtectOther => Resources.Messages.Blx(),
                        PipeSystemType.OtherPipe => Resources.Messages.BlY(),
                        _ => c.PipeSystemType.ToString()
                    };
                }
                catch { nombre = Resources.Messages.BlY(); }
                // Counts connectors per label: two cold-water connectors and one sanitary
                // connector give (Blv(), 2) and (Blw(), 1).
                contar[nombre] = contar.TryGetValue(nombre, out int n) ? n + 1 : 1;
            }
            return contar.Select(kv => (kv.Key, kv.Value));
        }

        // Si el elemento tiene algún conector eléctrico.
        private static bool Clasifica(Element e)
        {
            // Returns true as soon as one electrical connector is found. Non-family instances and
            // elements without connectors are false.
            if (e is not FamilyInstance f || f.MEPModel?.ConnectorManager?.Connectors is not ConnectorSet conectores) return false;
            foreach (Connector c in conectores)
                if (c.Domain == Domain.DomainElectrical) return true;
            return false;
        }

        // Si el tipo contiene alguna de las palabras clave.
        private static bool Clasifica(Document doc, Element e)
        {
            // The type label is lowered with the invariant culture and searched for three keywords
            // from resources.
            string clave = Tipo(doc, e).ToLowerInvariant();
            return clave.Contains(Resources.Messages.Bly())
                || clave.Contains(Resources.Messages.BlZ())
                || clave.Contains(Resources.Messages.Blz());
        }

        // Primer número del tamaño calculado (0 si no empieza por un número).
        private static double TamanoNumero(Element e)
        {
            // Reads the leading run of digits, dots and commas from the size text, then parses it
            // with commas turned into decimal points.
            string texto = Tamano(e);
            int end = 0;
            while (end < texto.Length
                && (char.IsDigit(texto[end]) || texto[end] == '.' || texto[end] == ','))
                end++;
            // Examples: "110 mm" gives 110 and "1,5\"" gives 1.5. Text starting with a letter
            // fails to parse and gives 0, as does a run like "1.234,5", which becomes "1.234.5".
            if (!double.TryParse(texto.Substring(0, end).Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                return 0;
            return v;
        }

        /// <summary>
        /// A missing parameter or a null string gives bu(); the result is trimmed.
        /// </summary>
        private static string Texto(Element e, BuiltInParameter bip) =>
            (e.get_Parameter(bip)?.AsString() ?? Resources.Messages.bu()).Trim();

        /// <summary>
        /// The calculated size text, used both as a row label and by TamanoNumero.
        /// </summary>
        private static string Tamano(Element e) =>
            Texto(e, BuiltInParameter.RBS_CALCULATED_SIZE);

        // Línea del metrado.
        private sealed record MeasureItem(string Especialidad, string Grupo,
            string Sistema, string Descripcion, string Tamano, string Nivel,
            string Unidad, double Cantidad, double Orden);
    }
}
