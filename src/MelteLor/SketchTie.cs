/*
 * Describes one tie as the ordered bar ids it passes through, with its bar type, optional hook,
 * hook flags, label and optional distribution. It stores ids rather than bar objects, so the
 * sketch resolves them and removes them when bars go. Clone duplicates the id list and the
 * distribution but shares the Revit types.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB.Structure;

namespace MelteLor
{
    /// <summary>An ordered path through bar nodes, given a reinforcement
    /// shape.</summary>
    public sealed class SketchTie
    {
        public int Id { get; set; }

        public List<int> NodeIds { get; } = new();

        public SketchTieKind Kind { get; set; }

        public RebarBarType BarType { get; set; } = null!;

        public RebarHookType? HookType { get; set; }

        /// <summary>Name used for the tie in messages; the id is used when it is empty.</summary>
        public string Label { get; set; } = string.Empty;

        public bool FlipHooks { get; set; }

        public bool OppositeHooks { get; set; }

        public SketchTieDistribution? Distribution { get; set; }

        public int ScheduleKey { get; set; } = -1;

        /// <summary>How many segments the tie runs along.</summary>
        public int SegmentCount
        {
            get
            {
                // A closed tie returns from the last node to the first, so four nodes give four
                // segments.
                if (Kind == SketchTieKind.Closed) return NodeIds.Count;
                // An open path of n nodes has n - 1 segments; Max keeps an empty list at zero.
                return System.Math.Max(0, NodeIds.Count - 1);
            }
        }

        public SketchTie Clone()
        {
            var copy = new SketchTie
            {
                Id = Id,
                Kind = Kind,
                BarType = BarType,
                HookType = HookType,
                Label = Label,
                FlipHooks = FlipHooks,
                OppositeHooks = OppositeHooks,
            };
            copy.Distribution = Distribution?.Clone();
            copy.ScheduleKey = ScheduleKey;
            copy.NodeIds.AddRange(NodeIds);
            return copy;
        }
    }
}
