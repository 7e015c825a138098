/*
 * Claves de los sistemas IS para los que LaminasISCommand genera láminas.
 */
namespace MelteLor.Documentacion
{
    internal static class SistemasIS
    {
        public const string Pvc = nameof(Pvc);
        public const string AguaPotable = nameof(AguaPotable);
        public const string AguasPluviales = nameof(AguasPluviales);
        public const string AguasResiduales = nameof(AguasResiduales);
    }
}
