/*
 * Turns a list of pipe segments into drawable WPF point sets: a top-down plan line, an elevation
 * profile line and an optional flow arrow per segment. Every segment is fitted into one shared
 * frame, so their relative positions and heights stay comparable. Conflicting segments get a red
 * stroke instead of the default teal.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Autodesk.Revit.DB;

namespace MelteLor;

public sealed class MepPreviewLine
{
    public PointCollection Points { get; set; } = new();
    public PointCollection Profile { get; set; } = new();
    public PointCollection Arrow { get; set; } = new();
    public string Text { get; set; } = "";
    public string Stroke { get; set; } = "#00897B";

    /// <summary>
    /// Returns nothing for an empty list. The scale comes from the bounding box of all endpoints,
    /// so a layout 880 wide and 95 tall gets min(440/880, 190/95) = 0.5. Spans under 1 count as 1
    /// to avoid dividing by zero.
    /// </summary>
    public static IEnumerable<MepPreviewLine> Project(IReadOnlyList<MepPreviewSegment> segments)
    {
        if (segments.Count == 0) yield break;
        List<XYZ> points = segments.SelectMany(d => new[] { d.Start, d.End }).ToList();
        double minX = points.Min(d => d.X), minY = points.Min(d => d.Y);
        double width = System.Math.Max(1.0, points.Max(d => d.X) - minX);
        double height = System.Math.Max(1.0, points.Max(d => d.Y) - minY);
        double scale = System.Math.Min(440.0 / width, 190.0 / height);
        double minZ = points.Min(d => d.Z), maxZ = points.Max(d => d.Z);
        foreach (MepPreviewSegment item in segments)
        {
            // Plan Y is subtracted from 200 because screen Y grows downward, while model Y grows
            // upward.
            System.Windows.Point start = new(10 + (item.Start.X - minX) * scale, 200 - (item.Start.Y - minY) * scale);
            System.Windows.Point end = new(10 + (item.End.X - minX) * scale, 200 - (item.End.Y - minY) * scale);
            PointCollection arrow = new();
            // An arrow is drawn only on gravity segments with a real height change whose plan line
            // is longer than 12 pixels, so short lines stay uncluttered.
            if (item.Gravity && System.Math.Abs(item.Start.Z - item.End.Z) > 1e-8 && (end - start).Length > 12)
            {
                // The direction always points from the higher end toward the lower end, which is
                // the way water flows.
                System.Windows.Vector direction = item.Start.Z > item.End.Z ? end - start : start - end;
                direction.Normalize();
                System.Windows.Point middle = start + (end - start) * 0.5;
                System.Windows.Vector normal = new(-direction.Y, direction.X);
                // These three points form a chevron whose tip sits at the midpoint, reaching 7
                // pixels back and 4 pixels to each side.
                arrow.Add(middle - direction * 7 + normal * 4);
                arrow.Add(middle);
                arrow.Add(middle - direction * 7 - normal * 4);
            }
            // Every profile spans x 10 to 440 and maps Z into an 80-pixel band. When all Z values
            // are equal, the 0.01 floor keeps the divisor nonzero and places the line at 90.
            yield return new()
            {
                Points = new() { new(10 + (item.Start.X - minX) * scale, 200 - (item.Start.Y - minY) * scale), new(10 + (item.End.X - minX) * scale, 200 - (item.End.Y - minY) * scale) },
                Profile = new() { new(10, 90 - (item.Start.Z - minZ) / System.Math.Max(0.01, maxZ - minZ) * 80), new(440, 90 - (item.End.Z - minZ) / System.Math.Max(0.01, maxZ - minZ) * 80) },
                Stroke = item.Conflict ? "#E53935" : "#00897B", Text = item.Text, Arrow = arrow
            };
        }
    }
}
