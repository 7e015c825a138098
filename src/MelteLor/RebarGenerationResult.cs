/*
 * Holds the counters, created element ids, warnings and formula notes of a reinforcement run, and
 * turns them into a short text report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace MelteLor
{
    /// <summary>Resultado de generar el armado de un pilar.</summary>
    public sealed class RebarGenerationResult
    {
        public List<ElementId> CreatedRebarIds { get; } = new List<ElementId>();

        public int ColumnsProcessed { get; set; }
        public int LongitudinalBars { get; set; }
        public int StirrupSets { get; set; }
        public int StirrupPieces { get; set; }
        public List<string> Warnings { get; } = new List<string>();
        public List<string> AppliedFormulas { get; } = new List<string>();

        public string Summary()
        {
            // The counters go on three lines, and the warning block is added only when there are
            // warnings. Its header shows the full count but lists at most the first ten, so 12
            // warnings print "12 avisos:" followed by ten lines.
            string r = ColumnsProcessed + " pilares armados" + Environment.NewLine
                     + LongitudinalBars + " barras longitudinales" + Environment.NewLine
                     + StirrupSets + " grupos de estribos, "
                     + StirrupPieces + " piezas de estribo";
            if (Warnings.Count > 0)
                r += Environment.NewLine + Environment.NewLine + Warnings.Count + " avisos:" + Environment.NewLine
                     + "  - " + string.Join(Environment.NewLine + "  - ", Warnings.Take(10));
            return r;
        }
    }
}
