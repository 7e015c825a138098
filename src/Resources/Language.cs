// Hidden-text table: the first commit withholds these texts. Each member returns its own name,
// a keyed lookup its key, and a member with arguments its name followed by its arguments.
// Written mechanically from the call sites.
namespace MelteLor;

/// <summary>
/// Each getter returns nameof, which is a compile-time constant, so the text always equals the
/// member's identifier. Renaming a member therefore changes the text it yields and anything that
/// compares against it.
/// </summary>
public static class Language
{
    /// <summary>
    /// The identifiers are all distinct, so no two members return the same text, and code that keys
    /// on these values sees no collisions.
    /// </summary>
    public static string CheckAreaPerMetre => nameof(CheckAreaPerMetre);
    public static string CheckBrickWidthRequired => nameof(CheckBrickWidthRequired);
    public static string CheckBrickWidthTitle => nameof(CheckBrickWidthTitle);
    public static string CheckMaximumCm => nameof(CheckMaximumCm);
    public static string CheckRibCount => nameof(CheckRibCount);
    public static string CheckRibsReinforcedTitle => nameof(CheckRibsReinforcedTitle);
    public static string CheckRibWidthRequired => nameof(CheckRibWidthRequired);
    public static string CheckRibWidthTitle => nameof(CheckRibWidthTitle);
    public static string CheckTemperatureAreaTitle => nameof(CheckTemperatureAreaTitle);
    public static string CheckTemperatureSpacingTitle => nameof(CheckTemperatureSpacingTitle);
    public static string CheckToppingTitle => nameof(CheckToppingTitle);
    public static string CheckValueCm => nameof(CheckValueCm);
    public static string SlabBarLevel => nameof(SlabBarLevel);
    public static string SlabCoverFromHost => nameof(SlabCoverFromHost);
    public static string SlabIntersectionFailed => nameof(SlabIntersectionFailed);
    public static string SlabMainBar => nameof(SlabMainBar);
    /// <summary>
    /// Prefix and unit return only their names, so a label built by joining them around a number
    /// shows these identifiers with no spacing unless the caller adds it.
    /// </summary>
    public static string SlabNegativeLabelPrefix => nameof(SlabNegativeLabelPrefix);
    public static string SlabNegativeLabelUnit => nameof(SlabNegativeLabelUnit);
    public static string SlabNegativeNoType => nameof(SlabNegativeNoType);
    public static string SlabNegativeShortAtEnd => nameof(SlabNegativeShortAtEnd);
    public static string SlabNegativeShortNoSupport => nameof(SlabNegativeShortNoSupport);
    public static string SlabNegativeShortRuns => nameof(SlabNegativeShortRuns);
    public static string SlabNoRibs => nameof(SlabNoRibs);
    public static string SlabPositiveFold => nameof(SlabPositiveFold);
    public static string SlabPositiveShortAtEnd => nameof(SlabPositiveShortAtEnd);
    public static string SlabPositiveZigzagCage => nameof(SlabPositiveZigzagCage);
    public static string SlabShortInCasting => nameof(SlabShortInCasting);
    public static string SlabShortOpposite => nameof(SlabShortOpposite);
    public static string SlabShortWithFlange => nameof(SlabShortWithFlange);
    public static string SlabShortWithinDesignation => nameof(SlabShortWithinDesignation);
    public static string SlabTemperatureLabel => nameof(SlabTemperatureLabel);
    public static string SlabTopBetweenSupportless => nameof(SlabTopBetweenSupportless);
    /// <summary>
    /// Members whose names end in Format return only their name, which has no {0}-style
    /// placeholders. string.Format applied to them returns the name unchanged and ignores the
    /// arguments.
    /// </summary>
    public static string SpanishHooksEndsFormat => nameof(SpanishHooksEndsFormat);
    public static string SpanishNoRebarsOrBricks => nameof(SpanishNoRebarsOrBricks);
    public static string SpanishPreviewBrickFormat => nameof(SpanishPreviewBrickFormat);
    public static string SpanishPreviewSummaryFormat => nameof(SpanishPreviewSummaryFormat);
    public static string SpanishReplacedBarsFormat => nameof(SpanishReplacedBarsFormat);
    public static string SpanishReplacedBricksFormat => nameof(SpanishReplacedBricksFormat);
    public static string SpanishSlabBricksFormat => nameof(SpanishSlabBricksFormat);
    public static string SpanishSlabBricksPerM2Format => nameof(SpanishSlabBricksPerM2Format);
    public static string SpanishSlabConcreteFormat => nameof(SpanishSlabConcreteFormat);
    public static string SpanishSlabHooksFormat => nameof(SpanishSlabHooksFormat);
    public static string SpanishSlabRebarRunsFormat => nameof(SpanishSlabRebarRunsFormat);
}
