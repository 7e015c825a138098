/*
 * Gathers what is computed for one slab (geometry, rib axes, bar runs, blocks, covers, code checks
 * and notes) and sums bar counts and lengths from its runs.
 */
using System.Collections.Generic;
using System.Linq;

namespace MelteLor
{
    /// <summary>
    /// One slab of one floor.
    /// </summary>
    public sealed class SlabLayout
    {
        public SlabGeometry Geometry { get; set; }
        /// <summary>
        /// The lists are get-only and start empty, so callers fill them in place and they are never
        /// null.
        /// </summary>
        public List<SlabRibAxis> Ribs { get; } = new List<SlabRibAxis>();
        public List<SlabBarRun> Runs { get; } = new List<SlabBarRun>();
        public List<SlabBrick> Bricks { get; } = new List<SlabBrick>();
        /// <summary>The block's height.</summary>
        public double BrickHeight { get; set; }
        /// <summary>How many blocks are cut.</summary>
        public int CutBrickCount { get { return Bricks.Count(b => b.IsCut); } }
        public double TopCover { get; set; }
        public double BottomCover { get; set; }
        public List<CodeCheck> Checks { get; } = new List<CodeCheck>();
        /// <summary>Plain-language notes about the layout.</summary>
        public List<string> Warnings { get; } = new List<string>();

        /// <summary>
        /// BarCount, CountOf and CutBrickCount are recomputed from the lists on every read, so they
        /// follow any change to Runs or Bricks; a role with no runs gives 0.
        /// </summary>
        public int BarCount { get { return Runs.Sum(r => r.Count); } }
        public int CountOf(SlabBarRole role)
        {
            return Runs.Where(r => r.Role == role).Sum(r => r.Count);
        }
        /// <summary>
        /// LengthOf sums TotalLength, so hook lengths are included in each role's total.
        /// </summary>
        public double LengthOf(SlabBarRole role)
        {
            return Runs.Where(r => r.Role == role).Sum(r => r.TotalLength);
        }
    }
}
