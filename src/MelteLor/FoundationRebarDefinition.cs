/*
 * Describes what reinforcement to place on a pad and checks it before use. CreateDefault builds a
 * starting specification from the document: one bar type and one hook type chosen from what the
 * model contains, and 20 cm spacing in both directions. It turns the bottom mesh on and the top
 * mesh off, and sets each mesh's OuterDirection to the pad's longer axis. Validate then walks
 * every enabled mesh and run and returns readable problems. MeshDefinition groups two
 * MeshRunDefinition runs per layer, and FoundationRebarOptions carries view and cover settings.
 */
using System.Collections.Generic;
using System.Linq;
namespace MelteLor { using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

/// <summary>
/// Reinforcement specification for a foundation pad: up to two meshes (bottom
/// and top), each made of two crossed directions.
/// </summary>
public sealed class FoundationRebarDefinition
{
    public MeshDefinition BottomMesh { get; set; } = new MeshDefinition();

    /// <summary>Off by default — most footings are reinforced from the bottom only.</summary>
    public MeshDefinition TopMesh    { get; set; } = new MeshDefinition { Enabled = false };

    public FoundationRebarOptions Options { get; set; } = new FoundationRebarOptions();

    /// <summary>
    /// Any layer other than Bottom maps to TopMesh.
    /// </summary>
    public MeshDefinition Mesh(MeshLayer layer)
        => layer == MeshLayer.Bottom ? BottomMesh : TopMesh;

    // ------------------------------------------------------------------
    // Defaults
    // ------------------------------------------------------------------

    public static FoundationRebarDefinition CreateDefault(Document doc, FoundationGeometry geometry)
    {
        // Bar types with a zero or negative nominal diameter are dropped and the rest are sorted
        // smallest first, so on equal distances PickBarBySpacing keeps the thinnest bar.
        var barTypes = new FilteredElementCollector(doc).OfClass(typeof(RebarBarType))
                                                         .Cast<RebarBarType>()
                                                         .Where(rb => rb.BarNominalDiameter > 0)
                                                         .OrderBy(rb => rb.BarNominalDiameter)
                                                         .ToList();

        // The requested size is 1.27 cm converted to feet. The result is null when the model has
        // no usable bar type, which Validate later reports.
        var barType = PickBarBySpacing(barTypes, Units.CmToFeet(1.27));

        // Takes the first hook type whose name contains the avS() text. If there is none it is
        // null, which Validate flags for every run that uses hooks.
        var hookType = new FilteredElementCollector(doc).OfClass(typeof(RebarHookType))
                                                         .Cast<RebarHookType>()
                                                         .FirstOrDefault(h => h.Name.Contains(Resources.Messages.avS()));

        // Both layers share the same bar and hook objects, so the top mesh differs only by being
        // disabled.
        MeshDefinition MakeMesh(bool enabled) =>
            new MeshDefinition
            {
                Enabled       = enabled,
                AlongX        = new MeshRunDefinition { BarType = barType, Spacing = Units.CmToFeet(20.0), UseHooks = true, HookType = hookType },
                AlongY        = new MeshRunDefinition { BarType = barType, Spacing = Units.CmToFeet(20.0), UseHooks = true, HookType = hookType },
                OuterDirection = geometry.LongestDirection
            };

        return new FoundationRebarDefinition
        {
            BottomMesh = MakeMesh(true),
            TopMesh    = MakeMesh(false),
            Options    = new FoundationRebarOptions()
        };
    }

    /// <summary>
    /// A linear scan that keeps the candidate with the smallest BarTypeInfo.Distancia value. The
    /// strict comparison keeps the earliest of equal candidates, and an empty list returns null.
    /// </summary>
    private static RebarBarType? PickBarBySpacing(IReadOnlyList<RebarBarType> barTypes, double requestedDiameter)
    {
        RebarBarType? best = null;
        var bestDistance = double.MaxValue;
        foreach (var barType in barTypes)
        {
            var distance = BarTypeInfo.Distancia(barType, requestedDiameter);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = barType;
            }
        }
        return best;
    }

