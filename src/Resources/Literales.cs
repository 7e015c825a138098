// Hidden-text table: the first commit withholds these texts. Each member returns its own name,
// a keyed lookup its key, and a member with arguments its name followed by its arguments.
// Written mechanically from the call sites.
namespace MelteLor.Unifilar;

public static class Literales
{
    public static string MarcaIncompleta => nameof(MarcaIncompleta);
    public static string NombrePorDefecto => nameof(NombrePorDefecto);
    public static string Origen => nameof(Origen);
    public static string SeparadorUnidad => nameof(SeparadorUnidad);
    public static string UnidadPotencia => nameof(UnidadPotencia);
}
