// Hidden-text table: the first commit withholds these texts. Each member returns its own name,
// a keyed lookup its key, and a member with arguments its name followed by its arguments.
// Written mechanically from the call sites.
namespace MelteLor;

public static class LadrilloResources
{
    public static string SlabBrickTooLong => nameof(SlabBrickTooLong);
    public static string SlabNoBricks => nameof(SlabNoBricks);
    public static string SlabPositiveNoCatalog => nameof(SlabPositiveNoCatalog);
    public static string SlabPositiveSummaryFormat => nameof(SlabPositiveSummaryFormat);
    public static string SlabPositiveWithHooks => nameof(SlabPositiveWithHooks);
    public static string SlabRibsPitchIrregular => nameof(SlabRibsPitchIrregular);
    public static string SlabSectionSummary => nameof(SlabSectionSummary);
}
