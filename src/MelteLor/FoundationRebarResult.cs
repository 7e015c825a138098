/*
 * Records the bar sets planned per layer and direction, and totals the outcome of a run.
 * MeshBarSet gives the position and size of one set of parallel bars. FoundationRebarResult
 * collects created ids, warnings and counters and turns them into a text report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace MelteLor { using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

/// <summary>One set of parallel bars in a mesh layer.</summary>
public sealed class MeshBarSet
{
    public required MeshLayer      Layer        { get; set; }
    public required MeshDirection  Direction    { get; set; }
    public required RebarBarType   BarType      { get; set; }

    public required double         Elevation    { get; set; }   // model Z of the layer
    public required double         FirstOffset  { get; set; }   // transversal coordinate of bar 1
    public required double         Spacing      { get; set; }
    public required int            Count        { get; set; }
    public required double         StartCoordinate { get; set; } // along the slab length
    public required double         BarLength    { get; set; }
    public bool           UseHooks    { get; set; }
    public RebarHookType? HookType { get; set; }

    /// <summary>
    /// Transverse coordinate of the last bar. With FirstOffset 0.1, Spacing 0.2 and Count 5 it is
    /// 0.1 + 4 × 0.2 = 0.9, and with Count 1 it equals FirstOffset.
    /// </summary>
    public double LastOffset => FirstOffset + ((Count - 1) * Spacing);
    /// <summary>
    /// BarLength times Count, in feet.
    /// </summary>
    public double TotalSteelLength => BarLength * Count;

    public string Describe() =>
        string.Format(Resources.Messages.IK(),
                          Layer == MeshLayer.Bottom ? Resources.Messages.gk() : Resources.Messages.gK(),
                          Direction, Count, Units.FeetToCm(BarType.BarNominalDiameter),
                          Units.FeetToCm(Spacing), Units.FeetToCm(BarLength));
}

public sealed class FoundationRebarResult
{
    public List<ElementId> CreatedRebarIds { get; } = new List<ElementId>();
    public List<string> Warnings { get; } = new List<string>();

    public int FoundationsProcessed { get; set; }
    public int BarSets              { get; set; }
    public int TotalBars            { get; set; }
    public double TotalSteelLength  { get; set; }

    public string Summary()
    {
        // Steel length is converted from feet to centimetres and divided by 100, so it is reported
        // in metres: 100 ft gives 3048 cm and then 30.48.
        string text = FoundationsProcessed.ToString() + Resources.Messages.Ik() + Environment.NewLine + BarSets.ToString() + Resources.Messages.IL() + TotalBars.ToString() + Resources.Messages.Il() + Environment.NewLine + string.Format(Resources.Messages.IM(), Units.FeetToCm(TotalSteelLength) / 100.0);
        // The header counts all warnings, but only the first ten are listed, each on its own line
        // after the IN() prefix.
        if (Warnings.Count > 0)
        {
            text = text + Environment.NewLine + Environment.NewLine + Warnings.Count.ToString() + Resources.Messages.Im() + Environment.NewLine + Resources.Messages.IN() + string.Join(Environment.NewLine + Resources.Messages.IN(), Warnings.Take(10));
        }

        return text;
    }
}
}
