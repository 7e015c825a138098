/*
 * Texts the slab-brick service looks up, withheld like the other text tables of the project: each
 * member returns its own name.
 */
namespace MelteLor
{
    public static class ParameterRegistry
    {
        public static string EngineVersionParameter => nameof(EngineVersionParameter);
        public static string MaterialTagParameter => nameof(MaterialTagParameter);
    }

    public static class LadrillosCode
    {
        public static string Prefijo => nameof(Prefijo);
    }
}
