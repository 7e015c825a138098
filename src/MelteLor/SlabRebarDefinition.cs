/*
 * Holds user settings for each reinforcement family: bottom bars per rib, top bars over supports
 * with optional per-support overrides, temperature bars and brick-filler pieces. An override is
 * matched to a support by its position along the span. The thickest configured top bar is found
 * across the default and the enabled overrides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace MelteLor;

public sealed class SlabPositiveDefinition
{
    public RebarBarType BarType { get; set; }
    public RebarHookType HookType { get; set; }
    public bool Enabled { get; set; } = true;
    public int BarsPerRib { get; set; } = 1;
}

public sealed class SlabNegativeDefinition
{
    public RebarBarType BarType { get; set; }
    public RebarHookType HookType { get; set; }
    public double Length { get; set; }
    public bool UseSpanFraction { get; set; }
    public List<SlabSupportNegative> PerSupport { get; } = [];

    /// <summary>
    /// Returns the closest override that meets three tests. Its host set must be null or contain
    /// host. Its span direction must be nearly parallel or antiparallel to U, with a cosine above
    /// 0.98, which is within about 11.5 degrees. Its point must lie within the tolerance along U of
    /// the support station. Returns null when none qualifies.
    /// </summary>
    public SlabSupportNegative OwnFor(SlabFrame frame, SlabSupport support, long host = -1)
    {
        if (PerSupport.Count == 0)
        {
            return null;
        }

        Autodesk.Revit.DB.XYZ point = frame.Point(support.Station, 0, 0);
        // The tolerance is the larger of Units.CmToFeet(5) and half the support width, so a wide
        // support accepts an override anywhere over its width.
        double tolerance = Math.Max(Units.CmToFeet(5), support.Width / 2);
        return PerSupport
            .Where(_ => _.Hosts == null || _.Hosts.Contains(host))
            .Where(_ => Math.Abs(_.SpanDirection.DotProduct(frame.U)) > 0.98)
            .Select(_ => (_, Math.Abs((point - _.Point).DotProduct(frame.U))))
            .Where(_ => _.Item2 <= tolerance)
            .OrderBy(_ => _.Item2)
            .Select(_ => _.Item1)
            .FirstOrDefault();
    }

    public double ThickestBar()
    {
        // Starts from the default bar, or 0 without one. Disabled overrides are ignored.
        double value = BarType?.BarModelDiameter ?? 0;
        foreach (SlabSupportNegative support in PerSupport.Where(_ => _.Enabled))
        {
            foreach (RebarBarType type in support.Bars())
            {
                value = Math.Max(value, type.BarModelDiameter);
            }
        }

        return value;
    }

    public bool Enabled { get; set; } = true;
    public double SpanFraction { get; set; } = 0.25;
    public bool IncludeEdges { get; set; } = true;
}

public sealed class SlabSupportNegative
{
    public required Autodesk.Revit.DB.XYZ Point { get; set; }
    public required Autodesk.Revit.DB.XYZ SpanDirection { get; set; }
    public HashSet<long> Hosts { get; set; }
    public int Count { get; set; } = 1;
    public string Label { get; set; }
    public string Problem { get; set; }
    public bool Enabled { get; set; } = true;
    public RebarBarType BarType { get; set; }
    public RebarBarType ExtraBarType { get; set; }
    public double Back { get; set; }
    public double Front { get; set; }

    public List<RebarBarType> Bars()
    {
        var bars = new List<RebarBarType>();
        if (BarType != null)
        {
            // A Count below 1 still adds one bar, e.g. Count 0 with BarType set yields one bar.
            for (int index = 0; index < Math.Max(1, Count); index++)
            {
                bars.Add(BarType);
            }
        }

        if (ExtraBarType != null)
        {
            bars.Add(ExtraBarType);
        }

        // The list is sorted thickest first, so its first entry has the largest diameter.
        return bars.OrderByDescending(_ => _.BarModelDiameter).ToList();
    }
}

public sealed class SlabTemperatureDefinition
{
    public RebarBarType BarType { get; set; }
    public bool Enabled { get; set; } = true;
    public double Spacing { get; set; } = Units.CmToFeet(25);
}

public sealed class SlabBrickDefinition
{
    public bool Enabled { get; set; }

    public double SupportClearance { get; set; }
    public double Length { get; set; } = Units.CmToFeet(30);
    public static readonly double MinimumPiece = Units.CmToFeet(5);
}
