/*
 * Holds a hook type and a hook orientation for each end of a bar, and creates a Rebar from curves
 * with them. After creation it sets each orientation again wherever an end has a hook and the new
 * bar does not match. BarTerminationsData keeps only these values and the document; IsValidObject
 * is always true and Dispose does nothing. The file also adds a TemporaryGraphicsManager extension
 * that does nothing and a helper that returns BuiltInParameter.INVALID.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace MelteLor
{
    // Tipo de gancho y orientación en cada extremo de una barra.
    public sealed class BarTerminationsData : IDisposable
    {
        public BarTerminationsData(Document document)
        {
            Documento = document;
        }

        /// <summary>
        /// These defaults mean no hook at either end, with Left orientation.
        /// </summary>
        public ElementId HookTypeIdAtStart { get; set; } = ElementId.InvalidElementId;

        public ElementId HookTypeIdAtEnd { get; set; } = ElementId.InvalidElementId;

        public RebarHookOrientation TerminationOrientationAtStart { get; set; } = RebarHookOrientation.Left;

        public RebarHookOrientation TerminationOrientationAtEnd { get; set; } = RebarHookOrientation.Left;

        internal Document Documento { get; }

        public bool IsValidObject
        {
            get { return true; }
        }

        public void Dispose()
        {
        }
    }
}

namespace Annotations
{
    internal static class RebarFactory
    {
        public static Rebar CreateRebar(Document document, RebarStyle style, RebarBarType barType, Element host, XYZ normal, IList<Curve> curves, MelteLor.BarTerminationsData terms, bool useExistingShapeIfPossible, bool createNewShape)
        {
            // Hook types are cast with as, so a looked-up element that is not a RebarHookType is
            // passed as null.
            Rebar rebar = Rebar.CreateFromCurves(document, style, barType,
                document.GetElement(terms.HookTypeIdAtStart) as RebarHookType,
                document.GetElement(terms.HookTypeIdAtEnd) as RebarHookType,
                host, normal, curves,
                terms.TerminationOrientationAtStart, terms.TerminationOrientationAtEnd,
                useExistingShapeIfPossible, createNewShape);

            if (rebar != null)
            {
                // An orientation is checked again only where a hook id was set; index 0 is the
                // start and index 1 is the end, matching the Start and End properties.
                if (terms.HookTypeIdAtStart != ElementId.InvalidElementId && rebar.GetHookOrientation(0) != terms.TerminationOrientationAtStart)
                {
                    rebar.SetHookOrientation(0, terms.TerminationOrientationAtStart);
                }

                if (terms.HookTypeIdAtEnd != ElementId.InvalidElementId && rebar.GetHookOrientation(1) != terms.TerminationOrientationAtEnd)
                {
                    rebar.SetHookOrientation(1, terms.TerminationOrientationAtEnd);
                }
            }

            return rebar;
        }

        public static void ReserveGraphicsSlot(this TemporaryGraphicsManager manager, int index, string name)
        {
        }

        public static BuiltInParameter InvalidParameter()
        {
            return BuiltInParameter.INVALID;
        }
    }
}
