// Hidden-text table: the first commit withholds these texts. Each member returns its own name,
// a keyed lookup its key, and a member with arguments its name followed by its arguments.
// Written mechanically from the call sites.
namespace MelteLor;

public static class Textos
{
    public static string _(string clave) => clave;
    public static string AbrirProyecto => nameof(AbrirProyecto);
    public static string AbrirWord => nameof(AbrirWord);
    public static string AyudaAbrirWord => nameof(AyudaAbrirWord);
    public static string AyudaBloquesAcero => nameof(AyudaBloquesAcero);
    public static string BotonEscribirMemoria => nameof(BotonEscribirMemoria);
    public static string Completar => nameof(Completar);
    public static string DescripcionGeneral4 => nameof(DescripcionGeneral4);
    public static string DescripcionGeneral5 => nameof(DescripcionGeneral5);
    public static string DimensionCuadrada => nameof(DimensionCuadrada);
    public static string DimensionUnica => nameof(DimensionUnica);
    public static string FormularioParrafo => nameof(FormularioParrafo);
    public static string MarcoLegalAdicional => nameof(MarcoLegalAdicional);
    public static string NotaArmaduras => nameof(NotaArmaduras);
    public static string Resumen => nameof(Resumen);
    public static string Ruta => nameof(Ruta);
    public static string SeparadorTipo => nameof(SeparadorTipo);
    public static string SinDatos => nameof(SinDatos);
    public static string SinEstructuras => nameof(SinEstructuras);
}
