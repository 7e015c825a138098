// Hidden-text table: the first commit withholds these texts. Each member returns its own name,
// a keyed lookup its key, and a member with arguments its name followed by its arguments.
// Written mechanically from the call sites.
namespace MelteLor
{
    /// <summary>What a table member with arguments returns: its name, then its arguments.</summary>
    internal static class Texto
    {
        internal static string Con(string nombre, object?[] a) => a.Length == 0 ? nombre : nombre + " " + string.Join(" ", a);
    }
}
