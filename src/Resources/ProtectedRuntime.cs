// Hidden-text table: the first commit withholds these texts. A keyed lookup returns its key.
// Written mechanically from the call sites.
namespace MelteLor;

public static class ProtectedRuntime
{
    public static readonly Claves texts = new(), texts48 = new(), texts49 = new(), texts50 = new(), texts51 = new(), texts52 = new(), texts53 = new();
    public static readonly Codigos ascii = new();

    public sealed class Claves { public string this[int clave] => clave.ToString(); }
    public sealed class Codigos { public int this[int clave] => clave; }
}
