/*
 * Holds a slab's measured geometry in the frame's span and cross coordinates: its extents and
 * thickness, its supports, rectangular obstacle regions, outline loops and rib axes split into
 * span segments.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace MelteLor;

public sealed class SlabRibSegment
{
    public required double Start { get; init; }
    public required double End { get; init; }
    /// <summary>
    /// Gives the span distance covered, e.g. Start 1.0 and End 3.5 give 2.5.
    /// </summary>
    public double Length => End - Start;
}

public sealed class SlabRibAxis
{
    public required int Index { get; init; }
    public required double Cross { get; init; }
    public List<SlabRibSegment> Segments { get; } = [];
}

public sealed class SlabRegion
{
    public required double SpanMin { get; init; }
    public required double SpanMax { get; init; }
    public required double CrossMin { get; init; }
    public required double CrossMax { get; init; }
    public required string Label { get; init; }
}

public sealed class SlabGeometry
{
    public required Floor Floor { get; init; }
    public required Solid Solid { get; init; }
    public required SlabFrame Frame { get; init; }
    public required double Thickness { get; set; }
    /// <summary>
    /// Depth is measured along the upward normal from the top face, so the top sits at 0 and the
    /// bottom at minus the thickness. For example, a thickness of 0.8 puts BottomDepth at -0.8.
    /// </summary>
    public double TopDepth => 0;
    public double BottomDepth => -Thickness;
    public required double WorldZMin { get; init; }
    public required double WorldZMax { get; init; }
    public required double SpanMin { get; set; }
    public required double SpanMax { get; set; }
    public required double CrossMin { get; set; }
    public required double CrossMax { get; set; }
    /// <summary>
    /// The bounds are settable, so these lengths follow any later change to them.
    /// </summary>
    public double SpanLength => SpanMax - SpanMin;
    public double CrossLength => CrossMax - CrossMin;
    public List<SlabSupport> Supports { get; } = [];
    public List<SlabRegion> Obstacles { get; } = [];
    public double? HostCover { get; set; }
    public double SpanDirectionAngle { get; set; }
    public bool SpanDirectionOverridden { get; set; }
    /// <summary>
    /// Each inner list is one loop of outline points, and there can be several loops.
    /// </summary>
    public List<List<SlabPoint>> Outline { get; } = [];
}

public readonly struct SlabPoint
{
    public SlabPoint(double span, double cross)
    {
        Span = span;
        Cross = cross;
    }

    public double Span { get; }
    public double Cross { get; }
}
