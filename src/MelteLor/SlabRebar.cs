/*
 * Holds the settings for reinforcing a ribbed slab with filler blocks, and checks them. The main
 * object has rib, brick and topping sizes, three bar groups (positive, negative and temperature),
 * the brick and cover options, and two dictionaries keyed by long that callers fill in place. Rib
 * pitch, first rib offset and brick height are worked out each time they are read. Validate runs a
 * fixed series of checks and returns one message per problem it finds. An empty list means no
 * check failed.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace MelteLor;

#nullable enable

/// <summary>Bar-assignment rules applied to the bars a slab-rebar element generates.</summary>
public sealed class SlabRebarOptions
{
    public bool UseHostCover { get; set; } = true;

    /// <summary>
    /// Validate rejects any negative cover but accepts zero.
    /// </summary>
    public double BottomCover { get; set; } = Units.CmToFeet(2);
    public double TopCover { get; set; } = Units.CmToFeet(2);
    public double EndCover { get; set; } = Units.CmToFeet(2.5);

    public string PartitionName { get; set; } = string.Empty;

    public bool UnobscuredInView { get; set; }
}

/// <summary>
///     Everything the generator needs to decide what bars go where.
/// </summary>
public sealed class SlabRebarDefinition
{
    /// <summary>Texts of the negative-bar rows, withheld like the other text tables: each returns its name.</summary>
    public static class Words
    {
        public static string PushToZero => nameof(PushToZero);
        public static string BastonWaitsForIt => nameof(BastonWaitsForIt);
        public static string BastonGoesTo => nameof(BastonGoesTo);
        public static string BastonInsteadOfTheRow => nameof(BastonInsteadOfTheRow);
        public static string BastonBlank => nameof(BastonBlank);
    }

    public Autodesk.Revit.DB.XYZ? SpanDirectionOverride { get; set; }

    /// <summary>
    /// The property is get-only, so the dictionary is created once and is only filled or cleared,
    /// never replaced.
    /// </summary>
    public System.Collections.Generic.Dictionary<long, (Autodesk.Revit.DB.XYZ? Direction, bool Shortest)> SpanByHost { get; }= new Dictionary<long, (Autodesk.Revit.DB.XYZ? Direction, bool Shortest)>();

    /// <summary>
    /// Subtracts the topping from the thickness passed in, which must be in the same units. A 25 cm
    /// thickness with the default 5 cm topping gives 20 cm.
    /// </summary>
    public double BrickHeight(double thickness)
    {
        return thickness - SlabTopping ;
    }

    public double BrickWidth
    {
        get;
        set;
    } = Units.CmToFeet(30);

    /// <summary>
    /// True when at least one bar group is enabled. Validate uses it together with Bricks.Enabled.
    /// </summary>
    public bool AnySteel => Positive.Enabled || Negative.Enabled || Temperature.Enabled;

    /// <summary>Where the first joist axis sits from the near end of the panel.</summary>
    public double? FirstRibOffset { get; set; }

    public SlabPositiveDefinition Positive { get; } = new();
    public SlabNegativeDefinition Negative { get; } = new();
    public SlabTemperatureDefinition Temperature { get; } = new();

    public List<SlabJoint> Joints { get; } = new();

    public System.Collections.Generic.Dictionary<long, XYZ> RibOriginByHost { get; }= new Dictionary<long, XYZ>();

    public bool UseShortestSpan { get; set; }

    public SlabBrickDefinition Bricks { get; } = new();
    public SlabRebarOptions Options { get; } = new();

    /// <summary>
    /// Centre-to-centre distance between ribs. With the defaults, 10 cm plus 30 cm gives 40 cm.
    /// </summary>
    public double RibPitch => RibWidth + BrickWidth;

    /// <summary>
    /// When no offset is set, the first rib axis sits half a rib width from the near end (5 cm with
    /// the default), so that rib's near face lines up with the end.
    /// </summary>
    public double EffectiveFirstRibOffset => FirstRibOffset ?? RibWidth / 2;

    public double RibWidth
    {
        get;
        set;
    } = Units.CmToFeet(10);
    public double SlabTopping
    {
        get;
        set;
    } = Units.CmToFeet(5);

    /// <summary>
    /// The checks do not stop one another, so several messages can come back together. Only the
    /// per-support loop stops early.
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        var problems = new List<string>();

        if ( RibWidth < Units.CmToFeet(5) )
        {
            problems.Add(Resources.Messages.uR());
        }

        if ( BrickWidth < Units.CmToFeet(5) )
        {
            problems.Add(Resources.Messages.ur());
        }

        if ( SlabTopping < Units.CmToFeet(2) )
        {
            problems.Add(Resources.Messages.uS());
        }

        // Settings with no bar group and no bricks enabled are reported as a problem.
        if (!AnySteel && !Bricks.Enabled )
        {
            problems.Add(Resources.Messages.us());
        }

        // Brick length and clearance are checked only when bricks are enabled. A clearance of zero
        // passes.
        if ( Bricks.Enabled)
        {
            if ( Bricks.Length < Units.CmToFeet(10) )
            {
                problems.Add(Resources.Messages.uT());
            }

            if ( Bricks.SupportClearance < 0 )
            {
                problems.Add(Resources.Messages.ut());
            }
        }

        if ( Positive.Enabled )
        {
            if ( Positive.BarType == null )
            {
                problems.Add(Resources.Messages.uU());
            }

            // Accepts 1 to 4 bars per rib, inclusive.
            if ( Positive.BarsPerRib is < 1 or > 4 )
            {
                problems.Add(Resources.Messages.uu());
            }
        }

        if ( Negative.Enabled )
        {
            // Any per-support line counts here, enabled or not. When there is one, the group-level
            // bar type and length are no longer required.
            bool own = Negative.PerSupport.Count > 0;
            if ( Negative.BarType == null && !own )
            {
                problems.Add(Resources.Messages.uV());
            }

            // A fixed length is required only when there are no per-support lines and the span
            // fraction is not used.
            if (!own && !Negative.UseSpanFraction && Negative.Length <= 0 )
            {
                problems.Add(Resources.Messages.uv());
            }

            // Each check breaks out of the loop. Only the first failing enabled line is reported,
            // with its first problem, and later lines are not examined.
            foreach ( var line in Negative.PerSupport.Where(c => c.Enabled ) )
            {
                if ( line.Problem != null)
                {
                    // A line without a label is named with a fallback message instead.
                    problems.Add((line.Label ?? Resources.Messages.uW()) + Resources.Messages.gH() + line.Problem);
                    break;
                }

                // A line passes this check if either its main or its extra bar type is set.
                if ( line.BarType == null && line.ExtraBarType == null)
                {
                    problems.Add((line.Label ?? Resources.Messages.uW()) + Resources.Messages.uw());
                    break;
                }

                if ( line.Count is < 1 or > 3 )
                {
                    problems.Add(Resources.Messages.uX());
                    break;
                }

                if ( line.Back < 0 || line.Front < 0 )
                {
                    problems.Add(Resources.Messages.ux());
                    break;
                }
            }

            // The fraction must lie in (0, 0.5]. A value of 0.25 passes, while 0 and 0.6 fail.
            if ( Negative.UseSpanFraction && (Negative.SpanFraction <= 0 || Negative.SpanFraction > 0.5 ))
            {
                problems.Add(Resources.Messages.uY());
            }
        }

        if ( Temperature.Enabled )
        {
            if ( Temperature.BarType == null )
            {
                problems.Add(Resources.Messages.uy());
            }

            if ( Temperature.Spacing < Units.CmToFeet(5) )
            {
                problems.Add(Resources.Messages.uZ());
            }
        }

        // One shared message covers all three covers.
        if ( Options.BottomCover < 0 || Options.TopCover < 0 || Options.EndCover < 0 )
        {
            problems.Add(Resources.Messages.uz());
        }

        return problems;
    }
}
