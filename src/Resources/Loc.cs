// Hidden-text table: the first commit withholds these texts. Each member returns its own name,
// a keyed lookup its key, and a member with arguments its name followed by its arguments.
// Written mechanically from the call sites.
namespace MelteLor.UI;

public static class Loc
{
    public static string T(string clave) => clave;
}
