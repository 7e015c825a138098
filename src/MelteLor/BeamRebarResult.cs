/*
 * Holds what one rebar write produced: the created Revit element ids, warnings, code checks and
 * counters set by callers. Describe fills the format string from Resources.Messages.gn() with the
 * seven counters in order, from ChainsProcessed as {0} to StirrupPieces as {6}.
 */
using System.Collections.Generic;
using Revit = Autodesk.Revit.DB;

namespace MelteLor
{
    /// <summary>Reliability and quantity report produced after a rebar write.</summary>
    public sealed class BeamRebarResult
    {
        public List<Revit.ElementId> CreatedRebarIds { get; } =
            new List<Revit.ElementId>();
        public List<string> Warnings { get; } = new List<string>();
        public List<CodeCheck> Checks { get; } = new List<CodeCheck>();

        public int ChainsProcessed { get; set; }
        public int LongitudinalBars { get; set; }
        public int NodeBars { get; set; }
        public int ExtraBars { get; set; }
        public int SkinBars { get; set; }
        public int StirrupSets { get; set; }
        public int StirrupPieces { get; set; }

        public string Describe()
        {
            return string.Format(Resources.Messages.gn(),
                ChainsProcessed, LongitudinalBars, NodeBars, ExtraBars,
                SkinBars, StirrupSets, StirrupPieces);
        }
    }
}
