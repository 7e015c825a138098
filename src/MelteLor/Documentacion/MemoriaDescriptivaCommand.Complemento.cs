using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace MelteLor.Documentacion
{
    public partial class MemoriaDescriptivaCommand
    {
        /// <summary>
        /// A room is listed when it is placed (area above zero) and named; its finishes may still
        /// be missing, and then show as Completar.
        /// </summary>
        private static bool TieneDatos(Room r)
        {
            return r.Area > 0 && (r.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? r.Name).Trim().Length > 0;
        }

        /// <summary>
        /// One row of the joinery table: type with its instance count, mark, width and height in
        /// metres, and the type's material, in the column order of the table.
        /// </summary>
        private static IReadOnlyList<string> FilaCarpinteria((FamilySymbol, int) t)
        {
            FamilySymbol s = t.Item1;
            ElementId material = s.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM)?.AsElementId() ?? ElementId.InvalidElementId;
            string nombreMaterial = s.Document?.GetElement(material)?.Name;
            return new[]
            {
                NombreTipo(s) + " (" + t.Item2 + ")",
                MarcaTipo(s),
                Medida(s, BuiltInParameter.DOOR_WIDTH, BuiltInParameter.WINDOW_WIDTH, BuiltInParameter.FAMILY_WIDTH_PARAM),
                Medida(s, BuiltInParameter.DOOR_HEIGHT, BuiltInParameter.WINDOW_HEIGHT, BuiltInParameter.FAMILY_HEIGHT_PARAM),
                string.IsNullOrWhiteSpace(nombreMaterial) ? Completar : nombreMaterial,
            };
        }
    }
}
