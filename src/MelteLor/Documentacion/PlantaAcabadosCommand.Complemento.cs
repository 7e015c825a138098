using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace MelteLor.Documentacion
{
    public partial class PlantaAcabadosCommand
    {
        /// <summary>
        /// The finishes written in a room's own parameters, trimmed, in slots 0 to 3: floor,
        /// border (base), lining (wall) and ceiling. A missing value is an empty string.
        /// </summary>
        private static string[] AcabadosDeHabitacion(Room r)
        {
            BuiltInParameter[] parametros =
            {
                BuiltInParameter.ROOM_FINISH_FLOOR, BuiltInParameter.ROOM_FINISH_BASE,
                BuiltInParameter.ROOM_FINISH_WALL, BuiltInParameter.ROOM_FINISH_CEILING,
            };
            string[] valores = new string[parametros.Length];
            for (int i = 0; i < parametros.Length; i++)
                valores[i] = (r?.get_Parameter(parametros[i])?.AsString() ?? string.Empty).Trim();
            return valores;
        }
    }
}
