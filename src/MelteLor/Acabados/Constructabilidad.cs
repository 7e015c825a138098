/*
 * Constructability rules the finishes commands share. Recortado tells whether a wall is trimmed:
 * its top or its base is attached to another element (a roof, floor or ceiling cuts it), so its
 * height is not the one its own parameters give.
 */
using Autodesk.Revit.DB;

namespace MelteLor.Acabados
{
    internal static class Constructabilidad
    {
        /// <summary>Muro recortado: su tope o su base está unido a otro elemento.</summary>
        internal static bool Recortado(Wall muro) =>
            muro.get_Parameter(BuiltInParameter.WALL_TOP_IS_ATTACHED)?.AsInteger() == 1
            || muro.get_Parameter(BuiltInParameter.WALL_BOTTOM_IS_ATTACHED)?.AsInteger() == 1;
    }
}
