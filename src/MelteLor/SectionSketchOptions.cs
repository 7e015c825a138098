/*
 * Carries the non-geometric settings of one Generate call. The service reads the hooks, flags and
 * partition name, and for custom tie layouts it also writes CreateTieAt and reads TieLayoutCopies
 * back, so the layout callback and the service share this object.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace MelteLor
{
    /// <summary>Everything the service needs that is not geometry: the hooks,
    /// and how the created reinforcement is finished.</summary>
    public sealed class SectionSketchOptions
    {
        /// <summary>
        /// Used at the start of every longitudinal bar; a hook without the standard style is
        /// ignored with a warning.
        /// </summary>
        public RebarHookType? StartHook { get; set; }
        public RebarHookType? EndHook { get; set; }
        /// <summary>
        /// Applied to every created element when a non-template view is given.
        /// </summary>
        public bool UnobscuredInView { get; set; }
        public bool CreateLongitudinal { get; set; } = true;

        /// <summary>An existing partition name to assign to created bars, or
        /// empty to leave the bar's own value.</summary>
        public string PartitionName { get; set; } = string.Empty;

        /// <summary>Custom layout hook: when set, it is used on every created
        /// tie instead of setting a number-with-spacing layout, and may build
        /// extra copies of its own. Left null for the normal path.</summary>
        public Action<Rebar>? ApplyTieLayout { get; set; }

        /// <summary>Extra copies created by <see cref="ApplyTieLayout"/>; the
        /// service finishes them and reports their ids.</summary>
        public List<Rebar> TieLayoutCopies { get; } = new();

        /// <summary>Creates one extra copy of the current tie for another run,
        /// used by custom layouts to build repeated ties by hand.</summary>
        public Func<StirrupRun, Rebar?>? CreateTieAt { get; set; }
    }
}