    // ------------------------------------------------------------------
    // Validation
    // ------------------------------------------------------------------

    public IReadOnlyList<string> Validate()
    {
        // Collects every problem instead of stopping at the first; an empty list means the
        // definition passed.
        var problems = new List<string>();

        // Having both layers off is reported once, and the loop below then skips both layers.
        if (!BottomMesh.Enabled && !TopMesh.Enabled)
        {
            problems.Add(Resources.Messages.IF());
        }

        foreach (var (layer, mesh) in new[] { (MeshLayer.Bottom, BottomMesh), (MeshLayer.Top, TopMesh) })
        {
            if (!mesh.Enabled)
            {
                continue;
            }
            var layerName = layer == MeshLayer.Bottom ? Resources.Messages.gD() : Resources.Messages.gc();

            // A layer with neither run enabled gets one message, and its runs are not checked
            // further.
            if (!mesh.AlongX.Enabled && !mesh.AlongY.Enabled)
            {
                problems.Add(Resources.Messages.If() + layerName + Resources.Messages.IG());
                continue;
            }

            foreach (var (dir, run) in new[] { (MeshDirection.X, mesh.AlongX), (MeshDirection.Y, mesh.AlongY) })
            {
                if (!run.Enabled)
                {
                    continue;
                }
                if (run.BarType == null)
                {
                    problems.Add(Resources.Messages.Ig() + layerName + Resources.Messages.IH() + dir + Resources.Messages.ge());
                }
                // Spacing below 2 cm, including zero or negative values, is reported; there is no
                // upper limit.
                if (run.Spacing < Units.CmToFeet(2.0))
                {
                    problems.Add(Resources.Messages.Ih() + layerName + Resources.Messages.IH() + dir + Resources.Messages.II());
                }
                // A missing hook type matters only when hooks are requested.
                if (run.UseHooks && run.HookType == null)
                {
                    problems.Add(Resources.Messages.Ii() + layerName + Resources.Messages.IJ() + dir + Resources.Messages.Ij());
                }
            }
        }
        return problems;
    }
}

public sealed class MeshDefinition
{
    public bool Enabled { get; set; } = true;

    /// <summary>Run of bars whose main direction is X (so it is spread along Y).</summary>
    public MeshRunDefinition AlongX { get; set; } = new MeshRunDefinition();

    /// <summary>Run of bars whose main direction is Y (so it is spread along X).</summary>
    public MeshRunDefinition AlongY  { get; set; } = new MeshRunDefinition();

    /// <summary>
    /// CreateDefault replaces this with the pad's longer axis, which is X on a tie.
    /// </summary>
    public MeshDirection OuterDirection { get; set; } = MeshDirection.X;

    public MeshRunDefinition Run(MeshDirection direction) =>
        direction == MeshDirection.X ? AlongX : AlongY;
}

public sealed class MeshRunDefinition
{
    public bool     Enabled      { get; set; } = true;
    public RebarBarType? BarType { get; set; }

    /// <summary>Centre-to-centre spacing (feet).</summary>
    public double   Spacing      { get; set; } = Units.CmToFeet(20.0);

    public bool     UseHooks     { get; set; } = true;
    public RebarHookType? HookType { get; set; }

    /// <summary>
    /// Uses the bar's model diameter, not the nominal one used when picking bars, and is zero while
    /// no bar type is set.
    /// </summary>
    public double Diameter => BarType?.BarModelDiameter ?? 0.0;
}

public sealed class FoundationRebarOptions
{
    public bool    UnobscuredInView     { get; set; } = true;

    /// <summary>Override the pad's cover; null keeps the host's value.</summary>
    public double? CoverBottomOverride  { get; set; }
    public double? CoverTopOverride     { get; set; }
    public double? CoverSidesOverride   { get; set; }

    /// <summary>Name given to the parameter partition.</summary>
    public string? PartitionName        { get; set; }
}
}
