/*
 * State of one stage row or step chip of a dialog.
 */
namespace Quoting
{
    internal enum StageState
    {
        Pendiente,
        Activo,
        Hecho,
        Error
    }
}
