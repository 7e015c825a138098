// Hidden-text table: the first commit withholds these texts. Each member returns its own name,
// a keyed lookup its key, and a member with arguments its name followed by its arguments.
// Written mechanically from the call sites.
namespace MelteLor.Comun;

public static class Mensajes
{
    public static string EjecutarEnProyecto => nameof(EjecutarEnProyecto);
    public static string NoProyecto => nameof(NoProyecto);
}
