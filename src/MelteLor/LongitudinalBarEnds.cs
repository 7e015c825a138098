/*
 * Defines an immutable value holding three independent end flags for one bar, which are set only
 * through the constructor.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace MelteLor
{
    public readonly struct LongitudinalBarEnds
    {
        /// <summary>
        /// The flags are not checked against each other, so any combination is accepted; a default
        /// instance has all three false.
        /// </summary>
        public LongitudinalBarEnds(bool continuesAbove, bool cutAtJoint, bool anchorsBelow)
        {
            ContinuesAbove = continuesAbove;
            CutAtJoint = cutAtJoint;
            AnchorsBelow = anchorsBelow;
        }

        public bool ContinuesAbove { get; }

        public bool CutAtJoint { get; }

        public bool AnchorsBelow { get; }
    }
}
