/*
 * Rebuilds a fixed set of take-off schedules, one per category listed in Tablas. For each template
 * it deletes schedules with the same name and creates a new one for the category. Columns come
 * from shared-parameter GUIDs, built-in parameter ids or the count field. Rows are grouped by
 * level, and by location when the template asks for it. A failure in one template is written to
 * avisos and the loop goes on, so the returned list holds only finished schedules. Deleting and
 * creating elements needs a transaction opened by the caller.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace MelteLor.Metrados;

/// <summary>
/// Crea una tabla por categoría con los parámetros de <see cref="ParametrosMetrado"/>.
/// Idempotente: cada tabla tiene nombre fijo y se borra y rehace.
/// </summary>
public static class TablasMetrado
{
    /// <summary>
    /// Each schedule's full name is this prefix plus the template name, and later runs match on
    /// that exact name to delete it.
    /// </summary>
    public const string Prefijo = "PB Metrado - ";

    /// <param name="Campos">Definiciones compartidas, parámetros de sistema o "Marca".</param>
    private sealed record ScheduleTemplate(string Nombre, BuiltInCategory Categoria,
        object[] Campos, bool PorUbicacion);

    /// <summary>
    /// The order of Campos is the column order; PorUbicacion adds a location grouping inside the
    /// level grouping.
    /// </summary>
    private static readonly ScheduleTemplate[] Tablas =
    {
        new("Vanos · rejas y ventanas de pared", BuiltInCategory.OST_StructuralColumns,
            new object[] { ParametrosMetrado.Nivel, ParametrosMetrado.Ubicacion, BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM,
                           ParametrosMetrado.Largo, ParametrosMetrado.Ancho,
                           ParametrosMetrado.Alto, BuiltInParameter.HOST_VOLUME_COMPUTED, "Marca" }, true),
        new("Vanos · puertas, ventanas y tabiques", BuiltInCategory.OST_StructuralFraming,
            new object[] { ParametrosMetrado.Nivel, ParametrosMetrado.Ubicacion, ParametrosMetrado.Sentido, BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM,
                           ParametrosMetrado.Largo, ParametrosMetrado.Ancho,
                           ParametrosMetrado.Alto, BuiltInParameter.HOST_VOLUME_COMPUTED, "Marca" }, true),
        new("Vigas y vigas de fundación", BuiltInCategory.OST_StructuralFoundation,
            new object[] { ParametrosMetrado.Nivel, ParametrosMetrado.Ubicacion, BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM,
                           ParametrosMetrado.Largo, ParametrosMetrado.Ancho,
                           ParametrosMetrado.Alto, BuiltInParameter.HOST_VOLUME_COMPUTED, "Marca" }, true),
        new("Losas de piso y techo", BuiltInCategory.OST_Walls,
            new object[] { ParametrosMetrado.Nivel, ParametrosMetrado.Ubicacion, ParametrosMetrado.Sentido,
                           BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM, ParametrosMetrado.Largo, ParametrosMetrado.Ancho,
                           ParametrosMetrado.Alto, BuiltInParameter.HOST_AREA_COMPUTED,
                           BuiltInParameter.HOST_VOLUME_COMPUTED, "Marca" }, true),
        new("Muros de contención", BuiltInCategory.OST_Floors,
            new object[] { ParametrosMetrado.Nivel, ParametrosMetrado.Ubicacion,
                           BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM,
                           ParametrosMetrado.Alto, BuiltInParameter.HOST_AREA_COMPUTED,
                           BuiltInParameter.HOST_VOLUME_COMPUTED, "Marca" }, false),
        new("Mobiliario fijo", BuiltInCategory.OST_Rebar,
            new object[] { ParametrosMetrado.Nivel, ParametrosMetrado.Anfitrion,
                           BuiltInParameter.REBAR_ELEM_LENGTH, BuiltInParameter.REBAR_BAR_DIAMETER,
                           BuiltInParameter.REBAR_ELEM_TOTAL_LENGTH }, false)
    };

    /// <param name="avisos">Tablas que no se pudieron crear, con el motivo.</param>
    /// <returns>El nombre de cada tabla creada.</returns>
    public static List<string> Crear(Document doc, List<string> avisos)
    {
        List<string> listas = new();
        // Gathered once before the loop, so schedules created by earlier templates are never among
        // those deleted.
        List<ViewSchedule> existentes = new FilteredElementCollector(doc)
            .OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>().ToList();

        foreach (ScheduleTemplate tabla in Tablas)
        {
            string nombre = Prefijo + tabla.Nombre;
            try
            {
                // Removes every schedule with exactly this name, duplicates included;
                // IsValidObject skips entries already gone from the document.
                foreach (ViewSchedule viejo in existentes.Where(v => v.IsValidObject && v.Name == nombre).ToList())
                    doc.Delete(viejo.Id);

                ViewSchedule lista = ViewSchedule.CreateSchedule(doc, new ElementId(tabla.Categoria));
                lista.Name = nombre;
                ScheduleDefinition def = lista.Definition;
                // Only fields offered for this category can be added; a spec with no match becomes
                // null and is skipped below without any warning.
                IList<SchedulableField> campos = def.GetSchedulableFields();

                ScheduleFieldId idNivel = null, idUbi = null;
                foreach (object spec in tabla.Campos)
                {
                    // A shared definition is matched through the parameter element found by its
                    // GUID, so a parameter not loaded in the document yields null.
                    SchedulableField campo = spec switch
                    {
                        ParametrosMetrado.Definicion d =>
                            SharedParameterElement.Lookup(doc, d.Guid) is { } enlace
                                ? campos.FirstOrDefault(c => c.ParameterId == enlace.Id)
                                : null,
                        BuiltInParameter bip =>
                            campos.FirstOrDefault(c => c.ParameterId == new ElementId(bip)),
                        // la Marca pide la columna de recuento
                        "Marca" => campos.FirstOrDefault(c =>
                            c.FieldType == ScheduleFieldType.Count),
                        _ => null
                    };
                    if (campo == null) continue;

                    ScheduleField columna = def.AddField(campo);
                    // Shared-parameter columns use the definition name with its unit suffix
                    // removed, so a name ending in " (m³)" loses that ending.
                    if (spec is ParametrosMetrado.Definicion soloNombre)
                        columna.ColumnHeading = soloNombre.Nombre
                            .Replace(" (cm²)", "").Replace(" (m³)", "").Replace(" (ml)", "");
                    // These are reference comparisons against the static definitions; they record
                    // which columns hold level and location. If either parameter is missing, its
                    // grouping is skipped.
                    if (spec == (object)ParametrosMetrado.Nivel) idNivel = columna.FieldId;
                    if (spec == (object)ParametrosMetrado.Ubicacion) idUbi = columna.FieldId;
                    // Totals go only to built-in and count columns that can total, never to
                    // shared-parameter columns.
                    if (columna.CanTotal() && (spec is BuiltInParameter || spec as string == "Marca"))
                        columna.DisplayType = ScheduleFieldDisplayType.Totals;
                }
                // Level is added first, so it is the outer grouping, with a header, a footer and a
                // blank line for each level.
                if (idNivel != null)
                    def.AddSortGroupField(new ScheduleSortGroupField(idNivel)
                    { ShowHeader = true, ShowFooter = true, ShowBlankLine = true });
                if (idUbi != null && tabla.PorUbicacion)
                    def.AddSortGroupField(new ScheduleSortGroupField(idUbi));
                // Rows stay itemized while totals appear per group and once at the end.
                def.IsItemized = true;
                def.ShowGrandTotal = true;
                def.ShowGrandTotalTitle = true;
                listas.Add(nombre);
            }
            catch (System.Exception ex)
            {
                // Keeps the exception text so the caller can report why this schedule was not
                // created.
                avisos.Add("No se pudo crear la tabla " + nombre + ": " + ex.Message);
            }
        }
        return listas;
    }
}
